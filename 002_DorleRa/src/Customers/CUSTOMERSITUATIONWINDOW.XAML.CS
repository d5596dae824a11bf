using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DorleRa.CreditNotes;
using DorleRa.Shared.Grids;
using DorleRa.Shared.Printing;
using DorleRa.Shared.UserFeedback;
using DorleRa.Shared.Windowing;
using GarviLio.Pro.Core.CreditNotes;
using GarviLio.Pro.Core.Customers;
using GarviLio.Pro.Core.Lists;
using GarviLio.Pro.Core.Shared;
using GarviLio.Pro.Core.Settings;

namespace DorleRa.Customers;

/// <summary>
/// Customer account situation detail window, hosted in the shared
/// situation layout: header, KPI cards and the ledger grid.
/// </summary>
public partial class CustomerSituationWindow : Window
{
    private readonly CustomersApiClient? _customersApi;
    private readonly CreditNotesApiClient? _creditNotesApi;
    private readonly SettingsApiClient? _settingsApi;
    private readonly string? _printedBy;
    private long _customerId;
    private CustomerSituationResponse? _currentSituation;

    private IReadOnlyCollection<CustomerSituationRow> _currentRows = Array.Empty<CustomerSituationRow>();

    public CustomerSituationWindow(CustomerSituationResponse situation)
        : this(situation, null, null)
    {
    }

    public CustomerSituationWindow(
        CustomerSituationResponse situation,
        CustomersApiClient? customersApi,
        CreditNotesApiClient? creditNotesApi,
        SettingsApiClient? settingsApi = null,
        string? printedBy = null)
    {
        InitializeComponent();
        WindowPlacementStore.Track(this, "CustomerSituationWindow");
        _customersApi = customersApi;
        _creditNotesApi = creditNotesApi;
        _settingsApi = settingsApi;
        _printedBy = printedBy;
        Render(situation);
        ReadOnlyGridFactory.Create(
            SituationGrid,
            typeof(CustomerSituationRow),
            specializedView: null,
            nativeOnly: false);
        Loaded += async (_, _) => await LoadRowsAsync();
    }

