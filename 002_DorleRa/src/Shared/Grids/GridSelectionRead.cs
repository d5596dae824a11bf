/*
 * Runs an async load tied to the grid's selected row and discards the result if the selection
 * moves while it runs. One CancellationTokenSource per grid sits in a weak table, so a new read or
 * a Release cancels the read before it.
 */
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace DorleRa.Shared.Grids;

internal static class GridSelectionRead
{
    private static readonly ConditionalWeakTable<DataGrid, CancellationTokenSource> Pending = [];
    internal static async Task<T?> ReadAsync<T>(DataGrid grid, Func<CancellationToken, Task<T>> read) where T : class
    {
        // Cancels any earlier read and empties its slot, so the Add below finds no existing key.
        Release(grid);
        var selected = grid.SelectedItem;
        if (selected == null) return null;
        using var cancellation = new CancellationTokenSource();
        Pending.Add(grid, cancellation);
        SelectionChangedEventHandler changed = (_, _) => { if (!ReferenceEquals(grid.SelectedItem, selected)) cancellation.Cancel(); };
        grid.SelectionChanged += changed;
        try
        {
            var result = await read(cancellation.Token);
            // Selection can move away and back during the await, so identity is checked again
            // against the captured item.
            return cancellation.IsCancellationRequested || !ReferenceEquals(grid.SelectedItem, selected) ? null : result;
        }
        catch (Exception) when (cancellation.IsCancellationRequested) { return null; }
        finally
        {
            grid.SelectionChanged -= changed;
            // A newer read may already own the slot, so only this read's own entry is removed.
            if (Pending.TryGetValue(grid, out var pending) && ReferenceEquals(pending, cancellation)) Pending.Remove(grid);
        }
    }
    internal static void Release(DataGrid grid)
    {
        if (!Pending.TryGetValue(grid, out var cancellation)) return;
        Pending.Remove(grid); cancellation.Cancel();
    }
}
