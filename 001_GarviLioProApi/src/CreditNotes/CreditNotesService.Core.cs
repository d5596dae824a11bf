/*
 * Posts sales credit notes against posted sales invoices or deliveries, and builds the read-side
 * view of what can still be credited. GetSalesCreditNoteSourceAsync reads the source lines, their
 * returned quantities, serial units and recovery metadata from one repeatable-read snapshot.
 * Posting starts in PostSalesCreditNoteAsync, which opens a transaction and calls
 * PostSalesCreditNoteInternalAsync. When the request carries a client request id, the internal
 * method routes through PostWithRequestAsync for replay detection, which then calls back in with
 * the id cleared. ResumeAsync and RecoverAsync reuse that replay path. Methods that receive a
 * connection and transaction never commit; only the ones that open their own transaction commit,
 * as their last step.
 */
using Dapper;
using GarviLio.Pro.Api.Data;
using GarviLio.Pro.Api.Documents;
using GarviLio.Pro.Api.Inventory;
using GarviLio.Pro.Api.Payments;
using GarviLio.Pro.Api.Sales;
using GarviLio.Pro.Api.Cash;
using GarviLio.Pro.Core.Calculations;
using GarviLio.Pro.Api.Shared;
using Npgsql;
using System.Text.Json;
namespace GarviLio.Pro.Api.CreditNotes;

/// <summary>
/// Holds no per-request state beyond the injected collaborators. Each database step runs on a
/// connection and transaction that is either passed in or opened for the call.
/// </summary>
public sealed class CreditNotesService(Db db, DocumentNumberingService numbering, InventoryMutationService inventory, InventoryTrackingService tracking, CustomerAccountingService accounting, CashJournalService cashJournal, PaymentSettlementService settlements)
{
    /// <summary>
    /// _db is the only collaborator used to open connections; the other services are always called
    /// inside the transaction this class already holds.
    /// </summary>
    private readonly Db _db = db;
    private readonly DocumentNumberingService _numbering = numbering;
    private readonly InventoryMutationService _inventory = inventory;
    private readonly InventoryTrackingService _tracking = tracking;
    private readonly CustomerAccountingService _accounting = accounting;
    private readonly CashJournalService _cashJournal = cashJournal;
    private readonly PaymentSettlementService _settlements = settlements;

    /// <summary>
    /// Posting calls this three times in a row, so one credit note gets a draft, validated and
    /// posted history trail in that order.
    /// </summary>
    private static Task WriteHistoryAsync(NpgsqlConnection connection, NpgsqlTransaction transaction, long documentId, string? fromStatus, string toStatus, long? userId, string? notes) =>
        DocumentHistoryWriter.WriteAsync(connection, transaction, documentId, fromStatus, toStatus, userId, notes);
    /// <summary>
    /// Posting writes one audit row per credit note; a resumed post writes a second row with its
    /// own action name.
    /// </summary>
    private static Task WriteAuditAsync(NpgsqlConnection connection, NpgsqlTransaction transaction, long? userId, string action, string entityType, string entityId) =>
        AuditLogWriter.WriteAsync(connection, transaction, userId, action, entityType, entityId);
    // ==========================================================
    // SALES CREDIT NOTES
    // ==========================================================

    public async Task<SalesCreditNoteSourceResponse?> GetSalesCreditNoteSourceAsync(long sourceDocumentId)
    {
        // The connection and transaction are disposed on exit, so an exception before the commit
        // leaves nothing open.
        await using var connection = _db.Open();
        // Repeatable read makes the source row, lines, serial units and recovery metadata all come
        // from one snapshot. Remaining quantities therefore cannot disagree with the serial list
        // if another credit note commits during the read. The transaction only reads.
        await using var transaction = await connection.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead);
        var source =
            await LoadSourceSalesDocumentAsync(connection, transaction, sourceDocumentId)
            ?? throw new InvalidOperationException("source_sales_document_not_found");
        // Both the document and its sales order must be posted; a posted document whose order is
        // still in another state is rejected too.
        if (source.DocumentStatus != "posted" || source.SalesStatus != "posted")
        {
            throw new InvalidOperationException("source_sales_document_not_posted");
        }

        // Only invoices and deliveries can be credited. The posting path repeats this check inside
        // its own transaction.
        if (source.DocumentTypeCode is not ("sales_invoice" or "sales_delivery"))
        {
            throw new InvalidOperationException("unsupported_credit_note_source");
        }

        // Returns every line of the source order, not just creditable ones. Returned quantity
        // counts only credit notes whose document is not cancelled, so RemainingQuantity =
        // quantity − returned; for example, 10 sold and 4 returned gives 6.
        var lines = await LoadCreditNoteSourceLinesAsync(
            connection,
            transaction,
            source.SalesOrderId
        );
        // The collection expression spreads the line ids into an array. An order with no lines
        // yields an empty array, and the loader then returns an empty map without querying.
        var serialMap = await LoadCreditNoteSourceSerialsAsync(
            connection,
            transaction,
            [.. lines.Select(item => item.SalesOrderLineId)]
        );
        // Lines with no serial rows get an empty collection instead of null, so every line in the
        // response carries a list.
        foreach (var line in lines)
        {
            line.SerialUnits = serialMap.TryGetValue(
                line.SalesOrderLineId,
                out var serials
            )
                ? serials
                : [];
        }

