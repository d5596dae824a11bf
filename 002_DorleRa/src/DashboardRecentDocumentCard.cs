/*
 * Holds read-only rows for the recent-documents list and the low-stock alerts. Dates, amounts and
 * quantities are formatted once at construction, and a blank counterparty name or SKU is shown as
 * "-".
 */
using GarviLio.Pro.Core.Shared;

namespace DorleRa;

public sealed class DashboardRecentDocumentCard
{
    public DateTime DocumentDate { get; }
    /// <summary>
    /// Computed on each read from the stored date, whereas DocumentDateText is formatted from the
    /// stored value itself.
    /// </summary>
    public DateTime DocumentDateLocal => UiDisplayFormat.LocalDate(DocumentDate);
    public decimal TotalAmount { get; }
    public string DocumentNumber { get; }
    public string DocumentDateText { get; }
    public string DocumentType { get; }
    public string CounterpartyName { get; }
    public string TotalAmountText { get; }
    public string StatusText { get; }
    public string StatusKind { get; }

    public DashboardRecentDocumentCard(
        string documentNumber,
        DateTime documentDate,
        string documentType,
        string counterpartyName,
        decimal totalAmount,
        string statusText,
        string statusKind)
    {
        DocumentNumber = documentNumber;
        DocumentDate = documentDate;
        TotalAmount = totalAmount;
        DocumentDateText = UiDisplayFormat.Date(documentDate);
        DocumentType = documentType;
        CounterpartyName = string.IsNullOrWhiteSpace(counterpartyName) ? "-" : counterpartyName;
        TotalAmountText = UiDisplayFormat.AmountWithCurrency(totalAmount);
        StatusText = statusText;
        StatusKind = statusKind;
    }
}

public sealed class DashboardInventoryAlertCard
{
    public decimal QuantityOnHand { get; }
    public string ProductName { get; }
    public string Sku { get; }
    public string QuantityText { get; }
    public string ThresholdText { get; }
    public string AlertText { get; }
    public bool IsOutOfStock { get; }
    public bool IsLow { get; }
    public double LevelBarWidth { get; }

    public DashboardInventoryAlertCard(
        string productName,
        string sku,
        decimal quantityOnHand,
        decimal threshold,
        string alertText)
    {
        QuantityOnHand = quantityOnHand;
        ProductName = productName;
        Sku = string.IsNullOrWhiteSpace(sku) ? "-" : sku;
        // Whole numbers print with no decimals and fractional ones with three, so 5 shows as 5 and
        // 2.5 with three places. The threshold follows the same rule.
        QuantityText = DashboardCard.FormatDashboardNumber(quantityOnHand, quantityOnHand == decimal.Truncate(quantityOnHand) ? 0 : 3);
        ThresholdText = DashboardCard.FormatDashboardNumber(threshold, threshold == decimal.Truncate(threshold) ? 0 : 3);
        AlertText = alertText;
        // The two flags never overlap: stock at or below zero is out, and low needs stock above
        // zero and no more than the threshold.
        IsOutOfStock = quantityOnHand <= 0;
        IsLow = quantityOnHand > 0 && quantityOnHand <= threshold;
        // Level is quantity/threshold clamped to 0–1, or 1 or 0 by the sign of the stock when the
        // threshold is not positive. It then maps to a width of 3–46: threshold 10 with 5 on hand
        // gives 24.5.
        var level = threshold > 0 ? (double)Math.Max(0m, Math.Min(1m, quantityOnHand / threshold))
            : quantityOnHand > 0 ? 1d : 0d;
        LevelBarWidth = 3 + (level * 43);
    }
}
