/*
 * Mutable detail view of one purchase document as a three-level tree: the document header holds
 * its lines, and each line holds its serial units. All three classes are settable property bags
 * with no behavior. Most string properties and both collections start as empty values, so a fresh
 * instance has no null text or lists, except OfficialNumber and PaymentMethod, which start null.
 */
using System;
using System.Collections.Generic;

namespace GarviLio.Pro.Api.Purchases;

public sealed class PurchaseDocumentDetail
{
	public long DocumentId { get; set; }
	/// <summary>
	/// The null! initializer only silences nullable warnings; the value stays null until a caller
	/// assigns it.
	/// </summary>
	public string OfficialNumber { get; set; } = null!;
	public string DocumentTypeCode { get; set; } = "";
	public string Status { get; set; } = "";
	public DateTimeOffset DocumentDate { get; set; }
	public string SupplierName { get; set; } = "";
	public long? SupplierId { get; set; }
	public string? SupplierInvoiceReference { get; set; }
	public long PurchaseOrderId { get; set; }
	public string PaymentMethod { get; set; } = null!;
	public string PaymentStatus { get; set; } = "";
	public decimal PaidAmount { get; set; }
	public string? Notes { get; set; }
	/// <summary>
	/// Defaults to a shared empty array, so enumerating Lines on an unpopulated document yields
	/// nothing instead of throwing.
	/// </summary>
	public IReadOnlyCollection<PurchaseDocumentDetailLine> Lines { get; set; } = Array.Empty<PurchaseDocumentDetailLine>();
}

public sealed class PurchaseDocumentDetailLine
{
	public long LineId { get; set; }
	public long? ProductId { get; set; }
	public string ProductSku { get; set; } = "";
	public string ProductName { get; set; } = "";
	public string UnitCode { get; set; } = "";
	/// <summary>
	/// Starts as the code "none" rather than the empty string the neighbouring text properties use.
	/// </summary>
	public string TrackingMode { get; set; } = "none";
	public decimal Quantity { get; set; }
	public decimal UnitCost { get; set; }
	public decimal SalePrice { get; set; }
	public decimal DiscountPercent { get; set; }
	public decimal TaxRate { get; set; }
	public long? LotId { get; set; }
	public string? LotCode { get; set; }
	public string? SupplierLotCode { get; set; }
	public DateTimeOffset? ExpiresAt { get; set; }
	public decimal? CartonsCount { get; set; }
	public decimal? UnitsPerCarton { get; set; }
	public bool TrackInventory { get; set; }
	public bool TrackByLot { get; set; }
	public IReadOnlyCollection<PurchaseDocumentDetailSerial> SerialUnits { get; set; } = Array.Empty<PurchaseDocumentDetailSerial>();
}

public sealed class PurchaseDocumentDetailSerial
{
	/// <summary>
	/// Repeats the owning line's id, so a serial row carries its link to the line on its own.
	/// </summary>
	public long PurchaseOrderLineId { get; set; }
	public long SerialUnitId { get; set; }
	public string Imei { get; set; } = "";
	public string? SerialNumber { get; set; }
	public string ConditionCode { get; set; } = "";
	public long? LotId { get; set; }
	public decimal PurchasePrice { get; set; }
	public decimal PlannedSalePrice { get; set; }
	public string? Notes { get; set; }
}
