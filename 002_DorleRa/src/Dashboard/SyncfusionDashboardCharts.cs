/*
 * Builds a two-chart, two-ranking dashboard panel as a self-arranging Grid. The constructor
 * creates every card once, collapsed, and registers it by resource key. Apply then fills only the
 * cards the caller's permission check allows and shows them, after Clear hides everything. Labels
 * come either raw or through the injected text lookup. ArrangePanels places the four cards in a
 * 2x2 layout when at least 760 wide, otherwise one per row. It reruns on every size change but
 * rebuilds only when that threshold is crossed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Syncfusion.UI.Xaml.Charts;
using GarviLio.Pro.Core.Dashboard; using GarviLio.Pro.Core.Shared;
namespace DorleRa.Dashboard;

internal sealed class SyncfusionDashboardCharts : Grid
{
    private readonly Func<string, string> _text;
    private readonly Dictionary<string, (FrameworkElement Root, SfChart Chart, ChartSeries Series)> _charts = [];
    private readonly Dictionary<string, (Border Root, ItemsControl List)> _rankings = [];
    /// <summary>
    /// Null until the first layout, so the first ArrangePanels call always builds the rows and
    /// columns.
    /// </summary>
    private bool? _wide;
    public SyncfusionDashboardCharts(Func<string, string> text)
    {
        _text = text;
        SizeChanged += (_, _) => ArrangePanels();
        Add("Dashboard.SalesTrend", new FastLineSeries { Interior = Brush("#2563EB"), StrokeThickness = 2 }, true);
        Add("Dashboard.DocumentsMix", new DoughnutSeries { }, false, true);
        // Child order matters for ArrangePanels: sales trend 0, documents mix 1, category ranking
        // 2, top products 3.
        AddRanking("Dashboard.CategorySalesTop"); AddRanking("Dashboard.TopProducts");
        ArrangePanels();
    }
    public void Apply(DashboardSummary summary, Func<string, bool> can)
    {
        // Hides every card first, so charts the summary omits or the user may not see stay
        // collapsed.
        Clear();
        // At most two permitted charts are taken, and a chart whose key has no registered card is
        // skipped silently.
        foreach (var chart in summary.Charts.Where(x => can(x.Permission)).Take(2))
        {
            // The sales trend keeps up to 31 points; any other chart keeps up to 8.
            if (_charts.ContainsKey(chart.TitleKey)) Set(chart.TitleKey, chart.Points.Take(chart.TitleKey == "Dashboard.SalesTrend" ? 31 : 8));
        }
        // Both rankings are gated on this single permission rather than on per-chart permissions.
        if (can("sales.view"))
        {
            SetRanking("Dashboard.CategorySalesTop", (summary.CategoryBreakdown ?? []).Take(8));
            SetRanking("Dashboard.TopProducts", (summary.TopProducts ?? []).Take(5));
        }
    }
    public void Clear()
    {
        foreach (var item in _charts.Values) { item.Series.ItemsSource = null; item.Root.Visibility = Visibility.Collapsed; }
        foreach (var item in _rankings.Values) { item.List.ItemsSource = null; item.Root.Visibility = Visibility.Collapsed; }
    }
    private void Set(string key, IEnumerable<DashboardChartPoint> points)
    {
        var target = _charts[key];
        // A non-null LabelKey is translated; otherwise the raw Label is shown. ToArray fixes the
        // rows so the chart does not re-enumerate the source.
        target.Series.ItemsSource = points.Select(p => new PointRow(p.LabelKey is null ? p.Label : _text(p.LabelKey), p.Value)).ToArray();
        target.Root.Visibility = Visibility.Visible;
    }
    private void Add(string key, ChartSeries series, bool money, bool circular = false)
    {
        // "Label" and "Value" must match the PointRow property names, or the series binds nothing.
        series.XBindingPath = "Label";
        if (series is XyDataSeries xy) xy.YBindingPath = "Value";
        else if (series is AccumulationSeriesBase accumulation) accumulation.YBindingPath = "Value";
        series.ShowTooltip = true; series.EnableAnimation = false;
        var chart = new SfChart { Height = 200, Margin = new Thickness(0,4,0,0), FlowDirection = FlowDirection.LeftToRight, FontFamily = new FontFamily("Segoe UI"), FontSize = 11, Language = System.Windows.Markup.XmlLanguage.GetLanguage(UiDisplayFormat.Culture.Name), Palette = ChartColorPalette.Metro, Background = Brushes.Transparent };
        if (!circular)
        {
            chart.PrimaryAxis = new CategoryAxis { LabelsIntersectAction = AxisLabelsIntersectAction.MultipleRows, FontSize = 10 };
            // Money charts show thousands-grouped whole numbers (N0); the others show plain
            // integers.
            chart.SecondaryAxis = new NumericalAxis { LabelFormat = money ? "N0" : "0", FontSize = 10 };
        }
        else chart.Legend = new ChartLegend { DockPosition = ChartDock.Bottom, FontSize = 10 };
        chart.Series.Add(series);
        var title = new TextBlock{FontSize=12,FontWeight=FontWeights.SemiBold,TextWrapping=TextWrapping.Wrap};title.SetResourceReference(TextBlock.TextProperty,key);
        var panel = new StackPanel(); panel.Children.Add(title);
        if (money)
        {
            // The sales trend shows the plain money unit; every other money chart shows the
            // net-money unit.
            var unit = new TextBlock { FontSize = 10, Foreground = Brushes.Gray }; unit.SetResourceReference(TextBlock.TextProperty, key == "Dashboard.SalesTrend" ? "Dashboard.UnitMoney" : "Dashboard.UnitNetMoney");
            panel.Children.Add(unit);
        }
        panel.Children.Add(chart);
        var root = Card(panel); Children.Add(root);
        _charts.Add(key, (root, chart, series));
    }
    private void AddRanking(string key)
    {
        var title = new TextBlock{FontSize=13,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,0,0,4)};title.SetResourceReference(TextBlock.TextProperty,key);
        var unit = new TextBlock { FontSize = 10, Foreground = Brushes.Gray, Margin = new Thickness(0, 0, 0, 10) }; unit.SetResourceReference(TextBlock.TextProperty, "Dashboard.UnitNetMoney");
        var list = new ItemsControl {ItemTemplate = (DataTemplate)Application.Current.FindResource("DashboardRankingTemplate")};
        var content = new StackPanel(); content.Children.Add(title);content.Children.Add(unit);content.Children.Add(list);
        var root = Card(content); Children.Add(root); _rankings.Add(key,(root,list));
    }
    private void SetRanking(string key, IEnumerable<DashboardChartPoint> points)
    {
        // Ranks are one-based, so the first point becomes rank 1, and values are preformatted as
        // currency text.
        var target = _rankings[key]; var rows = points.Select((p, i) => new RankedRow(i + 1, p.LabelKey is null ? p.Label : _text(p.LabelKey), UiDisplayFormat.AmountWithCurrency(p.Value))).ToArray();
        target.List.ItemsSource = rows; target.Root.Visibility = Visibility.Visible;
    }
    private static Border Card(UIElement content)
    {
        // Cards start collapsed and become visible only through Set or SetRanking.
        var card = new Border { Padding = new Thickness(18), Margin = new Thickness(0, 0, 12, 12), CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1), Child = content, Visibility = Visibility.Collapsed };
        card.SetResourceReference(Border.BackgroundProperty, "Brush.Surface"); card.SetResourceReference(Border.BorderBrushProperty, "Brush.Border");
        return card;
    }
    private void ArrangePanels()
    {
        // For example, widening from 700 to 800 rebuilds the layout once, while later resizes
        // above 760 return early.
        var wide = ActualWidth >= 760; if (_wide == wide) return; _wide = wide;
        ColumnDefinitions.Clear(); RowDefinitions.Clear();
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        if (wide) ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (var i = 0; i < (wide ? 2 : 4); i++) RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // When wide, children 0 to 3 land at rows 0,0,1,1 and columns 0,1,0,1, so the charts share
        // the first row in a 2:1 split.
        for (var i = 0; i < Children.Count; i++) { Grid.SetRow(Children[i], wide ? i / 2 : i); Grid.SetColumn(Children[i], wide ? i % 2 : 0); }
    }
    /// <summary>
    /// Frozen so the shared brush is read-only and cheaper for WPF to render.
    /// </summary>
    private static SolidColorBrush Brush(string color) { var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(color)!; brush.Freeze(); return brush; }
    internal sealed record RankedRow(int Rank, string Label, string ValueText);
    internal sealed record PointRow(string Label, decimal Value);
}
