/*
 * Keeps at most one grid adapter per DataGrid in a weak table and decides which kind to build.
 * Create looks at the routing Mode, the grid's IsReadOnly flag and PreferredProvider. It tries the
 * Syncfusion editable grid, then the Syncfusion read-only grid, and otherwise falls back to
 * NativeReadOnlyGridAdapter. A class-wide selection handler keeps the native grid from selecting
 * rows the replacement view does not show, and Release tears down the adapter and its pending
 * reads.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using DorleRa.Shared.Syncfusion;
using SyncfusionGrid = Syncfusion.UI.Xaml.Grid;

namespace DorleRa.Shared.Grids;

internal static class ReadOnlyGridFactory
{
    private static readonly ConditionalWeakTable<DataGrid, IReadOnlyGridAdapter> Adapters = [];
    internal static GridProvider PreferredProvider { get; set; } = GridProvider.Syncfusion;

    static ReadOnlyGridFactory()
    {
        // Registered once for every DataGrid, the first time this type is used.
        EventManager.RegisterClassHandler(typeof(DataGrid), Selector.SelectionChangedEvent, (SelectionChangedEventHandler)((sender, args) =>
        {
            // Acts only when an adapter has replaced the native grid and the newly selected item
            // is filtered out of that adapter's view; the change is then swallowed and both
            // selections cleared.
            if (sender is not DataGrid native || !ReferenceEquals(args.OriginalSource, native) || native.SelectedItem == null ||
                Existing(native) is not { } adapter || ReferenceEquals(adapter.Element, native) || adapter.IsVisible(native.SelectedItem)) return;
            args.Handled = true;
            adapter.SelectedItem = null;
            native.SetCurrentValue(Selector.SelectedItemProperty, null);
        }));
    }

    internal static IReadOnlyGridAdapter Create(DataGrid native, Type rowType, Func<DataGrid, FrameworkElement?>? specializedView = null, bool nativeOnly = false) =>
        Adapters.GetValue(native, grid =>
        {
            GridColumnFill.Apply(grid);
            GridLifetime.Track(grid);
            IReadOnlyGridAdapter? adapter = null;
            var nativeEditor = nativeOnly || GridRouting.GetMode(grid) == GridRoutingMode.NativeEditor;
            // Example: BoundEditor mode with Syncfusion preferred tries the editable grid; with
            // any other provider it falls through to a native adapter without row gestures.
            if (!nativeEditor && GridRouting.GetMode(grid) is GridRoutingMode.LifecycleEditor or GridRoutingMode.BoundEditor &&
                PreferredProvider == GridProvider.Syncfusion)
                TryCreateSyncfusionEditor(grid, rowType, ref adapter);
            // Read-only Syncfusion needs both ReadOnly mode and a grid marked IsReadOnly; a
            // ReadOnly-mode grid that is editable gets the native adapter with row gestures wired.
            if (adapter == null && !nativeEditor &&
                GridRouting.GetMode(grid) == GridRoutingMode.ReadOnly && grid.IsReadOnly && PreferredProvider == GridProvider.Syncfusion)
                TryCreateSyncfusion(grid, rowType, specializedView, ref adapter);
            return adapter ?? new NativeReadOnlyGridAdapter(grid, GridRouting.GetMode(grid) == GridRoutingMode.ReadOnly && !nativeEditor);
        });

    internal static IReadOnlyGridAdapter? Existing(DataGrid native) => Adapters.TryGetValue(native, out var adapter) ? adapter : null;
    internal static bool ShowColumnChooser(DataGrid native, FrameworkElement anchor, Action closed)
    {
        if (Existing(native) is not IGridColumnChooser chooser) return false;
        chooser.ShowColumnChooser(anchor, closed);
        return true;
    }
    internal static void Release(DataGrid native)
    {
        GridSelectionRead.Release(native);
        GridReadBinding.Release(native);
        if (!Adapters.TryGetValue(native, out var adapter)) return;
        // The entry is removed before disposal, so Existing returns null for this grid from here
        // on.
        Adapters.Remove(native); native.ItemsSource = null; (adapter as IDisposable)?.Dispose();
    }

    private static void TryCreateSyncfusion(DataGrid native, Type rowType, Func<DataGrid, FrameworkElement?>? specializedView, ref IReadOnlyGridAdapter? adapter)
    {
        // When the runtime is not ready, adapter stays null and Create falls back to the native
        // adapter.
        if (!SyncfusionPilotRuntime.IsReady) return;
        if ((specializedView == null ? SyncfusionReadOnlyGrid.Attach(native, rowType) : specializedView(native)) is SyncfusionGrid.SfDataGrid grid)
            adapter = new SyncfusionReadOnlyGridAdapter(native, grid);
    }

    private static void TryCreateSyncfusionEditor(DataGrid native, Type rowType, ref IReadOnlyGridAdapter? adapter)
    {
        if (SyncfusionEditableGrid.Attach(native, rowType) is SyncfusionGrid.SfDataGrid grid)
            adapter = new SyncfusionEditableGridAdapter(native, grid);
    }
}
