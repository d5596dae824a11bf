/*
 * Serves the mobile web client's fixed set of static assets from a whitelist of request paths and
 * builds some of them at request time. Files under Mobile are returned as stored. The string
 * tables, design-token CSS and icon manifest are generated from XAML and JSON under
 * MobileResources. transport.js gets the server and API-contract versions written into it. Each
 * built response is cached by path under one lock, so the first request for a path decides its
 * bytes for the life of this instance, and the content type is chosen from the path's extension.
 */
using System.Collections.Frozen;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

namespace GarviLio.Pro.Api.Mobile;

public sealed class MobilePresentation(IWebHostEnvironment environment, GarviLio.Pro.Api.Runtime.RuntimeCompatibilityService compatibility)
{
    /// <summary>
    /// Keyed by normalized path, with "/" already mapped to "/index.html"; entries are never
    /// evicted or refreshed.
    /// </summary>
    private readonly Dictionary<string, byte[]> _cache = new(StringComparer.Ordinal);
    private readonly object _lock = new();
    /// <summary>
    /// Matches the XAML x:Key attribute, which names both string resources and design tokens.
    /// </summary>
    private static readonly XName Key = XName.Get("Key", "http://schemas.microsoft.com/winfx/2006/xaml");
    public static bool IsAsset(HttpRequest request) => HttpMethods.IsGet(request.Method) && IsAssetPath(request.Path.Value);
    private static bool IsAssetPath(string? path) => path is "/" or "/index.html" or "/styles.css" or "/tokens.css" or "/icons.json"
        or "/app.js" or "/transport.js" or "/i18n.js" or "/ui.js" or "/sw.js" or "/views.js" or "/logo.png"
        or "/navigation.js" or "/manifest.webmanifest" or "/resources/fr-FR.json" or "/resources/ar-DZ.json"
        or "/icon-notice.txt" || IsIconAssetPath(path);

