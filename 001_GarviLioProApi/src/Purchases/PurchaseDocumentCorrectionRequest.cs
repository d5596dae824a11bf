/*
 * Immutable request record whose only content is the reason string for a correction.
 */
namespace GarviLio.Pro.Api.Purchases;

public sealed record PurchaseDocumentCorrectionRequest(string Reason);
