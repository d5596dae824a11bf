/*
 * Immutable records for sales credit notes: a create request whose lines point at source sales
 * order lines, a post result, and a response describing the source document.
 */
using System;
using System.Collections.Generic;

namespace GarviLio.Pro.Core.CreditNotes;

/// <summary>
/// The last four parameters default to null, so callers may leave them out.
/// </summary>
public sealed record SalesCreditNoteCreateRequest(
    long SourceDocumentId,
    DateTimeOffset? DocumentDate,
    string Reason,
    IReadOnlyCollection<SalesCreditNoteLineRequest> Lines,
    string? ClientRequestId = null,
    long? RecoveryDatabaseGeneration = null,
    string? RecoverySourceIdentity = null,
    string? RecoveryHistoryBaseline = null);

/// <summary>
/// SerialUnitIds is null when not supplied.
/// </summary>
public sealed record SalesCreditNoteLineRequest(
    long SourceSalesOrderLineId,
    decimal Quantity,
    IReadOnlyCollection<long>? SerialUnitIds = null);

public sealed record SalesCreditNotePostResult(
    long DocumentId,
    long SalesOrderId,
    string OfficialNumber,
    string Status);

/// <summary>
/// DocumentDate is a plain DateTime here, unlike the nullable DateTimeOffset in the create request.
/// </summary>
public sealed record SalesCreditNoteSourceResponse(
    long DocumentId,
    string DocumentTypeCode,
    string OfficialNumber,
    DateTime DocumentDate,
    long? CustomerId,
    string? CustomerName,
    IReadOnlyCollection<SalesCreditNoteSourceLineItem> Lines,
    long? RecoveryDatabaseGeneration = null,
    string? RecoverySourceIdentity = null,
    string? RecoveryHistoryBaseline = null);
