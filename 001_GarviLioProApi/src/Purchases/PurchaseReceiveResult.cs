/*
 * Immutable record carrying a document's id, its purchase order id, official number and status.
 */
namespace GarviLio.Pro.Api.Purchases;

public sealed record PurchaseReceiveResult(
    long DocumentId,
    long PurchaseOrderId,
    string OfficialNumber,
    string Status);
