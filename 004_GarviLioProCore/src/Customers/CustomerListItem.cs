namespace GarviLio.Pro.Core.Customers;

/// <summary>Ligne publique d'un client dans une liste.</summary>
public sealed record CustomerListItem(long Id, string Code, string Name, string? Phone,
    string? Email, decimal Balance, bool IsActive, DateTimeOffset UpdatedAt);

/// <summary>Lecture détaillée d'un client, avec ses identifiants légaux.</summary>
public sealed record CustomerDetailItem(
    long Id, string Code, string Name, string? Phone, string? Email, string? Address,
    string? Rc, string? Nif, string? Nis,
    decimal Balance, bool IsActive,
    DateTimeOffset CreatedAt, DateTimeOffset UpdatedAt,
    string? Fax = null, string? LegalForm = null, string? ActivityNature = null, string? Ai = null);
