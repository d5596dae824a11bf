using System.Windows;
using System.Windows.Media;

namespace DorleRa;

/// <summary>Brush from the application's design tokens; an unknown key gives a transparent brush.</summary>
internal static class ShellBrush
{
    internal static Brush Token(string key) => Application.Current?.TryFindResource(key) as Brush ?? Brushes.Transparent;
}
