/*
 * Immutable records that carry purchase results, rows of a purchase document list and correction
 * requests; they hold values only and have no behavior.
 */
using System;

namespace GarviLio.Pro.Core.Purchases;

public sealed record PurchaseReceiveResult(
    long DocumentId,
    long PurchaseOrderId,
    string? OfficialNumber,
    string Status);

/// <summary>
/// The optional parameters default correction to "none", payment to "not_applicable" and both
/// amounts to zero, so callers can leave them out.
/// </summary>
public sealed record PurchaseDocumentListItem(
    long DocumentId,
    string DocumentTypeCode,
    string OfficialNumber,
    DateTime DocumentDate,
    string? SupplierName,
    string? SupplierInvoiceReference,
    string? Notes,
    decimal TotalAmount,
    decimal ReturnedAmount,
    bool CanCreateCreditNote,
    string CorrectionStatus = "none",
    string? LinkedOfficialNumber = null,
    long? LinkedDocumentId = null,
    string PaymentStatus = "not_applicable",
    decimal SettledAmount = 0,
    decimal OutstandingAmount = 0)
{
    /// <summary>
    /// Set only through an object initializer, not the constructor; defaults to "active".
    /// </summary>
    public string PresentationStatusCode { get; init; } = "active";
}

public sealed record PurchaseDocumentCorrectionRequest(string? Reason);
