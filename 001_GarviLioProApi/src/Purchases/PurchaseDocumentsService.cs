/*
 * Reads posted purchase receipts, invoices, orders and credit notes from PostgreSQL through
 * Dapper, where each document is joined to its purchase_orders row. GetAsync builds one detail
 * record from three queries on a single connection: the header, then its lines, then the serial
 * units grouped onto those lines. SearchAsync and SearchPageAsync share one candidate filter
 * query. Both wrap it in a projection that adds totals, returned amounts, settlement figures,
 * credit-note eligibility and linked document references, and the paged variant hands the
 * candidate query and projection to DocumentGridReader.
 */
using Dapper;
using GarviLio.Pro.Api.Data;
using GarviLio.Pro.Api.Documents;
using GarviLio.Pro.Api.Payments;
using GarviLio.Pro.Core.Lists;

namespace GarviLio.Pro.Api.Purchases;

public sealed class PurchaseDocumentsService
{
    private readonly Db _db;
    private static readonly string[] ListedTypes =
    [
        "purchase_receipt",
        "purchase_invoice",
        "purchase_order",
        "purchase_credit_note"
    ];
    /// <summary>
    /// Candidate filter: each null parameter switches its condition off, FromDate is inclusive and
    /// ToDate exclusive, and Search must already carry its % wildcards for the case-insensitive
    /// ILIKE. The inner join drops documents that have no purchase_orders row.
    /// </summary>
    private const string DocumentCandidatesSql = """
        SELECT d.id AS document_id,
               d.document_type_code,
               d.official_number,
               d.document_date,
               d.correction_status,
               d.corrected_by_document_id,
               po.id AS purchase_order_id,
               po.supplier_name,
               po.supplier_invoice_number,
               po.notes
        FROM documents d
        JOIN purchase_orders po ON po.document_id = d.id
        WHERE d.status = 'posted'
          AND d.document_type_code = ANY(@Types)
          AND (@Type IS NULL OR d.document_type_code = @Type)
          AND (@FromDate IS NULL OR d.document_date >= @FromDate)
          AND (@ToDate IS NULL OR d.document_date < @ToDate)
          AND (
              @Search IS NULL
              OR d.official_number ILIKE @Search
              OR po.supplier_name ILIKE @Search
              OR po.supplier_invoice_number ILIKE @Search
          )
        """;

    /// <summary>
    /// Passed to DocumentGridReader as the row key column and default sort for paged reads.
    /// </summary>
    private static readonly GridReadDefinition<PurchaseDocumentListItem> ListDefinition = new(
        "DocumentId",
        [new GridSort("DocumentDate", true)]);

    public PurchaseDocumentsService(Db db)
    {
        _db = db;
    }

