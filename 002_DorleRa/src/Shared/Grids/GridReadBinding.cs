/*
 * Attaches a paged, cancellable read source to a DataGrid. LoadAsync drops any existing binding
 * and builds a Syncfusion-backed one, but only when ReadOnlyGridFactory yields an SfDataGrid
 * element. It then stores the binding in a weak table and reloads it. Status, CaptureExport and
 * IsActive all read the stored binding. A load that is replaced or released while it awaits ends
 * in OperationCanceledException, which keeps superseded loads apart from real failures.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using GarviLio.Pro.Core.Lists;
using GarviLio.Pro.Core.Shared;
using DorleRa.Shared.Syncfusion;
using SfDataGrid = Syncfusion.UI.Xaml.Grid.SfDataGrid;

namespace DorleRa.Shared.Grids;

internal static class GridReadBinding
{
    private static readonly ConditionalWeakTable<DataGrid, IBinding> Bindings = new();
    internal static readonly TimeSpan CriteriaDelay = TimeSpan.FromMilliseconds(250);

    internal static async Task<bool> LoadAsync<T>(DataGrid native,
        Func<GridReadQuery, CancellationToken, Task<ReadPage<T>>> read,
        Action<int, bool>? changed = null, Action<Exception>? failed = null,
        Action<IReadOnlyDictionary<string, decimal>>? totalsChanged = null,
        Func<bool>? canChangeCriteria = null)
    {
        // Read before Release clears it. A grid that already had a binding reloads after
        // CriteriaDelay (250 ms), while a first load reloads at once.
        var criteriaDirty = IsActive(native);
        Release(native);
        IBinding? binding = null;
        TryCreate(native, read, changed, failed, totalsChanged, canChangeCriteria, ref binding);
        // No SfDataGrid element means no binding is stored. Any earlier binding has already been
        // released at this point.
        if (binding is null) return false;
        Bindings.Add(native, binding);
        // The filter turns a failure into cancellation only when this binding is no longer the
        // stored one. Otherwise the original exception propagates.
        try { await binding.ReloadAsync(criteriaDirty ? CriteriaDelay : TimeSpan.Zero); }
        catch (Exception) when (!Bindings.TryGetValue(native, out var current) || !ReferenceEquals(current, binding))
        {
            throw new OperationCanceledException();
        }
        // Even a successful reload reports cancellation if another load or a Release replaced this
        // binding during the await.
        if (!Bindings.TryGetValue(native, out var active) || !ReferenceEquals(active, binding))
            throw new OperationCanceledException();
        return true;
    }

    internal static bool IsActive(DataGrid native) => Bindings.TryGetValue(native, out _);

    /// <summary>
    /// Returns null when no binding exists or when its row type is not T.
    /// </summary>
    internal static GridReadExport<T>? CaptureExport<T>(DataGrid native, bool preserveCriteria = true) =>
        Bindings.TryGetValue(native, out var binding) && binding is ISource<T> source
            ? source.CaptureExport(preserveCriteria) : null;

    internal static string? Status(DataGrid native) => Bindings.TryGetValue(native, out var binding)
        ? CountText(binding.Count, binding.HasMore) : null;

    /// <summary>
    /// For example, count 50 with hasMore true formats the Grid.LoadedMoreCount resource. If that
    /// resource is missing or not a string, the pattern "{0}" yields just "50".
    /// </summary>
    internal static string CountText(int count, bool hasMore) => string.Format(UiDisplayFormat.Culture,
        Application.Current.TryFindResource(hasMore
            ? "Grid.LoadedMoreCount" : "Grid.LoadedCount") as string ?? "{0}", count);

    internal static void Release(DataGrid native)
    {
        if (!Bindings.TryGetValue(native, out var binding)) return;
        Bindings.Remove(native);
        binding.Dispose();
    }

    private static void TryCreate<T>(DataGrid native,
        Func<GridReadQuery, CancellationToken, Task<ReadPage<T>>> read,
        Action<int, bool>? changed, Action<Exception>? failed,
        Action<IReadOnlyDictionary<string, decimal>>? totalsChanged,
        Func<bool>? canChangeCriteria, ref IBinding? binding)
    {
        if (ReadOnlyGridFactory.Create(native, typeof(T), null, false).Element is SfDataGrid syncfusion)
            binding = new SyncfusionGridReadBinding<T>(native, syncfusion, read,
                changed, failed, totalsChanged, canChangeCriteria);
    }

    internal interface IBinding : IDisposable
    {
        Task ReloadAsync(TimeSpan delay = default);
        int Count { get; }
        bool HasMore { get; }
    }

    internal interface ISource<T> { GridReadExport<T> CaptureExport(bool preserveCriteria); }
}
