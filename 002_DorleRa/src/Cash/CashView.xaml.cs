/*
 * Shows the cash journal in a grid. CashDisplayText turns raw entry, document, method,
 * counterparty and account codes and note markers into localized text. CashView checks the
 * pos.view permission once, then loads rows either through the paged grid reader or, as a
 * fallback, as a fixed list of the first 500 entries, and a flag stops loads from overlapping.
 * CashJournalEntryRowView wraps each list item and exposes translated display properties. Its
 * GridReadField attributes pair each display property with the source field it is derived from
 * and, where one applies, the label resource prefix.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DorleRa.Shared;
using DorleRa.Shared.Grids;
using DorleRa.Shared.UserFeedback;
using GarviLio.Pro.Core;
using GarviLio.Pro.Core.Auth;
using GarviLio.Pro.Core.Cash;
using GarviLio.Pro.Core.Lists;

namespace DorleRa.Cash;

internal static class CashDisplayText
{
    /// <summary>
    /// Each label is looked up with a prefix plus the raw code, and the fallback is the trimmed raw
    /// code, or empty when the code is blank.
    /// </summary>
    public static string EntryType(string? type) =>
        GridReadLabelResources.Text("Grid.Label.CashEntry.", type, ValueOrDash(type));

    public static string DocumentType(string? type) =>
        GridReadLabelResources.Text("Grid.Label.CashDocument.", type, ValueOrDash(type));

    public static string PaymentMethod(string? method) =>
        GridReadLabelResources.Text("Grid.Label.CashMethod.", method, ValueOrDash(method));

    public static string Counterparty(string? counterparty) =>
        GridReadLabelResources.Text("Grid.Label.CashCounterparty.", counterparty, ValueOrDash(counterparty));

    /// <summary>
    /// With a source of "REG-DEFAULT" and a destination of "BANK1", the result is the
    /// Cash.DefaultRegister text, then " -&gt; BANK1". When only one side is present, that side is
    /// returned alone, and when neither is present the result is empty.
    /// </summary>
    public static string Account(string? sourceAccountCode, string? destinationAccountCode)
    {
        var source = AccountCode(sourceAccountCode);
        var destination = AccountCode(destinationAccountCode);
        if (string.IsNullOrWhiteSpace(source)) return destination;
        return string.IsNullOrWhiteSpace(destination) ? source : $"{source} -> {destination}";
    }

    /// <summary>
    /// Matching is exact and case-sensitive, and any other code is trimmed, with null becoming
    /// empty.
    /// </summary>
    public static string AccountCode(string? code) => code switch
    {
        "REG-DEFAULT" => Text("Cash.DefaultRegister"),
        "CASH-LEGACY" => Text("Cash.LegacyRegister"),
        _ => ValueOrDash(code)
    };

    public static string Notes(string? notes)
    {
        // Blank notes show nothing, and the matching below runs on the trimmed text.
        if (string.IsNullOrWhiteSpace(notes)) return "";
        var value = notes.Trim();
        if (value.Equals("backfill_walk_in_sale_receipt", StringComparison.OrdinalIgnoreCase))
            return Text("Cash.BackfillSaleReceipt");
        if (value.Equals("backfill_walk_in_credit_note_refund", StringComparison.OrdinalIgnoreCase))
            return Text("Cash.BackfillRefund");
        // The prefix check ignores case, and the remainder after the prefix fills the localized
        // template, so "expense:EXP-12" passes "EXP-12".
        if (value.StartsWith("expense_cancel:", StringComparison.OrdinalIgnoreCase))
            return string.Format(Text("Cash.NoteExpenseCancel"), value["expense_cancel:".Length..]);
        if (value.StartsWith("expense:", StringComparison.OrdinalIgnoreCase))
            return string.Format(Text("Cash.NoteExpensePayment"), value["expense:".Length..]);
        // Notes starting with this prefix are hidden by returning empty.
        if (value.StartsWith("Codex ", StringComparison.OrdinalIgnoreCase))
            return "";
        return value;
    }

    /// <summary>
    /// Despite the name, a blank value gives an empty string, not a dash.
    /// </summary>
    private static string ValueOrDash(string? value) => string.IsNullOrWhiteSpace(value) ? "" : value.Trim();
    private static string Text(string key) => Application.Current.TryFindResource(key) as string ?? key;
}

public partial class CashView : UserControl
{
    private readonly CashApiClient _api;
    /// <summary>
    /// Guards against overlapping loads, for example a Refresh click during the initial load, and
    /// is cleared in finally.
    /// </summary>
    private bool _isLoading;
    private readonly bool _canView;

    public CashView(AuthSession session)
    {
        InitializeComponent();
        // Permission is evaluated once, at construction, against pos.view for the user's role and
        // permissions.
        _canView = CashAccessPolicy.CanUse(session.User.RoleId, "pos.view", session.User.Permissions);
        _api = new CashApiClient(AppSettings.Load().Api.BaseUrl, session.AccessToken);
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Without permission, the grid is emptied and an error is shown, and no API call is made.
        if (!_canView)
        {
            EntriesGrid.ItemsSource = null;
            FeedbackHost.Show(Feedback, AppMessageKind.Error, Text("Cash.AdminRequired"));
            return;
        }
        if (_isLoading) return;
        _isLoading = true;
        try
        {
            // The read delegate is created with a null argument, and each row it returns is
            // wrapped in a row view.
            var read = _api.CreateEntriesRead(null);
            if (await GridReadBinding.LoadAsync<CashJournalEntryRowView>(
                    EntriesGrid,
                    async (query, ct) => (await read(query, ct)).Select(x => new CashJournalEntryRowView(x)),
                    (count, more) => StatusText.Text = GridReadBinding.CountText(count, more),
                    ex => FeedbackHost.Show(Feedback, AppMessageKind.Error, ApiErrorMapper.FromException(ex, "Cash.LoadFailed"))))
            {
                FeedbackHost.Clear(Feedback);
                return;
            }
            // The fallback loads at most 500 entries, and the status shows how many actually came
            // back.
            var items = await _api.GetEntriesAsync(null, limit: 500);
            EntriesGrid.ItemsSource = items.Select(x => new CashJournalEntryRowView(x)).ToArray();
            StatusText.Text = string.Format(CultureInfo.CurrentCulture, Text("Cash.EntryCount"), items.Count);
            FeedbackHost.Clear(Feedback);
        }
        catch (OperationCanceledException)
        {
        }
        catch (CashApiException ex)
        {
            // API errors are mapped from their code, other errors show a generic message, and both
            // clear the grid and the status text.
            EntriesGrid.ItemsSource = null;
            StatusText.Text = "";
            FeedbackHost.Show(Feedback, AppMessageKind.Error, ApiErrorMapper.ToMessage(ex.Code, "Cash.LoadFailed"));
        }
        catch
        {
            EntriesGrid.ItemsSource = null;
            StatusText.Text = "";
            FeedbackHost.Show(Feedback, AppMessageKind.Error, Text("Cash.LoadFailed"));
        }
        finally
        {
            _isLoading = false;
        }
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await LoadAsync();
    private static string Text(string key) => Application.Current.TryFindResource(key) as string ?? key;
}

public sealed class CashJournalEntryRowView
{
    /// <summary>
    /// DocumentNumber and CreatedByUsername are normalised from null to empty, while the other
    /// values are copied as they are.
    /// </summary>
    public CashJournalEntryRowView(CashJournalEntryListItem item)
    {
        EntryDate = item.EntryDate;
        EntryType = item.EntryType;
        Amount = item.Amount;
        SourceAccountCode = item.SourceAccountCode;
        DestinationAccountCode = item.DestinationAccountCode;
        PaymentMethod = item.PaymentMethod;
        DocumentNumber = item.DocumentNumber ?? "";
        DocumentTypeCode = item.DocumentTypeCode;
        CounterpartyName = item.CounterpartyName;
        Notes = item.Notes;
        CreatedByUsername = item.CreatedByUsername ?? "";
    }

    public DateTimeOffset EntryDate { get; }
    public string EntryType { get; }
    public decimal Amount { get; }
    public string SourceAccountCode { get; }
    public string DestinationAccountCode { get; }
    public string PaymentMethod { get; }
    public string DocumentNumber { get; }
    public string DocumentTypeCode { get; }
    public string CounterpartyName { get; }
    public string Notes { get; }
    public string CreatedByUsername { get; }

    /// <summary>
    /// Pairs this display property with the raw EntryType field and the same label prefix that
    /// CashDisplayText uses.
    /// </summary>
    [GridReadField("EntryType", "Grid.Label.CashEntry.")]
    public string EntryTypeDisplay => CashDisplayText.EntryType(EntryType);

    [GridReadField("DocumentTypeCode", "Grid.Label.CashDocument.")]
    public string DocumentTypeDisplay => CashDisplayText.DocumentType(DocumentTypeCode);

    [GridReadField("PaymentMethod", "Grid.Label.CashMethod.")]
    public string PaymentMethodDisplay => CashDisplayText.PaymentMethod(PaymentMethod);

    [GridReadField("CounterpartyName", "Grid.Label.CashCounterparty.")]
    public string CounterpartyDisplay => CashDisplayText.Counterparty(CounterpartyName);

    [GridReadField("Notes")]
    public string NotesDisplay => CashDisplayText.Notes(Notes);

    /// <summary>
    /// The raw, untranslated account path made of the non-blank trimmed codes, while AccountDisplay
    /// below gives the translated form.
    /// </summary>
    public string Account => string.Join(" -> ",
        new[] { SourceAccountCode, DestinationAccountCode }
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim()));

    [GridReadField("Account")]
    public string AccountDisplay => CashDisplayText.Account(SourceAccountCode, DestinationAccountCode);
}
