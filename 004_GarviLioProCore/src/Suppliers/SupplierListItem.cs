/*
 * Read-only row describing one supplier in a list, including balance and active state.
 */
namespace GarviLio.Pro.Core.Suppliers;

public sealed record SupplierListItem(
    long Id,
    string Code,
    string Name,
    string? Phone,
    string? Email,
    decimal Balance,
    bool IsActive,
    DateTimeOffset UpdatedAt);
