/*
 * Checks a purchase receipt, invoice or order draft before it is saved, throwing
 * InvalidOperationException with a short error code at the first rule broken. ValidateDraft checks
 * the document type, the line count and the global discount precision first. It then computes the
 * document total through DocumentCalculationService, which the payment rules need. Supplier,
 * invoice reference and payment fields come next. Last, each line is checked for its numbers,
 * names, the product found in the caller's dictionary, and lot and serial tracking; serial units
 * go to ValidateSerialUnits.
 */
using GarviLio.Pro.Api.Documents;
using GarviLio.Pro.Core.Calculations;
using GarviLio.Pro.Core.Purchases;

namespace GarviLio.Pro.Api.Purchases;

/// <summary>
/// Product facts loaded by the caller and found by each line's ProductId; a TrackingMode of
/// "serial" or "lot_serial" means units are tracked one by one.
/// </summary>
public sealed record PurchaseProductValidationRow(
    long Id,
    string Name,
    bool TrackByLot,
    string TrackingMode,
    bool CanBePurchased);

public static class PurchaseValidationService
{
    /// <summary>
    /// Returns nothing on success, so the order of checks decides which code the caller sees when
    /// several rules fail. A null fiscalPolicy falls back to FiscalCalculationPolicy.Default.
    /// </summary>
    public static void ValidateDraft(
        string documentTypeCode,
        bool allowsCounterpartyOptional,
        long? supplierId,
        string supplierName,
        string? supplierInvoiceReference,
        string paymentStatus,
        string? paymentMethod,
        decimal paidAmount,
        IReadOnlyCollection<PurchaseDraftLineRequest> lines,
        IReadOnlyDictionary<long, PurchaseProductValidationRow> products,
        FiscalCalculationPolicy? fiscalPolicy = null,
        string globalDiscountMode = "none",
        decimal globalDiscountValue = 0m)
    {
        if (documentTypeCode is not ("purchase_receipt" or "purchase_invoice" or "purchase_order"))
        {
            throw new InvalidOperationException("unsupported_document_type");
        }

        if (lines.Count == 0)
        {
            throw new InvalidOperationException("invalid_purchase_payload");
        }

        if (!DocumentPrecision.IsCurrencyExact(globalDiscountValue))
        {
            throw new InvalidOperationException("document_line_precision_invalid");
        }

        // Runs before the payment checks because the partial and paid rules compare against this
        // total.
        var documentCalculation = DocumentCalculationService.CalculatePurchase(
            documentTypeCode,
            lines,
            fiscalPolicy ?? FiscalCalculationPolicy.Default,
            globalDiscountMode,
            globalDiscountValue);
        var total = documentCalculation.Total;

        if (!allowsCounterpartyOptional
            && documentTypeCode is "purchase_receipt" or "purchase_invoice" or "purchase_order"
            && !supplierId.HasValue
            && string.IsNullOrWhiteSpace(supplierName))
        {
            throw new InvalidOperationException("supplier_required");
        }

        if (documentTypeCode == "purchase_invoice"
            && string.IsNullOrWhiteSpace(supplierInvoiceReference))
        {
            throw new InvalidOperationException("supplier_invoice_reference_required");
        }

        if (documentTypeCode == "purchase_order")
        {
            // Orders take no payment: the status must be "pending" in any letter case, and
            // paidAmount must be exactly zero before any rounding.
            if (!string.Equals(paymentStatus, "pending", StringComparison.OrdinalIgnoreCase)
                || paidAmount != decimal.Zero)
            {
                throw new InvalidOperationException("purchase_order_payment_not_allowed");
            }
        }
        else if (!PurchaseValidationRules.IsValidPaymentStatus(paymentStatus))
        {
            throw new InvalidOperationException("invalid_purchase_payment");
        }
        else
        {
            if (paymentStatus != "pending" && string.IsNullOrWhiteSpace(paymentMethod))
            {
                throw new InvalidOperationException("payment_method_required");
            }

            if (paidAmount < decimal.Zero)
            {
                throw new InvalidOperationException("invalid_purchase_payment");
            }

            // The pending, partial and paid rules use this rounded value, while the negative check
            // above uses the raw amount.
            var roundedPaidAmount = DocumentCalculationService.RoundMoney(paidAmount);
            if (paymentStatus == "pending" && roundedPaidAmount != decimal.Zero)
            {
                throw new InvalidOperationException("invalid_purchase_payment");
            }

            // A partial payment must lie strictly between zero and the total: with a total of
            // 100.00, 40.00 passes, while 0 or 100.00 throws.
            if (paymentStatus == "partial"
                && (roundedPaidAmount <= decimal.Zero || roundedPaidAmount >= total))
            {
                throw new InvalidOperationException("invalid_purchase_payment");
            }

            // For paid, the rounded amount must equal the total exactly, so 99.99 against 100.00
            // throws.
            if (paymentStatus == "paid" && roundedPaidAmount != total)
            {
                throw new InvalidOperationException("invalid_purchase_payment");
            }
        }

        foreach (var line in lines)
        {
            // When the line has serial units, unit cost is passed as 0 and the sale price check is
            // skipped, so neither value is precision-checked; each serial unit carries its own
            // prices.
            if (!DocumentPrecision.IsLineExact(
                    line.Quantity,
                    (line.SerialUnits is { Count: > 0 }) ? 0 : line.UnitCost,
                    line.TaxRate,
                    line.DiscountPercent,
                    line.DiscountValue)
                || ((line.SerialUnits is null || line.SerialUnits.Count == 0)
                    && !DocumentPrecision.IsCurrencyExact(line.SalePrice)))
            {
                throw new InvalidOperationException("document_line_precision_invalid");
            }

            // The tax rate may be anywhere from 0 to 100 inclusive, and the quantity must be
            // positive, while the costs may be zero.
            if (line.Quantity <= decimal.Zero
                || line.UnitCost < decimal.Zero
                || line.SalePrice < decimal.Zero
                || line.TaxRate < decimal.Zero
                || line.TaxRate > 100)
            {
                throw new InvalidOperationException("invalid_purchase_line");
            }

            if (line.DiscountPercent < decimal.Zero || line.DiscountPercent > 100)
            {
                throw new InvalidOperationException("invalid_line_discount");
            }

            if (string.IsNullOrWhiteSpace(line.ProductName))
            {
                throw new InvalidOperationException("purchase_line_name_required");
            }

            if (string.IsNullOrWhiteSpace(line.UnitCode))
            {
                throw new InvalidOperationException("purchase_line_unit_required");
            }

            // A line with no product is allowed only on purchase orders, and it then skips every
            // product and tracking check.
            if (!line.ProductId.HasValue)
            {
                if (documentTypeCode != "purchase_order")
                {
                    throw new InvalidOperationException("free_order_line_not_allowed");
                }

                continue;
            }

            if (!products.TryGetValue(line.ProductId.Value, out var product))
            {
                throw new InvalidOperationException("product_not_found");
            }

            if (!product.CanBePurchased)
            {
                throw new InvalidOperationException("product_not_purchasable");
            }

            // Whether a lot code is needed depends on TrackByLot alone, not on TrackingMode.
            if (product.TrackByLot && string.IsNullOrWhiteSpace(line.LotCode))
            {
                throw new InvalidOperationException("lot_code_required");
            }

            var serialUnits = line.SerialUnits ?? Array.Empty<PurchaseDraftLineSerialRequest>();
            var trackingMode = product.TrackingMode;
            var usesIndividualUnits = trackingMode is "serial" or "lot_serial";
            // Units tracked one by one need a whole quantity: 3.0 passes because Truncate gives 3,
            // while 2.5 throws.
            if (usesIndividualUnits && line.Quantity != decimal.Truncate(line.Quantity))
            {
                throw new InvalidOperationException("serial_quantity_must_be_integer");
            }

            if (!usesIndividualUnits && serialUnits.Count > 0)
            {
                throw new InvalidOperationException("serial_units_not_allowed");
            }

            // Only receipts and invoices must list one serial unit per unit of quantity, so
            // quantity 3 needs exactly three. An order may omit them, and any it does carry get no
            // further checks.
            if (usesIndividualUnits
                && documentTypeCode is "purchase_receipt" or "purchase_invoice")
            {
                if (serialUnits.Count != (int)line.Quantity)
                {
                    throw new InvalidOperationException("serial_quantity_mismatch");
                }

                ValidateSerialUnits(serialUnits);
            }
        }
    }

