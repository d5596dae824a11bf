/*
 * Immutable records that carry data for purchase credit notes: the result of posting one, a
 * per-line request naming a source purchase order line and quantity, and a source document with
 * its lines and optional recovery values.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;

namespace GarviLio.Pro.Core.CreditNotes;

public sealed record PurchaseCreditNotePostResult(long DocumentId, long PurchaseOrderId, string OfficialNumber, string Status);

/// <summary>
/// SerialUnitIds may be omitted and then stays null.
/// </summary>
public sealed record PurchaseCreditNoteLineRequest(long SourcePurchaseOrderLineId, decimal Quantity, IReadOnlyCollection<long>? SerialUnitIds = null);

/// <summary>
/// The recovery values default to null, so callers may leave them out.
/// </summary>
public sealed record PurchaseCreditNoteSourceResponse(
    long DocumentId,
    string DocumentTypeCode,
    string OfficialNumber,
    DateTime DocumentDate,
    long SupplierId,
    string SupplierName,
    IReadOnlyCollection<PurchaseCreditNoteSourceLineItem> Lines,
    long? RecoveryDatabaseGeneration = null,
    string? RecoverySourceIdentity = null,
    string? RecoveryHistoryBaseline = null);
