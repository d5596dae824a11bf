/*
 * Wraps one sales list item as an immutable row for a WPF grid. The constructor copies the item's
 * fields once, normalises the number and notes, and precomputes the status description. Display
 * properties format amounts and dates through UiDisplayFormat, and look up localized labels from
 * application resources on every read. GridReadField attributes pair a display column with a
 * source field and a resource key prefix.
 */
using System;
using System.Windows;
using DorleRa.Shared;
using DorleRa.Shared.Grids;
using GarviLio.Pro.Core.Lists;
using GarviLio.Pro.Core.Sales;
using GarviLio.Pro.Core.Shared;

namespace DorleRa.Sales;

public sealed class SalesDocumentRowView
{
    /// <summary>
    /// Built once from the presentation status code and linked number, and read by the three status
    /// properties at the bottom.
    /// </summary>
    private readonly DocumentStatusDisplay.Status _status;

    public SalesDocumentRowView(SalesDocumentListItem item)
    {
        DocumentId = item.DocumentId;
        DocumentTypeCode = item.DocumentTypeCode;
        // A null number shows as "-". An empty string is kept as it is.
        OfficialNumber = item.OfficialNumber ?? "-";
        DocumentDate = item.DocumentDate;
        CounterpartyKind = item.CounterpartyKind;
        CustomerName = item.CustomerName;
        // Null, empty or whitespace-only notes become an empty string, and anything else is
        // trimmed, so "  cash " becomes "cash".
        Notes = string.IsNullOrWhiteSpace(item.Notes) ? string.Empty : item.Notes.Trim();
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
    public string CounterpartyKind { get; }
    public string CustomerName { get; }
    public string Notes { get; }
    public decimal TotalAmount { get; }
    public string TotalAmountDisplay => UiDisplayFormat.Amount(TotalAmount);
    public decimal ReturnedAmount { get; }
    public string ReturnedAmountDisplay => UiDisplayFormat.Amount(ReturnedAmount);
    public bool CanCreateCreditNote { get; }
    [GridReadField(nameof(SalesDocumentListItem.PresentationStatusCode),
        "Grid.Label.DocumentStatus.")]
    public string CorrectionStatus { get; }
    public string LinkedOfficialNumber { get; }
    public long? LinkedDocumentId { get; }
    public string PaymentStatus { get; }

    [GridReadField(nameof(PaymentStatus), "Transactions.Columns.Value.")]
    public string PaymentDisplay => Text("Transactions.Columns.Value." + PaymentStatus);

    public decimal SettledAmount { get; }
    public string SettledAmountDisplay => UiDisplayFormat.Amount(SettledAmount);
    public decimal OutstandingAmount { get; }
    public string OutstandingDisplay => UiDisplayFormat.Amount(OutstandingAmount);

    [GridReadField(nameof(DocumentTypeCode), "Grid.Label.SalesType.")]
    public string TypeDisplay => GridReadLabelResources.Text("Grid.Label.SalesType.", DocumentTypeCode);

    [GridReadField("CounterpartyDisplayValue", "Grid.Label.SalesCounterparty.")]
    public string CounterpartyDisplay => CounterpartyKind == "walk_in_customer"
        ? Text("SalesDocuments.WalkInCustomer")
        : CustomerName;
    public string StatusPrefix => _status.Prefix;
    public string StatusLinkNumber => _status.LinkNumber;
    /// <summary>
    /// The link is collapsed when the status carries no link number.
    /// </summary>
    public Visibility StatusLinkVisibility => _status.LinkNumber is null ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// Dereferences Application.Current, so it needs a running WPF application. It returns the key
    /// when no string resource matches.
    /// </summary>
    private static string Text(string key) => System.Windows.Application.Current.TryFindResource(key) as string ?? key;
}
