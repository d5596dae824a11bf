// Compile stand-in for the licensed Syncfusion WPF controls: SfDataGrid and its parts.
// Never constructed at run time here: without a valid licence the client keeps native DataGrids.
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Syncfusion.Data;
using Syncfusion.UI.Xaml.Grid.Cells;
using Syncfusion.UI.Xaml.ScrollAxis;

namespace Syncfusion.UI.Xaml.ScrollAxis
{
    /// <summary>
    /// The column index is dropped in this stub, while Syncfusion's RowColumnIndex also exposes
    /// ColumnIndex.
    /// </summary>
    public struct RowColumnIndex(int rowIndex, int columnIndex)
    {
        public int RowIndex { get; } = rowIndex;
    }
}

namespace Syncfusion.UI.Xaml.Grid.Cells
{
    public abstract class GridCellRendererBase
    {
        /// <summary>
        /// Throws NotSupportedException here, while Syncfusion's renderer ends the cell edit.
        /// </summary>
        public virtual bool EndEdit(DataColumnBase dc, object record, bool canResetBinding = false) => throw StandIn.Missing();
    }

    public class GridCellTextBoxRenderer : GridCellRendererBase { }

    public class GridCellTemplateRenderer : GridCellRendererBase { }

    public class GridCellRendererCollection : Dictionary<string, GridCellRendererBase> { }
}

namespace Syncfusion.UI.Xaml.Grid
{
    public enum GridSelectionUnit { Row }
    public enum GridSelectionMode { Single }
    public enum NavigationMode { Cell }
    public enum GridLengthUnitType { None, Star }
    public enum FilterMode { Both }

    public class SfDataGrid : Control
    {
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(nameof(ItemsSource), typeof(object), typeof(SfDataGrid));
        public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register(nameof(SelectedItem), typeof(object), typeof(SfDataGrid));
        public static readonly DependencyProperty RowSelectionBrushProperty = DependencyProperty.Register("RowSelectionBrush", typeof(Brush), typeof(SfDataGrid));
        public static readonly DependencyProperty SelectionForegroundBrushProperty = DependencyProperty.Register("SelectionForegroundBrush", typeof(Brush), typeof(SfDataGrid));

        /// <summary>
        /// Constructing throws NotSupportedException in this stub, unlike Syncfusion's SfDataGrid,
        /// which creates a working grid.
        /// </summary>
        public SfDataGrid() => throw StandIn.Missing();

        public object? ItemsSource { get => GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public object? SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
        public bool AutoGenerateColumns { get; set; }
        public bool AllowEditing { get; set; }
        public bool AllowFiltering { get; set; }
        public bool AllowSorting { get; set; }
        public bool AllowResizingColumns { get; set; }
        public bool AllowDraggingColumns { get; set; }
        public bool CanUseViewFilter { get; set; }
        public double RowHeight { get; set; }
        public double HeaderRowHeight { get; set; }
        public GridSelectionUnit SelectionUnit { get; set; }
        public GridSelectionMode SelectionMode { get; set; }
        public NavigationMode NavigationMode { get; set; }
        public ContextMenu? RecordContextMenu { get; set; }
        public Style? RowStyle { get; set; }
        public Style? AlternatingRowStyle { get; set; }
        public int AlternationCount { get; set; }
        public Style? FilterPopupStyle { get; set; }
        public int FrozenRowsCount { get; set; }
        public LiveDataUpdateMode LiveDataUpdateMode { get; set; }
        public Columns Columns { get; } = [];
        /// <summary>
        /// View has no setter and stays null in this stub, whereas Syncfusion builds it once
        /// ItemsSource is set.
        /// </summary>
        public ICollectionViewAdv? View { get; }
        public GridSelectionController SelectionController { get; set; } = null!;
        public GridCellRendererCollection CellRenderers { get; } = [];
        public GridColumnDragDropController? GridColumnDragDropController { get; set; }
        public SortColumnDescriptions SortColumnDescriptions { get; } = [];

        /// <summary>
        /// None of these events is raised in this stub, while Syncfusion raises them during
        /// editing, filtering and sorting.
        /// </summary>
        public event EventHandler<CurrentCellBeginEditEventArgs>? CurrentCellBeginEdit;
        public event EventHandler<CurrentCellValidatingEventArgs>? CurrentCellValidating;
        public event EventHandler<GridFilterEventArgs>? FilterChanged;
        public event EventHandler<GridFilterEventArgs>? FilterChanging;
        public event EventHandler<GridFilterItemsPopulatingEventArgs>? FilterItemsPopulating;
        public event EventHandler<GridSortColumnsChangedEventArgs>? SortColumnsChanged;
        public event EventHandler<GridSortColumnsChangingEventArgs>? SortColumnsChanging;

