/*
 * Ties cancellation of grid reads, and the grid's factory state, to the window that hosts the
 * element. ReadToken gives each element one token, which is cancelled when that window closes or
 * when Release walks a tree containing the element. Track(DataGrid) releases the grid through
 * ReadOnlyGridFactory when a window it was loaded into closes. Both subscribe on Loaded as well as
 * at once, because Window.GetWindow returns null until the element sits in a window. Weak tables
 * and weak references keep the Closed handlers from holding elements alive.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorleRa.Shared.Grids;

internal static class GridLifetime
{
    private static readonly ConditionalWeakTable<DataGrid, HashSet<Window>> Owners = new();
    private static readonly ConditionalWeakTable<FrameworkElement, ReadLifetime> Reads = new();

    internal static CancellationToken ReadToken(FrameworkElement owner)
    {
        // Captured per ReadToken call, so only the first Track that finds a window subscribes.
        // Later Loaded events add nothing, even if the element has moved to another window.
        var tracked = false;
        void Track()
        {
            if (!tracked && Window.GetWindow(owner) is { } window)
            {
                tracked = true;
                var weak = new WeakReference<FrameworkElement>(owner);
                window.Closed += (_, _) =>
                {
                    if (weak.TryGetTarget(out var target)) ReleaseReads(target);
                };
            }
        }

        // Repeat calls return the existing token and attach no further handlers.
        if (Reads.TryGetValue(owner, out var existing)) return existing.Token;
        var lifetime = new ReadLifetime();
        Reads.Add(owner, lifetime);
        owner.Loaded += (_, _) => Track();
        Track();
        return lifetime.Token;
    }

    private static void ReleaseReads(FrameworkElement owner)
    {
        if (!Reads.TryGetValue(owner, out var lifetime)) return;
        // The entry is removed before cancelling, so a later ReadToken for the same element
        // creates a fresh, uncancelled token.
        Reads.Remove(owner);
        lifetime.Release();
    }

    internal static void Track(DataGrid grid)
    {
        void Attach()
        {
            // HashSet.Add returns false for a window already recorded, which stops a second Loaded
            // event from subscribing to the same window twice. A different window gets its own
            // handler.
            if (Window.GetWindow(grid) is not { } window || !Owners.GetOrCreateValue(grid).Add(window)) return;
            var weak = new WeakReference<DataGrid>(grid);
            window.Closed += (_, _) =>
            {
                if (!weak.TryGetTarget(out var target)) return;
                ReadOnlyGridFactory.Release(target);
                if (Owners.TryGetValue(target, out var owners))
                {
                    owners.Remove(window);
                    // An empty set is dropped so the table holds no leftover entry for the grid.
                    if (owners.Count == 0) Owners.Remove(target);
                }
            };
        }
        grid.Loaded += (_, _) => Attach();
        Attach();
    }
    internal static void Release(DependencyObject root) => Release(root, []);

    /// <summary>
    /// The visited set stops an element that is reachable through both the visual and the logical
    /// tree from being released twice. All descendants are released before the grid itself.
    /// </summary>
    private static void Release(DependencyObject root, HashSet<DependencyObject> visited)
    {
        if (root is null || !visited.Add(root)) return;
        if (root is FrameworkElement owner) ReleaseReads(owner);
        var children = new List<DependencyObject>();
        if (root is Visual visual) for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++) children.Add(VisualTreeHelper.GetChild(root, i));
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>()) children.Add(child);
        foreach (var child in children) Release(child, visited);
        if (root is DataGrid grid) ReadOnlyGridFactory.Release(grid);
    }
    private sealed class ReadLifetime
    {
        /// <summary>
        /// Set to null on Release, which makes a second Release return without cancelling or
        /// disposing again.
        /// </summary>
        private CancellationTokenSource? _source = new();
        internal CancellationToken Token { get; }

        internal ReadLifetime() => Token = _source!.Token;

        internal void Release()
        {
            var source = _source;
            _source = null;
            if (source is null) return;
            source.Cancel();
            source.Dispose();
        }
    }
}
