/*
 * Supplies the rounding increment for document calculations. It comes either from the active tax
 * settings, for new work, or from the snapshot stamped on an existing document. Both paths reject
 * a missing value or an increment that DocumentPrecision does not accept, so callers always get a
 * usable increment or an InvalidOperationException.
 */
using System.Data;
using Dapper;
using GarviLio.Pro.Core.Calculations;
using Npgsql;

namespace GarviLio.Pro.Api.Documents;

internal static class DocumentRoundingPolicy
{
    /// <summary>
    /// Calculation version that a document snapshot must carry. LoadDocumentAsync refuses any other
    /// value, including null.
    /// </summary>
    internal const int Version = 1;

    internal static async Task<decimal> LoadCurrentAsync(IDbConnection connection, IDbTransaction transaction)
    {
        // FOR SHARE holds the chosen settings row until the transaction ends, so it cannot be
        // changed while a calculation uses it. If several rows are active, ORDER BY id picks the
        // lowest id.
        var precision = await connection.ExecuteScalarAsync<decimal?>(new CommandDefinition(
            "SELECT rounding_precision FROM tax_settings WHERE is_active = TRUE ORDER BY id LIMIT 1 FOR SHARE",
            transaction: transaction));
        if (precision is null)
            throw new InvalidOperationException("document_rounding_policy_missing");
        if (!DocumentPrecision.IsSupportedIncrement(precision.Value))
            throw new InvalidOperationException("document_rounding_precision_unsupported");
        return precision.Value;
    }

    internal static async Task<decimal> LoadDocumentAsync(NpgsqlConnection connection, NpgsqlTransaction transaction, long documentId)
    {
        var snapshot = await connection.QuerySingleOrDefaultAsync<Snapshot>(new CommandDefinition(
            "SELECT rounding_precision AS Precision, calculation_version AS Version FROM documents WHERE id = @documentId FOR SHARE",
            new { documentId },
            transaction: transaction));
        // A missing document (null snapshot), a null precision and a version other than 1 all
        // raise the same error, so stored totals are never recomputed under a different policy.
        if (snapshot?.Precision is null || snapshot.Version != Version)
            throw new InvalidOperationException("document_rounding_policy_missing");
        if (!DocumentPrecision.IsSupportedIncrement(snapshot.Precision.Value))
            throw new InvalidOperationException("document_rounding_precision_unsupported");
        return snapshot.Precision.Value;
    }

    private sealed class Snapshot
    {
        public decimal? Precision { get; set; }
        public int? Version { get; set; }
    }
}
