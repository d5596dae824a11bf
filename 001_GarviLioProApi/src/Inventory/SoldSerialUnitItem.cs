/*
 * Record shape for a sold unit: sale price, notes, purchase entry, unit cost.
 */
namespace GarviLio.Pro.Api.Inventory;

public sealed record SoldSerialUnitItem(
    long SerialUnitId,
    decimal ActualSalePrice,
    string? Notes,
    long PurchaseSerialEntryId,
    decimal UnitCost);
