/*
 * Reads posted sales deliveries, invoices and credit notes for a detail view and for lists.
 * GetAsync loads one document, then its lines, then the lines' serial units, in three queries. The
 * list methods share one candidate query, filtered by type, date range and search text.
 * ProjectDocuments wraps that query in CTEs that add totals, returned amounts, credit-note
 * eligibility and the linked document. SearchAsync limits the candidates itself, while
 * SearchPageAsync hands the candidate SQL and the projection to DocumentGridReader for grid paging
 * and can keep only documents still open to a credit note.
 */
using Dapper;
using GarviLio.Pro.Api.Data;
using GarviLio.Pro.Api.Documents;
using GarviLio.Pro.Api.Payments;
using GarviLio.Pro.Core.Lists;
using Npgsql;

namespace GarviLio.Pro.Api.Sales;

public sealed class SalesDocumentsService
{
    /// <summary>
    /// Type set used by GetAsync and SearchAsync, passed to DocumentGridReader.Types for paged
    /// reads, and the allow-list for NormalizeType.
    /// </summary>
    private static readonly string[] ListedTypes =
    [
        "sales_delivery",
        "sales_invoice",
        "sales_credit_note"
    ];

    /// <summary>
    /// Grid definition keyed on DocumentId with a single GridSort on DocumentDate.
    /// </summary>
    private static readonly GridReadDefinition<SalesDocumentListItem> ListDefinition = new(
        "DocumentId",
        [new GridSort("DocumentDate", true)]);
    const string DocumentCandidatesSql = """
SELECT d.id AS document_id,
       d.document_type_code,
       d.official_number,
       d.document_date,
       d.counterparty_kind,
       d.correction_status,
       d.corrected_by_document_id,
       so.id AS sales_order_id,
       so.customer_name,
       so.notes
FROM documents d
JOIN sales_orders so ON so.document_id = d.id
WHERE d.status = 'posted'
  AND d.document_type_code = ANY(@Types)
  AND (@Type IS NULL OR d.document_type_code = @Type)
  AND (@FromDate IS NULL OR d.document_date >= @FromDate)
  AND (@ToDate IS NULL OR d.document_date < @ToDate)
  AND (
      @Search IS NULL
      OR d.official_number ILIKE @Search
      OR so.customer_name ILIKE @Search
  )
""";
    private readonly Db _db;

    public SalesDocumentsService(Db db)
    {
        _db = db;
    }