    /// <summary>
    /// Each IMEI must be non-blank and unique within this one line's units, ignoring case and
    /// surrounding spaces. A new set is built for each call, so repeats across different lines are
    /// not caught here.
    /// </summary>
    private static void ValidateSerialUnits(
        IReadOnlyCollection<PurchaseDraftLineSerialRequest> serialUnits)
    {
        var uniqueImeis = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var serialUnit in serialUnits)
        {
            if (string.IsNullOrWhiteSpace(serialUnit.Imei))
            {
                throw new InvalidOperationException("invalid_serial_unit");
            }

            if (!uniqueImeis.Add(serialUnit.Imei.Trim()))
            {
                throw new InvalidOperationException("duplicate_serial_unit_in_request");
            }

            // A blank condition defaults to "good", and other values are trimmed and lowercased
            // first, so " Good " is checked as "good".
            var condition = string.IsNullOrWhiteSpace(serialUnit.ConditionCode)
                ? "good"
                : serialUnit.ConditionCode.Trim().ToLowerInvariant();
            if (!PurchaseValidationRules.IsValidSerialCondition(condition))
            {
                throw new InvalidOperationException("invalid_serial_condition");
            }

            if (serialUnit.PurchasePrice < decimal.Zero
                || serialUnit.PlannedSalePrice < decimal.Zero)
            {
                throw new InvalidOperationException("invalid_serial_price");
            }
        }
    }
}
