/*
 * Records what installations report about themselves and serves operations views and update
 * releases built from that data, stored in PostgreSQL through Dapper and Npgsql. Registration,
 * heartbeats, events and update reports each open one connection and one transaction. They write
 * to the installations row and its side tables (update status, license assignments, heartbeats,
 * events) and commit only at the end, so a thrown error leaves nothing written.
 * ReconcileStatusesAsync moves installations between online and offline by comparing last_seen_at
 * with a cutoff from OpsOptions, and the summary, detail and search reads run it first. Release
 * methods validate package metadata, clear a channel's current flag before setting a new one, and
 * turn the current release into a manifest.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Dapper;
using GarviLio.Pro.Api.Data;
using GarviLio.Pro.Core.Lists;
using Microsoft.Extensions.Options;
using Npgsql;

namespace GarviLio.Pro.Api.Ops;

/// <summary>
/// Holds no mutable state beyond the injected services and options. Each public method opens its
/// own connection from Db, so concurrent calls share only the database. Every rejected input or
/// missing row surfaces as an InvalidOperationException whose message is a snake_case error code.
/// </summary>
public sealed class OpsService
{
    /// <summary>
    /// Source of the NpgsqlConnection each method opens and disposes with await using. No
    /// connection is kept in a field.
    /// </summary>
    private readonly Db _db;
    /// <summary>
    /// Used only by RegisterOrUpdateAsync: it normalizes the reported fingerprint and builds a
    /// short id from it when the client sends none.
    /// </summary>
    private readonly InstallationIdentityService _identity;
    /// <summary>
    /// Supplies the status stored on registration. Heartbeats write 'online' directly, and
    /// ReconcileStatusesAsync rewrites status later from last_seen_at.
    /// </summary>
    private readonly InstallationStatusService _status;
    /// <summary>
    /// Maps the reported license type and activation status to the pair stored on installations,
    /// heartbeats and license assignments.
    /// </summary>
    private readonly InstallationLicensingProjectionService _licensing;
    /// <summary>
    /// Decides the outdated flag from the current version, the latest available version and the
    /// client's own flag.
    /// </summary>
    private readonly InstallationUpdateProjectionService _updates;
    /// <summary>
    /// The options value is read once in the constructor. OfflineAfterMinutes sets the cutoff in
    /// ReconcileStatusesAsync.
    /// </summary>
    private readonly OpsOptions _options;

    private const string InstallationsSql = """
        SELECT installation.id,
               installation.machine_short_id AS MachineShortId,
               installation.client_name AS ClientName,
               installation.machine_name AS MachineName,
               installation.current_version AS CurrentVersion,
               installation.current_channel AS CurrentChannel,
               installation.license_type AS LicenseType,
               installation.activation_status AS ActivationStatus,
               installation.status,
               installation.last_seen_at AS LastSeenAt,
               installation.last_online_at AS LastOnlineAt,
               COALESCE(update_status.is_outdated, FALSE) AS IsOutdated,
               update_status.latest_available_version AS LatestAvailableVersion,
               installation.api_mode AS ApiMode,
               installation.local_api_status AS LocalApiStatus
        FROM installations installation
        LEFT JOIN installation_update_status update_status ON update_status.installation_id = installation.id
        WHERE (
                @Search IS NULL
                OR installation.machine_short_id ILIKE @Search
                OR installation.machine_name ILIKE @Search
                OR COALESCE(installation.client_name, '') ILIKE @Search
                OR COALESCE(installation.current_version, '') ILIKE @Search
             )
        """;

    private const string HeartbeatsSql = """
        SELECT id,
               received_at AS ReceivedAt,
               version,
               license_type AS LicenseType,
               activation_status AS ActivationStatus,
               trial_days_remaining AS TrialDaysRemaining,
               local_api_status AS LocalApiStatus,
               update_status AS UpdateStatus,
               CASE WHEN @IncludePayload THEN payload::text ELSE NULL::text END AS PayloadJson
        FROM installation_heartbeats
        WHERE installation_id = @InstallationId
        """;

    private const string EventsSql = """
        SELECT id,
               created_at AS CreatedAt,
               event_type AS EventType,
               message,
               CASE WHEN @IncludePayload THEN payload::text ELSE NULL::text END AS PayloadJson
        FROM installation_events
        WHERE installation_id = @InstallationId
        """;

    /// <summary>
    /// Paging definition for installations. Id is the row key, and the default order is LastSeenAt
    /// and then Id, so rows with the same last-seen time still come back in a fixed order.
    /// </summary>
    private static readonly GridReadDefinition<InstallationListItem> InstallationsDefinition = new(
        key: "Id",
        defaultSorts: new[]
        {
            new GridSort("LastSeenAt", true),
            new GridSort("Id", true),
        });

    /// <summary>
    /// Paging definition for heartbeats, ordered by ReceivedAt with Id breaking ties between
    /// heartbeats received at the same instant.
    /// </summary>
    private static readonly GridReadDefinition<InstallationHeartbeatItem> HeartbeatsDefinition = new(
        key: "Id",
        defaultSorts: new[]
        {
            new GridSort("ReceivedAt", true),
            new GridSort("Id", true),
        });

    /// <summary>
    /// Paging definition for events, ordered by CreatedAt with Id as tiebreaker. Events written in
    /// one reconcile share a timestamp, so that tiebreaker matters.
    /// </summary>
    private static readonly GridReadDefinition<InstallationEventItem> EventsDefinition = new(
        key: "Id",
        defaultSorts: new[]
        {
            new GridSort("CreatedAt", true),
            new GridSort("Id", true),
        });

    /// <summary>
    /// Receives the collaborators from dependency injection and unwraps the options value once, so
    /// this instance keeps the option values it saw at construction.
    /// </summary>
    public OpsService(
        Db db,
        InstallationIdentityService identity,
        InstallationStatusService status,
        InstallationLicensingProjectionService licensing,
        InstallationUpdateProjectionService updates,
        IOptions<OpsOptions> options)
    {
        _db = db;
        _identity = identity;
        _status = status;
        _licensing = licensing;
        _updates = updates;
        _options = options.Value;
    }

    /// <summary>
    /// Creates or refreshes the installations row found by fingerprint, then upserts update status
    /// and the license assignment in the same transaction. It returns the id, short id, stored
    /// status, timestamp and license pair. Values that need no database are computed before the
    /// connection opens.
    /// </summary>
    public async Task<InstallationRegistrationResponse> RegisterOrUpdateAsync(
        InstallationRegistrationRequest request,
        string ipAddress,
        CancellationToken cancellationToken)
    {
        // The normalized fingerprint is the lookup key below. Two requests count as the same
        // installation only when their fingerprints normalize to the same value.
        var fingerprint = _identity.NormalizeFingerprint(request.MachineFingerprint);
        // A supplied short id wins after trimming and upper-casing, so ' ab12 ' becomes 'AB12'.
        // Otherwise one is built from the fingerprint. The chosen value is written on both insert
        // and update, so a request without a short id replaces a stored one with the built value.
        var machineShortId = string.IsNullOrWhiteSpace(request.MachineShortId)
            ? _identity.BuildShortId(fingerprint)
            : request.MachineShortId.Trim().ToUpperInvariant();
        // One timestamp is reused for every column and row this call writes. On a new
        // installation, first_seen_at, last_seen_at, created_at and the install event time match
        // exactly.
        var now = DateTimeOffset.UtcNow;
        var projection = _licensing.Normalize(request.LicenseType, request.ActivationStatus);
        // Status is resolved with no previous value. The same status goes into the row and into
        // the response.
        var status = _status.ResolveStatus(now, null);
        var currentVersion = NormalizeText(request.AppVersion);
        var latestAvailable = NormalizeText(request.LatestAvailableVersion);
        // isOutdated feeds only the update status row. The installations row stores the version
        // strings themselves.
        var isOutdated = _updates.ResolveOutdated(currentVersion, latestAvailable, request.IsUpdateAvailable);

        // The connection and the transaction are disposed when the method leaves. If it leaves
        // before CommitAsync, for example when a blank machine name throws, the transaction is
        // rolled back.
        await using var connection = _db.Open();
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

        // Looks up the row inside the transaction. When no row matches, Dapper returns the default
        // tuple, whose Id is 0, and the branch below tests for that.
        var existing = await connection.QuerySingleOrDefaultAsync<(long Id, DateTimeOffset FirstSeenAt)>(
            """
            SELECT id AS Id, first_seen_at AS FirstSeenAt
            FROM installations
            WHERE machine_fingerprint = @MachineFingerprint
            LIMIT 1
            """,
            new { MachineFingerprint = fingerprint },
            transaction);

        long installationId;
        // An Id of 0 means no installation with this fingerprint exists yet.
        if (existing.Id == 0)
        {
            // Insert path. Optional text left blank becomes null, while channel, edition, API
            // mode, local API status and source fall back to 'stable', 'desktop', 'unknown',
            // 'unknown' and 'manual'. A blank machine name throws machine_name_required while the
            // parameter object is being built, before the INSERT is sent.
            installationId = await connection.ExecuteScalarAsync<long>(
                """
                INSERT INTO installations (
                    machine_fingerprint,
                    machine_short_id,
                    client_name,
                    site_tag,
                    commercial_tag,
                    license_code_hash,
                    license_type,
                    activation_status,
                    current_version,
                    current_channel,
                    app_edition,
                    trial_days_remaining,
                    tamper_suspected,
                    first_seen_at,
                    last_seen_at,
                    last_online_at,
                    status,
                    windows_user,
                    machine_name,
                    os_version,
                    app_build,
                    api_mode,
                    local_api_status,
                    last_ip,
                    installation_source,
                    latest_available_version,
                    created_at,
                    updated_at
                )
                VALUES (
                    @MachineFingerprint,
                    @MachineShortId,
                    @ClientName,
                    @SiteTag,
                    @CommercialTag,
                    @LicenseCodeHash,
                    @LicenseType,
                    @ActivationStatus,
                    @CurrentVersion,
                    @CurrentChannel,
                    @AppEdition,
                    @TrialDaysRemaining,
                    @TamperSuspected,
                    @Now,
                    @Now,
                    @Now,
                    @Status,
                    @WindowsUser,
                    @MachineName,
                    @OsVersion,
                    @AppBuild,
                    @ApiMode,
                    @LocalApiStatus,
                    @LastIp,
                    @InstallationSource,
                    @LatestAvailableVersion,
                    @Now,
                    @Now
                )
                RETURNING id
                """,
                new
                {
                    MachineFingerprint = fingerprint,
                    MachineShortId = machineShortId,
                    ClientName = NormalizeText(request.ClientName),
                    SiteTag = NormalizeText(request.SiteTag),
                    CommercialTag = NormalizeText(request.CommercialTag),
                    LicenseCodeHash = NormalizeText(request.LicenseCodeHash),
                    LicenseType = projection.LicenseType,
                    ActivationStatus = projection.ActivationStatus,
                    CurrentVersion = currentVersion,
                    CurrentChannel = NormalizeText(request.Channel) ?? "stable",
                    AppEdition = NormalizeText(request.AppEdition) ?? "desktop",
                    TrialDaysRemaining = request.TrialDaysRemaining,
                    TamperSuspected = request.TamperSuspected,
                    Now = now,
                    Status = status,
                    WindowsUser = NormalizeText(request.WindowsUser),
                    MachineName = NormalizeRequired(request.MachineName, "machine_name_required"),
                    OsVersion = NormalizeText(request.OsVersion),
                    AppBuild = NormalizeText(request.BuildNumber),
                    ApiMode = NormalizeText(request.ApiMode) ?? "unknown",
                    LocalApiStatus = NormalizeText(request.LocalApiStatus) ?? "unknown",
                    LastIp = NormalizeText(ipAddress),
                    InstallationSource = NormalizeText(request.InstallationSource) ?? "manual",
                    LatestAvailableVersion = latestAvailable,
                },
                transaction);

            // The install_detected event is written only on this first insert. Its null payload is
            // stored as an empty JSON object by InsertEventAsync.
            await InsertEventAsync(connection, transaction, installationId, "install_detected", "Installation detected", null, now);
        }
        else
        {
            // Update path. It keeps the matched id and never rewrites first_seen_at.
            installationId = existing.Id;

            // Fields wrapped in COALESCE keep their stored value when the request leaves them
            // blank. Short id, license hash, license type, activation status, trial days, tamper
            // flag, machine name and status are overwritten every time, so registering without a
            // license hash clears the stored one. offline_at and last_error_code are reset to
            // null. No defaults apply here: a blank channel keeps the stored channel rather than
            // becoming 'stable'.
            await connection.ExecuteAsync(
                """
                UPDATE installations
                SET machine_short_id = @MachineShortId,
                    client_name = COALESCE(@ClientName, client_name),
                    site_tag = COALESCE(@SiteTag, site_tag),
                    commercial_tag = COALESCE(@CommercialTag, commercial_tag),
                    license_code_hash = @LicenseCodeHash,
                    license_type = @LicenseType,
                    activation_status = @ActivationStatus,
                    current_version = COALESCE(@CurrentVersion, current_version),
                    current_channel = COALESCE(@CurrentChannel, current_channel),
                    app_edition = COALESCE(@AppEdition, app_edition),
                    trial_days_remaining = @TrialDaysRemaining,
                    tamper_suspected = @TamperSuspected,
                    last_seen_at = @Now,
                    last_online_at = @Now,
                    offline_at = NULL,
                    status = @Status,
                    windows_user = COALESCE(@WindowsUser, windows_user),
                    machine_name = @MachineName,
                    os_version = COALESCE(@OsVersion, os_version),
                    app_build = COALESCE(@AppBuild, app_build),
                    api_mode = COALESCE(@ApiMode, api_mode),
                    local_api_status = COALESCE(@LocalApiStatus, local_api_status),
                    last_ip = COALESCE(@LastIp, last_ip),
                    last_error_code = NULL,
                    installation_source = COALESCE(@InstallationSource, installation_source),
                    latest_available_version = COALESCE(@LatestAvailableVersion, latest_available_version),
                    updated_at = @Now
                WHERE id = @Id
                """,
                new
                {
                    Id = installationId,
                    MachineShortId = machineShortId,
                    ClientName = NormalizeText(request.ClientName),
                    SiteTag = NormalizeText(request.SiteTag),
                    CommercialTag = NormalizeText(request.CommercialTag),
                    LicenseCodeHash = NormalizeText(request.LicenseCodeHash),
                    LicenseType = projection.LicenseType,
                    ActivationStatus = projection.ActivationStatus,
                    CurrentVersion = currentVersion,
                    CurrentChannel = NormalizeText(request.Channel),
                    AppEdition = NormalizeText(request.AppEdition),
                    TrialDaysRemaining = request.TrialDaysRemaining,
                    TamperSuspected = request.TamperSuspected,
                    Now = now,
                    Status = status,
                    WindowsUser = NormalizeText(request.WindowsUser),
                    MachineName = NormalizeRequired(request.MachineName, "machine_name_required"),
                    OsVersion = NormalizeText(request.OsVersion),
                    AppBuild = NormalizeText(request.BuildNumber),
                    ApiMode = NormalizeText(request.ApiMode),
                    LocalApiStatus = NormalizeText(request.LocalApiStatus),
                    LastIp = NormalizeText(ipAddress),
                    InstallationSource = NormalizeText(request.InstallationSource),
                    LatestAvailableVersion = latestAvailable,
                },
                transaction);
        }

        // Update status is written on both paths. Here the channel defaults to 'stable' even for
        // an existing installation, so a request without a channel writes 'stable' into the update
        // status row. The result string follows the client's IsUpdateAvailable flag, not the
        // resolved isOutdated.
        await UpsertUpdateStatusAsync(
            connection,
            transaction,
            installationId,
            currentVersion,
            NormalizeText(request.Channel) ?? "stable",
            latestAvailable,
            isOutdated,
            request.LastUpdateCheckAt,
            request.IsUpdateAvailable ? "update_available" : "up_to_date",
            now);

        // Runs after the installation row exists, because the assignment carries installationId.
        // With a blank license hash it returns without touching anything.
        await UpsertLicenseAssignmentAsync(
            connection,
            transaction,
            installationId,
            NormalizeText(request.LicenseCodeHash),
            projection.LicenseType,
            projection.ActivationStatus,
            now);

        // Nothing written above is visible to other connections until this commit.
        await transaction.CommitAsync(cancellationToken);

        // The response echoes the values computed before the database work, not a re-read of the
        // stored row.
        return new InstallationRegistrationResponse(
            installationId,
            machineShortId,
            status,
            now,
            projection.LicenseType,
            projection.ActivationStatus);
    }

    /// <summary>
    /// Applies a heartbeat from a known installation. It refreshes the installations row, appends
    /// one installation_heartbeats row, then upserts update status and the license assignment, all
    /// in one transaction.
    /// </summary>
    public async Task RecordHeartbeatAsync(
        long installationId,
        InstallationHeartbeatRequest request,
        string ipAddress,
        CancellationToken cancellationToken)
    {
        var now = DateTimeOffset.UtcNow;
        var projection = _licensing.Normalize(request.LicenseType, request.ActivationStatus);

        await using var connection = _db.Open();
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

        // Throws installation_not_found before anything is written, so a heartbeat for an unknown
        // id leaves no history row behind.
        await EnsureInstallationExistsAsync(connection, transaction, installationId);

        var latestAvailable = NormalizeText(request.LatestAvailableVersion);
        var currentVersion = NormalizeText(request.AppVersion);
        // Same outdated rule as registration. The result is used for the heartbeat row and the
        // update status row.
        var isOutdated = _updates.ResolveOutdated(currentVersion, latestAvailable, request.IsUpdateAvailable);

        // The heartbeat sets the row to online and clears offline_at directly, without the status
        // service; ReconcileStatusesAsync may turn it offline again once last_seen_at falls behind
        // the cutoff. Unlike registration, license_code_hash is COALESCEd, so a heartbeat without
        // a hash keeps the stored one. last_error_code keeps its previous value unless a new code
        // is sent. Machine name, short id and client tags are not changed here.
        await connection.ExecuteAsync(
            """
            UPDATE installations
            SET current_version = COALESCE(@CurrentVersion, current_version),
                current_channel = COALESCE(@CurrentChannel, current_channel),
                license_code_hash = COALESCE(@LicenseCodeHash, license_code_hash),
                license_type = @LicenseType,
                activation_status = @ActivationStatus,
                trial_days_remaining = @TrialDaysRemaining,
                tamper_suspected = @TamperSuspected,
                last_seen_at = @Now,
                last_online_at = @Now,
                offline_at = NULL,
                status = 'online',
                app_build = COALESCE(@AppBuild, app_build),
                api_mode = COALESCE(@ApiMode, api_mode),
                local_api_status = COALESCE(@LocalApiStatus, local_api_status),
                last_ip = COALESCE(@LastIp, last_ip),
                last_error_code = COALESCE(@LastErrorCode, last_error_code),
                latest_available_version = COALESCE(@LatestAvailableVersion, latest_available_version),
                updated_at = @Now
            WHERE id = @Id
            """,
            new
            {
                Id = installationId,
                CurrentVersion = currentVersion,
                CurrentChannel = NormalizeText(request.Channel),
                LicenseCodeHash = NormalizeText(request.LicenseCodeHash),
                LicenseType = projection.LicenseType,
                ActivationStatus = projection.ActivationStatus,
                TrialDaysRemaining = request.TrialDaysRemaining,
                TamperSuspected = request.TamperSuspected,
                Now = now,
                AppBuild = NormalizeText(request.BuildNumber),
                ApiMode = NormalizeText(request.ApiMode),
                LocalApiStatus = NormalizeText(request.LocalApiStatus),
                LastIp = NormalizeText(ipAddress),
                LastErrorCode = NormalizeText(request.LastErrorCode),
                LatestAvailableVersion = latestAvailable,
            },
            transaction);

        // Appends a history row. update_status is 'outdated' or 'current' from isOutdated, which
        // differs from the update_available/up_to_date strings in installation_update_status. A
        // blank payload becomes '{}', and other text is cast to jsonb in SQL. Text PostgreSQL
        // cannot parse as JSON therefore fails the insert and rolls back the whole heartbeat.
        await connection.ExecuteAsync(
            """
            INSERT INTO installation_heartbeats (
                installation_id,
                received_at,
                version,
                license_type,
                activation_status,
                trial_days_remaining,
                local_api_status,
                update_status,
                payload
            )
            VALUES (
                @InstallationId,
                @ReceivedAt,
                @Version,
                @LicenseType,
                @ActivationStatus,
                @TrialDaysRemaining,
                @LocalApiStatus,
                @UpdateStatus,
                CAST(@Payload AS jsonb)
            )
            """,
            new
            {
                InstallationId = installationId,
                ReceivedAt = now,
                Version = currentVersion,
                LicenseType = projection.LicenseType,
                ActivationStatus = projection.ActivationStatus,
                TrialDaysRemaining = request.TrialDaysRemaining,
                LocalApiStatus = NormalizeText(request.LocalApiStatus),
                UpdateStatus = isOutdated ? "outdated" : "current",
                Payload = NormalizeJson(request.PayloadJson),
            },
            transaction);

        // The channel is passed without a default, so a heartbeat with no channel leaves the
        // stored update status channel as it was.
        await UpsertUpdateStatusAsync(
            connection,
            transaction,
            installationId,
            currentVersion,
            NormalizeText(request.Channel),
            latestAvailable,
            isOutdated,
            request.LastUpdateCheckAt,
            request.IsUpdateAvailable ? "update_available" : "up_to_date",
            now);

        // Same license assignment rule as registration. A heartbeat without a hash leaves the
        // active assignment alone.
        await UpsertLicenseAssignmentAsync(
            connection,
            transaction,
            installationId,
            NormalizeText(request.LicenseCodeHash),
            projection.LicenseType,
            projection.ActivationStatus,
            now);

        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Stores a client-reported event and bumps last_seen_at. The event type is required and
    /// trimmed. Message and payload are optional.
    /// </summary>
    public async Task RecordEventAsync(
        long installationId,
        InstallationEventRequest request,
        CancellationToken cancellationToken)
    {
        // Checked before a connection opens. Null, empty and whitespace-only types are all
        // rejected.
        if (string.IsNullOrWhiteSpace(request.EventType))
        {
            throw new InvalidOperationException("event_type_required");
        }

        var now = DateTimeOffset.UtcNow;

        await using var connection = _db.Open();
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

        await EnsureInstallationExistsAsync(connection, transaction, installationId);
        // The payload is passed as received. InsertEventAsync turns a blank one into '{}' and
        // casts the rest to jsonb.
        await InsertEventAsync(
            connection,
            transaction,
            installationId,
            request.EventType.Trim(),
            NormalizeText(request.Message),
            request.PayloadJson,
            now);

        // Only last_seen_at and updated_at change, while status and last_online_at stay as they
        // were. ReconcileStatusesAsync compares last_seen_at with the cutoff, so an event from an
        // offline installation makes the next reconcile turn it back online.
        await connection.ExecuteAsync(
            """
            UPDATE installations
            SET last_seen_at = @Now,
                updated_at = @Now
            WHERE id = @Id
            """,
            new { Id = installationId, Now = now },
            transaction);

        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Records an update-check report after the existence check. It upserts
    /// installation_update_status first, then copies current version, channel and latest version
    /// onto the installations row, all in one transaction.
    /// </summary>
    public async Task UpdateStatusAsync(
        long installationId,
        InstallationUpdateStatusRequest request,
        CancellationToken cancellationToken)
    {
        var now = DateTimeOffset.UtcNow;

        await using var connection = _db.Open();
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

        await EnsureInstallationExistsAsync(connection, transaction, installationId);

        var latestAvailable = NormalizeText(request.LatestAvailableVersion);
        var currentVersion = NormalizeText(request.CurrentVersion);
        // The request's own IsOutdated flag is passed in the same position as IsUpdateAvailable in
        // the other callers.
        var isOutdated = _updates.ResolveOutdated(currentVersion, latestAvailable, request.IsOutdated);

        // When the request gives no LastUpdateResult, the result is derived from isOutdated: true
        // gives 'update_available', false gives 'up_to_date'.
        await UpsertUpdateStatusAsync(
            connection,
            transaction,
            installationId,
            currentVersion,
            NormalizeText(request.CurrentChannel),
            latestAvailable,
            isOutdated,
            request.LastUpdateCheckAt,
            NormalizeText(request.LastUpdateResult) ?? (isOutdated ? "update_available" : "up_to_date"),
            now);

        // Each copied field keeps its stored value when the report leaves it blank. Status and
        // last_seen_at are not touched by an update report.
        await connection.ExecuteAsync(
            """
            UPDATE installations
            SET current_version = COALESCE(@CurrentVersion, current_version),
                current_channel = COALESCE(@CurrentChannel, current_channel),
                latest_available_version = COALESCE(@LatestAvailableVersion, latest_available_version),
                updated_at = @Now
            WHERE id = @Id
            """,
            new
            {
                Id = installationId,
                CurrentVersion = currentVersion,
                CurrentChannel = NormalizeText(request.CurrentChannel),
                LatestAvailableVersion = latestAvailable,
                Now = now,
            },
            transaction);

        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Reconciles statuses first, in its own transaction, so the online and offline counts reflect
    /// the cutoff at call time. The counts are then read on a separate connection.
    /// </summary>
    public async Task<OpsSummaryResponse> GetSummaryAsync(CancellationToken cancellationToken)
    {
        await ReconcileStatusesAsync(cancellationToken);

        await using var connection = _db.Open();
        // One pass over installations with FILTER clauses yields every count. Categories overlap,
        // so an activated trial counts in both TrialCount and ActivatedCount, yet ActivatedCount
        // counts a row once even when both of its conditions hold. Rows whose status is neither
        // online nor offline appear only in the total. A missing update status row counts as not
        // outdated.
        return await connection.QuerySingleAsync<OpsSummaryResponse>(
            """
            SELECT
                COUNT(*)::INT AS TotalInstallations,
                COUNT(*) FILTER (WHERE status = 'online')::INT AS OnlineCount,
                COUNT(*) FILTER (WHERE status = 'offline')::INT AS OfflineCount,
                COUNT(*) FILTER (WHERE license_type = 'trial')::INT AS TrialCount,
                COUNT(*) FILTER (WHERE activation_status = 'activated' OR license_type = 'full')::INT AS ActivatedCount,
                COUNT(*) FILTER (WHERE license_type = 'expired')::INT AS ExpiredCount,
                COUNT(*) FILTER (WHERE license_type = 'invalid')::INT AS InvalidCount,
                COUNT(*) FILTER (WHERE COALESCE(update_status.is_outdated, FALSE) = TRUE)::INT AS OutdatedCount
            FROM installations installation
            LEFT JOIN installation_update_status update_status ON update_status.installation_id = installation.id
            """);
    }

    /// <summary>
    /// Reconciles first, then reads one installation joined with its update status. When no row
    /// matches, the null result becomes installation_not_found.
    /// </summary>
    public async Task<InstallationDetailItem> GetDetailAsync(long installationId, CancellationToken cancellationToken)
    {
        await ReconcileStatusesAsync(cancellationToken);

        await using var connection = _db.Open();
        return await connection.QuerySingleOrDefaultAsync<InstallationDetailItem>(
            """
            SELECT installation.id,
                   installation.machine_fingerprint AS MachineFingerprint,
                   installation.machine_short_id AS MachineShortId,
                   installation.client_name AS ClientName,
                   installation.site_tag AS SiteTag,
                   installation.commercial_tag AS CommercialTag,
                   installation.license_code_hash AS LicenseCodeHash,
                   installation.license_type AS LicenseType,
                   installation.activation_status AS ActivationStatus,
                   installation.current_version AS CurrentVersion,
                   installation.current_channel AS CurrentChannel,
                   installation.app_edition AS AppEdition,
                   installation.trial_days_remaining AS TrialDaysRemaining,
                   installation.tamper_suspected AS TamperSuspected,
                   installation.first_seen_at AS FirstSeenAt,
                   installation.last_seen_at AS LastSeenAt,
                   installation.last_online_at AS LastOnlineAt,
                   installation.offline_at AS OfflineAt,
                   installation.status,
                   installation.windows_user AS WindowsUser,
                   installation.machine_name AS MachineName,
                   installation.os_version AS OsVersion,
                   installation.app_build AS AppBuild,
                   installation.api_mode AS ApiMode,
                   installation.local_api_status AS LocalApiStatus,
                   installation.last_ip AS LastIp,
                   installation.last_error_code AS LastErrorCode,
                   installation.installation_source AS InstallationSource,
                   update_status.latest_available_version AS LatestAvailableVersion,
                   COALESCE(update_status.is_outdated, FALSE) AS IsOutdated,
                   update_status.last_update_check_at AS LastUpdateCheckAt,
                   update_status.last_update_result AS LastUpdateResult,
                   installation.created_at AS CreatedAt,
                   installation.updated_at AS UpdatedAt
            FROM installations installation
            LEFT JOIN installation_update_status update_status ON update_status.installation_id = installation.id
            WHERE installation.id = @Id
            LIMIT 1
            """,
            new { Id = installationId })
            ?? throw new InvalidOperationException("installation_not_found");
    }

    /// <summary>
    /// Lists up to 200 releases, optionally for one channel. A null or blank channel lists every
    /// channel. Any other value must pass NormalizeChannel, so 'Beta' works and 'nightly' throws
    /// ops_release_channel_invalid.
    /// </summary>
    public async Task<IReadOnlyCollection<OpsReleaseListItem>> GetReleasesAsync(
        string? channel,
        CancellationToken cancellationToken)
    {
        var normalizedChannel = NormalizeChannelOrNull(channel);

        await using var connection = _db.Open();
        // Rows are grouped by channel, with the current release first, then newest by creation
        // time and id. CommandDefinition carries the cancellation token into the query.
        var rows = await connection.QueryAsync<OpsReleaseListItem>(
            new CommandDefinition(
                """
                SELECT id,
                       channel,
                       version,
                       status,
                       mandatory,
                       rollout_percent AS RolloutPercent,
                       package_file_name AS PackageFileName,
                       package_url AS PackageUrl,
                       package_sha256 AS PackageSha256,
                       package_size_bytes AS PackageSizeBytes,
                       release_notes AS ReleaseNotes,
                       minimum_db_version AS MinimumDbVersion,
                       is_current AS IsCurrent,
                       created_at AS CreatedAt,
                       published_at AS PublishedAt,
                       updated_at AS UpdatedAt
                FROM ops_update_releases
                WHERE @Channel IS NULL OR channel = @Channel
                ORDER BY channel, is_current DESC, created_at DESC, id DESC
                LIMIT 200
                """,
                new { Channel = normalizedChannel },
                flags: CommandFlags.Buffered,
                cancellationToken: cancellationToken));

        // With buffered results Dapper already holds a List, which AsList returns as the read-only
        // collection.
        return rows.AsList();
    }

    /// <summary>
    /// Creates or replaces a release keyed by channel and version, optionally as the channel's
    /// current release, and returns the stored row. All validation runs before a connection opens,
    /// so invalid input writes nothing.
    /// </summary>
    public async Task<OpsReleaseListItem> SaveReleaseAsync(
        OpsReleaseSaveRequest request,
        long? userId,
        CancellationToken cancellationToken)
    {
        // Each normalizer throws its own error code, and they run in this order. With several bad
        // fields, only the first failure is reported.
        var channel = NormalizeChannel(request.Channel);
        var version = NormalizeVersion(request.Version);
        var packageFileName = NormalizePackageFileName(request.PackageFileName);
        var packageUrl = NormalizePackageUrl(request.PackageUrl);
        var sha256 = NormalizeSha256(request.PackageSha256);

        // Bounds are inclusive: 0 and 100 pass, while -1 and 101 throw.
        if (request.RolloutPercent < 0 || request.RolloutPercent > 100)
        {
            throw new InvalidOperationException("ops_release_rollout_invalid");
        }

        // A size of 0 is rejected along with negative sizes.
        if (request.PackageSizeBytes <= 0)
        {
            throw new InvalidOperationException("ops_release_package_size_invalid");
        }

        await using var connection = _db.Open();
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

        // Clearing the channel's current flag before the upsert leaves the new row as the
        // channel's only current one once this commits. A draft save skips this step and leaves
        // the existing current release alone.
        if (request.PublishAsCurrent)
        {
            await connection.ExecuteAsync(
                """
                UPDATE ops_update_releases
                SET is_current = FALSE,
                    updated_at = now()
                WHERE channel = @Channel
                  AND is_current = TRUE
                """,
                new { Channel = channel },
                transaction);
        }

        // Publishing and being current are tied: a draft save always stores status 'draft' and
        // is_current false.
        var status = request.PublishAsCurrent ? "published" : "draft";
        // Saving an existing channel and version overwrites its package, notes and flags but keeps
        // its id, created_at and created_by_user_id. published_at is set only when saved as
        // current, and COALESCE keeps an earlier publish time when a later save passes null.
        // Example: publish 1.4.0 on stable, then save 1.4.0 again as draft. The row becomes draft
        // and not current but keeps its publish time, and stable has no current release until
        // another is set.
        var releaseId = await connection.ExecuteScalarAsync<long>(
            """
            INSERT INTO ops_update_releases (
                channel,
                version,
                status,
                mandatory,
                rollout_percent,
                package_file_name,
                package_url,
                package_sha256,
                package_size_bytes,
                release_notes,
                minimum_db_version,
                is_current,
                created_by_user_id,
                published_at,
                created_at,
                updated_at
            )
            VALUES (
                @Channel,
                @Version,
                @Status,
                @Mandatory,
                @RolloutPercent,
                @PackageFileName,
                @PackageUrl,
                @PackageSha256,
                @PackageSizeBytes,
                @ReleaseNotes,
                @MinimumDbVersion,
                @IsCurrent,
                @CreatedByUserId,
                CASE WHEN @IsCurrent THEN now() ELSE NULL END,
                now(),
                now()
            )
            ON CONFLICT (channel, version)
            DO UPDATE SET
                status = EXCLUDED.status,
                mandatory = EXCLUDED.mandatory,
                rollout_percent = EXCLUDED.rollout_percent,
                package_file_name = EXCLUDED.package_file_name,
                package_url = EXCLUDED.package_url,
                package_sha256 = EXCLUDED.package_sha256,
                package_size_bytes = EXCLUDED.package_size_bytes,
                release_notes = EXCLUDED.release_notes,
                minimum_db_version = EXCLUDED.minimum_db_version,
                is_current = EXCLUDED.is_current,
                published_at = COALESCE(EXCLUDED.published_at, ops_update_releases.published_at),
                updated_at = now()
            RETURNING id
            """,
            new
            {
                Channel = channel,
                Version = version,
                Status = status,
                Mandatory = request.Mandatory,
                RolloutPercent = request.RolloutPercent,
                PackageFileName = packageFileName,
                PackageUrl = packageUrl,
                PackageSha256 = sha256,
                PackageSizeBytes = request.PackageSizeBytes,
                ReleaseNotes = NormalizeText(request.ReleaseNotes),
                MinimumDbVersion = NormalizeText(request.MinimumDbVersion),
                IsCurrent = request.PublishAsCurrent,
                CreatedByUserId = userId,
            },
            transaction);

        // Reads the row back inside the same transaction so the result shows database-filled
        // columns such as created_at. If the read finds nothing, the exception skips the commit
        // and the save is rolled back.
        var saved = await LoadReleaseAsync(connection, transaction, releaseId)
            ?? throw new InvalidOperationException("ops_release_not_found");

        await transaction.CommitAsync(cancellationToken);
        return saved;
    }

    /// <summary>
    /// Makes an existing release the current, published one for its channel and returns the updated
    /// row, all in one transaction.
    /// </summary>
    public async Task<OpsReleaseListItem> SetCurrentReleaseAsync(long releaseId, CancellationToken cancellationToken)
    {
        await using var connection = _db.Open();
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

        // Loading first yields the release's channel. An unknown id throws before any update runs.
        var release = await LoadReleaseAsync(connection, transaction, releaseId)
            ?? throw new InvalidOperationException("ops_release_not_found");

        // Clears every current release in that channel, including the target if it already was
        // current. The next statement sets the target again, so calling this twice gives the same
        // result.
        await connection.ExecuteAsync(
            """
            UPDATE ops_update_releases
            SET is_current = FALSE,
                updated_at = now()
            WHERE channel = @Channel
              AND is_current = TRUE
            """,
            new { release.Channel },
            transaction);

        // A draft becomes published here. published_at keeps an earlier publish time and is set to
        // now only when it was null.
        await connection.ExecuteAsync(
            """
            UPDATE ops_update_releases
            SET status = 'published',
                is_current = TRUE,
                published_at = COALESCE(published_at, now()),
                updated_at = now()
            WHERE id = @ReleaseId
            """,
            new { ReleaseId = releaseId },
            transaction);

        // The reload returns the row as stored after both updates, with status, flag and
        // timestamps as the database now has them.
        var saved = await LoadReleaseAsync(connection, transaction, releaseId)
            ?? throw new InvalidOperationException("ops_release_not_found");

        await transaction.CommitAsync(cancellationToken);
        return saved;
    }

    /// <summary>
    /// Returns the manifest of a channel's current release. The channel is required and must be
    /// stable, beta or hotfix.
    /// </summary>
    public async Task<OpsReleaseManifest> GetCurrentManifestAsync(string channel, CancellationToken cancellationToken)
    {
        var normalizedChannel = NormalizeChannel(channel);

        await using var connection = _db.Open();
        // A release qualifies only when it is both current and published. is_current alone,
        // without 'published' status, is not enough.
        var release = await connection.QuerySingleOrDefaultAsync<OpsReleaseListItem>(
            new CommandDefinition(
                """
                SELECT id,
                       channel,
                       version,
                       status,
                       mandatory,
                       rollout_percent AS RolloutPercent,
                       package_file_name AS PackageFileName,
                       package_url AS PackageUrl,
                       package_sha256 AS PackageSha256,
                       package_size_bytes AS PackageSizeBytes,
                       release_notes AS ReleaseNotes,
                       minimum_db_version AS MinimumDbVersion,
                       is_current AS IsCurrent,
                       created_at AS CreatedAt,
                       published_at AS PublishedAt,
                       updated_at AS UpdatedAt
                FROM ops_update_releases
                WHERE channel = @Channel
                  AND is_current = TRUE
                  AND status = 'published'
                LIMIT 1
                """,
                new { Channel = normalizedChannel },
                flags: CommandFlags.Buffered,
                cancellationToken: cancellationToken));

        // No qualifying release in the channel means ops_release_not_found, rather than an empty
        // manifest.
        return ToManifest(release ?? throw new InvalidOperationException("ops_release_not_found"));
    }

    /// <summary>
    /// Moves installations between online and offline by last_seen_at and logs a status_changed
    /// event for each moved row, all in one transaction. Summary, detail and search reads, plus the
    /// first page of the paged search, call it before reading.
    /// </summary>
    public async Task ReconcileStatusesAsync(CancellationToken cancellationToken)
    {
        await using var connection = _db.Open();
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

        var now = DateTimeOffset.UtcNow;
        // The window is clamped to at least one minute, so an OfflineAfterMinutes of 0 or less
        // behaves as 1. Example: with 10 and now at 12:00, the cutoff is 11:50. A row last seen at
        // 11:45 is stale, and one seen at 11:55 counts as current.
        var cutoff = now.AddMinutes(-Math.Max(1, _options.OfflineAfterMinutes));

        // Both data-modifying CTEs run in one statement and see the same snapshot. Their WHERE
        // clauses require opposite statuses, so each call changes a row in at most one of them.
        // Rows with any other status are not touched. Going offline keeps an earlier offline_at;
        // being revived clears it. RETURNING tags each changed row with its old and new status.
        var changed = await connection.QueryAsync<(long InstallationId, string PreviousStatus, string CurrentStatus)>(
            """
            WITH stale AS (
                UPDATE installations
                SET status = 'offline',
                    offline_at = COALESCE(offline_at, @Now),
                    updated_at = @Now
                WHERE status = 'online'
                  AND last_seen_at < @Cutoff
                RETURNING id, 'online'::text AS previous_status, 'offline'::text AS current_status
            ),
            revived AS (
                UPDATE installations
                SET status = 'online',
                    offline_at = NULL,
                    updated_at = @Now
                WHERE status = 'offline'
                  AND last_seen_at >= @Cutoff
                RETURNING id, 'offline'::text AS previous_status, 'online'::text AS current_status
            )
            SELECT * FROM stale
            UNION ALL
            SELECT * FROM revived
            """,
            new { Now = now, Cutoff = cutoff },
            transaction);

        // Each changed row gets an event whose message reads like 'online->offline' and whose
        // payload holds the same two statuses as JSON. All events from one call share the
        // reconcile timestamp.
        foreach (var item in changed)
        {
            await InsertEventAsync(
                connection,
                transaction,
                item.InstallationId,
                "status_changed",
                $"{item.PreviousStatus}->{item.CurrentStatus}",
                JsonSerializer.Serialize(new
                {
                    previousStatus = item.PreviousStatus,
                    currentStatus = item.CurrentStatus,
                }),
                now);
        }

        // Status changes and their events become visible together. A failure in any event insert
        // rolls back the status changes too.
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Throws installation_not_found unless a row with this id exists. It runs on the caller's
    /// transaction, so the check and the caller's writes use the same connection.
    /// </summary>
    private static async Task EnsureInstallationExistsAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long installationId)
    {
        var exists = await connection.ExecuteScalarAsync<bool>(
            "SELECT EXISTS (SELECT 1 FROM installations WHERE id = @Id)",
            new { Id = installationId },
            transaction);

        if (!exists)
        {
            throw new InvalidOperationException("installation_not_found");
        }
    }

    /// <summary>
    /// Appends one installation_events row on the caller's transaction. A blank payload is stored
    /// as '{}', and other text goes through a jsonb cast, so malformed JSON fails the caller's
    /// whole transaction.
    /// </summary>
    private static async Task InsertEventAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long installationId,
        string eventType,
        string? message,
        string? payloadJson,
        DateTimeOffset createdAt)
    {
        await connection.ExecuteAsync(
            """
            INSERT INTO installation_events (
                installation_id,
                event_type,
                message,
                payload,
                created_at
            )
            VALUES (
                @InstallationId,
                @EventType,
                @Message,
                CAST(@Payload AS jsonb),
                @CreatedAt
            )
            """,
            new
            {
                InstallationId = installationId,
                EventType = eventType,
                Message = message,
                Payload = NormalizeJson(payloadJson),
                CreatedAt = createdAt,
            },
            transaction);
    }

    /// <summary>
    /// Keeps one installation_update_status row per installation through ON CONFLICT
    /// (installation_id). On conflict, nullable inputs fall back to stored values through COALESCE,
    /// while is_outdated and updated_at always take the new values. Example: a report carrying only
    /// a new latest version keeps the stored current version and channel but recomputes
    /// is_outdated.
    /// </summary>
    private static async Task UpsertUpdateStatusAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long installationId,
        string? currentVersion,
        string? currentChannel,
        string? latestAvailableVersion,
        bool isOutdated,
        DateTimeOffset? lastUpdateCheckAt,
        string? lastUpdateResult,
        DateTimeOffset now)
    {
        await connection.ExecuteAsync(
            """
            INSERT INTO installation_update_status (
                installation_id,
                current_version,
                current_channel,
                latest_available_version,
                is_outdated,
                last_update_check_at,
                last_update_result,
                updated_at
            )
            VALUES (
                @InstallationId,
                @CurrentVersion,
                @CurrentChannel,
                @LatestAvailableVersion,
                @IsOutdated,
                @LastUpdateCheckAt,
                @LastUpdateResult,
                @UpdatedAt
            )
            ON CONFLICT (installation_id) DO UPDATE
            SET current_version = COALESCE(EXCLUDED.current_version, installation_update_status.current_version),
                current_channel = COALESCE(EXCLUDED.current_channel, installation_update_status.current_channel),
                latest_available_version = COALESCE(EXCLUDED.latest_available_version, installation_update_status.latest_available_version),
                is_outdated = EXCLUDED.is_outdated,
                last_update_check_at = COALESCE(EXCLUDED.last_update_check_at, installation_update_status.last_update_check_at),
                last_update_result = COALESCE(EXCLUDED.last_update_result, installation_update_status.last_update_result),
                updated_at = EXCLUDED.updated_at
            """,
            new
            {
                InstallationId = installationId,
                CurrentVersion = currentVersion,
                CurrentChannel = currentChannel,
                LatestAvailableVersion = latestAvailableVersion,
                IsOutdated = isOutdated,
                LastUpdateCheckAt = lastUpdateCheckAt,
                LastUpdateResult = lastUpdateResult,
                UpdatedAt = now,
            },
            transaction);
    }

    /// <summary>
    /// Tracks which license hash is active for an installation. A matching active hash is
    /// refreshed, a different one is released and replaced, and with no active assignment a new one
    /// is inserted.
    /// </summary>
    private static async Task UpsertLicenseAssignmentAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long installationId,
        string? licenseCodeHash,
        string licenseType,
        string activationStatus,
        DateTimeOffset now)
    {
        // A blank hash returns early, so reports without a hash never release an active
        // assignment.
        if (string.IsNullOrWhiteSpace(licenseCodeHash))
        {
            return;
        }

        // With no active row, Dapper returns the default tuple, whose Id is 0, and both checks
        // below treat that as no assignment.
        var activeAssignment = await connection.QuerySingleOrDefaultAsync<(long Id, string LicenseCodeHash, bool IsActive)>(
            """
            SELECT id AS Id, license_code_hash AS LicenseCodeHash, is_active AS IsActive
            FROM license_assignments
            WHERE installation_id = @InstallationId
              AND is_active = TRUE
            LIMIT 1
            """,
            new { InstallationId = installationId },
            transaction);

        // Hashes are compared ignoring case, so 'AB12' and 'ab12' are the same license. The stored
        // spelling is kept, and only type, status and updated_at are refreshed.
        if (activeAssignment.Id != 0
            && string.Equals(activeAssignment.LicenseCodeHash, licenseCodeHash, StringComparison.OrdinalIgnoreCase))
        {
            await connection.ExecuteAsync(
                """
                UPDATE license_assignments
                SET license_type = @LicenseType,
                    activation_status = @ActivationStatus,
                    updated_at = @UpdatedAt
                WHERE id = @Id
                """,
                new
                {
                    Id = activeAssignment.Id,
                    LicenseType = licenseType,
                    ActivationStatus = activationStatus,
                    UpdatedAt = now,
                },
                transaction);

            return;
        }

        // A different hash ends the old assignment, with released_at set to now, before the new
        // one is inserted.
        if (activeAssignment.Id != 0)
        {
            await connection.ExecuteAsync(
                """
                UPDATE license_assignments
                SET is_active = FALSE,
                    released_at = @ReleasedAt,
                    updated_at = @ReleasedAt
                WHERE id = @Id
                """,
                new { Id = activeAssignment.Id, ReleasedAt = now },
                transaction);
        }

        // Reached when no active assignment existed or the old one was just released. assigned_at,
        // created_at and updated_at all share now.
        await connection.ExecuteAsync(
            """
            INSERT INTO license_assignments (
                installation_id,
                license_code_hash,
                license_type,
                activation_status,
                assigned_at,
                is_active,
                created_at,
                updated_at
            )
            VALUES (
                @InstallationId,
                @LicenseCodeHash,
                @LicenseType,
                @ActivationStatus,
                @AssignedAt,
                TRUE,
                @AssignedAt,
                @AssignedAt
            )
            """,
            new
            {
                InstallationId = installationId,
                LicenseCodeHash = licenseCodeHash,
                LicenseType = licenseType,
                ActivationStatus = activationStatus,
                AssignedAt = now,
            },
            transaction);
    }

    /// <summary>
    /// Reads one release by id on the given transaction and returns null for an unknown id. Each
    /// caller turns that null into ops_release_not_found.
    /// </summary>
    private static async Task<OpsReleaseListItem?> LoadReleaseAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long releaseId)
    {
        return await connection.QuerySingleOrDefaultAsync<OpsReleaseListItem>(
            """
            SELECT id,
                   channel,
                   version,
                   status,
                   mandatory,
                   rollout_percent AS RolloutPercent,
                   package_file_name AS PackageFileName,
                   package_url AS PackageUrl,
                   package_sha256 AS PackageSha256,
                   package_size_bytes AS PackageSizeBytes,
                   release_notes AS ReleaseNotes,
                   minimum_db_version AS MinimumDbVersion,
                   is_current AS IsCurrent,
                   created_at AS CreatedAt,
                   published_at AS PublishedAt,
                   updated_at AS UpdatedAt
            FROM ops_update_releases
            WHERE id = @ReleaseId
            """,
            new { ReleaseId = releaseId },
            transaction);
    }

    /// <summary>
    /// Builds the client-facing manifest with a fixed product name. The timestamp is published_at,
    /// or updated_at when the release was never published, converted to UTC.
    /// </summary>
    private static OpsReleaseManifest ToManifest(OpsReleaseListItem release)
    {
        return new OpsReleaseManifest(
            "GarviLio PRO",
            release.Channel,
            release.Version,
            release.Mandatory,
            release.RolloutPercent,
            release.PackageUrl,
            release.PackageSha256,
            release.PackageSizeBytes,
            release.MinimumDbVersion,
            release.ReleaseNotes,
            (release.PublishedAt ?? release.UpdatedAt).ToUniversalTime());
    }

    /// <summary>
    /// Blank input yields null, which GetReleasesAsync reads as 'no channel filter'. Any other
    /// value goes through the strict check.
    /// </summary>
    private static string? NormalizeChannelOrNull(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? null
            : NormalizeChannel(value!);
    }

    /// <summary>
    /// Trims and lower-cases, then allows only stable, beta and hotfix, so ' Beta ' gives 'beta'.
    /// Blank input throws ops_release_channel_required, and any other value throws
    /// ops_release_channel_invalid.
    /// </summary>
    private static string NormalizeChannel(string value)
    {
        var normalized = NormalizeRequired(value, "ops_release_channel_required").ToLowerInvariant();
        if (normalized is not ("stable" or "beta" or "hotfix"))
        {
            throw new InvalidOperationException("ops_release_channel_invalid");
        }

        return normalized;
    }

    /// <summary>
    /// Requires three dot-separated numbers with an optional suffix after a dash or dot. '1.2.3'
    /// and '1.2.3-beta.1' pass. '1.2' and 'v1.2.3' throw ops_release_version_invalid.
    /// </summary>
    private static string NormalizeVersion(string value)
    {
        var normalized = NormalizeRequired(value, "ops_release_version_required");
        if (!Regex.IsMatch(normalized, @"^\d+\.\d+\.\d+([-.][0-9A-Za-z.]+)?$"))
        {
            throw new InvalidOperationException("ops_release_version_invalid");
        }

        return normalized;
    }

    /// <summary>
    /// Rejects a forward or back slash anywhere, so only a bare file name is accepted.
    /// 'pkg/app.zip' throws ops_release_package_invalid.
    /// </summary>
    private static string NormalizePackageFileName(string value)
    {
        var normalized = NormalizeRequired(value, "ops_release_package_required");
        if (normalized.Contains('/') || normalized.Contains('\\'))
        {
            throw new InvalidOperationException("ops_release_package_invalid");
        }

        return normalized;
    }

    /// <summary>
    /// Must parse as an absolute URI with the https scheme. An http address or a relative path
    /// throws. The trimmed input is returned as typed, not the parsed Uri's form.
    /// </summary>
    private static string NormalizePackageUrl(string value)
    {
        var normalized = NormalizeRequired(value, "ops_release_package_url_required");
        if (!Uri.TryCreate(normalized, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidOperationException("ops_release_package_url_invalid");
        }

        return normalized;
    }

    /// <summary>
    /// Lower-cases before matching, so an upper-case hex digest is accepted and stored in lower
    /// case. Exactly 64 hex digits, one SHA-256 digest, are required.
    /// </summary>
    private static string NormalizeSha256(string value)
    {
        var normalized = NormalizeRequired(value, "ops_release_sha_required").ToLowerInvariant();
        if (!Regex.IsMatch(normalized, "^[0-9a-f]{64}$"))
        {
            throw new InvalidOperationException("ops_release_sha_invalid");
        }

        return normalized;
    }

    /// <summary>
    /// '  x ' gives 'x', and null, empty or whitespace gives null. The SQL's COALESCE calls read
    /// that null as 'keep the stored value'.
    /// </summary>
    private static string? NormalizeText(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Like NormalizeText but blank input throws the given error code, so the result is never null
    /// or padded.
    /// </summary>
    private static string NormalizeRequired(string value, string errorCode)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidOperationException(errorCode);
        }

        return value.Trim();
    }

    /// <summary>
    /// Only blank input is replaced, with an empty JSON object. Other text is passed on trimmed and
    /// is checked only by the jsonb cast in SQL.
    /// </summary>
    private static string NormalizeJson(string? payloadJson)
    {
        return string.IsNullOrWhiteSpace(payloadJson) ? "{}" : payloadJson.Trim();
    }

    /// <summary>
    /// Pages installations through GridPageSql. Statuses are reconciled only for the first page,
    /// the one with no After cursor, so later pages are read without extra writes. A search of ' ab
    /// ' becomes the pattern '%ab%', and null or blank disables filtering.
    /// </summary>
    public async Task<ReadPage<InstallationListItem>> SearchPageAsync(
        string? search,
        GridReadQuery query,
        CancellationToken ct = default)
    {
        if (query.After is null)
        {
            await ReconcileStatusesAsync(ct);
        }

        await using var connection = _db.Open();
        return await GridPageSql.ReadAsync(
            connection,
            InstallationsSql,
            new { Search = string.IsNullOrWhiteSpace(search) ? null : $"%{search!.Trim()}%" },
            query,
            InstallationsDefinition,
            ct);
    }

    /// <summary>
    /// Pages one installation's heartbeats without payloads. No existence check is made for the id.
    /// </summary>
    public async Task<ReadPage<InstallationHeartbeatItem>> GetHeartbeatsPageAsync(
        long id,
        GridReadQuery query,
        CancellationToken ct = default)
    {
        await using var connection = _db.Open();
        return await GridPageSql.ReadAsync(
            connection,
            HeartbeatsSql,
            new { InstallationId = id, IncludePayload = false },
            query,
            HeartbeatsDefinition,
            ct);
    }

    /// <summary>
    /// Pages one installation's events without payloads. No existence check is made for the id.
    /// </summary>
    public async Task<ReadPage<InstallationEventItem>> GetEventsPageAsync(
        long id,
        GridReadQuery query,
        CancellationToken ct = default)
    {
        await using var connection = _db.Open();
        return await GridPageSql.ReadAsync(
            connection,
            EventsSql,
            new { InstallationId = id, IncludePayload = false },
            query,
            EventsDefinition,
            ct);
    }

    /// <summary>
    /// Unpaged variant of the installation search. It reconciles, then returns at most 500 rows,
    /// latest last-seen first, rows never seen last and id as tiebreaker. The filter matches
    /// InstallationsSql.
    /// </summary>
    public async Task<IReadOnlyCollection<InstallationListItem>> SearchAsync(string? search, CancellationToken cancellationToken)
    {
        await ReconcileStatusesAsync(cancellationToken);

        await using var connection = _db.Open();
        var rows = await connection.QueryAsync<InstallationListItem>(
            """
            SELECT installation.id,
                   installation.machine_short_id AS MachineShortId,
                   installation.client_name AS ClientName,
                   installation.machine_name AS MachineName,
                   installation.current_version AS CurrentVersion,
                   installation.current_channel AS CurrentChannel,
                   installation.license_type AS LicenseType,
                   installation.activation_status AS ActivationStatus,
                   installation.status,
                   installation.last_seen_at AS LastSeenAt,
                   installation.last_online_at AS LastOnlineAt,
                   COALESCE(update_status.is_outdated, FALSE) AS IsOutdated,
                   update_status.latest_available_version AS LatestAvailableVersion,
                   installation.api_mode AS ApiMode,
                   installation.local_api_status AS LocalApiStatus
            FROM installations installation
            LEFT JOIN installation_update_status update_status ON update_status.installation_id = installation.id
            WHERE (
                    @Search IS NULL
                    OR installation.machine_short_id ILIKE @Search
                    OR installation.machine_name ILIKE @Search
                    OR COALESCE(installation.client_name, '') ILIKE @Search
                    OR COALESCE(installation.current_version, '') ILIKE @Search
                 )
            ORDER BY LastSeenAt DESC NULLS LAST, Id DESC LIMIT 500
            """,
            new { Search = string.IsNullOrWhiteSpace(search) ? null : $"%{search!.Trim()}%" });

        return rows.AsList();
    }

    /// <summary>
    /// Returns up to 300 of the newest heartbeats, with payload text. It takes no cancellation
    /// token and checks no existence, so an unknown id yields an empty list.
    /// </summary>
    public async Task<IReadOnlyCollection<InstallationHeartbeatItem>> GetHeartbeatsAsync(long installationId)
    {
        await using var connection = _db.Open();
        var rows = await connection.QueryAsync<InstallationHeartbeatItem>(
            """
            SELECT id,
                   received_at AS ReceivedAt,
                   version,
                   license_type AS LicenseType,
                   activation_status AS ActivationStatus,
                   trial_days_remaining AS TrialDaysRemaining,
                   local_api_status AS LocalApiStatus,
                   update_status AS UpdateStatus,
                   CASE WHEN @IncludePayload THEN payload::text ELSE NULL::text END AS PayloadJson
            FROM installation_heartbeats
            WHERE installation_id = @InstallationId
            ORDER BY ReceivedAt DESC, Id DESC LIMIT 300
            """,
            new { InstallationId = installationId, IncludePayload = true });

        return rows.AsList();
    }

    /// <summary>
    /// Returns up to 300 of the newest events, with payload text. Like the heartbeat list, it has
    /// no cancellation token or existence check.
    /// </summary>
    public async Task<IReadOnlyCollection<InstallationEventItem>> GetEventsAsync(long installationId)
    {
        await using var connection = _db.Open();
        var rows = await connection.QueryAsync<InstallationEventItem>(
            """
            SELECT id,
                   created_at AS CreatedAt,
                   event_type AS EventType,
                   message,
                   CASE WHEN @IncludePayload THEN payload::text ELSE NULL::text END AS PayloadJson
            FROM installation_events
            WHERE installation_id = @InstallationId
            ORDER BY CreatedAt DESC, Id DESC LIMIT 300
            """,
            new { InstallationId = installationId, IncludePayload = true });

        return rows.AsList();
    }
}
