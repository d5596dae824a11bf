/*
 * Shows financial reports for a chosen local date and time range: summary metrics, five section
 * grids (sales, purchases, expenses, inventory, receivables and payables) and a detailed tab shown
 * only to users with an advanced permission. LoadAsync, serialized by a one-slot semaphore,
 * rebuilds the range from the pickers on refresh, fetches the summary, then tries server-side
 * paging bindings for all five grids. If any of them fails, it falls back to fetching each tab's
 * full snapshot on first view. CSV export and printing share a busy flag and the control's grid
 * lifetime token. ReportRange carries each bound both as local time and as an offset instant with
 * an exclusive end.
 */
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using GarviLio.Pro.Core;
using GarviLio.Pro.Core.Auth;
using GarviLio.Pro.Core.Lists;
using GarviLio.Pro.Core.Reports;
using GarviLio.Pro.Core.Settings;
using DorleRa.Shared.Grids;
using DorleRa.Shared.Printing;
using DorleRa.Shared.UserFeedback;

namespace DorleRa.Reports
{
    /// <summary>Financial reports workspace bound to a bounded authenticated API range.</summary>
    public partial class ReportsView : UserControl
    {
        /// <summary>
        /// One slot, so a refresh and tab-switch loads run one at a time instead of clearing and
        /// refilling the same collections concurrently.
        /// </summary>
        private readonly SemaphoreSlim _loadGate = new(1, 1);
        /// <summary>
        /// Tab indexes whose snapshot was already fetched in fallback mode; cleared on every
        /// refresh so each tab is fetched at most once per range.
        /// </summary>
        private readonly HashSet<int> _loadedSections = new();
        /// <summary>
        /// Local collections filled only by the snapshot fallback; the public row properties read
        /// them only when a grid has no ItemsSource.
        /// </summary>
        private readonly ObservableCollection<ReportDocumentRow> _sales = new();
        private readonly ObservableCollection<ReportDocumentRow> _purchases = new();
        private readonly ObservableCollection<ReportExpenseRow> _expenses = new();
        private readonly ObservableCollection<ReportInventoryRow> _inventory = new();
        private readonly ObservableCollection<ReportBalanceRow> _balances = new();
        private readonly ObservableCollection<ReportDetailRow> _detailed = new();
        /// <summary>
        /// True when all five grids were bound to server paging during the last refresh; LoadAsync
        /// then skips the snapshot path.
        /// </summary>
        private bool _nativeReportSources;
        /// <summary>
        /// Export source kept from the last detailed Apply, with the same filters as the grid, for
        /// CSV export when no export can be captured from the detailed grid.
        /// </summary>
        private GridReadExport<ReportDetailRow>? _detailExport;
        /// <summary>
        /// Set by print and export so only one output runs at a time; it is a plain field, read and
        /// written from UI event handlers.
        /// </summary>
        private bool _outputBusy;
        private readonly ReportsApiClient _api;
        private readonly SettingsApiClient _settingsApi;
        /// <summary>
        /// Name shown on printed reports: the full name, or the username when the full name is
        /// blank.
        /// </summary>
        private readonly string _printedBy;
        /// <summary>
        /// Last range accepted by TryBuildRange; handed back through its out parameter when
        /// validation fails.
        /// </summary>
        private ReportRange _currentRange;

