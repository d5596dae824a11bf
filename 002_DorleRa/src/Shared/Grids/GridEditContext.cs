using System.Windows;
using System.Windows.Controls;

namespace DorleRa.Shared.Grids;

/// <summary>Couples a grid cell's row and column with its editor and edit action.</summary>
internal sealed record GridEditContext(
    object Row,
    DataGridColumn Column,
    FrameworkElement Editor,
    DataGridEditAction Action)
{
    /// <summary>
    /// Row holds the edited row's bound item, not the DataGridRow. Editor is the cell's editing
    /// element.
    /// </summary>
    internal static GridEditContext From(DataGridCellEditEndingEventArgs args)
        => new(args.Row.Item, args.Column, args.EditingElement, args.EditAction);
}
