/*
 * Reverses posted sales deliveries and invoices. CancelAsync locks the document row, posts a
 * credit note for every line in full, marks the source reversed and links the two, all in one
 * transaction. CorrectAsync runs the status and line checks without writing anything. It returns
 * the source document reset as an unsaved draft for a replacement. Both read the source lines and
 * their returned quantities through CreditNotesService, and BuildFullCorrectionLines rejects any
 * document that has already been partly returned.
 */
using Dapper;
using GarviLio.Pro.Api.CreditNotes;
using GarviLio.Pro.Api.Data;
using GarviLio.Pro.Api.Documents;
using Npgsql;

namespace GarviLio.Pro.Api.Sales;

public sealed class SalesCorrectionService
{
    private readonly Db _db;
    private readonly CreditNotesService _creditNotes;
    private readonly SalesDocumentsService _documents;

    public SalesCorrectionService(Db db, CreditNotesService creditNotes, SalesDocumentsService documents)
    {
        _db = db;
        _creditNotes = creditNotes;
        _documents = documents;
    }

    /// <summary>
    /// Reads the correction status without a lock or transaction, and a missing documents row
    /// counts as uncorrected. Calling BuildFullCorrectionLines makes the request fail for documents
    /// with no lines, a partial return or a serial mismatch before any draft is built.
    /// </summary>
    public async Task<SalesDocumentCorrectionResult> CorrectAsync(long sourceDocumentId, SalesDocumentCorrectionRequest request, long? userId)
    {
        var source = await _creditNotes.GetSalesCreditNoteSourceAsync(sourceDocumentId);
        if (source.DocumentTypeCode is not ("sales_delivery" or "sales_invoice"))
            throw new InvalidOperationException("unsupported_correction_source");

        var state = await GetCorrectionStateAsync(sourceDocumentId);
        if (state is not null && state.CorrectionStatus != "none")
            throw new InvalidOperationException("document_already_corrected");

        var creditLines = BuildFullCorrectionLines(source);

        // GetAsync returns null unless the document is posted and of a listed sales type, and that
        // null becomes source_sales_document_not_found.
        var detail = await _documents.GetAsync(source.DocumentId) ?? throw new InvalidOperationException("source_sales_document_not_found");

        // The draft is the same instance with its ids, number, status and date reset, so it
        // carries no identity of the posted document.
        detail = CopyAsReplacementDraft(detail);
        return new SalesDocumentCorrectionResult(source.DocumentId, source.OfficialNumber, null, null, detail);
    }

    /// <summary>
    /// Builds one credit line per source line for its full quantity. Any earlier return aborts the
    /// whole build: ReturnedQuantity above zero, or RemainingQuantity differing from Quantity.
    /// Serial-tracked lines must list exactly as many returnable serial units as Quantity cast to
    /// int. With quantity 3 and three returnable units, the line carries those three ids; with only
    /// two returnable units it throws serial_quantity_mismatch.
    /// </summary>
    private static IReadOnlyCollection<SalesCreditNoteLineRequest> BuildFullCorrectionLines(SalesCreditNoteSourceResponse source)
    {
        if (source.Lines.Count == 0)
            throw new InvalidOperationException("credit_note_lines_required");

        var lines = new List<SalesCreditNoteLineRequest>(source.Lines.Count);
        foreach (var sourceLine in source.Lines)
        {
            if (sourceLine.ReturnedQuantity > 0 || sourceLine.RemainingQuantity != sourceLine.Quantity)
                throw new InvalidOperationException("document_already_partially_returned");

            if (sourceLine.TrackingMode is "serial" or "lot_serial")
            {
                var serialIds = sourceLine.SerialUnits.Where(x => x.IsReturnable).Select(x => x.SerialUnitId).ToArray();
                if (serialIds.Length != (int)sourceLine.Quantity)
                    throw new InvalidOperationException("serial_quantity_mismatch");

                lines.Add(new SalesCreditNoteLineRequest(sourceLine.SalesOrderLineId, sourceLine.Quantity, serialIds));
                continue;
            }

            lines.Add(new SalesCreditNoteLineRequest(sourceLine.SalesOrderLineId, sourceLine.Quantity, null));
        }

        return lines;
    }

