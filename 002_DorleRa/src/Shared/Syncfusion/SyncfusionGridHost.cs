/*
 * Swaps a native DataGrid in its parent for a Grid host that holds both the native grid and a
 * replacement visual, copying the layout slot so the host takes the grid's place. CanAttach
 * accepts exactly the parent kinds that Attach can rewire.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorleRa.Shared.Syncfusion;

internal static class SyncfusionGridHost
{
    internal static bool CanAttach(DataGrid native) => native.Parent is Panel or ContentControl or Decorator;

    internal static void Attach(DataGrid native, FrameworkElement visual)
    {
        var host = new Grid();
        Grids.GridEditing.BindReadOnly(host, native);
        foreach (var property in new[] { FrameworkElement.MarginProperty, FrameworkElement.WidthProperty, FrameworkElement.HeightProperty, FrameworkElement.MinWidthProperty, FrameworkElement.MinHeightProperty, FrameworkElement.MaxWidthProperty, FrameworkElement.MaxHeightProperty, FrameworkElement.HorizontalAlignmentProperty, FrameworkElement.VerticalAlignmentProperty })
            System.Windows.Data.BindingOperations.SetBinding(host, property, new System.Windows.Data.Binding(property.Name) { Source = native });
        if (native.Parent is Panel parent)
        {
            var index = parent.Children.IndexOf(native);
            // Attached layout properties are copied so the host takes the same cell or dock side
            // in the parent panel.
            Grid.SetRow(host, Grid.GetRow(native)); Grid.SetColumn(host, Grid.GetColumn(native));
            Grid.SetRowSpan(host, Grid.GetRowSpan(native)); Grid.SetColumnSpan(host, Grid.GetColumnSpan(native));
            DockPanel.SetDock(host, DockPanel.GetDock(native));
            // Inserting at the same index keeps the position in stacking or docking order. The
            // grid must leave its parent before the host can add it as a child.
            parent.Children.RemoveAt(index); parent.Children.Insert(index, host);
        }
        else if (native.Parent is ContentControl content) content.Content = host;
        else if (native.Parent is Decorator { } decorator) decorator.Child = host;
        else throw new InvalidOperationException("syncfusion_grid_parent_unsupported");
        // The visual is added last, so it draws above the native grid in the host.
        host.Children.Add(native); host.Children.Add(visual);
        // The native grid stays in the tree as the selection source but is collapsed.
        native.Visibility = Visibility.Collapsed;
    }
}
