/*
 * Produces string identifiers for the machine: a current fingerprint, a legacy one and a short ID.
 */
namespace GarviLio.Pro.Core.Services;

public interface IMachineFingerprintService
{
    string GetFingerprint();
    string GetLegacyFingerprint();
    string GetShortId();
}
