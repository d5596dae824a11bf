/*
 * Defines the shapes supplier operations exchange: a balance situation with its entries, an
 * overview that pairs supplier details with that situation, the fields for saving a supplier, and
 * an exception that carries a failure code.
 */
using GarviLio.Pro.Core.Runtime;

namespace GarviLio.Pro.Core.Suppliers;

/// <summary>
/// The four trailing amounts are nullable and default to null, so callers may leave them out.
/// </summary>
public sealed record SupplierSituationResponse(
    long SupplierId,
    string SupplierCode,
    string SupplierName,
    decimal CurrentBalance,
    decimal TotalDebit,
    decimal TotalCredit,
    int EntryCount,
    IReadOnlyCollection<SupplierSituationItem> Items,
    decimal? NetDocumentAmount = null,
    decimal? NetPaymentAmount = null,
    decimal? CreditNoteAmount = null,
    decimal? OtherBalanceAmount = null);

public sealed record SupplierOverviewResponse(
    SupplierDetailItem Supplier,
    SupplierSituationResponse Situation);

public sealed record SupplierSaveRequest(
    string Name,
    string Phone,
    string Fax,
    string Email,
    string Address,
    string LegalForm,
    string ActivityNature,
    string Rc,
    string Nif,
    string Nis,
    bool IsActive,
    string? Ai = null);

/// <summary>
/// The code is used both as the exception message and as Code.
/// </summary>
public sealed class SuppliersApiException(string code) : Exception(code), IApiFailure
{
    public string Code { get; } = code;
}
