/*
 * Checks and records the conversion of a posted sales proforma into a sales order. ValidateAsync
 * locks the proforma and refuses a second conversion. It also checks dates, customer, a hashed
 * source fingerprint and a one-to-one line mapping. RecordAsync then writes the
 * proforma_conversions header, per-line links and an audit entry in the same caller transaction.
 * Later ValidateAsync calls and CheckReplayAsync read those rows; CheckReplayAsync compares a
 * repeated request by its SHA-256 hash.
 */
using System.Globalization;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dapper;
using GarviLio.Pro.Api.Audit;
using GarviLio.Pro.Api.Sales;
using Npgsql;

namespace GarviLio.Pro.Api.Proformas;

internal static class ProformaConversionPosting
{
    /// <summary>
    /// Uppercase hex SHA-256 of the request's default JSON serialization; RecordAsync stores it and
    /// CheckReplayAsync compares against it.
    /// </summary>
    private static string Hash(SalesOrderCreateRequest request) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(request)));

    /// <summary>
    /// Builds the fingerprint that ValidateAsync requires request.ProformaSourceIdentity to equal:
    /// the selected proforma fields plus the current database oid, packed as jsonb array text and
    /// SHA-256 hashed. Unlike ValidateAsync's lookup, this query does not require posted status.
    /// </summary>
    internal static async Task<string> LoadSourceIdentityAsync(
        NpgsqlConnection connection, NpgsqlTransaction tx, long sourceId)
    {
        var identity = await connection.ExecuteScalarAsync<string>(
                """
                SELECT jsonb_build_array(p.client_request_id, p.request_hash, d.official_number,
                    d.legal_snapshot, d.counterparty_snapshot, database.oid)::text
                FROM sales_proformas p JOIN documents d ON d.id = p.document_id
                JOIN pg_database database ON database.datname = current_database() WHERE p.document_id = @sourceId
                """, new { sourceId }, tx) ?? throw new InvalidOperationException("proforma_not_found");
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity)));
    }

    /// <summary>
    /// Passes only in two cases: the target has no conversion row and the request has no proforma
    /// source, or the stored row's source id and hash both equal the request's. Every other
    /// combination throws.
    /// </summary>
    internal static async Task CheckReplayAsync(
        NpgsqlConnection connection, SalesOrderCreateRequest request, long targetId)
    {
        var existing = await connection.QuerySingleOrDefaultAsync<Replay>(
            "SELECT source_document_id AS SourceId, request_hash AS RequestHash FROM proforma_conversions WHERE target_document_id = @targetId",
            new { targetId });
        if (existing is null && request.ProformaSourceDocumentId is null) return;
        if (existing is null || existing.SourceId != request.ProformaSourceDocumentId ||
            existing.RequestHash != Hash(request))
            throw new InvalidOperationException("proforma_conversion_request_mismatch");
    }

    internal static async Task ValidateAsync(
        NpgsqlConnection connection, NpgsqlTransaction tx, SalesOrderCreateRequest request, DateTimeOffset date)
    {
        // Non-proforma orders may not name proforma line numbers; a null Lines passes.
        if (request.ProformaSourceDocumentId is null)
        {
            if (request.Lines?.Any(x => x.ProformaSourceLineNumber is not null) == true)
                throw new InvalidOperationException("invalid_proforma_conversion");
            return;
        }
        if (request.CorrectionSourceDocumentId is not null) throw new InvalidOperationException("invalid_proforma_conversion");
        var sourceId = request.ProformaSourceDocumentId.Value;
        // FOR UPDATE OF p makes a second transaction converting the same proforma block here until
        // the first one ends. A missing proforma and an unposted one both give proforma_not_found.
        var source = await connection.QuerySingleOrDefaultAsync<Source>(
            """
            SELECT p.customer_id AS CustomerId, p.valid_until AS ValidUntil, d.document_date AS DocumentDate
            FROM sales_proformas p JOIN documents d ON d.id = p.document_id
            WHERE p.document_id = @sourceId AND d.status = 'posted' FOR UPDATE OF p
            """, new { sourceId }, tx) ?? throw new InvalidOperationException("proforma_not_found");
        if (await connection.ExecuteScalarAsync<bool>(
                "SELECT EXISTS (SELECT 1 FROM proforma_conversions WHERE source_document_id = @sourceId)",
                new { sourceId }, tx))
            throw new InvalidOperationException("proforma_already_converted");
        // Compared as UTC calendar dates. Example: for a proforma dated day 10 and valid until day
        // 20, an order dated day 9 or day 21 throws, as does any call made after day 20; an order
        // dated day 20 passes.
        if (DateTimeOffset.UtcNow.Date > source.ValidUntil.UtcDateTime.Date ||
            date.UtcDateTime.Date > source.ValidUntil.UtcDateTime.Date || date.UtcDateTime.Date < source.DocumentDate.UtcDateTime.Date)
            throw new InvalidOperationException("proforma_expired");
        // A proforma without a customer accepts any customer.
        if (source.CustomerId is not null && source.CustomerId != request.CustomerId)
            throw new InvalidOperationException("proforma_customer_mismatch");
        var identity = request.ProformaSourceIdentity;
        var currentIdentity = await LoadSourceIdentityAsync(connection, tx, sourceId);
        if (identity != currentIdentity) throw new InvalidOperationException("proforma_source_changed");
        // At most 200 source lines are loaded, keyed by line number.
        var lines = (await connection.QueryAsync<SourceLine>(
            """
            SELECT line_number AS LineNumber, product_id AS ProductId, quantity, unit_code AS UnitCode
            FROM sales_proforma_lines WHERE document_id = @sourceId ORDER BY line_number LIMIT 200
            """, new { sourceId }, tx)).ToDictionary(x => x.LineNumber);
        var requested = request.Lines?.ToArray() ?? Array.Empty<SalesOrderLineCreateRequest>();
        if (requested.Length != lines.Count || requested.Length == 0 ||
            requested.Select(x => x.ProformaSourceLineNumber).Distinct().Count() != lines.Count)
            throw new InvalidOperationException("proforma_conversion_incomplete");
        var productIds = requested.Select(x => x.ProductId).Distinct().ToArray();
        var products = (await connection.QueryAsync<ProductUnit>(
            "SELECT id, unit_code AS UnitCode FROM products WHERE id = ANY(@productIds)", new { productIds }, tx))
            .ToDictionary(x => x.Id);
        foreach (var line in requested)
        {
            // Quantity must match exactly; the product must match only when the source line fixed
            // one.
            if (line.ProformaSourceLineNumber is not { } number || !lines.TryGetValue(number, out var expected) ||
                line.ProductId <= 0L || line.Quantity != expected.Quantity ||
                (expected.ProductId is not null && line.ProductId != expected.ProductId))
                throw new InvalidOperationException("invalid_proforma_conversion_line");
            if (!products.TryGetValue(line.ProductId, out var product))
                throw new InvalidOperationException("product_not_found");
            // Unit codes are compared trimmed and case-insensitively, so "kg " matches "KG".
            if (!string.Equals(product.UnitCode.Trim(), expected.UnitCode.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("proforma_unit_mismatch");
        }
    }

    internal static async Task RecordAsync(
        NpgsqlConnection connection, NpgsqlTransaction tx, SalesOrderCreateRequest request, long targetId,
        IReadOnlyList<long> targetLineIds, long? userId, AuditService audit)
    {
        if (request.ProformaSourceDocumentId is not { } sourceId) return;
        await connection.ExecuteAsync(
            """
            INSERT INTO proforma_conversions (source_document_id, target_document_id, client_request_id, request_hash, created_by_user_id)
            VALUES (@sourceId, @targetId, @ClientRequestId, @hash, @userId)
            """, new { sourceId, targetId, request.ClientRequestId, hash = Hash(request), userId }, tx);
        // Links request lines to targetLineIds by position, so targetLineIds must follow the order
        // of request.Lines. The ! relies on Lines having been checked non-empty, as ValidateAsync
        // does.
        var lineRows = request.Lines!.Select((line, i) => new
        {
            source_line_number = line.ProformaSourceLineNumber, target_line_id = targetLineIds[i]
        }).ToArray();
        // Inserts all link rows in one statement by expanding a jsonb array; the anonymous
        // property names become the recordset columns.
        await connection.ExecuteAsync(
            """
            INSERT INTO proforma_conversion_lines (source_document_id, source_line_number, target_sales_order_line_id)
            SELECT @sourceId, x.source_line_number, x.target_line_id FROM jsonb_to_recordset(CAST(@json AS jsonb)) AS x(source_line_number int, target_line_id bigint)
            """, new { sourceId, json = JsonSerializer.Serialize(lineRows) }, tx);
        await audit.WriteAsync(connection, tx, new AuditWrite(userId, "proformas.converted", "documents", targetId.ToString(CultureInfo.InvariantCulture), new { sourceId }));
    }

    /// <summary>
    /// Dapper result shapes; the SQL aliases match these property names.
    /// </summary>
    private sealed class Replay { public long SourceId { get; set; } public string RequestHash { get; set; } = ""; }
    private sealed class Source { public long? CustomerId { get; set; } public DateTimeOffset ValidUntil { get; set; } public DateTimeOffset DocumentDate { get; set; } }
    private sealed class SourceLine { public int LineNumber { get; set; } public long? ProductId { get; set; } public decimal Quantity { get; set; } public string UnitCode { get; set; } = ""; }
    private sealed class ProductUnit { public long Id { get; set; } public string UnitCode { get; set; } = ""; }
}
