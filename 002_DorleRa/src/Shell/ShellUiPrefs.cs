/*
 * Remembers the sidebar width between runs by serializing the whole object to a JSON file under
 * LocalAppData. Load returns a default instance with width 240 when the file is missing,
 * unreadable, or holds JSON null. Save creates the folder first and ignores any write error.
 */
using System;
using System.IO;
using System.Text.Json;

namespace DorleRa.Shell;

/// <summary>
/// Per-user, per-machine remembered interface choices (locally persisted, LocalAppData).
/// </summary>
public sealed class ShellUiPrefs
{
    public double SidebarWidth { get; set; } = 240;

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorleRa", "ui.json");

    public static ShellUiPrefs Load()
    {
        try
        {
            var path = FilePath;
            if (File.Exists(path))
                return JsonSerializer.Deserialize<ShellUiPrefs>(File.ReadAllText(path)) ?? new ShellUiPrefs();
        }
        catch
        {
            // keep defaults when unreadable
        }

        return new ShellUiPrefs();
    }

    public void Save()
    {
        try
        {
            var path = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(this));
        }
        catch
        {
            // preference write failures are ignored
        }
    }
}
