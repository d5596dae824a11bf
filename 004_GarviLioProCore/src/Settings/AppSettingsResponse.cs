/*
 * Defines the immutable records for the application settings that the settings API returns.
 * AppSettingsResponse groups one company profile, one tax section, one branding section and one
 * label section, together with collections of print profiles and numbering series for each
 * document type.
 */
namespace GarviLio.Pro.Core.Settings;

/// <summary>
/// SettingsApiClient deserializes this record as a whole from both the GET and the PUT settings
/// calls, so its constructor parameter names must match the JSON property names the server sends,
/// ignoring case.
/// </summary>
public sealed record AppSettingsResponse(
    CompanyLegalProfileItem Company,
    TaxSettingsItem Tax,
    CompanyBrandingSettingsItem Branding,
    IReadOnlyCollection<DocumentPrintProfileItem> PrintProfiles,
    ProductLabelPrintSettingsItem ProductLabels,
    IReadOnlyCollection<DocumentSeriesSettingsItem> DocumentSeries);

public sealed record CompanyLegalProfileItem(long Id, string LegalName, string? TradeName, string? LegalForm, string? ActivityNature, string? CapitalSocial, string? Rc, string? Nif, string? Nis, string? Ai, string? Address, string? City, string? Country, string? Phone, string? Fax, string? Email);

public sealed record TaxSettingsItem(
    long Id,
    decimal DefaultPurchaseVatRate,
    decimal DefaultSalesVatRate,
    decimal RoundingPrecision,
    string RoundingMethod,
    string CalculationMethod);

public sealed record CompanyBrandingSettingsItem(
    long Id,
    string? LogoFileName,
    string? LogoContentType,
    byte[]? LogoBytes,
    string? HeaderAccentColor,
    string? FooterText,
    string? BankDetails);

/// <summary>
/// Carries no Id, so each entry is identified only by its DocumentTypeCode.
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

/// <summary>
/// CurrentYear is nullable, so a series may carry no year value.
/// </summary>
public sealed record DocumentSeriesSettingsItem(
    long Id,
    string DocumentTypeCode,
    string DocumentTypeName,
    string Name,
    string Prefix,
    string PeriodKind,
    int SequencePadding,
    int? CurrentYear,
    string SiteCode,
    bool IsActive);
