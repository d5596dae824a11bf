/*
 * An immutable record holding one supplier's full details, compared by value; Ai is optional and
 * is null when omitted.
 */
namespace GarviLio.Pro.Core.Suppliers;

public sealed record SupplierDetailItem(
    long Id,
    string Code,
    string Name,
    string Phone,
    string Fax,
    string Email,
    string Address,
    string LegalForm,
    string ActivityNature,
    string Rc,
    string Nif,
    string Nis,
    decimal Balance,
    bool IsActive,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    string? Ai = null);
