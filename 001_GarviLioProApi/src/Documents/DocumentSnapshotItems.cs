/*
 * Records describing a document's captured line items and its status transitions.
 */
namespace GarviLio.Pro.Api.Documents;

/// <summary>
/// When callers omit the discount fields, they default to percent mode with zero amounts.
/// </summary>
public sealed record DocumentSnapshotLine(
    long? ProductId,
    string? ProductSku,
    string ProductName,
    string UnitCode,
    decimal Quantity,
    decimal UnitCost,
    decimal SalePrice,
    decimal DiscountPercent,
    decimal TaxRate,
    string? LotCode,
    DateTimeOffset? ExpiresAt,
    string DiscountMode = "percent",
    decimal DiscountValue = 0m,
    decimal LineDiscountAmount = 0m,
    decimal LineGlobalDiscountAmount = 0m);

/// <summary>
/// ChangedByUserId is nullable, so a transition may have no recorded user.
/// </summary>
public sealed record DocumentHistoryItem(
    long Id,
    string FromStatus,
    string ToStatus,
    long? ChangedByUserId,
    DateTimeOffset ChangedAt,
    string? Notes);
