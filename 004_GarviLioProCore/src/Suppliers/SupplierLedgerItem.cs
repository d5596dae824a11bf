/*
 * One supplier ledger entry as a positional record; property: puts GridReadField on the generated
 * EntryType property, not the parameter.
 */
using GarviLio.Pro.Core.Lists;

namespace GarviLio.Pro.Core.Suppliers;

public sealed record SupplierLedgerItem(
    long Id,
    DateTime EntryDate,
    [property: GridReadField("EntryType", "Grid.Label.SupplierEntry.")]
    string EntryType,
    long? DocumentId,
    long? PaymentId,
    string ReferenceNumber,
    decimal DebitAmount,
    decimal CreditAmount,
    string? Notes);
