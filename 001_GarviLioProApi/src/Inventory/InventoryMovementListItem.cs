/*
 * Holds one row of an inventory movement listing, with product, lot, reference document,
 * counterparty and user fields flattened into it. Non-null strings start empty and UnitCode starts
 * as "pcs", so a value that is never set stays non-null.
 */
namespace GarviLio.Pro.Api.Inventory;

public sealed class InventoryMovementListItem
{
    public long MovementId { get; set; }
    public DateTimeOffset OccurredAt { get; set; }
    public long ProductId { get; set; }
    public string ProductSku { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string UnitCode { get; set; } = "pcs";
    public string MovementType { get; set; } = "";
    public decimal Quantity { get; set; }
    public string? LotCode { get; set; }
    public string? SupplierLotCode { get; set; }
    public string? ReferenceType { get; set; }
    public string? ReferenceId { get; set; }
    public string? DocumentNumber { get; set; }
    public string? CounterpartyName { get; set; }
    public string? Notes { get; set; }
    public string? CreatedByUsername { get; set; }
}
