using System.Text.Json;
using System.Windows;

namespace DorleRa.Shared.Windowing;

/// <summary>
/// Remembers each tracked window's size and position per user (LocalAppData), like ShellUiPrefs.
/// A saved placement that no longer lies on the screen is ignored.
/// </summary>
public static class WindowPlacementStore
{
    private sealed record Placement(double Left, double Top, double Width, double Height, bool Maximized);

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorleRa", "windows.json");

    public static void Track(Window window, string key)
    {
        if (Load().TryGetValue(key, out var saved) && saved.Width > 0 && saved.Height > 0
            && new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight)
                .IntersectsWith(new Rect(saved.Left, saved.Top, saved.Width, saved.Height)))
        {
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            (window.Left, window.Top, window.Width, window.Height) = (saved.Left, saved.Top, saved.Width, saved.Height);
            if (saved.Maximized) window.WindowState = WindowState.Maximized;
        }
        window.Closing += (_, _) =>
        {
            var bounds = window.WindowState == WindowState.Normal
                ? new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight)
                : window.RestoreBounds;
            if (bounds.IsEmpty) return;
            var all = Load();
            all[key] = new Placement(bounds.Left, bounds.Top, bounds.Width, bounds.Height, window.WindowState == WindowState.Maximized);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(all));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // placement write failures are ignored
            }
        };
    }

    private static Dictionary<string, Placement> Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Dictionary<string, Placement>>(File.ReadAllText(FilePath)) ?? [];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // keep defaults when unreadable
        }
        return [];
    }
}
