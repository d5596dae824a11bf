/*
 * Immutable record shapes for user administration: a cursor-paged list of users, role and
 * permission rows, and the payload for creating a user.
 */
using GarviLio.Pro.Core.Lists;

namespace GarviLio.Pro.Core.Users;

/// <summary>
/// Passes null for ReadPage's two trailing parameters, so a user page carries only its items and
/// next cursor.
/// </summary>
public sealed record UserPage(
    IReadOnlyList<UserListItem> Items,
    string? NextCursor) : ReadPage<UserListItem>(Items, NextCursor, null, null);

public sealed record UserListItem(
    long Id,
    string Username,
    string FullName,
    string Email,
    string RoleId,
    string RoleName,
    bool IsActive,
    DateTimeOffset? LastLoginAt);

public sealed record RoleListItem(
    string Id,
    string Name,
    string Description,
    bool IsSystemRole);

public sealed record PermissionListItem(
    string Code,
    string Description);

public sealed record CreateUserRequest(
    string Username,
    string FullName,
    string Email,
    string RoleId,
    string Password);
