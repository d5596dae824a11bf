/*
 * Headered content control with feedback and footer element regions and two GridLength heights for
 * the header and footer, both Auto by default. Setting Feedback or Footer moves logical ownership
 * from the old element to the new one through OnRegionChanged. LogicalChildren then lists both
 * regions after the base children, so they stay in the logical tree.
 */
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using WpfBinding = System.Windows.Data.Binding;

namespace DorleRa.Shared.Layout;

public sealed class FormLayout : HeaderedContentControl
{
    public static readonly DependencyProperty FeedbackProperty = DependencyProperty.Register(
        nameof(Feedback),
        typeof(FrameworkElement),
        typeof(FormLayout),
        new PropertyMetadata(null, OnRegionChanged));

    public static readonly DependencyProperty FooterProperty = DependencyProperty.Register(
        nameof(Footer),
        typeof(FrameworkElement),
        typeof(FormLayout),
        new PropertyMetadata(null, OnRegionChanged));

    /// <summary>
    /// This class never reads either height itself; they are plain values that default to Auto.
    /// </summary>
    public static readonly DependencyProperty HeaderHeightProperty = DependencyProperty.Register(
        nameof(HeaderHeight),
        typeof(GridLength),
        typeof(FormLayout),
        new PropertyMetadata(GridLength.Auto));

    public static readonly DependencyProperty FooterHeightProperty = DependencyProperty.Register(
        nameof(FooterHeight),
        typeof(GridLength),
        typeof(FormLayout),
        new PropertyMetadata(GridLength.Auto));

    public FrameworkElement Feedback
    {
        get => (FrameworkElement)GetValue(FeedbackProperty);
        set => SetValue(FeedbackProperty, value);
    }

    public FrameworkElement Footer
    {
        get => (FrameworkElement)GetValue(FooterProperty);
        set => SetValue(FooterProperty, value);
    }

    public GridLength HeaderHeight
    {
        get => (GridLength)GetValue(HeaderHeightProperty);
        set => SetValue(HeaderHeightProperty, value);
    }

    public GridLength FooterHeight
    {
        get => (GridLength)GetValue(FooterHeightProperty);
        set => SetValue(FooterHeightProperty, value);
    }

    /// <summary>
    /// The order is base children, then Feedback, then Footer, and any unset region is left out.
    /// The list is rebuilt on every read.
    /// </summary>
    protected override IEnumerator LogicalChildren
    {
        get
        {
            var children = new List<object>();
            IEnumerator baseChildren = base.LogicalChildren;
            while (baseChildren is not null && baseChildren.MoveNext())
            {
                children.Add(baseChildren.Current);
            }

            if (Feedback is not null)
            {
                children.Add(Feedback);
            }

            if (Footer is not null)
            {
                children.Add(Footer);
            }

            return children.GetEnumerator();
        }
    }

    /// <summary>
    /// Handles both regions. The old element, if any, is removed as a logical child before the new
    /// one is added, so replacing Footer never leaves two footers parented here.
    /// </summary>
    private static void OnRegionChanged(DependencyObject owner, DependencyPropertyChangedEventArgs args)
    {
        var me = (FormLayout)owner;

        if (args.OldValue is FrameworkElement oldContent)
        {
            me.RemoveLogicalChild(oldContent);
        }

        if (args.NewValue is FrameworkElement newContent)
        {
            me.AddLogicalChild(newContent);
        }
    }
}
