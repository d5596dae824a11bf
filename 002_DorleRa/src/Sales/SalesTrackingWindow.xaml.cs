/*
 * Lets the user pick a stock lot and/or the serial units for one sales line, then hands the choice
 * back to the caller through LotId, LotCode and SerialUnits once DialogResult is true. On load it
 * fills the lot grid, then the serial grid. Each tries a paged grid binding first and falls back
 * to a one-shot search guarded by a version counter. Across reloads, serial rows the user has
 * ticked or repriced are kept in _serials, and _loadedSerialPrices holds the price each row was
 * loaded with. A JSON signature of lot, selected serials and edited prices, taken after the first
 * load, is what unsaved-change detection compares against.
 */
using GarviLio.Pro.Core.Inventory;
using GarviLio.Pro.Core.Sales;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json;
using DorleRa.Shared.UnsavedChanges;
using System.Windows;
using System.Windows.Controls;
using Grids = DorleRa.Shared.Grids;
using UserFeedback = DorleRa.Shared.UserFeedback;
using Windowing = DorleRa.Shared.Windowing;
using Lists = GarviLio.Pro.Core.Lists;

namespace DorleRa.Sales;

public partial class SalesTrackingWindow : Window, IHasUnsavedChanges
{
    /// <summary>
    /// The search versions let an older search drop its result once a newer one has started;
    /// _replacingLots mutes the lot SelectionChanged handler while code sets the selection; the two
    /// Restored flags make the line's saved lot and serials be seeded only once.
    /// </summary>
    private int _lotSearchVersion, _serialSearchVersion; private bool _replacingLots, _lotSelectionRestored, _serialSelectionRestored; private bool _accepted, _isInitializing,
        _initialLoadCompleted;
    /// <summary>
    /// Baseline for HasUnsavedChanges, set in the constructor and set again once the initial load
    /// ends.
    /// </summary>
    private string _cleanSignature = "";
    private readonly InventoryApiClient _inventoryApi; private readonly SalesEditorLine _line;
    /// <summary>
    /// Serial ids left out of both search paths and out of the line's restored serials.
    /// </summary>
    private readonly IReadOnlySet<long> _reservedSerialUnitIds;
    /// <summary>
    /// Price each serial row had when loaded, keyed by id; a row whose ActualSalePrice differs from
    /// it counts as edited and is kept across reloads.
    /// </summary>
    private readonly Dictionary<long, decimal> _loadedSerialPrices = [];
    private readonly ObservableCollection<InventoryLotListItem> _lots = []; private readonly ObservableCollection<SelectableSerialUnit> _serials = []; private InventoryLotListItem? _selectedLot;
    /// <summary>
    /// Empty until a save passes validation on a serial-tracked line.
    /// </summary>
    public IReadOnlyCollection<SalesEditorSerialUnit> SerialUnits { get; private set; } = Array.Empty<SalesEditorSerialUnit>();
    public SalesTrackingWindow(InventoryApiClient inventoryApi, SalesEditorLine line, IReadOnlySet<long>? reservedSerialUnitIds = null)
    {
        InitializeComponent();
        Windowing.WindowPlacementStore.Track(this, "SalesTrackingWindow");
        // A null reserved set becomes empty, so the Contains checks below need no null test.
        _inventoryApi = inventoryApi; _line = line; _reservedSerialUnitIds = reservedSerialUnitIds ?? new HashSet<long>();
        Title = Text("Login.Brand") + " - " + Text("Sales.TrackingTitle");
        LotsGrid.ItemsSource = _lots; SerialGrid.ItemsSource = _serials;
        TitleText.Text = Text("Sales.TrackingTitle");
        SubtitleText.Text = string.Format(Text("Sales.TrackingSubtitle"), line.ProductName, line.Quantity);
        LotPanel.Visibility = line.TrackByLot ? Visibility.Visible : Visibility.Collapsed;
        // The lot column is hidden without lot tracking, has the fixed design width when it sits
        // beside the serial column, and fills the window when it is the only panel.
        LotColumn.Width = !line.TrackByLot ? new GridLength(0) : line.IsSerialTracked
            ? (GridLength)FindResource("Design.ColumnWidth.TrackingLot")
            : new GridLength(1, GridUnitType.Star);
        if (!line.TrackByLot || !line.IsSerialTracked) TrackingGapColumn.Width = new GridLength(0);
        SerialColumn.Width = line.IsSerialTracked ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        SerialPanel.Visibility = line.IsSerialTracked ? Visibility.Visible : Visibility.Collapsed; _cleanSignature = CurrentSignature(); Loaded += SalesTrackingWindow_Loaded;
    }
    /// <summary>
    /// Rows come from the grid's current ItemsSource, which the paged binding may have replaced,
    /// plus the rows kept in _serials; if an id is in both, the grid's row wins.
    /// </summary>
    private IEnumerable<SelectableSerialUnit> SerialRows()
        => (SerialGrid.ItemsSource as IEnumerable<SelectableSerialUnit> ?? Array.Empty<SelectableSerialUnit>()).Concat(_serials)
            .DistinctBy(x => x.Id);
    /// <summary>
    /// Falls back to the row's own OriginalSalePrice when no loaded price is recorded for its id.
    /// </summary>
    private decimal OriginalPrice(SelectableSerialUnit row) => _loadedSerialPrices.TryGetValue(row.Id, out var value) ? value : row.OriginalSalePrice;
    /// <summary>
    /// Trims _serials to rows the user selected or repriced and adds the line's saved serials on
    /// the first call; returns false when the pending row edit cannot be committed.
    /// </summary>
    private bool RetainSerialIntent()
    {
        if (!Grids.GridEditing.Commit(SerialGrid, DataGridEditingUnit.Row, true)) return false;
        var intent = SerialRows().Where(x => x.IsSelected || x.ActualSalePrice != OriginalPrice(x)).ToArray();
        // Handlers come off every known row before the rebuild, so a row never ends up with two
        // subscriptions.
        foreach (var row in SerialRows()) row.PropertyChanged -= SerialIntentChanged;
        _serials.Clear(); foreach (var row in intent) { row.PropertyChanged += SerialIntentChanged; _serials.Add(row); }
        if (!_serialSelectionRestored)
        {
            // The line's saved serial units go in as selected on the first pass, except reserved
            // ones and ids already kept from the grid.
            foreach (var source in _line.SerialUnits.Where(x => !_reservedSerialUnitIds.Contains(x.SerialUnitId)).
                Where(source => !_serials.Any(x => x.Id == source.SerialUnitId)))
            {
                var row = new SelectableSerialUnit
                {
                    Id = source.SerialUnitId,
                    Imei = source.Imei,
                    SerialNumber = source.SerialNumber,
                    ConditionCode = source.ConditionCode,
                    LotId = source.LotId,
                    LotCode = _line.LotCode ?? "",
                    PlannedSalePrice = source.PlannedSalePrice,
                    ActualSalePrice = source.ActualSalePrice,
                    OriginalSalePrice = source.ActualSalePrice,
                    IsSelected = true
                };
                row.PropertyChanged += SerialIntentChanged; _serials.Add(row);
            }
            _serialSelectionRestored = true;
        }
        // Drops loaded prices for ids no longer kept, so the map only covers rows in _serials.
        foreach (var id in _loadedSerialPrices.Keys
            .Where(id => !_serials.Any(x => x.Id == id)).
            ToArray())
            _loadedSerialPrices.Remove(id);
        return true;
    }
    private async Task<bool> BindSerialReadsAsync()
    {
        // If the edit cannot be committed this returns true, so LoadSerialsAsync neither reloads
        // nor runs its fallback search.
        if (!RetainSerialIntent()) return true; var search = SerialSearchBox.Text; var excluded = _reservedSerialUnitIds.
            Order().ToArray();
        return await Grids.GridReadBinding.LoadAsync(SerialGrid, async (query, ct) => (await _inventoryApi.SearchAvailableSerialsPageAsync(
            _line.ProductId, search, query, ct, excluded)).Select(source =>
            {
                // A server row whose id is already in _serials is replaced by the kept instance,
                // so its tick and edited price show on the new page.
                var existing = _serials.FirstOrDefault(x => x.Id == source.Id);
                if (existing is not null) return existing;
                var row = new SelectableSerialUnit
                {
                    Id = source.Id,
                    Imei = source.Imei,
                    SerialNumber = source.SerialNumber,
                    ConditionCode = source.ConditionCode,
                    LotId = source.LotId,
                    LotCode = source.LotCode ?? "",
                    PlannedSalePrice = source.PlannedSalePrice,
                    ActualSalePrice = source.ActualSalePrice ?? source.PlannedSalePrice,
                    OriginalSalePrice = source.ActualSalePrice ?? source.PlannedSalePrice
                };
                // RetainSerialIntent is passed to the binding as a callback alongside the row
                // mapper and the failure handler.
                row.PropertyChanged += SerialIntentChanged; return row;
            }), (page, _) => RefreshStatus(), ShowTrackingReadFailure, null, RetainSerialIntent);
    }
    /// <summary>
    /// Returns the binding's result; false makes LoadLotsAsync use its search fallback instead.
    /// </summary>
    private async Task<bool> BindLotReadsAsync()
    {
        var search = LotSearchBox.Text; _replacingLots = true;
        try
        {
            var native = await Grids.GridReadBinding.LoadAsync(LotsGrid,
                (query, ct) => _inventoryApi.ReadGridAsync<InventoryLotListItem>(
                    "lots", query, search, productId: _line.ProductId, cancellationToken: ct), (page, _) =>
                {
                    // After each page, the lot chosen in the window, or else the line's saved lot,
                    // is reselected if it is on that page.
                    var chosenId = _selectedLot?.LotId ?? _line.LotId; var chosen = LotsGrid.Items.OfType<InventoryLotListItem>()
                        .FirstOrDefault(x => x.LotId == chosenId);
                    if (chosen is not null) { _selectedLot = chosen; LotsGrid.SelectedItem = chosen; }
                    RefreshStatus();
                }, ShowTrackingReadFailure, null, null);
            // On the first good load with nothing chosen yet, the line's lot is fetched on its own
            // by an equals filter with Limit 1, so it stays chosen even when it is not on the page
            // shown.
            if (native && !_lotSelectionRestored && _selectedLot is null && _line.LotId is { } id)
            {
                var selected = (await _inventoryApi.ReadGridAsync<InventoryLotListItem>("lots",
                    new Lists.GridReadQuery { Limit = 1,
                    Filters = [new Lists.GridFilter("LotId", "equals", id.ToString(System.Globalization.CultureInfo.
                    InvariantCulture))] }, search, productId: _line.ProductId, cancellationToken: Grids.GridLifetime.ReadToken(this)))
                    .Items.FirstOrDefault();
                _selectedLot = selected;
            }
            if (native) _lotSelectionRestored = true;
            return native;
        }
        finally { _replacingLots = false; }
    }
    private void ShowTrackingReadFailure(Exception ex)
        => UserFeedback.FeedbackHost.Show(Feedback, UserFeedback.AppMessageKind.Error,
            UserFeedback.ApiErrorMapper.FromException(ex, "Inventory.LoadFailed"));
    public long? LotId { get; private set; }
    public string? LotCode { get; private set; }
    /// <summary>
    /// False while loading and after a save; otherwise true when the current signature differs from
    /// the baseline.
    /// </summary>
    public bool HasUnsavedChanges => !_accepted && !_isInitializing && CurrentSignature() != _cleanSignature;
    /// <summary>
    /// Selected serials and edited prices are sorted by id, so the same choice gives the same
    /// string whatever order the rows are in.
    /// </summary>
    private string CurrentSignature() => JsonSerializer.Serialize(new
    {
        LotId = _selectedLot?.LotId,
        Serials = SerialRows().Where(x => x.IsSelected).OrderBy(x => x.Id).
            Select(x => new { x.Id, x.LotId, x.ActualSalePrice }),
        Prices = SerialRows().Where(x => x.ActualSalePrice != OriginalPrice(x)).OrderBy(x => x.Id).
            Select(x => new { x.Id, x.ActualSalePrice })
    });
    protected override void OnClosing(CancelEventArgs e)
    {
        var hasChanges = HasUnsavedChanges;
        // A cell or row edit that cannot be committed counts as an unsaved change, so the close
        // guard still asks.
        if (!_accepted && !_isInitializing)
        {
            var cellCommitted = Grids.GridEditing.Commit(SerialGrid, DataGridEditingUnit.Cell, true);
            var rowCommitted = Grids.GridEditing.Commit(SerialGrid, DataGridEditingUnit.Row, true);
            hasChanges = !cellCommitted || !rowCommitted || HasUnsavedChanges;
        }
        UnsavedChangesGuard.ConfirmWindowClose(this, e, hasChanges);
        base.OnClosing(e);
    }
    private async void SalesTrackingWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Panels and Save stay disabled while loading so no selection or save runs against
        // half-loaded grids.
        if (_initialLoadCompleted || _isInitializing) return; _isInitializing = true; LotPanel.IsEnabled = SerialPanel.IsEnabled = SaveButton.IsEnabled = false;
        // Lots load before serials, so the serial fallback can take lot codes from _lots.
        try { if (_line.TrackByLot) await LoadLotsAsync(); if (_line.IsSerialTracked) await LoadSerialsAsync(); RefreshStatus(); }
        catch (OperationCanceledException) { }
        catch (InventoryApiException ex)
        {
            UserFeedback.FeedbackHost.Show(Feedback, UserFeedback.AppMessageKind.Error, UserFeedback.ApiErrorMapper.ToMessage(ex.Code, "Inventory.LoadFailed"));
        }
        catch { UserFeedback.FeedbackHost.Show(Feedback, UserFeedback.AppMessageKind.Error, Text("Inventory.LoadFailed")); }
        finally
        {
            // Runs even after an error, so whatever did load becomes the clean baseline and the
            // panels are enabled again.
            _cleanSignature = CurrentSignature(); _initialLoadCompleted = true; _isInitializing = false;
            LotPanel.IsEnabled = SerialPanel.IsEnabled = SaveButton.IsEnabled = true;
        }
    }
    private async Task LoadLotsAsync()
    {
        if (await BindLotReadsAsync()) return;
        // Example: the user types twice and the version goes 1 then 2; when call 1 returns, 1 no
        // longer equals 2, so its result or error is dropped.
        var version = ++_lotSearchVersion; IReadOnlyCollection<InventoryLotListItem> page;
        try { page = await _inventoryApi.SearchLotsAsync(LotSearchBox.Text); } catch when (version != _lotSearchVersion) { return; }
        if (version != _lotSearchVersion) return;
        // The fallback shows only this product's lots that have stock; the chosen lot is added
        // back below if the filter removed it.
        var chosen = _selectedLot; var filtered = page.Where(x => x.ProductId == _line.ProductId && x.QuantityAvailable > 0).ToArray();
        // The line's saved lot is only looked for on the first restore, and only when the user has
        // not picked one.
        if (!_lotSelectionRestored && chosen is null) chosen = filtered.FirstOrDefault(x => x.LotId == _line.LotId); _lotSelectionRestored = true;
        _replacingLots = true;
        try
        {
            _lots.Clear(); foreach (var item in filtered) _lots.Add(item);
            if (chosen is not null && _lots.All(x => x.LotId != chosen.LotId)) _lots.Add(chosen);
            // Selection points at the instance now in _lots, so _selectedLot matches an item the
            // grid holds.
            LotsGrid.SelectedItem = chosen is null ? null : _lots.First(x => x.LotId == chosen.LotId); _selectedLot = LotsGrid.SelectedItem as InventoryLotListItem;
        }
        finally { _replacingLots = false; }
        RefreshStatus();
    }
    private async Task LoadSerialsAsync()
    {
        if (await BindSerialReadsAsync()) return;
        var version = ++_serialSearchVersion;
        // Edits are committed before and after the await, because the user can edit a cell while
        // the search runs.
        if (!Grids.GridEditing.Commit(SerialGrid, DataGridEditingUnit.Cell, true) ||
            !Grids.GridEditing.Commit(SerialGrid, DataGridEditingUnit.Row, true))
        { UserFeedback.FeedbackHost.Show(Feedback, UserFeedback.AppMessageKind.Error, Text("Sales.InvalidLine")); return; }
        var request = _inventoryApi.SearchAvailableSerialsAsync(_line.ProductId, SerialSearchBox.Text, 200);
        IReadOnlyCollection<SerialUnitListItem> page;
        try { page = await request; } catch when (version != _serialSearchVersion) { return; }
        if (version != _serialSearchVersion) return;
        if (!Grids.GridEditing.Commit(SerialGrid, DataGridEditingUnit.Cell, true) ||
            !Grids.GridEditing.Commit(SerialGrid, DataGridEditingUnit.Row, true))
        { UserFeedback.FeedbackHost.Show(Feedback, UserFeedback.AppMessageKind.Error, Text("Sales.InvalidLine")); return; }
        // A row with no loaded price compares against itself, so it is kept only when selected.
        var retained = _serials.Where(x => x.IsSelected || x.ActualSalePrice !=
            (_loadedSerialPrices.TryGetValue(x.Id, out var original) ? original : x.ActualSalePrice))
            .ToDictionary(x => x.Id);
        if (!_serialSelectionRestored)
        {
            foreach (var source in _line.SerialUnits.Where(x => !_reservedSerialUnitIds.Contains(x.SerialUnitId)))
            {
                // TryAdd leaves a row the user already kept in place of the line's saved copy.
                retained.TryAdd(source.SerialUnitId, new SelectableSerialUnit
                {
                    Id = source.SerialUnitId,
                    Imei = source.Imei,
                    SerialNumber = source.SerialNumber,
                    ConditionCode = source.ConditionCode,
                    LotId = source.LotId,
                    LotCode = _line.LotCode ?? "",
                    PlannedSalePrice = source.PlannedSalePrice,
                    ActualSalePrice = source.ActualSalePrice,
                    IsSelected = true
                });
                _loadedSerialPrices.TryAdd(source.SerialUnitId, source.ActualSalePrice);
            }
            _serialSelectionRestored = true;
        }
        var rows = new List<SelectableSerialUnit>();
        var seen = new HashSet<long>();
        // Page rows keep server order with duplicates skipped; kept rows reuse their instance.
        // Example: page ids 5, 7, 5 and kept ids 7, 9 give rows 5, 7, 9, with 9 appended after the
        // page.
        foreach (var serial in page.Where(x => x.ProductId == _line.ProductId && !_reservedSerialUnitIds.Contains(x.Id)))
        {
            if (!seen.Add(serial.Id)) continue;
            if (retained.Remove(serial.Id, out var existing)) rows.Add(existing);
            else
            {
                // New rows record the price they loaded with as their baseline for edit detection.
                _loadedSerialPrices[serial.Id] = serial.ActualSalePrice ?? serial.PlannedSalePrice;
                rows.Add(new SelectableSerialUnit
                {
                    Id = serial.Id,
                    Imei = serial.Imei,
                    SerialNumber = serial.SerialNumber,
                    ConditionCode = serial.ConditionCode,
                    LotId = serial.LotId,
                    LotCode = _lots.FirstOrDefault(x => x.LotId == serial.LotId)?.LotCode ?? "",
                    PlannedSalePrice = serial.PlannedSalePrice,
                    ActualSalePrice = serial.ActualSalePrice ?? serial.PlannedSalePrice
                });
            }
        }
        rows.AddRange(retained.Values);
        foreach (var row in _serials) row.PropertyChanged -= SerialIntentChanged;
        _serials.Clear(); var visibleIds = rows.Select(x => x.Id).ToHashSet();
        // Prices for ids not in the new list are dropped before the rows are added.
        foreach (var id in _loadedSerialPrices.Keys
            .Where(id => !visibleIds.Contains(id)).
            ToArray()) _loadedSerialPrices.Remove(id);
        foreach (var row in rows) { row.PropertyChanged += SerialIntentChanged; _serials.Add(row); }
        RefreshStatus();
    }
    private void SerialIntentChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only ticking or unticking changes the count in the status text; price edits do not.
        if (e.PropertyName == nameof(SelectableSerialUnit.IsSelected)) RefreshStatus();
    }
    private async void LotSearchBox_TextChanged(object sender, TextChangedEventArgs e) { if (!_isInitializing) await RunTrackingSearchAsync(LoadLotsAsync); }
    private async void SerialSearchBox_TextChanged(object sender, TextChangedEventArgs e) { if (!_isInitializing) await RunTrackingSearchAsync(LoadSerialsAsync); }
    /// <summary>
    /// Clears old feedback, then shows an API or general load error; a cancelled search shows
    /// nothing.
    /// </summary>
    private async Task RunTrackingSearchAsync(Func<Task> search)
    {
        UserFeedback.FeedbackHost.Clear(Feedback);
        try { await search(); }
        catch (OperationCanceledException) { }
        catch (InventoryApiException ex)
        {
            UserFeedback.FeedbackHost.Show(Feedback, UserFeedback.AppMessageKind.Error, UserFeedback.ApiErrorMapper.ToMessage(ex.Code, "Inventory.LoadFailed"));
        }
        catch { UserFeedback.FeedbackHost.Show(Feedback, UserFeedback.AppMessageKind.Error, Text("Inventory.LoadFailed")); }
    }
    private async void LotsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A null selection leaves the previous _selectedLot in place; selections set by loading
        // code are ignored here.
        if (_replacingLots) return; if (LotsGrid.SelectedItem is InventoryLotListItem lot) _selectedLot = lot;
        // Choosing a lot reloads the serial list when the line is serial tracked.
        if (_selectedLot is not null && _line.IsSerialTracked && !_isInitializing) await RunTrackingSearchAsync(LoadSerialsAsync);
        RefreshStatus();
    }
    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isInitializing) return; UserFeedback.FeedbackHost.Clear(Feedback);
        if (!Grids.GridEditing.Commit(SerialGrid, DataGridEditingUnit.Cell, true) ||
            !Grids.GridEditing.Commit(SerialGrid, DataGridEditingUnit.Row, true))
        { UserFeedback.FeedbackHost.Show(Feedback, UserFeedback.AppMessageKind.Error, Text("Sales.InvalidLine")); return; }
        if (_line.TrackByLot)
        {
            // Takes the grid's selection if the field was never set.
            _selectedLot ??= LotsGrid.SelectedItem as InventoryLotListItem;
            if (_selectedLot is null)
            {
                UserFeedback.FeedbackHost.Show(Feedback, UserFeedback.AppMessageKind.Error, Text("Sales.LotRequired"));
                LotSearchBox.Focus(); return;
            }
            LotId = _selectedLot.LotId; LotCode = _selectedLot.LotCode;
        }
        if (_line.IsSerialTracked)
        {
            // Serial lines need a positive whole quantity: 3 passes, while 0 and 2.5 are rejected.
            if (_line.Quantity <= 0 || _line.Quantity != decimal.Truncate(_line.Quantity))
            {
                UserFeedback.FeedbackHost.Show(Feedback, UserFeedback.AppMessageKind.Error, Text("Sales.SerialQuantityIntegerRequired")); return;
            }
            var selected = SerialRows().Where(x => x.IsSelected).ToArray();
            // Exactly that many serials must be ticked, e.g. quantity 3 with 2 ticked is refused.
            if (selected.Length != (int)_line.Quantity)
            {
                UserFeedback.FeedbackHost.Show(Feedback, UserFeedback.AppMessageKind.Error, Text("Sales.SerialQuantityMismatch")); return;
            }
            // With a lot chosen, every ticked serial must belong to it.
            if (LotId.HasValue && selected.Any(x => x.LotId != LotId.Value))
            {
                UserFeedback.FeedbackHost.Show(Feedback, UserFeedback.AppMessageKind.Error, Text("Sales.SerialLotMismatch")); return;
            }
            // A zero or negative serial price is replaced by the line's unit price.
            SerialUnits = selected.Select(x => new SalesEditorSerialUnit
            {
                SerialUnitId = x.Id,
                Imei = x.Imei,
                SerialNumber = x.SerialNumber,
                ConditionCode = x.ConditionCode,
                LotId = x.LotId,
                PlannedSalePrice = x.PlannedSalePrice,
                ActualSalePrice = x.ActualSalePrice <= 0 ? _line.UnitPrice : x.ActualSalePrice
            }).ToArray();
        }
        // _accepted is set before Close so OnClosing does not ask about unsaved changes.
        _accepted = true; DialogResult = true; Close();
    }
    private void CancelButton_Click(object sender, RoutedEventArgs e) => Close();
    private void RefreshStatus()
    {
        if (!_line.IsSerialTracked) { StatusText.Text = ""; return; }
        StatusText.Text = string.Format(Text("Sales.SerialCount"), SerialRows().Count(x => x.IsSelected), _line.Quantity);
    }
    /// <summary>
    /// Missing resources show the key itself instead of failing.
    /// </summary>
    private static string Text(string key) => Application.Current.TryFindResource(key) as string ?? key;
}
