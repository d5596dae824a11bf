/*
 * Works out the unit cost of one product for an inventory movement. An exact serial-unit cost is
 * used first, then the cost of a named lot, then a weighted average of posted purchases, and
 * finally the product card price. Every lookup runs on the caller's connection and transaction and
 * takes share locks on the source rows, so those rows stay fixed until that transaction ends.
 */
namespace GarviLio.Pro.Api.Inventory;

using Dapper;
using Npgsql;

internal static class InventoryCostSource
{
    /// <summary>
    /// UnitCost holds the chosen cost, CostMethod names which source supplied it, and
    /// PurchaseSerialEntryId is filled only for an exact serial match.
    /// </summary>
    internal sealed record Cost(decimal UnitCost, string CostMethod, long? PurchaseSerialEntryId);
    /// <summary>
    /// Needs a `candidates` relation with id and tracking_mode in scope, and excludes serial and
    /// lot_serial products. Each line's value is serial_gross_amount when present, otherwise
    /// quantity × unit_cost, minus both discounts; for example, 10 × 5 with no discount plus 5 × 8
    /// with a 4 discount gives value 86 for quantity 15.
    /// </summary>
    internal const string PurchaseCostsSql =
        """
        SELECT pol.product_id,
               SUM(COALESCE(pol.serial_gross_amount, pol.quantity * pol.unit_cost)
                   - pol.line_discount_amount - pol.line_global_discount_amount) AS purchase_value,
               SUM(pol.quantity) AS purchase_quantity
        FROM purchase_order_lines pol
        JOIN purchase_orders po ON po.id = pol.purchase_order_id
        JOIN documents d ON d.id = po.document_id
        JOIN candidates c ON c.id = pol.product_id AND c.tracking_mode NOT IN ('serial', 'lot_serial')
        WHERE pol.product_id IS NOT NULL AND d.status = 'posted'
          AND d.document_type_code IN ('purchase_receipt', 'purchase_invoice')
        GROUP BY pol.product_id
        """;
    /// <summary>
    /// Expects aliases pc (the purchase totals) and p (the product). With the totals 86 over 15 it
    /// yields about 5.733, and with no purchased quantity it falls back to p.purchase_price.
    /// </summary>
    internal const string OrdinaryUnitCostSql =
        "CASE WHEN COALESCE(pc.purchase_quantity, 0) > 0 THEN pc.purchase_value / pc.purchase_quantity ELSE p.purchase_price END";
    /// <summary>
    /// Checks in this order: serialUnitId, then lotId, then the product average. When serialUnitId
    /// is given, lotId is ignored.
    /// </summary>
    internal static async Task<Cost> LoadAsync(NpgsqlConnection connection, NpgsqlTransaction transaction,
        long productId, long? lotId, long? serialUnitId)
    {
        if (serialUnitId is { } unitId)
        {
            // Pairs the unit with its purchase serial row on the purchase line and on the IMEI,
            // trimmed and upper-cased, and only from posted receipts or invoices. LIMIT 2 is
            // enough to tell one match from several.
            var rows = (await connection.QueryAsync<Cost>(new CommandDefinition(
                """
                SELECT source.UnitCost, 'exact_serial' AS CostMethod, source.PurchaseSerialEntryId
                FROM (
                    SELECT u.id AS SerialUnitId, s.id AS PurchaseSerialEntryId, s.purchase_price AS UnitCost
                FROM product_serial_units u
                JOIN purchase_order_line_serials s ON s.purchase_order_line_id = u.purchase_line_id
                    AND upper(btrim(s.imei)) = upper(btrim(u.imei))
                JOIN purchase_order_lines l ON l.id = s.purchase_order_line_id AND l.product_id = u.product_id
                JOIN purchase_orders o ON o.id = l.purchase_order_id
                JOIN documents d ON d.id = o.document_id AND d.status = 'posted'
                    AND d.document_type_code IN ('purchase_invoice', 'purchase_receipt')
                    WHERE u.id = @SerialUnitId AND u.product_id = @ProductId
                    FOR SHARE OF s, l, o, d
                ) source
                LIMIT 2
                """,
                new { SerialUnitId = unitId, ProductId = productId }, transaction))).ToList();
            // Both no match and more than one match fail with the same error, so an ambiguous IMEI
            // never picks a cost at random.
            if (rows.Count != 1) throw new InvalidOperationException("inventory_cost_source_missing");
            return rows[0];
        }
        if (lotId is { } activeLotId)
        {
            // Filtering on product_id as well means a lot that belongs to another product reads as
            // not found.
            var activeLotCost = await connection.QuerySingleOrDefaultAsync<Cost>(new CommandDefinition(
                """
                SELECT unit_cost AS UnitCost, 'exact_lot' AS CostMethod, NULL::bigint AS PurchaseSerialEntryId
                FROM inventory_lots WHERE id = @LotId AND product_id = @ProductId
                FOR SHARE
                """,
                new { LotId = activeLotId, ProductId = productId }, transaction));
            return activeLotCost ?? throw new InvalidOperationException("lot_not_found");
        }
        // QuerySingleAsync throws an InvalidOperationException if the product does not exist,
        // because the candidates set is then empty. A serial-tracked product gets no purchase
        // totals, so it always takes the card price and reports 'product_card_cost'.
        return await connection.QuerySingleAsync<Cost>(new CommandDefinition(
            """
            WITH candidates AS MATERIALIZED (
                SELECT id, tracking_mode, purchase_price FROM products WHERE id = @ProductId FOR SHARE
            ), purchase_costs AS (SELECT pol.product_id,
                   SUM(COALESCE(pol.serial_gross_amount, pol.quantity * pol.unit_cost)
                       - pol.line_discount_amount - pol.line_global_discount_amount) AS purchase_value,
                   SUM(pol.quantity) AS purchase_quantity
            FROM purchase_order_lines pol
            JOIN purchase_orders po ON po.id = pol.purchase_order_id
            JOIN documents d ON d.id = po.document_id
            JOIN candidates c ON c.id = pol.product_id AND c.tracking_mode NOT IN ('serial', 'lot_serial')
            WHERE pol.product_id IS NOT NULL AND d.status = 'posted'
              AND d.document_type_code IN ('purchase_receipt', 'purchase_invoice')
            GROUP BY pol.product_id)
            SELECT CASE WHEN COALESCE(pc.purchase_quantity, 0) > 0 THEN pc.purchase_value / pc.purchase_quantity ELSE p.purchase_price END AS UnitCost,
                   CASE WHEN COALESCE(pc.purchase_quantity, 0) > 0
                        THEN 'weighted_average_purchase' ELSE 'product_card_cost' END AS CostMethod,
                   NULL::bigint AS PurchaseSerialEntryId
            FROM candidates p LEFT JOIN purchase_costs pc ON pc.product_id = p.id
            """,
            new { ProductId = productId }, transaction));
    }
}
