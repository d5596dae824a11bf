/*
 * A WPF control that shows inventory data on seven tabs: stock, lots, serials, valuation,
 * movements, shortages and losses. Each tab loader first asks GridReadBinding to page rows from
 * the API into its grid. If that binding does not take over, the loader falls back to a single
 * search call and binds the resulting array to ItemsSource. Tabs load lazily and are recorded in a
 * shared set. A search change clears that set, while filter, refresh and loss actions force a
 * reload of the active tab. Grids are wrapped in Syncfusion grids where the factory allows, and
 * those wrappers are used for filtered counts and printing.
 */
using GarviLio.Pro.Core;
using GarviLio.Pro.Core.Auth;
using GarviLio.Pro.Core.Inventory;
using GarviLio.Pro.Core.Lists;
using GarviLio.Pro.Core.Shared;
using DorleRa.Shared.Grids;
using DorleRa.Shared.UserFeedback;
using Syncfusion.Data;
using Syncfusion.UI.Xaml.Grid;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace DorleRa.Inventory;

public partial class InventoryView : UserControl
{
    /// <summary>
    /// Created once in the constructor from the configured base URL and the session's access token,
    /// and shared by every loader and loss action.
    /// </summary>
    private readonly InventoryApiClient _api;
    /// <summary>
    /// Filled only when ReadOnlyGridFactory yields an SfDataGrid, so lookups can miss and callers
    /// then keep using the plain DataGrid.
    /// </summary>
    private readonly Dictionary<DataGrid, SfDataGrid> _syncfusionGrids = [];
    /// <summary>
    /// Holds the keys of tabs that are already loaded, compared case-insensitively; a tab switch
    /// skips any key found here.
    /// </summary>
    private readonly HashSet<string> _loadedTabs = new(StringComparer.OrdinalIgnoreCase);

    public InventoryView(AuthSession session)
    {
        InitializeComponent();
        _api = new InventoryApiClient(AppSettings.Load().Api.BaseUrl, session.AccessToken);
        // Runs after InitializeComponent because it reads the tab control and grid fields.
        InitializeOptionalGrid();
        // The forced load runs here because LoadActiveTabAsync returns early until IsLoaded is
        // true, so earlier events load nothing.
        Loaded += async (_, _) => await LoadActiveTabAsync(true);
    }

