/*
 * Checks a purchase document's supplier, payment and lines, and returns the key of the first rule
 * that fails, or null when every rule passes. Header checks run first. The document total is then
 * computed once and used only by the payment checks. Each line is checked last, in list order, and
 * checking stops at the first failure, so a document shows one error at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarviLio.Pro.Core.Calculations;
using GarviLio.Pro.Core.Payments;
using GarviLio.Pro.Core.Purchases;

namespace DorleRa.Purchases
{
    public static class PurchaseValidationService
    {
        /// <summary>
        /// Expects lines to be non-null. An empty collection is reported as an invalid order.
        /// </summary>
        public static string? ValidateDocument(
            PurchaseDocumentType documentType,
            long? supplierId,
            string? supplierName,
            string? supplierInvoiceReference,
            string paymentStatus,
            string? paymentMethod,
            decimal paidAmount,
            IReadOnlyCollection<PurchaseEditorLine> lines,
            decimal roundingPrecision)
        {
            // A supplier may be given either by id or by a non-blank name.
            if (!supplierId.HasValue && string.IsNullOrWhiteSpace(supplierName))
            {
                return "Purchases.SupplierRequired";
            }

            if (documentType == PurchaseDocumentType.Invoice && string.IsNullOrWhiteSpace(supplierInvoiceReference))
            {
                return "Purchases.InvoiceReferenceRequired";
            }

            // Rejected before the total is computed, so payment checks never run against an empty
            // document.
            if (lines.Count == 0)
            {
                return "Purchases.InvalidOrder";
            }

            // The total is computed with the fixed trailing arguments "none" and 0m, and it feeds
            // only the partial and paid comparisons below.
            var total = PurchaseCalculationService.CalculateTotal(
                lines,
                documentType,
                roundingPrecision,
                "none",
                0m);

            if (documentType == PurchaseDocumentType.Order)
            {
                // Orders cannot record payment: the status must be exactly "pending", and the raw
                // paid amount must be zero, with no rounding applied.
                if (paymentStatus != "pending" || paidAmount != 0m)
                {
                    return "Purchases.OrderPaymentNotAllowed";
                }
            }
            else
            {
                if (paymentStatus is not ("paid" or "partial" or "pending"))
                {
                    return "Purchases.InvalidPayment";
                }

                // Paid and partial statuses need a payment method. A pending status does not.
                if (paymentStatus != "pending" && string.IsNullOrWhiteSpace(paymentMethod))
                {
                    return "Purchases.PaymentMethodRequired";
                }

                if (paidAmount < 0m)
                {
                    return "Purchases.InvalidPayment";
                }

                // The checks below compare the rounded amount, not the raw one, so how
                // PaymentAmounts.Round behaves decides where each status boundary falls.
                var roundedPaid = PaymentAmounts.Round(paidAmount);
                if (paymentStatus == "pending" && roundedPaid != 0m)
                {
                    return "Purchases.InvalidPayment";
                }

                // A partial payment must fall strictly between zero and the total. For example,
                // with a total of 100, a payment of 40 passes, while 0 or 100 fails.
                if (paymentStatus == "partial" && (roundedPaid <= 0m || roundedPaid >= total))
                {
                    return "Purchases.InvalidPayment";
                }

                // A paid status requires the rounded amount to equal the total exactly. An
                // overpayment fails as well as an underpayment.
                if (paymentStatus == "paid" && roundedPaid != total)
                {
                    return "Purchases.InvalidPayment";
                }
            }

            foreach (var line in lines)
            {
                // Serial-tracked lines pass 0 as the unit cost and skip the sale-price check, so
                // their prices are not precision-checked here.
                if (!DocumentPrecision.IsLineExact(
                        line.Quantity,
                        line.IsSerialTracked ? 0m : line.UnitCost,
                        line.TaxRate,
                        line.DiscountPercent,
                        line.DiscountValue) ||
                    (!line.IsSerialTracked && !DocumentPrecision.IsCurrencyExact(line.SalePrice)))
                {
                    return "Documents.InvalidLinePrecision";
                }

                if (line.Quantity <= 0m ||
                    line.UnitCost < 0m ||
                    line.SalePrice < 0m ||
                    line.TaxRate < 0m ||
                    line.TaxRate > 100m)
                {
                    return "Purchases.InvalidLine";
                }

                if (line.DiscountPercent < 0m || line.DiscountPercent > 100m)
                {
                    return "Documents.InvalidLineDiscount";
                }

                if (string.IsNullOrWhiteSpace(line.ProductName))
                {
                    return "Purchases.LineNameRequired";
                }

                if (string.IsNullOrWhiteSpace(line.UnitCode))
                {
                    return "Purchases.LineUnitRequired";
                }

                // Lines that are not catalog products are allowed only on orders.
                if (!line.IsCatalogProduct && documentType != PurchaseDocumentType.Order)
                {
                    return "Purchases.FreeLineNotAllowed";
                }

                if (line.TrackByLot && string.IsNullOrWhiteSpace(line.LotCode))
                {
                    return "Purchases.LotRequired";
                }

                // Serial quantities must be whole numbers: 2.5 truncates to 2, which differs from
                // 2.5, so it is rejected.
                if (line.IsSerialTracked && line.Quantity != decimal.Truncate(line.Quantity))
                {
                    return "Purchases.SerialQuantityIntegerRequired";
                }

                if (line.IsSerialTracked && documentType != PurchaseDocumentType.Order)
                {
                    // The cast to int is reached only after the whole-number check above. For
                    // example, a quantity of 3 needs exactly three serial units.
                    if (line.SerialUnits.Count != (int)line.Quantity)
                    {
                        return "Purchases.SerialQuantityMismatch";
                    }

                    if (line.SerialUnits.Any(x => string.IsNullOrWhiteSpace(x.Imei)))
                    {
                        return "Purchases.SerialRequired";
                    }

                    // IMEIs are trimmed and compared ignoring case, so " ab1" and "AB1" count as
                    // duplicates.
                    if (line.SerialUnits
                            .Select(x => x.Imei.Trim())
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .Count() != line.SerialUnits.Count)
                    {
                        return "Purchases.SerialDuplicate";
                    }
                }

                // This applies to every document type, orders included: a line that is not
                // serial-tracked must carry no serial units.
                if (!line.IsSerialTracked && line.SerialUnits.Count > 0)
                {
                    return "Purchases.SerialNotAllowed";
                }
            }

            // Null means the document passed every check.
            return null;
        }
    }
}