    private void Render(CustomerSituationResponse situation)
    {
        FeedbackHost.Clear(Feedback);
        _currentSituation = situation;
        _customerId = situation.CustomerId;
        HeaderTitleText.Text = CustomerDisplayText.Text("Customers.Situation") + " - " + situation.CustomerName;
        HeaderSubtitleText.Text =
            situation.CustomerCode + " | " + CustomerDisplayText.Text("Customers.DetailSubtitle");

        // Net document and payment amounts win when present; ledger totals
        // are the labeled fallback otherwise.
        EntryCountText.Text = situation.EntryCount.ToString(System.Globalization.CultureInfo.CurrentCulture);
        NetDocumentLabel.SetResourceReference(
            TextBlock.TextProperty,
            situation.NetDocumentAmount is null ? "Customers.TotalDebit" : "Customers.NetSales");
        NetPaymentLabel.SetResourceReference(
            TextBlock.TextProperty,
            situation.NetPaymentAmount is null ? "Customers.TotalCredit" : "Customers.NetPayments");
        TotalDebitText.Text = UiDisplayFormat.Amount(
            situation.NetDocumentAmount ?? situation.TotalDebit);
        TotalCreditText.Text = UiDisplayFormat.Amount(
            situation.NetPaymentAmount ?? situation.TotalCredit);

        // Ledger totals and credit notes stay visible in the tooltip.
        TotalDebitText.ToolTip = string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            Text("Situation.LedgerTotalsDetail"),
            UiDisplayFormat.Amount(situation.TotalDebit),
            UiDisplayFormat.Amount(situation.TotalCredit),
            situation.CreditNoteAmount is null ? "-" : UiDisplayFormat.Amount(situation.CreditNoteAmount.Value));
        if (situation.NetPaymentAmount is not null)
        {
            TotalCreditText.SetResourceReference(
                FrameworkElement.ToolTipProperty,
                "Situation.NetPaymentsDetail");
        }
        else
        {
            TotalCreditText.ClearValue(FrameworkElement.ToolTipProperty);
        }
        OtherBalanceText.Text = string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            Text("Situation.OtherBalance"),
            UiDisplayFormat.Amount(situation.OtherBalanceAmount ?? 0m));
        OtherBalanceText.Visibility = situation.OtherBalanceAmount is not null and not 0m
            ? Visibility.Visible
            : Visibility.Collapsed;
        CurrentBalanceText.Text = UiDisplayFormat.Amount(situation.CurrentBalance);
        StatusText.Text = situation.EntryCount == 0
            ? CustomerDisplayText.Text("Customers.NoSituationData")
            : string.Empty;

        _currentRows = situation.Items.Select(ToRow).ToArray();
        SituationGrid.ItemsSource = _currentRows;
    }

    private static CustomerSituationRow ToRow(CustomerSituationItem x) =>
        new(
            x.Id,
            x.EntryDate,
            x.EntryType,
            x.DocumentId,
            CustomerDisplayText.TranslateEntryType(x.EntryType),
            x.InternalReference,
            x.ExternalReference,
            x.DebitAmount,
            x.CreditAmount,
            x.RunningBalance,
            x.Notes);

    private async Task LoadRowsAsync()
    {
        if (_customersApi is null)
        {
            return;
        }

        try
        {
            if (await GridReadBinding.LoadAsync<CustomerSituationRow>(
                    SituationGrid,
                    async (query, ct) =>
                    {
                        ReadPage<CustomerSituationItem> page =
                            await _customersApi.GetSituationPageAsync(_customerId, query, ct);
                        return page.Select(ToRow);
                    },
                    (count, more) => StatusText.Text = GridReadBinding.CountText(count, more),
                    ex => FeedbackHost.Show(
                        Feedback,
                        AppMessageKind.Error,
                        ApiErrorMapper.FromException(ex, "Customers.LoadFailed"))))
            {
                return;
            }

            CustomerSituationResponse situation = await _customersApi.GetSituationAsync(
                _customerId,
                includeItems: true);
            Render(situation);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, ApiErrorMapper.FromException(ex, "Customers.LoadFailed"));
        }
    }

    private void SituationGridRow_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not DataGridRow row)
        {
            return;
        }

        row.IsSelected = true;
        SituationGrid.SelectedItem = row.Item;
        row.Focus();
    }

    private async void CreateSalesCreditNoteMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (_creditNotesApi is null || _customersApi is null)
        {
            return;
        }

        FeedbackHost.Clear(Feedback);
        if (SituationGrid.SelectedItem is not CustomerSituationRow row
            || row.DocumentId is null
            || row.EntryType is not ("sales_invoice" or "sales_delivery"))
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Warning, Text("CreditNotes.SelectPostedSale"));
            return;
        }

        var dialog = new SalesCreditNoteWindow(_creditNotesApi, row.DocumentId.Value) { Owner = this };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            Render(await _customersApi.GetSituationAsync(_customerId, includeItems: false));
            await LoadRowsAsync();
            if (dialog.PostedCreditNote is not null)
            {
                FeedbackHost.Show(
                    Feedback,
                    AppMessageKind.Success,
                    string.Format(
                        System.Globalization.CultureInfo.CurrentCulture,
                        Text("CreditNotes.Posted"),
                        dialog.PostedCreditNote.OfficialNumber));
            }
        }
        catch (CustomersApiException ex)
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, ApiErrorMapper.ToMessage(ex.Code, "Customers.LoadFailed"));
        }
        catch
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, Text("Customers.LoadFailed"));
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Prints the situation sheet with all its rows and the company
    /// details taken from the settings.
    /// </summary>
    private async void PrintButton_Click(object sender, RoutedEventArgs e)
    {
        FeedbackHost.Clear(Feedback);
        if (_currentSituation is null)
        {
            return;
        }

        try
        {
            AppSettingsResponse? settings = _settingsApi is null
                ? null
                : await _settingsApi.GetAsync();

            GridReadExport<CustomerSituationRow>? export =
                GridReadBinding.CaptureExport<CustomerSituationRow>(SituationGrid);
            if (export is null && _customersApi is not null)
            {
                export = new GridReadExport<CustomerSituationRow>(
                    async (query, ct) =>
                    {
                        ReadPage<CustomerSituationItem> page =
                            await _customersApi.GetSituationPageAsync(_customerId, query, ct);
                        return page.Select(ToRow);
                    },
                    new GridReadQuery());
            }

            IReadOnlyCollection<CustomerSituationRow> rows = export is null
                ? _currentRows
                : await export.MaterializeAsync();
            bool printed = SituationPrintDocument.Print(
                CreatePrintRequest(_currentSituation, rows, settings, _printedBy));
            FeedbackHost.Show(
                Feedback,
                printed ? AppMessageKind.Success : AppMessageKind.Info,
                Text(printed ? "Situation.PrintSent" : "Situation.PrintCanceled"));
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, Text("Situation.PrintFailed"));
        }
    }

    private static SituationPrintRequest CreatePrintRequest(
        CustomerSituationResponse situation,
        IReadOnlyCollection<CustomerSituationRow> rows,
        AppSettingsResponse? settings,
        string? printedBy)
    {
        string title = Text("Customers.Situation") + " - " + situation.CustomerName;
        string subtitle = situation.CustomerCode + " | " + Text("Customers.DetailSubtitle");
        SituationPrintCompany? company = MapCompany(settings);
        DateTime printedAt = DateTime.Now;
        string? printedBy0 = printedBy;

        IReadOnlyCollection<SituationPrintSummaryItem> summaryItems =
        [
            new(Text("Customers.EntryCount"),
                situation.EntryCount.ToString(System.Globalization.CultureInfo.CurrentCulture)),
            new(
                Text(situation.NetDocumentAmount is null ? "Customers.TotalDebit" : "Customers.NetSales"),
                UiDisplayFormat.Amount(situation.NetDocumentAmount ?? situation.TotalDebit)),
            new(
                Text(situation.NetPaymentAmount is null ? "Customers.TotalCredit" : "Customers.NetPayments"),
                UiDisplayFormat.Amount(situation.NetPaymentAmount ?? situation.TotalCredit)),
            new(Text("Situation.CreditNotes"),
                situation.CreditNoteAmount is null
                    ? "-"
                    : UiDisplayFormat.Amount(situation.CreditNoteAmount.Value)),
            new(Text("Situation.OtherEntries"),
                situation.OtherBalanceAmount is null
                    ? "-"
                    : UiDisplayFormat.Amount(situation.OtherBalanceAmount.Value)),
            new(Text("Customers.Balance"), UiDisplayFormat.Amount(situation.CurrentBalance))
        ];

        IReadOnlyCollection<SituationPrintColumn> columns =
        [
            new(Text("Customers.EntryDate"), 0.9),
            new(Text("Customers.EntryType"), 1.2),
            new(Text("Customers.InternalReference"), 1.2),
            new(Text("Customers.ExternalReference"), 1.2),
            new(Text("Customers.Debit"), 0.85),
            new(Text("Customers.Credit"), 0.85),
            new(Text("Customers.RunningBalance"), 1.0),
            new(Text("Customers.Notes"), 1.7)
        ];

        IReadOnlyCollection<IReadOnlyCollection<string>> cellRows = rows.Select(
            x =>
                (IReadOnlyCollection<string>)
                [
                    UiDisplayFormat.Date(x.EntryDate),
                    x.DisplayEntryType,
                    ValueOrDash(x.InternalReference),
                    ValueOrDash(x.ExternalReference),
                    UiDisplayFormat.Amount(x.DebitAmount),
                    UiDisplayFormat.Amount(x.CreditAmount),
                    UiDisplayFormat.Amount(x.RunningBalance),
                    ValueOrDash(x.Notes)
                ]).ToArray();

        return new SituationPrintRequest(
            title,
            subtitle,
            company,
            printedAt,
            printedBy0,
            summaryItems,
            columns,
            cellRows,
            $"{Text("Login.Brand")} - {Text("Customers.Situation")} - {situation.CustomerCode}");
    }

    private static SituationPrintCompany? MapCompany(AppSettingsResponse? settings)
    {
        if (settings is null)
        {
            return null;
        }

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

    private static string ValueOrDash(string? value) =>
        string.IsNullOrWhiteSpace(value) ? "-" : value.Trim();

    private static string Text(string key) => Application.Current.TryFindResource(key) as string ?? key;

    private sealed record CustomerSituationRow(
        long Id,
        DateTime EntryDate,
        string EntryType,
        long? DocumentId,
        [property: GridReadField("EntryType", "Grid.Label.CustomerEntry.")] string DisplayEntryType,
        string? InternalReference,
        string? ExternalReference,
        decimal DebitAmount,
        decimal CreditAmount,
        decimal RunningBalance,
        string? Notes);
}
