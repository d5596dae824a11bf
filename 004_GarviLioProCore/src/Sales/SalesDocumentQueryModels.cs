namespace GarviLio.Pro.Core.Sales;

/// <summary>
/// Represents a read only sales document row.
/// </summary>
public sealed record SalesDocumentListItem(
    long DocumentId,
    string DocumentTypeCode,
    string OfficialNumber,
    DateTime DocumentDate,
    string CounterpartyKind,
    string CustomerName,
    string Notes,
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
    /// Gets the presentation state of the document.
    /// </summary>
    public string PresentationStatusCode { get; init; } = "active";
}

/// <summary>
/// Represents the header and the complete line collection for a sales document.
/// </summary>
public sealed record SalesDocumentDetail(
    long DocumentId,
    long SalesOrderId,
    string DocumentTypeCode,
    string Status,
    string OfficialNumber,
    DateTimeOffset DocumentDate,
    string CounterpartyKind,
    long? CustomerId,
    string CustomerName,
    string PaymentStatus,
    string PaymentMethod,
    decimal PaidAmount,
    string Notes,
    IReadOnlyCollection<SalesDocumentDetailLine> Lines,
    string GlobalDiscountMode = "none",
    decimal GlobalDiscountValue = 0,
    decimal GlobalDiscountAmount = 0);
