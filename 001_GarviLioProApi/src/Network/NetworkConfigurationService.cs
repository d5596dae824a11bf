/*
 * Keeps one active network configuration row and a registry of network nodes in PostgreSQL through
 * Dapper, and builds the hello and discovery answers that other machines receive. The hello,
 * discovery, configuration, save and register paths first call EnsureActiveConfigurationAsync, so
 * a default standalone row exists before the active row is read. SaveConfigurationAsync,
 * RegisterNodeAsync and SetNodeStatusAsync each run in one transaction: they lock the rows they
 * change with FOR UPDATE and write an audit entry before committing. Saving a non-standalone mode
 * and registering a node both require IsNetworkLicenseActive, which asks the license service again
 * on every call. Heartbeats refresh last_seen_at, and GetConfigurationAsync marks nodes stale once
 * they have been silent for two minutes.
 */
using Dapper;

namespace GarviLio.Pro.Api.Network;

public sealed class NetworkConfigurationService
{
    /// <summary>
    /// This fixed value is reported in the hello payload next to the runtime contract version from
    /// the compatibility snapshot, and it does not change with that snapshot.
    /// </summary>
    private const string ApiVersion = "v1";
    private readonly GarviLio.Pro.Api.Data.Db _db;
    private readonly GarviLio.Pro.Api.Licensing.LocalLicenseGuardService _license;
    private readonly GarviLio.Pro.Api.Runtime.RuntimeCompatibilityService _runtime;
    private readonly NetworkServerIdentityService _identity;

    public NetworkConfigurationService(
        GarviLio.Pro.Api.Data.Db db,
        GarviLio.Pro.Api.Licensing.LocalLicenseGuardService license,
        GarviLio.Pro.Api.Runtime.RuntimeCompatibilityService runtime,
        NetworkServerIdentityService identity)
    {
        _db = db;
        _license = license;
        _runtime = runtime;
        _identity = identity;
    }

    /// <summary>
    /// Builds the hello payload, has the identity service sign it, and returns the payload fields
    /// together with the key and signature fields. Unlike discovery, hello answers in every mode,
    /// standalone included. The response fields are copied from the same unsigned record that was
    /// signed, so the signed values and the returned values cannot drift apart.
    /// </summary>
    public async Task<NetworkHelloResponse> GetHelloAsync(HttpContext context)
    {
        await using var connection = _db.Open();
        await EnsureActiveConfigurationAsync(connection);

        var configuration = await LoadConfigurationAsync(connection);
        // ServerNodeId is null in standalone mode, because SaveConfigurationAsync clears it, and
        // also before any server node has registered. In those cases the server name and URL stay
        // null.
        NetworkNodeRow? server = null;
        if (configuration.ServerNodeId is not null)
        {
            server = await LoadNodeAsync(connection, configuration.ServerNodeId.Value);
        }

        var runtime = _runtime.GetSnapshot();
        // The time is captured once, so the timestamp that is signed and the timestamp that is
        // returned are the same value.
        var serverTimeUtc = DateTimeOffset.UtcNow;
        var networkLicenseActive = IsNetworkLicenseActive();
        var unsigned = new NetworkHelloSignaturePayload(
            "ok",
            configuration.Mode,
            configuration.SiteId,
            configuration.ServerNodeId,
            server?.MachineName,
            server?.ApiBaseUrl,
            configuration.ApiPort,
            configuration.DiscoveryEnabled,
            networkLicenseActive,
            ApiVersion,
            runtime.ServerAppVersion,
            runtime.ApiContractVersion,
            runtime.MinimumClientVersion,
            runtime.DatabaseSchemaVersion,
            runtime.MutationPolicy,
            serverTimeUtc);
        // The signing call reuses this connection and passes no transaction.
        var signed = await _identity.SignHelloAsync(connection, null, unsigned);
        return new NetworkHelloResponse(
            unsigned.Status,
            unsigned.Mode,
            unsigned.SiteId,
            unsigned.ServerNodeId,
            unsigned.ServerName,
            unsigned.ApiBaseUrl,
            unsigned.ApiPort,
            unsigned.DiscoveryEnabled,
            unsigned.NetworkLicenseActive,
            unsigned.ApiVersion,
            unsigned.ServerAppVersion,
            unsigned.ApiContractVersion,
            unsigned.MinimumClientVersion,
            unsigned.DatabaseSchemaVersion,
            unsigned.MutationPolicy,
            signed.KeyId,
            signed.PublicKey,
            signed.PublicKeyFingerprint,
            signed.Signature,
            signed.SignatureAlgorithm,
            unsigned.ServerTimeUtc);
    }

