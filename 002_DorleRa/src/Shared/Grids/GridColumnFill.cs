/*
 * Attached behavior that makes one visible DataGrid column a star column with no maximum, so it
 * takes the remaining width. Setting IsEnabled stops any State already stored on the grid and,
 * when the new value is true outside the designer, stores and starts a new one. State watches
 * Loaded, Unloaded, changes to the column collection and each column's Visibility. It routes them
 * all to Apply, directly on load or through one coalesced dispatcher callback.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Binding = System.Windows.Data.Binding;

namespace DorleRa.Shared.Grids;

/// <summary>Makes the leading visible column of a grid fill the remaining width.</summary>
public static class GridColumnFill
{
    public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.RegisterAttached(
        "IsEnabled",
        typeof(bool),
        typeof(GridColumnFill),
        new PropertyMetadata(false, Changed));

    /// <summary>
    /// Holds the grid's active State so that a later IsEnabled change can find and stop it.
    /// </summary>
    private static readonly DependencyProperty StateProperty = DependencyProperty.RegisterAttached(
        "State",
        typeof(State),
        typeof(GridColumnFill));

    public static bool GetIsEnabled(DependencyObject target) => (bool)target.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(DependencyObject target, bool value) => target.SetValue(IsEnabledProperty, value);

    /// <summary>
    /// The lead is chosen from the visible columns in display order: the first star column, else
    /// the first non-absolute one, else the last. For example, widths 80, Auto, 120 pick the Auto
    /// column, and widths 80, 120 pick the 120 column.
    /// </summary>
    internal static void Apply(DataGrid grid)
    {
        var columns = grid.Columns.Where(c => c.Visibility == Visibility.Visible).OrderBy(c => c.DisplayIndex).ToArray();
        var lead = columns.FirstOrDefault(c => c.Width.IsStar)
                   ?? columns.FirstOrDefault(c => !c.Width.IsAbsolute)
                   ?? columns.LastOrDefault();
        if (lead is null)
        {
            return;
        }
        // A fixed-width lead keeps its width as a floor once it turns star: Width 120 with
        // MinWidth 20 and MaxWidth 300 sets MinWidth to 120.
        if (lead.Width.IsAbsolute)
        {
            lead.SetCurrentValue(DataGridColumn.MinWidthProperty, Math.Clamp(lead.Width.Value, lead.MinWidth, lead.MaxWidth));
        }
        // The grid-wide MaxColumnWidth would still cap the lead, so it is lifted, and every other
        // column gets back the MaxWidth that was read before the change.
        if (double.IsFinite(grid.MaxColumnWidth))
        {
            var limits = grid.Columns.Select(c => (Column: c, c.MaxWidth)).ToArray();
            grid.MaxColumnWidth = double.PositiveInfinity;
            foreach (var (column, maximum) in limits)
            {
                if (!ReferenceEquals(column, lead))
                {
                    column.MaxWidth = maximum;
                }
            }
        }
        lead.MaxWidth = double.PositiveInfinity;
        if (!lead.Width.IsStar)
        {
            lead.SetCurrentValue(DataGridColumn.WidthProperty, new DataGridLength(1, DataGridLengthUnitType.Star));
        }
    }

    private static void Changed(DependencyObject target, DependencyPropertyChangedEventArgs args)
    {
        if (target is not DataGrid grid)
        {
            return;
        }
        if (grid.GetValue(StateProperty) is State current)
        {
            current.Stop();
        }
        grid.ClearValue(StateProperty);
        if ((bool)args.NewValue && !DesignerProperties.GetIsInDesignMode(grid))
        {
            var state = new State(grid);
            grid.SetValue(StateProperty, state);
            state.Start();
        }
    }

    /// <summary>
    /// Per-grid listener. _observed records which columns carry a Visibility handler so they can be
    /// released, _queued coalesces pending Apply calls, and _started tells a late callback whether
    /// Stop has run.
    /// </summary>
    private sealed class State(DataGrid grid)
    {
        private static readonly DependencyPropertyDescriptor Visibility = DependencyPropertyDescriptor.FromProperty(DataGridColumn.VisibilityProperty, typeof(DataGridColumn));
        private readonly List<DataGridColumn> _observed = [];
        private bool _queued;
        private bool _started;

        internal void Start()
        {
            _started = true;
            grid.Loaded += Loaded;
            grid.Unloaded += Unloaded;
            grid.Columns.CollectionChanged += ColumnsChanged;
            // Loaded won't fire for a grid that is already loaded, so the first pass runs here.
            if (grid.IsLoaded)
            {
                Loaded(grid, new RoutedEventArgs());
            }
        }

        internal void Stop()
        {
            _started = false;
            grid.Loaded -= Loaded;
            grid.Unloaded -= Unloaded;
            grid.Columns.CollectionChanged -= ColumnsChanged;
            ClearObservers();
        }

        private void Loaded(object sender, RoutedEventArgs args)
        {
            ObserveColumns();
            Apply(grid);
        }

        private void Unloaded(object sender, RoutedEventArgs args)
            => ClearObservers();

        private void ClearObservers()
        {
            foreach (var column in _observed)
            {
                Visibility.RemoveValueChanged(column, ColumnChanged);
            }
            _observed.Clear();
        }

        private void ObserveColumns()
        {
            ClearObservers();
            foreach (var column in grid.Columns)
            {
                Visibility.AddValueChanged(column, ColumnChanged);
                _observed.Add(column);
            }
        }

        private void ColumnsChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            if (!grid.IsLoaded)
            {
                return;
            }
            ObserveColumns();
            Queue();
        }

        private void ColumnChanged(object sender, EventArgs args)
            => Queue();

        private void Queue()
        {
            // Several changes that arrive before the callback runs result in a single Apply.
            if (_queued)
            {
                return;
            }
            _queued = true;
            grid.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                _queued = false;
                // Stop or an unload may happen after queuing, so the callback checks both again
                // before applying.
                if (_started && grid.IsLoaded)
                {
                    Apply(grid);
                }
            }));
        }
    }
}