        public ReportsView(AuthSession session)
        {
            InitializeComponent();
            var settings = AppSettings.Load();
            _api = new ReportsApiClient(settings.Api.BaseUrl, session.AccessToken);
            _settingsApi = new SettingsApiClient(settings.Api.BaseUrl, session.AccessToken);
            _printedBy = string.IsNullOrWhiteSpace(session.User.FullName) ? session.User.Username : session.User.FullName;
            SummaryMetrics = new ObservableCollection<ReportMetricView>();
            // Permission names are compared case-insensitively; without the permission the
            // detailed tab keeps the visibility set in XAML.
            if (session.User.Permissions.Any(p =>
                string.Equals(p, "reports.advanced", StringComparison.OrdinalIgnoreCase)))
                DetailedTab.Visibility = Visibility.Visible;
            // Today 00:00 up to tomorrow 00:00 exclusive, so the to-time box shows 23:59, one
            // minute before the exclusive end.
            _currentRange = ReportRange.Default();
            FromDatePicker.SelectedDate = _currentRange.FromLocal.Date;
            FromTimeBox.Text = _currentRange.FromLocal.ToString("HH:mm", CultureInfo.InvariantCulture);
            // Uses today rather than the range's own end date; for the default range the two are
            // the same day.
            ToDatePicker.SelectedDate = DateTime.Today;
            ToTimeBox.Text = _currentRange.ToInclusiveLocal.ToString("HH:mm", CultureInfo.InvariantCulture);
            UpdateRangeText(_currentRange);
            // Loading waits for Loaded so the named controls are in the visual tree; the handler
            // runs a full refresh on every Loaded event.
            Loaded += async (_, _) => await LoadAsync();
        }

        public ObservableCollection<ReportMetricView> SummaryMetrics { get; }

        /// <summary>
        /// After a native bind, the grid's ItemsSource is the server-backed source and wins; the
        /// local collection is used only when the grid or its ItemsSource is null. Cast is lazy, so
        /// a mismatched item type fails only when enumerated.
        /// </summary>
        public IEnumerable<ReportDocumentRow> Sales => SalesGrid?.ItemsSource?.Cast<ReportDocumentRow>() ?? _sales;
        public IEnumerable<ReportDocumentRow> Purchases => PurchasesGrid?.ItemsSource?.Cast<ReportDocumentRow>() ?? _purchases;
        public IEnumerable<ReportExpenseRow> Expenses => ExpensesGrid?.ItemsSource?.Cast<ReportExpenseRow>() ?? _expenses;
        public IEnumerable<ReportInventoryRow> Inventory => InventoryGrid?.ItemsSource?.Cast<ReportInventoryRow>() ?? _inventory;
        public IEnumerable<ReportBalanceRow> Balances => BalancesGrid?.ItemsSource?.Cast<ReportBalanceRow>() ?? _balances;
        public IEnumerable<ReportDetailRow> Detailed => DetailedGrid?.ItemsSource?.Cast<ReportDetailRow>() ?? _detailed;

        // ---- native reports binding (server paging/sorting/filtering) ----
        private async Task<bool> BindReportSourcesAsync(ReportRange range)
        {
            // Existing bindings are released first so readers tied to the previous range stop
            // before new ones attach.
            foreach (var grid in new[] { SalesGrid, PurchasesGrid, ExpensesGrid, InventoryGrid, BalancesGrid })
                GridReadBinding.Release(grid);
            var bound = await BindReportAsync<ReportDocumentRow>(SalesGrid, "sales", range);
            // Non-short-circuit &= attempts all five bindings even after one fails; the result is
            // true only if every one succeeded.
            bound &= await BindReportAsync<ReportDocumentRow>(PurchasesGrid, "purchases", range);
            bound &= await BindReportAsync<ReportExpenseRow>(ExpensesGrid, "expenses", range);
            bound &= await BindReportAsync<ReportInventoryRow>(InventoryGrid, "inventory", range);
            bound &= await BindReportAsync<ReportBalanceRow>(BalancesGrid, "receivables-payables", range);
            return bound;
        }

        /// <summary>
        /// Binds one grid to a page reader that closes over the given range, so later paging,
        /// sorting and filtering stay within that period.
        /// </summary>
        private async Task<bool> BindReportAsync<T>(
            DataGrid grid, string resource, ReportRange range)
        {
            try
            {
                return await GridReadBinding.LoadAsync(
                    grid,
                    (query, ct) => _api.ReadPageAsync<T>(
                        resource, range.FromInclusive, range.ToExclusive, query, ct),
                    failed: ShowGridFailure);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is not shown as an error; it propagates to the caller.
                throw; // a newer load/export invalidated this bind
            }
            catch (Exception ex)
            {
                ShowGridFailure(ex);
                // After any other error the banner is shown, and the bind still counts as
                // successful if the grid ended up with an active binding.
                return GridReadBinding.IsActive(grid);
            }
        }

