/*
 * Shows one supplier's ledger situation: header totals, a read-only grid of entries, printing, and
 * a right-click path to a purchase credit note. The constructor renders the response it is given.
 * When the window loads, LoadRowsAsync asks GridReadBinding to page rows through the suppliers
 * API, and if that call returns false it fetches the whole situation and renders again. Render is
 * the only writer of _currentSituation, _supplierId and _currentRows, which the print and
 * credit-note handlers read later. With no suppliers client the window only shows the initial
 * data, and creating credit notes also needs the credit notes client.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using GarviLio.Pro.Core.CreditNotes;
using GarviLio.Pro.Core.Suppliers;
using GarviLio.Pro.Core.Shared;
using GarviLio.Pro.Core.Settings;
using GarviLio.Pro.Core.Lists;
using DorleRa.CreditNotes;
using DorleRa.Shared.Grids;
using DorleRa.Shared.Printing;
using DorleRa.Shared.UserFeedback;
using DorleRa.Shared.Windowing;

namespace DorleRa.Suppliers;

public partial class SupplierSituationWindow : Window
{
    /// <summary>
    /// The API clients are optional; a null suppliers or credit notes client makes the handlers
    /// that need it return early.
    /// </summary>
    private readonly SuppliersApiClient? _suppliersApi;
    private readonly CreditNotesApiClient? _creditNotesApi;
    private readonly SettingsApiClient? _settingsApi;
    private readonly string? _printedBy;
    /// <summary>
    /// Set by Render and read inside the paging lambdas, so page requests always use the supplier
    /// of the last rendered response.
    /// </summary>
    private long _supplierId;
    private SupplierSituationResponse? _currentSituation;
    /// <summary>
    /// Replaced on every Render; printing falls back to this snapshot when no grid export can be
    /// built.
    /// </summary>
    private IReadOnlyCollection<SupplierSituationRow> _currentRows = [];

    /// <summary>
    /// Passes no API clients, so LoadRowsAsync and the credit-note action return at once and the
    /// window stays a static view.
    /// </summary>
    public SupplierSituationWindow(SupplierSituationResponse situation)
        : this(situation, null, null)
    {
    }

    public SupplierSituationWindow(
        SupplierSituationResponse situation,
        SuppliersApiClient? suppliersApi,
        CreditNotesApiClient? creditNotesApi,
        SettingsApiClient? settingsApi = null,
        string? printedBy = null)
    {
        InitializeComponent();
        WindowPlacementStore.Track(this, "SupplierSituationWindow");
        _suppliersApi = suppliersApi;
        _creditNotesApi = creditNotesApi;
        _settingsApi = settingsApi;
        _printedBy = printedBy;
        // The given situation is shown at once; the Loaded handler may then replace the rows with
        // server-paged data.
        Render(situation);
        ReadOnlyGridFactory.Create(SituationGrid, typeof(SupplierSituationRow));
        // LoadRowsAsync catches its own errors, so this async lambda does not let exceptions
        // escape into the event.
        Loaded += async (_, _) => await LoadRowsAsync();
    }

    private void Render(SupplierSituationResponse situation)
    {
        // Render clears any feedback, so a message must be shown after the last Render call to
        // stay visible.
        FeedbackHost.Clear(Feedback);
        _currentSituation = situation;
        _supplierId = situation.SupplierId;
        HeaderTitleText.Text = SupplierDisplayText.Text("Suppliers.Situation") + " - " + situation.SupplierName;
        HeaderSubtitleText.Text = situation.SupplierCode + " | " + SupplierDisplayText.Text("Suppliers.DetailSubtitle");
        EntryCountText.Text = situation.EntryCount.ToString(CultureInfo.CurrentCulture);
        NetDocumentLabel.SetResourceReference(
            TextBlock.TextProperty,
            situation.NetDocumentAmount is null ? "Suppliers.TotalDebit" : "Suppliers.NetPurchases");
        NetPaymentLabel.SetResourceReference(
            TextBlock.TextProperty,
            situation.NetPaymentAmount is null ? "Suppliers.TotalCredit" : "Suppliers.NetPayments");
        TotalDebitText.Text = UiDisplayFormat.Amount(situation.NetDocumentAmount ?? situation.TotalDebit);
        TotalCreditText.Text = UiDisplayFormat.Amount(situation.NetPaymentAmount ?? situation.TotalCredit);
        // The format gets three values: gross debit, gross credit and the credit-note amount, or
        // "-" when that amount is null. If the resource is missing, Text returns the key, which
        // has no placeholders and comes back unchanged.
        TotalDebitText.ToolTip = string.Format(
            CultureInfo.CurrentCulture,
            Text("Situation.LedgerTotalsDetail"),
            UiDisplayFormat.Amount(situation.TotalDebit),
            UiDisplayFormat.Amount(situation.TotalCredit),
            situation.CreditNoteAmount is null ? "-" : UiDisplayFormat.Amount(situation.CreditNoteAmount.Value));
        if (situation.NetPaymentAmount is null) TotalCreditText.ClearValue(ToolTipProperty);
        else TotalCreditText.SetResourceReference(ToolTipProperty, "Situation.NetPaymentsDetail");
        OtherBalanceText.Text = string.Format(CultureInfo.CurrentCulture, Text("Situation.OtherBalance"), UiDisplayFormat.Amount(situation.OtherBalanceAmount ?? 0m));
        // A null other-balance counts as zero, and zero hides the line.
        OtherBalanceText.Visibility = (situation.OtherBalanceAmount ?? 0m) == 0m ? Visibility.Collapsed : Visibility.Visible;
        CurrentBalanceText.Text = UiDisplayFormat.Amount(situation.CurrentBalance);
        // Empty when entries exist; the paging count callback in LoadRowsAsync may later overwrite
        // this text.
        StatusText.Text = situation.EntryCount == 0 ? SupplierDisplayText.Text("Suppliers.NoSituationData") : "";
        // Materialized so the grid and the print fallback share one fixed snapshot.
        _currentRows = situation.Items.Select(ToRow).ToArray();
        SituationGrid.ItemsSource = _currentRows;
    }

    /// <summary>
    /// Copies the item field by field and adds the translated entry type, keeping the raw EntryType
    /// and DocumentId for the credit-note check.
    /// </summary>
    private static SupplierSituationRow ToRow(SupplierSituationItem x)
    {
        return new SupplierSituationRow(
            x.Id,
            x.EntryDate,
            x.EntryType,
            x.DocumentId,
            SupplierDisplayText.TranslateEntryType(x.EntryType),
            x.InternalReference,
            x.ExternalReference,
            x.DebitAmount,
            x.CreditAmount,
            x.RunningBalance,
            x.Notes);
    }

    private async Task LoadRowsAsync()
    {
        if (_suppliersApi is null) return;
        try
        {
            // If LoadAsync returns true the method stops here; otherwise the full situation is
            // fetched and rendered. Paging errors go to the error callback instead of the catch
            // below.
            if (await GridReadBinding.LoadAsync<SupplierSituationRow>(
                    SituationGrid,
                    async (query, ct) =>
                    {
                        var page = await _suppliersApi.GetSituationPageAsync(_supplierId, query, ct);
                        return page.Select(ToRow);
                    },
                    (count, more) => StatusText.Text = GridReadBinding.CountText(count, more),
                    ex => FeedbackHost.Show(Feedback, AppMessageKind.Error, ApiErrorMapper.FromException(ex, "Suppliers.LoadFailed")),
                    null, null))
            {
                return;
            }

            // Passes true here, while the credit-note path passes false.
            Render(await _suppliersApi.GetSituationAsync(_supplierId, true));
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, ApiErrorMapper.FromException(ex, "Suppliers.LoadFailed"));
        }
    }

    /// <summary>
    /// A right-click selects and focuses the row under the cursor, so the context menu action reads
    /// that row from SelectedItem.
    /// </summary>
    private void SituationGridRow_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is not DataGridRow row) return;
        row.IsSelected = true;
        SituationGrid.SelectedItem = row.Item;
        row.Focus();
    }

    private async void CreatePurchaseCreditNoteMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (_creditNotesApi is null || _suppliersApi is null) return;
        FeedbackHost.Clear(Feedback);
        // Only a selected row with a DocumentId and an entry type of purchase_invoice or
        // purchase_receipt qualifies; a row with a null DocumentId, or any other type, shows the
        // warning.
        if (SituationGrid.SelectedItem is not SupplierSituationRow row || row.DocumentId is null ||
            row.EntryType is not ("purchase_invoice" or "purchase_receipt"))
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Warning, Text("CreditNotes.SelectPostedPurchase"));
            return;
        }

        var window = new PurchaseCreditNoteWindow(_creditNotesApi, row.DocumentId.Value) { Owner = this };
        // A canceled or closed dialog leaves the view as it is.
        if (window.ShowDialog() != true) return;
        try
        {
            // The header and rows are refreshed before the success message, because Render clears
            // feedback.
            Render(await _suppliersApi.GetSituationAsync(_supplierId, false));
            await LoadRowsAsync();
            if (window.PostedCreditNote is not null)
            {
                FeedbackHost.Show(Feedback, AppMessageKind.Success, string.Format(CultureInfo.CurrentCulture, Text("CreditNotes.Posted"), window.PostedCreditNote.OfficialNumber));
            }
        }
        catch (SuppliersApiException ex)
        {
            // API errors are mapped by their code; any other failure gets the generic load
            // message.
            FeedbackHost.Show(Feedback, AppMessageKind.Error, ApiErrorMapper.ToMessage(ex.Code, "Suppliers.LoadFailed"));
        }
        catch
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, Text("Suppliers.LoadFailed"));
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private async void PrintButton_Click(object sender, RoutedEventArgs e)
    {
        FeedbackHost.Clear(Feedback);
        // Printing needs a rendered situation; the header summary comes from it, not from the
        // rows.
        if (_currentSituation is null) return;
        try
        {
            // Settings are optional, and without them the printout has no company block.
            var settings = _settingsApi is null ? null : await _settingsApi.GetAsync();
            // Reuses the grid's current export when there is one; otherwise a fresh default query
            // over the API is built, with no cancellation.
            var export = GridReadBinding.CaptureExport<SupplierSituationRow>(SituationGrid);
            if (export is null && _suppliersApi is not null)
            {
                export = new GridReadExport<SupplierSituationRow>(
                    async (query, ct) =>
                    {
                        var page = await _suppliersApi.GetSituationPageAsync(_supplierId, query, ct);
                        return page.Select(ToRow);
                    },
                    new GridReadQuery(), CancellationToken.None);
            }

            // With neither an export nor an API client, the rows already in memory are printed.
            IReadOnlyCollection<SupplierSituationRow> rows = export is null
                ? _currentRows
                : await export.MaterializeAsync();
            var printed = SituationPrintDocument.Print(CreatePrintRequest(_currentSituation, rows, settings, _printedBy));
            // Print returning true reports the job as sent (Success); false reports it as canceled
            // (Info).
            FeedbackHost.Show(Feedback, printed ? AppMessageKind.Success : AppMessageKind.Info, Text(printed ? "Situation.PrintSent" : "Situation.PrintCanceled"));
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, Text("Situation.PrintFailed"));
        }
    }

    /// <summary>
    /// Builds the print model. Unlike the header, the credit-note and other-entries lines always
    /// appear, showing "-" when their value is null.
    /// </summary>
    private static SituationPrintRequest CreatePrintRequest(
        SupplierSituationResponse situation,
        IReadOnlyCollection<SupplierSituationRow> rows,
        AppSettingsResponse? settings,
        string? printedBy)
    {
        var title = Text("Suppliers.Situation") + " - " + situation.SupplierName;
        var subtitle = situation.SupplierCode + " | " + Text("Suppliers.DetailSubtitle");
        var company = MapCompany(settings);
        var summaryRows = new[]
        {
            new SituationPrintSummaryItem(Text("Suppliers.EntryCount"), situation.EntryCount.ToString(CultureInfo.CurrentCulture)),
            new SituationPrintSummaryItem(Text(situation.NetDocumentAmount is null ? "Suppliers.TotalDebit" : "Suppliers.NetPurchases"), UiDisplayFormat.Amount(situation.NetDocumentAmount ?? situation.TotalDebit)),
            new SituationPrintSummaryItem(Text(situation.NetPaymentAmount is null ? "Suppliers.TotalCredit" : "Suppliers.NetPayments"), UiDisplayFormat.Amount(situation.NetPaymentAmount ?? situation.TotalCredit)),
            new SituationPrintSummaryItem(Text("Situation.CreditNotes"), situation.CreditNoteAmount is null ? "-" : UiDisplayFormat.Amount(situation.CreditNoteAmount.Value)),
            new SituationPrintSummaryItem(Text("Situation.OtherEntries"), situation.OtherBalanceAmount is null ? "-" : UiDisplayFormat.Amount(situation.OtherBalanceAmount.Value)),
            new SituationPrintSummaryItem(Text("Suppliers.Balance"), UiDisplayFormat.Amount(situation.CurrentBalance))
        };
        // The relative widths add up to 8.7, and the eight headers must stay in the same order as
        // the eight cells built per row below.
        var columns = new[]
        {
            new SituationPrintColumn(Text("Suppliers.EntryDate"), 0.9),
            new SituationPrintColumn(Text("Suppliers.EntryType"), 1.2),
            new SituationPrintColumn(Text("Suppliers.InternalReference"), 1.2),
            new SituationPrintColumn(Text("Suppliers.ExternalReference"), 1.2),
            new SituationPrintColumn(Text("Suppliers.Debit"), 0.85),
            new SituationPrintColumn(Text("Suppliers.Credit"), 0.85),
            new SituationPrintColumn(Text("Suppliers.RunningBalance"), 1.0),
            new SituationPrintColumn(Text("Suppliers.Notes"), 1.7)
        };
        var printedRows = rows.Select(x =>
            (IReadOnlyCollection<string?>)[
                    UiDisplayFormat.Date(x.EntryDate),
                x.DisplayEntryType,
                ValueOrDash(x.InternalReference),
                ValueOrDash(x.ExternalReference),
                UiDisplayFormat.Amount(x.DebitAmount),
                UiDisplayFormat.Amount(x.CreditAmount),
                UiDisplayFormat.Amount(x.RunningBalance),
                ValueOrDash(x.Notes)
                ]).ToArray();
        // The file base name joins the brand, the situation title and the supplier code.
        var fileBase = $"{Text("Login.Brand")} - {Text("Suppliers.Situation")} - {situation.SupplierCode}";
        return new SituationPrintRequest(title, subtitle, company, DateTime.Now, printedBy, summaryRows, columns, printedRows, fileBase);
    }

    private static SituationPrintCompany? MapCompany(AppSettingsResponse? settings)
    {
        // No settings means no company block.
        if (settings is null) return null;
        return new SituationPrintCompany(
            settings.Company.LegalName,
            settings.Company.TradeName,
            settings.Company.Address,
            settings.Company.City,
            settings.Company.Country,
            settings.Company.Phone,
            settings.Company.Fax,
            settings.Company.Email,
            settings.Company.Rc,
            settings.Company.Nif,
            settings.Company.Nis,
            settings.Company.Ai,
            settings.Branding.LogoBytes,
            settings.Branding.FooterText);
    }

    /// <summary>
    /// Blank or whitespace-only text prints as "-"; other text is trimmed, e.g. "  INV-7 " becomes
    /// "INV-7".
    /// </summary>
    private static string ValueOrDash(string? value) => string.IsNullOrWhiteSpace(value) ? "-" : value.Trim();

    private static string Text(string key)
    {
        // Looks the key up in application resources and returns the key itself when it is missing
        // or not a string.
        return Application.Current.TryFindResource(key) as string ?? key;
    }

    /// <summary>
    /// Grid row; DisplayEntryType holds the translated text that is shown and printed, while
    /// EntryType and DocumentId drive the credit-note check.
    /// </summary>
    private sealed record SupplierSituationRow(
        long Id,
        DateTime EntryDate,
        string EntryType,
        long? DocumentId,
        [property: GridReadField("EntryType", "Grid.Label.SupplierEntry.")]
        string DisplayEntryType,
        string? InternalReference,
        string? ExternalReference,
        decimal DebitAmount,
        decimal CreditAmount,
        decimal RunningBalance,
        string? Notes);
}
