using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace DorleRa.Shared;

/// <summary>
/// Wraps a PasswordBox with a toggle that shows the password in plain text; edits made while it is
/// shown go back to the PasswordBox.
/// </summary>
public sealed class PasswordField : ContentControl
{
    private TextBox? _plain;
    private ToggleButton? _toggle;

    public PasswordField()
    {
        var toggle = new FrameworkElementFactory(typeof(ToggleButton), "PART_Toggle");
        toggle.SetValue(DockPanel.DockProperty, Dock.Right);
        toggle.SetValue(ContentProperty, "\uE7B3");
        toggle.SetValue(FontFamilyProperty, new FontFamily("Segoe MDL2 Assets"));
        toggle.SetValue(WidthProperty, 30.0);
        toggle.SetValue(FocusableProperty, false);
        var plain = new FrameworkElementFactory(typeof(TextBox), "PART_Plain");
        plain.SetValue(VisibilityProperty, Visibility.Collapsed);
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        var field = new FrameworkElementFactory(typeof(Grid));
        field.AppendChild(content);
        field.AppendChild(plain);
        var root = new FrameworkElementFactory(typeof(DockPanel));
        root.AppendChild(toggle);
        root.AppendChild(field);
        Template = new ControlTemplate(typeof(PasswordField)) { VisualTree = root };
        IsTabStop = false;
    }

    private PasswordBox? Box => Content as PasswordBox;

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _plain = (TextBox)GetTemplateChild("PART_Plain");
        _toggle = (ToggleButton)GetTemplateChild("PART_Toggle");
        _plain.TextChanged += (_, _) => { if (_plain.IsVisible && Box is { } box) box.Password = _plain.Text; };
        _toggle.Checked += (_, _) => ShowPassword();
        _toggle.Unchecked += (_, _) => HidePassword();
    }

    private void ShowPassword()
    {
        if (_plain is null || Box is not { } box) return;
        _plain.Text = box.Password;
        box.Visibility = Visibility.Hidden;
        _plain.Visibility = Visibility.Visible;
        _plain.Focus();
        _plain.CaretIndex = _plain.Text.Length;
    }

    /// <summary>Masks the password again and clears the plain-text copy.</summary>
    public void HidePassword()
    {
        if (_toggle is not null) _toggle.IsChecked = false;
        if (_plain is not null)
        {
            _plain.Visibility = Visibility.Collapsed;
            _plain.Clear();
        }
        if (Box is { } box) box.Visibility = Visibility.Visible;
    }
}
