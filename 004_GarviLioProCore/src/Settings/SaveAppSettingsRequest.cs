/*
 * Plain immutable data for the full settings save body. The top-level record groups company legal
 * details, tax rates, branding with the logo as raw bytes, print profiles, product label settings
 * and document series.
 */
namespace GarviLio.Pro.Core.Settings;

/// <summary>
/// Client copy of the API's full settings save body (PUT settings/).
/// </summary>
public sealed record SaveAppSettingsRequest(
    SaveCompanyLegalProfileRequest Company,
    SaveTaxSettingsRequest Tax,
    SaveCompanyBrandingSettingsRequest Branding,
    IReadOnlyCollection<SaveDocumentPrintProfileRequest> PrintProfiles,
    SaveProductLabelPrintSettingsRequest ProductLabels,
    IReadOnlyCollection<SaveDocumentSeriesSettingsRequest> DocumentSeries);

public sealed record SaveCompanyLegalProfileRequest(
    string LegalName,
    string TradeName,
    string LegalForm,
    string ActivityNature,
    string CapitalSocial,
    string Rc,
    string Nif,
    string Nis,
    string Ai,
    string Address,
    string City,
    string Country,
    string Phone,
    string Fax,
    string Email);

/// <summary>
/// Nothing here bounds these decimals or checks the rounding precision.
/// </summary>
public sealed record SaveTaxSettingsRequest(
    decimal DefaultPurchaseVatRate,
    decimal DefaultSalesVatRate,
    decimal RoundingPrecision);

/// <summary>
/// Record equality compares LogoBytes by reference, so two requests whose logo contents match but
/// sit in different arrays are not equal.
/// </summary>
public sealed record SaveCompanyBrandingSettingsRequest(
    string LogoFileName,
    string LogoContentType,
    byte[] LogoBytes,
    string HeaderAccentColor,
    string FooterText,
    string BankDetails);
