/*
 * Mutable list row summarizing one purchase document with its totals, correction state and payment
 * state; status properties start as fixed codes such as "active", "none" and "not_applicable"
 * rather than empty.
 */
using System;

namespace GarviLio.Pro.Api.Purchases;

public sealed class PurchaseDocumentListItem
{
	public long DocumentId { get; set; }
	/// <summary>
	/// Starts null despite the non-nullable type, so it must be assigned before it is read.
	/// </summary>
	public string OfficialNumber { get; set; } = null!;
	public string PresentationStatusCode { get; set; } = "active";
	public string DocumentTypeCode { get; set; } = "";
	public DateTime DocumentDate { get; set; }
	public string SupplierName { get; set; } = "";
	public string? SupplierInvoiceReference { get; set; }
	public string? Notes { get; set; }
	public decimal TotalAmount { get; set; }
	public decimal ReturnedAmount { get; set; }
	public string CorrectionStatus { get; set; } = "none";
	public bool CanCreateCreditNote { get; set; }
	public string? LinkedOfficialNumber { get; set; }
	public long? LinkedDocumentId { get; set; }
	public string PaymentStatus { get; set; } = "not_applicable";
	public decimal SettledAmount { get; set; }
	public decimal OutstandingAmount { get; set; }
}
