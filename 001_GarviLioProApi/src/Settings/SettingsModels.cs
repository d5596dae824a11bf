/*
 * Declares immutable response records for application settings: company legal profile, tax,
 * branding, print profiles, product labels and document series.
 */
namespace GarviLio.Pro.Api.Settings;

public sealed record AppSettingsResponse(
    CompanyLegalProfileItem Company,
    TaxSettingsItem Tax,
    CompanyBrandingSettingsItem Branding,
    IReadOnlyCollection<DocumentPrintProfileItem> PrintProfiles,
    ProductLabelPrintSettingsItem ProductLabels,
    IReadOnlyCollection<DocumentSeriesSettingsItem> DocumentSeries);

/// <summary>
/// Only Id and LegalName are non-nullable; every other identity and contact field may be null.
/// </summary>
public sealed record CompanyLegalProfileItem(long Id, string LegalName, string? TradeName, string? LegalForm, string? ActivityNature, string? CapitalSocial, string? Rc, string? Nif, string? Nis, string? Ai, string? Address, string? City, string? Country, string? Phone, string? Fax, string? Email);
