/*
 * Immutable request for one serial unit on a purchase line; only Imei and both prices are
 * non-nullable.
 */
namespace GarviLio.Pro.Api.Purchases;

public sealed record PurchaseLineSerialCreateRequest(
    string Imei,
    string? SerialNumber,
    string? ConditionCode,
    string? ConditionNotes,
    decimal PurchasePrice,
    decimal PlannedSalePrice,
    string? Notes);
