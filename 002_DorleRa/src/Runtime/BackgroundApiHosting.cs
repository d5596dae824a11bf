using System.Text.Json;

namespace DorleRa.Runtime;

/// <summary>
/// The API runs as the managed background service once its machine settings (written by the
/// background installer) say so.
/// </summary>
public static class BackgroundApiHosting
{
    /// <summary>
    /// Throws on an unreadable settings file.
    /// </summary>
    public static bool IsManaged()
    {
        if (!OperatingSystem.IsWindows()) return false;
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DorleRa", "api-appsettings.json");
        if (!File.Exists(path)) return false;
        using var document = JsonDocument.Parse(File.ReadAllText(path));
        return document.RootElement.TryGetProperty("Runtime", out var runtime)
            && runtime.TryGetProperty("ManagedBackgroundService", out var managed)
            && managed.ValueKind == JsonValueKind.True;
    }
}
