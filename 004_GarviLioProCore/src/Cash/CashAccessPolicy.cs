/*
 * Gates permissions by role: eight listed cash, treasury and point-of-sale permissions also need
 * the admin role, and any permission passes only if it is in the granted list, matched
 * case-insensitively.
 */
namespace GarviLio.Pro.Core.Cash;

public static class CashAccessPolicy
{
    public const string AdminRole = "admin";

    public static bool IsAdminOnly(string permission) => permission switch
    {
        "pos.view" or "cash.session.open" or "cash.session.count" or
        "cash.session.close.final" or "treasury.transfer.create" or
        "treasury.accounts.manage" or "treasury.history.view" or
        "treasury.transfer.approve" => true,
        _ => false
    };

    public static bool CanUse(
        string? roleId,
        string permission,
        IEnumerable<string> permissions) =>
        (!IsAdminOnly(permission) || roleId == AdminRole) &&
        permissions.Contains(permission, StringComparer.OrdinalIgnoreCase);
}