    /// <summary>
    /// Funda la sabana de detalle del documento sobre una sola conexion:
    /// la cabecera del documento, sus lineas y los series vinculados a cada
    /// linea.
    /// </summary>
    public async Task<PurchaseDocumentDetail?> GetAsync(long documentId)
    {
        // All three detail queries run on this one connection, which is disposed when the method
        // returns.
        await using var connection = _db.Open();

        const string headerSql = """
            SELECT d.id AS DocumentId,
                   po.id AS PurchaseOrderId,
                   d.document_type_code AS DocumentTypeCode,
                   d.status AS Status,
                   d.official_number AS OfficialNumber,
                   d.document_date AS DocumentDate,
                   po.supplier_id AS SupplierId,
                   po.supplier_name AS SupplierName,
                   po.supplier_invoice_number AS SupplierInvoiceReference,
                   po.payment_status AS PaymentStatus,
                   po.payment_method AS PaymentMethod,
                   po.paid_amount AS PaidAmount,
                   po.notes AS Notes
            FROM documents d
            JOIN purchase_orders po ON po.document_id = d.id
            WHERE d.id = @DocumentId
            LIMIT 1
            """;
        // Unlike the search queries, there is no status filter here, so a document in any status
        // is returned.
        var header = await connection.QuerySingleOrDefaultAsync<PurchaseDocumentDetail>(
            headerSql, new { DocumentId = documentId });
        // Null covers both a missing document id and a document with no purchase_orders row,
        // because the header uses an inner join.
        if (header is null) return null;

        // The left join to products keeps lines that have no product or whose product row is gone,
        // and the COALESCE calls give them false, false and 'none' tracking defaults.
        const string linesSql = """
            SELECT pol.id AS LineId,
                   pol.product_id AS ProductId,
                   pol.product_sku AS ProductSku,
                   pol.product_name AS ProductName,
                   pol.unit_code AS UnitCode,
                   pol.quantity AS Quantity,
                   pol.unit_cost AS UnitCost,
                   pol.sale_price AS SalePrice,
                   pol.discount_percent AS DiscountPercent,
                   pol.tax_rate AS TaxRate,
                   pol.lot_id AS LotId,
                   pol.lot_code AS LotCode,
                   pol.supplier_lot_code AS SupplierLotCode,
                   pol.expires_at AS ExpiresAt,
                   pol.cartons_count AS CartonsCount,
                   pol.units_per_carton AS UnitsPerCarton,
                   COALESCE(p.track_inventory, FALSE) AS TrackInventory,
                   COALESCE(p.track_by_lot, FALSE) AS TrackByLot,
                   COALESCE(p.tracking_mode, 'none') AS TrackingMode
            FROM purchase_order_lines pol
            LEFT JOIN products p ON p.id = pol.product_id
            WHERE pol.purchase_order_id = @PurchaseOrderId
            ORDER BY pol.id
            """;
        var lines = await connection.QueryAsync<PurchaseDocumentDetailLine>(
            linesSql, new { PurchaseOrderId = header.PurchaseOrderId });
        // Materialised once so that the id array and the later SerialUnits assignments work on the
        // same line objects.
        var lineList = lines.AsList();

        var lineIds = lineList.Select(x => x.LineId).ToArray();
        // With no lines there is nothing to attach serials to, so the serial query is skipped.
        if (lineIds.Length > 0)
        {
            // Rows are ordered by serial id so that each line's group keeps that order after
            // grouping, and LotId is always null for serials.
            const string serialsSql = """
                SELECT pols.purchase_order_line_id AS PurchaseOrderLineId,
                       pols.id AS SerialUnitId,
                       pols.imei AS Imei,
                       pols.serial_number AS SerialNumber,
                       pols.condition_code AS ConditionCode,
                       NULL AS LotId,
                       pols.purchase_price AS PurchasePrice,
                       pols.planned_sale_price AS PlannedSalePrice,
                       pols.notes AS Notes
                FROM purchase_order_line_serials pols
                WHERE pols.purchase_order_line_id = ANY(@LineIds)
                ORDER BY pols.id
                """;
            var serialRows = await connection.QueryAsync<PurchaseDocumentDetailSerial>(
                serialsSql, new { LineIds = lineIds });
            var byLine = serialRows
                .GroupBy(x => x.PurchaseOrderLineId)
                .ToDictionary(g => g.Key, g => (IReadOnlyCollection<PurchaseDocumentDetailSerial>)g.ToArray());

            foreach (var line in lineList)
            {
                if (byLine.TryGetValue(line.LineId, out var serials))
                {
                    line.SerialUnits = serials;
                }
                else
                {
                    // Lines without serials get an empty array rather than null, so callers can
                    // enumerate SerialUnits on every line that was loaded.
                    line.SerialUnits = Array.Empty<PurchaseDocumentDetailSerial>();
                }
            }
        }

        header.Lines = lineList;
        return header;
    }

    /// <summary>Esta nota de credito de compra esta posteada?</summary>
    public async Task<bool> IsPostedCreditNoteAsync(long documentId)
    {
        await using var connection = _db.Open();
        // EXISTS always yields one row, so the result is false for a missing id, an unposted
        // document or any other type code.
        return await connection.ExecuteScalarAsync<bool>(
            """
            SELECT EXISTS (
                SELECT 1 FROM documents
                WHERE id = @DocumentId AND status = 'posted'
                  AND document_type_code = 'purchase_credit_note'
            )
            """, new { DocumentId = documentId });
    }

    /// <summary>
    /// A blank value gives null, which means no type filter. Otherwise the trimmed value must match
    /// a listed type ignoring case: " purchase_invoice " becomes "purchase_invoice", while an
    /// unknown code gives null and so widens the search instead of emptying it.
    /// </summary>
    private static string? NormalizeType(string? type) =>
        string.IsNullOrWhiteSpace(type)
            ? null
            : ListedTypes.Contains(type.Trim(), StringComparer.OrdinalIgnoreCase)
                ? type.Trim()
                : null;

