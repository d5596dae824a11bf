using Npgsql;

namespace GarviLio.Pro.Api.Runtime;

internal static partial class BackgroundRuntimeCaptureChecks
{
    /// <summary>
    /// Both connection strings must name the same local instance with the same role and password,
    /// so settings and the live Db (reloaded after a credential rotation) cannot differ.
    /// </summary>
    internal static void ConnectionIdentity(string? configured, string effective)
    {
        NpgsqlConnectionStringBuilder left, right;
        try { left = new(configured ?? ""); right = new(effective); }
        catch (ArgumentException) { throw new InvalidOperationException("background_capture_connection_mismatch"); }
        if (left.Host is not ("localhost" or "127.0.0.1") || left.Host != right.Host || left.Port != right.Port
            || left.Database != right.Database || left.Username != right.Username || left.Password != right.Password)
            throw new InvalidOperationException("background_capture_connection_mismatch");
    }
}