        public void ClearFilters() => throw StandIn.Missing();
        public void ScrollInView(RowColumnIndex rowColumnIndex) => throw StandIn.Missing();
        public void MoveCurrentCell(RowColumnIndex rowColumnIndex, bool needToClearSelection = true) => throw StandIn.Missing();
        /// <summary>
        /// Dispose does nothing here, while Syncfusion's releases the grid's resources.
        /// </summary>
        public void Dispose() { }
    }

    public class Columns : ObservableCollection<GridColumn> { }

    public class SortColumnDescription
    {
        public string ColumnName { get; set; } = "";
        public ListSortDirection SortDirection { get; set; }
    }

    public class SortColumnDescriptions : ObservableCollection<SortColumnDescription> { }

    public abstract class GridColumnBase : DependencyObject
    {
        public static readonly DependencyProperty AllowEditingProperty = DependencyProperty.Register(nameof(AllowEditing), typeof(bool), typeof(GridColumnBase));
        public static readonly DependencyProperty HeaderTextProperty = DependencyProperty.Register("HeaderText", typeof(string), typeof(GridColumnBase));
        public static readonly DependencyProperty IsHiddenProperty = DependencyProperty.Register(nameof(IsHidden), typeof(bool), typeof(GridColumnBase));
        public static readonly DependencyProperty MinimumWidthProperty = DependencyProperty.Register("MinimumWidth", typeof(double), typeof(GridColumnBase));
        public static readonly DependencyProperty MaximumWidthProperty = DependencyProperty.Register("MaximumWidth", typeof(double), typeof(GridColumnBase));
        public static readonly DependencyProperty WidthProperty = DependencyProperty.Register("Width", typeof(double), typeof(GridColumnBase));

        public string MappingName { get; set; } = "";
        public bool IsHidden { get => (bool)GetValue(IsHiddenProperty); set => SetValue(IsHiddenProperty, value); }
        public bool AllowEditing { get => (bool)GetValue(AllowEditingProperty); set => SetValue(AllowEditingProperty, value); }
        public DataTemplate? CellTemplate { get; set; }
        public BindingBase? DisplayBinding { get; set; }
        public BindingBase? ValueBinding { get; set; }
        public bool SetCellBoundValue { get; set; }
    }

    public abstract class GridColumn : GridColumnBase
    {
        public static readonly DependencyProperty ColumnSizerProperty = DependencyProperty.Register("ColumnSizer", typeof(GridLengthUnitType), typeof(GridColumn));

        public bool AllowFiltering { get; set; }
        public bool AllowSorting { get; set; }
        public Style? CellStyle { get; set; }
        public Type? ColumnMemberType { get; set; }
        public bool ShowHeaderToolTip { get; set; }
        public TextAlignment TextAlignment { get; set; }
        public ObservableCollection<FilterPredicate> FilterPredicates { get; } = [];
    }

    public class GridTextColumn : GridColumn { }

    public class GridNumericColumn : GridColumn
    {
        public int NumberDecimalDigits { get; set; }
        public string NumberDecimalSeparator { get; set; } = "";
        public string NumberGroupSeparator { get; set; } = "";
        public Int32Collection? NumberGroupSizes { get; set; }
    }

    public class GridDateTimeColumn : GridColumn
    {
        public Syncfusion.Windows.Shared.DateTimePattern Pattern { get; set; }
        public string CustomPattern { get; set; } = "";
    }

    public class GridCheckBoxColumn : GridColumn
    {
        public bool IsThreeState { get; set; }
    }

    public class GridTemplateColumn : GridColumn
    {
        public DataTemplate? EditTemplate { get; set; }
    }

    public class GridComboBoxColumn : GridColumn
    {
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(GridComboBoxColumn));
        public static readonly DependencyProperty DisplayMemberPathProperty = DependencyProperty.Register("DisplayMemberPath", typeof(string), typeof(GridComboBoxColumn));
        public static readonly DependencyProperty SelectedValuePathProperty = DependencyProperty.Register("SelectedValuePath", typeof(string), typeof(GridComboBoxColumn));
    }

    public class GridCell : FrameworkElement { }

    public class VirtualizingCellsControl : Control { }

    public class DataRowBase
    {
        /// <summary>
        /// RowData stays null in this stub, while Syncfusion sets it to the row's item.
        /// </summary>
        public object? RowData { get; }
    }

    public class DataColumnBase
    {
        /// <summary>
        /// Every property here keeps its default, and GridColumn is null despite its null-forgiving
        /// initializer, while Syncfusion fills these for each cell.
        /// </summary>
        public GridColumn GridColumn { get; } = null!;
        public FrameworkElement? Element { get; }
        public FrameworkElement? ColumnElement { get; }
        public bool IsEditing { get; }
        public int RowIndex { get; }
    }

