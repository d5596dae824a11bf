/*
 * Holds the data for printing a product label: two internal row classes carry a product's fields
 * and its label settings, and a public record carries those values together with a resolved
 * symbology and the bar positions to draw.
 */
using System.Collections.Generic;

namespace GarviLio.Pro.Api.Products;

public sealed record ProductLabelPrintPayload(
    long ProductId,
    string Sku,
    string Name,
    decimal SalePrice,
    string BarcodeText,
    string LabelSize,
    string ResolvedSymbology,
    bool ShowProductName,
    bool ShowSalePrice,
    bool ShowBarcodeText,
    int DefaultCopies,
    string? PrinterName,
    string? LayoutJson,
    IReadOnlyCollection<ProductLabelBar> Bars);

public sealed record ProductLabelBar(int X, int Width);

internal sealed class ProductLabelRow
{
    public long Id { get; set; }
    public string Sku { get; set; } = "";
    public string Name { get; set; } = "";
    public decimal SalePrice { get; set; }
    public string? PrimaryBarcode { get; set; }
}

internal sealed class ProductLabelSettingsRow
{
    /// <summary>
    /// Unless overwritten, settings default to a 58x40 label, code128, all three show flags on and
    /// one copy.
    /// </summary>
    public string LabelSize { get; set; } = "58x40";
    public string BarcodeSymbology { get; set; } = "code128";
    public bool ShowProductName { get; set; } = true;
    public bool ShowSalePrice { get; set; } = true;
    public bool ShowBarcodeText { get; set; } = true;
    public int DefaultCopies { get; set; } = 1;
    public string? PrinterName { get; set; }
    public string? LayoutJson { get; set; }
}
