/*
 * Attached properties that switch a Grid of at least three columns between side-by-side and
 * stacked layouts. Enabling hooks Loaded and SizeChanged, and each Apply compares the grid's
 * actual width with Breakpoint. The first Apply saves the original column widths, minimums and
 * second-row height in a state object kept in a private attached property. Going compact collapses
 * columns one and two and moves Secondary children into the second row while recording where they
 * were; going back restores the saved values. Work happens only when the compact flag changes.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace DorleRa.Shared.Responsive;

public static class ResponsiveTwoPane
{
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(ResponsiveTwoPane),
            new PropertyMetadata(false, OnIsEnabledChanged));

    /// <summary>
    /// Read on every Apply, but there is no change callback, so a new value takes effect on the
    /// next load or resize.
    /// </summary>
    public static readonly DependencyProperty BreakpointProperty =
        DependencyProperty.RegisterAttached(
            "Breakpoint",
            typeof(double),
            typeof(ResponsiveTwoPane),
            new PropertyMetadata(980d));

    /// <summary>
    /// Height of the second row in compact mode; NaN selects Auto sizing.
    /// </summary>
    public static readonly DependencyProperty SecondaryStackedHeightProperty =
        DependencyProperty.RegisterAttached(
            "SecondaryStackedHeight",
            typeof(double),
            typeof(ResponsiveTwoPane),
            new PropertyMetadata(220d));

    /// <summary>
    /// Children default to Primary, so only children marked Secondary are moved when stacking.
    /// </summary>
    public static readonly DependencyProperty PaneProperty =
        DependencyProperty.RegisterAttached(
            "Pane",
            typeof(ResponsivePane),
            typeof(ResponsiveTwoPane),
            new PropertyMetadata(ResponsivePane.Primary));

    /// <summary>
    /// Private, so each grid's saved layout lives on the grid itself and is created lazily by
    /// EnsureState.
    /// </summary>
    private static readonly DependencyProperty StateProperty =
        DependencyProperty.RegisterAttached(
            "State",
            typeof(TwoPaneState),
            typeof(ResponsiveTwoPane));

    public static void SetIsEnabled(DependencyObject element, bool value)
        => element.SetValue(IsEnabledProperty, value);

    public static bool GetIsEnabled(DependencyObject element)
        => (bool)element.GetValue(IsEnabledProperty);

    public static void SetBreakpoint(DependencyObject element, double value)
        => element.SetValue(BreakpointProperty, value);

    public static double GetBreakpoint(DependencyObject element)
        => (double)element.GetValue(BreakpointProperty);

    public static void SetSecondaryStackedHeight(DependencyObject element, double value)
        => element.SetValue(SecondaryStackedHeightProperty, value);

    public static double GetSecondaryStackedHeight(DependencyObject element)
        => (double)element.GetValue(SecondaryStackedHeightProperty);

    public static void SetPane(DependencyObject element, ResponsivePane value)
        => element.SetValue(PaneProperty, value);

    public static ResponsivePane GetPane(DependencyObject element)
        => (ResponsivePane)element.GetValue(PaneProperty);

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only Grid targets react; other elements store the value but nothing is hooked.
        if (d is not Grid grid)
        {
            return;
        }

        if ((bool)e.NewValue)
        {
            // Apply also runs immediately, so a grid enabled after it has loaded is laid out
            // without waiting for a resize.
            grid.Loaded += Grid_Loaded;
            grid.SizeChanged += Grid_SizeChanged;
            Apply(grid);
        }
        else
        {
            // Disabling only unhooks the events; the current layout, compact or not, is left as it
            // is.
            grid.Loaded -= Grid_Loaded;
            grid.SizeChanged -= Grid_SizeChanged;
        }
    }

    private static void Grid_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is Grid grid)
        {
            Apply(grid);
        }
    }

    private static void Grid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (sender is Grid grid)
        {
            Apply(grid);
        }
    }

    private static void Apply(Grid grid)
    {
        if (!GetIsEnabled(grid))
        {
            return;
        }

        // Column indices 0 to 2 are used below, so grids with fewer columns are left untouched.
        if (grid.ColumnDefinitions.Count < 3)
        {
            return;
        }

        // Rows are added before EnsureState because the state reads RowDefinitions[1].
        EnsureRows(grid);
        var state = EnsureState(grid);

        // A zero width, as before measuring, counts as normal. Example: with the default 980
        // breakpoint, 800 is compact and 980 is not.
        var isCompact = grid.ActualWidth > 0 && grid.ActualWidth < GetBreakpoint(grid);
        // IsCompact starts null, so the first Apply always lays out one mode; later calls with the
        // same result return early, which keeps repeated SizeChanged events cheap.
        if (state.IsCompact == isCompact)
        {
            return;
        }

        state.IsCompact = isCompact;

        if (isCompact)
        {
            ApplyCompact(grid, state);
        }
        else
        {
            ApplyNormal(grid, state);
        }
    }

    private static TwoPaneState EnsureState(Grid grid)
    {
        if (grid.GetValue(StateProperty) is TwoPaneState state)
        {
            return state;
        }

        // Captured only once, from the grid as first seen; any later edits to these definitions
        // are overwritten by the next ApplyNormal.
        state = new TwoPaneState
        {
            PrimaryWidth = grid.ColumnDefinitions[0].Width,
            GapWidth = grid.ColumnDefinitions[1].Width,
            SecondaryWidth = grid.ColumnDefinitions[2].Width,
            GapMinimumWidth = grid.ColumnDefinitions[1].MinWidth,
            SecondaryMinimumWidth = grid.ColumnDefinitions[2].MinWidth,
            SecondaryRowHeight = grid.RowDefinitions[1].Height
        };
        grid.SetValue(StateProperty, state);
        return state;
    }

    private static void EnsureRows(Grid grid)
    {
        // Guarantees two rows: a star row for the main content and a zero-height second row for
        // stacked children.
        if (grid.RowDefinitions.Count == 0)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        }

        if (grid.RowDefinitions.Count == 1)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0) });
        }
    }

    private static void ApplyCompact(Grid grid, TwoPaneState state)
    {
        // Minimums are cleared first, because a nonzero MinWidth would keep the gap and secondary
        // columns visible despite their zero Width.
        grid.ColumnDefinitions[1].MinWidth = 0;
        grid.ColumnDefinitions[2].MinWidth = 0;

        grid.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
        grid.ColumnDefinitions[1].Width = new GridLength(0);
        grid.ColumnDefinitions[2].Width = new GridLength(0);
        var height = GetSecondaryStackedHeight(grid);
        grid.RowDefinitions[1].Height = double.IsNaN(height)
            ? GridLength.Auto
            : new GridLength(height);

        foreach (UIElement child in grid.Children)
        {
            if (GetPane(child) != ResponsivePane.Secondary)
            {
                continue;
            }

            // Captured before moving so the child's original row, column, span and margin are
            // saved; a child captured earlier keeps its first recorded placement.
            state.Capture(child);
            Grid.SetRow(child, 1);
            Grid.SetColumn(child, 0);
            // Spans every column so the child covers the full width, even though only column 0 has
            // space.
            Grid.SetColumnSpan(child, Math.Max(1, grid.ColumnDefinitions.Count));
            if (child is FrameworkElement frameworkElement)
            {
                // Adds an 8-unit gap above the stacked pane, replacing any margin the child had.
                frameworkElement.Margin = new Thickness(0, 8, 0, 0);
            }
        }
    }

    /// <summary>
    /// Restores the captured widths, minimums and second row height; only children
    /// captured earlier are moved back.
    /// </summary>
    private static void ApplyNormal(Grid grid, TwoPaneState state)
    {
        grid.ColumnDefinitions[1].MinWidth = state.GapMinimumWidth;
        grid.ColumnDefinitions[2].MinWidth = state.SecondaryMinimumWidth;
        grid.ColumnDefinitions[0].Width = state.PrimaryWidth;
        grid.ColumnDefinitions[1].Width = state.GapWidth;
        grid.ColumnDefinitions[2].Width = state.SecondaryWidth;
        grid.RowDefinitions[1].Height = state.SecondaryRowHeight;

        foreach (UIElement child in grid.Children)
        {
            state.Restore(child);
        }
    }

    private sealed class TwoPaneState
    {
        /// <summary>
        /// Keyed by element reference; entries are never removed, so a child's first captured
        /// layout is reused on every later compaction.
        /// </summary>
        private readonly Dictionary<UIElement, ChildState> _children = [];

        public GridLength PrimaryWidth { get; init; }
        public GridLength GapWidth { get; init; }
        public GridLength SecondaryWidth { get; init; }
        public double GapMinimumWidth { get; init; }
        public double SecondaryMinimumWidth { get; init; }
        public GridLength SecondaryRowHeight { get; init; }
        /// <summary>
        /// Null until the first Apply, so the first comparison always differs.
        /// </summary>
        public bool? IsCompact { get; set; }

        public void Capture(UIElement child)
        {
            if (_children.ContainsKey(child))
            {
                return;
            }

            _children[child] = new ChildState(
                Grid.GetRow(child),
                Grid.GetColumn(child),
                Grid.GetColumnSpan(child),
                child is FrameworkElement frameworkElement ? frameworkElement.Margin : new Thickness(0));
        }

        public void Restore(UIElement child)
        {
            if (!_children.TryGetValue(child, out var state))
            {
                return;
            }

            Grid.SetRow(child, state.Row);
            Grid.SetColumn(child, state.Column);
            Grid.SetColumnSpan(child, state.ColumnSpan);
            if (child is FrameworkElement frameworkElement)
            {
                frameworkElement.Margin = state.Margin;
            }
        }
    }

    private sealed record ChildState(int Row, int Column, int ColumnSpan, Thickness Margin);
}
