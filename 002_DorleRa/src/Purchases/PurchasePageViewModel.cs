/*
 * Plain data shapes for a purchase draft: a header with supplier, payment, tax and correction
 * fields, holding a list of lines, where each line can in turn hold serial units. The types carry
 * no logic, and the only values they supply themselves are the defaults set on their properties.
 */
using System;
using System.Collections.Generic;

namespace DorleRa.Purchases
{
    public class PurchaseDraftDto
    {
        public long? SupplierId { get; set; }
        public string DocumentTypeCode { get; set; } = "";
        public string SupplierName { get; set; } = "";
        public string SupplierInvoiceReference { get; set; } = "";
        public DateTime OrderDate { get; set; }
        public string Notes { get; set; } = "";
        public string PaymentStatus { get; set; } = "";
        public string? PaymentMethod { get; set; }
        public decimal PaidAmount { get; set; }
        public decimal TaxRate { get; set; }
        public long? CorrectionSourceDocumentId { get; set; }
        /// <summary>
        /// Starts as an empty list, so a new draft has no lines rather than a null list.
        /// </summary>
        public List<PurchaseDraftLineDto> Lines { get; set; } = new();
    }

    public class PurchaseDraftLineDto
    {
        public long? ProductId { get; set; }
        public string ProductSku { get; set; } = "";
        public string ProductName { get; set; } = "";
        /// <summary>
        /// New lines default to the unit code "pcs" and to the tracking mode "none".
        /// </summary>
        public string UnitCode { get; set; } = "pcs";
        public bool TrackByLot { get; set; }
        public string TrackingMode { get; set; } = "none";
        public decimal Quantity { get; set; }
        public decimal UnitCost { get; set; }
        public decimal SalePrice { get; set; }
        public decimal DiscountPercent { get; set; }
        public decimal TaxRate { get; set; }
        public string? LotCode { get; set; }
        public string? SupplierLotCode { get; set; }
        public DateTime? ExpiresAt { get; set; }
        public decimal? CartonsCount { get; set; }
        public decimal? UnitsPerCarton { get; set; }
        /// <summary>
        /// Starts empty, so a line that is not serial-tracked can leave this list untouched.
        /// </summary>
        public List<PurchaseDraftSerialUnitDto> SerialUnits { get; set; } = new();
    }

    public class PurchaseDraftSerialUnitDto
    {
        public string Imei { get; set; } = "";
        public string? SerialNumber { get; set; }
        /// <summary>
        /// New serial units default to the condition code "good".
        /// </summary>
        public string ConditionCode { get; set; } = "good";
        public string? ConditionNotes { get; set; }
        public decimal PurchasePrice { get; set; }
        public decimal PlannedSalePrice { get; set; }
        public string? Notes { get; set; }
    }
}
