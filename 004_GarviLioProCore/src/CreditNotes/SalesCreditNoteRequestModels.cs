/*
 * Immutable positional records with value equality carry credit-note data. One record describes a
 * sales source line with its quantities, pricing, tracking and optional lot, and a second
 * describes the serial units nested under that line. A third holds a purchase credit-note create
 * request with its lines and optional recovery fields.
 */
using System;
using System.Collections.Generic;

namespace GarviLio.Pro.Core.CreditNotes
{
    /// <summary>
    /// Ordered, returned and remaining quantities are carried as separate values, so nothing here
    /// derives one from the others; LotId and LotCode are nullable.
    /// </summary>
    public sealed record SalesCreditNoteSourceLineItem(
        long SalesOrderLineId,
        long ProductId,
        string ProductSku,
        string ProductName,
        string UnitCode,
        decimal Quantity,
        decimal ReturnedQuantity,
        decimal RemainingQuantity,
        decimal UnitPrice,
        decimal DiscountPercent,
        decimal TaxRate,
        string TrackingMode,
        long? LotId,
        string? LotCode,
        IReadOnlyCollection<SalesCreditNoteSourceSerialItem> SerialUnits);

    /// <summary>
    /// Each serial unit carries its own sale price and an IsReturnable flag.
    /// </summary>
    public sealed record SalesCreditNoteSourceSerialItem(
        long SerialUnitId,
        string Imei,
        string? SerialNumber,
        string ConditionCode,
        string Status,
        decimal SalePrice,
        bool IsReturnable);

    /// <summary>
    /// The last four parameters default to null, so callers may omit them.
    /// </summary>
    public sealed record PurchaseCreditNoteCreateRequest(
        long SourceDocumentId,
        DateTimeOffset? DocumentDate,
        string? Reason,
        IReadOnlyCollection<PurchaseCreditNoteLineRequest> Lines,
        string? ClientRequestId = null,
        long? RecoveryDatabaseGeneration = null,
        string? RecoverySourceIdentity = null,
        string? RecoveryHistoryBaseline = null);
}
