/*
 * Carries a database system identifier, a verifier and, optionally, the existing service identity
 * that install configuration pins.
 */
namespace GarviLio.Pro.Api.Runtime;
internal sealed class LocalCredentialIdentity(string systemIdentifier, string verifier, ExistingPostgresServiceIdentity? existingService = null)
{
    internal string SystemIdentifier { get; } = systemIdentifier;
    internal string Verifier { get; } = verifier;
    internal ExistingPostgresServiceIdentity? ExistingService { get; } = existingService;
}
