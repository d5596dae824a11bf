using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorleRa.Shared.UserFeedback;

/// <summary>Inline message bar; collapsed until FeedbackHost shows a message in it.</summary>
public sealed class FeedbackBanner : Border
{
    private readonly TextBlock _text = new() { TextWrapping = TextWrapping.Wrap };

    public FeedbackBanner()
    {
        Visibility = Visibility.Collapsed;
        Padding = new Thickness(10, 6, 10, 6);
        CornerRadius = new CornerRadius(4);
        BorderThickness = new Thickness(1);
        Child = _text;
        AutomationProperties.SetLiveSetting(this, AutomationLiveSetting.Polite);
    }

    internal void Show(AppMessageKind kind, string message)
    {
        _text.Text = message;
        (Background, BorderBrush) = FeedbackHost.Colors(kind);
        AutomationProperties.SetName(this, message);
        Visibility = Visibility.Visible;
    }

    internal void Clear()
    {
        _text.Text = "";
        Visibility = Visibility.Collapsed;
    }
}

/// <summary>Shows and clears messages in banners, form message hosts and field error texts.</summary>
public static class FeedbackHost
{
    public static void Show(FeedbackBanner? banner, AppMessageKind kind, string message) => banner?.Show(kind, message);

    public static void Clear(FeedbackBanner? banner) => banner?.Clear();

    public static void ShowForm(FrameworkElement host, TextBlock text, AppMessageKind kind, string message)
    {
        text.Text = message;
        if (host is Border border) (border.Background, border.BorderBrush) = Colors(kind);
        host.Visibility = Visibility.Visible;
    }

    public static void ClearForm(FrameworkElement host, TextBlock text)
    {
        text.Text = "";
        host.Visibility = Visibility.Collapsed;
    }

    /// <summary>Shows the message under the field; showInvalid also marks the field's border.</summary>
    public static void ShowField(Control control, TextBlock text, string message, bool showInvalid)
    {
        text.Text = message;
        text.SetResourceReference(TextBlock.ForegroundProperty, "Brush.Danger");
        text.Visibility = Visibility.Visible;
        if (showInvalid) control.SetResourceReference(Control.BorderBrushProperty, "Brush.Danger");
    }

    public static void ClearField(Control control, TextBlock text)
    {
        text.Text = "";
        text.Visibility = Visibility.Collapsed;
        control.ClearValue(Control.BorderBrushProperty);
    }

    internal static (Brush Background, Brush Border) Colors(AppMessageKind kind) => kind switch
    {
        AppMessageKind.Success => (Tint(0xE8, 0xF5, 0xE9), Tint(0x43, 0xA0, 0x47)),
        AppMessageKind.Warning => (Tint(0xFF, 0xF8, 0xE1), Tint(0xF9, 0xA8, 0x25)),
        AppMessageKind.Error => (Tint(0xFD, 0xEC, 0xEA), Tint(0xD3, 0x2F, 0x2F)),
        _ => (Tint(0xE3, 0xF2, 0xFD), Tint(0x19, 0x76, 0xD2)),
    };

    private static SolidColorBrush Tint(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
}
