/*
 * Three settable row classes for the stock, lot and valuation lists, each filled by Dapper column
 * by column. Dapper sets only the properties whose columns a query returns, so the initializers
 * here (for example "pcs" and "none") stay in place for any column left out. Quantities and money
 * are decimal. Dates the query may leave empty are nullable DateTimeOffset.
 */
namespace GarviLio.Pro.Api.Inventory;

/// <summary>
/// Server rows of the stock, lot and valuation lists, filled by Dapper by column name; Core's
/// records of the same names carry the same JSON.
/// </summary>
public sealed class InventoryProductStockItem
{
    public long ProductId { get; set; }
    public string ProductSku { get; set; } = "";
    public string? PrimaryBarcode { get; set; }
    public string ProductName { get; set; } = "";
    public string? FamilyName { get; set; }
    /// <summary>
    /// A row without a unit column keeps the "pcs" default.
    /// </summary>
    public string UnitCode { get; set; } = "pcs";
    /// <summary>
    /// A row without a tracking column keeps "none".
    /// </summary>
    public string TrackingMode { get; set; } = "none";
    public decimal MinimumStock { get; set; }
    public decimal QuantityOnHand { get; set; }
    public decimal QuantityReserved { get; set; }
    public decimal QuantityAvailable { get; set; }
    public int AvailableSerialCount { get; set; }
    public string StockStatus { get; set; } = "";
    public DateTimeOffset? LastMovementAt { get; set; }
    public bool IsActive { get; set; }
}

public sealed class InventoryLotListItem
{
    /// <summary>
    /// Each lot row also repeats its product's id, SKU and name, so one row is enough for display.
    /// </summary>
    public long LotId { get; set; }
    public long ProductId { get; set; }
    public string ProductSku { get; set; } = "";
    public string ProductName { get; set; } = "";
    public bool TrackByLot { get; set; }
    /// <summary>
    /// Nullable so that a row without a lot code can be listed.
    /// </summary>
    public string? LotCode { get; set; }
    public string? SupplierLotCode { get; set; }
    public DateTimeOffset? ReceivedAt { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }
    public decimal UnitCost { get; set; }
    public decimal QuantityOnHand { get; set; }
    public decimal QuantityReserved { get; set; }
    public decimal QuantityAvailable { get; set; }
    public string Status { get; set; } = "";
}

public sealed class InventoryValuationListItem
{
    public long ProductId { get; set; }
    public string ProductSku { get; set; } = "";
    public string? PrimaryBarcode { get; set; }
    public string ProductName { get; set; } = "";
    public string? FamilyName { get; set; }
    public string UnitCode { get; set; } = "pcs";
    public string TrackingMode { get; set; } = "none";
    public decimal QuantityOnHand { get; set; }
    public decimal QuantityAvailable { get; set; }
    public decimal UnitCost { get; set; }
    /// <summary>
    /// Filled from the query's own column; no value is computed here.
    /// </summary>
    public decimal StockValue { get; set; }
    public decimal SalePrice { get; set; }
    public decimal PotentialRevenue { get; set; }
    public decimal PotentialMargin { get; set; }
    public string ValuationMethod { get; set; } = "";
    public DateTimeOffset? LastMovementAt { get; set; }
}
