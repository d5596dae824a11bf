/*
 * A WPF dashboard control that fetches a period summary from the server and shows it as metric
 * groups, charts, recent documents, stock alerts, top products, cash session state and permitted
 * quick actions. Configure must run first: it stores the session's role and permissions, replaces
 * the API client and clears every bound collection. LoadAsync then runs LoadCoreAsync, which
 * filters summary items by permission and fills the collections bound in the constructor. Loads
 * share one cancellation source, and a load discards its result if it was cancelled or the client
 * was replaced meanwhile. When the Syncfusion runtime is ready, its chart host replaces the
 * built-in chart list.
 */
using System.Diagnostics;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GarviLio.Pro.Core.Cash;
using GarviLio.Pro.Core.Auth;
using GarviLio.Pro.Core.Dashboard;
using GarviLio.Pro.Core.Runtime;
using GarviLio.Pro.Core.Shared;
using DorleRa.Shared.UserFeedback;
using ApiSettings = GarviLio.Pro.Core.AppSettings;
using DorleRa.Shared.Syncfusion;

namespace DorleRa.Dashboard;

public partial class DashboardView : UserControl
{
    private readonly ObservableCollection<DashboardCard> _supportingMetrics = new();
    /// <summary>
    /// Token source of the load in progress; only the load that created it may clear it and end the
    /// loading state.
    /// </summary>
    private CancellationTokenSource? _loadCancellation;
    private Task? _loadTask;
    /// <summary>
    /// Last period key that loaded successfully; a failed load puts this selection back into
    /// PeriodBox.
    /// </summary>
    private string _loadedPeriodKey = "month";
    /// <summary>
    /// True while a load runs, so selection changes made during a load (including
    /// RestoreLoadedPeriod) do not start another load.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Not bound directly: it is the filtered source that UpdateIndicatorGroups and
    /// UpdateCategoryPriorities read from.
    /// </summary>
    private readonly ObservableCollection<DashboardCard> _metrics = new();
    private readonly ObservableCollection<DashboardIndicatorGroup> _indicatorGroups = new();
    private readonly ObservableCollection<DashboardCard> _categoryPriorities = new();
    private readonly ObservableCollection<DashboardChartCard> _charts = new();
    private readonly ObservableCollection<DashboardRecentDocumentCard> _recentDocuments = new();
    private readonly ObservableCollection<DashboardInventoryAlertCard> _inventoryAlerts = new();
    private readonly ObservableCollection<DashboardTopProductCard> _topProducts = new();
    private readonly DashboardCashSessionCard _cashSession = new();
    private SyncfusionDashboardCharts? _syncfusionCharts;
    /// <summary>
    /// Set once charts have been filled since the last reset; until then a loading state shows the
    /// skeleton instead of dimmed charts.
    /// </summary>
    private bool _syncfusionHasSnapshot;
    /// <summary>
    /// Empty case-insensitive set until Configure supplies the session's permissions.
    /// </summary>
    private IReadOnlySet<string> _permissions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private DashboardApiClient? _dashboardApi;
    private string? _roleId;
    private string? _currentCategoryKey;
    private IReadOnlyCollection<NavItem> _currentActions = [];

    public DashboardView()
    {
        // Assigned before InitializeComponent so the command already exists when the XAML is
        // built.
        ActionCommand = new DashboardActionCommand(ExecuteAction);
        InitializeComponent();
        MetricsControl.ItemsSource = _indicatorGroups;
        SupportingMetricsControl.ItemsSource = _supportingMetrics;
        CategoryPrioritiesControl.ItemsSource = _categoryPriorities;
        ChartsControl.ItemsSource = _charts;
        RecentDocumentsGrid.ItemsSource = _recentDocuments;
        InventoryAlertsGrid.ItemsSource = _inventoryAlerts;
        TopProductsControl.ItemsSource = _topProducts;
        CashSessionPanel.DataContext = _cashSession;
        _cashSession.ApplyEmpty(Text("Dashboard.CashSessionNoOpen"));
        ShowDashboardActions();
        // This raises Period_SelectionChanged, but no client exists yet, so no load starts.
        PeriodBox.SelectedIndex = 0;
        InitializeOptionalDashboard();
        // Cancelling makes the running load exit without touching the UI or showing an error.
        Unloaded += (_, _) => _loadCancellation?.Cancel();
    }

