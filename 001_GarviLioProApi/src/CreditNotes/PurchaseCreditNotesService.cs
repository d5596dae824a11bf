/*
 * Builds supplier credit notes against a posted purchase invoice or receipt, posts them, and
 * serves the data a client needs to prepare one. GetSourceAsync reads the source lines, remaining
 * quantities, serial units and recovery markers from one repeatable-read snapshot. PostAsync,
 * ResumeAsync and RecoverAsync each open a transaction and reach PostInternalAsync, either
 * directly or through PostWithRequestAsync when a client request id is present. PostInternalAsync
 * locks the source lines and checks the requested quantities and serials against what can still be
 * returned. It then prices each credit line from reversal shares, writes the document, order,
 * lines and links, and hands stock, serials, supplier accounting and settlement to the injected
 * services. Every step uses the caller's connection and transaction, so a failure at any point
 * rolls back the whole posting.
 */
using System.Globalization;
using System.Text.Json;
using Dapper;
using GarviLio.Pro.Api.Data;
using GarviLio.Pro.Api.Documents;
using GarviLio.Pro.Api.Inventory;
using GarviLio.Pro.Api.Shared;
using GarviLio.Pro.Api.Suppliers;
using GarviLio.Pro.Api.Payments;
using GarviLio.Pro.Core.Calculations;
using Npgsql;

namespace GarviLio.Pro.Api.CreditNotes;

