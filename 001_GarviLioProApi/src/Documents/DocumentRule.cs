/*
 * Two immutable records carry document type flags and numbering series settings.
 */
namespace GarviLio.Pro.Api.Documents;

public sealed record DocumentTypeItem(
    string Code,
    string Name,
    bool IsFiscal,
    bool AffectsStock,
    bool AffectsAccounting,
    bool AllowsCounterpartyOptional);

/// <summary>
/// CurrentYear and SiteCode are nullable, and the record itself does not check any field.
/// </summary>
public sealed record DocumentSeriesItem(
    long Id,
    string DocumentTypeCode,
    string Name,
    string Prefix,
    string PeriodKind,
    int SequencePadding,
    int? CurrentYear,
    string? SiteCode,
    bool IsActive);
