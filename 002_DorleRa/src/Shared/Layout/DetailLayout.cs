/*
 * Content control that adds a title, a footer and a close action. CloseCommand, handled by a
 * binding made in the constructor, raises the bubbling CloseRequested event only while
 * ShowCloseButton is true and the control is enabled. When the footer element is set, it is
 * registered as a logical child and enumerated after the base children, so it joins the logical
 * tree.
 */
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WpfBinding = System.Windows.Data.Binding;

namespace DorleRa.Shared.Layout;

public sealed class DetailLayout : HeaderedContentControl
{
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(nameof(Title), typeof(string), typeof(DetailLayout), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty ShowCloseButtonProperty = DependencyProperty.Register(
        nameof(ShowCloseButton),
        typeof(bool),
        typeof(DetailLayout),
        new PropertyMetadata(true));

    public static readonly DependencyProperty FooterProperty = DependencyProperty.Register(
        nameof(Footer),
        typeof(FrameworkElement),
        typeof(DetailLayout),
        new PropertyMetadata(null, OnFooterChanged));

    public static readonly RoutedEvent CloseRequestedEvent = EventManager.RegisterRoutedEvent(
        nameof(CloseRequested),
        RoutingStrategy.Bubble,
        typeof(RoutedEventHandler),
        typeof(DetailLayout));

    public static readonly RoutedCommand CloseCommand = new(nameof(CloseCommand), typeof(DetailLayout));

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public bool ShowCloseButton
    {
        get => (bool)GetValue(ShowCloseButtonProperty);
        set => SetValue(ShowCloseButtonProperty, value);
    }

    public FrameworkElement Footer
    {
        get => (FrameworkElement)GetValue(FooterProperty);
        set => SetValue(FooterProperty, value);
    }

    public event RoutedEventHandler CloseRequested
    {
        add => AddHandler(CloseRequestedEvent, value);
        remove => RemoveHandler(CloseRequestedEvent, value);
    }

    /// <summary>
    /// The binding on the control itself handles CloseCommand routed from inside its tree. Both
    /// handlers mark the event handled, so it stops here instead of reaching an outer binding.
    /// </summary>
    public DetailLayout()
    {
        CommandBindings.Add(
            new CommandBinding(
                CloseCommand,
                executed: (_, e) =>
                {
                    // Execution rechecks the canExecute condition, since Execute can be invoked
                    // without consulting it.
                    if (ShowCloseButton && IsEnabled)
                    {
                        RaiseEvent(new RoutedEventArgs(CloseRequestedEvent, this));
                    }

                    e.Handled = true;
                },
                canExecute: (_, e) =>
                {
                    e.CanExecute = ShowCloseButton && IsEnabled;
                    e.Handled = true;
                }));
    }

    /// <summary>
    /// Copies the base children, then adds the footer, so an element parented only through Footer
    /// still appears when the logical tree is walked.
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

            if (Footer is not null)
            {
                children.Add(Footer);
            }

            return children.GetEnumerator();
        }
    }

    /// <summary>
    /// Moves logical parenthood from the old footer to the new one; a null value on either side is
    /// skipped.
    /// </summary>
    private static void OnFooterChanged(DependencyObject owner, DependencyPropertyChangedEventArgs args)
    {
        var me = (DetailLayout)owner;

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
