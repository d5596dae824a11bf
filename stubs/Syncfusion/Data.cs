// Compile stand-in for the licensed Syncfusion WPF controls: Syncfusion.Data.
using System.Collections.ObjectModel;

namespace Syncfusion.Data;

public enum FilterType
{
    Equals, NotEquals, Contains, NotContains, StartsWith, NotStartsWith, EndsWith, NotEndsWith,
    GreaterThan, GreaterThanOrEqual, LessThan, LessThanOrEqual
}

public enum PredicateType { Or }

public enum LiveDataUpdateMode { AllowDataShaping }

public interface IFilterDefinition { }

public class FilterPredicate
{
    public FilterType FilterType { get; set; }
    public object? FilterValue { get; set; }
    public PredicateType PredicateType { get; set; }
    public bool IsCaseSensitive { get; set; }
}

/// <summary>
/// Data stays null in this stub, while in Syncfusion it holds the record's row item.
/// </summary>
public class RecordEntry
{
    public object? Data { get; }
}

public interface ICollectionViewAdv
{
    IReadOnlyList<RecordEntry> Records { get; }
    ObservableCollection<IFilterDefinition> FilterPredicates { get; set; }
    Predicate<object>? Filter { get; set; }
    void RefreshFilter(bool resetSelection);
}
