/*
 * Headered content control for list pages with feedback and footer element regions plus toolbar
 * and footer presentation settings. Both heights default to Auto, the toolbar's horizontal scroll
 * bar visibility defaults to Auto, and both frame styles default to null. Feedback and Footer
 * become logical children through OnRegionChanged, and LogicalChildren lists them after the base
 * children.
 */
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using WpfBinding = System.Windows.Data.Binding;

namespace DorleRa.Shared.Layout;

public sealed class ListPageLayout : HeaderedContentControl
{
    public static readonly DependencyProperty FeedbackProperty = DependencyProperty.Register(
        nameof(Feedback),
        typeof(FrameworkElement),
        typeof(ListPageLayout),
        new PropertyMetadata(null, OnRegionChanged));

    public static readonly DependencyProperty FooterProperty = DependencyProperty.Register(
        nameof(Footer),
        typeof(FrameworkElement),
        typeof(ListPageLayout),
        new PropertyMetadata(null, OnRegionChanged));

    public static readonly DependencyProperty ToolbarHeightProperty = DependencyProperty.Register(
        nameof(ToolbarHeight),
        typeof(GridLength),
        typeof(ListPageLayout),
        new PropertyMetadata(GridLength.Auto));

    /// <summary>
    /// Defaults to Auto, the ScrollBarVisibility value that shows the bar only when content
    /// overflows.
    /// </summary>
    public static readonly DependencyProperty ToolbarHorizontalScrollBarVisibilityProperty = DependencyProperty.Register(
        nameof(ToolbarHorizontalScrollBarVisibility),
        typeof(ScrollBarVisibility),
        typeof(ListPageLayout),
        new PropertyMetadata(ScrollBarVisibility.Auto));

    /// <summary>
    /// A null default means that no explicit style is set on the frame.
    /// </summary>
    public static readonly DependencyProperty ToolbarFrameStyleProperty = DependencyProperty.Register(
        nameof(ToolbarFrameStyle),
        typeof(Style),
        typeof(ListPageLayout),
        new PropertyMetadata(null));

    public static readonly DependencyProperty FooterFrameStyleProperty = DependencyProperty.Register(
        nameof(FooterFrameStyle),
        typeof(Style),
        typeof(ListPageLayout),
        new PropertyMetadata(null));

    public static readonly DependencyProperty FooterHeightProperty = DependencyProperty.Register(
        nameof(FooterHeight),
        typeof(GridLength),
        typeof(ListPageLayout),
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

    public GridLength ToolbarHeight
    {
        get => (GridLength)GetValue(ToolbarHeightProperty);
        set => SetValue(ToolbarHeightProperty, value);
    }

    public ScrollBarVisibility ToolbarHorizontalScrollBarVisibility
    {
        get => (ScrollBarVisibility)GetValue(ToolbarHorizontalScrollBarVisibilityProperty);
        set => SetValue(ToolbarHorizontalScrollBarVisibilityProperty, value);
    }

    public Style ToolbarFrameStyle
    {
        get => (Style)GetValue(ToolbarFrameStyleProperty);
        set => SetValue(ToolbarFrameStyleProperty, value);
    }

    public Style FooterFrameStyle
    {
        get => (Style)GetValue(FooterFrameStyleProperty);
        set => SetValue(FooterFrameStyleProperty, value);
    }

    public GridLength FooterHeight
    {
        get => (GridLength)GetValue(FooterHeightProperty);
        set => SetValue(FooterHeightProperty, value);
    }

    /// <summary>
    /// Enumerates the base children, then Feedback, then Footer, skipping unset ones. The list is
    /// rebuilt on every read, so it always reflects the current values.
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
    /// Shared by Feedback and Footer: it detaches the previous element as a logical child and
    /// attaches the new one. A null old or new value is skipped, so clearing a region only
    /// detaches, and filling an empty one only attaches.
    /// </summary>
    private static void OnRegionChanged(DependencyObject owner, DependencyPropertyChangedEventArgs args)
    {
        var me = (ListPageLayout)owner;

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
