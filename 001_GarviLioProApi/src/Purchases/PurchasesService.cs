/*
 * Creates a purchase document and takes it straight through validation and posting, at most once
 * per client request id. A lock keyed on "purchases" and the normalized id is held on one
 * connection for the whole call, so concurrent requests with the same id run one after another.
 * Inside the lock, an earlier non-cancelled result for that id is returned unchanged. Otherwise
 * the document goes draft, then validate, then post through DocumentLifecycleService, and the
 * purchase order row is looked up afterwards. If a later step throws after the draft exists, the
 * draft is cancelled where possible and the original exception is rethrown.
 */
using Dapper;
using GarviLio.Pro.Api.Data;
using GarviLio.Pro.Api.Documents;
using GarviLio.Pro.Api.Shared;

namespace GarviLio.Pro.Api.Purchases;

public sealed class PurchasesService
{
    private readonly Db _db;
    private readonly DocumentLifecycleService _documents;

    public PurchasesService(Db db, DocumentLifecycleService documents)
    {
        _db = db;
        _documents = documents;
    }

    public async Task<PurchaseReceiveResult> CreateAndPostAsync(PurchaseOrderCreateRequest request, long? userId)
    {
        // The id is normalized before locking, so the lock key, the lookup of earlier results and
        // the new draft all use the same string.
        var clientRequestId = ClientRequestIdHelper.Normalize(request.ClientRequestId, 100, "invalid_client_request_id");
        PurchaseDraftResult? draft = null;
        // This connection stays open until the method ends because the lock is held on it. The
        // lock is released in finally before the connection is disposed.
        await using var lockConnection = _db.Open();

        // The lock is acquired outside try, so a failed acquire does not attempt a release.
        await AcquireClientRequestLockAsync(lockConnection, clientRequestId);

        try
        {
            // A retry returns the earlier result. Rows whose order or document is cancelled are
            // ignored, so a retry after a cancellation creates a new document.
            var existing = await LoadExistingResultAsync(lockConnection, clientRequestId);
            if (existing is not null)
                return existing;

            // A blank document type defaults to "purchase_receipt". Lines and serial units are
            // copied field by field, and a null SerialUnits stays null.
            draft = await _documents.CreatePurchaseDraftAsync(new PurchaseDraftRequest(
                clientRequestId,
                string.IsNullOrWhiteSpace(request.DocumentTypeCode) ? "purchase_receipt" : request.DocumentTypeCode,
                request.SupplierId,
                request.SupplierName,
                request.SupplierInvoiceReference,
                request.OrderDate,
                request.PaymentStatus,
                request.PaymentMethod,
                request.PaidAmount,
                request.Notes,
                request.Lines.Select(x => new PurchaseDraftLineRequest(
                    x.ProductId,
                    x.ProductSku,
                    x.ProductName,
                    x.UnitCode,
                    x.Quantity,
                    x.UnitCost,
                    x.SalePrice,
                    x.DiscountPercent,
                    x.TaxRate,
                    x.LotCode,
                    x.SupplierLotCode,
                    x.ExpiresAt,
                    x.Notes,
                    x.SerialUnits?.Select(s => new PurchaseDraftLineSerialRequest(
                        s.Imei,
                        s.SerialNumber,
                        s.ConditionCode,
                        s.ConditionNotes,
                        s.PurchasePrice,
                        s.PlannedSalePrice,
                        s.Notes)).ToArray(),
                    x.DiscountMode,
                    x.DiscountValue,
                    x.CartonsCount,
                    x.UnitsPerCarton)).ToArray(),
                request.CorrectionSourceDocumentId,
                request.GlobalDiscountMode,
                request.GlobalDiscountValue), userId);

            var validated = await _documents.ValidateDocumentAsync(draft.DocumentId, userId);
            // Posting runs only after validation succeeds. The official number from validation is
            // preferred over the one from posting.
            var posted = await _documents.PostDocumentAsync(draft.DocumentId, userId);

            await using var connection = _db.Open();
            // A separate connection reads the order id, leaving the lock connection only for
            // locking and the earlier-result lookup.
            var orderId = await connection.ExecuteScalarAsync<long?>(
                """
                SELECT id FROM purchase_orders WHERE document_id = @DocumentId LIMIT 1
                """,
                new { DocumentId = draft.DocumentId });

            // If no purchase_orders row links to the document, the draft's own PurchaseOrderId is
            // returned instead.
            return new PurchaseReceiveResult(
                draft.DocumentId,
                orderId ?? draft.PurchaseOrderId,
                validated.OfficialNumber ?? posted.OfficialNumber,
                posted.Status);
        }
        catch
        {
            // The draft is cancelled only if it was created. A failed cancel is swallowed, so the
            // bare throw rethrows the original exception with its stack trace.
            if (draft is not null)
                await TryCancelDraftAsync(draft.DocumentId, userId);

            throw;
        }
        finally
        {
            // Runs on success, on an early return of an earlier result, and on failure.
            await ReleaseClientRequestLockAsync(lockConnection, clientRequestId);
        }
    }

    private static Task AcquireClientRequestLockAsync(
        Npgsql.NpgsqlConnection connection,
        string clientRequestId) =>
        ClientRequestLock.AcquireAsync(connection, "purchases", clientRequestId);

    private static Task ReleaseClientRequestLockAsync(
        Npgsql.NpgsqlConnection connection,
        string clientRequestId) =>
        ClientRequestLock.ReleaseAsync(connection, "purchases", clientRequestId);

    /// <summary>
    /// If several rows match, ORDER BY id with LIMIT 1 picks the oldest purchase order. No match
    /// gives null.
    /// </summary>
    private static Task<PurchaseReceiveResult?> LoadExistingResultAsync(
        Npgsql.NpgsqlConnection connection,
        string clientRequestId) =>
        connection.QuerySingleOrDefaultAsync<PurchaseReceiveResult>(
            """
            SELECT d.id AS DocumentId,
                   po.id AS PurchaseOrderId,
                   d.official_number AS OfficialNumber,
                   d.status AS Status
            FROM purchase_orders po
            JOIN documents d ON d.id = po.document_id
            WHERE po.client_request_id = @ClientRequestId
              AND po.status <> 'cancelled'
              AND d.status <> 'cancelled'
            ORDER BY po.id
            LIMIT 1
            """,
            new { ClientRequestId = clientRequestId });

    /// <summary>
    /// Swallows every exception so that cleanup cannot replace the error that caused it.
    /// </summary>
    private async Task TryCancelDraftAsync(long documentId, long? userId)
    {
        try
        {
            await _documents.CancelDocumentAsync(documentId, userId);
        }
        catch
        {
        }
    }
}
