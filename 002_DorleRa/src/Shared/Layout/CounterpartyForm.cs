/*
 * Adds two extra regions, Fiscal and Additional, to a content control and keeps each one in the
 * logical tree beside the base content. Both properties share one change callback that moves the
 * logical-child link from the old element to the new one. LogicalChildren then reports the base
 * children followed by whichever regions are set. IsAdditionalExpanded is a plain stored flag that
 * takes no part in this linking.
 */
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace DorleRa.Shared.Layout;

/// <summary>
/// Counterparty form whose fiscal and additional regions are kept as logical children
/// beside the base content.
/// </summary>
public sealed class CounterpartyForm : ContentControl
{
    /// <summary>
    /// Fiscal and Additional share OnRegionChanged. A null value only unlinks the previous element.
    /// </summary>
    public static readonly DependencyProperty FiscalProperty =
        DependencyProperty.Register(
            nameof(Fiscal),
            typeof(FrameworkElement),
            typeof(CounterpartyForm),
            new PropertyMetadata(null, OnRegionChanged));
    public static readonly DependencyProperty AdditionalProperty =
        DependencyProperty.Register(
            nameof(Additional),
            typeof(FrameworkElement),
            typeof(CounterpartyForm),
            new PropertyMetadata(null, OnRegionChanged));
    /// <summary>
    /// Has no change callback, so toggling it never adds or removes logical children.
    /// </summary>
    public static readonly DependencyProperty IsAdditionalExpandedProperty =
        DependencyProperty.Register(
            nameof(IsAdditionalExpanded),
            typeof(bool),
            typeof(CounterpartyForm),
            new PropertyMetadata(false));
    public FrameworkElement? Fiscal
    {
        get => (FrameworkElement?)GetValue(FiscalProperty);
        set => SetValue(FiscalProperty, value);
    }

    public FrameworkElement? Additional
    {
        get => (FrameworkElement?)GetValue(AdditionalProperty);
        set => SetValue(AdditionalProperty, value);
    }

    public bool IsAdditionalExpanded
    {
        get => (bool)GetValue(IsAdditionalExpandedProperty);
        set => SetValue(IsAdditionalExpandedProperty, value);
    }

    protected override IEnumerator LogicalChildren
    {
        get
        {
            // The order is base children first, then Fiscal, then Additional. Unset regions are
            // left out, so with only Additional set the list is the base children plus Additional.
            var children = new List<object>();
            var enumerator = base.LogicalChildren;
            while (enumerator is not null && enumerator.MoveNext())
                children.Add(enumerator.Current);
            if (Fiscal is not null) children.Add(Fiscal);
            if (Additional is not null) children.Add(Additional);
            return children.GetEnumerator();
        }
    }

    /// <summary>
    /// The event args carry the old and new values of whichever property changed. Setting Fiscal
    /// therefore never unlinks the element held in Additional, and the reverse holds too.
    /// </summary>
    private static void OnRegionChanged(DependencyObject owner, DependencyPropertyChangedEventArgs args)
    {
        var form = (CounterpartyForm)owner;
        if (args.OldValue is FrameworkElement oldRegion)
            form.RemoveLogicalChild(oldRegion);
        if (args.NewValue is FrameworkElement region)
            form.AddLogicalChild(region);
    }
}
