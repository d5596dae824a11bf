using System.Windows;
using System.Windows.Controls;

namespace DorleRa.Shared.Forms;

/// <summary>Icon key for a form button, and whether its text label shows beside the icon.</summary>
public static class IconAssist
{
    public static readonly DependencyProperty KeyProperty = DependencyProperty.RegisterAttached(
        "Key", typeof(string), typeof(IconAssist));
    public static readonly DependencyProperty WithLabelProperty = DependencyProperty.RegisterAttached(
        "WithLabel", typeof(bool), typeof(IconAssist));

    public static string? GetKey(DependencyObject d) => (string?)d.GetValue(KeyProperty);
    public static void SetKey(DependencyObject d, string? value) => d.SetValue(KeyProperty, value);
    public static bool GetWithLabel(DependencyObject d) => (bool)d.GetValue(WithLabelProperty);
    public static void SetWithLabel(DependencyObject d, bool value) => d.SetValue(WithLabelProperty, value);
}

/// <summary>Hint text shown as the watermark of a form text box.</summary>
public static class TextBoxHint
{
    public static readonly DependencyProperty TextProperty = DependencyProperty.RegisterAttached(
        "Text", typeof(string), typeof(TextBoxHint));

    public static string? GetText(DependencyObject d) => (string?)d.GetValue(TextProperty);
    public static void SetText(DependencyObject d, string? value) => d.SetValue(TextProperty, value);
}
