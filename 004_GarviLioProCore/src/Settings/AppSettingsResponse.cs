namespace GarviLio.Pro.Core.Settings;

/// <summary>
/// Shape of the full settings document, returned by both load and save.
/// </summary>
public sealed record AppSettingsResponse(
    CompanyLegalProfileItem Company,
    TaxSettingsItem Tax,
    CompanyBrandingSettingsItem Branding,
    IReadOnlyCollection<DocumentPrintProfileItem> PrintProfiles,
    ProductLabelPrintSettingsItem ProductLabels,
    IReadOnlyCollection<DocumentSeriesSettingsItem> DocumentSeries);
