/*
 * A Syncfusion ComboBoxAdv that lets ComboBoxItem children placed directly in Items select
 * themselves on a left mouse press. Items are wired on Loaded and after every items change.
 * SelectionUpdated subscribes to the routed SelectionChanged event, and the style comes from the
 * Appearance key, or from the ComboBox type key when Appearance is null.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Syncfusion.Windows.Tools.Controls;

namespace DorleRa.Shared.Forms;

public sealed class FormComboBox : ComboBoxAdv
{
    private string _appearance;

    static FormComboBox() => FormControlPresentation.InitializeLicense();

    public FormComboBox()
    {
        DefaultStyleKey = typeof(ComboBoxAdv);
        Loaded += (_, _) => WireNativeItems();
    }

    protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
    {
        base.OnItemsChanged(e);
        WireNativeItems();
    }

    private void WireNativeItems()
    {
        foreach (var item in Items.OfType<ComboBoxItem>())
        {
            // Removing before adding keeps one handler per item however often the items are
            // rewired.
            item.PreviewMouseLeftButtonDown -= SelectNativeItem;
            item.PreviewMouseLeftButtonDown += SelectNativeItem;
        }
    }

    private void SelectNativeItem(object sender, MouseButtonEventArgs e)
    {
        // Presses on a disabled combo box or on a disabled item are ignored.
        if (!IsEnabled || sender is not ComboBoxItem item || !item.IsEnabled) return;
        SelectedItem = item;
        IsDropDownOpen = false;
        Focus();
        // Marks the press handled so later mouse-down handlers for it do not run.
        e.Handled = true;
    }

    public event SelectionChangedEventHandler? SelectionUpdated
    {
        add => AddHandler(ComboBox.SelectionChangedEvent, value);
        remove => RemoveHandler(ComboBox.SelectionChangedEvent, value);
    }

    public string Appearance
    {
        get => _appearance;
        // A null Appearance falls back to the implicit ComboBox style key.
        set { _appearance = value; if (IsInitialized) FormControlPresentation.Apply(this, (object?)value ?? typeof(ComboBox)); }
    }

    protected override void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);
        FormControlPresentation.Apply(this, (object?)Appearance ?? typeof(ComboBox));
    }
}