        private void ShowGridFailure(Exception ex) =>
            FeedbackHost.Show(StatusBanner, AppMessageKind.Error,
                ApiErrorMapper.FromException(ex, "Reports.LoadFailed"));

        /// <summary>
        /// Prefers an export captured from the grid's current binding, and otherwise reads the
        /// resource over the current range with an empty query.
        /// </summary>
        private GridReadExport<T> ReportExport<T>(DataGrid grid, string resource) =>
            GridReadBinding.CaptureExport<T>(grid, true) ?? NewReportExport<T>(resource, _currentRange);

        /// <summary>
        /// A fresh export with a default query ignores any grid sort or filter, and stops when this
        /// control's grid lifetime token is cancelled.
        /// </summary>
        private GridReadExport<T> NewReportExport<T>(string resource, ReportRange range) =>
            new(
                (query, ct) => _api.ReadPageAsync<T>(
                    resource, range.FromInclusive, range.ToExclusive, query, ct),
                new GridReadQuery(),
                GridLifetime.ReadToken(this));

        private async Task WriteCsvAsync(string path)
        {
            // The export is written to a temporary file and only moved into
            // place while the grid lifetime is still active.
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // CreateNew fails rather than overwrite if the temporary name already exists; the
                // text is UTF-8 without a byte-order mark, with a 64 KiB buffer and asynchronous
                // IO.
                await using (var writer = new StreamWriter(
                    new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
                        FileShare.None, 64 * 1024, true),
                    new UTF8Encoding(false)))
                {
                    // Tab index 0 is the summary (default branch), 1 to 5 are the section grids
                    // and 6 is the detailed tab.
                    switch (ReportsTabs.SelectedIndex)
                    {
                        case 1: await WriteRowsAsync(writer, ReportExport<ReportDocumentRow>(SalesGrid, "sales"), CsvFields); break;
                        case 2: await WriteRowsAsync(writer, ReportExport<ReportDocumentRow>(PurchasesGrid, "purchases"), CsvFields); break;
                        case 3: await WriteRowsAsync(writer, ReportExport<ReportExpenseRow>(ExpensesGrid, "expenses"), CsvFields); break;
                        case 4: await WriteRowsAsync(writer, ReportExport<ReportInventoryRow>(InventoryGrid, "inventory"), CsvFields); break;
                        case 5: await WriteRowsAsync(writer, ReportExport<ReportBalanceRow>(BalancesGrid, "receivables-payables"), CsvFields); break;
                        // With neither a captured nor a retained detailed export, nothing is
                        // written and an empty file still replaces the target.
                        case 6:
                            var d = GridReadBinding.CaptureExport<ReportDetailRow>(DetailedGrid, true) ?? _detailExport;
                            if (d != null) { await WriteRowsAsync(writer, d, CsvFields); break; }
                            break;
                        default:
                            // The summary is written as title;value lines using the already
                            // formatted value text.
                            await writer.WriteAsync(RowsToCsv(SummaryMetrics.Select(x => new[] { x.Title, x.ValueText })));
                            break;
                    }
                }
                // Checked after the writer is disposed and flushed; if the lifetime ended, the
                // throw leaves the chosen path untouched and finally removes the temporary file.
                GridLifetime.ReadToken(this).ThrowIfCancellationRequested();
                // Overwrites an existing file; the user already confirmed the path in the save
                // dialog.
                File.Move(temporary, path, true);
            }
            finally
            {
                // After a successful move the temporary file no longer exists, so this removes
                // only a partial file left by a failure.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }

        /// <summary>
        /// Streams the export page by page and writes one CSV line per row as it arrives, so the
        /// whole export never has to sit in a list.
        /// </summary>
        private static async Task WriteRowsAsync<T>(
            StreamWriter writer, GridReadExport<T> source, Func<T, string[]> fields)
        {
            await foreach (var row in source.ReadAsync())
                await writer.WriteAsync(RowsToCsv([fields(row)]));
        }

        /// <summary>
        /// Overloads are picked by row type at compile time in WriteCsvAsync; dates use the current
        /// culture's short pattern, while amounts use invariant formatting with a dot decimal.
        /// </summary>
        private static string[] CsvFields(ReportDocumentRow x) => new[] {
            x.DocumentNumber, x.DocumentDate.ToString("d", CultureInfo.CurrentCulture),
            x.DocumentTypeCode, x.CounterpartyName ?? "",
            x.TotalAmount.ToString(CultureInfo.InvariantCulture)
        };
        private static string[] CsvFields(ReportExpenseRow x) => new[] {
            x.DocumentNumber, x.VoucherDate.ToString("d", CultureInfo.CurrentCulture),
            x.Status, x.BeneficiaryName ?? "",
            x.TotalAmount.ToString(CultureInfo.InvariantCulture)
        };
        /// <summary>
        /// At most three decimals without trailing zeros: 12.5 gives "12.5" and 3 gives "3".
        /// </summary>
        private static string[] CsvFields(ReportInventoryRow x) => new[] {
            x.Sku, x.Name, x.QuantityOnHand.ToString("0.###", CultureInfo.InvariantCulture),
            x.MinimumStock.ToString("0.###", CultureInfo.InvariantCulture)
        };
        private static string[] CsvFields(ReportBalanceRow x) => new[] {
            x.PartyKind, x.Code, x.Name, x.Balance.ToString(CultureInfo.InvariantCulture)
        };
        /// <summary>
        /// Same columns as document rows, prefixed with the row's category.
        /// </summary>
        private static string[] CsvFields(ReportDetailRow x) => new[] {
            x.Category, x.DocumentNumber, x.DocumentDate.ToString("d", CultureInfo.CurrentCulture),
            x.DocumentTypeCode, x.CounterpartyName ?? "",
            x.TotalAmount.ToString(CultureInfo.InvariantCulture)
        };

        /// <summary>
        /// Builds a complete print job for the range: the summary plus every row of all five
        /// sections, each read with a fresh export and a default query, so grid sorting and
        /// filtering do not apply. The sections are read one after another; the token is passed
        /// only to the summary call, while the exports stop on the grid lifetime token.
        /// </summary>
        private async Task<ReportsPrintRequest> CreatePrintRequestAsync(
            AppSettingsResponse settings,
            ReportRange range,
            CancellationToken cancellationToken)
        {
            var summary = await _api.GetSummaryAsync(range.FromInclusive, range.ToExclusive, cancellationToken);
            var title = Text("Reports.FinancialReportTitle");
            var period = FormatRange(range);
            var company = MapCompany(settings);
            var generatedAt = DateTime.Now;
            var printedBy = _printedBy;
            // A null summary or a null metric list gives an empty summary block rather than an
            // error.
            var summaryItems = (summary?.Metrics ?? Array.Empty<ReportMetric>())
                .Select(x => new ReportsPrintSummaryItem(
                    Text(x.Key),
                    FormatValue(x.Value, x.ValueKind),
                    CalculationSense(Text(x.Key))))
                .ToArray();
            var sales = await NewReportExport<ReportDocumentRow>("sales", range)
                .MaterializeAsync();
            var purchases = await NewReportExport<ReportDocumentRow>("purchases", range)
                .MaterializeAsync();
            var expenses = await NewReportExport<ReportExpenseRow>("expenses", range)
                .MaterializeAsync();
            var balances = await NewReportExport<ReportBalanceRow>("receivables-payables", range)
                .MaterializeAsync();
            var inventory = await NewReportExport<ReportInventoryRow>("inventory", range)
                .MaterializeAsync();

            // FormatValue is passed so the printed amounts match the on-screen money and count
            // formatting.
            return new ReportsPrintRequest(
                title, period, company, generatedAt, printedBy, summaryItems,
                sales, purchases, expenses, balances, inventory,
                FormatValue, Text("Login.Brand") + " - " + Text("Reports.FinancialReportTitle"));
        }

        /// <summary>
        /// SelectionChanged bubbles up from nested selectors such as grids and combo boxes, so only
        /// the tab control's own change counts. Tab changes never refresh, so only the snapshot
        /// fallback can load anything here.
        /// </summary>
        private async void ReportTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsLoaded && ReferenceEquals(e.OriginalSource, ReportsTabs))
                await LoadAsync(refresh: false);
        }

        private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await LoadAsync();

        /// <summary>
        /// Applies the detailed filters by rebuilding both the retained export and the detailed
        /// grid binding over the same server-side query.
        /// </summary>
        private async void DetailApply_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DateTimeOffset? from = null, to = null;
                // With all-period checked, both bounds stay null and the shared range and its text
                // are left unchanged.
                if (DetailAllPeriodBox.IsChecked != true)
                {
                    // TryBuildRange has already shown the error banner.
                    if (!TryBuildRange(out var range)) return;
                    _currentRange = range;
                    UpdateRangeText(range);
                    from = range.FromInclusive;
                    to = range.ToExclusive;
                }
                // An empty category list means no category filter.
                var categories = CategoryFilter();
                var counterparty = string.IsNullOrWhiteSpace(DetailCounterpartyBox.Text)
                    ? null : DetailCounterpartyBox.Text.Trim();
                // Blank or unparseable amounts become null, which means no bound, without any
                // warning.
                var min = ParseAmount(DetailMinBox.Text);
                var max = ParseAmount(DetailMaxBox.Text);
                // The retained export and the grid binding read the same
                // server-side filter; footer totals follow the grid query.
                _detailExport = new GridReadExport<ReportDetailRow>(
                    (query, ct) => _api.ReadDetailedPageAsync(
                        from, to, categories, counterparty, min, max, query, ct),
                    new GridReadQuery(),
                    GridLifetime.ReadToken(this));
                // Totals from the binding update the footer as the grid query changes.
                if (!await GridReadBinding.LoadAsync<ReportDetailRow>(DetailedGrid,
                        (query, ct) => _api.ReadDetailedPageAsync(
                            from, to, categories, counterparty, min, max, query, ct),
                        failed: ShowGridFailure,
                        totalsChanged: UpdateDetailFooter))
                {
                    // No native source available: fall back to a single server page.
                    var page = await _api.ReadDetailedPageAsync(
                        from, to, categories, counterparty, min, max, new GridReadQuery());
                    // The fallback shows only the first page from a default query, not every
                    // matching row.
                    _detailed.Clear();
                    foreach (var row in page.Items) _detailed.Add(row);
                    // The footer is left as it was when the page carries no totals.
                    if (page.Totals is not null) UpdateDetailFooter(page.Totals);
                }
                FeedbackHost.Clear(StatusBanner);
            }
            catch (Exception ex)
            {
                // Unlike ShowGridFailure, this appends the raw exception message to the localized
                // text.
                FeedbackHost.Show(StatusBanner, AppMessageKind.Error, Text("Reports.LoadFailed") + " " + ex.Message);
            }
        }

        /// <summary>
        /// Only a selected item whose Tag is a non-empty string filters; an item with an empty or
        /// missing tag yields no filter.
        /// </summary>
        private IReadOnlyCollection<string> CategoryFilter() =>
            DetailCategoryBox.SelectedItem is ComboBoxItem item && item.Tag is string tag && tag.Length > 0
                ? new[] { tag } : Array.Empty<string>();

        /// <summary>
        /// Both keys must be present in the totals, otherwise the indexer throws
        /// KeyNotFoundException; the row count goes through the localized format string and the
        /// total is formatted as money.
        /// </summary>
        private void UpdateDetailFooter(IReadOnlyDictionary<string, decimal> totals) =>
            DetailFooterText.Text = string.Format(
                CultureInfo.CurrentCulture, Text("Reports.FilteredDetailFooter"),
                totals["GridRowCount"], FormatValue(totals["TotalAmount"], "money"));

        /// <summary>
        /// Parses with the current culture, so under a culture with a comma decimal separator "1,5"
        /// gives 1.5; whitespace and failures give null.
        /// </summary>
        private static decimal? ParseAmount(string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            return decimal.TryParse(text.Trim(), System.Globalization.NumberStyles.Number,
                CultureInfo.CurrentCulture, out var v) ? v : null;
        }

        private async Task LoadAsync(bool refresh = true)
        {
            // Any concurrent load waits here and then runs with whatever range is current at that
            // time.
            await _loadGate.WaitAsync();
            try
            {
                FeedbackHost.Clear(StatusBanner);
                if (refresh)
                {
                    // Reset before validation, so an invalid range leaves the flag false and
                    // returns early without rebinding.
                    _nativeReportSources = false;
                    if (!TryBuildRange(out var range)) return;
                    _currentRange = range;
                    UpdateRangeText(range);
                    // The summary comes first; if it throws, the grids are not rebound and the
                    // error banner is shown.
                    var summary = await _api.GetSummaryAsync(range.FromInclusive, range.ToExclusive);
                    SummaryMetrics.Clear();
                    if (summary is not null)
                    {
                        foreach (var metric in summary.Metrics)
                            SummaryMetrics.Add(new ReportMetricView(
                                Text(metric.Key), FormatValue(metric.Value, metric.ValueKind)));
                    }

                    // Forgetting the loaded tabs and emptying the fallback collections forces each
                    // tab to be fetched again for the new range.
                    _loadedSections.Clear();
                    _sales.Clear(); _purchases.Clear(); _expenses.Clear();
                    _inventory.Clear(); _balances.Clear();
                }

                if (refresh) _nativeReportSources = await BindReportSourcesAsync(_currentRange);
                // Server-side grid binding already loaded the section the user sees;
                // the manual snapshot paths below remain only as a fallback
                // when native binding is unavailable.
                if (_nativeReportSources) return;

                // In fallback mode only the visible tab is fetched; indexes 0 and 6 have no case
                // but are still marked loaded.
                var section = ReportsTabs.SelectedIndex;
                if (!_loadedSections.Contains(section))
                {
                    var range = _currentRange;
                    switch (section)
                    {
                        case 1: await ReplaceAsync(_sales, _api.GetSalesAsync(range.FromInclusive, range.ToExclusive)); break;
                        case 2: await ReplaceAsync(_purchases, _api.GetPurchasesAsync(range.FromInclusive, range.ToExclusive)); break;
                        case 3: await ReplaceAsync(_expenses, _api.GetExpensesAsync(range.FromInclusive, range.ToExclusive)); break;
                        // Inventory and balances take only the exclusive end, as a position at
                        // that moment rather than movement over the period.
                        case 4: await ReplaceAsync(_inventory, _api.GetInventoryAsync(range.ToExclusive)); break;
                        case 5: await ReplaceAsync(_balances, _api.GetBalancesAsync(range.ToExclusive)); break;
                    }
                    // Reached only after a successful fetch; an exception skips it, so the tab is
                    // retried on the next visit.
                    _loadedSections.Add(section);
                }
                FeedbackHost.Clear(StatusBanner);
            }
            catch (Exception ex)
            {
                FeedbackHost.Show(StatusBanner, AppMessageKind.Error, Text("Reports.LoadFailed") + " " + ex.Message);
            }
            finally { _loadGate.Release(); }
        }

        /// <summary>
        /// Prints the full report for the range currently in the pickers, which can differ from the
        /// grids if the pickers changed since the last refresh.
        /// </summary>
        private async void PrintButton_Click(object sender, RoutedEventArgs e)
        {
            if (_outputBusy) return;
            _outputBusy = true;
            // The lifetime token is taken once and checked after each await, so a lifetime that
            // ends mid-print silently abandons the job.
            var lifetime = GridLifetime.ReadToken(this);
            try
            {
                if (!TryBuildRange(out var range)) return;
                var settings = await _settingsApi.GetAsync();
                lifetime.ThrowIfCancellationRequested();
                var request = await CreatePrintRequestAsync(settings, range, lifetime);
                lifetime.ThrowIfCancellationRequested();
                // Returns whether the job was sent; false is shown as an informational cancel
                // rather than as an error.
                var printed = ReportsPrintDocument.Print(request);
                FeedbackHost.Show(
                    StatusBanner,
                    printed ? AppMessageKind.Success : AppMessageKind.Info,
                    Text(printed ? "Reports.PrintSent" : "Reports.PrintCanceled"));
            }
            catch (OperationCanceledException)
            {
                // This reports grid lifetime ended; no output was requested.
            }
            catch
            {
                // Any other failure, including settings or summary errors, shows one generic print
                // failure message.
                FeedbackHost.Show(StatusBanner, AppMessageKind.Error, Text("Reports.PrintFailed"));
            }
            finally { _outputBusy = false; }
        }

        private async void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            // The busy check comes before the dialog, but the flag is set only after the user
            // picks a file.
            if (_outputBusy) return;
            var dialog = new SaveFileDialog { Filter = Text("Reports.CsvFilter"), FileName = "garvilio-report.csv" };
            if (dialog.ShowDialog() != true) return;
            _outputBusy = true;
            try
            {
                await WriteCsvAsync(dialog.FileName);
                FeedbackHost.Show(StatusBanner, AppMessageKind.Success, Text("Reports.Exported"));
            }
            catch (OperationCanceledException)
            {
                // This reports grid lifetime ended; no export was requested.
            }
            catch { FeedbackHost.Show(StatusBanner, AppMessageKind.Error, Text("Reports.ExportFailed")); }
            finally { _outputBusy = false; }
        }

        /// <summary>
        /// Copies the company identity fields and the branding logo and footer from settings into
        /// the print header unchanged.
        /// </summary>
        private static SituationPrintCompany MapCompany(AppSettingsResponse settings) =>
            new(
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

        /// <summary>
        /// Missing dates default to today; both times must parse, and the range must be non-empty
        /// after adding the inclusive end minute.
        /// </summary>
        private bool TryBuildRange(out ReportRange range)
        {
            var fromDate = FromDatePicker.SelectedDate ?? DateTime.Today;
            var toDate = ToDatePicker.SelectedDate ?? DateTime.Today;
            if (!TryParseTime(FromTimeBox.Text, out var fromTime) ||
                !TryParseTime(ToTimeBox.Text, out var toTime))
            {
                // On failure the out value is the last accepted range, so callers can simply
                // return.
                range = _currentRange;
                FeedbackHost.Show(StatusBanner, AppMessageKind.Error, Text("Reports.InvalidTime"));
                return false;
            }

            var fromLocal = fromDate.Date.Add(fromTime);
            var toInclusiveLocal = toDate.Date.Add(toTime);
            // The boxes show the inclusive last minute, so one minute is added for the exclusive
            // end: 08:00 to 17:30 on the same day becomes [08:00, 17:31).
            var exclusiveLocal = toInclusiveLocal.AddMinutes(1);
            // Equal from and to minutes are accepted as a one-minute range: 10:00 to 10:00 gives
            // an exclusive end of 10:01, which is after 10:00.
            if (exclusiveLocal <= fromLocal)
            {
                range = _currentRange;
                FeedbackHost.Show(StatusBanner, AppMessageKind.Error, Text("Reports.InvalidPeriod"));
                return false;
            }

            range = ReportRange.FromLocalRange(fromLocal, exclusiveLocal);
            return true;
        }

        /// <summary>
        /// Accepts hour and minute after trimming, such as "08:30"; a null text or an hour of 24
        /// fails.
        /// </summary>
        private static bool TryParseTime(string? text, out TimeSpan value) =>
            TimeSpan.TryParseExact(
                text?.Trim(), @"hh\:mm", CultureInfo.InvariantCulture, out value);

        private void UpdateRangeText(ReportRange range)
        {
            RangeText.Text = string.Format(
                CultureInfo.CurrentCulture, Text("Reports.RangeFormat"), FormatRange(range));
        }

        /// <summary>
        /// Shows the inclusive end, so the default range displays 00:00 -&gt; 23:59 on the same
        /// date; the "/" in the pattern is replaced by the current culture's date separator.
        /// </summary>
        private static string FormatRange(ReportRange range) =>
            string.Format(
                CultureInfo.CurrentCulture, "{0:dd/MM/yyyy HH:mm} -> {1:dd/MM/yyyy HH:mm}",
                range.FromLocal, range.ToInclusiveLocal);

        /// <summary>
        /// The fetch is awaited before clearing, so a failed request leaves the previous rows in
        /// place.
        /// </summary>
        private static async Task ReplaceAsync<T>(
            ObservableCollection<T> target, Task<IReadOnlyCollection<T>> sourceTask)
        {
            var source = await sourceTask;
            target.Clear();
            foreach (var item in source) target.Add(item);
        }

        /// <summary>
        /// Period with each bound held both as local time and as an offset instant; the end is
        /// exclusive at minute precision.
        /// </summary>
        private readonly record struct ReportRange(
            DateTime FromLocal,
            DateTime ToExclusiveLocal,
            DateTimeOffset FromInclusive,
            DateTimeOffset ToExclusive)
        {
            /// <summary>
            /// Used only for display and for the to-time box.
            /// </summary>
            public DateTime ToInclusiveLocal => ToExclusiveLocal.AddMinutes(-1);

            public static ReportRange Default()
            {
                var today = DateTime.Today;
                return FromLocalRange(today, today.AddDays(1));
            }

            /// <summary>
            /// Each bound gets the local zone's offset at its own time, so a range that crosses a
            /// daylight-saving change has two different offsets.
            /// </summary>
            public static ReportRange FromLocalRange(DateTime fromLocal, DateTime toExclusiveLocal) =>
                new(
                    fromLocal, toExclusiveLocal,
                    new DateTimeOffset(fromLocal, TimeZoneInfo.Local.GetUtcOffset(fromLocal)),
                    new DateTimeOffset(toExclusiveLocal, TimeZoneInfo.Local.GetUtcOffset(toExclusiveLocal)));
        }

        /// <summary>
        /// Uses ";" as the separator and quotes every field, with one line per row ending in
        /// Environment.NewLine.
        /// </summary>
        private static string RowsToCsv(IEnumerable<string[]> rows)
        {
            var sb = new System.Text.StringBuilder();
            foreach (var row in rows) sb.AppendLine(string.Join(";", row.Select(EscapeCsv)));
            return sb.ToString();
        }

        /// <summary>
        /// Inner quotes are doubled: ab"c becomes "ab""c".
        /// </summary>
        private static string EscapeCsv(string value) =>
            "\"" + value.Replace("\"", "\"\"") + "\"";

        /// <summary>
        /// The invariant format is read-only, so a clone is changed to use space grouping and a
        /// comma decimal: money 1234567.5 gives "1 234 567,50 DA", and any other kind of 1234.6
        /// gives "1 235".
        /// </summary>
        private static string FormatValue(decimal value, string kind)
        {
            var format = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
            format.NumberGroupSeparator = " "; format.NumberDecimalSeparator = ",";
            return string.Equals(kind, "money", StringComparison.OrdinalIgnoreCase)
                ? value.ToString("N2", format) + " DA" : value.ToString("N0", format);
        }

        /// <summary>
        /// Matches by localized title text, so a metric whose key resolves to different text falls
        /// through to the range-movement note.
        /// </summary>
        private static string CalculationSense(string title)
        {
            if (title == Text("Reports.GrossMargin"))
                return Text("Reports.GrossMarginSense");
            if (title == Text("Reports.NetMargin"))
                return Text("Reports.NetMarginSense");
            if (title == Text("Reports.CustomerDebt") ||
                title == Text("Reports.SupplierDebt") ||
                title == Text("Reports.CashBalance") ||
                title == Text("Reports.LowStock"))
                return Text("Reports.AsOfEndSense");
            return Text("Reports.RangeMovementSense");
        }

        /// <summary>
        /// Looks the key up in application resources and returns the key itself when it is missing
        /// or not a string.
        /// </summary>
        private static string Text(string key) =>
            Application.Current.TryFindResource(key) as string ?? key;
    }
}
