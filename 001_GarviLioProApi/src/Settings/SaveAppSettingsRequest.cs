/*
 * Immutable request records that bundle one full settings save: company legal profile, tax,
 * branding, print profiles, product labels and document series.
 */
using System.Collections.Generic;

namespace GarviLio.Pro.Api.Settings;

public sealed record SaveAppSettingsRequest(
    SaveCompanyLegalProfileRequest Company,
    SaveTaxSettingsRequest Tax,
    SaveCompanyBrandingSettingsRequest Branding,
    IReadOnlyCollection<SaveDocumentPrintProfileRequest> PrintProfiles,
    SaveProductLabelPrintSettingsRequest ProductLabels,
    IReadOnlyCollection<SaveDocumentSeriesSettingsRequest> DocumentSeries);

/// <summary>
/// Every field here, CapitalSocial included, is a plain string, so this record applies no format or
/// numeric check.
/// </summary>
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
