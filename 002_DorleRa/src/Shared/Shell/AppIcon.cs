using System.Windows;
using System.Windows.Controls;

namespace DorleRa.Shared.Shell;

/// <summary>
/// Icon by key. No icon art ships with the client, so it draws a blank square of its size.
/// </summary>
public sealed class AppIcon : Control
{
    public static readonly DependencyProperty KeyProperty = DependencyProperty.Register(
        nameof(Key), typeof(string), typeof(AppIcon));

    public AppIcon() => Focusable = false;

    public string? Key { get => (string?)GetValue(KeyProperty); set => SetValue(KeyProperty, value); }
}
