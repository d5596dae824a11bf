/*
 * Immutable records hold the data for printing a commercial document: one for the document header
 * and its counterparty, one for the issuing company's identity and contact details. Neither has
 * behavior beyond what records give.
 */
namespace GarviLio.Pro.Api.Documents;

/// <summary>
/// The first nine parameters must be passed positionally; all later ones default to null and can be
/// omitted.
/// </summary>
public sealed record DocumentPrintHeader(
    string DocumentTypeName,
    string OfficialNumber,
    DateTimeOffset DocumentDate,
    DateTimeOffset PostingDate,
    string CounterpartyName,
    string? CounterpartyReference,
    string PaymentStatus,
    string PaymentMethod,
    string? Notes,
    string? CounterpartyAddress = null,
    string? CounterpartyLegalForm = null,
    string? CounterpartyActivityNature = null,
    string? CounterpartyRc = null,
    string? CounterpartyNif = null,
    string? CounterpartyNis = null,
    string? CounterpartyAi = null,
    DateTimeOffset? ValidUntil = null,
    string? SourceProformaNumber = null,
    string? CounterpartyPhone = null,
    string? CounterpartyFax = null,
    string? CounterpartyEmail = null,
    DateTimeOffset? LastPaymentDate = null,
    DateTimeOffset? ValidatedAt = null);

/// <summary>
/// Every field is nullable but has no default, so each must still be supplied, even if only as
/// null.
/// </summary>
public sealed record DocumentPrintCompany(
    string? LegalName,
    string? TradeName,
    string? LegalForm,
    string? ActivityNature,
    string? CapitalSocial,
    string? Rc,
    string? Nif,
    string? Nis,
    string? Ai,
    string? Address,
    string? City,
    string? Country,
    string? Phone,
    string? Fax,
    string? Email);
