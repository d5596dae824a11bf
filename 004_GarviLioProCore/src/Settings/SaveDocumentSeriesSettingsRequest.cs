/*
 * Carries a series id with its name, prefix, period and number padding.
 */
namespace GarviLio.Pro.Core.Settings;

public sealed record SaveDocumentSeriesSettingsRequest(
    long Id,
    string Name,
    string Prefix,
    string PeriodKind,
    int SequencePadding);