    /// <summary>
    /// Returns null unless the document is posted and one of ListedTypes, so drafts and other types
    /// read as not found.
    /// </summary>
    public async Task<SalesDocumentDetail?> GetAsync(long documentId)
    {
        await using var connection = _db.Open();
        // Missing counterparty kind and empty customer names come back as 'unknown' and '-' rather
        // than null or blank.
        const string sql = """
SELECT d.id AS DocumentId,
       so.id AS SalesOrderId,
       d.document_type_code AS DocumentTypeCode,
       d.status AS Status,
       d.official_number AS OfficialNumber,
       d.document_date AS DocumentDate,
       COALESCE(d.counterparty_kind, 'unknown') AS CounterpartyKind,
       so.customer_id AS CustomerId,
       COALESCE(NULLIF(so.customer_name, ''), '-') AS CustomerName,
       so.payment_status AS PaymentStatus,
       so.payment_method AS PaymentMethod,
       so.paid_amount AS PaidAmount,
       so.notes AS Notes,
       so.global_discount_mode AS GlobalDiscountMode,
       so.global_discount_value AS GlobalDiscountValue,
       so.global_discount_amount AS GlobalDiscountAmount
FROM documents d
JOIN sales_orders so ON so.document_id = d.id
WHERE d.id = @DocumentId
  AND d.status = 'posted'
  AND d.document_type_code = ANY(@Types)
""";
        var detail = await connection.QuerySingleOrDefaultAsync<SalesDocumentDetail>(sql, new { DocumentId = documentId, Types = ListedTypes });
        if (detail is null) return null;

        // Lines come ordered by id, and TrackingMode falls back to none when the product has no
        // mode set, which is the value CopyAsReplacementDraft checks for serial tracking.
        const string lineSql = """
SELECT sol.id AS LineId,
       sol.product_id AS ProductId,
       sol.product_sku AS ProductSku,
       sol.product_name AS ProductName,
       sol.unit_code AS UnitCode,
       sol.quantity AS Quantity,
       sol.unit_price AS UnitPrice,
       sol.discount_percent AS DiscountPercent,
       sol.discount_mode AS DiscountMode,
       sol.discount_value AS DiscountValue,
       sol.line_discount_amount AS LineDiscountAmount,
       sol.line_global_discount_amount AS LineGlobalDiscountAmount,
       sol.tax_rate AS TaxRate,
       sol.lot_id AS LotId,
       sol.cartons_count AS CartonsCount,
       sol.units_per_carton AS UnitsPerCarton,
       il.lot_code AS LotCode,
       p.track_inventory AS TrackInventory,
       p.track_by_lot AS TrackByLot,
       COALESCE(NULLIF(p.tracking_mode, ''), 'none') AS TrackingMode
FROM sales_order_lines sol
JOIN products p ON p.id = sol.product_id
LEFT JOIN inventory_lots il ON il.id = sol.lot_id
WHERE sol.sales_order_id = @SalesOrderId
ORDER BY sol.id
""";
        var lines = (await connection.QueryAsync<SalesDocumentDetailLine>(lineSql, new { detail.SalesOrderId })).ToArray();
        var lineIds = lines.Select(x => x.LineId).ToArray();
        // With no lines the serial query is skipped and no SerialUnits are assigned.
        if (lineIds.Length > 0)
        {
            // One query fetches the serials of all lines through ANY. The IMEI prefers the unit's
            // current non-empty value and falls back to the snapshot stored on the line serial
            // row.
            const string serialSql = """
SELECT sols.sales_order_line_id AS SalesOrderLineId,
       sols.serial_unit_id AS SerialUnitId,
       COALESCE(NULLIF(psu.imei, ''), sols.imei_snapshot) AS Imei,
       psu.serial_number AS SerialNumber,
       COALESCE(NULLIF(psu.condition_code, ''), 'unknown') AS ConditionCode,
       psu.lot_id AS LotId,
       psu.planned_sale_price AS PlannedSalePrice,
       sols.sale_price AS ActualSalePrice,
       psu.condition_notes AS Notes
FROM sales_order_line_serials sols
JOIN product_serial_units psu ON psu.id = sols.serial_unit_id
WHERE sols.sales_order_line_id = ANY(@LineIds)
ORDER BY sols.sales_order_line_id, sols.id
""";
            var serials = (await connection.QueryAsync<SalesDocumentDetailSerial>(serialSql, new { LineIds = lineIds })).ToArray();
            // Groups serials by line id; a line without serial rows gets an empty array rather
            // than null.
            var serialGroups = serials.GroupBy(x => x.SalesOrderLineId).ToDictionary(x => x.Key, x => (IReadOnlyCollection<SalesDocumentDetailSerial>)x.ToArray());
            foreach (var line in lines)
                line.SerialUnits = serialGroups.TryGetValue(line.LineId, out var rows) ? rows : Array.Empty<SalesDocumentDetailSerial>();
        }

        detail.Lines = lines;
        return detail;
    }

    /// <summary>
    /// Trims the type and returns it in the caller's casing only when it matches a listed type
    /// case-insensitively. Blank or unknown values give null, which the candidate SQL treats as no
    /// type filter. For example, ' sales_invoice ' yields 'sales_invoice' and 'purchase_order'
    /// yields null.
    /// </summary>
    private static string? NormalizeType(string? type)
    {
        if (string.IsNullOrWhiteSpace(type))
            return null;
        var normalized = type.Trim();
        return ListedTypes.Contains(normalized, StringComparer.OrdinalIgnoreCase) ? normalized : null;
    }

