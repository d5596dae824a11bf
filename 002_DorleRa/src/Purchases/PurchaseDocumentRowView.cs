/*
 * Wraps a PurchaseDocumentListItem in a read-only row for the purchase list grid. The constructor
 * copies the fields once and turns missing or blank text into placeholders. The display properties
 * recompute their strings on each read through UiDisplayFormat and resource lookups. The status
 * prefix and link number come from one DocumentStatusDisplay result built in the constructor from
 * the presentation status code and the linked official number.
 */
using System;
using System.Windows;
using GarviLio.Pro.Core.Lists;
using GarviLio.Pro.Core.Purchases;
using GarviLio.Pro.Core.Shared;
using DorleRa.Shared;
using DorleRa.Shared.Grids;

namespace DorleRa.Purchases;

/// <summary>
/// Row shown in the purchase document list.
/// </summary>
public sealed class PurchaseDocumentRowView
{
    /// <summary>
    /// This is computed once in the constructor and read by StatusPrefix, StatusLinkNumber and
    /// StatusLinkVisibility.
    /// </summary>
    private readonly DocumentStatusDisplay.Status _status;

    public PurchaseDocumentRowView(PurchaseDocumentListItem item)
    {
        DocumentId = item.DocumentId;
        DocumentTypeCode = item.DocumentTypeCode;
        // A missing official number is shown as "-", and a missing supplier reference is shown as
        // an empty string.
        OfficialNumber = item.OfficialNumber ?? "-";
        DocumentDate = item.DocumentDate;
        SupplierName = item.SupplierName;
        SupplierInvoiceReference = item.SupplierInvoiceReference ?? "";
        // Notes are trimmed, and blank notes become an empty string.
        Notes = string.IsNullOrWhiteSpace(item.Notes) ? "" : item.Notes.Trim();
        TotalAmount = item.TotalAmount;
        ReturnedAmount = item.ReturnedAmount;
        CanCreateCreditNote = item.CanCreateCreditNote;
        CorrectionStatus = item.CorrectionStatus;
        LinkedOfficialNumber = item.LinkedOfficialNumber;
        LinkedDocumentId = item.LinkedDocumentId;
        PaymentStatus = item.PaymentStatus;
        SettledAmount = item.SettledAmount;
        OutstandingAmount = item.OutstandingAmount;
        _status = DocumentStatusDisplay.Describe(item.PresentationStatusCode, item.LinkedOfficialNumber);
    }

    public long DocumentId { get; }
    public string DocumentTypeCode { get; }
    public string OfficialNumber { get; }
    public DateTime DocumentDate { get; }
    public DateTime DocumentDateLocal => UiDisplayFormat.LocalDate(DocumentDate);
    public string DocumentDateDisplay => UiDisplayFormat.Date(DocumentDate);
    public string SupplierName { get; }
    public string SupplierInvoiceReference { get; }
    public string Notes { get; }
    public decimal TotalAmount { get; }
    public string TotalAmountDisplay => UiDisplayFormat.Amount(TotalAmount);
    public decimal ReturnedAmount { get; }
    public string ReturnedAmountDisplay => UiDisplayFormat.Amount(ReturnedAmount);
    public bool CanCreateCreditNote { get; }

    /// <summary>
    /// The attribute pairs this property with the "PresentationStatusCode" field and the
    /// "Grid.Label.DocumentStatus." resource prefix.
    /// </summary>
    [GridReadField("PresentationStatusCode", "Grid.Label.DocumentStatus.")]
    public string CorrectionStatus { get; }

    public string? LinkedOfficialNumber { get; }
    public long? LinkedDocumentId { get; }
    public string PaymentStatus { get; }

    [GridReadField("PaymentStatus", "Transactions.Columns.Value.")]
    public string PaymentDisplay => Text("Transactions.Columns.Value." + PaymentStatus);

    public decimal SettledAmount { get; }
    public string SettledAmountDisplay => UiDisplayFormat.Amount(SettledAmount);
    public decimal OutstandingAmount { get; }
    public string OutstandingDisplay => UiDisplayFormat.Amount(OutstandingAmount);

    [GridReadField("DocumentTypeCode", "Grid.Label.PurchaseType.")]
    public string TypeDisplay => GridReadLabelResources.Text("Grid.Label.PurchaseType.", DocumentTypeCode, null);

    public string StatusPrefix => _status.Prefix;
    public string StatusLinkNumber => _status.LinkNumber;
    /// <summary>
    /// The link is shown only when the status description carries a linked number.
    /// </summary>
    public Visibility StatusLinkVisibility => _status.LinkNumber != null ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The lookup returns the key unchanged when the resource is missing or is not a string.
    /// </summary>
    private static string Text(string key) =>
        Application.Current.TryFindResource(key) as string ?? key;
}
