/*
 * Defines the JSON contracts for a customer's account situation, and the overview that pairs
 * customer details with that situation.
 */
using System.Collections.Generic;

namespace GarviLio.Pro.Core.Customers
{
    /// <summary>
    /// The four breakdown amounts default to null, so they are optional when the record is
    /// constructed.
    /// </summary>
    public sealed record CustomerSituationResponse(
        long CustomerId,
        string CustomerCode,
        string CustomerName,
        decimal CurrentBalance,
        decimal TotalDebit,
        decimal TotalCredit,
        int EntryCount,
        IReadOnlyCollection<CustomerSituationItem> Items,
        decimal? NetDocumentAmount = null,
        decimal? NetPaymentAmount = null,
        decimal? CreditNoteAmount = null,
        decimal? OtherBalanceAmount = null);

    public sealed record CustomerOverviewResponse(
        CustomerDetailItem Customer,
        CustomerSituationResponse Situation);
}
