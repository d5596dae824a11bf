/*
 * Wraps inventory list items in read-only row objects for WPF grids, with one class each for
 * product stock, serial units, lots, valuation, losses and movements. Each constructor copies its
 * item's values once, so a row does not follow later changes to the item. Most nullable text
 * values become empty strings, so bound cells show blank rather than null. Display properties are
 * recomputed on every read: codes become labels through resource lookups, and amounts are
 * formatted by a shared formatter. A positional record groups one product with an optional lot,
 * serial unit and IMEI and a quantity ceiling.
 */
using System;
using System.Windows;
using DorleRa.Shared;
using DorleRa.Shared.Grids;
using GarviLio.Pro.Core.Inventory;
using GarviLio.Pro.Core.Shared;
using GarviLio.Pro.Core.Lists;

namespace DorleRa.Inventory;

/// <summary>
/// Being a positional record, two seeds with the same values compare equal. The lot and serial
/// fields are independently nullable, and no rule here ties them to each other or to MaxQuantity.
/// </summary>
public sealed record InventoryLossSeed(
    long ProductId,
    string ProductSku,
    string ProductName,
    string UnitCode,
    long? LotId,
    string? LotCode,
    long? SerialUnitId,
    string? Imei,
    decimal MaxQuantity);

/// <summary>
/// Stock row for one product; every quantity, including QuantityAvailable, is taken from the item
/// as given and is not recomputed from on-hand and reserved.
/// </summary>
public sealed class InventoryProductStockRowView
{
    public InventoryProductStockRowView(InventoryProductStockItem item)
    {
        ProductId = item.ProductId;
        ProductSku = item.ProductSku;
        // Barcode and family are optional on the item. They are flattened to "" so the grid shows
        // an empty cell rather than null.
        PrimaryBarcode = item.PrimaryBarcode ?? "";
        ProductName = item.ProductName;
        FamilyName = item.FamilyName ?? "";
        UnitCode = item.UnitCode;
        TrackingMode = item.TrackingMode;
        MinimumStock = item.MinimumStock;
        QuantityOnHand = item.QuantityOnHand;
        QuantityReserved = item.QuantityReserved;
        QuantityAvailable = item.QuantityAvailable;
        AvailableSerialCount = item.AvailableSerialCount;
        StockStatus = item.StockStatus;
        LastMovementAt = item.LastMovementAt;
        IsActive = item.IsActive;
    }

    public long ProductId { get; }
    public string ProductSku { get; }
    public string PrimaryBarcode { get; }
    public string ProductName { get; }
    public string FamilyName { get; }
    public string UnitCode { get; }
    public string TrackingMode { get; }
    public decimal MinimumStock { get; }
    public decimal QuantityOnHand { get; }
    public decimal QuantityReserved { get; }
    public decimal QuantityAvailable { get; }
    public int AvailableSerialCount { get; }
    public string StockStatus { get; }
    public DateTimeOffset? LastMovementAt { get; }
    public bool IsActive { get; }

    /// <summary>
    /// The resolved text of Products.TrackingNone is passed as a third argument. That lookup runs
    /// on every read, not once per row.
    /// </summary>
    [GridReadField("TrackingMode", "Grid.Label.TrackingMode.")]
    public string TrackingModeDisplay => GridReadLabelResources.Text("Grid.Label.TrackingMode.", TrackingMode, Text("Products.TrackingNone"));

    /// <summary>
    /// The resource prefix in the attribute is the same one passed to the label lookup for the raw
    /// StockStatus code.
    /// </summary>
    [GridReadField("StockStatus", "Inventory.StockStatus.")]
    public string StockStatusDisplay => GridReadLabelResources.Text("Inventory.StockStatus.", StockStatus);

    /// <summary>
    /// TryFindResource yields null for a missing key, and the as-cast yields null for a non-string
    /// resource. In both cases the key itself is returned, so a missing "Products.TrackingNone"
    /// shows that literal text. Application.Current must be non-null when this runs.
    /// </summary>
    private static string Text(string key) => Application.Current.TryFindResource(key) as string ?? key;
}

/// <summary>
/// Row for one serialised unit; Imei is copied without a null fallback, while serial number, lot
/// code and document numbers fall back to "".
/// </summary>
public sealed class SerialUnitRowView
{
    public SerialUnitRowView(SerialUnitListItem item)
    {
        Id = item.Id;
        ProductId = item.ProductId;
        ProductSku = item.ProductSku;
        ProductName = item.ProductName;
        Imei = item.Imei;
        SerialNumber = item.SerialNumber ?? "";
        ConditionCode = item.ConditionCode;
        Status = item.Status;
        LotId = item.LotId;
        LotCode = item.LotCode ?? "";
        PurchasePrice = item.PurchasePrice;
        PlannedSalePrice = item.PlannedSalePrice;
        PurchaseNumber = item.PurchaseNumber ?? "";
        SaleNumber = item.SaleNumber ?? "";
        ReceivedAt = item.ReceivedAt;
        SoldAt = item.SoldAt;
    }

