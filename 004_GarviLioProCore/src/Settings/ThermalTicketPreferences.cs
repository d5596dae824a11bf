/*
 * Stores thermal ticket print settings as a small JSON file and reads them back. Load returns
 * default ThermalTicketSettings when the file is missing, over 8192 bytes, unreadable or fails
 * IsValid. SaveAsync refuses invalid settings, then writes through a temporary file in the same
 * folder.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace GarviLio.Pro.Core.Settings;

public sealed class ThermalTicketPreferences
{
    private readonly string _path;

    public ThermalTicketPreferences(string? path = null)
    {
        // Without a path, the file goes under the user's local application data folder.
        _path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorleRa", "thermal-ticket.json");
    }

    public ThermalTicketSettings Load()
    {
        try
        {
            if (!File.Exists(_path) || new FileInfo(_path).Length > 8192L)
                return new ThermalTicketSettings();
            var settings = JsonSerializer.Deserialize<ThermalTicketSettings>(File.ReadAllText(_path));
            // A JSON null also falls back to defaults.
            return settings is { IsValid: true } ? settings : new ThermalTicketSettings();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return new ThermalTicketSettings();
        }
    }

    public async Task SaveAsync(ThermalTicketSettings settings)
    {
        if (!settings.IsValid)
            throw new InvalidOperationException("invalid_ticket_print_settings");
        var directory = Path.GetDirectoryName(Path.GetFullPath(_path))!;
        Directory.CreateDirectory(directory);
        var temporary = Path.Combine(directory, $".thermal-ticket-{Guid.NewGuid():N}.tmp");
        try
        {
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(settings));
            // The target is replaced only after all text is written, so a failed write leaves the
            // old file.
            File.Move(temporary, _path, overwrite: true);
        }
        finally
        {
            // Cleans up the temp file if the move never happened.
            if (File.Exists(temporary))
                File.Delete(temporary);
        }
    }
}

public sealed record ThermalTicketSettings(
    int PaperWidthMm = 80,
    int SideMarginMm = 4,
    int FontSize = 11,
    int BottomFeedMm = 6,
    bool ShowPaymentDetails = true,
    bool ShowDocumentTime = true,
    bool ShowFooter = true,
    string? FooterText = null)
{
    /// <summary>
    /// The defaults pass; a 70 mm width or a 600-character footer fails.
    /// </summary>
    public bool IsValid => PaperWidthMm is 58 or 80
                          && SideMarginMm is >= 2 and <= 8
                          && FontSize is >= 9 and <= 14
                          && BottomFeedMm is >= 0 and <= 15
                          && (FooterText?.Length ?? 0) <= 500;
}