    /// <summary>
    /// Returns null unless all three conditions hold: the mode is exactly "server", discovery is
    /// enabled, and the network license is active. The discovery answer is not signed. It carries
    /// only the key id and the fingerprint from the identity summary for this site id.
    /// </summary>
    public async Task<NetworkDiscoveryResponse?> GetDiscoveryResponseAsync()
    {
        await using var connection = _db.Open();
        await EnsureActiveConfigurationAsync(connection);
        var configuration = await LoadConfigurationAsync(connection);
        if (!string.Equals(configuration.Mode, "server", StringComparison.Ordinal) ||
            !configuration.DiscoveryEnabled ||
            !IsNetworkLicenseActive())
        {
            return null;
        }

        NetworkNodeRow? server = null;
        if (configuration.ServerNodeId is not null)
        {
            server = await LoadNodeAsync(connection, configuration.ServerNodeId.Value);
        }

        var runtime = _runtime.GetSnapshot();
        var serverIdentity = await _identity.GetSummaryAsync(configuration.SiteId);
        // When no server node is registered, the name falls back to the local machine name while
        // ApiBaseUrl stays null.
        return new NetworkDiscoveryResponse(
            "garvilio-pro-server-v1",
            configuration.SiteId,
            configuration.ServerNodeId,
            server?.MachineName ?? Environment.MachineName,
            configuration.ApiPort,
            server?.ApiBaseUrl,
            runtime.ServerAppVersion,
            runtime.ApiContractVersion,
            runtime.MinimumClientVersion,
            runtime.DatabaseSchemaVersion,
            runtime.MutationPolicy,
            serverIdentity.KeyId,
            serverIdentity.PublicKeyFingerprint,
            DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// This read also writes. ReconcileStaleNodesAsync runs before loading, so the returned
    /// statuses reflect the two-minute timeout. With includeNodes false the node array is empty,
    /// but the license flag is still evaluated.
    /// </summary>
    public async Task<NetworkConfigurationResponse> GetConfigurationAsync(bool includeNodes = true)
    {
        await using var connection = _db.Open();
        await EnsureActiveConfigurationAsync(connection);
        await ReconcileStaleNodesAsync(connection);
        var configuration = await LoadConfigurationAsync(connection);
        var nodes = includeNodes ? await LoadNodesAsync(connection) : Array.Empty<NetworkNodeRow>();
        return ToResponse(configuration, nodes);
    }

    /// <summary>
    /// All input checks run before a connection is opened, in this order: mode, port, client limit,
    /// license. Switching to standalone needs no license, so an unlicensed site can always fall
    /// back to standalone.
    /// </summary>
    public async Task<NetworkConfigurationResponse> SaveConfigurationAsync(
        SaveNetworkConfigurationRequest request,
        long? userId,
        string machineName)
    {
        var mode = NormalizeMode(request.Mode);
        // Accepts ports 1024 through 65535 inclusive. For example, 80 and 70000 are rejected,
        // while 1024 and 65535 pass.
        if (request.ApiPort is < 1024 or > 65535)
        {
            throw new InvalidOperationException("invalid_network_port");
        }

        // The client limit must be from 1 to 10. A value of 0 or 11 throws
        // invalid_network_client_limit.
        if (request.MaxClients is < 1 or > 10)
        {
            throw new InvalidOperationException("invalid_network_client_limit");
        }

        if (!string.Equals(mode, "standalone", StringComparison.Ordinal) && !IsNetworkLicenseActive())
        {
            throw new InvalidOperationException("license_network_required");
        }

        await using var connection = _db.Open();
        await using var transaction = await connection.BeginTransactionAsync();
        // The default row is created inside this transaction, so the row-locking select below
        // always finds an active row to lock.
        await EnsureActiveConfigurationAsync(connection, transaction);
        // Locking the configuration row serializes this update with RegisterNodeAsync, which takes
        // the same lock.
        var configuration = await LoadConfigurationForUpdateAsync(connection, transaction);

        // site_id is never changed here. server_node_id is cleared only when the mode is
        // standalone and is kept for server or client. Lowering max_clients does not deactivate
        // existing clients; it only limits later registrations.
        await connection.ExecuteAsync(
            """
            UPDATE network_configuration
            SET mode = @Mode,
                api_port = @ApiPort,
                discovery_enabled = @DiscoveryEnabled,
                max_clients = @MaxClients,
                server_node_id = CASE WHEN @Mode = 'standalone' THEN NULL ELSE server_node_id END,
                updated_at = now()
            WHERE id = @Id
            """,
            new
            {
                configuration.Id,
                Mode = mode,
                request.ApiPort,
                request.DiscoveryEnabled,
                request.MaxClients
            },
            transaction);

        await WriteAuditAsync(
            connection,
            transaction,
            userId,
            "network.configuration_updated",
            "network_configuration",
            configuration.Id.ToString(),
            machineName);
        // The audit row is written in the same transaction, so it commits together with the update
        // or not at all.
        await transaction.CommitAsync();

        // Re-reads on a new connection after commit. This also runs the stale-node reconcile and
        // returns the full node list.
        return await GetConfigurationAsync();
    }

    /// <summary>
    /// Registers a node or refreshes an existing one, identified by its machine fingerprint.
    /// Machine name, fingerprint and display name are required after trimming, and a blank value
    /// throws invalid_network_machine. A blank app version is stored as an empty string, and a
    /// blank API URL or license subject is stored as null. The license is checked before any
    /// database work.
    /// </summary>
    public async Task<NetworkNodeItem> RegisterNodeAsync(
        RegisterNetworkNodeRequest request,
        long? userId,
        string? remoteIp,
        string auditMachineName)
    {
        var role = NormalizeRole(request.Role);
        var machineName = NormalizeRequired(request.MachineName, "invalid_network_machine");
        var fingerprint = NormalizeRequired(request.MachineFingerprint, "invalid_network_machine");
        var displayName = NormalizeRequired(request.DisplayName, "invalid_network_machine");
        var apiBaseUrl = Normalize(request.ApiBaseUrl);
        var appVersion = Normalize(request.AppVersion) ?? "";
        var licenseSubject = Normalize(request.LicenseSubject);

        if (!IsNetworkLicenseActive())
        {
            throw new InvalidOperationException("license_network_required");
        }

        await using var connection = _db.Open();
        await using var transaction = await connection.BeginTransactionAsync();
        await EnsureActiveConfigurationAsync(connection, transaction);
        var configuration = await LoadConfigurationForUpdateAsync(connection, transaction);
        // Standalone rejects both roles. A server role needs server mode, and a client role is
        // accepted in client or server mode.
        if (string.Equals(configuration.Mode, "standalone", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("network_not_enabled");
        }

        if (string.Equals(role, "server", StringComparison.Ordinal) &&
            !string.Equals(configuration.Mode, "server", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("network_server_not_enabled");
        }

        if (string.Equals(role, "client", StringComparison.Ordinal) &&
            !string.Equals(configuration.Mode, "client", StringComparison.Ordinal) &&
            !string.Equals(configuration.Mode, "server", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("network_client_not_enabled");
        }

        // The fingerprint match is case-insensitive, so "ABC-1" and "abc-1" resolve to the same
        // node. The matched row is locked until commit. Dapper's QuerySingleOrDefault throws if
        // more than one row matches.
        var existing = await connection.QuerySingleOrDefaultAsync<NetworkNodeRow>(
            """
            SELECT id,
                   role,
                   status,
                   machine_name AS MachineName,
                   machine_fingerprint AS MachineFingerprint,
                   display_name AS DisplayName,
                   api_base_url AS ApiBaseUrl,
                   first_seen_at AS FirstSeenAt,
                   last_seen_at AS LastSeenAt,
                   last_ip::text AS LastIp,
                   app_version AS AppVersion,
                   license_subject AS LicenseSubject
            FROM network_nodes
            WHERE lower(machine_fingerprint) = lower(@Fingerprint)
            FOR UPDATE
            """,
            new { Fingerprint = fingerprint },
            transaction);
        // A blocked node cannot re-register itself. After UnblockNodeAsync sets it to inactive,
        // registration works again.
        if (existing is not null &&
            string.Equals(existing.Status, "blocked", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("network_client_blocked");
        }

        // Only clients are limited, and only those in starting or active state are counted. Stale
        // or inactive clients do not use up a slot. The node being registered is excluded, so
        // re-registering does not count against itself.
        if (string.Equals(role, "client", StringComparison.Ordinal))
        {
            var activeClients = await connection.ExecuteScalarAsync<int>(
                """
                SELECT count(*)
                FROM network_nodes
                WHERE role = 'client'
                  AND status IN ('starting', 'active')
                  AND (@ExistingId IS NULL OR id <> @ExistingId)
                """,
                new { ExistingId = existing?.Id },
                transaction);
            // For example, with MaxClients 3 and three other active clients, the count is 3 and a
            // new client is rejected. If this node is already one of those three, it is excluded,
            // the count is 2, and it passes. Because of the configuration row lock, two new
            // clients cannot both pass the check at the same time.
            if (activeClients >= configuration.MaxClients)
            {
                throw new InvalidOperationException("network_client_limit_reached");
            }
        }

        long nodeId;
        if (existing is null)
        {
            // first_seen_at and last_seen_at are not set here, so they take the table's defaults.
            // A null remoteIp becomes a null inet value.
            nodeId = await connection.ExecuteScalarAsync<long>(
                """
                INSERT INTO network_nodes (
                    role,
                    status,
                    machine_name,
                    machine_fingerprint,
                    display_name,
                    api_base_url,
                    last_ip,
                    app_version,
                    license_subject
                )
                VALUES (
                    @Role,
                    'active',
                    @MachineName,
                    @MachineFingerprint,
                    @DisplayName,
                    @ApiBaseUrl,
                    @LastIp::inet,
                    @AppVersion,
                    @LicenseSubject
                )
                RETURNING id
                """,
                new
                {
                    Role = role,
                    MachineName = machineName,
                    MachineFingerprint = fingerprint,
                    DisplayName = displayName,
                    ApiBaseUrl = apiBaseUrl,
                    LastIp = remoteIp,
                    AppVersion = appVersion,
                    LicenseSubject = licenseSubject
                },
                transaction);
        }
        else
        {
            // The fingerprint and first_seen_at are kept. Role, name, address and versions are
            // overwritten, and the status returns to active whatever it was before (blocked rows
            // already threw above).
            nodeId = existing.Id;
            await connection.ExecuteAsync(
                """
                UPDATE network_nodes
                SET role = @Role,
                    status = 'active',
                    machine_name = @MachineName,
                    display_name = @DisplayName,
                    api_base_url = @ApiBaseUrl,
                    last_seen_at = now(),
                    last_ip = @LastIp::inet,
                    app_version = @AppVersion,
                    license_subject = @LicenseSubject,
                    updated_at = now()
                WHERE id = @Id
                """,
                new
                {
                    Id = nodeId,
                    Role = role,
                    MachineName = machineName,
                    DisplayName = displayName,
                    ApiBaseUrl = apiBaseUrl,
                    LastIp = remoteIp,
                    AppVersion = appVersion,
                    LicenseSubject = licenseSubject
                },
                transaction);
        }

        // A server registration points the configuration at this node, and the last server to
        // register wins. Hello and discovery read their server name and URL through this link.
        if (string.Equals(role, "server", StringComparison.Ordinal))
        {
            await connection.ExecuteAsync(
                """
                UPDATE network_configuration
                SET server_node_id = @NodeId,
                    updated_at = now()
                WHERE id = @ConfigurationId
                """,
                new { NodeId = nodeId, ConfigurationId = configuration.Id },
                transaction);
        }

        await WriteAuditAsync(connection, transaction, userId, "network.node_registered", "network_nodes", nodeId.ToString(), auditMachineName);
        await transaction.CommitAsync();

        // Reads the committed row on a fresh connection and maps it to the API item. It throws
        // network_node_not_found if the row is gone.
        await using var readConnection = _db.Open();
        var row = await LoadNodeAsync(readConnection, nodeId)
            ?? throw new InvalidOperationException("network_node_not_found");
        return ToItem(row);
    }

    /// <summary>
    /// A single UPDATE ... RETURNING with no transaction. There is no configuration or license
    /// check and no client-limit check. A stale or inactive node becomes active again. An empty app
    /// version keeps the stored version. An unknown fingerprint throws network_node_not_registered.
    /// </summary>
    public async Task<NetworkNodeItem> HeartbeatAsync(NetworkHeartbeatRequest request, string? remoteIp)
    {
        var fingerprint = NormalizeRequired(request.MachineFingerprint, "invalid_network_machine");
        var appVersion = Normalize(request.AppVersion) ?? "";
        await using var connection = _db.Open();
        var row = await connection.QuerySingleOrDefaultAsync<NetworkNodeRow>(
            """
            UPDATE network_nodes
            SET status = CASE WHEN status = 'blocked' THEN status ELSE 'active' END,
                last_seen_at = now(),
                last_ip = @LastIp::inet,
                app_version = CASE WHEN @AppVersion = '' THEN app_version ELSE @AppVersion END,
                updated_at = now()
            WHERE lower(machine_fingerprint) = lower(@Fingerprint)
            RETURNING id,
                      role,
                      status,
                      machine_name AS MachineName,
                      machine_fingerprint AS MachineFingerprint,
                      display_name AS DisplayName,
                      api_base_url AS ApiBaseUrl,
                      first_seen_at AS FirstSeenAt,
                      last_seen_at AS LastSeenAt,
                      last_ip::text AS LastIp,
                      app_version AS AppVersion,
                      license_subject AS LicenseSubject
            """,
            new { Fingerprint = fingerprint, LastIp = remoteIp, AppVersion = appVersion });
        if (row is null)
        {
            throw new InvalidOperationException("network_node_not_registered");
        }

        // The UPDATE has already run by this point, so a blocked node's last_seen_at and IP are
        // still refreshed before this throws. Its status stays blocked.
        if (string.Equals(row.Status, "blocked", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("network_client_blocked");
        }

        return ToItem(row);
    }

    public Task<NetworkNodeItem> BlockNodeAsync(long id, long? userId, string machineName)
    {
        return SetNodeStatusAsync(id, "blocked", userId, machineName);
    }

    /// <summary>
    /// Unblocking sets the node to inactive, not active. The node becomes active again on its next
    /// heartbeat or registration.
    /// </summary>
    public Task<NetworkNodeItem> UnblockNodeAsync(long id, long? userId, string machineName)
    {
        return SetNodeStatusAsync(id, "inactive", userId, machineName);
    }

    /// <summary>
    /// Locks the node row, refuses any node whose role is server, updates the status and writes the
    /// audit entry in the same transaction. An unknown id throws network_node_not_found.
    /// </summary>
    private async Task<NetworkNodeItem> SetNodeStatusAsync(long id, string status, long? userId, string machineName)
    {
        await using var connection = _db.Open();
        await using var transaction = await connection.BeginTransactionAsync();
        var current = await LoadNodeForUpdateAsync(connection, id, transaction)
            ?? throw new InvalidOperationException("network_node_not_found");
        if (string.Equals(current.Role, "server", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("invalid_network_node_action");
        }

        var updated = await connection.QuerySingleAsync<NetworkNodeRow>(
            """
            UPDATE network_nodes
            SET status = @Status,
                updated_at = now()
            WHERE id = @Id
            RETURNING id,
                      role,
                      status,
                      machine_name AS MachineName,
                      machine_fingerprint AS MachineFingerprint,
                      display_name AS DisplayName,
                      api_base_url AS ApiBaseUrl,
                      first_seen_at AS FirstSeenAt,
                      last_seen_at AS LastSeenAt,
                      last_ip::text AS LastIp,
                      app_version AS AppVersion,
                      license_subject AS LicenseSubject
            """,
            new { Id = id, Status = status },
            transaction);
        // The audit action comes from the status. Any other status throws after the UPDATE but
        // before commit, so the transaction is not committed.
        var auditAction = status switch
        {
            "blocked" => "network.node_blocked",
            "inactive" => "network.node_inactive",
            _ => throw new InvalidOperationException("unsupported_network_node_status:" + status)
        };
        await WriteAuditAsync(connection, transaction, userId, auditAction, "network_nodes", id.ToString(), machineName);
        await transaction.CommitAsync();
        return ToItem(updated);
    }

    /// <summary>
    /// All three conditions must hold: the license is allowed, its type is "full", and its
    /// activation is "activated". The type and activation checks ignore case. Nothing is cached
    /// here.
    /// </summary>
    private bool IsNetworkLicenseActive()
    {
        var status = _license.GetStatus();
        return status.IsAllowed &&
               string.Equals(status.LicenseType, "full", StringComparison.OrdinalIgnoreCase) &&
               string.Equals(status.ActivationStatus, "activated", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Inserts a default row only when no active row exists: standalone mode, port 5200, discovery
    /// on, at most 10 clients, and a site id built from "site-" plus an md5 hash of the clock and a
    /// random value. When an active row already exists, nothing changes.
    /// </summary>
    private static async Task EnsureActiveConfigurationAsync(Npgsql.NpgsqlConnection connection, Npgsql.NpgsqlTransaction? transaction = null)
    {
        await connection.ExecuteAsync(
            """
            INSERT INTO network_configuration (is_active, mode, site_id, api_port, discovery_enabled, max_clients)
            SELECT TRUE,
                   'standalone',
                   'site-' || md5(clock_timestamp()::text || random()::text),
                   5200,
                   TRUE,
                   10
            WHERE NOT EXISTS (
                SELECT 1
                FROM network_configuration
                WHERE is_active = TRUE
            )
            """,
            transaction: transaction);
    }

    /// <summary>
    /// Marks starting or active nodes as stale once last_seen_at is more than two minutes old. For
    /// example, a node last seen three minutes ago becomes stale, while one seen ninety seconds ago
    /// is untouched. Blocked and inactive nodes are never changed.
    /// </summary>
    private static Task ReconcileStaleNodesAsync(Npgsql.NpgsqlConnection connection, Npgsql.NpgsqlTransaction? transaction = null)
    {
        return connection.ExecuteAsync(
            """
            UPDATE network_nodes
            SET status = 'stale',
                updated_at = now()
            WHERE status IN ('starting', 'active')
              AND last_seen_at < now() - interval '2 minutes'
            """,
            transaction: transaction);
    }

    /// <summary>
    /// QuerySingle throws if no active row is found, which is why callers run
    /// EnsureActiveConfigurationAsync first. LIMIT 1 makes it read exactly one row even if several
    /// are active.
    /// </summary>
    private static async Task<NetworkConfigurationRow> LoadConfigurationAsync(Npgsql.NpgsqlConnection connection, Npgsql.NpgsqlTransaction? transaction = null)
    {
        return await connection.QuerySingleAsync<NetworkConfigurationRow>(
            """
            SELECT id,
                   mode,
                   site_id AS SiteId,
                   server_node_id AS ServerNodeId,
                   api_port AS ApiPort,
                   discovery_enabled AS DiscoveryEnabled,
                   max_clients AS MaxClients
            FROM network_configuration
            WHERE is_active = TRUE
            LIMIT 1
            """,
            transaction: transaction);
    }

    /// <summary>
    /// Same query as LoadConfigurationAsync plus FOR UPDATE. It therefore needs a transaction, and
    /// the lock is held until that transaction ends.
    /// </summary>
    private static async Task<NetworkConfigurationRow> LoadConfigurationForUpdateAsync(Npgsql.NpgsqlConnection connection, Npgsql.NpgsqlTransaction transaction)
    {
        return await connection.QuerySingleAsync<NetworkConfigurationRow>(
            """
            SELECT id,
                   mode,
                   site_id AS SiteId,
                   server_node_id AS ServerNodeId,
                   api_port AS ApiPort,
                   discovery_enabled AS DiscoveryEnabled,
                   max_clients AS MaxClients
            FROM network_configuration
            WHERE is_active = TRUE
            LIMIT 1
            FOR UPDATE
            """,
            transaction: transaction);
    }

    /// <summary>
    /// Returns null for an unknown id. last_ip is cast to text so that it maps to a string.
    /// </summary>
    private static Task<NetworkNodeRow?> LoadNodeAsync(Npgsql.NpgsqlConnection connection, long id, Npgsql.NpgsqlTransaction? transaction = null)
    {
        return connection.QuerySingleOrDefaultAsync<NetworkNodeRow>(
            """
            SELECT id,
                   role,
                   status,
                   machine_name AS MachineName,
                   machine_fingerprint AS MachineFingerprint,
                   display_name AS DisplayName,
                   api_base_url AS ApiBaseUrl,
                   first_seen_at AS FirstSeenAt,
                   last_seen_at AS LastSeenAt,
                   last_ip::text AS LastIp,
                   app_version AS AppVersion,
                   license_subject AS LicenseSubject
            FROM network_nodes
            WHERE id = @Id
            """,
            new { Id = id },
            transaction);
    }

    /// <summary>
    /// Locking variant used by SetNodeStatusAsync, so that a concurrent status change waits for the
    /// current one.
    /// </summary>
    private static Task<NetworkNodeRow?> LoadNodeForUpdateAsync(Npgsql.NpgsqlConnection connection, long id, Npgsql.NpgsqlTransaction transaction)
    {
        return connection.QuerySingleOrDefaultAsync<NetworkNodeRow>(
            """
            SELECT id,
                   role,
                   status,
                   machine_name AS MachineName,
                   machine_fingerprint AS MachineFingerprint,
                   display_name AS DisplayName,
                   api_base_url AS ApiBaseUrl,
                   first_seen_at AS FirstSeenAt,
                   last_seen_at AS LastSeenAt,
                   last_ip::text AS LastIp,
                   app_version AS AppVersion,
                   license_subject AS LicenseSubject
            FROM network_nodes
            WHERE id = @Id
            FOR UPDATE
            """,
            new { Id = id },
            transaction);
    }

    /// <summary>
    /// The text sort with role DESC puts "server" before "client". Within each role, rows are
    /// ordered by status, then most recently seen first. At most 100 rows are returned.
    /// </summary>
    private static async Task<IReadOnlyCollection<NetworkNodeRow>> LoadNodesAsync(Npgsql.NpgsqlConnection connection, Npgsql.NpgsqlTransaction? transaction = null)
    {
        var rows = await connection.QueryAsync<NetworkNodeRow>(
            NodeListSql + "\nORDER BY role DESC, status, last_seen_at DESC LIMIT 100",
            transaction: transaction);
        return rows.AsList();
    }

    /// <summary>
    /// Shared column list with no ordering, so LoadNodesAsync can append ORDER BY and
    /// ListNodesPageAsync can wrap it as a subquery. The aliases are unquoted, so PostgreSQL folds
    /// them to lowercase, and the unquoted outer column names fold the same way and still match.
    /// </summary>
    private const string NodeListSql = """
    SELECT id,
           role,
           status,
           machine_name AS MachineName,
           machine_fingerprint AS MachineFingerprint,
           display_name AS DisplayName,
           api_base_url AS ApiBaseUrl,
           first_seen_at AS FirstSeenAt,
           last_seen_at AS LastSeenAt,
           last_ip::text AS LastIp,
           app_version AS AppVersion,
           license_subject AS LicenseSubject
    FROM network_nodes
""";
    /// <summary>
    /// Paging settings passed to GridPageSql.ReadAsync: the key column "Id" and a sort list on
    /// Role, Status and LastSeenAt, with Status given a false flag the others do not have.
    /// </summary>
    private static readonly GarviLio.Pro.Api.Data.GridReadDefinition<GarviLio.Pro.Core.Settings.NetworkNodeGridItem> NodeDefinition = new(
        "Id",
        new[]
        {
            new GarviLio.Pro.Core.Lists.GridSort("Role"),
            new GarviLio.Pro.Core.Lists.GridSort("Status", false),
            new GarviLio.Pro.Core.Lists.GridSort("LastSeenAt")
        });

    /// <summary>
    /// The paged grid read leaves out the fingerprint, first-seen time and license subject. It does
    /// not run the stale reconcile, so its statuses can lag until GetConfigurationAsync runs.
    /// </summary>
    public async Task<GarviLio.Pro.Core.Lists.ReadPage<GarviLio.Pro.Core.Settings.NetworkNodeGridItem>> ListNodesPageAsync(GarviLio.Pro.Core.Lists.GridReadQuery query, CancellationToken ct = default)
    {
        await using var connection = _db.Open();
        return await GarviLio.Pro.Api.Data.GridPageSql.ReadAsync<GarviLio.Pro.Core.Settings.NetworkNodeGridItem>(
            connection,
            "SELECT id,role,status,MachineName,DisplayName,ApiBaseUrl,LastSeenAt,LastIp,AppVersion FROM (\n"
            + NodeListSql
            + "\n) node_list",
            null,
            query,
            NodeDefinition,
            ct);
    }

    /// <summary>
    /// Takes the caller's transaction, so the audit rows share its commit or rollback.
    /// </summary>
    private static Task WriteAuditAsync(Npgsql.NpgsqlConnection connection, Npgsql.NpgsqlTransaction transaction, long? userId, string action, string entityType, string entityId, string machineName)
    {
        return GarviLio.Pro.Api.Shared.AuditLogWriter.WriteAsync(connection, transaction, userId, action, entityType, entityId, machineName);
    }

    /// <summary>
    /// The license flag is evaluated when the response is built, not read from the database.
    /// </summary>
    private NetworkConfigurationResponse ToResponse(NetworkConfigurationRow configuration, IReadOnlyCollection<NetworkNodeRow> nodes)
    {
        return new NetworkConfigurationResponse(
            configuration.Mode,
            configuration.SiteId,
            configuration.ServerNodeId,
            configuration.ApiPort,
            configuration.DiscoveryEnabled,
            configuration.MaxClients,
            IsNetworkLicenseActive(),
            nodes.Select(ToItem).ToArray());
    }

    /// <summary>
    /// Copies every column of the row one-to-one into the API item, including the fingerprint and
    /// license subject.
    /// </summary>
    private static NetworkNodeItem ToItem(NetworkNodeRow row)
    {
        return new NetworkNodeItem(
            row.Id,
            row.Role,
            row.Status,
            row.MachineName,
            row.MachineFingerprint,
            row.DisplayName,
            row.ApiBaseUrl,
            row.FirstSeenAt,
            row.LastSeenAt,
            row.LastIp,
            row.AppVersion,
            row.LicenseSubject);
    }

    /// <summary>
    /// Trims and lowercases, so " Server " becomes "server". Null, blank or any other word throws
    /// invalid_network_mode.
    /// </summary>
    private static string NormalizeMode(string value)
    {
        var normalized = NormalizeRequired(value, "invalid_network_mode").ToLowerInvariant();
        if (normalized is "standalone" or "server" or "client")
        {
            return normalized;
        }

        throw new InvalidOperationException("invalid_network_mode");
    }

    /// <summary>
    /// Only "server" or "client" are accepted, case-insensitively after trimming. "standalone" is a
    /// mode, not a role, and is rejected.
    /// </summary>
    private static string NormalizeRole(string value)
    {
        var normalized = NormalizeRequired(value, "invalid_network_role").ToLowerInvariant();
        if (normalized is "server" or "client")
        {
            return normalized;
        }

        throw new InvalidOperationException("invalid_network_role");
    }

    /// <summary>
    /// Shared required-value check. A null, empty or whitespace-only value throws the given error
    /// code, and otherwise the trimmed value is returned.
    /// </summary>
    private static string NormalizeRequired(string? value, string errorCode)
    {
        var normalized = Normalize(value);
        if (!string.IsNullOrWhiteSpace(normalized))
        {
            return normalized;
        }

        throw new InvalidOperationException(errorCode);
    }


    /// <summary>
    /// Trims the value and turns empty or whitespace-only results into null, so callers see either
    /// null or non-blank text.
    /// </summary>
    private static string? Normalize(string? value)
    {
        var normalized = value?.Trim();
        return string.IsNullOrWhiteSpace(normalized) ? null : normalized;
    }

    /// <summary>
    /// Dapper fills this row by column name. id and mode come in unaliased and match the properties
    /// case-insensitively.
    /// </summary>
    private sealed class NetworkConfigurationRow
    {
        public long Id { get; set; }
        public string Mode { get; set; } = "";
        public string SiteId { get; set; } = "";
        public long? ServerNodeId { get; set; }
        public int ApiPort { get; set; }
        public bool DiscoveryEnabled { get; set; }
        public int MaxClients { get; set; }
    }

    /// <summary>
    /// Filled by the node queries, whose aliases match these property names. ApiBaseUrl, LastIp and
    /// LicenseSubject can be null.
    /// </summary>
    private sealed class NetworkNodeRow
    {
        public long Id { get; set; }
        public string Role { get; set; } = "";
        public string Status { get; set; } = "";
        public string MachineName { get; set; } = "";
        public string MachineFingerprint { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string? ApiBaseUrl { get; set; }
        public DateTimeOffset FirstSeenAt { get; set; }
        public DateTimeOffset LastSeenAt { get; set; }
        public string? LastIp { get; set; }
        public string AppVersion { get; set; } = "";
        public string? LicenseSubject { get; set; }
    }
}
