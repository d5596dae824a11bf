/*
 * Records for a barcode bar's position and width, and a generated PDF file.
 */
namespace GarviLio.Pro.Api.Products;

internal sealed record BarcodeBar(int X, int Width);

public sealed record ProductLabelPdfResult(
    string FileName,
    string ContentType,
    byte[] Bytes);
