/*
 * Declares the login request and response, the public user view with role and permissions, and the
 * internal rows that carry the password hash and active flag.
 */
namespace GarviLio.Pro.Api.Auth;

public sealed record LoginRequest(
    string Username,
    string Password,
    string MachineName,
    string? MachineFingerprint = null);

public sealed record LoginResponse(AuthUser User, string AccessToken, DateTimeOffset ExpiresAt);

public sealed class VerifiedLogin
{
    public VerifiedLogin(AuthUser user, string passwordHash)
    {
        User = user;
        PasswordHash = passwordHash;
    }

    public AuthUser User { get; }

    /// <summary>
    /// Internal, so code outside this assembly sees the user but not the hash.
    /// </summary>
    internal string PasswordHash { get; }
}

public sealed record AuthUser(
    long Id,
    string Username,
    string FullName,
    string Email,
    string RoleId,
    string RoleName,
    IReadOnlyCollection<string> Permissions);

internal sealed record UserAuthRow(
    long Id,
    string Username,
    string FullName,
    string Email,
    string RoleId,
    string RoleName,
    string PasswordHash,
    bool IsActive);

/// <summary>
/// Same fields as UserAuthRow, without the password hash or active flag.
/// </summary>
internal sealed record UserProfileRow(
    long Id,
    string Username,
    string FullName,
    string Email,
    string RoleId,
    string RoleName);
