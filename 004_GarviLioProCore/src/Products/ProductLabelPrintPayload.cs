namespace GarviLio.Pro.Core.Products;

/// <summary>
/// Client copy of the API's products/{id}/label/print-payload reply.
/// </summary>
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

/// <summary>
/// One bar, given by its start position and width.
/// </summary>
public sealed record ProductLabelBar(int X, int Width);

/// <summary>
/// Code carries the server error string or the status name for IApiFailure consumers.
/// </summary>
public sealed class ProductsApiException(string code) : Exception(code), Runtime.IApiFailure
{
    public string Code { get; } = code;
}
