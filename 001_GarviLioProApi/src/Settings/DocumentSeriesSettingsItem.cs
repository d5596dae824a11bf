/*
 * Immutable record holding one document series setting: its document type, prefix, period kind,
 * sequence padding, optional current year, site and active flag.
 */
namespace GarviLio.Pro.Api.Settings;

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
