/*
 * Builds a count session's dashboard totals in a single query that always returns exactly one row.
 * It aggregates count lines and count serials separately, then combines them, and zeroes the
 * system-derived figures when hideSystem is set.
 */
using Dapper;
using Npgsql;

namespace GarviLio.Pro.Api.Inventory;

/// <summary>Computes dashboard totals once in a null-safe database query.</summary>
internal static class InventoryCountSummary
{
    /// <summary>
    /// A line's effective quantity is its recount if present, else its count. Uncounted lines add
    /// nothing to variance or money. A null unit cost counts as 0. For example, system 10, counted
    /// 8, no recount and cost 5 give a shortage of 10. A recount of 12 instead gives a surplus of
    /// 10. Serial shortage adds unit_cost for expected, unscanned serials marked 'missing'. Surplus
    /// uses lines only. Hide zeroes the variance count and both values, but progress counts stay
    /// visible. The CROSS JOIN of two single-row aggregates and COALESCE give zeros for an empty
    /// session instead of no row or nulls.
    /// </summary>
    internal static Task<CountSessionSummary> LoadAsync(
        NpgsqlConnection connection, NpgsqlTransaction transaction,
        long sessionId, bool hideSystem,
        CancellationToken cancellationToken = default)
        => connection.QuerySingleAsync<CountSessionSummary>(new CommandDefinition(
            """
            WITH lines AS (
                SELECT COUNT(*)::int AS total,
                    COUNT(*) FILTER (WHERE counted_quantity IS NOT NULL)::int AS counted,
                    COUNT(*) FILTER (WHERE recount_required)::int AS recount,
                    COUNT(*) FILTER (WHERE counted_quantity IS NOT NULL AND
                        COALESCE(recount_quantity, counted_quantity) <> system_quantity)::int AS variance,
                    COALESCE(SUM(GREATEST(system_quantity - COALESCE(recount_quantity, counted_quantity), 0)
                        * COALESCE(unit_cost, 0)) FILTER (WHERE counted_quantity IS NOT NULL), 0) AS shortage,
                    COALESCE(SUM(GREATEST(COALESCE(recount_quantity, counted_quantity) - system_quantity, 0)
                        * COALESCE(unit_cost, 0)) FILTER (WHERE counted_quantity IS NOT NULL), 0) AS surplus
                FROM inventory_count_lines WHERE session_id = @Id
            ), serials AS (
                SELECT COUNT(*)::int AS total,
                    COUNT(*) FILTER (WHERE expected)::int AS expected,
                    COUNT(*) FILTER (WHERE scanned)::int AS scanned,
                    COUNT(*) FILTER (WHERE anomaly = 'missing')::int AS missing,
                    COUNT(*) FILTER (WHERE anomaly IS NOT NULL AND anomaly <> 'missing')::int AS anomalies,
                    COALESCE(SUM(unit_cost) FILTER (WHERE expected AND NOT scanned AND anomaly = 'missing'), 0) AS shortage
                FROM inventory_count_serials WHERE session_id = @Id
            )
            SELECT l.total AS LinesTotal, l.counted AS LinesCounted, l.recount AS LinesNeedingRecount,
                CASE WHEN @Hide THEN 0 ELSE l.variance END AS LinesWithVariance,
                s.total AS SerialsTotal, s.expected AS SerialsExpected, s.scanned AS SerialsScanned,
                s.missing AS SerialsMissing, s.anomalies AS SerialsAnomalies,
                CASE WHEN @Hide THEN 0 ELSE l.shortage + s.shortage END AS ShortageValue,
                CASE WHEN @Hide THEN 0 ELSE l.surplus END AS SurplusValue
            FROM lines l CROSS JOIN serials s
            """,
            new { Id = sessionId, Hide = hideSystem }, transaction,
            flags: CommandFlags.Buffered, cancellationToken: cancellationToken));
}
