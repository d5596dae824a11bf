// Compile stand-in for the licensed Syncfusion WPF controls: SfChart and its series and axes.
// Never constructed at run time here: without a valid licence the dashboard keeps its native charts.
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Media;

namespace Syncfusion.UI.Xaml.Charts;

public enum ChartColorPalette { Metro }
public enum AxisLabelsIntersectAction { MultipleRows }
public enum ChartDock { Bottom }

public class SfChart : Control
{
    /// <summary>
    /// Constructing throws NotSupportedException in this stub, unlike Syncfusion's SfChart, which
    /// creates a usable chart control.
    /// </summary>
    public SfChart() => throw StandIn.Missing();
    public ChartAxis? PrimaryAxis { get; set; }
    public ChartAxis? SecondaryAxis { get; set; }
    public object? Legend { get; set; }
    public ChartColorPalette Palette { get; set; }
    public ObservableCollection<ChartSeries> Series { get; } = [];
}

public abstract class ChartSeries : Control
{
    public string XBindingPath { get; set; } = "";
    public IEnumerable? ItemsSource { get; set; }
    public bool ShowTooltip { get; set; }
    public bool EnableAnimation { get; set; }
    public Brush? Interior { get; set; }
}

public abstract class XyDataSeries : ChartSeries
{
    public string YBindingPath { get; set; } = "";
}

public abstract class AccumulationSeriesBase : ChartSeries
{
    public string YBindingPath { get; set; } = "";
}

public class FastLineSeries : XyDataSeries
{
    public double StrokeThickness { get; set; }
}

public class DoughnutSeries : AccumulationSeriesBase { }

public abstract class ChartAxis : Control { }

public class CategoryAxis : ChartAxis
{
    public AxisLabelsIntersectAction LabelsIntersectAction { get; set; }
}

public class NumericalAxis : ChartAxis
{
    public string LabelFormat { get; set; } = "";
}

public class ChartLegend : Control
{
    public ChartDock DockPosition { get; set; }
}