    /// <summary>
    /// Wraps candidates as the matched CTE. It totals lines through report_purchase_line_totals,
    /// and sums the totals of non-cancelled credit notes linked by a 'purchase_credit_note'
    /// document link. For receipt and invoice lines that have a product, it counts lines still
    /// returnable. Example: a quantity of 10 with non-cancelled credits of 4 and 6 is not
    /// returnable, but if the 4 is cancelled, 6 &lt; 10 makes it returnable. CanCreateCreditNote
    /// also needs correction_status 'none'. For credit notes, the link falls back to the lowest-id
    /// source document, and an empty supplier name shows '-'.
    /// </summary>
    private static string ProjectDocuments(string candidates) => DocumentListStatus.Project($"""
        WITH matched AS (
            {candidates}
        ),
        line_totals AS (
            SELECT m.document_id,
                   COALESCE(SUM(lines.line_total), 0)::numeric(18, 2) AS total_amount
            FROM matched m
            CROSS JOIN LATERAL report_purchase_line_totals(m.document_type_code, m.purchase_order_id) AS lines(line_total)
            GROUP BY m.document_id
        ),
        returned_totals AS (
            SELECT m.document_id,
                   COALESCE(SUM(lines.line_total), 0)::numeric(18, 2) AS returned_amount
            FROM matched m
            JOIN document_links dl ON dl.source_document_id = m.document_id
            JOIN purchase_orders credit_order ON credit_order.document_id = dl.target_document_id
            JOIN documents credit_doc ON credit_doc.id = credit_order.document_id
            CROSS JOIN LATERAL report_purchase_line_totals(credit_doc.document_type_code, credit_order.id) AS lines(line_total)
            WHERE dl.link_type = 'purchase_credit_note'
              AND credit_doc.status <> 'cancelled'
            GROUP BY m.document_id
        ),
        source_lines AS (
            SELECT pol.id,
                   pol.quantity,
                   m.document_id
            FROM matched m
            JOIN purchase_order_lines pol ON pol.purchase_order_id = m.purchase_order_id
            WHERE m.document_type_code IN ('purchase_receipt', 'purchase_invoice')
              AND pol.product_id IS NOT NULL
        ),
        returned_quantities AS (
            SELECT link.source_purchase_order_line_id,
                   SUM(link.quantity) AS returned_quantity
            FROM source_lines source
            JOIN purchase_credit_note_line_links link ON link.source_purchase_order_line_id = source.id
            JOIN purchase_order_lines credit_line ON credit_line.id = link.credit_purchase_order_line_id
            JOIN purchase_orders credit_order ON credit_order.id = credit_line.purchase_order_id
            JOIN documents credit_doc ON credit_doc.id = credit_order.document_id
            WHERE credit_doc.status <> 'cancelled'
            GROUP BY link.source_purchase_order_line_id
        ),
        returnable_documents AS (
            SELECT source.document_id,
                   COUNT(*) AS returnable_line_count
            FROM source_lines source
            LEFT JOIN returned_quantities returned ON returned.source_purchase_order_line_id = source.id
            WHERE source.quantity > COALESCE(returned.returned_quantity, 0)
            GROUP BY source.document_id
        )
        SELECT m.document_id AS DocumentId,
               m.document_type_code AS DocumentTypeCode,
               m.official_number AS OfficialNumber,
               m.document_date AS DocumentDate,
               COALESCE(NULLIF(m.supplier_name, ''), '-') AS SupplierName,
               m.supplier_invoice_number AS SupplierInvoiceReference,
               m.notes AS Notes,
               payment.payment_status AS PaymentStatus,
               payment.settled_amount AS SettledAmount,
               payment.outstanding_amount AS OutstandingAmount,
               COALESCE(lt.total_amount, 0)::numeric(18, 2) AS TotalAmount,
               COALESCE(rt.returned_amount, 0)::numeric(18, 2) AS ReturnedAmount,
               (
                   m.document_type_code IN ('purchase_receipt', 'purchase_invoice')
                   AND m.correction_status = 'none'
                   AND COALESCE(rd.returnable_line_count, 0) > 0
               ) AS CanCreateCreditNote,
               m.correction_status AS CorrectionStatus,
               COALESCE(cb.official_number, rev.official_number) AS LinkedOfficialNumber,
               COALESCE(m.corrected_by_document_id, rev.source_document_id) AS LinkedDocumentId
        FROM matched m
        {DocumentSettlementSql.Join(false)}
        LEFT JOIN line_totals lt ON lt.document_id = m.document_id
        LEFT JOIN returned_totals rt ON rt.document_id = m.document_id
        LEFT JOIN returnable_documents rd ON rd.document_id = m.document_id
        LEFT JOIN documents cb ON cb.id = m.corrected_by_document_id
        LEFT JOIN LATERAL (
            SELECT src.id AS source_document_id, src.official_number
            FROM document_links dl2
            JOIN documents src ON src.id = dl2.source_document_id
            WHERE dl2.target_document_id = m.document_id
              AND m.document_type_code = 'purchase_credit_note'
            ORDER BY dl2.source_document_id
            LIMIT 1
        ) rev ON true
        """);

