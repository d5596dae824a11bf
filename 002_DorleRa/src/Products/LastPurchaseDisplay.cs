using System.Windows;
using System.Windows.Controls;
using GarviLio.Pro.Core.Products;
using GarviLio.Pro.Core.Shared;

namespace DorleRa.Products;

/// <summary>
/// Fills a product's last-purchase panel, or shows the "none" text when it has no purchase;
/// returns the last supplier's id for the supplier link.
/// </summary>
internal static class LastPurchaseDisplay
{
    public static long? Show(ProductDetailItem? product, UIElement noneText, UIElement panel,
        TextBlock supplierText, TextBlock dateText, TextBlock costText)
    {
        var hasPurchase = product?.LastPurchaseDate is not null;
        noneText.Visibility = hasPurchase ? Visibility.Collapsed : Visibility.Visible;
        panel.Visibility = hasPurchase ? Visibility.Visible : Visibility.Collapsed;
        supplierText.Text = string.IsNullOrWhiteSpace(product?.LastSupplierName) ? "-" : product.LastSupplierName;
        dateText.Text = product?.LastPurchaseDate is { } date ? UiDisplayFormat.Date(date) : "-";
        costText.Text = product?.LastPurchaseCost is { } cost ? UiDisplayFormat.AmountWithCurrency(cost) : "-";
        return product?.LastSupplierId;
    }
}
