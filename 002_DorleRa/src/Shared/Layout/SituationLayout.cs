/*
 * Headered content control with three element regions, Feedback, Summary and Footer, and a section
 * title string that defaults to empty. Each region passes through OnRegionChanged, which hands
 * logical ownership from the old element to the new one. LogicalChildren lists the base children
 * followed by the regions in that order.
 */
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace DorleRa.Shared.Layout;

public sealed class SituationLayout : HeaderedContentControl
{
    public static readonly DependencyProperty FeedbackProperty = DependencyProperty.Register(
        nameof(Feedback),
        typeof(FrameworkElement),
        typeof(SituationLayout),
        new PropertyMetadata(null, OnRegionChanged));

    public static readonly DependencyProperty SummaryProperty = DependencyProperty.Register(
        nameof(Summary),
        typeof(FrameworkElement),
        typeof(SituationLayout),
        new PropertyMetadata(null, OnRegionChanged));

    public static readonly DependencyProperty FooterProperty = DependencyProperty.Register(
        nameof(Footer),
        typeof(FrameworkElement),
        typeof(SituationLayout),
        new PropertyMetadata(null, OnRegionChanged));

    /// <summary>
    /// The default is empty rather than null, so a binding to it always gets a string.
    /// </summary>
    public static readonly DependencyProperty SectionTitleProperty = DependencyProperty.Register(
        nameof(SectionTitle),
        typeof(string),
        typeof(SituationLayout),
        new PropertyMetadata(string.Empty));

    public FrameworkElement Feedback
    {
        get => (FrameworkElement)GetValue(FeedbackProperty);
        set => SetValue(FeedbackProperty, value);
    }

    public FrameworkElement Summary
    {
        get => (FrameworkElement)GetValue(SummaryProperty);
        set => SetValue(SummaryProperty, value);
    }

    public FrameworkElement Footer
    {
        get => (FrameworkElement)GetValue(FooterProperty);
        set => SetValue(FooterProperty, value);
    }

    public string SectionTitle
    {
        get => (string)GetValue(SectionTitleProperty);
        set => SetValue(SectionTitleProperty, value);
    }

    /// <summary>
    /// Rebuilt on each read from the current property values. An unset region is skipped, so
    /// between zero and three regions follow the base children.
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

            if (Summary is not null)
            {
                children.Add(Summary);
            }

            if (Footer is not null)
            {
                children.Add(Footer);
            }

            return children.GetEnumerator();
        }
    }

    /// <summary>
    /// Both sides are checked for a FrameworkElement, so clearing a region only removes and setting
    /// one on an empty region only adds.
    /// </summary>
    private static void OnRegionChanged(DependencyObject owner, DependencyPropertyChangedEventArgs args)
    {
        var me = (SituationLayout)owner;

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
