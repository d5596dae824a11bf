/*
 * Reads the active numbering series for a document type and reserves sequential official numbers
 * inside a caller's transaction. Reservation picks the lowest-id active series and derives a
 * period key from the document date. It then makes sure a counter row exists for that series and
 * period, increments it, and formats the result as prefix/period/zero-padded value.
 */
using Dapper;
using GarviLio.Pro.Api.Data;
using Npgsql;

namespace GarviLio.Pro.Api.Documents;

public sealed class DocumentNumberingService
{
    private readonly Db _db;

    public DocumentNumberingService(Db db)
    {
        _db = db;
    }

    /// <summary>
    /// Returns the lowest-id active series for the code, or null when none is active; it opens its
    /// own connection, unlike the reservation method.
    /// </summary>
    public async Task<DocumentSeriesItem?> GetActiveSeriesAsync(string documentTypeCode)
    {
        await using var connection = _db.Open();
        const string sql = """
SELECT id,
       document_type_code AS DocumentTypeCode,
       name,
       prefix,
       period_kind AS PeriodKind,
       sequence_padding AS SequencePadding,
       current_year AS CurrentYear,
       site_code AS SiteCode,
       is_active AS IsActive
FROM document_series
WHERE document_type_code = @DocumentTypeCode
  AND is_active = TRUE
ORDER BY id
LIMIT 1
""";

        return await connection.QuerySingleOrDefaultAsync<DocumentSeriesItem>(sql, new
        {
            DocumentTypeCode = documentTypeCode
        });
    }

    /// <summary>
    /// The caller owns the connection and transaction, so the increment only persists when that
    /// transaction commits and a rollback leaves the number unconsumed.
    /// </summary>
    public async Task<string> ReserveOfficialNumberAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string documentTypeCode,
        DateTimeOffset documentDate)
    {
        const string seriesSql = """
SELECT id,
       prefix,
       period_kind AS PeriodKind,
       sequence_padding AS SequencePadding
FROM document_series
WHERE document_type_code = @DocumentTypeCode
  AND is_active = TRUE
ORDER BY id
LIMIT 1
""";

        var series = await connection.QuerySingleOrDefaultAsync<DocumentSeriesRow>(
            seriesSql,
            new { DocumentTypeCode = documentTypeCode },
            transaction);

        // With no active series the method throws instead of producing a number.
        if (series is null)
        {
            throw new InvalidOperationException("document_series_not_found");
        }

        var periodKey = BuildPeriodKey(series.PeriodKind, documentDate);
        // Insert-if-absent guarantees the following UPDATE finds a row, and a conflict leaves the
        // existing last_value untouched; a new period starts at 0, so its first number is 1.
        const string ensureCounterSql = """
INSERT INTO document_counters (series_id, period_key, last_value, updated_at)
VALUES (@SeriesId, @PeriodKey, 0, now())
ON CONFLICT (series_id, period_key) DO NOTHING
""";

        await connection.ExecuteAsync(ensureCounterSql, new
        {
            SeriesId = series.Id,
            PeriodKey = periodKey
        }, transaction);

        const string incrementSql = """
UPDATE document_counters
SET last_value = last_value + 1,
    updated_at = now()
WHERE series_id = @SeriesId
  AND period_key = @PeriodKey
RETURNING last_value
""";

        // Incrementing and reading back in one UPDATE ... RETURNING holds the row lock until the
        // transaction ends, so concurrent reservations for the same counter wait on each other.
        var lastValue = await connection.ExecuteScalarAsync<long>(incrementSql, new
        {
            SeriesId = series.Id,
            PeriodKey = periodKey
        }, transaction);

        // For example, lastValue 7 with padding 5 gives "00007"; PadLeft never truncates values
        // wider than the padding.
        var number = lastValue.ToString().PadLeft(series.SequencePadding, '0');
        return $"{series.Prefix}/{periodKey}/{number}";
    }

    private static string BuildPeriodKey(string periodKind, DateTimeOffset documentDate)
    {
        // Only the exact value "monthly" yields year plus month digits; every other kind,
        // including unknown ones, falls back to the year alone.
        return periodKind switch
        {
            "monthly" => documentDate.ToString("yyyyMM"),
            _ => documentDate.ToString("yyyy")
        };
    }

    /// <summary>
    /// Dapper maps the series query's columns onto this private row type.
    /// </summary>
    private sealed class DocumentSeriesRow
    {
        public long Id { get; set; }
        public string Prefix { get; set; } = "";
        public string PeriodKind { get; set; } = "";
        public int SequencePadding { get; set; }
    }
}
