/*
 * Builds a list of network health findings from the active network configuration row, up to 100
 * registered nodes and the local license status. GetAsync reads both tables on one connection and
 * returns early with a single error when no active configuration exists. Otherwise it runs a fixed
 * series of checks in order, and each check appends an ok, warning or error item through the three
 * severity helpers. If only ok items were produced, a closing summary ok item is added.
 */
using Dapper;
using System.Globalization;
using GarviLio.Pro.Api.Data;
using GarviLio.Pro.Api.Licensing;

namespace GarviLio.Pro.Api.Network;

public sealed class NetworkDiagnosticsService
{
    private readonly Db _db;
    private readonly LocalLicenseGuardService _license;

    public NetworkDiagnosticsService(Db db, LocalLicenseGuardService license)
    {
        _db = db;
        _license = license;
    }

    public async Task<NetworkDiagnosticsResponse> GetAsync()
    {
        await using var connection = _db.Open();

        // QuerySingleOrDefault yields null when no row is marked active, and LIMIT 1 keeps it to
        // one row even if several are.
        var configuration = await connection.QuerySingleOrDefaultAsync<NetworkConfigurationDiagnosticRow>(
            """
            SELECT mode,
                   site_id AS SiteId,
                   server_node_id AS ServerNodeId,
                   api_port AS ApiPort,
                   discovery_enabled AS DiscoveryEnabled,
                   max_clients AS MaxClients
            FROM network_configuration
            WHERE is_active = TRUE
            LIMIT 1
            """);

        // Descending role order puts "server" rows ahead of "client" rows, newest first within
        // each. Every count below sees only these 100 rows.
        var nodes = (await connection.QueryAsync<NetworkNodeDiagnosticRow>(
            """
            SELECT id,
                   role,
                   status,
                   machine_name AS MachineName,
                   api_base_url AS ApiBaseUrl,
                   last_seen_at AS LastSeenAt
            FROM network_nodes
            ORDER BY role DESC, last_seen_at DESC
            LIMIT 100
            """)).AsList();

        var items = new List<NetworkDiagnosticItem>();
        // Every later check reads configuration fields, so a missing row produces a response
        // holding only this error.
        if (configuration is null)
        {
            items.Add(Error("network_diagnostics_missing_configuration"));
            return new NetworkDiagnosticsResponse(DateTimeOffset.UtcNow, items);
        }

        var license = _license.GetStatus();
        // Counts as licensed only when all three hold; type and activation are compared
        // case-insensitively.
        var licensed = license.IsAllowed && string.Equals(license.LicenseType, "full", StringComparison.OrdinalIgnoreCase) && string.Equals(license.ActivationStatus, "activated", StringComparison.OrdinalIgnoreCase);
        if (string.Equals(configuration.Mode, "standalone", StringComparison.Ordinal))
        {
            items.Add(Ok("network_diagnostics_standalone"));
        }

        // Mode comparisons are ordinal and case-sensitive, so any mode other than exactly
        // "standalone" needs the full activated license.
        if (!string.Equals(configuration.Mode, "standalone", StringComparison.Ordinal) && !licensed)
        {
            items.Add(Error("network_diagnostics_license_required"));
        }

        if (string.Equals(configuration.Mode, "server", StringComparison.Ordinal))
        {
            if (!configuration.DiscoveryEnabled)
            {
                items.Add(Warning("network_diagnostics_discovery_disabled"));
            }

            // When ServerNodeId is null, the equality is false for every node, so serverNode is
            // null and the error branch is taken.
            var serverNode = nodes.FirstOrDefault(node => node.Id == configuration.ServerNodeId);
            if (!configuration.ServerNodeId.HasValue || serverNode is null)
            {
                items.Add(Error("network_diagnostics_no_server_registered"));
            }
            else
            {
                if (!string.Equals(serverNode.Status, "active", StringComparison.Ordinal))
                {
                    items.Add(Error("network_diagnostics_server_not_active", serverNode.MachineName));
                }

                if (string.IsNullOrWhiteSpace(serverNode.ApiBaseUrl))
                {
                    items.Add(Warning("network_diagnostics_server_url_missing", serverNode.MachineName));
                }
            }
        }

        // Applies to every non-standalone mode, including "server". Zero or two active servers
        // both give an error, with the count as detail.
        var activeServerCount = nodes.Count(node => string.Equals(node.Role, "server", StringComparison.Ordinal) && string.Equals(node.Status, "active", StringComparison.Ordinal));
        if (!string.Equals(configuration.Mode, "standalone", StringComparison.Ordinal) && activeServerCount != 1)
        {
            items.Add(Error("network_diagnostics_active_server_count", activeServerCount.ToString(CultureInfo.InvariantCulture)));
        }

        var activeClientCount = nodes.Count(node => string.Equals(node.Role, "client", StringComparison.Ordinal) && string.Equals(node.Status, "active", StringComparison.Ordinal));
        // With MaxClients 5, five or more active clients give an error and exactly four give a
        // warning. Math.Max keeps the warning threshold at least 1.
        if (activeClientCount >= configuration.MaxClients)
        {
            items.Add(Error("network_diagnostics_client_limit_reached", $"{activeClientCount}/{configuration.MaxClients}"));
        }
        else if (activeClientCount >= Math.Max(1, configuration.MaxClients - 1))
        {
            items.Add(Warning("network_diagnostics_client_limit_near", $"{activeClientCount}/{configuration.MaxClients}"));
        }

        var staleClients = nodes.Count(node => string.Equals(node.Role, "client", StringComparison.Ordinal) && string.Equals(node.Status, "stale", StringComparison.Ordinal));
        if (staleClients > 0)
        {
            items.Add(Warning("network_diagnostics_stale_clients", staleClients.ToString(CultureInfo.InvariantCulture)));
        }

        // A standalone setup with no other findings ends with both the standalone item and this
        // summary item.
        if (items.Count == 0 || items.All(item => string.Equals(item.Severity, "ok", StringComparison.Ordinal)))
        {
            items.Add(Ok("network_diagnostics_ok"));
        }

        return new NetworkDiagnosticsResponse(DateTimeOffset.UtcNow, items);
    }

    /// <summary>
    /// The severity strings must match the "ok" literal tested in the summary check.
    /// </summary>
    private static NetworkDiagnosticItem Ok(string code, string? detail = null) => new("ok", code, detail);
    private static NetworkDiagnosticItem Warning(string code, string? detail = null) => new("warning", code, detail);
    private static NetworkDiagnosticItem Error(string code, string? detail = null) => new("error", code, detail);

    /// <summary>
    /// Dapper fills these properties from the SQL column aliases, so renaming one needs the
    /// matching alias changed.
    /// </summary>
    private sealed class NetworkConfigurationDiagnosticRow
    {
        public string Mode { get; set; } = "";
        public string SiteId { get; set; } = "";
        public long? ServerNodeId { get; set; }
        public int ApiPort { get; set; }
        public bool DiscoveryEnabled { get; set; }
        public int MaxClients { get; set; }
    }

    private sealed class NetworkNodeDiagnosticRow
    {
        public long Id { get; set; }
        public string Role { get; set; } = "";
        public string Status { get; set; } = "";
        public string MachineName { get; set; } = "";
        public string? ApiBaseUrl { get; set; }
        public DateTimeOffset LastSeenAt { get; set; }
    }
}