    /// <summary>
    /// Unpaged search returning up to a bounded number of the newest matching documents with their
    /// computed list columns.
    /// </summary>
    public async Task<IReadOnlyCollection<PurchaseDocumentListItem>> SearchAsync(
        string? search,
        string? type,
        DateTimeOffset? from,
        DateTimeOffset? to,
        int? limit)
    {
        var normalizedType = NormalizeType(type);
        // Blank search text disables the text filter; otherwise it is trimmed and wrapped as
        // %text% for a contains match.
        var searchPattern = string.IsNullOrWhiteSpace(search) ? null : $"%{search.Trim()}%";
        // Null gives 100, and values are clamped to 1..200, so 0 becomes 1 and 500 becomes 200.
        var boundedLimit = Math.Clamp(limit ?? 100, 1, 200);
        await using var connection = _db.Open();
        // The LIMIT sits inside the candidate CTE, so it counts newest candidate documents before
        // any totals are computed. The outer ORDER BY then sorts the projected rows, because the
        // CTE's order does not carry through to the final select. Dates are converted to UTC
        // before binding.
        var rows = await connection.QueryAsync<PurchaseDocumentListItem>(
            ProjectDocuments(DocumentCandidatesSql
                + "\nORDER BY d.document_date DESC, d.id DESC LIMIT @Limit")
            + "\nORDER BY DocumentDate DESC, DocumentId DESC",
            new DynamicParameters(new
            {
                Types = ListedTypes,
                Type = normalizedType,
                FromDate = from?.ToUniversalTime(),
                ToDate = to?.ToUniversalTime(),
                Search = searchPattern,
                Limit = boundedLimit
            }));
        return rows.ToArray();
    }

    /// <summary>
    /// Paged, sortable variant whose paging, sorting and row counts are delegated to
    /// DocumentGridReader, with an optional scope that narrows the rows.
    /// </summary>
    public async Task<ReadPage<PurchaseDocumentListItem>> SearchPageAsync(
        string? search,
        string? type,
        DateTimeOffset? from,
        DateTimeOffset? to,
        string? scope,
        GridReadQuery query,
        CancellationToken cancellationToken = default)
    {
        // The type list comes from DocumentGridReader.Types given the scope and ListedTypes, and
        // the type filter from NormalizeType still applies on top of it.
        var types = DocumentGridReader.Types(scope, ListedTypes);
        var normalizedType = NormalizeType(type);
        // No Limit parameter here, because the page size comes from the grid query.
        var parameters = new
        {
            Types = types,
            Type = normalizedType,
            FromDate = from?.ToUniversalTime(),
            ToDate = to?.ToUniversalTime(),
            Search = string.IsNullOrWhiteSpace(search) ? null : $"%{search.Trim()}%"
        };
        // For the "returnable" scope, the projection is wrapped in a subquery so that the computed
        // CanCreateCreditNote column can be filtered. Any other scope uses the plain projection.
        Func<string, string>? projection = scope == "returnable"
            ? candidates => $"SELECT * FROM ({ProjectDocuments(candidates)}) source_scope WHERE CanCreateCreditNote = TRUE"
            : ProjectDocuments;

        await using var connection = _db.Open();
        // The final argument is false only for the "returnable" scope and true for every other
        // scope.
        return await DocumentGridReader.ReadAsync(
            connection, DocumentCandidatesSql, projection, parameters,
            query, ListDefinition, cancellationToken,
            scope != "returnable");
    }
}
