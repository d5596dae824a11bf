namespace GarviLio.Pro.Api.Customers;

/// <summary>
/// Dapper row of the customer and supplier lists and grids (the two tables share their columns).
/// Core's records of these names have no constructor Dapper can match (timestamptz reads as
/// DateTime), so the API keeps settable copies.
/// </summary>
public abstract class PartyListItem
{
    public long Id { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public decimal Balance { get; set; }
    public bool IsActive { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}

/// <summary>
/// Dapper row of one customer or supplier read; settable, since an overview starts from an empty one.
/// </summary>
public abstract class PartyDetailItem
{
    public long Id { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Phone { get; set; }
    public string? Fax { get; set; }
    public string? Email { get; set; }
    public string? Address { get; set; }
    public string? LegalForm { get; set; }
    public string? ActivityNature { get; set; }
    public string? Rc { get; set; }
    public string? Nif { get; set; }
    public string? Nis { get; set; }
    public string? Ai { get; set; }
    public decimal Balance { get; set; }
    public bool IsActive { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