    public static class VisualContainer
    {
        public static readonly DependencyProperty WantsMouseInputProperty = DependencyProperty.RegisterAttached("WantsMouseInput", typeof(bool), typeof(VisualContainer));
    }

    public static class FocusManagerHelper
    {
        public static readonly DependencyProperty WantsKeyInputProperty = DependencyProperty.RegisterAttached("WantsKeyInput", typeof(bool), typeof(FocusManagerHelper));
        public static void SetWantsKeyInput(DependencyObject element, bool value) => element.SetValue(WantsKeyInputProperty, value);
    }

    public class CurrentCellManager
    {
        public DataColumnBase? CurrentCell { get; }
        public bool HasCurrentCell { get; }
        public bool BeginEdit() => throw StandIn.Missing();
        public bool EndEdit(bool canCommit = true) => throw StandIn.Missing();
    }

    /// <summary>
    /// The grid argument is ignored in this stub, while Syncfusion's controller keeps it as
    /// DataGrid.
    /// </summary>
    public class GridSelectionController(SfDataGrid dataGrid)
    {
        public CurrentCellManager CurrentCellManager { get; } = new();
        protected virtual bool HandleKeyDown(KeyEventArgs args) => throw StandIn.Missing();
    }

    public class GridFilterControl : Control
    {
        public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(nameof(IsOpen), typeof(bool), typeof(GridFilterControl));
        public static readonly DependencyProperty FilterModeProperty = DependencyProperty.Register("FilterMode", typeof(FilterMode), typeof(GridFilterControl));
        public bool IsOpen { get => (bool)GetValue(IsOpenProperty); set => SetValue(IsOpenProperty, value); }
    }

    public class FilterElement
    {
        public object? ActualValue { get; set; }
        public bool IsSelected { get; set; }
    }

    public class CurrentCellBeginEditEventArgs : EventArgs
    {
        public RowColumnIndex RowColumnIndex { get; set; }
        public GridColumn Column { get; set; } = null!;
        public bool Cancel { get; set; }
    }

    public class CurrentCellValidatingEventArgs : EventArgs
    {
        public object? RowData { get; set; }
        public bool IsValid { get; set; }
        public string ErrorMessage { get; set; } = "";
    }

    public class GridFilterEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public class GridSortColumnsChangingEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public class GridSortColumnsChangedEventArgs : EventArgs { }

    public class GridFilterItemsPopulatingEventArgs : EventArgs
    {
        public bool Handled { get; set; }
        public IEnumerable<FilterElement>? ItemsSource { get; set; }
        public GridFilterControl FilterControl { get; set; } = null!;
        public GridColumn Column { get; set; } = null!;
    }

    public class GridColumnDragDropController
    {
        public void Dispose() { }
    }

    public class GridColumnChooserController(SfDataGrid dataGrid, ColumnChooser chooser) : GridColumnDragDropController
    {
        public bool AllowHidingForFinalColumn { get; set; }
    }

    public class ColumnChooser : Window
    {
        /// <summary>
        /// Throws NotSupportedException here, unlike Syncfusion, which creates the chooser window
        /// for the grid.
        /// </summary>
        public ColumnChooser(SfDataGrid dataGrid) => throw StandIn.Missing();
        public string WaterMarkText { get; set; } = "";
    }

    public static class GridIndexResolver
    {
        /// <summary>
        /// Each resolver throws here instead of mapping between row, record and column indexes as
        /// Syncfusion does.
        /// </summary>
        public static int ResolveToRecordIndex(SfDataGrid dataGrid, int rowIndex) => throw StandIn.Missing();
        public static int ResolveToRowIndex(SfDataGrid dataGrid, object data) => throw StandIn.Missing();
        public static int ResolveToStartColumnIndex(SfDataGrid dataGrid) => throw StandIn.Missing();
    }

    public static class GridResourceWrapper
    {
        /// <summary>
        /// SetResources does nothing here, while Syncfusion loads the grid's localized strings from
        /// the given assembly.
        /// </summary>
        public static void SetResources(Assembly assembly, string @namespace) { }
    }

    /// <summary>
    /// The load action is ignored and the loading members throw in this stub, while Syncfusion
    /// calls the action to fetch more items.
    /// </summary>
    public class IncrementalList<T>(Action<uint, int> loadMoreItemsAction) : ObservableCollection<T>
    {
        public int MaxItemCount { get; set; }
        public bool HasMoreItems => throw StandIn.Missing();
        public void LoadItems(IEnumerable<T> items) => throw StandIn.Missing();
        public Task LoadMoreItemsAsync(uint count) => throw StandIn.Missing();
    }
}
