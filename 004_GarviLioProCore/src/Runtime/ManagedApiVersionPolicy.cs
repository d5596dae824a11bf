namespace GarviLio.Pro.Core.Runtime;

/// <summary>
/// Pure, cross-platform policy deciding whether a managed API must be upgraded.
/// </summary>
public static class ManagedApiVersionPolicy
{
    /// <summary>
    /// Returns false when the versions match and true when the client is strictly newer. A missing,
    /// unparsable or older client version throws, so a downgrade is never treated as an upgrade.
    /// </summary>
    public static bool NeedsUpgrade(string? client, string? server)
    {
        if (string.IsNullOrWhiteSpace(client) || string.IsNullOrWhiteSpace(server))
            throw Invalid();

        // SemVer build metadata is not part of precedence.
        client = client.Split('+', StringSplitOptions.None)[0];
        server = server.Split('+', StringSplitOptions.None)[0];
        // Pre-release suffixes are removed before parsing, so "1.2.0-beta" parses as 1.2.0.
        if (!Version.TryParse(client.Split('-', StringSplitOptions.None)[0], out var clientVersion) ||
            !Version.TryParse(server.Split('-', StringSplitOptions.None)[0], out var serverVersion))
            throw Invalid();
        // Equality compares the strings without build metadata but with pre-release tags. So
        // "1.2.0-beta" against "1.2.0" reaches the numeric check, compares equal, and throws.
        if (client == server)
            return false;
        if (clientVersion.CompareTo(serverVersion) <= 0)
            throw Invalid();
        return true;
    }

    private static InvalidOperationException Invalid() => new("background_update_package_invalid");
}
