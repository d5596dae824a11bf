/*
 * Links a license check to connector enrollment on a host where the connector is enabled and
 * mobile access itself is off. PrepareAsync loads or creates the identity key and adds its public
 * JWK to the outgoing request. StageAsync is called later on the same instance with the response,
 * enrolls that key, and writes the resulting setup. It does nothing unless PrepareAsync has set
 * the key first.
 */
using System.Security.Cryptography;
using GarviLio.Pro.Core.Ops;
using Microsoft.Extensions.Options;

namespace GarviLio.Pro.Api.Mobile;

public sealed class MobileConnectorPreparation(
    MobileConnectorIdentityStore identities,
    MobileConnectorSetupStore stages,
    MobileConnectorApiClient client,
    IOptions<MobileConnectorOptions> configuration,
    IOptions<MobileAccessOptions> mobile,
    string settingsPath) : IMobileConnectorPreparation, IDisposable
{
    private ECDsa? _key;

    public async Task<LicenseCheckRequest> PrepareAsync(LicenseCheckRequest request, CancellationToken cancellationToken)
    {
        // If either condition fails, the request comes back unchanged and no key is set, which
        // also makes StageAsync a no-op.
        if (!configuration.Value.Enabled || mobile.Value.Enabled) return request;
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("mobile_connector_windows_required");
        // A key from an earlier call is disposed before it is replaced.
        _key?.Dispose();
        _key = await identities.LoadOrCreateAsync(cancellationToken);
        return request with { MobileConnectorPublicJwk = MobileConnectorProof.PublicJwk(_key) };
    }

    public async Task StageAsync(
        LicenseCheckResponse response,
        GarviLio.Pro.Api.Licensing.LocalLicenseClaims? claims,
        CancellationToken cancellationToken)
    {
        if (_key == null || !configuration.Value.Enabled || mobile.Value.Enabled) return;
        // Staging needs an activated full license with remote access that expires in the future,
        // matching installation ids and a connector token; anything else returns silently.
        if (response.Status != "activated" || claims is null ||
            claims.LicenseType != "full" || claims.ActivationStatus != "activated" ||
            !claims.RemoteAccess || claims.RemoteAccessExpiresAt is not { } expires ||
            expires <= DateTimeOffset.UtcNow || claims.InstallationId != response.InstallationId ||
            string.IsNullOrEmpty(response.MobileConnectorToken)) return;
        var existing = stages.Read();
        if (existing != null)
        {
            // An existing stage may be dated at most two minutes ahead of now; a later date or any
            // version other than 1 is rejected.
            if (existing.Version != 1 || existing.CreatedAtUtc > DateTimeOffset.UtcNow.AddMinutes(2))
                throw new InvalidOperationException("mobile_connector_setup_invalid");
            if (existing.Credentials.InstallationId != claims.InstallationId)
                throw new InvalidOperationException("mobile_connector_setup_identity_conflict");
            // A stage written within the last few minutes is kept as it is.
            if (existing.CreatedAtUtc > DateTimeOffset.UtcNow.AddMinutes(-5)) return;
        }
        // The raw bytes are kept for the comparison after enrollment and for the stored hash.
        var before = await File.ReadAllBytesAsync(settingsPath, cancellationToken);
        using var document = System.Text.Json.JsonDocument.Parse(before);
        var root = document.RootElement;
        // The settings must enable the managed background service and require an existing
        // database, and must not enable mobile access; a missing key counts as a conflict.
        if (!root.TryGetProperty("Runtime", out var runtime) ||
            !runtime.TryGetProperty("ManagedBackgroundService", out var managed) || !managed.GetBoolean() ||
            !root.TryGetProperty("PostgresPortable", out var postgres) ||
            !postgres.TryGetProperty("RequireExistingDatabase", out var required) || !required.GetBoolean() ||
            root.TryGetProperty("MobileAccess", out var access) &&
            access.TryGetProperty("Enabled", out var enabled) && enabled.GetBoolean())
            throw new InvalidOperationException("mobile_connector_setup_host_conflict");
        var credentials = await client.EnrollAsync(response.MobileConnectorToken,
            _key, claims.InstallationId, cancellationToken);
        // The settings are read again after enrollment, and any byte change in between aborts
        // before anything is written.
        var after = await File.ReadAllBytesAsync(settingsPath, cancellationToken);
        if (!before.AsSpan().SequenceEqual(after))
            throw new InvalidOperationException("mobile_connector_setup_settings_changed");
        // The stored hash covers the exact bytes that were checked, as lowercase hex, and a null
        // license token is stored as an empty string.
        await stages.WriteAsync(new MobileConnectorSetup
        {
            CreatedAtUtc = DateTimeOffset.UtcNow,
            SettingsSha256 = Convert.ToHexString(SHA256.HashData(before)).ToLowerInvariant(),
            Credentials = credentials,
            LicenseToken = response.Token ?? ""
        }, cancellationToken);
    }

    public void Dispose() => _key?.Dispose();
}
