/*
 * Decides whether an interrupted credit note against a source document may be resumed without
 * review. It compares up to three values captured earlier with freshly read ones: the database
 * OID, a hash of the source document's identity columns, and optionally a hash of the source's
 * credit-note history. Any mismatch throws credit_note_recovery_requires_review. Source order
 * lines are row-locked before the history is compared, and the history hash is built from links to
 * existing credit notes, capped at MaxEntries rows.
 */
using Dapper;
using Npgsql;

namespace GarviLio.Pro.Api.CreditNotes;

internal static class CreditNoteRecoveryPolicy
{
    /// <summary>
    /// Returns the current database's OID, so a generation captured on a different database does
    /// not match.
    /// </summary>
    internal static Task<long> ReadGenerationAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction) =>
        connection.ExecuteScalarAsync<long>(
            "SELECT oid::bigint FROM pg_database WHERE datname = current_database()",
            transaction: transaction);

    internal static async Task<string?> ReadSourceIdentityAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long source)
    {
        var identity = await connection.QuerySingleOrDefaultAsync<string?>(
            """
            SELECT jsonb_build_object('id',id,'type',document_type_code,'number',official_number,
                'created',extract(epoch FROM created_at),'date',extract(epoch FROM document_date))::text
            FROM documents WHERE id=@source
            """, new { source }, transaction);
        // The jsonb text is hashed through CreditNoteReplay.Hash. A missing document yields null,
        // which EnsureResumableAsync treats as a mismatch.
        return identity is null ? null : CreditNoteReplay.Hash(identity);
    }

    internal static async Task EnsureResumableAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string domain,
        long source,
        long? generation,
        string? sourceIdentity,
        string? historyBaseline)
    {
        // domain is spliced into table and column names below, so only these two values are
        // allowed.
        if (domain is not ("sales" or "purchase"))
            throw new ArgumentOutOfRangeException(nameof(domain));
        // Null, zero or negative generations fail before any query runs; otherwise the stored
        // value must equal the current OID.
        if (generation is null or <= 0 || generation != await ReadGenerationAsync(connection, transaction))
            throw new InvalidOperationException("credit_note_recovery_requires_review");
        if (string.IsNullOrWhiteSpace(sourceIdentity) ||
            sourceIdentity != await ReadSourceIdentityAsync(connection, transaction, source))
            throw new InvalidOperationException("credit_note_recovery_requires_review");
        // Locks the source's order lines in id order. If there are no lines, the source has
        // nothing to credit and recovery stops for review.
        var ids = (await connection.QueryAsync<long>(
            $"""
            SELECT l.id FROM {domain}_order_lines l
            JOIN {domain}_orders o ON o.id=l.{domain}_order_id
            WHERE o.document_id=@source ORDER BY l.id FOR UPDATE OF l
            """, new { source }, transaction)).ToList();
        if (ids.Count == 0) throw new InvalidOperationException("credit_note_recovery_requires_review");
        // With a baseline, the current history must hash to exactly the captured value, and the
        // existence check below is skipped. A null current hash, meaning the history is too long
        // to hash, also fails.
        if (historyBaseline is not null)
        {
            var current = await CreditNoteRecoveryHistory.ReadAsync(
                connection, transaction, domain, source);
            if (current is null || historyBaseline != current)
                throw new InvalidOperationException("credit_note_recovery_requires_review");
            return;
        }
        // Without a baseline, any existing credit-note document link or line link on the source
        // means earlier work may already exist, so review is required.
        var linked = await connection.ExecuteScalarAsync<bool>(
            $"""
            SELECT EXISTS (SELECT 1 FROM document_links
                WHERE source_document_id=@source AND link_type=@type)
            OR EXISTS (SELECT 1 FROM {domain}_credit_note_line_links
                WHERE source_{domain}_order_line_id=ANY(@ids))
            """, new { source, type = domain + "_credit_note", ids = ids.ToArray() }, transaction);
        if (linked) throw new InvalidOperationException("credit_note_recovery_requires_review");
    }
}

internal static class CreditNoteRecoveryHistory
{
    /// <summary>
    /// Each query branch fetches MaxEntries + 1 rows, so overflow is detected without reading every
    /// link.
    /// </summary>
    private const int MaxEntries = 4096;

    internal static async Task<string?> ReadAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string domain,
        long source)
    {
        if (domain is not ("sales" or "purchase"))
            throw new ArgumentOutOfRangeException(nameof(domain));
        var unitColumn = domain == "purchase" ? "unit_cost" : "unit_price";
        var rows = (await connection.QueryAsync<HistoryRow>(
            $"""
            SELECT * FROM (
                SELECT 1 AS Kind,l.id AS Id,
                    jsonb_build_array(l.id,l.source_document_id,l.target_document_id,l.link_type,
                        d.status,d.document_type_code)::text AS Payload
                FROM document_links l JOIN documents d ON d.id=l.target_document_id
                WHERE l.source_document_id=@source AND l.link_type=@type
                ORDER BY l.id LIMIT @probe
            ) document_history
            UNION ALL
            SELECT * FROM (
                SELECT 2 AS Kind,l.id AS Id,
                    jsonb_build_array(l.id,l.source_{domain}_order_line_id,l.credit_{domain}_order_line_id,
                        l.quantity,o.document_id,d.status,c.product_id,c.lot_id,c.quantity,c.{unitColumn},
                        c.line_discount_amount,c.line_global_discount_amount,c.tax_rate,
                        c.reversal_net_amount,c.reversal_tax_amount,c.source_quantity_line_id,
                        c.source_serial_entry_id)::text AS Payload
                FROM {domain}_orders s JOIN {domain}_order_lines sl ON sl.{domain}_order_id=s.id
                JOIN {domain}_credit_note_line_links l ON l.source_{domain}_order_line_id=sl.id
                JOIN {domain}_order_lines c ON c.id=l.credit_{domain}_order_line_id
                JOIN {domain}_orders o ON o.id=c.{domain}_order_id
                JOIN documents d ON d.id=o.document_id
                WHERE s.document_id=@source ORDER BY l.id LIMIT @probe
            ) line_history
            ORDER BY Kind,Id
            """, new { source, type = domain + "_credit_note", probe = MaxEntries + 1 }, transaction)).AsList();
        // Any total above MaxEntries returns null. For example, 3000 document links plus 1200 line
        // links give 4200 rows and no hash. Rows are ordered by Kind, then Id, so an unchanged
        // history gives the same hash.
        return rows.Count <= MaxEntries
            ? CreditNoteReplay.Hash(new { version = 1, domain, source, rows })
            : null;
    }

    private sealed class HistoryRow
    {
        public int Kind { get; set; }
        public long Id { get; set; }
        public string Payload { get; set; } = "";
    }
}
