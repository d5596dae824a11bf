/*
 * Holds product label print choices: size, barcode symbology, shown fields, copies, printer and
 * layout JSON.
 */
namespace GarviLio.Pro.Core.Settings;

public sealed record SaveProductLabelPrintSettingsRequest(
    string LabelSize,
    string BarcodeSymbology,
    bool ShowProductName,
    bool ShowSalePrice,
    bool ShowBarcodeText,
    int DefaultCopies,
    string PrinterName,
    string LayoutJson);
