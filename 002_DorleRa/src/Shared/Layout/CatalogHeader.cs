/*
 * Makes the element in Actions part of the header's logical tree, although it is neither the
 * header nor the content. The change callback links and unlinks it, and LogicalChildren lists it,
 * so logical-tree walks reach it.
 */
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace DorleRa.Shared.Layout;

/// <summary>
/// Catalog header that keeps its actions as logical children.
/// </summary>
public sealed class CatalogHeader : HeaderedContentControl
{
    /// <summary>
    /// Changes go through OnActionsChanged, which moves the logical-child link from the old element
    /// to the new one. Setting null only removes the link.
    /// </summary>
    public static readonly DependencyProperty ActionsProperty =
        DependencyProperty.Register(
            nameof(Actions),
            typeof(FrameworkElement),
            typeof(CatalogHeader),
            new PropertyMetadata(null, OnActionsChanged));

    public FrameworkElement? Actions
    {
        get => (FrameworkElement?)GetValue(ActionsProperty);
        set => SetValue(ActionsProperty, value);
    }

    protected override IEnumerator LogicalChildren
    {
        get
        {
            // Copies the base enumeration (which may be null) into a list and appends Actions
            // last, matching what the change callback registered.
            var children = new List<object>();
            var inherited = base.LogicalChildren;
            while (inherited is not null && inherited.MoveNext())
                children.Add(inherited.Current);
            if (Actions is not null)
                children.Add(Actions);

            return children.GetEnumerator();
        }
    }

    private static void OnActionsChanged(DependencyObject owner, DependencyPropertyChangedEventArgs args)
    {
        var catalog = (CatalogHeader)owner;
        // Removal runs before adding, so swapping one element for another leaves only the new one
        // linked. A value that is not a FrameworkElement is skipped.
        if (args.OldValue is FrameworkElement oldActions)
            catalog.RemoveLogicalChild(oldActions);
        if (args.NewValue is FrameworkElement actions)
            catalog.AddLogicalChild(actions);
    }
}