    /// <summary>
    /// Falls back to "month" when nothing is selected or the item's Tag is not a string.
    /// </summary>
    private string SelectedPeriod => (PeriodBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "month";

    /// <summary>
    /// Returns the running load if it is unfinished and not cancelled, so repeated clicks share one
    /// request; otherwise starts a new one. After Configure sets _loadTask to null, the next call
    /// always starts fresh.
    /// </summary>
    public Task LoadAsync()
    {
        var task = _loadTask;
        if (task is { IsCompleted: false } && _loadCancellation?.IsCancellationRequested != true) return _loadTask!;

        _loadTask = task = LoadCoreAsync();
        return task;
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    private async void Period_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips loading before Configure has created a client and while a load is already running.
        if (_dashboardApi is not null && !_loading) await LoadAsync();
    }
    private void SetLoading(bool value)
    {
        _loading = value;
        RefreshButton.IsEnabled = PeriodBox.IsEnabled = !value;
        LoadingText.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        SetOptionalDashboardLoading(value);
    }

    public event EventHandler<NavItem>? ActionRequested;

    private void InitializeOptionalDashboard()
    {
        // Without the Syncfusion runtime the built-in ChartsControl stays visible and this control
        // never exists.
        if (!SyncfusionPilotRuntime.IsReady) return;
        _syncfusionCharts = new SyncfusionDashboardCharts(Text);
        SyncfusionChartsHost.Content = _syncfusionCharts;
        ChartsControl.Visibility = Visibility.Collapsed;
        SyncfusionChartsPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Runs after LoadCoreAsync has set TopProductsSection, so with Syncfusion active that section
    /// ends up hidden.
    /// </summary>
    private void ApplyOptionalDashboard(DashboardSummary summary)
    {
        if (_syncfusionCharts is null) return;
        var stopwatch = Stopwatch.StartNew();
        // Passes CanMetric so the Syncfusion charts use the same permission rules as the built-in
        // lists.
        _syncfusionCharts.Apply(summary, CanMetric);
        TopProductsSection.Visibility = Visibility.Collapsed;
        _syncfusionHasSnapshot = true;
        NoChartsPanel.Visibility = Visibility.Collapsed;
        StartupDiagnostics.Log($"dashboard_charts: provider=syncfusion; bind_ms={stopwatch.ElapsedMilliseconds}");
    }

    private void SetOptionalDashboardLoading(bool loading)
    {
        if (_syncfusionCharts is null) return;
        // The skeleton appears only on the first load after a reset; later loads keep the old
        // charts visible at 45% opacity and block input until done.
        SyncfusionChartsSkeleton.Visibility = loading && !_syncfusionHasSnapshot ? Visibility.Visible : Visibility.Collapsed;
        SyncfusionChartsProgress.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
        SyncfusionChartsHost.Opacity = loading ? 0.45 : 1;
        SyncfusionChartsHost.IsHitTestVisible = !loading;
    }

    /// <summary>
    /// Called by Configure so a new session starts without a snapshot and shows the skeleton again.
    /// </summary>
    private void ResetOptionalDashboard()
    {
        _syncfusionHasSnapshot = false;
        _syncfusionCharts?.Clear();
    }

    public ICommand ActionCommand { get; }

    public IReadOnlyCollection<NavItem> CurrentActions => _currentActions;

    /// <summary>
    /// Does not load data; the caller must call LoadAsync afterwards. It cancels any running load,
    /// disposes the old client and nulls _loadTask so LoadAsync cannot hand back a load bound to
    /// the previous session. Permissions and role are stored before SetCategory so the rebuilt
    /// actions use the new session.
    /// </summary>
    public void Configure(AuthSession session, IReadOnlySet<string> permissions)
    {
        ResetOptionalDashboard();
        _metrics.Clear(); _indicatorGroups.Clear(); _supportingMetrics.Clear(); _charts.Clear();
        _recentDocuments.Clear(); _inventoryAlerts.Clear();
        _topProducts.Clear(); _cashSession.ApplyEmpty(Text("Dashboard.CashSessionNoOpen"));
        _permissions = permissions;
        _roleId = session.User.RoleId;
        _loadCancellation?.Cancel();
        _dashboardApi?.Dispose();
        _loadTask = null;
        _dashboardApi = new DashboardApiClient(ApiSettings.Load().Api.BaseUrl, session.AccessToken);
        SetCategory(null);
    }

    private async Task LoadCoreAsync()
    {
        if (_dashboardApi is null) return;
        // Kept in a local so ReferenceEquals can later detect that Configure replaced the client
        // during the await.
        var api = _dashboardApi;
        var cancellation = new CancellationTokenSource();
        try
        {
            // Published before the await so LoadAsync, Configure and Unloaded can cancel this
            // load.
            _loadCancellation = cancellation;
            SetLoading(true);
            var totalStopwatch = Stopwatch.StartNew();
            long apiElapsed = 0;
            FeedbackHost.Clear(DashboardFeedback);
            NoMetricsText.Text = Text("Dashboard.NoMetrics");
            // A null summary is turned into an exception so it reaches the error path below.
            DashboardSummary summary = await api.GetSummaryAsync(cancellation.Token, SelectedPeriod)
                ?? throw new InvalidOperationException("dashboard_summary_required");
            apiElapsed = totalStopwatch.ElapsedMilliseconds;
            // A stale result is dropped here; the finally block still resets the loading state if
            // this load owns it.
            if (cancellation.IsCancellationRequested || !ReferenceEquals(api, _dashboardApi)) return;
            _metrics.Clear(); _charts.Clear(); _recentDocuments.Clear(); _inventoryAlerts.Clear();
            _topProducts.Clear();
            if (summary is not null)
            {
                foreach (var metric in summary.Metrics)
                    if (CanMetric(metric.Permission))
                        _metrics.Add(new(metric.TitleKey, Text(metric.TitleKey), metric.Value,
                            metric.ValueKind, metric.Permission, metric.IconKey, metric.PreviousValue));
                // Only the first two charts are considered and then filtered, so a denied first
                // chart leaves at most one.
                foreach (var rawChart in summary.Charts.Take(2))
                {
                    if (!CanMetric(rawChart.Permission)) continue;
                    var points = rawChart.Points.ToArray();
                    // Bars scale against the largest absolute value: points 40, -80 and 20 give a
                    // max of 80; no points give 0.
                    var max = points.Length == 0 ? 0m : points.Max(x => Math.Abs(x.Value));
                    var cards = points.Select(x => new DashboardChartPointCard(
                        x.LabelKey is null ? x.Label : Text(x.LabelKey), x.Value, max)).ToArray();
                    _charts.Add(new(Text(rawChart.TitleKey), rawChart.Permission, rawChart.IconKey, cards,
                        rawChart.TitleKey == "Dashboard.SalesTrend"));
                }
                // Recent documents and inventory alerts are not permission-filtered here.
                foreach (var document in summary.RecentDocuments)
                    _recentDocuments.Add(new(document.DocumentNumber, document.DocumentDate, Text(document.DocumentTypeKey),
                        document.CounterpartyName, document.TotalAmount, Text(document.StatusKey), document.Status));
                foreach (var alert in summary.InventoryAlerts)
                    _inventoryAlerts.Add(new(alert.ProductName, alert.Sku, alert.QuantityOnHand, alert.Threshold, Text(alert.AlertKey)));
                if (summary.CashSession is null) _cashSession.ApplyEmpty(Text("Dashboard.CashSessionNoOpen"));
                else _cashSession.Apply(summary.CashSession, Text(summary.CashSession.StatusKey));
                CategoryDonutSection.Visibility = Visibility.Collapsed;
                var topProducts = summary.TopProducts ?? [];
                // Unlike charts, this scale uses the raw value rather than its absolute value.
                var topMax = topProducts.Count == 0 ? 0m : topProducts.Max(x => x.Value);
                foreach (var item in topProducts) _topProducts.Add(new(item.Label, item.Value, topMax));
                TopProductsSection.Visibility = _topProducts.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

                // Prefers the period key the server reports over the local selection.
                _loadedPeriodKey = summary.Period?.Key ?? SelectedPeriod;
                ApplyOptionalDashboard(summary);
                UpdatedText.Text = string.Format(Text("Dashboard.UpdatedAt"),
                    summary.ServerTime.ToLocalTime().ToString("HH:mm", UiDisplayFormat.Culture));
                if (summary.Period is { } period)
                {
                    // The end date is shown one day earlier, so a period From 1 March To 1 April
                    // is displayed as 01/03 to 31/03.
                    PeriodText.Text = string.Format(Text("Dashboard.PeriodCaption"),
                        TimeZoneInfo.ConvertTime(period.From, TimeZoneInfo.Local).ToString("dd/MM/yyyy"),
                        TimeZoneInfo.ConvertTime(period.To, TimeZoneInfo.Local).AddDays(-1).ToString("dd/MM/yyyy"));
                    ComparisonText.Text = string.Format(Text("Dashboard.ComparisonCaption"),
                        TimeZoneInfo.ConvertTime(period.PreviousFrom, TimeZoneInfo.Local).ToString("dd/MM/yyyy"),
                        TimeZoneInfo.ConvertTime(period.PreviousTo, TimeZoneInfo.Local).AddDays(-1).ToString("dd/MM/yyyy"));
                }
            }
            // Groups and category priorities are rebuilt after projection because both read the
            // freshly filled _metrics.
            UpdateIndicatorGroups();
            NoMetricsText.Visibility = _metrics.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            NoChartsPanel.Visibility = _charts.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            NoRecentDocumentsText.Visibility = _recentDocuments.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            NoInventoryAlertsText.Visibility = _inventoryAlerts.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            UpdateCategoryPriorities();
            StartupDiagnostics.Log(
                $"dashboard_load: api_ms={apiElapsed}; projection_ms={totalStopwatch.ElapsedMilliseconds - apiElapsed}");
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch
        {
            // Errors from a cancelled or replaced load are not shown, since a newer load or
            // session owns the UI.
            if (!ReferenceEquals(api, _dashboardApi) || cancellation.IsCancellationRequested) return;
            FeedbackHost.Show(DashboardFeedback, AppMessageKind.Error, Text("Dashboard.LoadFailed"));
            // Runs while _loading is still true, so restoring the selection does not trigger
            // another load.
            RestoreLoadedPeriod();
            return;
        }
        finally
        {
            // If a newer load has replaced the token source, its loading state is left alone.
            if (ReferenceEquals(_loadCancellation, cancellation))
            {
                _loadCancellation = null;
                SetLoading(false);
            }
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// If no item's Tag matches, the selection stays as it is.
    /// </summary>
    private void RestoreLoadedPeriod()
    {
        foreach (ComboBoxItem item in PeriodBox.Items)
        {
            if (Equals(item.Tag, _loadedPeriodKey)) { PeriodBox.SelectedItem = item; return; }
        }
    }

    /// <summary>
    /// A blank key becomes null, meaning no category; the main metrics section is visible only in
    /// that case.
    /// </summary>
    public void SetCategory(string? categoryKey)
    {
        _currentCategoryKey = string.IsNullOrWhiteSpace(categoryKey) ? null : categoryKey;
        MetricsSection.Visibility = string.IsNullOrWhiteSpace(_currentCategoryKey) ? Visibility.Visible : Visibility.Collapsed;
        ShowDashboardActions(); UpdateCategoryPriorities();
    }

    private void ShowDashboardActions()
    {
        ActionsTitleText.Text = string.IsNullOrWhiteSpace(_currentCategoryKey)
            ? Text("Dashboard.Actions")
            : Text("Dashboard.CategoryActions");
        // Six candidate actions; Item returns null for each one the user may not use, and those
        // are dropped before the cast.
        _currentActions = new[] { Item("Menu.Sales", "sales", "sales.create", "+"), Item("Menu.PointOfSale", "pos", "pos.view", "P"), Item("Menu.Purchases", "purchases", "purchases.create", "+"), Item("Menu.Products", "products", "products.create", "+"), Item("Menu.Customers", "customers", "customers.create", "+"), Item("Menu.Reports", "reports", "reports.view", "%") }.Where(i => i is not null).Cast<NavItem>().ToArray();
        ActionsControl.ItemsSource = _currentActions;
        NoActionsText.Visibility = _currentActions.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ActionsPanel.Visibility = _currentActions.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private NavItem? Item(string titleKey, string key, string permission, string mark) => !Can(permission) ? null : new(Text(titleKey), key, permission, mark);

    /// <summary>
    /// All permission checks go through CashAccessPolicy with the session's role and permission
    /// set.
    /// </summary>
    private bool Can(string permission) => CashAccessPolicy.CanUse(_roleId, permission, _permissions);

    /// <summary>
    /// A metric is shown if its own permission passes or a mapped alternative does; for example a
    /// "customers.view" metric appears for a user with "payments.view". Unmapped permissions fall
    /// back to false.
    /// </summary>
    private bool CanMetric(string permission) => Can(permission) || permission switch
    {
        "sales.view" => Can("dashboard.sales.view"), "purchases.view" => Can("dashboard.purchases.view"), "expenses.view" => Can("dashboard.expenses.view"),
        "customers.view" => Can("payments.view") || Can("dashboard.receivables.view"), "suppliers.view" => Can("payments.view") || Can("dashboard.payables.view"),
        "inventory.view" => Can("products.view") || Can("dashboard.inventory.view"), "pos.view" => Can("dashboard.cash.view"),
        "transactions.view" => Can("documents.view") || Can("dashboard.documents.view"), "users.view" => Can("dashboard.users.view"), _ => false
    };

    private void UpdateCategoryPriorities()
    {
        _categoryPriorities.Clear();
        if (string.IsNullOrWhiteSpace(_currentCategoryKey)) { CategoryPrioritiesSection.Visibility = Visibility.Collapsed; return; }
        // Each category maps to an ordered list of metric source keys; an unknown category yields
        // none and hides the section.
        var keys = _currentCategoryKey switch
        {
            "operations" => new[] { "Dashboard.SalesToday", "Dashboard.CashBalance" },
            "management" => new[] { "Dashboard.LowStock", "Dashboard.CustomerDebt", "Dashboard.SupplierDebt" },
            "finance" => new[] { "Dashboard.CashBalance", "Dashboard.CustomerDebt", "Dashboard.SupplierDebt", "Dashboard.PurchasesPeriod" },
            "system" => new[] { "Dashboard.ActiveUsers" }, _ => Array.Empty<string>()
        };
        // Matching ignores case, keys whose metric was filtered out are skipped, and the added
        // cards are the same instances held in _metrics.
        foreach (var key in keys) { var card = _metrics.FirstOrDefault(x => x.SourceKey.Equals(key, StringComparison.OrdinalIgnoreCase)); if (card is not null) _categoryPriorities.Add(card); }
        CategoryPrioritiesSection.Visibility = _categoryPriorities.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ExecuteAction(object parameter)
    {
        // Parameters that are not NavItem are ignored.
        if (parameter is NavItem item) ActionRequested?.Invoke(this, item);
    }
    private void UpdateIndicatorGroups()
    {
        // Supporting metrics are the flattened details of every group, in group order.
        _indicatorGroups.Clear(); _supportingMetrics.Clear();
        foreach (var group in DashboardIndicatorGroup.Create(_metrics, Text))
        {
            _indicatorGroups.Add(group);
            foreach (var detail in group.Details) _supportingMetrics.Add(detail);
        }
    }

    /// <summary>
    /// Looks up a localized string in application resources and falls back to the key itself when
    /// none is found.
    /// </summary>
    private static string Text(string key) => Application.Current.TryFindResource(key) as string ?? key;

    private sealed class DashboardActionCommand : ICommand
    {
        private readonly Action<object> _execute;
        public DashboardActionCommand(Action<object> execute) => _execute = execute;
        /// <summary>
        /// No change notifications are needed because CanExecute depends only on the parameter's
        /// type.
        /// </summary>
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => parameter is NavItem;
        public void Execute(object? parameter) => _execute(parameter!);
    }
}
