/*
 * Carries one serialized unit of a purchase line: its identifiers, condition, purchase and planned
 * sale prices, and notes.
 */
namespace GarviLio.Pro.Core.Purchases;

public sealed record PurchaseLineSerialCreateRequest(
    string? Imei,
    string? SerialNumber,
    string? ConditionCode,
    string? ConditionNotes,
    decimal PurchasePrice,
    decimal PlannedSalePrice,
    string? Notes);