    /// <summary>
    /// Returns null when no documents row has this id.
    /// </summary>
    private async Task<CorrectionState?> GetCorrectionStateAsync(long sourceDocumentId)
    {
        await using var connection = _db.Open();
        const string sql = """
SELECT correction_status AS CorrectionStatus
FROM documents
WHERE id = @DocumentId
""";
        return await connection.QuerySingleOrDefaultAsync<CorrectionState>(sql, new { DocumentId = sourceDocumentId });
    }

    public async Task<SalesDocumentCancellationResult> CancelAsync(long sourceDocumentId, long? userId)
    {
        var source = await _creditNotes.GetSalesCreditNoteSourceAsync(sourceDocumentId);
        if (source.DocumentTypeCode is not ("sales_delivery" or "sales_invoice"))
            throw new InvalidOperationException("unsupported_correction_source");

        // FOR UPDATE holds the row lock until commit, so a second cancellation of the same
        // document waits and then sees the new status. A missing row or a NULL status is read as
        // none.
        await using var connection = _db.Open();
        await using var transaction = await connection.BeginTransactionAsync();
        var currentStatus = await connection.ExecuteScalarAsync<string>(
            "SELECT correction_status FROM documents WHERE id = @DocumentId FOR UPDATE",
            new { DocumentId = sourceDocumentId }, transaction) ?? "none";
        if (string.Equals(currentStatus, "cancelled", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("document_already_cancelled");
        if (!string.Equals(currentStatus, "none", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("document_already_corrected");

        var lines = BuildFullCorrectionLines(source);
        // The credit note is posted on this connection and transaction, so it is rolled back with
        // everything else if a later step throws before CommitAsync and the transaction is
        // disposed uncommitted.
        var creditNote = await _creditNotes.PostSalesCreditNoteInternalAsync(connection, transaction, new SalesCreditNoteCreateRequest(
            sourceDocumentId,
            DateTimeOffset.UtcNow,
            "Annulation " + source.OfficialNumber,
            lines), userId);

        await DocumentReversal.MarkReversedAsync(
            connection,
            transaction,
            sourceDocumentId,
            creditNote.DocumentId,
            userId,
            "cancelled",
            $"cancelled_by_document:{creditNote.DocumentId}");

        // ON CONFLICT DO NOTHING stops a conflicting link row from failing the cancellation after
        // the credit note has been posted.
        await connection.ExecuteAsync(
            """
INSERT INTO document_links (source_document_id, target_document_id, link_type)
VALUES (@SourceDocumentId, @CreditNoteDocumentId, 'cancellation')
ON CONFLICT DO NOTHING
""",
            new { SourceDocumentId = sourceDocumentId, CreditNoteDocumentId = creditNote.DocumentId }, transaction);

        await transaction.CommitAsync();
        return new SalesDocumentCancellationResult(sourceDocumentId, source.OfficialNumber, creditNote.DocumentId, creditNote.OfficialNumber);
    }

    /// <summary>
    /// Mutates and returns the same detail object. Payment fields are reset only when a customer id
    /// is set. Each line id is zeroed, and serial-tracked lines lose the serial units that belonged
    /// to the posted sale.
    /// </summary>
    private static SalesDocumentDetail CopyAsReplacementDraft(SalesDocumentDetail source)
    {
        source.DocumentId = 0;
        source.SalesOrderId = 0;
        source.Status = "draft";
        source.OfficialNumber = null;
        source.DocumentDate = DateTimeOffset.UtcNow;
        if (source.CustomerId is not null)
        {
            source.PaidAmount = 0;
            source.PaymentStatus = "pending";
            source.PaymentMethod = null;
        }
        source.Lines = source.Lines.Select(line =>
        {
            line.LineId = 0;
            if (line.TrackingMode is "serial" or "lot_serial")
                line.SerialUnits = [];
            return line;
        }).ToArray();
        return source;
    }

    private sealed class CorrectionState { public string CorrectionStatus { get; set; } = "none"; }
}
