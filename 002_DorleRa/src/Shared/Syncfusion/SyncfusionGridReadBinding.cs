/*
 * Binds a Syncfusion SfDataGrid and a DataGrid to a paged reader so that rows, totals and
 * filter-popup values come from queries rather than from local data. Reads start on reload or when
 * the incremental list asks for more rows, pass through ReadNextAsync, ReadCoreAsync and
 * ReadPageAsync, and are applied on the grid's dispatcher. An applied page advances the query's
 * After cursor. Sort and filter events queue a reset that reloads only when the serialized
 * criteria differ from the last reload. Each reload replaces the cancellation source and bumps a
 * generation counter so late results from older reads are dropped. Dispose restores the grid
 * settings captured by the constructor.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GarviLio.Pro.Core.Lists;
using Syncfusion.Data;
using Syncfusion.UI.Xaml.Grid;
using DorleRa.Shared.Grids;

namespace DorleRa.Shared.Syncfusion;

/// <summary>
/// Attaches paged read and total queries to exactly one Syncfusion SfDataGrid.
/// </summary>
internal sealed class SyncfusionGridReadBinding<T> : GridReadBinding.IBinding, IDisposable, GridReadBinding.ISource<T>
{
    /// <summary>
    /// Watches the native grid's ItemsSource so the binding releases itself once another list
    /// replaces its own.
    /// </summary>
    private static readonly DependencyPropertyDescriptor SourceProperty =
        DependencyPropertyDescriptor.FromProperty(ItemsControl.ItemsSourceProperty, typeof(DataGrid));
    /// <summary>
    /// Watches a filter popup's IsOpen so that closing it cancels the value load.
    /// </summary>
    private static readonly DependencyPropertyDescriptor FilterOpenProperty =
        DependencyPropertyDescriptor.FromProperty(GridFilterControl.IsOpenProperty, typeof(GridFilterControl));
    private readonly DataGrid _native;
    private readonly SfDataGrid _grid;
    /// <summary>
    /// Page reader; ReadPageAsync always calls it on the grid's dispatcher.
    /// </summary>
    private readonly Func<GridReadQuery, CancellationToken, Task<ReadPage<T>>> _read;
    /// <summary>
    /// Receives the loaded row count and whether more pages remain.
    /// </summary>
    private readonly Action<int, bool> _changed;
    private readonly Action<Exception> _failed;
    private readonly Action<IReadOnlyDictionary<string, decimal>> _totalsChanged;
    /// <summary>
    /// When this returns false, sort and filter changes made by the user are vetoed.
    /// </summary>
    private readonly Func<bool> _canChangeCriteria;
    private readonly IncrementalList<T> _items;
    private readonly bool _previousFiltering;
    private readonly Style _previousFilterStyle;
    /// <summary>
    /// Original per-column sorting and filtering flags, restored by Dispose.
    /// </summary>
    private readonly Dictionary<GridColumn, (bool Sorting, bool Filtering)> _columnPolicies;
    /// <summary>
    /// Replaced on every reload; export and filter-value tokens come from it, so a reload or
    /// Dispose cancels them too.
    /// </summary>
    private CancellationTokenSource _cancellation = new();
    /// <summary>
    /// In-flight page read, so overlapping requests share one read instead of starting a second.
    /// </summary>
    private Task? _pending;
    /// <summary>
    /// Current criteria plus the After cursor, which moves forward after each applied page.
    /// </summary>
    private GridReadQuery _query = new();
    /// <summary>
    /// Bumped on each reload; async work captures it and ignores its result once the value has
    /// moved on.
    /// </summary>
    private int _generation;
    private bool _disposed;
    private bool _resetQueued;
    /// <summary>
    /// True while the binding changes the view or list itself, so the resulting events neither
    /// queue a reset nor get vetoed.
    /// </summary>
    private bool _updatingView;
    /// <summary>
    /// JSON of the query at the last reload; QueueReset compares against it to skip reloads when
    /// criteria are unchanged.
    /// </summary>
    private string _criteriaSignature;
    /// <summary>
    /// One-shot delay; ReadCoreAsync consumes it and resets it to zero.
    /// </summary>
    private TimeSpan _delay;
    private CancellationTokenSource? _filterCancellation;
    private GridFilterControl? _filterControl;
    /// <summary>
    /// Values handed to the popup when PopulateFilterValuesAsync closes and reopens it.
    /// </summary>
    private IReadOnlyList<FilterElement>? _readyFilterValues;
    private bool _refreshingFilter;
    /// <summary>Rows currently materialized by the virtualized itemsource.</summary>
    public int Count => _items.Count;
    /// <summary>Indicates whether more rows remain.</summary>
    public bool HasMore => _items.HasMoreItems;
    /// <summary>Captures the complete current query page by page.</summary>
    public GridReadExport<T> CaptureExport(bool preserveCriteria)
    {
        // An export always starts at the first page: preserveCriteria keeps sort and filter but
        // clears the cursor, otherwise an empty query reads everything.
        var query = preserveCriteria ? _query with { After = null } : new GridReadQuery();
        return new(ReadPageAsync, query, _cancellation.Token);
    }
    /// <summary>Initializes the virtualized source.</summary>
    internal SyncfusionGridReadBinding(DataGrid native, SfDataGrid grid,
        Func<GridReadQuery, CancellationToken, Task<ReadPage<T>>> read, Action<int, bool> changed,
        Action<Exception> failed, Action<IReadOnlyDictionary<string, decimal>> totalsChanged,
        Func<bool> canChangeCriteria)
    {
        _native = native;
        _grid = grid;
        _read = read;
        _changed = changed;
        _failed = failed;
        _totalsChanged = totalsChanged;
        _canChangeCriteria = canChangeCriteria;
        // The list passes the index where the next rows would start; BeginInvoke moves the read
        // out of the list's own request.
        _items = new IncrementalList<T>((_, i) => _grid.Dispatcher.BeginInvoke(() => ReadFromScrollAsync(i)));
        // int.MaxValue keeps the list asking for rows until a page arrives without a next cursor.
        _items.MaxItemCount = int.MaxValue;
        _native.ItemsSource = _items;
        grid.LiveDataUpdateMode = LiveDataUpdateMode.AllowDataShaping;
        _grid.SetCurrentValue(SfDataGrid.ItemsSourceProperty, _items);
        _previousFiltering = grid.AllowFiltering;
        _columnPolicies = grid.Columns.ToDictionary(column => column,
            column => (column.AllowSorting, column.AllowFiltering));
        grid.AllowFiltering = true;
        foreach (var column in grid.Columns)
        {
            // A column whose metadata has a null Field cannot be queried, so it loses filtering
            // and sorting; a null metadata result does not match the pattern and leaves the column
            // enabled.
            var unsupported = SyncfusionGridReadCriteria.Metadata<T>(grid, column.MappingName)
                is { Field: null };
            column.AllowFiltering = !unsupported;
            if (unsupported)
                column.AllowSorting = false;
        }
        _previousFilterStyle = grid.FilterPopupStyle;
        // Based on the existing popup style so its setters still apply, with only the filter mode
        // forced to Both.
        var style = new Style(typeof(GridFilterControl), grid.FilterPopupStyle);
        style.Setters.Add(new Setter(GridFilterControl.FilterModeProperty, FilterMode.Both));
        grid.FilterPopupStyle = style;
        // Filter values are supplied by FilterValuesPopulating instead of being gathered from
        // loaded rows.
        grid.FilterItemsPopulating += FilterValuesPopulating;
        grid.SortColumnsChanged += CriteriaChanged;
        grid.FilterChanged += FilterChanged;
        grid.SortColumnsChanging += SortChanging;
        grid.FilterChanging += FilterChanging;
        grid.SortColumnDescriptions.CollectionChanged += DescriptionsChanged;
        foreach (var column in grid.Columns)
            column.FilterPredicates.CollectionChanged += DescriptionsChanged;
        SourceProperty.AddValueChanged(native, SourceChanged);
        grid.IsVisibleChanged += VisibleChanged;
    }
    /// <summary>Reloads every row and every filtered total.</summary>
    public Task ReloadAsync(TimeSpan delay = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Closes any open filter popup and cancels its value load before the criteria change.
        CancelFilterValues(true);
        _cancellation.Cancel(); _cancellation.Dispose(); _cancellation = new();
        _generation++;
        // Dropping the old read lets ReadNextAsync start a new one instead of returning the
        // cancelled task.
        _pending = null;
        _delay = delay;
        _query = SyncfusionGridReadCriteria.Read<T>(_grid, _native);
        _criteriaSignature = JsonSerializer.Serialize(_query);
        _updatingView = true;
        try
        {
            // Clears the view's own filtering so rows already filtered by the query are not
            // filtered again locally; _updatingView silences the events this raises.
            if (_grid.View is { } view)
            {
                view.FilterPredicates = new ObservableCollection<IFilterDefinition>();
                view.Filter = null;
                view.RefreshFilter(false);
            }
            _items.MaxItemCount = int.MaxValue;
            _items.Clear();
        }
        finally
        {
            _updatingView = false;
        }
        // A hidden grid loads nothing here; VisibleChanged starts loading once it is shown.
        if (!_grid.IsVisible) return Task.CompletedTask;
        return ReadInitialAsync(_generation);
    }
    /// <summary>
    /// On failure of the current generation, the list is marked complete at its present count so it
    /// stops requesting rows; the exception still reaches the caller.
    /// </summary>
    private async Task ReadInitialAsync(int generation)
    {
        try
        {
            await ReadNextAsync();
        }
        catch
        {
            if (!_disposed && generation == _generation)
            {
                _items.LoadItems(Array.Empty<T>());
                _items.MaxItemCount = _items.Count;
            }
            throw;
        }
    }
    private Task ReadNextAsync()
    {
        if (_disposed || !_items.HasMoreItems) return Task.CompletedTask;
        var pending = _pending;
        // A caller arriving during a read gets the same task.
        if (pending is { IsCompleted: false }) return _pending;
        _pending = pending = ReadCoreAsync(_generation, _cancellation.Token);
        return pending;
    }
    /// <summary>
    /// Query and delay are captured at the start. For example, ReloadAsync(CriteriaDelay) makes
    /// only the first page wait, because later scroll reads find _delay at zero.
    /// </summary>
    private async Task ReadCoreAsync(int generation, CancellationToken token)
    {
        var query = _query;
        var delay = _delay;
        _delay = TimeSpan.Zero;
        if (delay > TimeSpan.Zero) await Task.Delay(delay, token).ConfigureAwait(false);
        var page = await ReadPageAsync(query, token).ConfigureAwait(false);
        await _grid.Dispatcher.InvokeAsync(() =>
        {
            // Results from a cancelled read or an older generation are discarded.
            if (_disposed || token.IsCancellationRequested || generation != _generation) return;
            // A cursor with an empty page, or a cursor equal to the one just sent, would request
            // the same page forever. For example, After "x" answered with NextCursor "x" throws.
            if (page.NextCursor is { } next && (page.Items.Count == 0 || next == query.After))
                throw new InvalidOperationException("grid_page_invalid");
            _query = query with { After = page.NextCursor };
            _updatingView = true;
            try
            {
                _items.LoadItems(page.Items);
                // A null cursor marks the last page: capping MaxItemCount at the loaded count
                // stops further load requests.
                _items.MaxItemCount = page.NextCursor is null ? _items.Count : int.MaxValue;
            }
            finally
            {
                _updatingView = false;
            }
            if (page.Totals is not null) _totalsChanged?.Invoke(page.Totals);
            _changed?.Invoke(_items.Count, page.NextCursor is not null);
        });
    }

    /// <summary>
    /// Runs the reader on the dispatcher at Normal priority. The token is checked before queuing
    /// and again inside, and Unwrap returns the reader's own task.
    /// </summary>
    private Task<ReadPage<T>> ReadPageAsync(GridReadQuery query, CancellationToken token)
    {
        if (token.IsCancellationRequested)
            return Task.FromCanceled<ReadPage<T>>(token);
        return _grid.Dispatcher.InvokeAsync(() =>
                token.IsCancellationRequested ? Task.FromCanceled<ReadPage<T>>(token) : _read(query, token),
            System.Windows.Threading.DispatcherPriority.Normal, token).Task.Unwrap();
    }

    /// <summary>
    /// Only a request starting at the current end of the list fetches rows; any other index is
    /// answered with an empty batch. Cancellation is silent, and other errors end loading and are
    /// reported for the current generation only.
    /// </summary>
    private async Task ReadFromScrollAsync(int baseIndex)
    {
        if (_disposed || !_grid.IsVisible) return;
        if (baseIndex != _items.Count)
        {
            _items.LoadItems(Array.Empty<T>());
            return;
        }
        var generation = _generation;
        try
        {
            await ReadNextAsync();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            if (_disposed || generation != _generation) return;
            _items.LoadItems(Array.Empty<T>());
            _items.MaxItemCount = _items.Count;
            _failed?.Invoke(ex);
        }
    }
    private void CriteriaChanged(object? _, GridSortColumnsChangedEventArgs args) => QueueReset();
    private void FilterChanged(object? _, GridFilterEventArgs args) => QueueReset();
    private void DescriptionsChanged(object? _, NotifyCollectionChangedEventArgs args) => QueueReset();
    private void SortChanging(object? _, GridSortColumnsChangingEventArgs args)
    {
        // Skipped during the binding's own view changes, so only user-initiated sorts can be
        // vetoed.
        if (!_updatingView && _canChangeCriteria?.Invoke() == false) args.Cancel = true;
    }
    private void FilterChanging(object? _, GridFilterEventArgs args)
    {
        if (!_updatingView && _canChangeCriteria?.Invoke() == false) args.Handled = true;
    }
    private void SourceChanged(object? sender, EventArgs args)
    {
        // Returns while the native grid still uses this list; otherwise the binding is released.
        if (_disposed || ReferenceEquals(_native.ItemsSource, _items)) return;
        GridReadBinding.Release(_native);
    }
    private void VisibleChanged(object? _, DependencyPropertyChangedEventArgs args)
    {
        if (_disposed) return;
        // Hiding closes the filter popup and cancels its load. Showing with nothing loaded asks
        // the list for 100 rows, which starts the first read.
        if (args.NewValue is not bool visible || !visible) { CancelFilterValues(true); return; }
        _items.LoadItems(Array.Empty<T>());
        if (_items.Count == 0 && _items.HasMoreItems) _items.LoadMoreItemsAsync(100);
    }
    private void QueueReset()
    {
        // _resetQueued collapses bursts of sort and filter events into one dispatcher callback.
        if (_disposed || _resetQueued || _updatingView) return;
        _resetQueued = true;
        _grid.Dispatcher.BeginInvoke(async () =>
        {
            _resetQueued = false;
            if (_disposed) return;
            var generation = _generation;
            try
            {
                var query = SyncfusionGridReadCriteria.Read<T>(_grid, _native);
                // Criteria identical to the last reload, such as a re-applied filter, cause no
                // reload.
                if (JsonSerializer.Serialize(query) == _criteriaSignature) return;
                await ReloadAsync(GridReadBinding.CriteriaDelay);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // ReloadAsync itself bumps the generation once, so an error from it arrives at
                // generation + 1; an error that arrives after a later reload has started is not
                // reported.
                if (!_disposed && _generation >= generation && _generation <= generation + 1)
                    _failed?.Invoke(ex);
            }
        });
    }
    public void Dispose()
    {
        // Repeated calls do nothing.
        if (_disposed) return;
        _disposed = true;
        CancelFilterValues(true);
        SourceProperty.RemoveValueChanged(_native, SourceChanged);
        _grid.IsVisibleChanged -= VisibleChanged;
        _cancellation.Cancel(); _cancellation.Dispose();
        _grid.SortColumnsChanged -= CriteriaChanged;
        _grid.FilterChanged -= FilterChanged;
        _grid.SortColumnsChanging -= SortChanging;
        _grid.FilterChanging -= FilterChanging;
        _grid.FilterItemsPopulating -= FilterValuesPopulating;
        _grid.FilterPopupStyle = _previousFilterStyle;
        _grid.SortColumnDescriptions.CollectionChanged -= DescriptionsChanged;
        foreach (var column in _grid.Columns)
            column.FilterPredicates.CollectionChanged -= DescriptionsChanged;
        _grid.AllowFiltering = _previousFiltering;
        foreach (var pair in _columnPolicies)
        {
            (pair.Key.AllowSorting, pair.Key.AllowFiltering) = pair.Value;
        }
        // Each ItemsSource is cleared only if it still holds this binding's list.
        if (ReferenceEquals(_native.ItemsSource, _items)) _native.ItemsSource = null;
        if (ReferenceEquals(_grid.ItemsSource, _items)) _grid.SetCurrentValue(SfDataGrid.ItemsSourceProperty, null);
        _items.Clear();
    }

    private void FilterValuesPopulating(object? _, GridFilterItemsPopulatingEventArgs args)
    {
        // Every request is handled with an empty list first, so the popup opens at once while
        // values load.
        args.Handled = true;
        args.ItemsSource = Array.Empty<FilterElement>();
        if (_disposed) return;
        // This is the reopen triggered after loading, which receives the fetched values.
        if (_refreshingFilter && ReferenceEquals(_filterControl, args.FilterControl))
        {
            args.ItemsSource = _readyFilterValues ?? Array.Empty<FilterElement>();
            return;
        }
        // Starting a new popup load cancels the previous popup's load.
        CancelFilterValues();
        var control = _filterControl = args.FilterControl;
        var query = SyncfusionGridReadCriteria.Read<T>(_grid, _native, args.Column.MappingName) with
        {
            Limit = 5_000
        };
        var member = args.Column.MappingName;
        var cancellation = _filterCancellation =
            CancellationTokenSource.CreateLinkedTokenSource(_cancellation.Token);
        var token = cancellation.Token;
        FilterOpenProperty.AddValueChanged(control, FilterClosed);
        // The popup stays disabled with a wait cursor until loading ends or is cancelled.
        control.IsEnabled = false;
        control.Cursor = Cursors.Wait;
        _grid.Dispatcher.BeginInvoke(async () =>
        {
            await PopulateFilterValuesAsync(control, member, query, cancellation, token);
        });
    }

    /// <summary>
    /// Reads value pages until the cursor is null, converting each value to the column's property
    /// type. It then reopens the popup with _refreshingFilter set, so FilterValuesPopulating
    /// returns these values and FilterClosed ignores the close. Results are discarded if the popup
    /// closed or a newer load replaced this one.
    /// </summary>
    private async Task PopulateFilterValuesAsync(GridFilterControl control, string member,
        GridReadQuery query, CancellationTokenSource cancellation, CancellationToken token)
    {
        try
        {
            var values = new List<FilterElement>();
            var valueType = FilterValueType(member);
            do
            {
                token.ThrowIfCancellationRequested();
                var page = await ReadPageAsync(query, token);
                token.ThrowIfCancellationRequested();
                // Missing FilterValues are invalid even on the last page; the cursor rules match
                // those in ReadCoreAsync.
                if (page.FilterValues is null ||
                    (page.NextCursor is { } next &&
                     (page.FilterValues.Count == 0 || next == query.After)))
                    throw new InvalidOperationException("grid_page_invalid");
                foreach (var value in page.FilterValues)
                    values.Add(new FilterElement
                    {
                        ActualValue = FilterValue(value.Value, valueType),
                        IsSelected = value.IsSelected
                    });
                query = query with { After = page.NextCursor };
            } while (query.After is not null);
            if (_disposed || _filterCancellation != cancellation || !control.IsOpen) return;
            _readyFilterValues = values;
            _refreshingFilter = true;
            try
            {
                control.SetCurrentValue(GridFilterControl.IsOpenProperty, false);
                control.SetCurrentValue(GridFilterControl.IsOpenProperty, true);
            }
            finally
            {
                _refreshingFilter = false;
                _readyFilterValues = null;
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Only a load that is still current closes its popup and reports the error.
            if (!_disposed && !token.IsCancellationRequested && _filterCancellation == cancellation)
            {
                control.SetCurrentValue(GridFilterControl.IsOpenProperty, false);
                _failed?.Invoke(ex);
            }
        }
        finally
        {
            // Cleanup runs only if this load still owns the source; otherwise CancelFilterValues
            // has already disposed it and reset the control.
            if (_filterCancellation == cancellation)
            {
                _filterCancellation = null;
                cancellation.Dispose();
                control.IsEnabled = true;
                control.Cursor = null;
            }
        }
    }
    /// <summary>
    /// Walks a dotted member path from T: for A.B where B is int?, the result is int; a missing
    /// property turns the rest of the path into object.
    /// </summary>
    private static Type FilterValueType(string member)
    {
        var type = typeof(T);
        foreach (var part in member.Split('.'))
            type = type.GetProperty(part)?.PropertyType ?? typeof(object);
        return Nullable.GetUnderlyingType(type) ?? type;
    }
    /// <summary>
    /// Known typed members are deserialized to that type. For object or string members, JSON
    /// numbers become decimal, and arrays or objects are rejected as an invalid page.
    /// </summary>
    private static object? FilterValue(JsonElement value, Type type)
    {
        if (value.ValueKind == JsonValueKind.Null) return null;
        if (type != typeof(object) && type != typeof(string))
            return JsonSerializer.Deserialize(value, type);
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.GetDecimal(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => throw new InvalidOperationException("grid_page_invalid")
        };
    }
    private void FilterClosed(object? _, EventArgs args)
    {
        // A close by the user cancels the load; the close during the reopen refresh is ignored.
        if (!_refreshingFilter && _filterControl?.IsOpen == false) CancelFilterValues();
    }

    /// <summary>
    /// Nulls _filterCancellation before disposing it, so PopulateFilterValuesAsync's finally block
    /// does not dispose it again.
    /// </summary>
    private void CancelFilterValues(bool close = false)
    {
        if (_filterControl is { } control)
        {
            FilterOpenProperty.RemoveValueChanged(control, FilterClosed);
            if (close) control.SetCurrentValue(GridFilterControl.IsOpenProperty, false);
            control.IsEnabled = true;
            control.Cursor = null;
        }
        _filterControl = null;
        var filter = _filterCancellation;
        _filterCancellation = null;
        filter?.Cancel();
        filter?.Dispose();
        _readyFilterValues = null;
    }
}
