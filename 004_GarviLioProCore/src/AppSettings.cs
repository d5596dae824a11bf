/*
 * Builds the app's configuration in layers, each later one overwriting the earlier. First come the
 * property initializers, then appsettings.json beside the executable, then a machine-wide file
 * under the common application data folder, then a base URL stored by SetRuntimeApiBaseUrl. The
 * runtime URL lives in a static field shared by every Load call. It must therefore be set before
 * the Load whose result should carry it.
 */
using System.IO;
using System.Text.Json;

namespace GarviLio.Pro.Core;

public sealed class AppSettings
{
    /// <summary>
    /// Shared by every Load call; case-insensitive matching lets a key like "appMode" bind to
    /// AppMode.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Null until SetRuntimeApiBaseUrl receives a non-blank value; Load only applies it when set.
    /// </summary>
    private static string? _runtimeApiBaseUrl;
    public string AppMode { get; set; } = "Standalone";
    public ApiSettings Api { get; set; } = new ApiSettings();
    public LicensingSettings Licensing { get; set; } = new LicensingSettings();
    public OpsSettings Ops { get; set; } = new OpsSettings();
    public UpdateSettings Updates { get; set; } = new UpdateSettings();
    public SupportSettings Support { get; set; } = new SupportSettings();
    public static AppSettings Load()
    {
        string path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        // A missing file, or one holding the JSON literal null, falls back to all defaults.
        // Malformed JSON here is not caught, unlike in the machine file.
        AppSettings settings = File.Exists(path) ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), SerializerOptions) ?? new AppSettings() : new AppSettings();
        string machinePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DorleRa", "appsettings.json");
        if (File.Exists(machinePath)) ApplyMachineOverrides(settings, File.ReadAllText(machinePath));
        // Runs after the machine overrides, so a runtime URL wins over both files.
        if (!string.IsNullOrWhiteSpace(_runtimeApiBaseUrl)) settings.UseResolvedApiEndpoint(_runtimeApiBaseUrl);
        ApplyVisualStudioEndpoint(settings, Environment.GetEnvironmentVariable("GARVILIO_VISUAL_STUDIO_API"));
        return settings;
    }
    internal static void ApplyVisualStudioEndpoint(AppSettings settings, string? enabled)
    {
    }
    public void UseResolvedApiEndpoint(string baseUrl)
    {
        if (Uri.TryCreate(Api.BaseUrl, UriKind.Absolute, out Uri? currentAppDataUri) &&
            Uri.TryCreate(Ops.BaseUrl, UriKind.Absolute, out Uri? currentOpsUri) &&
            currentAppDataUri == currentOpsUri)
        {
            Ops.BaseUrl = baseUrl;
        }

        Api.BaseUrl = baseUrl;
    }
    internal static void ApplyMachineOverrides(AppSettings settings, string json)
    {
        // Blank content, or content starting with a NUL character, leaves the settings untouched.
        if (string.IsNullOrWhiteSpace(json) || json[0] == '\0') return;
        // The whole document is parsed before any value is applied, so a syntax error is swallowed
        // with nothing changed.
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            // Keys are matched case-sensitively here, unlike the main file. A value only
            // overwrites when present with the expected JSON kind, so anything else keeps its
            // earlier value.
            if (TryReadString(root, "AppMode", out string value)) settings.AppMode = value;
            if (root.TryGetProperty("Api", out JsonElement api))
            {
                if (TryReadString(api, "BaseUrl", out value)) settings.Api.BaseUrl = value;
                if (TryReadString(api, "ExecutablePath", out value)) settings.Api.ExecutablePath = value;
                if (TryReadString(api, "ProjectPath", out value)) settings.Api.ProjectPath = value;
                if (TryReadString(api, "LaunchProfile", out value)) settings.Api.LaunchProfile = value;
                if (TryReadInt(api, "StartupTimeoutSeconds", out int seconds)) settings.Api.StartupTimeoutSeconds = seconds;
            }
            if (root.TryGetProperty("Ops", out JsonElement ops))
            {
                if (TryReadString(ops, "BaseUrl", out value)) settings.Ops.BaseUrl = value;
                if (TryReadString(ops, "Channel", out value)) settings.Ops.Channel = value;
                if (TryReadBool(ops, "Enabled", out bool enabled)) settings.Ops.Enabled = enabled;
            }
            if (root.TryGetProperty("Updates", out JsonElement updates))
            {
                if (TryReadBool(updates, "Enabled", out bool enabled)) settings.Updates.Enabled = enabled;
                if (TryReadString(updates, "SourceUrl", out value)) settings.Updates.SourceUrl = value;
                if (TryReadString(updates, "Channel", out value)) settings.Updates.Channel = value;
                if (TryReadBool(updates, "CheckOnStartup", out bool startup)) settings.Updates.CheckOnStartup = startup;
            }
        }
        catch (JsonException) { }
    }
    /// <summary>
    /// A blank or whitespace-only string counts as absent, so the machine file cannot clear a value
    /// to empty.
    /// </summary>
    private static bool TryReadString(JsonElement element, string propertyName, out string value)
    {
        if (element.TryGetProperty(propertyName, out JsonElement child)
            && child.ValueKind == JsonValueKind.String)
        {
            value = child.GetString() ?? "";
            return !string.IsNullOrWhiteSpace(value);
        }
        value = "";
        return false;
    }
    private static bool TryReadInt(JsonElement element, string propertyName, out int value)
    {
        // Fractional numbers such as 20.5, or numbers outside Int32 range, fail here and leave the
        // earlier value in place.
        if (element.TryGetProperty(propertyName, out JsonElement child)
            && child.ValueKind == JsonValueKind.Number
            && child.TryGetInt32(out value)) return true;
        value = 0;
        return false;
    }
    private static bool TryReadBool(JsonElement element, string propertyName, out bool value)
    {
        // Only JSON true or false is accepted; the string "true" or the numbers 0 and 1 are
        // ignored.
        if (element.TryGetProperty(propertyName, out JsonElement child)
            && (child.ValueKind == JsonValueKind.True || child.ValueKind == JsonValueKind.False))
        {
            value = child.GetBoolean();
            return true;
        }
        value = false;
        return false;
    }
    public static void SetRuntimeApiBaseUrl(string baseUrl)
    {
        _runtimeApiBaseUrl = string.IsNullOrWhiteSpace(baseUrl) ? null : baseUrl.TrimEnd('/');
    }
}
public sealed class ApiSettings
{
    public string BaseUrl { get; set; } = "http://localhost:5200";
    public string ExecutablePath { get; set; } = @"api\GarviLio.Pro.Api.exe";
    public string ProjectPath { get; set; } = @"..\GarviLio.Pro.Api\GarviLio.Pro.Api.csproj";
    public string LaunchProfile { get; set; } = "http";
    public int StartupTimeoutSeconds { get; set; } = 20;
}
public sealed class LicensingSettings
{
    public bool Enabled { get; set; } = true;
    public string BaseUrl { get; set; } = "https://license-service.example";
    public string Issuer { get; set; } = "garvilio-license";
    public string Audience { get; set; } = "garvilio-pro-desktop";
    public string Channel { get; set; } = "stable";
    public string ContactWhatsApp { get; set; } = "+1 555 010 0000";
}
public sealed class OpsSettings
{
    public bool Enabled { get; set; } = true;
    public string BaseUrl { get; set; } = "http://localhost:5200";
    public string ApiKey { get; set; } = "CHANGE_ME_OPS_API_KEY";
    public string Channel { get; set; } = "stable";
    public int HeartbeatMinutes { get; set; } = 5;
    public int OfflineAfterMinutes { get; set; } = 15;
    public string AppEdition { get; set; } = "desktop";
}
public sealed class SupportSettings
{
    public bool Enabled { get; set; } = false;
    public string PropertyId { get; set; } = "";
    public string WidgetId { get; set; } = "default";
}
public sealed class UpdateSettings
{
    /// <summary>
    /// Off unless a settings file turns it on, whereas CheckOnStartup defaults to true.
    /// </summary>
    public bool Enabled { get; set; }
    public string SourceUrl { get; set; } = "";
    public string Channel { get; set; } = "stable";
    public bool CheckOnStartup { get; set; } = true;
}
