/*
 * Defines the records for a versioned sales cart and the mutable draft DTOs that carry a document
 * header, its lines and each line's serial units. A save carries a version and a draft payload,
 * and a snapshot adds the cart id and a pending submission, which holds either a sale order
 * request or a proforma request. SalesCartPolicy.Validate rejects a save by throwing
 * InvalidOperationException("sales_cart_invalid") when any shape, size or type rule fails.
 */
using System.Text.Json;
using GarviLio.Pro.Core.Proformas;

namespace GarviLio.Pro.Core.Sales

{   public sealed record SalesCartSummary(
    Guid Id,
    long Version,
    string Label);
    public sealed record SalesCartSnapshot(
    Guid Id,
    long Version,
    SalesDraftDto Payload,
    SalesCartSubmission PendingSubmission);
    public sealed record SalesCartSave(
    long Version,
    SalesDraftDto Payload);
    /// <summary>
    /// Both Sale and Proforma default to null, and the record itself does not require either one to
    /// be set.
    /// </summary>
    public sealed record SalesCartSubmission(
    long Version,
    SalesOrderCreateRequest? Sale = null,
    ProformaIssueRequest? Proforma = null);
    public sealed record SalesCartResult(
    long DocumentId,
    string OfficialNumber,
    string Status = "posted");
    public static class SalesCartPolicy
    {
        public const int MaximumOpen = 20;
        /// <summary>
        /// 256 * 1024 = 262,144 bytes, compared against the payload serialized to UTF-8 JSON with
        /// default options.
        /// </summary>
        public const int MaximumBytes = 256 * 1024;
        public const int MaximumLines = 500;
        public static void Validate(SalesCartSave request)
        {
            var payload = request.Payload;
            // Short-circuit || means each null check guards the Count or Length read after it. The
            // 500 limit applies separately to each line's serial units, so up to 500 lines with
            // 500 units each pass these checks and are then limited only by the byte cap.
            bool isInvalid = request.Version < 0
                || payload is null
                || payload.Lines is null
                || payload.Lines.Count > MaximumLines
                || payload.CustomerName is null || payload.CustomerName.Length > 250
                || payload.Notes is null || payload.Notes.Length > 4_000
                || payload.Lines.Any(x => x is null || x.SerialUnits is null || x.SerialUnits.Count > MaximumLines);
            // The type code is checked only after the earlier checks pass, which ensures payload
            // is not null here.
            if (!isInvalid)
                isInvalid = payload.DocumentTypeCode switch
                {
                    "sales_delivery" or "sales_invoice" or "sales_proforma" => false,
                    _ => true
                };
            // Serialization runs only for input that is otherwise valid. It covers the whole
            // payload, including any nested pending requests.
            if (isInvalid || JsonSerializer.SerializeToUtf8Bytes(payload, JsonSerializerOptions.Default).Length > MaximumBytes)
                throw new InvalidOperationException("sales_cart_invalid");
        }
    }

    public class SalesDraftDto
    {
        /// <summary>
        /// The empty default is not an accepted type code, so a freshly constructed draft fails
        /// Validate until this is set.
        /// </summary>
        public string DocumentTypeCode { get; set; } = "";
        public long? CustomerId { get; set; }
        public string CustomerName { get; set; } = "";
        public DateTime DocumentDate { get; set; }
        /// <summary>
        /// Starts as an empty list, so a draft with no lines passes the line checks.
        /// </summary>
        public List<SalesDraftLineDto> Lines { get; set; } = new();
        public string Notes { get; set; } = "";

        public string PaymentStatus { get; set; } = "";

        public string PaymentMethod { get; set; } = "";

        public decimal PaidAmount { get; set; }

        public decimal TaxRate { get; set; }

        public long? CorrectionSourceDocumentId { get; set; }

        public string GlobalDiscountMode { get; set; } = "percent";

        public decimal GlobalDiscountValue { get; set; }

        public long? ConversionSourceDocumentId { get; set; }

        public string? ConversionSourceNumber { get; set; }

        public string? ConversionSourceIdentity { get; set; }

        public SalesOrderCreateRequest? PendingConversionRequest { get; set; }

        public DateTime? ProformaValidUntil { get; set; }

        public ProformaIssueRequest? PendingProformaRequest { get; set; }

        /// <summary>
        /// Serialized with the rest of the payload, so a nested submission counts toward the byte
        /// cap.
        /// </summary>
        public SalesCartSubmission? PendingCartSubmission { get; set; }
    }

    public class SalesDraftLineDto
    {
        public long ProductId { get; set; }
        public string ProductSku { get; set; } = "";
        public string ProductName { get; set; } = "";
        public string UnitCode { get; set; } = "pcs";
        public bool TrackInventory { get; set; }
        public string TrackingMode { get; set; } = "none";
        public bool TrackByLot { get; set; }
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }

        public decimal DiscountPercent { get; set; }

        public decimal DiscountValue { get; set; }

        public decimal TaxRate { get; set; }

        public string DiscountMode { get; set; } = "percent";
        public long? LotId { get; set; }
        public string? LotCode { get; set; }
        public decimal PurchasePrice { get; set; }
        public decimal? CartonsCount { get; set; }
        public decimal? UnitsPerCarton { get; set; }
        /// <summary>
        /// Starts as an empty list, so a line created without serial units still passes the
        /// non-null check in Validate.
        /// </summary>
        public List<SalesDraftSerialUnitDto> SerialUnits { get; set; } = new();

        public int? ProformaSourceLineNumber { get; set; }

        public decimal? ProformaTaxRate { get; set; }
    }

    public class SalesDraftSerialUnitDto
    {
        public long SerialUnitId { get; set; }
        public string Imei { get; set; } = "";
        public string ConditionCode { get; set; } = "";
        public string? SerialNumber { get; set; }
        public long? LotId { get; set; }
        public decimal PlannedSalePrice { get; set; }
        public decimal ActualSalePrice { get; set; }
        public string? Notes { get; set; }
    }
}
