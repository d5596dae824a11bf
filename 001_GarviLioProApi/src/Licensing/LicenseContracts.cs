namespace GarviLio.Pro.Api.Licensing;

public interface ILicenseMachineFingerprint
{
    /// <summary>
    /// Current keys use this value, while older keys use GetLegacyFingerprint.
    /// </summary>
    string GetFingerprint();

    /// <summary>Pre-hardened fingerprint for legacy license keys.</summary>
    string GetLegacyFingerprint();
}

public interface ILocalLicenseStateReader
{
    LocalLicenseState Load();
}