    /// <summary>
    /// Wraps the candidate SQL as the matched CTE and adds per-document figures before handing the
    /// result to DocumentListStatus.Project. TotalAmount sums report_sales_line_totals.
    /// ReturnedAmount sums the same totals for credit notes linked as sales_credit_note whose
    /// status is not cancelled. A delivery or invoice line stays open while its quantity exceeds
    /// the quantities linked from non-cancelled credit notes: quantity 5 with returns of 2 and 3 is
    /// closed, but with 2 alone it is open.
    /// </summary>
    private static string ProjectDocuments(string candidates)
    {
        // CanCreateCreditNote needs a delivery or invoice, correction_status none and at least one
        // open line. The linked fields point a corrected document at its correcting document, and
        // a credit note at its linked source with the lowest id. The payment alias comes from
        // DocumentSettlementSql.Join.
        return DocumentListStatus.Project($$"""
WITH matched AS (
    {{candidates}}
),
line_totals AS (
    SELECT m.document_id,
           COALESCE(SUM(lines.line_total), 0)::numeric(18, 2) AS total_amount
    FROM matched m
    CROSS JOIN LATERAL report_sales_line_totals(m.document_type_code, m.sales_order_id) AS lines(line_total)
    GROUP BY m.document_id
),
returned_totals AS (
    SELECT m.document_id,
           COALESCE(SUM(lines.line_total), 0)::numeric(18, 2) AS returned_amount
    FROM matched m
    JOIN document_links dl ON dl.source_document_id = m.document_id
    JOIN sales_orders credit_order ON credit_order.document_id = dl.target_document_id
    JOIN documents credit_doc ON credit_doc.id = credit_order.document_id
    CROSS JOIN LATERAL report_sales_line_totals(credit_doc.document_type_code, credit_order.id) AS lines(line_total)
    WHERE dl.link_type = 'sales_credit_note'
      AND credit_doc.status <> 'cancelled'
    GROUP BY m.document_id
),
source_lines AS (
    SELECT sol.id,
           sol.quantity,
           m.document_id
    FROM matched m
    JOIN sales_order_lines sol ON sol.sales_order_id = m.sales_order_id
    WHERE m.document_type_code IN ('sales_delivery', 'sales_invoice')
),
returned_quantities AS (
    SELECT link.source_sales_order_line_id,
           SUM(link.quantity) AS returned_quantity
    FROM source_lines source
    JOIN sales_credit_note_line_links link ON link.source_sales_order_line_id = source.id
    JOIN sales_order_lines credit_line ON credit_line.id = link.credit_sales_order_line_id
    JOIN sales_orders credit_order ON credit_order.id = credit_line.sales_order_id
    JOIN documents credit_doc ON credit_doc.id = credit_order.document_id
    WHERE credit_doc.status <> 'cancelled'
    GROUP BY link.source_sales_order_line_id
),
returnable_documents AS (
    SELECT source.document_id,
           COUNT(*) AS returnable_line_count
    FROM source_lines source
    LEFT JOIN returned_quantities returned ON returned.source_sales_order_line_id = source.id
    WHERE source.quantity > COALESCE(returned.returned_quantity, 0)
    GROUP BY source.document_id
)
SELECT m.document_id AS DocumentId,
       m.document_type_code AS DocumentTypeCode,
       m.official_number AS OfficialNumber,
       m.document_date AS DocumentDate,
       COALESCE(m.counterparty_kind, 'unknown') AS CounterpartyKind,
       COALESCE(NULLIF(m.customer_name, ''), '-') AS CustomerName,
       CASE WHEN m.counterparty_kind = 'walk_in_customer' THEN 'walk_in_customer'
            ELSE COALESCE(NULLIF(m.customer_name, ''), '-') END AS CounterpartyDisplayValue,
       m.notes AS Notes,
       payment.payment_status AS PaymentStatus,
       payment.settled_amount AS SettledAmount,
       payment.outstanding_amount AS OutstandingAmount,
       COALESCE(lt.total_amount, 0)::numeric(18, 2) AS TotalAmount,
       COALESCE(rt.returned_amount, 0)::numeric(18, 2) AS ReturnedAmount,
       (
           m.document_type_code IN ('sales_delivery', 'sales_invoice')
           AND m.correction_status = 'none'
           AND COALESCE(rd.returnable_line_count, 0) > 0
       ) AS CanCreateCreditNote,
       m.correction_status AS CorrectionStatus,
       COALESCE(cb.official_number, rev.official_number) AS LinkedOfficialNumber,
       COALESCE(m.corrected_by_document_id, rev.source_document_id) AS LinkedDocumentId
FROM matched m
{{DocumentSettlementSql.Join(sales: true)}}
LEFT JOIN line_totals lt ON lt.document_id = m.document_id
LEFT JOIN returned_totals rt ON rt.document_id = m.document_id
LEFT JOIN returnable_documents rd ON rd.document_id = m.document_id
LEFT JOIN documents cb ON cb.id = m.corrected_by_document_id
LEFT JOIN LATERAL (
    SELECT src.id AS source_document_id, src.official_number
    FROM document_links dl2
    JOIN documents src ON src.id = dl2.source_document_id
    WHERE dl2.target_document_id = m.document_id
      AND m.document_type_code = 'sales_credit_note'
    ORDER BY dl2.source_document_id
    LIMIT 1
) rev ON true
""");
    }

