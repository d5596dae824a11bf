/*
 * Immutable records for a signed-in user with role and permissions, and a session pairing them
 * with a token and expiry.
 */
using System;
using System.Collections.Generic;

namespace GarviLio.Pro.Core.Auth;

public sealed record AuthUser(
    long Id,
    string Username,
    string FullName,
    string Email,
    string RoleId,
    string RoleName,
    IReadOnlyCollection<string> Permissions)
{
}

public sealed record AuthSession(AuthUser User, string AccessToken, DateTimeOffset ExpiresAt)
{
}
