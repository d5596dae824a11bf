/*
 * Stores the UI language as a small JSON file in the per-user DorleRa folder, reducing every value
 * to the Arabic or the French code.
 */
using System.Text.Json;

namespace GarviLio.Pro.Core.Runtime;

/// <summary>Small local UI language preference.</summary>
public sealed class UiLanguageStore
{
    public const string French = "fr-FR";
    public const string Arabic = "ar-DZ";
    private readonly string _path;

    public UiLanguageStore()
    {
        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DorleRa");
        Directory.CreateDirectory(directory);
        _path = Path.Combine(directory, "ui-language.json");
    }

    public string Load()
    {
        try
        {
            // Only a stored value exactly equal to ar-DZ gives Arabic. A missing file, unreadable
            // JSON or any other value gives French.
            if (File.Exists(_path) &&
                JsonSerializer.Deserialize<UiLanguage>(File.ReadAllText(_path))?.Language == Arabic)
                return Arabic;
        }
        catch
        {
            // The default is a safe fallback; startup must never fail over UI preference.
        }
        return French;
    }

    public void Save(string language)
    {
        // Any other input, including null, is saved as French.
        var normalized = language == Arabic ? Arabic : French;
        File.WriteAllText(_path, JsonSerializer.Serialize(new UiLanguage { Language = normalized }));
    }
}

public sealed class UiLanguage
{
    /// <summary>
    /// A stored object without Language reads back as French.
    /// </summary>
    public string Language { get; set; } = UiLanguageStore.French;
}
