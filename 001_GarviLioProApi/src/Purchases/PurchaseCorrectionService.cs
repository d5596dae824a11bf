/*
 * Cancels purchase receipts and invoices, or checks them and prepares a replacement draft for
 * correction. CorrectAsync checks that the source has no correction status and that no line has
 * been returned, then returns an unsaved draft copied from the source. CancelAsync runs in one
 * transaction: it locks the document row and the affected lot balances, checks that the received
 * lot stock is still on hand, and posts a full credit note through the credit-notes service. It
 * then marks the source as reversed and links it to the credit note. Both methods use
 * BuildFullCorrectionLines, which throws on any partially returned line.
 */
using Dapper;
using GarviLio.Pro.Api.CreditNotes;
using GarviLio.Pro.Api.Data;

namespace GarviLio.Pro.Api.Purchases;

public sealed class PurchaseCorrectionService
{
    private readonly Db _db;
    private readonly PurchaseCreditNotesService _creditNotes;

    public PurchaseCorrectionService(Db db, PurchaseCreditNotesService creditNotes)
    {
        _db = db;
        _creditNotes = creditNotes;
    }

    public async Task<PurchaseDocumentCorrectionResult> CorrectAsync(
        long sourceDocumentId,
        PurchaseDocumentCorrectionRequest request,
        long? userId)
    {
        // The source is loaded with isCorrection true here, while CancelAsync loads it with false.
        var source = await _creditNotes.GetSourceAsync(sourceDocumentId, isCorrection: true);
        if (source.DocumentTypeCode is not ("purchase_receipt" or "purchase_invoice"))
            throw new InvalidOperationException("unsupported_purchase_correction_source");

        // The status is read without a lock and outside any transaction, so this check only
        // reflects the moment of the read.
        var status = await GetCorrectionStatusAsync(sourceDocumentId);
        if (!string.Equals(status, "none", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("document_already_corrected");

        // The built lines are discarded. The call is made so that its checks throw before a draft
        // is returned: no lines, a line already partly returned, or a serial count mismatch.
        BuildFullCorrectionLines(source);
        return new PurchaseDocumentCorrectionResult(
            source.DocumentId,
            source.OfficialNumber,
            null,
            null,
            BuildReplacementDraft(source));
    }

    /// <summary>
    /// Requests every source line back in full. A line with Quantity 3, ReturnedQuantity 0 and
    /// RemainingQuantity 3 passes, but RemainingQuantity 2 throws
    /// document_already_partially_returned.
    /// </summary>
    private static IReadOnlyCollection<PurchaseCreditNoteLineRequest> BuildFullCorrectionLines(
        PurchaseCreditNoteSourceResponse source)
    {
        if (source.Lines.Count == 0)
            throw new InvalidOperationException("purchase_credit_note_lines_required");

        var lines = new List<PurchaseCreditNoteLineRequest>(source.Lines.Count);
        foreach (var line in source.Lines)
        {
            if (line.ReturnedQuantity > 0 || line.RemainingQuantity != line.Quantity)
                throw new InvalidOperationException("document_already_partially_returned");

            // Serial-tracked lines must list exactly as many returnable serial units as the line
            // quantity. A line with Quantity 2 and three returnable units throws
            // serial_quantity_mismatch.
            if (line.TrackingMode is "serial" or "lot_serial")
            {
                var serialIds = line.SerialUnits
                    .Where(x => x.IsReturnable)
                    .Select(x => x.SerialUnitId)
                    .ToArray();
                if (serialIds.Length != (int)line.Quantity)
                    throw new InvalidOperationException("serial_quantity_mismatch");
                lines.Add(new PurchaseCreditNoteLineRequest(
                    line.PurchaseOrderLineId,
                    line.Quantity,
                    serialIds));
                continue;
            }

            // Lines without serial tracking carry no serial ids.
            lines.Add(new PurchaseCreditNoteLineRequest(
                line.PurchaseOrderLineId,
                line.Quantity,
                null));
        }

        return lines;
    }

    /// <summary>
    /// The draft has status "pending", the current UTC date and a zero numeric field. Each line is
    /// marked as lot-bearing when its tracking mode involves lots or it already has a lot id.
    /// </summary>
    private static PurchaseCorrectionDraft BuildReplacementDraft(
        PurchaseCreditNoteSourceResponse source)
    {
        return new PurchaseCorrectionDraft(
            source.DocumentTypeCode,
            source.SupplierId,
            source.SupplierName,
            null,
            DateTimeOffset.UtcNow,
            "pending",
            null,
            0,
            null,
            source.Lines.Select(line => new PurchaseCorrectionDraftLine(
                line.ProductId,
                line.ProductSku,
                line.ProductName,
                line.UnitCode,
                line.Quantity,
                line.UnitCost,
                line.SalePrice,
                line.DiscountPercent,
                line.TaxRate,
                line.TrackingMode,
                line.TrackingMode is "lot" or "lot_serial" || line.LotId is not null,
                line.LotCode,
                null,
                null)).ToArray());
    }

    /// <summary>
    /// Both a missing document row and a null column come back as "none".
    /// </summary>
    private async Task<string> GetCorrectionStatusAsync(long documentId)
    {
        await using var connection = _db.Open();
        var status = await connection.ExecuteScalarAsync<string?>(
            """
            SELECT correction_status
            FROM documents
            WHERE id = @DocumentId
            """,
            new { DocumentId = documentId });
        return status ?? "none";
    }

    public async Task<PurchaseDocumentCancellationResult> CancelAsync(
        long sourceDocumentId,
        long? userId)
    {
        var source = await _creditNotes.GetSourceAsync(sourceDocumentId, isCorrection: false);
        if (source.DocumentTypeCode is not ("purchase_receipt" or "purchase_invoice"))
            throw new InvalidOperationException("unsupported_purchase_correction_source");

        // Sums the required quantities per lot for lines without serial tracking. For example, two
        // lines on lot 7 with quantities 4 and 6 require 10 on hand.
        var requiredByLot = new Dictionary<long, decimal>();
        foreach (var line in source.Lines)
        {
            if (line.TrackingMode is not ("serial" or "lot_serial"))
            {
                if (line.LotId is not null)
                    requiredByLot[line.LotId.Value] = requiredByLot.GetValueOrDefault(line.LotId.Value) + line.Quantity;
            }
        }

        await using var connection = _db.Open();
        // Every read and write below shares this transaction. An exception before the commit
        // leaves none of it committed.
        await using var transaction = await connection.BeginTransactionAsync();

        // FOR UPDATE locks the document row, so a concurrent cancellation of the same document
        // waits here until this transaction ends.
        var status = await connection.ExecuteScalarAsync<string?>(
            """
            SELECT correction_status FROM documents WHERE id = @DocumentId FOR UPDATE
            """,
            new { DocumentId = sourceDocumentId },
            transaction: transaction);
        // The cancelled state is checked first so that a repeated cancellation gets its own error,
        // not document_already_corrected.
        if (string.Equals(status ?? "none", "cancelled", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("document_already_cancelled");
        if (!string.Equals(status ?? "none", "none", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("document_already_corrected");

        // Each lot balance row is locked before it is compared. A lot with no balance row counts
        // as zero, so any positive requirement on it fails.
        foreach (var (lotId, requiredQuantity) in requiredByLot)
        {
            var onHand = await connection.ExecuteScalarAsync<decimal?>(
                """
                SELECT quantity_on_hand FROM inventory_lot_balances WHERE lot_id = @LotId FOR UPDATE
                """,
                new { LotId = lotId },
                transaction: transaction);
            if ((onHand ?? 0m) < requiredQuantity)
                throw new InvalidOperationException("stock_already_consumed");
        }

        // The lines are built only after the stock checks. A validation error here still aborts
        // the uncommitted transaction.
        var creditNoteLines = BuildFullCorrectionLines(source);
        // The credit note is posted on the same connection and transaction, so it commits or fails
        // together with the reversal and the link.
        var creditNote = await _creditNotes.PostInternalAsync(
            connection,
            transaction,
            new PurchaseCreditNoteCreateRequest(
                sourceDocumentId,
                DateTimeOffset.UtcNow,
                $"Annulation {source.OfficialNumber}",
                creditNoteLines,
                null,
                null,
                null,
                null),
            userId,
            isCorrection: false);

        // Records the credit note as the reversing document, with status "cancelled" and a history
        // note that names the credit note id.
        await Documents.DocumentReversal.MarkReversedAsync(
            connection,
            transaction,
            sourceDocumentId,
            creditNote.DocumentId,
            userId,
            correctionStatus: "cancelled",
            historyNote: $"cancelled_by_document:{creditNote.DocumentId}");

        // ON CONFLICT DO NOTHING lets an existing identical link pass without failing the
        // cancellation.
        await connection.ExecuteAsync(
            """
            INSERT INTO document_links (source_document_id, target_document_id, link_type)
            VALUES (@SourceDocumentId, @CreditNoteDocumentId, 'cancellation')
            ON CONFLICT DO NOTHING
            """,
            new { SourceDocumentId = sourceDocumentId, CreditNoteDocumentId = creditNote.DocumentId },
            transaction: transaction);

        // The commit comes only after the status change, the credit note and the link are all
        // written.
        await transaction.CommitAsync();
        return new PurchaseDocumentCancellationResult(
            sourceDocumentId,
            source.OfficialNumber,
            creditNote.DocumentId,
            creditNote.OfficialNumber);
    }
}
