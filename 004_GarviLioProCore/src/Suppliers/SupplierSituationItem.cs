/*
 * One supplier statement row with internal and external references, debit and credit, and a stored
 * running balance; DocumentId and PaymentId are nullable.
 */
namespace GarviLio.Pro.Core.Suppliers;

public sealed record SupplierSituationItem(
    long Id,
    DateTime EntryDate,
    string EntryType,
    long? DocumentId,
    long? PaymentId,
    string InternalReference,
    string ExternalReference,
    decimal DebitAmount,
    decimal CreditAmount,
    decimal RunningBalance,
    string? Notes);