        // Read the recovery metadata (generation, source identity,
        // baseline digest) before commit, while the snapshot is still alive.
        var recoveryGeneration = await CreditNoteRecoveryPolicy.ReadGenerationAsync(connection, transaction);
        // These values go into the response. On resume, EnsureResumableAsync compares the
        // request's copies of generation, source identity and history baseline against the
        // database.
        var recoverySourceIdentity = await CreditNoteRecoveryPolicy.ReadSourceIdentityAsync(connection, transaction, sourceDocumentId);
        // The baseline is read under the same snapshot as the lines. A later comparison can
        // therefore detect credit notes posted after this view was built.
        var recoveryHistoryBaseline = await CreditNoteRecoveryHistory.ReadAsync(connection, transaction, "sales", sourceDocumentId);

        // Committing only ends the read transaction; nothing was written.
        await transaction.CommitAsync();
        return new SalesCreditNoteSourceResponse
        {
            RecoveryDatabaseGeneration = recoveryGeneration,
            RecoverySourceIdentity = recoverySourceIdentity,
            RecoveryHistoryBaseline = recoveryHistoryBaseline,
            DocumentId = source.DocumentId,
            DocumentTypeCode = source.DocumentTypeCode,
            OfficialNumber = source.OfficialNumber,
            DocumentDate = source.DocumentDate,
            CustomerId = source.CustomerId,
            CustomerName = source.CustomerName,
            Lines = lines,
        };
    }

    /// <summary>
    /// Opens a default-isolation transaction and commits only if the whole post succeeds. Any
    /// exception leaves the transaction uncommitted, and disposal rolls it back, so a partial
    /// credit note is never kept.
    /// </summary>
    public async Task<SalesCreditNotePostResult> PostSalesCreditNoteAsync(
        SalesCreditNoteCreateRequest request,
        long? userId
    )
    {
        await using var connection = _db.Open();
        await using var transaction = await connection.BeginTransactionAsync();
        var result = await PostSalesCreditNoteInternalAsync(connection, transaction, request, userId);
        await transaction.CommitAsync();
        return result;
    }

    /// <summary>
    /// Does not open, commit or roll back anything; the caller owns the transaction and decides
    /// when it ends. PostWithRequestAsync calls this with ClientRequestId cleared.
    /// </summary>
    public async Task<SalesCreditNotePostResult> PostSalesCreditNoteInternalAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        SalesCreditNoteCreateRequest request,
        long? userId
    )
    {
        // Validates the lines before the replay branch, so malformed input throws on both paths.
        var normalizedLines = NormalizeLines(request.Lines);
        // With a request id, control goes to PostWithRequestAsync. That method calls back here
        // with the id set to null, so this branch recurses at most once.
        if (!string.IsNullOrWhiteSpace(request.ClientRequestId))
        {
            return await PostWithRequestAsync(
                connection,
                transaction,
                request,
                userId
            );
        }

        // Defaults to the current instant and is stored in UTC. The same value drives number
        // reservation, document_date and posting_date.
        var documentDate = (request.DocumentDate ?? DateTimeOffset.UtcNow).ToUniversalTime();
        // A blank reason becomes null. The reason is reused as notes on the sales order, each
        // line, the inventory and serial returns, and the cash refund.
        var reason = string.IsNullOrWhiteSpace(request.Reason) ? null : request.Reason.Trim();
        // The source is reloaded inside the posting transaction instead of trusting the earlier
        // read-side view.
        var source =
            await LoadSourceSalesDocumentAsync(connection, transaction, request.SourceDocumentId)
            ?? throw new InvalidOperationException("source_sales_document_not_found");
        if (source.DocumentStatus != "posted" || source.SalesStatus != "posted")
        {
            throw new InvalidOperationException("source_sales_document_not_posted");
        }
        if (source.DocumentTypeCode is not ("sales_invoice" or "sales_delivery"))
        {
            throw new InvalidOperationException("unsupported_credit_note_source");
        }

        // FOR UPDATE locks the requested source lines. A second posting against the same lines
        // waits here until the first finishes, and under read committed its returned-quantity
        // query then sees the first one's link rows.
        var sourceLines = await LoadSourceLinesAsync(
            connection,
            transaction,
            source.SalesOrderId,
            [.. normalizedLines.Select(x => x.SourceSalesOrderLineId)]
        );
        // Lines are filtered by the source order id and duplicates were already rejected. Any
        // shortfall means a requested id is missing or belongs to another order.
        if (sourceLines.Count != normalizedLines.Count)
        {
            throw new InvalidOperationException("source_sales_line_not_found");
        }

        // The source document's precision is used for every reversal allocation and is stored on
        // the new document, so both round the same way.
        var documentPrecision = await DocumentRoundingPolicy.LoadDocumentAsync(connection, transaction, source.DocumentId);
        var creditLines = new List<CreditLineInput>(normalizedLines.Count);
        decimal subtotal = 0m;
        decimal taxTotal = 0m;

        foreach (var requestLine in normalizedLines)
        {
            // The lookup cannot miss, because the count check above proved each requested id was
            // loaded.
            var sourceLine = sourceLines[requestLine.SourceSalesOrderLineId];
            // Counts every earlier non-cancelled credit note against this line, including those
            // posted by other transactions before the lock was taken.
            var returnedQuantity = await LoadReturnedQuantityAsync(
                connection,
                transaction,
                sourceLine.Id
            );
            // Sold 10, already returned 4: a request for 7 throws because 7 > 6, while a request
            // for 6 is accepted and leaves 0 creditable.
            if (requestLine.Quantity > sourceLine.Quantity - returnedQuantity)
            {
                throw new InvalidOperationException("credit_note_quantity_exceeds_source");
            }
            // Malformed serial request data must collapse to no-serials, not throw.
            // Any real presence/count/ID mismatch is detected and blocked downstream.
            var serialUnitIds = (requestLine.SerialUnitIds ?? [])
                .Distinct()
                .ToArray();
            // Lot-serial products follow the same per-unit path as plain serial products.
            var isSerialLine = sourceLine.TrackingMode is "serial" or "lot_serial";
            if (isSerialLine)
            {
                // The quantity must be whole and equal the number of distinct serial ids. Quantity
                // 3 with ids [5, 5, 7] collapses to 2 ids and throws; so does 2.5 with any ids.
                if (
                    requestLine.Quantity != decimal.Truncate(requestLine.Quantity)
                    || serialUnitIds.Length != (int)requestLine.Quantity
                )
                {
                    throw new InvalidOperationException("serial_quantity_mismatch");
                }
                // Returns only units recorded on this source line whose serial unit still points
                // to it and has status 'sold', locking those units. A unit in any other status
                // drops out of the map.
                var soldSalePrices = await LoadSoldSerialSalePricesAsync(
                    connection,
                    transaction,
                    sourceLine.Id,
                    serialUnitIds
                );
                // One missing unit, for example one no longer in 'sold' status, is enough to
                // reject the whole line.
                if (soldSalePrices.Count != serialUnitIds.Length)
                {
                    throw new InvalidOperationException("serial_sale_line_mismatch");
                }

                // Returns per-entry reversal shares keyed by the sales_order_line_serials id. If
                // the line has no stored serial gross, quantity × unit price stands in. Tax is
                // computed only when the source is an invoice.
                var entryShares = await SerialReversalSource.LoadAsync(
                    connection, transaction, false, sourceLine.Id,
                    sourceLine.Quantity,
                    sourceLine.SerialGrossAmount
                        ?? sourceLine.Quantity * sourceLine.UnitPrice,
                    sourceLine.LineDiscountAmount,
                    sourceLine.LineGlobalDiscountAmount,
                    sourceLine.TaxRate,
                    taxable: source.DocumentTypeCode == "sales_invoice",
                    precision: documentPrecision);
                // Each serial becomes its own credit line of quantity 1. Crediting three units
                // therefore writes three order lines, three link rows and three serial returns,
                // and subtotal and tax add up per unit.
                foreach (var sid in serialUnitIds)
                {
                    // These indexers cannot miss for the sold units: the count check proved every
                    // requested id was found.
                    var soldUnit = soldSalePrices[sid];
                    var share = entryShares[soldUnit.SourceEntryId];
                    subtotal += share.Net;
                    taxTotal += share.Tax;
                    creditLines.Add(new CreditLineInput(
                        sourceLine,
                        Quantity: 1m,
                        soldUnit.SalePrice,
                        [sid],
                        share.LineDiscount,
                        share.GlobalDiscount,
                        SourceSerialEntryId: soldUnit.SourceEntryId,
                        ReversalNetAmount: share.Net,
                        ReversalTaxAmount: share.Tax,
                        SerialCostAmount: soldUnit.UnitCost));
                }
            }
            else
            {
                // A non-serial line with any serial id is rejected here, not silently ignored.
                if (serialUnitIds.Length != 0)
                {
                    throw new InvalidOperationException("serial_units_not_allowed");
                }
                // The share is allocated from the full line quantity, the quantity already
                // returned and the quantity requested now, so successive partial credits of one
                // line are apportioned against what is left.
                var quantityShare = await QuantityReversalSource.AllocateAsync(
                    connection, transaction, false, sourceLine.Id,
                    sourceLine.Quantity,
                    returnedQuantity,
                    requestLine.Quantity,
                    sourceLine.UnitPrice,
                    sourceLine.LineDiscountAmount,
                    sourceLine.LineGlobalDiscountAmount,
                    sourceLine.TaxRate,
                    taxable: source.DocumentTypeCode == "sales_invoice",
                    precision: documentPrecision);
                // Non-serial lines produce a single credit line for the whole requested quantity
                // and set SourceQuantityLineId. SourceSerialEntryId is set only on serial lines.
                creditLines.Add(new CreditLineInput(
                    sourceLine,
                    requestLine.Quantity,
                    sourceLine.UnitPrice,
                    serialUnitIds,
                    quantityShare.LineDiscount,
                    quantityShare.GlobalDiscount,
                    ReversalNetAmount: quantityShare.Net,
                    ReversalTaxAmount: quantityShare.Tax,
                    SourceQuantityLineId: sourceLine.Id));
                subtotal += quantityShare.Net;
                taxTotal += quantityShare.Tax;
            }
        }

        // The total is built from the rounded per-line shares, not recomputed from the header. The
        // customer posting, the settlement and the cash refund all use this same figure.
        var totalAmount = subtotal + taxTotal;
        // The official number is reserved within this transaction, and the same value is written
        // to both the document and the sales order.
        var officialNumber = await _numbering.ReserveOfficialNumberAsync(
            connection,
            transaction,
            "sales_credit_note",
            documentDate
        );
        // A JSON copy of the active company legal profile is frozen onto the credit note at
        // posting time.
        var legalSnapshot = await GetActiveLegalSnapshotAsync(connection, transaction);

        // The document is inserted directly as posted, with posting_date equal to document_date.
        // The series is the lowest-id active series for the type, or NULL when none exists.
        var creditNoteDocumentId = await connection.ExecuteScalarAsync<long>(
            """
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
            """,
            new
            {
                DocumentTypeCode = "sales_credit_note",
                OfficialNumber = officialNumber,
                DocumentDate = documentDate,
                CounterpartyKind = source.CounterpartyKind,
                CounterpartySnapshot = source.CounterpartySnapshot,
                LegalSnapshot = legalSnapshot,
                RoundingPrecision = documentPrecision,
                UserId = userId,
            },
            transaction: transaction
        );

        // The three history rows are written back to back to record a lifecycle the document never
        // sat in, since it was created already posted.
        await WriteHistoryAsync(
            connection,
            transaction,
            creditNoteDocumentId,
            null,
            "draft",
            userId,
            "draft_created"
        );

        await WriteHistoryAsync(
            connection,
            transaction,
            creditNoteDocumentId,
            "draft",
            "validated",
            userId,
            "validated"
        );

        await WriteHistoryAsync(
            connection,
            transaction,
            creditNoteDocumentId,
            "validated",
            "posted",
            userId,
            "posted"
        );

        // ON CONFLICT DO NOTHING keeps a second identical link from failing the post.
        await connection.ExecuteAsync(
            """
            INSERT INTO document_links (source_document_id, target_document_id, link_type)
            VALUES (@SourceDocumentId, @TargetDocumentId, 'sales_credit_note')
            ON CONFLICT DO NOTHING
            """,
            new
            {
                SourceDocumentId = source.DocumentId,
                TargetDocumentId = creditNoteDocumentId,
            },
            transaction: transaction
        );

        // The credit note gets its own sales order row with payment status 'pending' and zero
        // paid. Its lines are what the returned-quantity queries join through.
        var salesOrderId = await connection.ExecuteScalarAsync<long>(
            """
            INSERT INTO sales_orders (
                document_id,
                customer_id,
                document_number,
                customer_name,
                status,
                document_date,
                payment_status,
                payment_method,
                paid_amount,
                notes,
                created_by_user_id
            )
            VALUES (
                @DocumentId,
                @CustomerId,
                @DocumentNumber,
                @CustomerName,
                'posted',
                @DocumentDate,
                'pending',
                NULL,
                0,
                @Notes,
                @UserId
            )
            RETURNING id
            """,
            new
            {
                DocumentId = creditNoteDocumentId,
                CustomerId = source.CustomerId,
                DocumentNumber = officialNumber,
                CustomerName = source.CustomerName,
                DocumentDate = documentDate,
                Notes = reason,
                UserId = userId,
            },
            transaction: transaction
        );

        // Serial lines expand to one iteration per unit; quantity lines run once.
        foreach (var creditLine in creditLines)
        {
            var sourceLine = creditLine.SourceLine;
            // UnitCost falls back to the source line cost only when there is no serial cost. The
            // global-discount column is filled from the share computed for this credit line, not
            // copied from the source line.
            var creditSalesOrderLineId = await connection.ExecuteScalarAsync<long>(
                """
                INSERT INTO sales_order_lines (
                    sales_order_id,
                    product_id,
                    product_sku,
                    product_name,
                    unit_code,
                    quantity,
                    unit_price,
                    unit_cost,
                    serial_cost_amount,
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
                    @SalesOrderId,
                    @ProductId,
                    @ProductSku,
                    @ProductName,
                    @UnitCode,
                    @Quantity,
                    @UnitPrice,
                    @UnitCost,
                    @SerialCostAmount,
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
                """,
                new
                {
                    SalesOrderId = salesOrderId,
                    ProductId = sourceLine.ProductId,
                    ProductSku = sourceLine.ProductSku,
                    ProductName = sourceLine.ProductName,
                    UnitCode = sourceLine.UnitCode,
                    Quantity = creditLine.Quantity,
                    UnitPrice = creditLine.UnitPrice,
                    UnitCost = creditLine.SerialCostAmount ?? sourceLine.UnitCost,
                    creditLine.SerialCostAmount,
                    creditLine.SourceSerialEntryId,
                    creditLine.SourceQuantityLineId,
                    creditLine.ReversalNetAmount,
                    creditLine.ReversalTaxAmount,
                    DiscountPercent = sourceLine.DiscountPercent,
                    DiscountMode = sourceLine.DiscountMode,
                    DiscountValue = sourceLine.DiscountValue,
                    creditLine.LineDiscountAmount,
                    LineGlobalDiscountAmount = creditLine.GlobalDiscountShare,
                    TaxRate = sourceLine.TaxRate,
                    LotId = sourceLine.LotId,
                    Notes = reason,
                },
                transaction: transaction
            );

            // This row's quantity is what LoadReturnedQuantityAsync and the read-side CTE sum. It
            // is the record that limits every later credit note against the source line.
            await connection.ExecuteAsync(
                """
                INSERT INTO sales_credit_note_line_links (
                    source_sales_order_line_id,
                    credit_sales_order_line_id,
                    quantity
                )
                VALUES (
                    @SourceSalesOrderLineId,
                    @CreditSalesOrderLineId,
                    @Quantity
                )
                """,
                new
                {
                    SourceSalesOrderLineId = sourceLine.Id,
                    CreditSalesOrderLineId = creditSalesOrderLineId,
                    creditLine.Quantity,
                },
                transaction: transaction
            );

            // Stock is returned only for inventory-tracked products. The movement is referenced by
            // the new credit line's id as text.
            if (sourceLine.TrackInventory)
            {
                await _inventory.ReturnFromCustomerAsync(
                    connection,
                    transaction,
                    sourceLine.ProductId,
                    sourceLine.LotId,
                    sourceLine.TrackByLot,
                    creditLine.Quantity,
                    "sales_credit_note_line",
                    creditSalesOrderLineId.ToString(),
                    userId,
                    reason
                );
            }

            // Each serial credit line carries exactly one unit id, so units are returned one call
            // per unit.
            if (sourceLine.TrackingMode is "serial" or "lot_serial")
            {
                await _tracking.ReturnSoldSerialUnitsAsync(
                    connection,
                    transaction,
                    sourceLine.ProductId,
                    sourceLine.Id,
                    creditNoteDocumentId,
                    creditSalesOrderLineId,
                    creditLine.SerialUnitIds,
                    userId,
                    reason
                );
            }
        }

        // With a customer, the total goes to the customer account and is then auto-settled against
        // the source document. Without a customer, a positive total becomes a cash refund; a zero
        // total posts neither.
        if (source.CustomerId is not null)
        {
            await _accounting.PostSalesCreditNoteAsync(
                connection,
                transaction,
                source.CustomerId.Value,
                creditNoteDocumentId,
                officialNumber,
                documentDate,
                totalAmount,
                userId
            );

            await _settlements.AutoSettleCustomerCreditToDocumentAsync(
                connection,
                transaction,
                source.CustomerId.Value,
                source.DocumentId,
                creditNoteDocumentId,
                totalAmount,
                settlementMethod: "credit_note_to_document",
                userId
            );
        }
        else if (totalAmount > 0m)
        {
            await _cashJournal.PostCashRefundAsync(
                connection,
                transaction,
                creditNoteDocumentId,
                documentDate,
                totalAmount,
                "cash",
                userId,
                reason
            );
        }

        // The audit row is written last, after all dependent postings succeeded in the same
        // transaction.
        await WriteAuditAsync(
            connection,
            transaction,
            userId,
            "sales.credit_note.posted",
            "documents",
            creditNoteDocumentId.ToString()
        );

        // The status is always "posted" here. A replayed request instead reads the document's
        // current status.
        return new SalesCreditNotePostResult(
            creditNoteDocumentId,
            salesOrderId,
            officialNumber,
            "posted"
        );
    }
    /// <summary>
    /// Validates without altering anything and returns the same collection. A null or empty list
    /// fails, as does [7, 7] as a duplicate source line. A zero or negative id or quantity is also
    /// rejected.
    /// </summary>
    private static IReadOnlyCollection<SalesCreditNoteLineRequest> NormalizeLines(
        IReadOnlyCollection<SalesCreditNoteLineRequest> lines
    )
    {
        if (lines is null || lines.Count == 0)
        {
            throw new InvalidOperationException("credit_note_lines_required");
        }

        if (lines.Select(x => x.SourceSalesOrderLineId).Distinct().Count() != lines.Count)
        {
            throw new InvalidOperationException("duplicate_credit_note_source_line");
        }

        foreach (var line in lines)
        {
            if (line.SourceSalesOrderLineId <= 0 || line.Quantity <= 0m)
            {
                throw new InvalidOperationException("invalid_credit_note_line");
            }
        }

        return lines;
    }

    /// <summary>
    /// One row to be written per credit line. Serial lines fill SourceSerialEntryId and
    /// SerialCostAmount, while quantity lines fill SourceQuantityLineId. Both kinds carry the
    /// reversal net and tax.
    /// </summary>
    private sealed record CreditLineInput(
        SourceSalesLineRow SourceLine,
        decimal Quantity,
        decimal UnitPrice,
        IReadOnlyCollection<long> SerialUnitIds,
        decimal LineDiscountAmount,
        decimal GlobalDiscountShare,
        long? SourceSerialEntryId = null,
        decimal? ReversalNetAmount = null,
        decimal? ReversalTaxAmount = null,
        decimal? SerialCostAmount = null,
        long? SourceQuantityLineId = null);

    /// <summary>
    /// Dapper maps this from the document joined to its sales order. CustomerId null marks a sale
    /// without a customer account, which switches posting to a cash refund.
    /// </summary>
    private sealed class SourceSalesDocumentRow
    {
        public long DocumentId { get; set; }
        public string DocumentTypeCode { get; set; } = "";
        public string DocumentStatus { get; set; } = "";
        public string? OfficialNumber { get; set; }
        public DateTime DocumentDate { get; set; }
        public string CounterpartyKind { get; set; } = "";
        public string CounterpartySnapshot { get; set; } = "{}";
        public long SalesOrderId { get; set; }
        public long? CustomerId { get; set; }
        public string CustomerName { get; set; } = "";
        public string SalesStatus { get; set; } = "";
    }

    /// <summary>
    /// Mapped with a row lock on the order line. SerialGrossAmount may be null, in which case
    /// quantity × unit price is used as the serial gross.
    /// </summary>
    private sealed class SourceSalesLineRow
    {
        public long Id { get; set; }
        public long ProductId { get; set; }
        public string ProductSku { get; set; } = "";
        public string ProductName { get; set; } = "";
        public string UnitCode { get; set; } = "pcs";
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal? SerialGrossAmount { get; set; }
        public decimal UnitCost { get; set; }
        public decimal DiscountPercent { get; set; }
        public string DiscountMode { get; set; } = "percent";
        public decimal DiscountValue { get; set; }
        public decimal LineDiscountAmount { get; set; }
        public decimal LineGlobalDiscountAmount { get; set; }
        public decimal TaxRate { get; set; }
        public long? LotId { get; set; }
        public bool TrackInventory { get; set; }
        public bool TrackByLot { get; set; }
        public string TrackingMode { get; set; } = "none";
    }

    /// <summary>
    /// IsReturnable is computed in SQL as status = 'sold', so it reflects the unit's current state,
    /// not its state at sale time.
    /// </summary>
    private sealed class SourceSerialRow
    {
        public long SalesOrderLineId { get; set; }
        public long SerialUnitId { get; set; }
        public string Imei { get; set; } = "";
        public string? SerialNumber { get; set; }
        public string ConditionCode { get; set; } = "";
        public string Status { get; set; } = "";
        public decimal SalePrice { get; set; }
        public bool IsReturnable { get; set; }
    }

    /// <summary>
    /// SourceEntryId is the sales_order_line_serials id and keys the reversal shares. UnitCost is
    /// nullable, and null lets the source line cost apply.
    /// </summary>
    private sealed class SerialSalePriceRow
    {
        public long SourceEntryId { get; set; }
        public long SerialUnitId { get; set; }
        public decimal SalePrice { get; set; }
        public decimal? UnitCost { get; set; }
    }

    /// <summary>
    /// Serialized as-is into the legal snapshot. Property names become the JSON keys.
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
    /// The inner join means a document without a sales order is reported as not found, the same as
    /// a missing id.
    /// </summary>
    private static async Task<SourceSalesDocumentRow?> LoadSourceSalesDocumentAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long documentId
    )
    {
        return await connection.QuerySingleOrDefaultAsync<SourceSalesDocumentRow>(
            """
            SELECT d.id AS DocumentId,
                   d.document_type_code AS DocumentTypeCode,
                   d.status AS DocumentStatus,
                   d.official_number AS OfficialNumber,
                   d.document_date AS DocumentDate,
                   d.counterparty_kind AS CounterpartyKind,
                   d.counterparty_snapshot::text AS CounterpartySnapshot,
                   so.id AS SalesOrderId,
                   so.customer_id AS CustomerId,
                   so.customer_name AS CustomerName,
                   so.status AS SalesStatus
            FROM documents d
            JOIN sales_orders so ON so.document_id = d.id
            WHERE d.id = @DocumentId
            LIMIT 1
            """,
            new { DocumentId = documentId },
            transaction: transaction
        );
    }

    /// <summary>
    /// The CTE sums link quantities per source line, excluding cancelled credit notes. Lines never
    /// credited get 0 through COALESCE, so RemainingQuantity equals the sold quantity.
    /// </summary>
    private static async Task<IReadOnlyCollection<SalesCreditNoteSourceLineItem>> LoadCreditNoteSourceLinesAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long salesOrderId
    )
    {
        var rows = await connection.QueryAsync<SalesCreditNoteSourceLineItem>(
            """
            WITH returned AS (
                SELECT link.source_sales_order_line_id,
                       SUM(link.quantity) AS returned_quantity
                FROM sales_credit_note_line_links link
                JOIN sales_order_lines credit_line ON credit_line.id = link.credit_sales_order_line_id
                JOIN sales_orders credit_order ON credit_order.id = credit_line.sales_order_id
                JOIN documents credit_doc ON credit_doc.id = credit_order.document_id
                WHERE credit_doc.status <> 'cancelled'
                GROUP BY link.source_sales_order_line_id
            )
            SELECT sol.id AS SalesOrderLineId,
                   sol.product_id AS ProductId,
                   sol.product_sku AS ProductSku,
                   sol.product_name AS ProductName,
                   sol.unit_code AS UnitCode,
                   sol.quantity,
                   COALESCE(r.returned_quantity, 0) AS ReturnedQuantity,
                   sol.quantity - COALESCE(r.returned_quantity, 0) AS RemainingQuantity,
                   sol.unit_price AS UnitPrice,
                   sol.discount_percent AS DiscountPercent,
                   sol.tax_rate AS TaxRate,
                   p.tracking_mode AS TrackingMode,
                   sol.lot_id AS LotId,
                   l.lot_code AS LotCode
            FROM sales_order_lines sol
            JOIN products p ON p.id = sol.product_id
            LEFT JOIN inventory_lots l ON l.id = sol.lot_id
            LEFT JOIN returned r ON r.source_sales_order_line_id = sol.id
            WHERE sol.sales_order_id = @SalesOrderId
            ORDER BY sol.id
            """,
            new { SalesOrderId = salesOrderId },
            transaction: transaction
        );

        return rows.AsList();
    }

    /// <summary>
    /// Groups the serial units by source line. Within each line they keep the IMEI order from the
    /// query.
    /// </summary>
    private static async Task<Dictionary<long, IReadOnlyCollection<SalesCreditNoteSourceSerialItem>>> LoadCreditNoteSourceSerialsAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long[] lineIds
    )
    {
        if (lineIds.Length == 0)
        {
            return [];
        }

        // Nothing is locked here; the caller's repeatable-read snapshot is what keeps these rows
        // consistent with the line totals.
        var rows = await connection.QueryAsync<SourceSerialRow>(
            """
            SELECT sols.sales_order_line_id AS SalesOrderLineId,
                   psu.id AS SerialUnitId,
                   psu.imei,
                   psu.serial_number AS SerialNumber,
                   psu.condition_code AS ConditionCode,
                   psu.status,
                   sols.sale_price AS SalePrice,
                   (psu.status = 'sold') AS IsReturnable
            FROM sales_order_line_serials sols
            JOIN product_serial_units psu ON psu.id = sols.serial_unit_id
            WHERE sols.sales_order_line_id = ANY(@LineIds)
            ORDER BY psu.imei
            """,
            new { LineIds = lineIds },
            transaction: transaction
        );

        return rows
            .GroupBy(x => x.SalesOrderLineId)
            .ToDictionary(
                x => x.Key,
                x => (IReadOnlyCollection<SalesCreditNoteSourceSerialItem>)[
                    .. x.Select(item => new SalesCreditNoteSourceSerialItem
                    {
                        SerialUnitId = item.SerialUnitId,
                        Imei = item.Imei,
                        SerialNumber = item.SerialNumber,
                        ConditionCode = item.ConditionCode,
                        Status = item.Status,
                        SalePrice = item.SalePrice,
                        IsReturnable = item.IsReturnable,
                    })
                ]
            );
    }

    /// <summary>
    /// FOR UPDATE OF sol locks only the order lines; the joined product rows stay unlocked. The
    /// result is keyed by line id for direct lookup.
    /// </summary>
    private static async Task<Dictionary<long, SourceSalesLineRow>> LoadSourceLinesAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long salesOrderId,
        long[] lineIds
    )
    {
        var rows = await connection.QueryAsync<SourceSalesLineRow>(
            """
            SELECT sol.id,
                   sol.serial_gross_amount AS SerialGrossAmount,
                   sol.product_id AS ProductId,
                   sol.product_sku AS ProductSku,
                   sol.product_name AS ProductName,
                   sol.unit_code AS UnitCode,
                   sol.quantity,
                   sol.unit_price AS UnitPrice,
                   sol.unit_cost AS UnitCost,
                   sol.discount_percent AS DiscountPercent,
                   sol.discount_mode AS DiscountMode,
                   sol.discount_value AS DiscountValue,
                   sol.line_discount_amount AS LineDiscountAmount,
                   sol.line_global_discount_amount AS LineGlobalDiscountAmount,
                   sol.tax_rate AS TaxRate,
                   sol.lot_id AS LotId,
                   p.track_inventory AS TrackInventory,
                   p.track_by_lot AS TrackByLot,
                   p.tracking_mode AS TrackingMode
            FROM sales_order_lines sol
            JOIN products p ON p.id = sol.product_id
            WHERE sol.sales_order_id = @SalesOrderId
              AND sol.id = ANY(@LineIds)
            ORDER BY sol.id
            FOR UPDATE OF sol
            """,
            new { SalesOrderId = salesOrderId, LineIds = lineIds },
            transaction: transaction
        );

        return rows.ToDictionary(x => x.Id);
    }

    /// <summary>
    /// Uses the same cancelled-document exclusion as the read-side CTE, so both sides agree on what
    /// is still creditable.
    /// </summary>
    private static async Task<decimal> LoadReturnedQuantityAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long sourceSalesOrderLineId
    )
    {
        return await connection.ExecuteScalarAsync<decimal>(
            """
            SELECT COALESCE(SUM(link.quantity), 0)
            FROM sales_credit_note_line_links link
            JOIN sales_order_lines credit_line ON credit_line.id = link.credit_sales_order_line_id
            JOIN sales_orders credit_order ON credit_order.id = credit_line.sales_order_id
            JOIN documents credit_doc ON credit_doc.id = credit_order.document_id
            WHERE link.source_sales_order_line_id = @SourceSalesOrderLineId
              AND credit_doc.status <> 'cancelled'
            """,
            new { SourceSalesOrderLineId = sourceSalesOrderLineId },
            transaction: transaction
        );
    }

    /// <summary>
    /// An empty id list skips the query. Rows need three matches to the source line: the serial
    /// entry, the unit's sale_line_id and a 'sold' status.
    /// </summary>
    private static async Task<Dictionary<long, SerialSalePriceRow>> LoadSoldSerialSalePricesAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long sourceSalesOrderLineId,
        IReadOnlyCollection<long> serialUnitIds
    )
    {
        if (serialUnitIds.Count == 0)
        {
            return [];
        }

        var rows = await connection.QueryAsync<SerialSalePriceRow>(
            """
            SELECT sols.id AS SourceEntryId,
                   sols.serial_unit_id AS SerialUnitId,
                   sols.sale_price AS SalePrice,
                   sols.unit_cost AS UnitCost
            FROM sales_order_line_serials sols
            JOIN product_serial_units psu ON psu.id = sols.serial_unit_id
            WHERE sols.sales_order_line_id = @SourceSalesOrderLineId
              AND sols.serial_unit_id = ANY(@SerialUnitIds)
              AND psu.sale_line_id = @SourceSalesOrderLineId
              AND psu.status = 'sold'
            FOR UPDATE OF psu
            """,
            new
            {
                SourceSalesOrderLineId = sourceSalesOrderLineId,
                SerialUnitIds = serialUnitIds.ToArray(),
            },
            transaction: transaction
        );

        // Keyed by serial unit id, so lookups follow the ids the request supplied.
        return rows.ToDictionary(x => x.SerialUnitId);
    }

    /// <summary>
    /// With no active profile, an empty LegalProfileRow is serialized, so the snapshot is always
    /// valid JSON.
    /// </summary>
    private static async Task<string> GetActiveLegalSnapshotAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction
    )
    {
        var profile = await connection.QuerySingleOrDefaultAsync<LegalProfileRow>(
            """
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
            """,
            transaction: transaction
        );

        // The lowest-id active profile wins when several are active.
        return JsonSerializer.Serialize(profile ?? new LegalProfileRow());
    }
    // ==========================================================
    // CREDIT NOTE RECOVERY
    // ==========================================================
    public async Task<SalesCreditNotePostResult> ResumeAsync(
        SalesCreditNoteResumeRequest resume,
        long? userId)
    {
        if (!resume.Confirmed)
        {
            throw new InvalidOperationException("credit_note_recovery_confirmation_required");
        }
        await using var connection = _db.Open();
        await using var transaction = await connection.BeginTransactionAsync();
        var result = await PostWithRequestAsync(
            connection,
            transaction,
            resume.Request,
            userId,
            resume: true);
        await transaction.CommitAsync();
        return result;
    }

    /// <summary>
    /// Only ever returns an existing result. If no matching replay record exists, it throws, and
    /// the transaction is disposed uncommitted, so this path never creates a credit note.
    /// </summary>
    public async Task<SalesCreditNotePostResult> RecoverAsync(
        SalesCreditNoteCreateRequest request,
        long? userId)
    {
        await using var connection = _db.Open();
        await using var transaction = await connection.BeginTransactionAsync();
        var result = await PostWithRequestAsync(
            connection,
            transaction,
            request,
            userId,
            recoverOnly: true);
        await transaction.CommitAsync();
        return result;
    }

    /// <summary>
    /// Returns the earlier result when the same request id and content hash were already recorded.
    /// Otherwise it posts once and records the id and hash in the same transaction.
    /// </summary>
    private async Task<SalesCreditNotePostResult> PostWithRequestAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        SalesCreditNoteCreateRequest request,
        long? userId,
        bool recoverOnly = false,
        bool resume = false)
    {
        // Normalizes the request id with a 100-character limit, throwing invalid_client_request_id
        // when it fails.
        var requestId = ClientRequestIdHelper.Normalize(
            request.ClientRequestId, 100, "invalid_client_request_id");
        // Lines are validated again here because ResumeAsync and RecoverAsync enter without
        // passing through the internal method.
        var normalizedLines = NormalizeLines(request.Lines);
        // The replay hash leaves out the recovery source identity, database
        // generation and history baseline; source and content fields stay fenced.
        var hash = CreditNoteReplay.Hash(new
        {
            request.SourceDocumentId,
            DocumentDate = request.DocumentDate?.UtcDateTime.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
            Reason = request.Reason?.Trim() ?? "",
            UserId = userId,
            Lines = normalizedLines.OrderBy(x => x.SourceSalesOrderLineId)
                .Select(x => new
                {
                    x.SourceSalesOrderLineId,
                    Quantity = x.Quantity.ToString("G29", System.Globalization.CultureInfo.InvariantCulture),
                    SerialUnitIds = (x.SerialUnitIds ?? []).Distinct().OrderBy(id => id).ToArray(),
                })
                .ToArray(),
        });
        // Found means this id and hash were recorded, and the stored document id is used to read
        // back the result.
        var existing = await CreditNoteReplay.FindAsync(
            connection, transaction, "sales", requestId, hash);
        if (existing is not null)
        {
            // The status comes from the document as it is now, so a replay after cancellation
            // reports that status instead of "posted".
            return await connection.QuerySingleAsync<SalesCreditNotePostResult>(
                "SELECT d.id AS DocumentId, o.id AS SalesOrderId, d.official_number AS OfficialNumber, d.status AS Status\nFROM documents d JOIN sales_orders o ON o.document_id = d.id WHERE d.id = @Id",
                new { Id = existing.Value },
                transaction: transaction);
        }

        // Recovery never posts; reaching this point means no recorded result matched.
        if (recoverOnly)
        {
            throw new InvalidOperationException("credit_note_recovery_not_confirmed");
        }
        if (resume)
        {
            await CreditNoteRecoveryPolicy.EnsureResumableAsync(
                connection,
                transaction,
                "sales",
                request.SourceDocumentId,
                request.RecoveryDatabaseGeneration,
                request.RecoverySourceIdentity,
                request.RecoveryHistoryBaseline);
        }

        // Clearing ClientRequestId sends the internal method down its direct posting path instead
        // of back here.
        var result = await PostSalesCreditNoteInternalAsync(
            connection,
            transaction,
            request with { ClientRequestId = null },
            userId);
        // The replay record is written in the same transaction as the credit note, so both commit
        // or both roll back together.
        await CreditNoteReplay.RecordAsync(
            connection,
            transaction,
            "sales",
            requestId,
            hash,
            request.SourceDocumentId,
            result.DocumentId,
            userId);
        // Only resumed posts get this second audit row, which marks the credit note as created
        // through recovery.
        if (resume)
        {
            await WriteAuditAsync(
                connection, transaction,
                userId, "sales.credit_note.recovery_resumed",
                "documents", result.DocumentId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        return result;
    }

}
