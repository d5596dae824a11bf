/*
 * Swaps a WPF DataGrid for a grid adapter once the grid is loaded and has data to inspect. Setting
 * IsEnabled attaches a private RoutingState to the grid. While the grid is loaded, that state
 * watches ItemsSource and the Items collection and folds any burst of changes into one dispatcher
 * callback. The callback asks ReadOnlyGridFactory for an adapter, picking the row type from the
 * Mode, and then stops listening because the factory keeps one adapter per grid. Any later change
 * of IsEnabled stops and discards the previous state first.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DorleRa.Shared.Grids;

public static class GridRouting
{
    /// <summary>
    /// Only DataGrid targets react; on any other element the value is stored and does nothing.
    /// </summary>
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(GridRouting), new PropertyMetadata(false, EnabledChanged));

    /// <summary>
    /// Read when the queued callback runs, not when the value changes, so a Mode change only
    /// matters while no adapter exists yet.
    /// </summary>
    public static readonly DependencyProperty ModeProperty =
        DependencyProperty.RegisterAttached("Mode", typeof(GridRoutingMode), typeof(GridRouting), new PropertyMetadata(GridRoutingMode.NativeEditor));

    /// <summary>
    /// Private slot holding the grid's RoutingState, so a later IsEnabled change can find it and
    /// stop it.
    /// </summary>
    private static readonly DependencyProperty StateProperty =
        DependencyProperty.RegisterAttached("State", typeof(RoutingState), typeof(GridRouting));

    public static bool GetIsEnabled(DependencyObject item) => (bool)item.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(DependencyObject item, bool value) => item.SetValue(IsEnabledProperty, value);
    public static GridRoutingMode GetMode(DependencyObject item) => (GridRoutingMode)item.GetValue(ModeProperty);
    public static void SetMode(DependencyObject item, GridRoutingMode value) => item.SetValue(ModeProperty, value);

    private static void EnabledChanged(DependencyObject item, DependencyPropertyChangedEventArgs args)
    {
        if (item is not DataGrid grid) return;
        // Runs on every change, including a change to false, before any state is replaced.
        GridEditing.BindReadOnly(grid, grid);
        if (grid.GetValue(StateProperty) is RoutingState state) state.Stop();
        grid.ClearValue(StateProperty);
        // The old state is already gone here, so false or design mode leaves the grid with no
        // routing at all.
        if (!(bool)args.NewValue || DesignerProperties.GetIsInDesignMode(grid)) return;
        var next = new RoutingState(grid);
        grid.SetValue(StateProperty, next);
        next.Start();
    }

    private sealed class RoutingState(DataGrid grid)
    {
        private static readonly DependencyPropertyDescriptor SourceProperty =
            DependencyPropertyDescriptor.FromProperty(ItemsControl.ItemsSourceProperty, typeof(DataGrid));

        /// <summary>
        /// _listening prevents double subscription across repeated Loaded events; _queued keeps at
        /// most one callback pending.
        /// </summary>
        private bool _listening, _queued;
        internal void Start()
        {
            grid.Loaded += Loaded; grid.Unloaded += Unloaded;
            // A grid that is already on screen will not raise Loaded again, so the handler is run
            // by hand.
            if (grid.IsLoaded) Loaded(grid, new RoutedEventArgs());
        }
        internal void Stop()
        {
            grid.Loaded -= Loaded; grid.Unloaded -= Unloaded; StopListening();
        }
        private void Loaded(object sender, RoutedEventArgs args)
        {
            // An adapter already exists, so there is nothing left to watch for.
            if (ReadOnlyGridFactory.Existing(grid) != null) return;
            if (!_listening)
            {
                SourceProperty.AddValueChanged(grid, SourceChanged);
                CollectionChangedEventManager.AddHandler(grid.Items, ItemsChanged); _listening = true;
            }
            Queue();
        }
        private void Unloaded(object sender, RoutedEventArgs args) => StopListening();
        private void SourceChanged(object sender, EventArgs args) => Queue();
        private void ItemsChanged(object sender, NotifyCollectionChangedEventArgs args) => Queue();
        private void Queue()
        {
            if (_queued) return; _queued = true;
            // Five item changes in a row set _queued once and produce a single callback at Loaded
            // priority, not five.
            grid.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
            {
                _queued = false;
                // The grid may have been unloaded or disabled between queueing and running.
                if (!grid.IsLoaded || !GridRouting.GetIsEnabled(grid)) return;
                if (ReadOnlyGridFactory.Existing(grid) != null) { StopListening(); return; }
                var nativeOnly = GridRouting.GetMode(grid) == GridRoutingMode.NativeEditor;
                // Only ReadOnly mode needs a real row type; every other mode passes object.
                var type = GridRouting.GetMode(grid) != GridRoutingMode.ReadOnly ? typeof(object) : RowType();
                // No source and no items yet; listening continues, so a later change retries.
                if (type == null) return;
                ReadOnlyGridFactory.Create(grid, type, nativeOnly: nativeOnly);
                StopListening();
            });
        }
        /// <summary>
        /// Example: a List&lt;Order&gt; yields Order through IEnumerable&lt;Order&gt;. An object[]
        /// of orders yields object from that interface, so the type of the first item is used
        /// instead.
        /// </summary>
        private Type? RowType()
        {
            var source = grid.ItemsSource;
            // Looks through a collection view to the collection it wraps.
            if (source is System.ComponentModel.ICollectionView view) source = view.SourceCollection;
            if (source == null) return null;
            var type = source.GetType();
            if (type.IsArray && type.GetElementType() != typeof(object)) return type.GetElementType();
            var interfaceArgument = type.GetInterfaces().FirstOrDefault(t =>
                t.IsGenericType && t.GetGenericTypeDefinition() == typeof(System.Collections.Generic.IEnumerable<>))?
                .GetGenericArguments()[0];
            return interfaceArgument is { } typed && typed != typeof(object) ? typed :
                grid.Items.Count > 0 ? grid.Items[0]!.GetType() : null;
        }
        private void StopListening()
        {
            if (!_listening) return;
            SourceProperty.RemoveValueChanged(grid, SourceChanged);
            CollectionChangedEventManager.RemoveHandler(grid.Items, ItemsChanged); _listening = false;
        }
    }
}
