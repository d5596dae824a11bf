/*
 * Edits thermal ticket settings through combo boxes, check boxes and a footer text box. Apply
 * pushes a settings value into the controls and Value reads a new one back. ValueChanged fires on
 * user edits but not while Apply is filling the controls.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GarviLio.Pro.Core.Settings;

namespace DorleRa.Settings;

public partial class ThermalTicketEditor : UserControl
{
    private bool _applying;

    public event EventHandler ValueChanged;

    public ThermalTicketEditor()
    {
        InitializeComponent();
        WidthBox.ItemsSource = new[] { 80, 58 };
        // Range gives margins 2 to 8, fonts 9 to 14 and feed 0 to 15. The lists must be set before
        // Apply so that its selections can match.
        MarginBox.ItemsSource = Enumerable.Range(2, 7).ToArray();
        FontBox.ItemsSource = Enumerable.Range(9, 6).ToArray();
        FeedBox.ItemsSource = Enumerable.Range(0, 16).ToArray();
        Apply(new ThermalTicketSettings(80, 4, 11, 6, true, true, true, null));
    }

    /// <summary>
    /// Whitespace-only footer text becomes null and any other text is trimmed; an unset check box
    /// reads as false.
    /// </summary>
    public ThermalTicketSettings Value => new(
        (int)WidthBox.SelectedItem,
        (int)MarginBox.SelectedItem,
        (int)FontBox.SelectedItem,
        (int)FeedBox.SelectedItem,
        PaymentBox.IsChecked ?? false,
        TimeBox.IsChecked ?? false,
        FooterBox.IsChecked ?? false,
        string.IsNullOrWhiteSpace(FooterTextBox.Text) ? null : FooterTextBox.Text.Trim());

    public void Apply(ThermalTicketSettings settings)
    {
        // Set while the controls are filled, so each change handler returns early instead of
        // raising ValueChanged once per control.
        _applying = true;
        WidthBox.SelectedItem = settings.PaperWidthMm;
        MarginBox.SelectedItem = settings.SideMarginMm;
        FontBox.SelectedItem = settings.FontSize;
        FeedBox.SelectedItem = settings.BottomFeedMm;
        PaymentBox.IsChecked = settings.ShowPaymentDetails;
        TimeBox.IsChecked = settings.ShowDocumentTime;
        FooterBox.IsChecked = settings.ShowFooter;
        FooterTextBox.Text = settings.FooterText ?? "";
        _applying = false;
    }

    private void Selection_Changed(object sender, SelectionChangedEventArgs e) => Changed(sender, e);
    private void Text_Changed(object sender, TextChangedEventArgs e) => Changed(sender, e);

    private void Changed(object sender, RoutedEventArgs e)
    {
        if (_applying)
            return;
        ValueChanged?.Invoke(this, EventArgs.Empty);
    }
}