    private async Task LoadActiveTabAsync(bool force = false)
    {
        // Selection and text events raised while the XAML is still being built arrive before the
        // control is loaded; this guard keeps them from calling the API.
        if (!IsLoaded)
            return;

        var tabKey = ActiveTabKey();
        // For example, going stock → lots → stock finds "stock" already in the set, so the third
        // step makes no API call unless forced.
        if (!force && _loadedTabs.Contains(tabKey))
            return;

        try
        {
            // ActiveTabKey returns only these seven keys, so the default arm is a guard that
            // yields a count of 0.
            var count = tabKey switch
            {
                "stock" => await LoadStockAsync(),
                "lots" => await LoadLotsAsync(),
                "serials" => await LoadSerialsAsync(),
                "valuation" => await LoadValuationAsync(),
                "movements" => await LoadMovementsAsync(),
                "shortages" => await LoadShortagesAsync(),
                "losses" => await LoadLossesAsync(),
                _ => 0
            };

            // The tab is marked loaded even when the user switched tabs during the await; in that
            // case the status text belongs to the other tab and is left alone.
            _loadedTabs.Add(tabKey);
            if (tabKey != ActiveTabKey())
                return;
            // A status from GridReadBinding wins. Otherwise the localized format receives the row
            // count; for example, 42 rows fill the format's placeholder with 42.
            StatusText.Text = GridReadBinding.Status(ActiveGrid())
                ?? string.Format(System.Globalization.CultureInfo.CurrentCulture, Text("Inventory.ActiveCountFormat"), count);
            // This may overwrite the text just set with a filtered/loaded count when a Syncfusion
            // view exists for the active grid.
            UpdateOptionalGridCount();
            FeedbackHost.Clear(Feedback);
        }
        catch (OperationCanceledException)
        {
        }
        catch (InventoryApiException exception)
        {
            // The API error code is mapped to a message, with "Inventory.LoadFailed" as the
            // fallback key; the tab stays unmarked, so the next visit retries.
            FeedbackHost.Show(Feedback, AppMessageKind.Error, ApiErrorMapper.ToMessage(exception.Code, "Inventory.LoadFailed"));
        }
        catch
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, Text("Inventory.LoadFailed"));
        }
    }

    private async Task<int> LoadStockAsync()
    {
        // A non-null result means GridReadBinding now owns the grid's rows, and the value is the
        // grid's item count.
        var loaded = await ReadGridAsync<InventoryProductStockItem, InventoryProductStockRowView>(StockGrid, "stock", x => new(x), status: ComboValue(StockStatusFilter));
        if (loaded.HasValue)
            return loaded.Value;

        // The fallback sends the same search text, mode and status filter in a single request and
        // replaces the grid's rows wholesale.
        var rows = (await _api.SearchProductStockAsync(SearchBox.Text, SearchMode(), ComboValue(StockStatusFilter))).Select(x => new InventoryProductStockRowView(x)).ToArray();
        StockGrid.ItemsSource = rows;
        return rows.Length;
    }

    private async Task<int> LoadLotsAsync()
    {
        var loaded = await ReadGridAsync<InventoryLotListItem, InventoryLotRowView>(LotsGrid, "lots", x => new(x), status: ComboValue(LotStatusFilter));
        if (loaded.HasValue)
            return loaded.Value;

        var rows = (await _api.SearchLotsAsync(SearchBox.Text, SearchMode(), ComboValue(LotStatusFilter))).Select(x => new InventoryLotRowView(x)).ToArray();
        LotsGrid.ItemsSource = rows;
        return rows.Length;
    }

    private async Task<int> LoadSerialsAsync()
    {
        var loaded = await ReadGridAsync<SerialUnitListItem, SerialUnitRowView>(
            SerialsGrid,
            "serial-units",
            x => new(x),
            status: ComboValue(SerialStatusFilter));
        if (loaded.HasValue)
            return loaded.Value;

        var rows = (await _api.SearchSerialsAsync(SearchBox.Text, ComboValue(SerialStatusFilter), 200, SearchMode()))
            .Select(x => new SerialUnitRowView(x))
            .ToArray();
        SerialsGrid.ItemsSource = rows;
        return rows.Length;
    }

    private async Task<int> LoadValuationAsync()
    {
        // A null paged result switches to the summary path, which also fills the two total fields.
        return await ReadGridAsync<InventoryValuationListItem, InventoryValuationRowView>(
                   ValuationGrid,
                   "valuation",
                   x => new(x),
                   status: ComboValue(ValuationStatusFilter))
               ?? await LoadValuationSummaryAsync();
    }

    private async Task<int> LoadValuationSummaryAsync()
    {
        // The grid and both totals are cleared first, so values from an earlier search are not
        // left showing if a call below throws.
        ValuationGrid.ItemsSource = null;
        ValuationStockTotalText.Text = "";
        ValuationMarginTotalText.Text = "";
        var items = await _api.SearchValuationAsync(SearchBox.Text, SearchMode(), ComboValue(ValuationStatusFilter));
        var rows = items.Select(x => new InventoryValuationRowView(x)).ToArray();
        ValuationGrid.ItemsSource = rows;
        // A second request with Limit 1 is made only to get the server's totals for the same
        // filters; its rows are ignored.
        var totals = await _api.ReadGridAsync<InventoryValuationListItem>(
            "valuation",
            new GridReadQuery { Limit = 1 },
            SearchBox.Text,
            SearchMode(),
            ComboValue(ValuationStatusFilter));
        ValuationStockTotalText.Text = UiDisplayFormat.Amount(totals.Totals["StockValue"]);
        ValuationMarginTotalText.Text = UiDisplayFormat.Amount(totals.Totals["PotentialMargin"]);
        return rows.Length;
    }

    private async Task<int> LoadMovementsAsync()
    {
        // Movements filter by date range and movement type instead of a status.
        var loaded = await ReadGridAsync<InventoryMovementListItem, InventoryMovementRowView>(
            MovementsGrid,
            "movements",
            x => new(x),
            from: DateOnlyValue(MovementsFromDate),
            to: DateOnlyValue(MovementsToDate),
            movementType: ComboValue(MovementTypeFilter));
        if (loaded.HasValue)
            return loaded.Value;

        var rows = (await _api.SearchMovementsAsync(SearchBox.Text, 300, DateOnlyValue(MovementsFromDate), DateOnlyValue(MovementsToDate), ComboValue(MovementTypeFilter), SearchMode()))
            .Select(x => new InventoryMovementRowView(x))
            .ToArray();
        MovementsGrid.ItemsSource = rows;
        return rows.Length;
    }

    private async Task<int> LoadShortagesAsync()
    {
        // Shortages reuse the stock row type and take no status filter.
        var loaded = await ReadGridAsync<InventoryProductStockItem, InventoryProductStockRowView>(ShortagesGrid, "shortages", x => new(x));
        if (loaded.HasValue)
            return loaded.Value;

        var rows = (await _api.SearchShortagesAsync(SearchBox.Text, SearchMode())).Select(x => new InventoryProductStockRowView(x)).ToArray();
        ShortagesGrid.ItemsSource = rows;
        return rows.Length;
    }

    private async Task<int> LoadLossesAsync()
    {
        var loaded = await ReadGridAsync<InventoryLossListItem, InventoryLossRowView>(
            LossesGrid,
            "losses",
            x => new(x),
            status: ComboValue(LossStatusFilter),
            from: DateOnlyValue(LossesFromDate),
            to: DateOnlyValue(LossesToDate));
        if (loaded.HasValue)
            return loaded.Value;

        var rows = (await _api.SearchLossesAsync(SearchBox.Text, ComboValue(LossStatusFilter), DateOnlyValue(LossesFromDate), DateOnlyValue(LossesToDate), 300, SearchMode()))
            .Select(x => new InventoryLossRowView(x))
            .ToArray();
        LossesGrid.ItemsSource = rows;
        return rows.Length;
    }

    /// <summary>
    /// Returns the grid's item count when GridReadBinding handled the load, or null when the caller
    /// must load rows itself.
    /// </summary>
    private async Task<int?> ReadGridAsync<T, TRow>(
        DataGrid grid,
        string resource,
        Func<T, TRow> project,
        string? status = null,
        DateOnly? from = null,
        DateOnly? to = null,
        string? movementType = null)
    {
        // Search text and mode are copied to locals before the await, so the page callback uses
        // the values from the start of this load and not the box's later contents.
        var search = SearchBox.Text;
        var mode = SearchMode();
        var loaded = await GridReadBinding.LoadAsync(
            grid,
            async (query, token) =>
                (await _api.ReadGridAsync<T>(resource, query, search, mode, status, from, to, movementType, token)).Select(project),
            (count, more) =>
            {
                // Counts from later page reads only reach the status bar while this grid is still
                // the active one, so a background tab never overwrites the visible tab's count.
                if (ReferenceEquals(grid, ActiveGrid()))
                    StatusText.Text = GridReadBinding.CountText(count, more);
            },
            error => FeedbackHost.Show(Feedback, AppMessageKind.Error, ApiErrorMapper.FromException(error, "Grid.LoadFailed")),
            totals =>
            {
                // Only the valuation grid has total fields, so totals reported for other grids are
                // dropped.
                if (ReferenceEquals(grid, ValuationGrid))
                {
                    ValuationStockTotalText.Text = UiDisplayFormat.Amount(totals["StockValue"]);
                    ValuationMarginTotalText.Text = UiDisplayFormat.Amount(totals["PotentialMargin"]);
                }
            });
        return loaded ? grid.Items.Count : null;
    }

    private async void InventoryTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged is a routed event that also bubbles up from combo boxes and grids
        // inside the tabs; the Source check reacts only to the tab control itself.
        if (ReferenceEquals(e.Source, InventoryTabs))
        {
            // The newly active grid is wrapped before loading, so the count update after the load
            // can find its Syncfusion view.
            InitializeOptionalGrid();
            await LoadActiveTabAsync();
        }
    }

    private async void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!IsLoaded)
            return;

        // The search box applies to every tab, so all tabs are invalidated. The active tab reloads
        // now and the others reload on their next visit.
        _loadedTabs.Clear();
        await LoadActiveTabAsync(true);
    }

    private async void Filter_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Filters belong to the active tab, so only that tab is reloaded and the set is not
        // cleared.
        if (IsLoaded)
            await LoadActiveTabAsync(true);
    }

    private async void FilterDate_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (IsLoaded)
            await LoadActiveTabAsync(true);
    }

    private async void Refresh_Click(object sender, System.Windows.RoutedEventArgs e) =>
        await LoadActiveTabAsync(true);

    /// <summary>
    /// Prints the Syncfusion wrapper when one exists, otherwise the DataGrid, in landscape, using
    /// the tab header as the job description.
    /// </summary>
    private void Print_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        System.Windows.Media.Visual visual = ActiveGrid();
        ResolveOptionalPrintVisual(ref visual);
        var dialog = new System.Windows.Controls.PrintDialog();
        if (dialog.ShowDialog() != true)
            return;

        dialog.PrintTicket.PageOrientation = System.Printing.PageOrientation.Landscape;
        dialog.PrintVisual(visual, ActiveTabHeader());
    }

    private async void AddLoss_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // A seed is null when the active tab has no suitable selected row, for example on the
        // movements, valuation, shortages or losses tabs.
        var seed = BuildLossSeed();
        if (seed is null)
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Warning, Text("Inventory.SelectLossSource"));
            return;
        }

        var window = new InventoryLossWindow(seed) { Owner = System.Windows.Window.GetWindow(this) };
        if (window.ShowDialog() != true || window.Request is null)
            return;

        try
        {
            await _api.RegisterLossAsync(window.Request);
            // All tabs are invalidated after the change so each one reloads on its next visit, and
            // the active tab reloads immediately.
            _loadedTabs.Clear();
            await LoadActiveTabAsync(true);
            FeedbackHost.Show(Feedback, AppMessageKind.Success, Text("Inventory.LossRegistered"));
        }
        catch (InventoryApiException exception)
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, ApiErrorMapper.ToMessage(exception.Code, "Inventory.LossFailed"));
        }
        catch
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, Text("Inventory.LossFailed"));
        }
    }

    private async void CancelLoss_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (LossesGrid.SelectedItem is not InventoryLossRowView row)
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Warning, Text("Inventory.SelectLoss"));
            return;
        }

        // Only a row whose status is "posted", compared ignoring case, may be cancelled; any other
        // status stops here with a warning.
        if (!string.Equals(row.Status, "posted", StringComparison.OrdinalIgnoreCase))
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Warning, Text("Inventory.OnlyPostedLossCanCancel"));
            return;
        }

        if (!AppDialog.ConfirmWarning(
                System.Windows.Window.GetWindow(this),
                Text("Inventory.CancelLossConfirm"),
                Text("Inventory.CancelLoss")))
        {
            return;
        }

        try
        {
            await _api.CancelLossAsync(row.AdjustmentId, new CancelInventoryLossRequest(null));
            _loadedTabs.Clear();
            await LoadActiveTabAsync(true);
            FeedbackHost.Show(Feedback, AppMessageKind.Success, Text("Inventory.LossCancelled"));
        }
        catch (InventoryApiException exception)
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, ApiErrorMapper.ToMessage(exception.Code, "Inventory.CancelLossFailed"));
        }
        catch
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, Text("Inventory.CancelLossFailed"));
        }
    }

    private async void ShowHistory_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var sku = SelectedProductSku();
        if (string.IsNullOrWhiteSpace(sku))
            return;

        // Changing the tab raises SelectionChanged, and changing the text raises TextChanged,
        // which clears the set and forces a load. TextChanged does not fire when the text already
        // equals the SKU, so the explicit load below still guarantees a reload.
        InventoryTabs.SelectedItem = MovementsTab;
        SearchModeBox.SelectedIndex = 0;
        SearchBox.Text = sku;
        await LoadActiveTabAsync(true);
    }

    /// <summary>
    /// Negative available quantities are clamped to zero; for example, -3 becomes 0. A serial is
    /// offered only while its status is "available" or "returned", with quantity 1. Lot rows pass
    /// an empty unit code.
    /// </summary>
    private InventoryLossSeed? BuildLossSeed()
    {
        return ActiveTabKey() switch
        {
            "stock" when StockGrid.SelectedItem is InventoryProductStockRowView row =>
                new InventoryLossSeed(row.ProductId, row.ProductSku, row.ProductName, row.UnitCode, null, null, null, null, Math.Max(row.QuantityAvailable, 0)),
            "lots" when LotsGrid.SelectedItem is InventoryLotRowView row =>
                new InventoryLossSeed(row.ProductId, row.ProductSku, row.ProductName, "", row.LotId, row.LotCode, null, null, Math.Max(row.QuantityAvailable, 0)),
            "serials" when SerialsGrid.SelectedItem is SerialUnitRowView row &&
                row.Status is "available" or "returned" =>
                new InventoryLossSeed(row.ProductId, row.ProductSku, row.ProductName, "", row.LotId, row.LotCode, row.Id, row.Imei, 1),
            _ => null
        };
    }

    /// <summary>
    /// The movements and losses tabs yield null, so the history action does nothing there.
    /// </summary>
    private string? SelectedProductSku() =>
        ActiveTabKey() switch
        {
            "stock" when StockGrid.SelectedItem is InventoryProductStockRowView row => row.ProductSku,
            "lots" when LotsGrid.SelectedItem is InventoryLotRowView row => row.ProductSku,
            "serials" when SerialsGrid.SelectedItem is SerialUnitRowView row => row.ProductSku,
            "valuation" when ValuationGrid.SelectedItem is InventoryValuationRowView row => row.ProductSku,
            "shortages" when ShortagesGrid.SelectedItem is InventoryProductStockRowView row => row.ProductSku,
            _ => null
        };

    private DataGrid ActiveGrid() =>
        ActiveTabKey() switch
        {
            "lots" => LotsGrid,
            "serials" => SerialsGrid,
            "valuation" => ValuationGrid,
            "movements" => MovementsGrid,
            "shortages" => ShortagesGrid,
            "losses" => LossesGrid,
            _ => StockGrid
        };

    private string ActiveTabKey()
    {
        // No selected TabItem, or a tab not matched below, falls back to "stock"; ActiveGrid's
        // default arm matches this.
        if (InventoryTabs.SelectedItem is not TabItem selected) return "stock";
        if (ReferenceEquals(selected, LotsTab)) return "lots";
        if (ReferenceEquals(selected, SerialsTab)) return "serials";
        if (ReferenceEquals(selected, ValuationTab)) return "valuation";
        if (ReferenceEquals(selected, MovementsTab)) return "movements";
        if (ReferenceEquals(selected, ShortagesTab)) return "shortages";
        return ReferenceEquals(selected, LossesTab) ? "losses" : "stock";
    }

    /// <summary>
    /// Uses the header only when it is a plain string; otherwise it uses the localized "Menu.Stock"
    /// text.
    /// </summary>
    private string ActiveTabHeader() =>
        (InventoryTabs.SelectedItem as TabItem)?.Header as string ?? Text("Menu.Stock");

    /// <summary>
    /// The mode is the Tag of the selected item, or "sku" when nothing usable is selected.
    /// </summary>
    private string SearchMode() => ComboValue(SearchModeBox) ?? "sku";

    private static string? ComboValue(System.Windows.Controls.Primitives.Selector comboBox) =>
        comboBox.SelectedItem is ComboBoxItem { Tag: { } tag } ? tag.ToString() : null;

    private static DateOnly? DateOnlyValue(DorleRa.Shared.Forms.FormDatePicker picker)
    {
        // Drops the time part of the picker's value and keeps only the date.
        return picker.SelectedDate.HasValue ? DateOnly.FromDateTime(picker.SelectedDate.Value) : null;
    }

    /// <summary>
    /// Returns the key itself when no string resource is found, so a missing translation shows the
    /// key instead of failing.
    /// </summary>
    private static string Text(string key) =>
        System.Windows.Application.Current.TryFindResource(key) as string ?? key;

    private void InitializeOptionalGrid()
    {
        // Returns early while the XAML is still being built, so the constructor call and early tab
        // events do nothing before the grids exist.
        if (!IsInitialized)
            return;

        var grid = ActiveGrid();
        // Each grid is wrapped at most once. When the factory does not yield an SfDataGrid,
        // nothing is recorded, so the attempt repeats on each tab change.
        if (_syncfusionGrids.ContainsKey(grid))
            return;

        // Stock and shortages share a row type. Any grid not matched here, which is only
        // MovementsGrid, gets the movement row type.
        var rowType = ReferenceEquals(grid, StockGrid) || ReferenceEquals(grid, ShortagesGrid)
            ? typeof(InventoryProductStockRowView)
            : ReferenceEquals(grid, LotsGrid)
                ? typeof(InventoryLotRowView)
                : ReferenceEquals(grid, SerialsGrid)
                    ? typeof(SerialUnitRowView)
                    : ReferenceEquals(grid, ValuationGrid)
                        ? typeof(InventoryValuationRowView)
                        : ReferenceEquals(grid, LossesGrid)
                            ? typeof(InventoryLossRowView)
                            : typeof(InventoryMovementRowView);
        var conversion = ReadOnlyGridFactory.Create(grid, rowType);
        if (conversion.Element is not SfDataGrid syncfusion)
            return;

        _syncfusionGrids.Add(grid, syncfusion);
        // Count text is refreshed whenever the user filters inside the Syncfusion grid and when it
        // first appears.
        syncfusion.FilterChanged += (_, _) => UpdateOptionalGridCount();
        syncfusion.Loaded += (_, _) => UpdateOptionalGridCount();
    }

    private void UpdateOptionalGridCount()
    {
        var grid = ActiveGrid();
        // A remote paging status takes precedence over the local filtered count.
        if (GridReadBinding.Status(grid) is { } remoteStatus)
        {
            StatusText.Text = remoteStatus;
            return;
        }

        if (_syncfusionGrids.TryGetValue(grid, out var syncfusion) && syncfusion.View is not null)
        {
            // For example, 120 loaded rows with 15 passing the Syncfusion filter fill the format
            // with 15 and 120.
            var loaded = ((System.Collections.ICollection)grid.Items).Count;
            var filtered = syncfusion.View.Records.Count;
            StatusText.Text = string.Format(
                UiDisplayFormat.Culture,
                Text("Inventory.FilteredLoadedCount"),
                filtered,
                loaded);
        }
    }

    private void ResolveOptionalPrintVisual(ref System.Windows.Media.Visual visual)
    {
        // Only a DataGrid that has a recorded Syncfusion wrapper is swapped; any other visual is
        // printed as passed.
        if (visual is DataGrid grid && _syncfusionGrids.TryGetValue(grid, out var syncfusion))
            visual = syncfusion;
    }
}
