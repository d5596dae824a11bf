/*
 * Immutable record in which lot, serial, reason and notes are nullable, while ClientRequestId is
 * declared non-nullable.
 */
namespace GarviLio.Pro.Core.Inventory;

public sealed record RegisterInventoryLossRequest(
    long ProductId,
    decimal Quantity,
    long? LotId,
    long? SerialUnitId,
    string? Reason,
    string? Notes,
    string ClientRequestId);
