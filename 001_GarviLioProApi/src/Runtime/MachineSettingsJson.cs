using System.Text.Json;

namespace GarviLio.Pro.Api.Runtime;

/// <summary>
/// The machine settings file (api-appsettings.json) as JSON: one object, with or without a UTF-8
/// byte order mark.
/// </summary>
internal static class MachineSettingsJson
{
    internal static ReadOnlyMemory<byte> Content(byte[] settings)
        => settings.AsMemory(settings.AsSpan().StartsWith((ReadOnlySpan<byte>)[0xEF, 0xBB, 0xBF]) ? 3 : 0);

    internal static JsonDocument Parse(byte[] settings)
    {
        JsonDocument document;
        try { document = JsonDocument.Parse(Content(settings), new JsonDocumentOptions { MaxDepth = 32 }); }
        catch (JsonException) { throw new InvalidOperationException("local_credentials_settings_invalid"); }
        if (document.RootElement.ValueKind == JsonValueKind.Object) return document;
        document.Dispose();
        throw new InvalidOperationException("local_credentials_settings_invalid");
    }
}
