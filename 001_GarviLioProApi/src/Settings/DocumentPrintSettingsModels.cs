/*
 * Immutable positional records carrying tax, company branding, per-document print profile and
 * product label print settings as plain values.
 */
namespace GarviLio.Pro.Api.Settings;

public sealed record TaxSettingsItem(
    long Id,
    decimal DefaultPurchaseVatRate,
    decimal DefaultSalesVatRate,
    decimal RoundingPrecision,
    string RoundingMethod,
    string CalculationMethod);

/// <summary>
/// Every branding field except Id is nullable, so no logo or text may be set.
/// </summary>
public sealed record CompanyBrandingSettingsItem(
    long Id,
    string? LogoFileName,
    string? LogoContentType,
    byte[]? LogoBytes,
    string? HeaderAccentColor,
    string? FooterText,
    string? BankDetails);

/// <summary>
/// Identified by DocumentTypeCode and DocumentTypeName instead of a numeric Id, unlike the other
/// three records.
/// </summary>
public sealed record DocumentPrintProfileItem(
    string DocumentTypeCode,
    string DocumentTypeName,
    string LayoutKind,
    string PaperKind,
    bool IncludeLogo,
    bool IncludeSignature,
    bool ArchivePdfOnPost,
    int DefaultCopies,
    string? PrinterName);

/// <summary>
/// LayoutJson is held as a raw, unparsed string.
/// </summary>
public sealed record ProductLabelPrintSettingsItem(
    long Id,
    string LabelSize,
    string BarcodeSymbology,
    bool ShowProductName,
    bool ShowSalePrice,
    bool ShowBarcodeText,
    int DefaultCopies,
    string? PrinterName,
    string? LayoutJson);
