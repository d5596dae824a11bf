/*
 * Immutable record carrying an account's id, code, name, type, register code and active flag.
 */
namespace GarviLio.Pro.Core.Cash;

public sealed record TreasuryAccountListItem(
    long Id,
    string Code,
    string Name,
    string AccountType,
    string RegisterCode,
    bool IsActive);
