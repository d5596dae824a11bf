/*
 * Declares the immutable request records that carry tax, branding, print-profile, label-print and
 * document-series settings; they hold data only and check nothing.
 */
namespace GarviLio.Pro.Api.Settings;

public sealed record SaveTaxSettingsRequest(
    decimal DefaultPurchaseVatRate,
    decimal DefaultSalesVatRate,
    decimal RoundingPrecision);

/// <summary>
/// Record equality compares LogoBytes by array reference, so two requests holding identical logo
/// bytes in different arrays are not equal.
/// </summary>
public sealed record SaveCompanyBrandingSettingsRequest(
    string LogoFileName,
    string LogoContentType,
    byte[] LogoBytes,
    string HeaderAccentColor,
    string FooterText,
    string BankDetails);

public sealed record SaveDocumentPrintProfileRequest(
    string DocumentTypeCode,
    string LayoutKind,
    string PaperKind,
    bool IncludeLogo,
    bool IncludeSignature,
    bool ArchivePdfOnPost,
    int DefaultCopies,
    string PrinterName);

public sealed record SaveProductLabelPrintSettingsRequest(
    string LabelSize,
    string BarcodeSymbology,
    bool ShowProductName,
    bool ShowSalePrice,
    bool ShowBarcodeText,
    int DefaultCopies,
    string PrinterName,
    string LayoutJson);

public sealed record SaveDocumentSeriesSettingsRequest(
    long Id,
    string Name,
    string Prefix,
    string PeriodKind,
    int SequencePadding);
