/*
 * Abstracts grids behind a provider choice, routing modes and layered adapter interfaces. The
 * editable adapter extends the read-only one by adding edit commits and cell focusing. Column
 * choosing is a separate interface that takes an anchor element and a callback run when it closes.
 */
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace DorleRa.Shared.Grids;

internal enum GridProvider
{
    Native,
    Syncfusion
}

public enum GridRoutingMode
{
    NativeEditor,
    ReadOnly,
    BoundEditor,
    LifecycleEditor
}

internal interface IReadOnlyGridAdapter
{
    FrameworkElement Element { get; }

    IEnumerable? ItemsSource { get; set; }

    object? SelectedItem { get; set; }

    void SelectFirst();

    bool IsVisible(object item);

    int VisibleCount { get; }

    void ClearColumnFilters();

    event EventHandler? SelectionChanged;

    event EventHandler? RowActivated;
}

internal interface IEditableGridAdapter : IReadOnlyGridAdapter
{
    bool Commit(DataGridEditingUnit unit, bool exitEditingMode);

    /// <summary>
    /// The nullable return means callers must handle no element being focused.
    /// </summary>
    FrameworkElement? FocusCell(object item, DataGridColumn column, bool beginEdit);
}

internal interface IGridColumnChooser
{
    void ShowColumnChooser(FrameworkElement anchor, Action closed);
}
