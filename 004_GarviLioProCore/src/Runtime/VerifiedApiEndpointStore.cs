/*
 * Keeps one verified API endpoint record as JSON in the per-user DorleRa folder. Save overwrites
 * it whole and Load reads it back.
 */
using System.Text.Json;

namespace GarviLio.Pro.Core.Runtime;

/// <summary>Last API origin that passed machine verification for a site.</summary>
public sealed class VerifiedApiEndpointStore
{
    private readonly string _path;

    public VerifiedApiEndpointStore()
    {
        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DorleRa");
        Directory.CreateDirectory(directory);
        _path = Path.Combine(directory, "verified-api-endpoint.json");
    }

    public VerifiedApiEndpoint? Load()
    {
        if (!File.Exists(_path)) return null;
        // Any read or parse failure returns null, the same as a missing file, so callers cannot
        // tell these cases apart.
        try { return JsonSerializer.Deserialize<VerifiedApiEndpoint>(File.ReadAllText(_path)); }
        catch { return null; }
    }

    public void Save(
        string baseUrl,
        string siteId,
        long? serverNodeId,
        string? serverPublicKeyFingerprint)
    {
        // Trailing slashes are stripped from the URL, and the verification time is stamped in UTC
        // at save rather than supplied by the caller.
        var value = new VerifiedApiEndpoint
        {
            BaseUrl = baseUrl.TrimEnd('/'),
            SiteId = siteId,
            ServerNodeId = serverNodeId,
            ServerPublicKeyFingerprint = serverPublicKeyFingerprint,
            VerifiedAtUtc = DateTimeOffset.UtcNow
        };
        File.WriteAllText(_path, JsonSerializer.Serialize(value));
    }
}

public sealed class VerifiedApiEndpoint
{
    /// <summary>
    /// Stays an empty string when the stored JSON has no BaseUrl.
    /// </summary>
    public string BaseUrl { get; set; } = "";
    public string? SiteId { get; set; }
    public long? ServerNodeId { get; set; }
    public string? ServerPublicKeyFingerprint { get; set; }
    public DateTimeOffset VerifiedAtUtc { get; set; }
}
