/*
 * Observable list keeping rows that match isEntry in front: such rows insert at index 0, and other
 * inserts at the front land just after a leading entry.
 */
using System;
using System.Collections.ObjectModel;

namespace DorleRa.Shared.Grids;

internal sealed class DocumentEntryRows<T>(Func<T, bool> isEntry) : ObservableCollection<T>
{
    protected override void InsertItem(int index, T item)
        => base.InsertItem(isEntry(item) ? 0 : index == 0 && Count > 0 && isEntry(this[0]) ? 1 : index, item);

    /// <summary>
    /// A found entry is swapped in place through SetItem, which skips the InsertItem redirect;
    /// otherwise nextEntry is added, and line is appended in both cases.
    /// </summary>
    internal void ReplaceEntry(T entry, T line, T nextEntry)
    {
        var entryIndex = IndexOf(entry);
        if (entryIndex < 0)
        {
            Add(nextEntry);
        }
        else
        {
            SetItem(entryIndex, nextEntry);
        }
        Add(line);
    }
}
