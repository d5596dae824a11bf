namespace GarviLio.Pro.Api.Inventory;

/// <summary>
/// Shared serial acquisition source: resolves which posted purchase line a serial unit was received from.
/// Not limited to invoices: receipt-only purchases are included too.
/// Kept as one string (columns u.id AS SerialUnitId, s.id AS PurchaseSerialEntryId, s.purchase_price AS UnitCost) so
/// consumers can compose it into their own constant SQL.
/// </summary>
internal static class SerialAcquisitionSource
{
    /// <summary>
    /// IMEIs match after trimming and upper-casing, and the product must match as well. Inner joins
    /// mean a unit without a posted purchase line yields no row.
    /// </summary>
    internal const string SelectSql = """
SELECT u.id AS SerialUnitId, s.id AS PurchaseSerialEntryId, s.purchase_price AS UnitCost
FROM product_serial_units u
JOIN purchase_order_line_serials s ON s.purchase_order_line_id = u.purchase_line_id
    AND upper(btrim(s.imei)) = upper(btrim(u.imei))
JOIN purchase_order_lines l ON l.id = s.purchase_order_line_id AND l.product_id = u.product_id
JOIN purchase_orders o ON o.id = l.purchase_order_id
JOIN documents d ON d.id = o.document_id AND d.status = 'posted'
    AND d.document_type_code IN ('purchase_invoice', 'purchase_receipt')
""";
}