/// <summary>
/// Stateless apart from the injected services, which PostInternalAsync calls in a fixed order after
/// all credit rows are written: inventory and serial tracking for each line, then supplier
/// accounting, then settlement.
/// </summary>
public sealed class PurchaseCreditNotesService(
    Db db,
    DocumentNumberingService numbering,
    InventoryMutationService inventory,
    InventoryTrackingService tracking,
    SupplierAccountingService accounting,
    PaymentSettlementService settlements)
{
    /// <summary>
    /// Read-only preview of a source document for building a credit note. isCorrection widens which
    /// serial units are marked returnable. Throws if the document is missing or fails
    /// EnsurePostedStockEffectiveSource.
    /// </summary>
    public async Task<PurchaseCreditNoteSourceResponse> GetSourceAsync(long sourceDocumentId, bool isCorrection = false)
    {
        await using var connection = db.Open();
        // Repeatable read keeps every query below on one snapshot, so remaining quantities, serial
        // statuses and the recovery markers all describe the same moment.
        await using var transaction = await connection.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead);
        var source = await LoadSourcePurchaseDocumentAsync(connection, transaction, sourceDocumentId)
            ?? throw new InvalidOperationException("source_purchase_document_not_found");
        EnsurePostedStockEffectiveSource(source);
        // Lines come back with returned and remaining quantities already computed, excluding
        // quantities held by cancelled credit notes.
        var lines = await LoadCreditNoteSourceLinesAsync(connection, transaction, source.PurchaseOrderId);
        var serials = await LoadCreditNoteSourceSerialsAsync(
            connection,
            transaction,
            [.. lines.Select(x => x.PurchaseOrderLineId)],
            isCorrection);
        // Every line gets a non-null SerialUnits collection; lines without serial units get an
        // empty one rather than being left unset.
        foreach (var line in lines)
        {
            line.SerialUnits = serials.TryGetValue(line.PurchaseOrderLineId, out var serialRows)
                ? serialRows
                : [];
        }

        // Read generation + source identity inside this repeatable-read
        // transaction so they describe the same snapshot as the lines above.
        var generation = await CreditNoteRecoveryPolicy.ReadGenerationAsync(connection, transaction);
        var identity = await CreditNoteRecoveryPolicy.ReadSourceIdentityAsync(
            connection, transaction, sourceDocumentId);
        var historyBaseline = await CreditNoteRecoveryHistory.ReadAsync(
            connection, transaction, "purchase", sourceDocumentId);

        // Nothing is written in this transaction; committing only ends the snapshot.
        await transaction.CommitAsync();

        return new PurchaseCreditNoteSourceResponse
        {
            RecoveryDatabaseGeneration = generation,
            RecoverySourceIdentity = identity,
            RecoveryHistoryBaseline = historyBaseline,
            DocumentId = source.DocumentId,
            DocumentTypeCode = source.DocumentTypeCode,
            OfficialNumber = source.OfficialNumber,
            DocumentDate = source.DocumentDate,
            SupplierId = source.SupplierId,
            SupplierName = source.SupplierName,
            Lines = lines
        };
    }

    /// <summary>
    /// Entry point that owns its own transaction. The whole posting commits together or not at all,
    /// because every write inside PostInternalAsync uses this transaction.
    /// </summary>
    public async Task<PurchaseCreditNotePostResult> PostAsync(PurchaseCreditNoteCreateRequest request, long? userId, bool isCorrection = false)
    {
        await using var connection = db.Open();
        await using var transaction = await connection.BeginTransactionAsync();
        var result = await PostInternalAsync(connection, transaction, request, userId, isCorrection);
        await transaction.CommitAsync();
        return result;
    }

    /// <summary>
    /// Public so that other services can post a credit note inside their own transaction. The
    /// caller must commit, and a throw here leaves rollback to that caller.
    /// </summary>
    public async Task<PurchaseCreditNotePostResult> PostInternalAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        PurchaseCreditNoteCreateRequest request,
        long? userId,
        bool isCorrection = false)
    {
        // Rejects empty, duplicate or non-positive lines before any database work, so bad input
        // fails without locking anything.
        var lines = NormalizeLines(request.Lines);

        // A request carrying a client request id goes through the replay path. That path calls
        // back here with the id cleared, so it lands in the direct path below and does not
        // recurse.
        if (request.ClientRequestId != null)
        {
            return await PostWithRequestAsync(
                connection, transaction, request, userId, isCorrection);
        }

        // A missing date defaults to the current UTC time. Any given offset is converted to UTC,
        // and that value is used as both document and posting date.
        var documentDate = (request.DocumentDate ?? DateTimeOffset.UtcNow).ToUniversalTime();
        // A blank or whitespace reason is stored as null notes. Otherwise the trimmed text goes on
        // the order and on each line.
        var notes = string.IsNullOrWhiteSpace(request.Reason) ? null : request.Reason.Trim();
        var source = await LoadSourcePurchaseDocumentAsync(connection, transaction, request.SourceDocumentId)
            ?? throw new InvalidOperationException("source_purchase_document_not_found");
        EnsurePostedStockEffectiveSource(source);

        // Loads only the requested lines and locks them with FOR UPDATE. A concurrent credit note
        // on the same lines waits here, so the returned quantities read below cannot go stale
        // before this transaction ends.
        var sourceLines = await LoadSourceLinesAsync(
            connection,
            transaction,
            source.PurchaseOrderId,
            [.. lines.Select(x => x.SourcePurchaseOrderLineId)]);
        if (sourceLines.Count != lines.Count)
        {
            throw new InvalidOperationException("source_purchase_line_not_found");
        }

        // Rounding precision is taken from the source document, and that same precision is stored
        // on the new credit note.
        var roundingPrecision = await DocumentRoundingPolicy.LoadDocumentAsync(connection, transaction, source.DocumentId);
        var policy = new FiscalCalculationPolicy(roundingPrecision);
        var creditLines = new List<CreditLineInput>(lines.Count);
        // Only invoices get isInvoice true. Receipts pass false to both reversal calculators
        // below.
        var isInvoice = source.DocumentTypeCode == "purchase_invoice";
        var netTotal = 0m;
        var taxTotal = 0m;

        foreach (var line in lines)
        {
            var sourceLine = sourceLines[line.SourcePurchaseOrderLineId];
            // Counts quantity already credited by non-cancelled credit notes. For example, with a
            // source quantity of 10 and 3 already returned, a request for 8 exceeds the 7 left and
            // is rejected.
            var returnedQuantity = await LoadReturnedQuantityAsync(connection, transaction, sourceLine.Id);
            if (line.Quantity > sourceLine.Quantity - returnedQuantity)
            {
                throw new InvalidOperationException("purchase_credit_note_quantity_exceeds_source");
            }

            var sourceQuantity = sourceLine.Quantity;
            // Duplicate serial ids are collapsed before counting, so a request of quantity 2
            // listing unit 5 twice has one distinct id and fails the count check below.
            var serialUnitIds = line.SerialUnitIds?.Distinct().ToArray() ?? [];

            if (sourceLine.TrackingMode is "serial" or "lot_serial")
            {
                // Serial lines need a whole quantity equal to the number of distinct units. For
                // example, 2.5 fails the truncate test, and 3 with two ids fails the count.
                if (line.Quantity != decimal.Truncate(line.Quantity) || serialUnitIds.Length != (int)line.Quantity)
                {
                    throw new InvalidOperationException("serial_quantity_mismatch");
                }

                // Each unit must belong to this source line, have a purchase snapshot row and,
                // outside corrections, be in available or returned status. Any unit that fails is
                // absent from the result, which the count check then catches.
                var serialPrices = await LoadReturnableSerialPurchasePricesAsync(
                    connection, transaction, sourceLine.Id, serialUnitIds, isCorrection);
                if (serialPrices.Count != serialUnitIds.Length)
                {
                    throw new InvalidOperationException("serial_unit_not_returnable_to_supplier");
                }

                // Per-entry reversal shares are keyed by purchase snapshot id. When the line has
                // no serial gross amount, quantity times unit cost is used instead.
                var shares = await SerialReversalSource.LoadAsync(
                    connection,
                    transaction,
                    true,
                    sourceLine.Id,
                    sourceQuantity,
                    sourceLine.SerialGrossAmount ?? sourceQuantity * sourceLine.UnitCost,
                    sourceLine.LineDiscountAmount,
                    sourceLine.LineGlobalDiscountAmount,
                    sourceLine.TaxRate,
                    isInvoice,
                    policy.RoundingPrecision);

                // Each serial unit becomes its own credit line of quantity 1. It carries the
                // unit's snapshot prices and its share of net, tax and discounts, and links back
                // through SourceSerialEntryId.
                foreach (var serialUnitId in serialUnitIds)
                {
                    var serialPrice = serialPrices[serialUnitId];
                    var share = shares[serialPrice.SourceEntryId];
                    netTotal += share.Net;
                    taxTotal += share.Tax;
                    creditLines.Add(new CreditLineInput(
                        sourceLine,
                        1m,
                        serialPrice.PurchasePrice,
                        serialPrice.PlannedSalePrice,
                        [serialUnitId],
                        share.LineDiscount,
                        share.GlobalDiscount,
                        serialPrice.SourceEntryId,
                        share.Net,
                        share.Tax));
                }

                // Serial lines are fully handled above; the quantity allocation below applies only
                // to lines without serial tracking.
                continue;
            }

            // Non-serial products must not carry serial ids; listing any is an error rather than
            // being ignored.
            if (serialUnitIds.Length != 0)
            {
                throw new InvalidOperationException("serial_units_not_allowed");
            }

            // The already returned quantity is passed in with the requested quantity, so this
            // credit note's share is allocated on top of what earlier credit notes took.
            var quantityShare = await QuantityReversalSource.AllocateAsync(
                connection,
                transaction,
                true,
                sourceLine.Id,
                sourceQuantity,
                returnedQuantity,
                line.Quantity,
                sourceLine.UnitCost,
                sourceLine.LineDiscountAmount,
                sourceLine.LineGlobalDiscountAmount,
                sourceLine.TaxRate,
                isInvoice,
                policy.RoundingPrecision);
            // Quantity lines reuse the source unit cost and sale price. They are linked through
            // SourceQuantityLineId, and SourceSerialEntryId stays null.
            creditLines.Add(new CreditLineInput(
                sourceLine,
                line.Quantity,
                sourceLine.UnitCost,
                sourceLine.SalePrice,
                serialUnitIds,
                quantityShare.LineDiscount,
                quantityShare.GlobalDiscount,
                null,
                quantityShare.Net,
                quantityShare.Tax,
                sourceLine.Id));
            netTotal += quantityShare.Net;
            taxTotal += quantityShare.Tax;
        }

        // The document total is the sum of the line nets plus the sum of the line taxes. This
        // figure is passed to both accounting and settlement.
        var totalAmount = netTotal + taxTotal;
        // The official number is reserved inside this transaction. It becomes both the document's
        // official number and the purchase order's document number.
        var officialNumber = await numbering.ReserveOfficialNumberAsync(
            connection, transaction, "purchase_credit_note", documentDate);
        var legalSnapshot = await GetActiveLegalSnapshotAsync(connection, transaction);

        // The document is inserted directly as posted with calculation version 1. The series is
        // the active series for the type with the lowest id, or NULL when none is active.
        const string insertDocumentSql = """
INSERT INTO documents (
    document_type_code,
    official_number,
    status,
    document_date,
    posting_date,
    counterparty_kind,
    counterparty_snapshot,
    legal_snapshot,
    rounding_precision,
    calculation_version,
    series_id,
    created_by_user_id,
    validated_by_user_id,
    posted_by_user_id,
    validated_at,
    posted_at
)
VALUES (
    @DocumentTypeCode,
    @OfficialNumber,
    'posted',
    @DocumentDate,
    @DocumentDate,
    @CounterpartyKind,
    CAST(@CounterpartySnapshot AS jsonb),
    CAST(@LegalSnapshot AS jsonb),
    @RoundingPrecision,
    1,
    (SELECT id FROM document_series WHERE document_type_code = @DocumentTypeCode AND is_active = TRUE ORDER BY id LIMIT 1),
    @UserId,
    @UserId,
    @UserId,
    now(),
    now()
)
RETURNING id
""";
        // The counterparty snapshot is the source document's JSON text, so the credit note records
        // the supplier exactly as the source did.
        var documentId = await connection.ExecuteScalarAsync<long>(new CommandDefinition(
            insertDocumentSql,
            new
            {
                DocumentTypeCode = "purchase_credit_note",
                OfficialNumber = officialNumber,
                DocumentDate = documentDate,
                CounterpartyKind = "supplier",
                CounterpartySnapshot = source.CounterpartySnapshot,
                LegalSnapshot = legalSnapshot,
                RoundingPrecision = policy.RoundingPrecision,
                UserId = userId
            },
            transaction));

        // Although the row is inserted already posted, the three history rows record the draft,
        // validated and posted transitions in order, all by the same user.
        await WriteHistoryAsync(connection, transaction, documentId, null, "draft", userId, "draft_created");
        await WriteHistoryAsync(connection, transaction, documentId, "draft", "validated", userId, "validated");
        await WriteHistoryAsync(connection, transaction, documentId, "validated", "posted", userId, "posted");

        // ON CONFLICT DO NOTHING lets a repeated source and target pair pass silently instead of
        // failing the posting.
        const string insertLinkSql = """
INSERT INTO document_links (source_document_id, target_document_id, link_type)
VALUES (@SourceDocumentId, @TargetDocumentId, 'purchase_credit_note')
ON CONFLICT DO NOTHING
""";
        await connection.ExecuteAsync(new CommandDefinition(
            insertLinkSql,
            new { SourceDocumentId = source.DocumentId, TargetDocumentId = documentId },
            transaction));

        // The credit note gets its own purchase order row. It starts with pending payment status
        // and zero paid; settlement is left to the settlement service called at the end.
        const string insertOrderSql = """
INSERT INTO purchase_orders (
    document_id,
    supplier_id,
    document_number,
    supplier_name,
    status,
    order_date,
    payment_status,
    payment_method,
    paid_amount,
    notes
)
VALUES (
    @DocumentId,
    @SupplierId,
    @DocumentNumber,
    @SupplierName,
    'posted',
    @DocumentDate,
    'pending',
    NULL,
    0,
    @Notes
)
RETURNING id
""";
        var purchaseOrderId = await connection.ExecuteScalarAsync<long>(new CommandDefinition(
            insertOrderSql,
            new
            {
                DocumentId = documentId,
                SupplierId = source.SupplierId,
                DocumentNumber = officialNumber,
                SupplierName = source.SupplierName,
                DocumentDate = documentDate,
                Notes = notes
            },
            transaction));

        const string insertLineSql = """
INSERT INTO purchase_order_lines (
    purchase_order_id,
    product_id,
    product_sku,
    product_name,
    unit_code,
    quantity,
    unit_cost,
    sale_price,
    source_serial_entry_id,
    source_quantity_line_id,
    reversal_net_amount,
    reversal_tax_amount,
    discount_percent,
    discount_mode,
    discount_value,
    line_discount_amount,
    line_global_discount_amount,
    tax_rate,
    lot_id,
    notes
)
VALUES (
    @PurchaseOrderId,
    @ProductId,
    @ProductSku,
    @ProductName,
    @UnitCode,
    @Quantity,
    @UnitCost,
    @SalePrice,
    @SourceSerialEntryId,
    @SourceQuantityLineId,
    @ReversalNetAmount,
    @ReversalTaxAmount,
    @DiscountPercent,
    @DiscountMode,
    @DiscountValue,
    @LineDiscountAmount,
    @LineGlobalDiscountAmount,
    @TaxRate,
    @LotId,
    @Notes
)
RETURNING id
""";
        // These link rows hold the credited quantity for each source line. Both returned-quantity
        // queries sum them, so later credit notes see this quantity as consumed unless this
        // document is cancelled.
        const string insertLineLinkSql = """
INSERT INTO purchase_credit_note_line_links (
    source_purchase_order_line_id,
    credit_purchase_order_line_id,
    quantity
)
VALUES (
    @SourcePurchaseOrderLineId,
    @CreditPurchaseOrderLineId,
    @Quantity
)
""";
        // Each credit line is inserted before its inventory movement, because the movement and
        // serial return reference the new line id.
        foreach (var creditLine in creditLines)
        {
            var sourceLine = creditLine.SourceLine;
            var creditLineId = await connection.ExecuteScalarAsync<long>(new CommandDefinition(
                insertLineSql,
                new
                {
                    PurchaseOrderId = purchaseOrderId,
                    sourceLine.ProductId,
                    sourceLine.ProductSku,
                    sourceLine.ProductName,
                    sourceLine.UnitCode,
                    creditLine.Quantity,
                    creditLine.UnitCost,
                    creditLine.SalePrice,
                    creditLine.SourceSerialEntryId,
                    creditLine.SourceQuantityLineId,
                    creditLine.ReversalNetAmount,
                    creditLine.ReversalTaxAmount,
                    sourceLine.DiscountPercent,
                    sourceLine.DiscountMode,
                    sourceLine.DiscountValue,
                    creditLine.LineDiscountAmount,
                    LineGlobalDiscountAmount = creditLine.GlobalDiscountShare,
                    sourceLine.TaxRate,
                    sourceLine.LotId,
                    Notes = notes
                },
                transaction));

            await connection.ExecuteAsync(new CommandDefinition(
                insertLineLinkSql,
                new
                {
                    SourcePurchaseOrderLineId = sourceLine.Id,
                    CreditPurchaseOrderLineId = creditLineId,
                    creditLine.Quantity
                },
                transaction));

            // Products that do not track inventory get the line and link rows only. Serial returns
            // are skipped as well, because they sit inside the tracked branch.
            if (!sourceLine.TrackInventory)
            {
                continue;
            }

            // Stock leaves by the credit line's quantity, which is 1 for each serial line. The
            // movement is tagged with the credit line type and id.
            await inventory.ReturnToSupplierAsync(
                connection,
                transaction,
                sourceLine.ProductId,
                sourceLine.LotId,
                sourceLine.TrackByLot,
                creditLine.Quantity,
                "purchase_credit_note_line",
                creditLineId.ToString(),
                userId,
                notes,
                isCorrection);

            // Serial units are returned only for serial tracking modes. They are matched by the
            // source line id and tied to the new document and credit line.
            if (sourceLine.TrackingMode is "serial" or "lot_serial")
            {
                await tracking.ReturnPurchasedSerialUnitsToSupplierAsync(
                    connection,
                    transaction,
                    sourceLine.ProductId,
                    sourceLine.Id,
                    documentId,
                    creditLineId,
                    creditLine.SerialUnitIds,
                    sourceLine.LotId,
                    userId,
                    notes,
                    isCorrection);
            }
        }

        // Accounting and settlement run only after every line and stock movement has succeeded.
        // The full total is offered for settlement against the source document.
        await accounting.PostPurchaseCreditNoteAsync(
            connection, transaction, source.SupplierId, documentId, officialNumber, documentDate, totalAmount, userId);
        await settlements.AutoSettleSupplierCreditToDocumentAsync(
            connection, transaction, source.SupplierId, source.DocumentId, documentId, totalAmount, "credit_note_to_document", userId);
        await WriteAuditAsync(
            connection, transaction, userId, "purchase.credit_note.posted", "documents", documentId.ToString());

        return new PurchaseCreditNotePostResult(documentId, purchaseOrderId, officialNumber, "posted");
    }

    /// <summary>
    /// Guards every entry point that reads or credits a source document. Both the document and its
    /// order must be posted, the order may also be received, and the type must be invoice or
    /// receipt.
    /// </summary>
    private static void EnsurePostedStockEffectiveSource(SourcePurchaseDocumentRow source)
    {
        // A credit note may reference an order in 'received' or 'posted'
        // status, but only when its document is also 'posted'.
        if (source.DocumentStatus != "posted"
            || source.PurchaseStatus is not ("received" or "posted"))
        {
            throw new InvalidOperationException("source_purchase_document_not_posted");
        }

        if (source.DocumentTypeCode is not ("purchase_invoice" or "purchase_receipt"))
        {
            throw new InvalidOperationException("unsupported_purchase_credit_note_source");
        }
    }

    private static IReadOnlyCollection<PurchaseCreditNoteLineRequest> NormalizeLines(IReadOnlyCollection<PurchaseCreditNoteLineRequest>? lines)
    {
        if (lines == null || lines.Count == 0)
        {
            throw new InvalidOperationException("purchase_credit_note_lines_required");
        }

        if (lines.Select(x => x.SourcePurchaseOrderLineId).Distinct().Count() != lines.Count)
        {
            throw new InvalidOperationException("duplicate_purchase_credit_note_source_line");
        }

        foreach (var line in lines)
        {
            if (line.SourcePurchaseOrderLineId <= 0 || line.Quantity <= 0)
            {
                throw new InvalidOperationException("invalid_purchase_credit_note_line");
            }
        }

        return lines;
    }

    /// <summary>
    /// The inner join means a document without a purchase order row is treated as not found. A null
    /// result makes callers throw source_purchase_document_not_found.
    /// </summary>
    private static async Task<SourcePurchaseDocumentRow?> LoadSourcePurchaseDocumentAsync(NpgsqlConnection connection, NpgsqlTransaction transaction, long documentId)
    {
        const string sql = """
SELECT d.id AS DocumentId,
       d.document_type_code AS DocumentTypeCode,
       d.status AS DocumentStatus,
       d.official_number AS OfficialNumber,
       d.document_date AS DocumentDate,
       d.counterparty_snapshot::text AS CounterpartySnapshot,
       po.id AS PurchaseOrderId,
       po.supplier_id AS SupplierId,
       po.supplier_name AS SupplierName,
       po.status AS PurchaseStatus
FROM documents d
JOIN purchase_orders po ON po.document_id = d.id
WHERE d.id = @DocumentId
LIMIT 1
""";
        return await connection.QuerySingleOrDefaultAsync<SourcePurchaseDocumentRow>(new CommandDefinition(sql, new { DocumentId = documentId }, transaction));
    }

    /// <summary>
    /// Returns all product lines of the order for display, sorted by line id. It takes no row
    /// locks, unlike LoadSourceLinesAsync.
    /// </summary>
    private static async Task<IReadOnlyCollection<PurchaseCreditNoteSourceLineItem>> LoadCreditNoteSourceLinesAsync(NpgsqlConnection connection, NpgsqlTransaction transaction, long purchaseOrderId)
    {
        // The returned CTE sums link quantities from non-cancelled credit notes for each source
        // line. For example, links of 3 and of 2, where the 2 is cancelled, give returned 3 and
        // remaining 7 on a line of 10.
        const string sql = """
WITH returned AS (
    SELECT link.source_purchase_order_line_id,
           SUM(link.quantity) AS returned_quantity
    FROM purchase_credit_note_line_links link
    JOIN purchase_order_lines credit_line ON credit_line.id = link.credit_purchase_order_line_id
    JOIN purchase_orders credit_order ON credit_order.id = credit_line.purchase_order_id
    JOIN documents credit_doc ON credit_doc.id = credit_order.document_id
    WHERE credit_doc.status <> 'cancelled'
    GROUP BY link.source_purchase_order_line_id
)
SELECT pol.id AS PurchaseOrderLineId,
       pol.product_id AS ProductId,
       pol.product_sku AS ProductSku,
       pol.product_name AS ProductName,
       pol.unit_code AS UnitCode,
       pol.quantity,
       COALESCE(r.returned_quantity, 0) AS ReturnedQuantity,
       pol.quantity - COALESCE(r.returned_quantity, 0) AS RemainingQuantity,
       pol.unit_cost AS UnitCost,
       pol.sale_price AS SalePrice,
       pol.discount_percent AS DiscountPercent,
       pol.tax_rate AS TaxRate,
       p.tracking_mode AS TrackingMode,
       pol.lot_id AS LotId,
       l.lot_code AS LotCode
FROM purchase_order_lines pol
JOIN products p ON p.id = pol.product_id
LEFT JOIN inventory_lots l ON l.id = pol.lot_id
LEFT JOIN returned r ON r.source_purchase_order_line_id = pol.id
WHERE pol.purchase_order_id = @PurchaseOrderId
  AND pol.product_id IS NOT NULL
ORDER BY pol.id
""";
        return (await connection.QueryAsync<PurchaseCreditNoteSourceLineItem>(new CommandDefinition(sql, new { PurchaseOrderId = purchaseOrderId }, transaction))).AsList();
    }

    /// <summary>
    /// Groups serial units by purchase line for the preview. An empty id list returns an empty map
    /// without querying.
    /// </summary>
    private static async Task<Dictionary<long, IReadOnlyCollection<PurchaseCreditNoteSourceSerialItem>>> LoadCreditNoteSourceSerialsAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long[] lineIds,
        bool isCorrection = false)
    {
        if (lineIds.Length == 0)
        {
            return new Dictionary<long, IReadOnlyCollection<PurchaseCreditNoteSourceSerialItem>>();
        }

        // The left join keeps units that have no purchase snapshot, but marks them not returnable.
        // IMEIs are matched after trimming and upper-casing both sides.
        const string sql = """
SELECT psu.purchase_line_id AS PurchaseOrderLineId,
       psu.id AS SerialUnitId,
       psu.imei,
       psu.serial_number AS SerialNumber,
       psu.condition_code AS ConditionCode,
       psu.status,
       snapshot.purchase_price AS PurchasePrice,
       snapshot.planned_sale_price AS PlannedSalePrice,
       (snapshot.id IS NOT NULL AND (@IsCorrection OR psu.status IN ('available', 'returned'))) AS IsReturnable
FROM product_serial_units psu
LEFT JOIN purchase_order_line_serials snapshot ON snapshot.purchase_order_line_id = psu.purchase_line_id
    AND upper(btrim(snapshot.imei)) = upper(btrim(psu.imei))
WHERE psu.purchase_line_id = ANY(@LineIds)
ORDER BY psu.imei
""";
        var rows = await connection.QueryAsync<SourceSerialRow>(new CommandDefinition(sql, new { LineIds = lineIds, IsCorrection = isCorrection }, transaction));
        // Each serial unit must match at most one purchase snapshot row.
        if (rows.GroupBy(x => x.SerialUnitId).Any(group => group.Count() > 1))
        {
            throw new InvalidOperationException("unsupported_credit_note_source");
        }
        // Rows are already sorted by IMEI, and grouping keeps that order, so each line's serial
        // array stays in IMEI order.
        return rows
            .GroupBy(x => x.PurchaseOrderLineId)
            .ToDictionary(x => x.Key, x => (IReadOnlyCollection<PurchaseCreditNoteSourceSerialItem>)x.Select(item => new PurchaseCreditNoteSourceSerialItem
            {
                SerialUnitId = item.SerialUnitId,
                Imei = item.Imei,
                SerialNumber = item.SerialNumber,
                ConditionCode = item.ConditionCode,
                Status = item.Status,
                PurchasePrice = item.PurchasePrice,
                PlannedSalePrice = item.PlannedSalePrice,
                IsReturnable = item.IsReturnable
            }).ToArray());
    }

    /// <summary>
    /// Restricted to the given order, so ids from other orders are silently dropped and caught by
    /// the caller's count check. FOR UPDATE OF pol locks only the line rows, not products or lots.
    /// </summary>
    private static async Task<Dictionary<long, SourcePurchaseLineRow>> LoadSourceLinesAsync(NpgsqlConnection connection, NpgsqlTransaction transaction, long purchaseOrderId, long[] lineIds)
    {
        const string sql = """
SELECT pol.id,
       pol.serial_gross_amount AS SerialGrossAmount,
       pol.product_id AS ProductId,
       pol.product_sku AS ProductSku,
       pol.product_name AS ProductName,
       pol.unit_code AS UnitCode,
       pol.quantity,
       pol.unit_cost AS UnitCost,
       pol.sale_price AS SalePrice,
       pol.discount_percent AS DiscountPercent,
       pol.discount_mode AS DiscountMode,
       pol.discount_value AS DiscountValue,
       pol.line_discount_amount AS LineDiscountAmount,
       pol.line_global_discount_amount AS LineGlobalDiscountAmount,
       pol.tax_rate AS TaxRate,
       pol.lot_id AS LotId,
       l.lot_code AS LotCode,
       p.track_inventory AS TrackInventory,
       p.track_by_lot AS TrackByLot,
       p.tracking_mode AS TrackingMode
FROM purchase_order_lines pol
JOIN products p ON p.id = pol.product_id
LEFT JOIN inventory_lots l ON l.id = pol.lot_id
WHERE pol.purchase_order_id = @PurchaseOrderId
  AND pol.id = ANY(@LineIds)
ORDER BY pol.id
FOR UPDATE OF pol
""";
        var rows = await connection.QueryAsync<SourcePurchaseLineRow>(new CommandDefinition(sql, new { PurchaseOrderId = purchaseOrderId, LineIds = lineIds }, transaction));
        return rows.ToDictionary(x => x.Id);
    }

    /// <summary>
    /// Same sum as the returned CTE, for one line. It yields 0 when no non-cancelled credit note
    /// links to the line.
    /// </summary>
    private static async Task<decimal> LoadReturnedQuantityAsync(NpgsqlConnection connection, NpgsqlTransaction transaction, long sourcePurchaseOrderLineId)
    {
        const string sql = """
SELECT COALESCE(SUM(link.quantity), 0)
FROM purchase_credit_note_line_links link
JOIN purchase_order_lines credit_line ON credit_line.id = link.credit_purchase_order_line_id
JOIN purchase_orders credit_order ON credit_order.id = credit_line.purchase_order_id
JOIN documents credit_doc ON credit_doc.id = credit_order.document_id
WHERE link.source_purchase_order_line_id = @SourcePurchaseOrderLineId
  AND credit_doc.status <> 'cancelled'
""";
        return await connection.ExecuteScalarAsync<decimal>(new CommandDefinition(sql, new { SourcePurchaseOrderLineId = sourcePurchaseOrderLineId }, transaction));
    }

    /// <summary>
    /// Maps each requested serial unit to its purchase snapshot and locks the unit rows. An empty
    /// request returns an empty map without querying.
    /// </summary>
    private static async Task<Dictionary<long, SerialPurchasePriceRow>> LoadReturnableSerialPurchasePricesAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long sourcePurchaseOrderLineId,
        IReadOnlyCollection<long> serialUnitIds,
        bool isCorrection = false)
    {
        if (serialUnitIds.Count == 0)
        {
            return [];
        }

        // The inner join drops units without a matching snapshot. The status filter is bypassed
        // when the posting is a correction.
        const string sql = """
SELECT snapshot.id AS SourceEntryId,
       psu.id AS SerialUnitId,
       snapshot.purchase_price AS PurchasePrice,
       snapshot.planned_sale_price AS PlannedSalePrice
FROM product_serial_units psu
JOIN purchase_order_line_serials snapshot ON snapshot.purchase_order_line_id = psu.purchase_line_id
    AND upper(btrim(snapshot.imei)) = upper(btrim(psu.imei))
WHERE psu.purchase_line_id = @SourcePurchaseOrderLineId
  AND psu.id = ANY(@SerialUnitIds)
  AND (psu.status IN ('available', 'returned') OR @IsCorrection)
FOR UPDATE OF psu
""";
        var rows = await connection.QueryAsync<SerialPurchasePriceRow>(new CommandDefinition(
            sql,
            new
            {
                SourcePurchaseOrderLineId = sourcePurchaseOrderLineId,
                SerialUnitIds = serialUnitIds.ToArray(),
                IsCorrection = isCorrection
            },
            transaction));
        // A unit matching more than one snapshot row has no single price, so the source is
        // rejected rather than picking one.
        if (rows.GroupBy(x => x.SerialUnitId).Any(group => group.Count() > 1))
        {
            throw new InvalidOperationException("unsupported_credit_note_source");
        }
        return rows.ToDictionary(x => x.SerialUnitId);
    }

    /// <summary>
    /// Serializes the active profile with the lowest id as the credit note's legal snapshot. If no
    /// profile is active, a default row with an empty legal name and null fields is serialized
    /// instead.
    /// </summary>
    private static async Task<string> GetActiveLegalSnapshotAsync(NpgsqlConnection connection, NpgsqlTransaction transaction)
    {
        const string sql = """
SELECT legal_name AS LegalName,
       trade_name AS TradeName,
       legal_form AS LegalForm,
       activity_nature AS ActivityNature,
       capital_social AS CapitalSocial,
       rc,
       nif,
       nis,
       ai,
       address,
       city,
       country,
       phone,
       fax,
       email
FROM company_legal_profiles
WHERE is_active = TRUE
ORDER BY id
LIMIT 1
""";
        var profile = await connection.QuerySingleOrDefaultAsync<LegalProfileRow>(new CommandDefinition(sql, transaction: transaction));
        return JsonSerializer.Serialize(profile ?? new LegalProfileRow());
    }

    /// <summary>
    /// One credit line to be written. Serial lines set SourceSerialEntryId, quantity lines set
    /// SourceQuantityLineId, and both set the reversal net and tax.
    /// </summary>
    private sealed record CreditLineInput(
        SourcePurchaseLineRow SourceLine,
        decimal Quantity,
        decimal UnitCost,
        decimal SalePrice,
        IReadOnlyCollection<long> SerialUnitIds,
        decimal LineDiscountAmount,
        decimal GlobalDiscountShare,
        long? SourceSerialEntryId = null,
        decimal? ReversalNetAmount = null,
        decimal? ReversalTaxAmount = null,
        long? SourceQuantityLineId = null);

    /// <summary>
    /// Source document header joined with its purchase order. Read by the status guard and copied
    /// into the new document and order.
    /// </summary>
    private sealed class SourcePurchaseDocumentRow
    {
        public long DocumentId { get; set; }
        public string DocumentTypeCode { get; set; } = "";
        public string DocumentStatus { get; set; } = "";
        public string? OfficialNumber { get; set; }
        public DateTime DocumentDate { get; set; }
        public string CounterpartySnapshot { get; set; } = "{}";
        public long PurchaseOrderId { get; set; }
        public long SupplierId { get; set; }
        public string SupplierName { get; set; } = "";
        public string PurchaseStatus { get; set; } = "";
    }

    /// <summary>
    /// Locked source line with the product tracking flags that decide whether stock and serials are
    /// returned.
    /// </summary>
    private sealed class SourcePurchaseLineRow
    {
        public long Id { get; set; }
        public long ProductId { get; set; }
        public string ProductSku { get; set; } = "";
        public string ProductName { get; set; } = "";
        public string UnitCode { get; set; } = "pcs";
        public decimal Quantity { get; set; }
        public decimal UnitCost { get; set; }
        /// <summary>
        /// Nullable. When null, the serial reversal uses quantity times unit cost as the gross
        /// amount.
        /// </summary>
        public decimal? SerialGrossAmount { get; set; }
        public decimal SalePrice { get; set; }
        public decimal DiscountPercent { get; set; }
        public string DiscountMode { get; set; } = "percent";
        public decimal DiscountValue { get; set; }
        public decimal LineDiscountAmount { get; set; }
        public decimal LineGlobalDiscountAmount { get; set; }
        public decimal TaxRate { get; set; }
        public long? LotId { get; set; }
        public string? LotCode { get; set; }
        public bool TrackInventory { get; set; }
        public bool TrackByLot { get; set; }
        public string TrackingMode { get; set; } = "none";
    }

    /// <summary>
    /// Raw preview row; IsReturnable is computed in SQL from the snapshot match and the unit
    /// status.
    /// </summary>
    private sealed class SourceSerialRow
    {
        public long PurchaseOrderLineId { get; set; }
        public long SerialUnitId { get; set; }
        public string Imei { get; set; } = "";
        public string? SerialNumber { get; set; }
        public string ConditionCode { get; set; } = "";
        public string Status { get; set; } = "";
        public decimal PurchasePrice { get; set; }
        public decimal PlannedSalePrice { get; set; }
        public bool IsReturnable { get; set; }
    }

    /// <summary>
    /// Purchase snapshot of a serial unit; the credit note reuses these
    /// figures instead of recomputing them.
    /// </summary>
    private sealed class SerialPurchasePriceRow
    {
        public long SourceEntryId { get; set; }
        public long SerialUnitId { get; set; }
        public decimal PurchasePrice { get; set; }
        public decimal PlannedSalePrice { get; set; }
    }

    /// <summary>
    /// Shape of the legal snapshot JSON; its property names become the JSON keys.
    /// </summary>
    private sealed class LegalProfileRow
    {
        public string LegalName { get; set; } = "";
        public string? TradeName { get; set; }
        public string? LegalForm { get; set; }
        public string? ActivityNature { get; set; }
        public string? CapitalSocial { get; set; }
        public string? Rc { get; set; }
        public string? Nif { get; set; }
        public string? Nis { get; set; }
        public string? Ai { get; set; }
        public string? Address { get; set; }
        public string? City { get; set; }
        public string? Country { get; set; }
        public string? Phone { get; set; }
        public string? Fax { get; set; }
        public string? Email { get; set; }
    }

    /// <summary>
    /// Resumes an interrupted posting only after explicit confirmation. An unconfirmed request
    /// throws before any connection is opened.
    /// </summary>
    public async Task<PurchaseCreditNotePostResult> ResumeAsync(
        PurchaseCreditNoteResumeRequest resume,
        long? userId)
    {
        if (!resume.Confirmed)
        {
            throw new InvalidOperationException("credit_note_recovery_confirmation_required");
        }

        await using var connection = db.Open();
        await using var transaction = await connection.BeginTransactionAsync();
        var result = await PostWithRequestAsync(
            connection, transaction, resume.Request, userId, isCorrection: false,
            recoverOnly: false, resume: true);
        await transaction.CommitAsync();
        return result;
    }

    /// <summary>
    /// Only looks up an earlier posting with the same request id and content. If none is found, it
    /// throws instead of posting.
    /// </summary>
    public async Task<PurchaseCreditNotePostResult> RecoverAsync(
        PurchaseCreditNoteCreateRequest request,
        long? userId)
    {
        await using var connection = db.Open();
        await using var transaction = await connection.BeginTransactionAsync();
        var result = await PostWithRequestAsync(
            connection,
            transaction,
            request,
            userId,
            isCorrection: false,
            recoverOnly: true,
            resume: false);
        await transaction.CommitAsync();
        return result;
    }

    private async Task<PurchaseCreditNotePostResult> PostWithRequestAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        PurchaseCreditNoteCreateRequest request,
        long? userId,
        bool isCorrection,
        bool recoverOnly = false,
        bool resume = false)
    {
        // The id is normalized with a limit of 100 before lookup, and invalid ids fail with
        // invalid_client_request_id.
        var requestId = ClientRequestIdHelper.Normalize(
            request.ClientRequestId,
            100,
            "invalid_client_request_id");
        var lines = NormalizeLines(request.Lines);
        // The hash covers the request content in a canonical form. Lines are sorted by id, serial
        // ids are deduplicated and sorted, the reason is trimmed, and the date is UTC round-trip
        // text. Reordered but equal requests therefore hash alike.
        var hash = CreditNoteReplay.Hash(new
        {
            SourceDocumentId = request.SourceDocumentId,
            DocumentDate = request.DocumentDate?.UtcDateTime
                .ToString("O", CultureInfo.InvariantCulture),
            Reason = request.Reason?.Trim() ?? "",
            UserId = userId,
            IsCorrection = isCorrection,
            Lines = lines
                .OrderBy(x => x.SourcePurchaseOrderLineId)
                .Select(x => new
                {
                    x.SourcePurchaseOrderLineId,
                    Quantity = x.Quantity.ToString("G29", CultureInfo.InvariantCulture),
                    SerialUnitIds = (x.SerialUnitIds ?? []).Distinct().OrderBy(id => id).ToArray()
                })
                .ToArray()
        });
        // A stored request with the same id and hash means the credit note was already posted. The
        // existing document is returned instead of posting again.
        var replayedId = await CreditNoteReplay.FindAsync(
            connection, transaction, "purchase", requestId, hash);
        if (replayedId is { } existingId)
        {
            const string replaySql = """
SELECT d.id AS DocumentId, o.id AS PurchaseOrderId, d.official_number AS OfficialNumber, d.status AS Status
FROM documents d JOIN purchase_orders o ON o.document_id = d.id WHERE d.id = @Id
""";
            return await connection.QuerySingleAsync<PurchaseCreditNotePostResult>(
                new CommandDefinition(replaySql, new { Id = existingId }, transaction));
        }
        // Recovery ends here when nothing was found; it never creates a new credit note.
        if (recoverOnly)
        {
            throw new InvalidOperationException("credit_note_recovery_not_confirmed");
        }
        // Before posting again, the recovery values carried by the request are checked against
        // current state for this source document.
        if (resume)
        {
            await CreditNoteRecoveryPolicy.EnsureResumableAsync(
                connection, transaction, "purchase",
                request.SourceDocumentId, request.RecoveryDatabaseGeneration,
                request.RecoverySourceIdentity,
                request.RecoveryHistoryBaseline);
        }
        // The client id is cleared so PostInternalAsync takes its direct path. The replay record
        // is written only after the posting succeeds, in the same transaction.
        var result = await PostInternalAsync(
            connection, transaction, request with { ClientRequestId = null },
            userId, isCorrection);
        await CreditNoteReplay.RecordAsync(
            connection, transaction, "purchase", requestId, hash,
            request.SourceDocumentId, result.DocumentId, userId);
        // Only resumed postings get the extra audit entry, on top of the posted entry written
        // inside PostInternalAsync.
        if (resume)
        {
            await WriteAuditAsync(
                connection, transaction, userId,
                "purchase.credit_note.recovery_resumed",
                "documents", result.DocumentId.ToString(CultureInfo.InvariantCulture));
        }
        return result;
    }

    /// <summary>
    /// Thin forwarder so history writes share this class's transaction arguments.
    /// </summary>
    private static Task WriteHistoryAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long documentId,
        string? fromStatus,
        string toStatus,
        long? userId,
        string? notes)
        => DocumentHistoryWriter.WriteAsync(
            connection, transaction, documentId,
            fromStatus, toStatus, userId, notes);

    /// <summary>
    /// Thin forwarder to the shared audit writer, using the caller's transaction.
    /// </summary>
    private static Task WriteAuditAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long? userId,
        string action,
        string entityType,
        string entityId)
        => AuditLogWriter.WriteAsync(
            connection, transaction, userId, action, entityType, entityId);
}