    /// <summary>
    /// Accepts exactly "/icons/" plus two ASCII digits plus ".png", for example "/icons/07.png" (7
    /// + 2 + 4 = 13 characters), so a path cannot step outside the icon folder.
    /// </summary>
    private static bool IsIconAssetPath(string? path) => path is not null && path.Length == 13 &&
        path.StartsWith("/icons/", StringComparison.Ordinal) && char.IsAsciiDigit(path[7]) && char.IsAsciiDigit(path[8]) &&
        path.EndsWith(".png", StringComparison.Ordinal);
    /// <summary>
    /// Callers should check IsAsset first, because any path outside the whitelist throws.
    /// </summary>
    public (byte[] Bytes, string Type) Get(string path)
    {
        if (!IsAssetPath(path)) throw new ArgumentOutOfRangeException(nameof(path));
        if (path == "/") path = "/index.html";
        // Building and caching happen inside the lock, so concurrent first requests produce one
        // build and one Add instead of a duplicate-key failure.
        lock (_lock)
        {
            if (!_cache.TryGetValue(path, out var bytes))
            {
                // Resource paths choose ar-DZ if the path contains it and fr-FR otherwise; icons
                // drop the "/icons/" prefix; every other path drops only the leading slash and is
                // read from the Mobile folder.
                bytes = path.StartsWith("/resources/", StringComparison.Ordinal) ? JsonSerializer.SerializeToUtf8Bytes(ReadStrings(path.Contains("ar-DZ", StringComparison.Ordinal) ? "ar-DZ" : "fr-FR")) : path == "/tokens.css" ? Encoding.UTF8.GetBytes(ReadTokens()) : path == "/icons.json" ? ReadIcons() : path == "/icon-notice.txt" ? File.ReadAllBytes(Path.Combine(environment.ContentRootPath, "MobileResources", "MetroStudio", "NOTICE.md")) : IsIconAssetPath(path) ? File.ReadAllBytes(Path.Combine(environment.ContentRootPath, "MobileResources", "MetroStudio", path[7..])) : path == "/transport.js" ? ReadTransport() : File.ReadAllBytes(Path.Combine(environment.ContentRootPath, "Mobile", path[1..]));
                _cache.Add(path, bytes);
            }
            // The order matters only for the manifest, which is served as JSON; anything without a
            // listed extension, that is index.html, falls through to HTML.
            var type = path.EndsWith(".json", StringComparison.Ordinal) || path.EndsWith(".webmanifest", StringComparison.Ordinal) ? "application/json" : path.EndsWith(".css", StringComparison.Ordinal) ? "text/css" : path.EndsWith(".js", StringComparison.Ordinal) ? "text/javascript" : path.EndsWith(".png", StringComparison.Ordinal) ? "image/png" : path.EndsWith(".txt", StringComparison.Ordinal) ? "text/plain" : "text/html";
            return (bytes, type);
        }
    }
    private byte[] ReadTransport()
    {
        var snapshot = compatibility.GetSnapshot();
        var text = File.ReadAllText(Path.Combine(environment.ContentRootPath, "Mobile", "transport.js"));
        // The placeholders are replaced including their single quotes with JSON-serialized
        // strings, so the script receives properly escaped double-quoted literals.
        return Encoding.UTF8.GetBytes(text
            .Replace("'__GARVILIO_CLIENT_VERSION__'", JsonSerializer.Serialize(snapshot.ServerAppVersion), StringComparison.Ordinal)
            .Replace("'__GARVILIO_API_CONTRACT__'", JsonSerializer.Serialize(snapshot.ApiContractVersion.ToString(CultureInfo.InvariantCulture)), StringComparison.Ordinal));
    }
    private Dictionary<string, string> ReadStrings(string culture)
    {
        var document = XDocument.Load(Path.Combine(environment.ContentRootPath, "MobileResources", $"Strings.{culture}.xaml"));
        // Elements without x:Key are skipped, and a repeated key makes ToDictionary throw.
        return document.Root!.Elements()
            .Where(e => e.Attribute(Key) is not null)
            .ToDictionary(e => e.Attribute(Key)!.Value, e => e.Value, StringComparer.Ordinal);
    }
    private byte[] ReadIcons()
    {
        var root = Path.Combine(environment.ContentRootPath, "MobileResources", "MetroStudio");
        using var document = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(root, "icons.json")));
        // Only these eight names go to the client; each must resolve through "keys" to an entry in
        // "icons", or the lookup throws.
        var required = new[] { "dashboard", "sales", "inventory", "refresh", "previous", "logout", "search", "close" };
        // A repeated icon name makes ToDictionary throw.
        var assets = document.RootElement.GetProperty("icons").EnumerateArray().ToDictionary(icon => icon.GetProperty("name").GetString()!);
        var directions = document.RootElement.GetProperty("directionalKeys").EnumerateArray().Select(item => item.GetString()!).ToHashSet();
        return JsonSerializer.SerializeToUtf8Bytes(new {
            provider = document.RootElement.GetProperty("provider").GetString(),
            icons = required.Select(name => {
                var asset = assets[document.RootElement.GetProperty("keys").GetProperty(name).GetString()!];
                var file = asset.GetProperty("file").GetString()!;
                // Rejects any file value that carries a directory part or is not a PNG, so the
                // generated URL only ever points at a plain file name under /icons/.
                if (Path.GetFileName(file) != file || !file.EndsWith(".png", StringComparison.Ordinal)) throw new InvalidOperationException("metro_studio_file_invalid");
                // mirror flags names listed in directionalKeys; box and x, y come from the asset,
                // while the rendered size is fixed at 48.
                return new { name, size = 48, x = asset.GetProperty("x").GetDouble(), y = asset.GetProperty("y").GetDouble(), box = asset.GetProperty("size").GetDouble(), mirror = directions.Contains(name), url = "/icons/" + file };
            }).ToArray()
        });
    }
    private string ReadTokens()
    {
        var elements = XDocument.Load(Path.Combine(environment.ContentRootPath, "MobileResources", "DesignTokens.xaml")).Root!.Elements().ToArray();
        // Color elements are indexed first so that brushes declared later can refer to them by
        // key.
        var colors = elements.Where(e => e.Name.LocalName == "Color").ToDictionary(e => e.Attribute(Key)!.Value, e => e.Value, StringComparer.Ordinal);
        var result = new StringBuilder(":root{\n");
        foreach (var element in elements)
        {
            if (element.Attribute(Key)?.Value is not { } name) continue;
            string? value = null;
            if (element.Name.LocalName == "SolidColorBrush")
            {
                value = element.Attribute("Color")?.Value;
                // Strips the 16-character "{StaticResource " prefix and the closing brace; an
                // unknown key yields null, and the brush is then skipped.
                if (value?.StartsWith("{StaticResource ", StringComparison.Ordinal) == true) value = colors.GetValueOrDefault(value[16..^1]);
                // Turns XAML #AARRGGBB into CSS #RRGGBBAA, for example "#80112233" becomes
                // "#11223380".
                if (value?.Length == 9 && value[0] == '#') value = "#" + value[3..] + value.Substring(1, 2);
                if (value?.StartsWith('#') != true) continue;
            }
            else if (element.Name.LocalName == "Double" && double.TryParse(element.Value, CultureInfo.InvariantCulture, out var number))
                value = number.ToString(CultureInfo.InvariantCulture) + "px";
            // Dots in keys become hyphens, so a key such as "Space.Small" is emitted as
            // "--Space-Small:…;".
            if (value is not null) result.Append("--").Append(name.Replace('.', '-')).Append(':').Append(value).Append(";\n");
        }
        return result.Append('}').ToString();
    }
}
