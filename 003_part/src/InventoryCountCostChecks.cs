/*
 * Reports up to three structural gaps around inventory count unit costs, each as one fixed message
 * from its own union branch. The gaps are an unconstrained numeric unit_cost column, a named check
 * constraint, and an enabled trigger bound to that column. An empty result means all three are in
 * place.
 */
using Dapper;
using Npgsql;

internal static class InventoryCountCostChecks
{
    /// <summary>
    /// to_regclass yields NULL for a missing table rather than raising, so an absent table yields
    /// all three messages. atttypmod = -1 means numeric with no precision or scale, so
    /// numeric(12,2) is reported. The trigger branch also requires the marker text in the function
    /// body and unit_cost in the trigger's column list.
    /// </summary>
    internal static async Task<IReadOnlyCollection<string>> CheckAsync(NpgsqlConnection connection)
        => (await connection.QueryAsync<string>(
            """
            SELECT 'count unit cost: missing full-precision numeric column'
            WHERE NOT EXISTS (
                SELECT 1 FROM pg_attribute
                WHERE attrelid = to_regclass('inventory_count_lines') AND attname = 'unit_cost'
                  AND NOT attisdropped AND atttypid = 'numeric'::regtype AND atttypmod = -1
            )
            UNION ALL
            SELECT 'count unit cost: missing finite nonnegative cost guard'
            WHERE NOT EXISTS (
                SELECT 1 FROM pg_constraint
                WHERE conrelid = to_regclass('inventory_count_lines')
                  AND conname = 'ck_count_line_unit_cost_finite' AND contype = 'c'
            )
            UNION ALL
            SELECT 'count unit cost: missing/disabled immutable snapshot guard'
            WHERE NOT EXISTS (
                SELECT 1 FROM pg_trigger t JOIN pg_proc p ON p.oid = t.tgfoid
                WHERE t.tgrelid = to_regclass('inventory_count_lines')
                  AND t.tgname = 'trg_count_line_unit_cost' AND t.tgenabled IN ('O', 'A')
                  AND t.tgtype = 19 AND p.proname = 'guard_count_line_unit_cost'
                  AND position('count_cost_snapshot_immutable' IN pg_get_functiondef(p.oid)) > 0
                  AND EXISTS (
                      SELECT 1 FROM pg_attribute a
                      WHERE a.attrelid = t.tgrelid AND a.attname = 'unit_cost'
                        AND NOT a.attisdropped AND a.attnum = ANY(t.tgattr)
                  )
            )
            """)).AsList();
}