    public async Task<IReadOnlyCollection<SalesDocumentListItem>> SearchAsync(
        string? search,
        string? type,
        DateTimeOffset? from,
        DateTimeOffset? to,
        int? limit)
    {
        var normalizedType = NormalizeType(type);
        // Search text is trimmed and wrapped in % for a contains match through ILIKE, and blank
        // text means no search filter.
        var normalizedSearch = string.IsNullOrWhiteSpace(search) ? null : "%" + search.Trim() + "%";
        // The limit defaults to 100 and is clamped to 1..200, so null gives 100, 0 gives 1 and 500
        // gives 200.
        var pageSize = Math.Clamp(limit ?? 100, 1, 200);
        // LIMIT picks the newest candidates before totals are computed, so the projection only
        // aggregates that many documents. The outer ORDER BY sorts the projected rows again,
        // because the CTE output has no guaranteed order.
        var sql = ProjectDocuments($"""
{DocumentCandidatesSql}
ORDER BY d.document_date DESC, d.id DESC LIMIT @Limit
""") + "\nORDER BY DocumentDate DESC, DocumentId DESC";
        // Both date bounds are converted to UTC before binding.
        var parameters = new DynamicParameters(new
        {
            Types = ListedTypes,
            Type = normalizedType,
            FromDate = from?.ToUniversalTime(),
            ToDate = to?.ToUniversalTime(),
            Search = normalizedSearch,
            Limit = pageSize
        });
        await using var connection = _db.Open();
        var rows = await connection.QueryAsync<SalesDocumentListItem>(sql, parameters);
        return rows.ToArray();
    }


    public async Task<ReadPage<SalesDocumentListItem>> SearchPageAsync(
        string? search,
        string? type,
        DateTimeOffset? from,
        DateTimeOffset? to,
        string? scope,
        GridReadQuery query,
        CancellationToken cancellationToken = default)
    {
        // The scope chooses the type set through DocumentGridReader.Types, while the type filter
        // is still normalized against ListedTypes.
        var types = DocumentGridReader.Types(scope, ListedTypes);
        var normalizedType = NormalizeType(type);
        var parameters = new
        {
            Types = types,
            Type = normalizedType,
            FromDate = from?.ToUniversalTime(),
            ToDate = to?.ToUniversalTime(),
            Search = string.IsNullOrWhiteSpace(search) ? null : "%" + search.Trim() + "%"
        };
        // For the returnable scope the projection is wrapped to keep only rows where
        // CanCreateCreditNote is true. pageCandidates is false for that scope, because those rows
        // are dropped only after projection.
        Func<string, string> project = scope == "returnable"
            ? candidates => "SELECT * FROM (" + ProjectDocuments(candidates) + ") source_scope WHERE CanCreateCreditNote = TRUE"
            : ProjectDocuments;
        await using var connection = _db.Open();
        return await DocumentGridReader.ReadAsync<SalesDocumentListItem>(
            connection,
            DocumentCandidatesSql,
            project,
            parameters,
            query,
            ListDefinition,
            cancellationToken,
            pageCandidates: scope != "returnable");
    }

}
