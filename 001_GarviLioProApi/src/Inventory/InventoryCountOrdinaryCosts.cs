/*
 * Creates the count lines for untracked products in an inventory count session, each with a unit
 * cost. It takes the session's stock snapshot rows whose mode is 'none'. For each product it
 * averages the net value of its posted purchase receipt and invoice lines. When there is no
 * purchased quantity it falls back to the product's own purchase price.
 */
using Dapper;
using Npgsql;

namespace GarviLio.Pro.Api.Inventory;

internal static class InventoryCountOrdinaryCosts
{
    internal static Task CaptureAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long sessionId)
    {
        // Example: two posted lines of 10 units at 5.00 and 10 at 6.00, with no discounts, give
        // 110 / 20 = 5.50. A product with no posted purchases, or a summed quantity of zero or
        // less, takes purchase_price. lot_id is always NULL, so each product gets a single line.
        const string sql = """
WITH candidates AS MATERIALIZED (
    SELECT p.id, p.tracking_mode, p.purchase_price, s.system_quantity
    FROM products p
    JOIN inventory_count_stock_snapshots s ON s.product_id = p.id
    WHERE s.session_id = @SessionId AND s.tracking_mode = 'none'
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
INSERT INTO inventory_count_lines (session_id, product_id, lot_id, system_quantity, unit_cost)
SELECT @SessionId, p.id, NULL, p.system_quantity, CASE WHEN COALESCE(pc.purchase_quantity, 0) > 0 THEN pc.purchase_value / pc.purchase_quantity ELSE p.purchase_price END
FROM candidates p LEFT JOIN purchase_costs pc ON pc.product_id = p.id
""";
        return connection.ExecuteAsync(sql, new { SessionId = sessionId }, transaction);
    }
}