    public long Id { get; }
    public long ProductId { get; }
    public string ProductSku { get; }
    public string ProductName { get; }
    public string Imei { get; }
    public string SerialNumber { get; }
    public string ConditionCode { get; }
    public string Status { get; }
    public long? LotId { get; }
    public string LotCode { get; }
    public decimal PurchasePrice { get; }
    public decimal PlannedSalePrice { get; }
    public string PurchaseNumber { get; }
    public string SaleNumber { get; }
    public DateTimeOffset? ReceivedAt { get; }
    public DateTimeOffset? SoldAt { get; }

    /// <summary>
    /// The label comes from CatalogDisplayText.SerialStatus, not from a lookup on the attribute's
    /// prefix.
    /// </summary>
    [GridReadField("Status", "Inventory.Status.")]
    public string StatusDisplay => CatalogDisplayText.SerialStatus(Status);

    [GridReadField("ConditionCode", "Catalog.SerialCondition.")]
    public string ConditionDisplay => CatalogDisplayText.SerialCondition(ConditionCode);

    private static string Text(string key) => Application.Current.TryFindResource(key) as string ?? key;
}

/// <summary>
/// Row for one lot; LotCode is copied as is, while SupplierLotCode falls back to "". ReceivedAt and
/// ExpiresAt stay nullable, so a lot without an expiry keeps null.
/// </summary>
public sealed class InventoryLotRowView
{
    public InventoryLotRowView(InventoryLotListItem item)
    {
        LotId = item.LotId;
        ProductId = item.ProductId;
        ProductSku = item.ProductSku;
        ProductName = item.ProductName;
        TrackByLot = item.TrackByLot;
        LotCode = item.LotCode;
        SupplierLotCode = item.SupplierLotCode ?? "";
        ReceivedAt = item.ReceivedAt;
        ExpiresAt = item.ExpiresAt;
        UnitCost = item.UnitCost;
        QuantityOnHand = item.QuantityOnHand;
        QuantityReserved = item.QuantityReserved;
        QuantityAvailable = item.QuantityAvailable;
        Status = item.Status;
    }

    public long LotId { get; }
    public long ProductId { get; }
    public string ProductSku { get; }
    public string ProductName { get; }
    public bool TrackByLot { get; }
    public string LotCode { get; }
    public string SupplierLotCode { get; }
    public DateTimeOffset? ReceivedAt { get; }
    public DateTimeOffset? ExpiresAt { get; }
    public decimal UnitCost { get; }
    public decimal QuantityOnHand { get; }
    public decimal QuantityReserved { get; }
    public decimal QuantityAvailable { get; }
    public string Status { get; }

    /// <summary>
    /// Lot status codes go through CatalogDisplayText.LotStatus, a separate mapping from the serial
    /// status one.
    /// </summary>
    [GridReadField("Status", "Catalog.LotStatus.")]
    public string StatusDisplay => CatalogDisplayText.LotStatus(Status);
}

/// <summary>
/// Valuation row; StockValue, PotentialRevenue and PotentialMargin are taken from the item as given
/// and are not derived from quantity, cost or price here.
/// </summary>
public sealed class InventoryValuationRowView
{
    public InventoryValuationRowView(InventoryValuationListItem item)
    {
        ProductId = item.ProductId;
        ProductSku = item.ProductSku;
        PrimaryBarcode = item.PrimaryBarcode ?? "";
        ProductName = item.ProductName;
        FamilyName = item.FamilyName ?? "";
        UnitCode = item.UnitCode;
        TrackingMode = item.TrackingMode;
        QuantityOnHand = item.QuantityOnHand;
        QuantityAvailable = item.QuantityAvailable;
        UnitCost = item.UnitCost;
        StockValue = item.StockValue;
        SalePrice = item.SalePrice;
        PotentialRevenue = item.PotentialRevenue;
        PotentialMargin = item.PotentialMargin;
        ValuationMethod = item.ValuationMethod;
        LastMovementAt = item.LastMovementAt;
    }

    public long ProductId { get; }
    public string ProductSku { get; }
    public string PrimaryBarcode { get; }
    public string ProductName { get; }
    public string FamilyName { get; }
    public string UnitCode { get; }
    public string TrackingMode { get; }
    public decimal QuantityOnHand { get; }
    public decimal QuantityAvailable { get; }
    public decimal UnitCost { get; }
    public decimal StockValue { get; }
    public decimal SalePrice { get; }
    public decimal PotentialRevenue { get; }
    public decimal PotentialMargin { get; }
    public string ValuationMethod { get; }
    public DateTimeOffset? LastMovementAt { get; }
    /// <summary>
    /// Each formatted string is built from its raw decimal on every read; the decimals themselves
    /// stay unchanged for binding.
    /// </summary>
    public string UnitCostDisplay => UiDisplayFormat.Amount(UnitCost);
    public string StockValueDisplay => UiDisplayFormat.Amount(StockValue);
    public string SalePriceDisplay => UiDisplayFormat.Amount(SalePrice);
    public string PotentialRevenueDisplay => UiDisplayFormat.Amount(PotentialRevenue);
    public string PotentialMarginDisplay => UiDisplayFormat.Amount(PotentialMargin);

