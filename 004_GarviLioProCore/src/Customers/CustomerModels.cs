namespace GarviLio.Pro.Core.Customers;
using GarviLio.Pro.Core.Lists;

/// <summary>
/// Payload de saisie client.
/// </summary>
public sealed record CustomerSaveRequest(
    string Name,
    string Phone,
    string? Email,
    string? Address,
    string? Rc,
    string? Nif,
    string? Nis,
    bool IsActive,
    string? Fax = null,
    string? LegalForm = null,
    string? ActivityNature = null,
    string? Ai = null);

/// <summary>
/// Ligne de relevé client à partir du grand livre.
/// </summary>
public sealed record CustomerLedgerItem(
    long Id,
    DateTime EntryDate,
    [property: GridReadField("EntryType", "Grid.Label.CustomerEntry.")]
    string EntryType,
    long? DocumentId,
    long? PaymentId,
    string? ReferenceNumber,
    decimal DebitAmount,
    decimal CreditAmount,
    string? Notes);

/// <summary>
/// Fiche comptable complète client.
/// </summary>
public sealed record CustomerSituationItem(
    long Id,
    DateTime EntryDate,
    string EntryType,
    long? DocumentId,
    long? PaymentId,
    string? InternalReference,
    string? ExternalReference,
    decimal DebitAmount,
    decimal CreditAmount,
    decimal RunningBalance,
    string? Notes);
