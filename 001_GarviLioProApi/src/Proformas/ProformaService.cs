/*
 * Issues, lists and reads sales proformas stored in PostgreSQL through Dapper, and checks whether
 * one can be converted. IssueAsync validates and normalizes a request, then hashes it so a retried
 * client request returns the stored result instead of creating a second proforma. Inside one
 * transaction it snapshots the customer, the products and the seller's legal profile, computes
 * amounts with LineMoneyMath, and inserts the document, the proforma header and its lines. It then
 * calls the lifecycle service and reads the summary back. Every read goes through SummarySql
 * limited to status 'posted', so a proforma still in the 'draft' status inserted here is returned
 * by none of them.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Dapper;
using Npgsql;
using GarviLio.Pro.Api.Data;
using GarviLio.Pro.Api.Documents;
using GarviLio.Pro.Api.Shared;
using GarviLio.Pro.Core.Proformas;
using GarviLio.Pro.Core.Calculations;

namespace GarviLio.Pro.Api.Proformas;

/// <summary>
/// Holds no state beyond the injected database factory and lifecycle service, and each public
/// method opens its own connection.
/// </summary>
public sealed class ProformaService(Db db, DocumentLifecycleService lifecycle)
{
    /// <summary>
    /// Runs without a transaction and builds a draft only after the proforma passes five checks: it
    /// is posted, it is not yet converted, it has not expired, every linked product is still
    /// sellable, and every linked product still has its recorded unit.
    /// </summary>
    public async Task<ProformaConversionDraft> PrepareConversionAsync(long id)
    {
        await using var connection = db.Open();
        var detail = await LoadDetailAsync(connection, id) ?? throw new InvalidOperationException("proforma_not_found");
        if (detail.Header.ConvertedDocumentId.HasValue) throw new InvalidOperationException("proforma_already_converted");
        // Compares UTC calendar dates only. A proforma valid until the 10th can still be converted
        // at any time on the 10th in UTC, and is refused from the 11th.
        if (DateTimeOffset.UtcNow.Date > detail.Header.ValidUntil.UtcDateTime.Date) throw new InvalidOperationException("proforma_expired");
        // Free-text lines have no ProductId and are skipped. Distinct ids keep the count
        // comparison below exact when several lines share a product.
        var ids = detail.Lines.Where(x => x.ProductId.HasValue).Select(x => x.ProductId!.Value).Distinct().ToArray();
        var sellable = await connection.QueryAsync<ProformaCatalogProduct>("""
SELECT id, sku, name, unit_code AS UnitCode, track_inventory AS TrackInventory,
    track_by_lot AS TrackByLot, tracking_mode AS TrackingMode
FROM products WHERE id = ANY(@ids) AND is_active AND can_be_sold
""", new { ids });
        var products = sellable.AsList();
        // Any product that is missing, inactive or no longer sellable is absent from the result,
        // so the counts differ. With no product lines, both counts are zero and the check passes.
        if (products.Count != ids.Length) throw new InvalidOperationException("product_not_sellable");
        var productsById = products.ToDictionary(x => x.Id);
        // The dictionary lookup cannot miss here because the count check proved every id was
        // returned. Units are compared trimmed and case-insensitively, so "kg " matches "KG".
        if (detail.Lines.Any(l => l.ProductId.HasValue
            && !string.Equals(l.UnitCode.Trim(), productsById[l.ProductId.Value].UnitCode.Trim(), StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("proforma_unit_mismatch");
        var sourceIdentity = await ProformaConversionPosting.LoadSourceIdentityAsync(connection, null, id);
        return new ProformaConversionDraft(detail, products, sourceIdentity);
    }

    public async Task<ProformaSummary> IssueAsync(ProformaIssueRequest request, long? userId)
    {
        Validate(request);
        // Normalization runs before hashing, so the stored hash describes the values that are
        // persisted. A blank Notes becomes null, and the customer name loses surrounding spaces.
        request = request with
        {
            DocumentDate = request.DocumentDate.ToUniversalTime(),
            ValidUntil = request.ValidUntil.ToUniversalTime(),
            CustomerName = request.CustomerName.Trim(), Notes = string.IsNullOrWhiteSpace(request.Notes) ? null : request.Notes.Trim()
        };
        // The hash is the uppercase hex SHA-256 of the whole serialized request, including
        // ClientRequestId and every line. Any field change on a retry therefore gives a different
        // hash.
        var hash = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(request)));
        await using var connection = db.Open();
        await using var transaction = await connection.BeginTransactionAsync();
        // Taking the lock before the replay lookup stops two concurrent calls with the same
        // ClientRequestId from both finding no row and both inserting.
        await ClientRequestLock.AcquireTransactionAsync(connection, transaction, "proformas", request.ClientRequestId);
        var replay = await connection.QuerySingleOrDefaultAsync<Replay?>("""
SELECT document_id AS DocumentId, request_hash AS RequestHash FROM sales_proformas WHERE client_request_id = @ClientRequestId
""", new { request.ClientRequestId }, transaction);
        if (replay != null)
        {
            // The same ClientRequestId sent with a different payload is rejected rather than
            // treated as a replay.
            if (replay.RequestHash != hash) throw new InvalidOperationException("proforma_request_mismatch");
            var result = await LoadSummaryAsync(connection, transaction, replay.DocumentId);
            // The commit also releases the request lock for a replay.
            await transaction.CommitAsync(); return result;
        }
        var precision = await DocumentRoundingPolicy.LoadCurrentAsync(connection, transaction);
        var customerName = request.CustomerName; string customerSnapshot;
        // A linked customer's database name replaces the name in the request. FOR SHARE keeps the
        // customer row from changing until commit.
        if (request.CustomerId.HasValue)
        {
            var c = await connection.QuerySingleOrDefaultAsync<CustomerSnapshot>("""
SELECT name, jsonb_build_object('Name', name, 'Address', address, 'LegalForm', legal_form,
    'ActivityNature', activity_nature, 'Rc', rc, 'Nif', nif, 'Nis', nis, 'Ai', ai)::text AS Json
FROM customers WHERE id = @CustomerId AND is_active FOR SHARE
""", new { request.CustomerId }, transaction) ?? throw new InvalidOperationException("customer_not_found");
            customerName = c.Name; customerSnapshot = c.Json;
        }
        else customerSnapshot = JsonSerializer.Serialize(new { Name = customerName });
        var ids = request.Lines.Where(x => x.ProductId.HasValue).Select(x => x.ProductId!.Value).Distinct().ToArray();
        var rows = await connection.QueryAsync<CatalogSnapshot>("""
SELECT id, sku, name, unit_code AS UnitCode FROM products
WHERE id = ANY(@ids) AND is_active AND can_be_sold FOR SHARE
""", new { ids }, transaction);
        var products = rows.ToDictionary(x => x.Id);
        if (products.Count != ids.Length) throw new InvalidOperationException("product_not_sellable");
        // This rechecks the length because a name loaded from the customers table did not pass
        // through Validate.
        if (customerName.Length > 250) throw new InvalidOperationException("invalid_proforma_request");
        // Catalog names and units must fit the same limits Validate applies to free-text lines,
        // because they are copied into the same line columns.
        if (products.Values.Any(x => string.IsNullOrWhiteSpace(x.Name) || x.Name.Length > 250
            || string.IsNullOrWhiteSpace(x.UnitCode) || x.UnitCode.Length > 30)) throw new InvalidOperationException("invalid_proforma_line");
        // Takes the lowest-id active legal profile, and fails when none exists.
        var company = await connection.QuerySingleOrDefaultAsync<DocumentRenderCompany>("""
SELECT legal_name AS LegalName, trade_name AS TradeName, legal_form AS LegalForm,
    activity_nature AS ActivityNature, capital_social AS CapitalSocial,
    rc, nif, nis, ai, address, city, country, phone, fax, email
FROM company_legal_profiles WHERE is_active ORDER BY id LIMIT 1 FOR SHARE
""", null, transaction) ?? throw new InvalidOperationException("seller_legal_profile_incomplete");
        // When a percent-mode line has DiscountValue 0, DiscountPercent is used instead. For
        // example, DiscountValue 0 with DiscountPercent 10 passes 10. The same rule is repeated
        // for discount_value below.
        var calculation = LineMoneyMath.ComputeDocument(request.Lines.Select(x =>
            new DocumentLineInput(x.Quantity, x.UnitPrice, x.DiscountMode,
                x.DiscountValue == 0m && x.DiscountMode == "percent" ? x.DiscountPercent : x.DiscountValue, x.TaxRate, true)).ToArray(),
            request.GlobalDiscountMode, request.GlobalDiscountValue, precision);
        // The document starts as 'draft' with calculation version 1, and the company row is stored
        // as JSON for the legal snapshot.
        var documentId = await connection.ExecuteScalarAsync<long>("""
INSERT INTO documents (document_type_code, status, document_date, counterparty_kind,
    counterparty_snapshot, legal_snapshot, created_by_user_id, rounding_precision, calculation_version)
VALUES ('sales_proforma', 'draft', @DocumentDate, 'customer', CAST(@customerSnapshot AS jsonb),
    CAST(@companyJson AS jsonb), @userId, @precision, @version) RETURNING id
""", new { request.DocumentDate, customerSnapshot, companyJson = JsonSerializer.Serialize(company), userId, precision, version = 1 }, transaction);
        // ClientRequestId and the hash stored here are what the replay lookup above reads on a
        // retry.
        await connection.ExecuteAsync("""
INSERT INTO sales_proformas (document_id, client_request_id, request_hash, customer_id, customer_name,
    valid_until, notes, global_discount_mode, global_discount_value, global_discount_amount)
VALUES (@documentId, @ClientRequestId, @hash, @CustomerId, @customerName, @ValidUntil, @Notes,
    @GlobalDiscountMode, @GlobalDiscountValue, @GlobalDiscountAmount)
""", new { documentId, request.ClientRequestId, hash, request.CustomerId, customerName, request.ValidUntil,
    request.Notes, request.GlobalDiscountMode, request.GlobalDiscountValue, calculation.GlobalDiscountAmount }, transaction);
        // Each request line is paired with its computed result by position, and line numbers start
        // at 1.
        var lines = request.Lines.Select((x, index) =>
        {
            var product = x.ProductId.HasValue ? products[x.ProductId.Value] : null;
            var resultLine = calculation.Lines[index];
            return new
            {
                line_number = index + 1,
                product_id = x.ProductId, product_sku = product?.Sku ?? "",
                product_name = product?.Name ?? x.ProductName.Trim(), unit_code = product?.UnitCode ?? x.UnitCode.Trim(),
                quantity = x.Quantity, unit_price = x.UnitPrice,
                discount_percent = resultLine.Gross > 0
                    ? resultLine.LineDiscount / resultLine.Gross * 100m : 0m,
                discount_mode = x.DiscountMode,
                discount_value = x.DiscountValue == 0m && x.DiscountMode == "percent" ? x.DiscountPercent : x.DiscountValue,
                tax_rate = x.TaxRate,
                global_discount_share = resultLine.GlobalDiscountShare,
                line_ht = resultLine.Net, line_tax = resultLine.Tax
            };
        }).ToArray();
        // All lines are inserted in one statement by expanding the JSON array. The anonymous
        // type's property names must match the recordset column names exactly.
        await connection.ExecuteAsync("""
INSERT INTO sales_proforma_lines (document_id, line_number, product_id, product_sku, product_name,
    unit_code, quantity, unit_price, discount_percent, discount_mode, discount_value, tax_rate, global_discount_share, line_ht, line_tax)
SELECT @documentId, x.* FROM jsonb_to_recordset(CAST(@linesJson AS jsonb)) AS x(
    line_number int, product_id bigint, product_sku text, product_name text, unit_code text,
    quantity numeric, unit_price numeric, discount_percent numeric, discount_mode text,
    discount_value numeric, tax_rate numeric, global_discount_share numeric, line_ht numeric, line_tax numeric)
""", new { documentId, linesJson = JsonSerializer.Serialize(lines) }, transaction);
        // Runs only after the header and lines exist. The summary read that follows stays in the
        // same transaction, so it sees the state the lifecycle step left.
        await lifecycle.IssueProformaAsync(connection, transaction, documentId, request.DocumentDate, userId);
        var issued = await LoadSummaryAsync(connection, transaction, documentId);
        await transaction.CommitAsync();
        return issued;
    }

    /// <summary>
    /// Dates must be exactly UTC midnight, ValidUntil must fall 0 to 3660 days after DocumentDate,
    /// a percent discount is capped at 100, and mode "none" requires a value of 0.
    /// </summary>
    private static void Validate(ProformaIssueRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.ClientRequestId) || request.ClientRequestId.Length > 100
            || request.DocumentDate == default || request.DocumentDate.Offset != TimeSpan.Zero
            || request.DocumentDate.TimeOfDay != TimeSpan.Zero
            || request.ValidUntil.Offset != TimeSpan.Zero
            || request.ValidUntil.TimeOfDay != TimeSpan.Zero
            || request.ValidUntil < request.DocumentDate
            || request.ValidUntil - request.DocumentDate > TimeSpan.FromDays(3660)
            || string.IsNullOrWhiteSpace(request.CustomerName) || request.CustomerName.Trim().Length > 250
            || request.Notes?.Length > 4000
            || request.CustomerId is <= 0
            || request.GlobalDiscountMode is not ("none" or "percent" or "amount")
            || request.GlobalDiscountValue < 0 || request.GlobalDiscountValue > 1000000000000m
            || request.GlobalDiscountMode == "percent" && request.GlobalDiscountValue > 100
            || request.GlobalDiscountMode == "none" && request.GlobalDiscountValue != 0) throw new InvalidOperationException("invalid_proforma_request");
        // A null Lines list also fails this pattern and gets the same error.
        if (request.Lines is not { Count: >= 1 and <= 200 }) throw new InvalidOperationException("proforma_lines_required");
        // Amounts are capped per line, including the product of quantity and unit price. A line
        // without a ProductId must carry its own name and unit.
        foreach (var line in request.Lines)
            if (line is null || line.ProductId is <= 0 || line.Quantity <= 0 || line.Quantity > 1000000000
                || line.UnitPrice < 0 || line.UnitPrice > 1000000000000m
                || line.Quantity * line.UnitPrice > 1000000000000m
                || line.DiscountPercent < 0 || line.DiscountPercent > 100
                || line.DiscountMode is not ("percent" or "amount")
                || line.DiscountValue < 0 || line.DiscountValue > 1000000000000m
                || line.DiscountMode == "percent" && line.DiscountValue > 100
                || line.TaxRate < 0 || line.TaxRate > 100
                || (line.ProductId == null && (string.IsNullOrWhiteSpace(line.ProductName)
                    || line.ProductName.Trim().Length > 250 || string.IsNullOrWhiteSpace(line.UnitCode)
                    || line.UnitCode.Trim().Length > 30)))
                throw new InvalidOperationException("invalid_proforma_line");
    }

    /// <summary>
    /// Returns null for a missing id and for any proforma whose document is not 'posted'.
    /// </summary>
    private static Task<ProformaSummary?> LoadSummaryAsync(NpgsqlConnection connection, NpgsqlTransaction? tx, long id)
        => connection.QuerySingleOrDefaultAsync<ProformaSummary?>(SummarySql + " WHERE p.document_id = @id AND d.status = 'posted'", new { id }, tx);

    /// <summary>
    /// Uses keyset paging in descending id order, and a null beforeId starts from the newest row.
    /// The limit is clamped, so 500 becomes 100 and 0 becomes 1.
    /// </summary>
    public async Task<IReadOnlyList<ProformaSummary>> ListAsync(long? beforeId, int limit = 50)
    {
        await using var connection = db.Open();
        var rows = await connection.QueryAsync<ProformaSummary>(SummarySql + """
 WHERE p.document_id < @beforeId AND d.status = 'posted'
 ORDER BY p.document_id DESC LIMIT @limit
""", new { beforeId = beforeId ?? long.MaxValue, limit = Math.Clamp(limit, 1, 100) });
        return rows.AsList();
    }
    /// <summary>
    /// Delegates filtering, sorting and paging to GridPageSql, with DocumentId as the sort key
    /// passed in.
    /// </summary>
    public async Task<GarviLio.Pro.Core.Lists.ReadPage<ProformaSummary>> ListPageAsync(
        GarviLio.Pro.Core.Lists.GridReadQuery query, CancellationToken ct = default)
    {
        await using var connection = db.Open();
        return await GridPageSql.ReadAsync<ProformaSummary>(connection, SummarySql + " WHERE d.status = 'posted'", null, query,
            new("DocumentId", [new("DocumentId", true)]), ct);
    }
    public async Task<ProformaDetail?> GetAsync(long id)
    {
        await using var connection = db.Open();
        return await LoadDetailAsync(connection, id);
    }

    /// <summary>
    /// Loads the header first so that unposted or unknown ids return null. QuerySingleAsync is then
    /// used because the proforma row is known to exist.
    /// </summary>
    private static async Task<ProformaDetail?> LoadDetailAsync(NpgsqlConnection connection, long id)
    {
        var header = await LoadSummaryAsync(connection, null, id);
        if (header == null) return null;
        var detail = await connection.QuerySingleAsync<ProformaDetail>("""
SELECT p.notes, p.global_discount_mode AS GlobalDiscountMode, p.global_discount_value AS GlobalDiscountValue,
    p.global_discount_amount AS GlobalDiscountAmount, d.rounding_precision AS RoundingPrecision
FROM sales_proformas p JOIN documents d ON d.id = p.document_id WHERE p.document_id = @id
""", new { id });
        detail.Header = header;
        // The limit of 200 lines matches the maximum that Validate accepts.
        var lines = await connection.QueryAsync<ProformaLine>("""
SELECT line_number AS LineNumber, product_id AS ProductId, product_sku AS ProductSku,
    product_name AS ProductName, unit_code AS UnitCode, quantity, unit_price AS UnitPrice,
    discount_percent AS DiscountPercent, discount_mode AS DiscountMode, discount_value AS DiscountValue,
    tax_rate AS TaxRate, global_discount_share AS GlobalDiscountShare,
    line_ht AS LineHt, line_tax AS LineTax
FROM sales_proforma_lines WHERE document_id = @id ORDER BY line_number LIMIT 200
""", new { id });
        detail.Lines = lines.AsList();
        return detail;
    }

    /// <summary>
    /// Has no WHERE clause, so callers append one. Total sums line_ht plus line_tax through a
    /// subquery and is 0 for a proforma without lines. The left joins leave ConvertedDocumentId
    /// null until a conversion row exists.
    /// </summary>
    private const string SummarySql = """
SELECT p.document_id AS DocumentId, d.official_number AS OfficialNumber, d.document_date AS DocumentDate,
    p.valid_until AS ValidUntil, p.customer_id AS CustomerId, p.customer_name AS CustomerName,
    c.target_document_id AS ConvertedDocumentId, target.official_number AS ConvertedNumber,
    (SELECT COALESCE(SUM(l.line_ht + l.line_tax), 0) FROM sales_proforma_lines l WHERE l.document_id = p.document_id) AS Total
FROM sales_proformas p JOIN documents d ON d.id = p.document_id
LEFT JOIN proforma_conversions c ON c.source_document_id = p.document_id
LEFT JOIN documents target ON target.id = c.target_document_id
""";
    /// <summary>
    /// These are private Dapper mapping targets for the replay lookup, the product snapshot and the
    /// customer snapshot queries.
    /// </summary>
    private sealed class Replay { public long DocumentId { get; set; } public string RequestHash { get; set; } = ""; }
    private sealed class CatalogSnapshot { public long Id { get; set; } public string Sku { get; set; } = ""; public string Name { get; set; } = ""; public string UnitCode { get; set; } = ""; }
    private sealed class CustomerSnapshot { public string Name { get; set; } = ""; public string Json { get; set; } = "{}"; }
}