    /// <summary>
    /// The same "Inventory.ValuationMethod." prefix is used by the loss row's CostMethod label, so
    /// both share one set of method labels.
    /// </summary>
    [GridReadField("ValuationMethod", "Inventory.ValuationMethod.")]
    public string ValuationMethodDisplay => GridReadLabelResources.Text("Inventory.ValuationMethod.", ValuationMethod);

    private static string Text(string key) => Application.Current.TryFindResource(key) as string ?? key;
}

/// <summary>
/// Loss row for one posted adjustment; its cost fields are nullable, and the display properties
/// turn null into an "unvalued" label.
/// </summary>
public sealed class InventoryLossRowView
{
    public InventoryLossRowView(InventoryLossListItem item)
    {
        UnitCost = item.UnitCost;
        LossValue = item.LossValue;
        CostMethod = item.CostMethod;
        AdjustmentId = item.AdjustmentId;
        Status = item.Status;
        ProductSku = item.ProductSku;
        ProductName = item.ProductName;
        Quantity = item.Quantity;
        LotCode = item.LotCode ?? "";
        Imei = item.Imei ?? "";
        Reason = item.Reason;
        Notes = item.Notes ?? "";
        PostedAt = item.PostedAt;
        PostedByUsername = item.PostedByUsername ?? "";
    }

    public long AdjustmentId { get; }
    /// <summary>
    /// UnitCost, LossValue and CostMethod stay nullable here, unlike the text fields, so the
    /// display properties can tell a missing cost from a zero one.
    /// </summary>
    public decimal? UnitCost { get; }
    public decimal? LossValue { get; }
    public string? CostMethod { get; }

    /// <summary>
    /// A zero cost is formatted as an amount, and only null falls back to the text. For example,
    /// UnitCost null shows the Inventory.LossUnvalued resource, or that key itself if the resource
    /// is missing.
    /// </summary>
    public string UnitCostDisplay => UnitCost.HasValue
        ? UiDisplayFormat.Amount(UnitCost.Value)
        : Text("Inventory.LossUnvalued");

    public string LossValueDisplay => LossValue.HasValue
        ? UiDisplayFormat.Amount(LossValue.Value)
        : Text("Inventory.LossUnvalued");

    /// <summary>
    /// A null CostMethod is passed through to the lookup along with the unvalued text as a third
    /// argument, the same text used for the missing amounts above.
    /// </summary>
    [GridReadField("CostMethod", "Inventory.ValuationMethod.")]
    public string CostMethodDisplay => GridReadLabelResources.Text(
        "Inventory.ValuationMethod.",
        CostMethod,
        Text("Inventory.LossUnvalued"));
    public string Status { get; }
    public string ProductSku { get; }
    public string ProductName { get; }
    public decimal Quantity { get; }
    public string LotCode { get; }
    public string Imei { get; }
    public string Reason { get; }
    public string Notes { get; }
    public DateTimeOffset PostedAt { get; }
    public string PostedByUsername { get; }

    [GridReadField("Status", "Inventory.Status.")]
    public string StatusDisplay => CatalogDisplayText.SerialStatus(Status);

    private static string Text(string key) => Application.Current.TryFindResource(key) as string ?? key;
}

/// <summary>
/// Movement row; Quantity is copied with its sign and unit as given, and MovementType stays a raw
/// code next to its label.
/// </summary>
public sealed class InventoryMovementRowView
{
    public InventoryMovementRowView(InventoryMovementListItem item)
    {
        MovementId = item.MovementId;
        OccurredAt = item.OccurredAt;
        ProductSku = item.ProductSku;
        ProductName = item.ProductName;
        UnitCode = item.UnitCode;
        MovementType = item.MovementType;
        Quantity = item.Quantity;
        LotCode = item.LotCode ?? "";
        DocumentNumber = item.DocumentNumber ?? "";
        CounterpartyName = item.CounterpartyName ?? "";
        Notes = item.Notes ?? "";
        CreatedByUsername = item.CreatedByUsername ?? "";
    }

    public long MovementId { get; }
    public DateTimeOffset OccurredAt { get; }
    public string ProductSku { get; }
    public string ProductName { get; }
    public string UnitCode { get; }
    public string MovementType { get; }
    public decimal Quantity { get; }
    public string LotCode { get; }
    public string DocumentNumber { get; }
    public string CounterpartyName { get; }
    public string Notes { get; }
    public string CreatedByUsername { get; }

    /// <summary>
    /// Movement type codes are turned into text with the "Grid.Label.StockMovement." prefix, which
    /// the attribute names too.
    /// </summary>
    [GridReadField("MovementType", "Grid.Label.StockMovement.")]
    public string MovementTypeDisplay => GridReadLabelResources.Text("Grid.Label.StockMovement.", MovementType);

    private static string Text(string key) => Application.Current.TryFindResource(key) as string ?? key;
}
