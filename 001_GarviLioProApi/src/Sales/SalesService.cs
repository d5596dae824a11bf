/*
 * Posts a sales invoice or sales delivery in one database transaction and returns its document id,
 * sales order id and official number. CreateAndPostAsync holds a per-client-request lock on one
 * connection and returns the stored result if that request id was already posted. Otherwise it
 * validates the customer, products, lines and payment, computes money totals, and reserves a
 * number. It then writes the document, its history and the sales order, and posts the customer
 * ledger or cash receipt. An optional correction step credits a source document. Line rows, stock
 * issues, serial sales, audit and proforma conversion follow before commit.
 */
using System.Globalization;
using System.Text.Json;
using Dapper;
using GarviLio.Pro.Api.Audit;
using GarviLio.Pro.Api.Cash;
using GarviLio.Pro.Api.CreditNotes;
using GarviLio.Pro.Api.Data;
using GarviLio.Pro.Api.Documents;
using GarviLio.Pro.Api.Inventory;
using GarviLio.Pro.Api.Payments;
using GarviLio.Pro.Api.Shared;
using GarviLio.Pro.Api.Proformas;
using GarviLio.Pro.Core.Calculations;
using GarviLio.Pro.Core.Sales;
using Npgsql;

namespace GarviLio.Pro.Api.Sales;

/// <summary>
/// Holds no per-call state beyond the injected services, so one instance can serve calls that each
/// open their own connection.
/// </summary>
public sealed class SalesService
{
    /// <summary>
    /// Opens the connection that every posting step and every helper call in CreateAndPostAsync
    /// shares.
    /// </summary>
    private readonly Db _db;
    /// <summary>
    /// Reserves the official number inside the posting transaction, before the document row is
    /// inserted.
    /// </summary>
    private readonly DocumentNumberingService _numbering;
    private readonly InventoryMutationService _inventory;
    /// <summary>
    /// Used only to sell serial units for lines whose product tracking mode is serial or
    /// lot_serial.
    /// </summary>
    private readonly InventoryTrackingService _tracking;
    private readonly CustomerAccountingService _accounting;
    private readonly CashJournalService _cashJournal;
    /// <summary>
    /// Used only in the correction step, to apply credit from the generated credit note to the new
    /// document.
    /// </summary>
    private readonly PaymentSettlementService _settlements;
    /// <summary>
    /// Used only in the correction step, to post a full credit note against the source document in
    /// the same transaction.
    /// </summary>
    private readonly CreditNotesService _creditNotes;

    /// <summary>
    /// Stores the dependencies as given; none of them is checked for null here.
    /// </summary>
    public SalesService(
        Db db,
        DocumentNumberingService numbering,
        InventoryMutationService inventory,
        InventoryTrackingService tracking,
        CustomerAccountingService accounting,
        CashJournalService cashJournal,
        PaymentSettlementService settlements,
        CreditNotesService creditNotes)
    {
        _db = db;
        _numbering = numbering;
        _inventory = inventory;
        _tracking = tracking;
        _accounting = accounting;
        _cashJournal = cashJournal;
        _settlements = settlements;
        _creditNotes = creditNotes;
    }

    /// <summary>
    /// Idempotent on ClientRequestId: a repeat call returns the first posted result instead of
    /// posting twice. Every write happens in one transaction, so any exception before CommitAsync
    /// leaves no document, order, line or stock movement behind.
    /// </summary>
    public async Task<SalesPostResult> CreateAndPostAsync(SalesOrderCreateRequest request, long? userId)
    {
        // The normalized id is written back into the request so that the replay check and the
        // proforma steps see the same value that is stored in sales_orders.
        var clientRequestId = ClientRequestIdHelper.Normalize(request.ClientRequestId, 100, "invalid_client_request_id");
        request = request with { ClientRequestId = clientRequestId };
        var documentTypeCode = NormalizeDocumentType(request.DocumentTypeCode);
        // A missing date defaults to the current UTC time; the same value becomes both
        // document_date and posting_date.
        var documentDate = (request.DocumentDate ?? DateTimeOffset.UtcNow).ToUtc();
        var paymentStatus = NormalizePaymentStatus(request.PaymentStatus);
        await using var connection = _db.Open();
        // The lock is taken before the try block, so the finally release only runs once the lock
        // has been acquired; it is released whether posting commits or throws.
        await AcquireClientRequestLockAsync(connection, clientRequestId);

        try
        {
            // This lookup runs outside any transaction while the lock is held, so a concurrent
            // call with the same id waits and then finds this call's committed row.
            var existing = await LoadExistingResultAsync(connection, clientRequestId);
            if (existing is not null)
            {
                // On replay the request is still checked against the proforma conversion already
                // recorded for the existing document, and no transaction is opened.
                await ProformaConversionPosting.CheckReplayAsync(connection, request, existing.DocumentId);
                return existing;
            }

            await using var transaction = await connection.BeginTransactionAsync();

            // Proforma validation runs first inside the transaction, before any row is read or
            // written for the new document.
            await ProformaConversionPosting.ValidateAsync(connection, transaction, request, documentDate);

            var documentType = await connection.QuerySingleOrDefaultAsync<GarviLio.Pro.Api.Documents.DocumentTypeItem>(
                """
                SELECT code,
                       name,
                       is_fiscal AS IsFiscal,
                       affects_stock AS AffectsStock,
                       affects_accounting AS AffectsAccounting,
                       allows_counterparty_optional AS AllowsCounterpartyOptional
                FROM document_types
                WHERE code = @Code
                LIMIT 1
                """,
                new { Code = documentTypeCode },
                transaction);
            // The type code has already been limited to sales_invoice or sales_delivery, but it
            // must also exist in document_types.
            if (documentType is null)
                throw new InvalidOperationException("unsupported_document_type");

            // A customer is loaded only when an id was sent; without one the sale is treated as a
            // walk-in sale.
            CustomerReferenceRow? customer = request.CustomerId.HasValue
                ? await connection.QuerySingleOrDefaultAsync<CustomerReferenceRow>(
                    """
                    SELECT id,
                           code,
                           name,
                           phone,
                           fax,
                           address,
                           legal_form AS LegalForm,
                           activity_nature AS ActivityNature,
                           rc,
                           nif,
                           nis,
                           ai,
                           is_active AS IsActive
                    FROM customers
                    WHERE id = @Id
                    LIMIT 1
                    """,
                    new { Id = request.CustomerId.Value },
                    transaction)
                : null;

            if (request.CustomerId.HasValue && customer is null)
                throw new InvalidOperationException("customer_not_found");

            if (customer is not null && !customer.IsActive)
                throw new InvalidOperationException("customer_inactive");
            // Only sales_delivery allows a walk-in customer; an invoice without a customer fails
            // here, before the fiscal profile check.
            if (customer is null && documentTypeCode != "sales_delivery")
                throw new InvalidOperationException("customer_required");
            if (documentTypeCode == "sales_invoice")
                ValidateFiscalCustomer(customer);

            // A null line list becomes an empty array, which ValidateRequest then rejects as
            // sales_lines_required.
            var requestLines = (request.Lines ?? Array.Empty<SalesOrderLineCreateRequest>()).ToArray();
            var productIds = requestLines.Select(x => x.ProductId).Distinct().ToArray();
            // Products are loaded once for all distinct ids; ids with no row are absent from the
            // dictionary and reported by ValidateRequest as product_not_found.
            var products = await LoadProductRowsAsync(connection, transaction, productIds);
            ValidateRequest(documentTypeCode, request with { Lines = requestLines }, products);

            // Walk-in sales are always fully paid in cash, whatever status and method the request
            // carried.
            paymentStatus = customer is null ? "paid" : paymentStatus;
            var paymentMethod = customer is null ? "cash" : NormalizePaymentMethod(request.PaymentMethod);
            var roundingPrecision = await DocumentRoundingPolicy.LoadCurrentAsync(connection, transaction);
            // Builds one calculation input per request line in the same order, so calc.Lines[i]
            // later matches requestLines[i]. The invoice flag is passed per line so tax is handled
            // as for an invoice only on sales_invoice.
            var lineInputs = requestLines.Select(l =>
            {
                var (discMode, discVal) = ResolveLineDiscountInput(l);
                return new DocumentLineInput(
                    l.Quantity,
                    SalesCalculationService.EffectiveUnitPrice(l),
                    discMode,
                    discVal,
                    l.TaxRate,
                    documentTypeCode == "sales_invoice",
                    SalesCalculationService.SerialGrossAmount(l)
                );
            }).ToArray();

            var globalMode = DiscountModes.NormalizeGlobal(request.GlobalDiscountMode);
            // A negative global discount value is clamped to zero before calculation, although
            // ValidateRequest checked precision on the raw value.
            var globalVal = Math.Max(0m, request.GlobalDiscountValue);

            // Computes line discounts, each line's share of the global discount, subtotal, tax and
            // total at the document's current rounding precision.
            var calc = LineMoneyMath.ComputeDocument(lineInputs, globalMode, globalVal, roundingPrecision);

            // Paid amount is derived from status, requested amount and total; the balance is the
            // rounded difference, e.g. total 1000.00 and paid 400.00 give a balance of 600.00.
            var paidAmount = GarviLio.Pro.Core.Sales.SalesCalculationService.NormalizePaidAmount(paymentStatus, request.PaidAmount, calc.Total);
            var totals = new SalesCalculationResult(
                calc.Subtotal, calc.TaxAmount, calc.Total, paidAmount,
                LineMoneyMath.Round(calc.Total - paidAmount, roundingPrecision));
            // Payment is checked against the computed totals, so a partial amount is compared with
            // the discounted, taxed total rather than any client-side figure.
            ValidatePayment(paymentStatus, paymentMethod, totals);

            // The number is reserved only after all validation has passed.
            var officialNumber = await _numbering.ReserveOfficialNumberAsync(connection, transaction, documentTypeCode, documentDate);
            // The company profile and the counterparty are stored as JSON snapshots on the
            // document, freezing the legal details as they were at posting time.
            var legalSnapshot = await GetActiveLegalSnapshotAsync(connection, transaction);
            var counterpartySnapshot = customer is null
                ? JsonSerializer.Serialize(new { type = "walk_in_customer", name = NormalizeWalkInCustomerName(request.CustomerName) })
                : JsonSerializer.Serialize(new
                {
                    type = "customer",
                    customer.Id,
                    customer.Code,
                    customer.Name,
                    customer.Phone,
                    customer.Fax,
                    customer.Address,
                    customer.LegalForm,
                    customer.ActivityNature,
                    customer.Rc,
                    customer.Nif,
                    customer.Nis,
                    customer.Ai
                });

            // The document is inserted directly with status posted and validated and posted stamps
            // for the same user. series_id takes the lowest-id active series for the type and is
            // null if none exists. calculation_version is fixed at 1.
            var documentId = await connection.ExecuteScalarAsync<long>(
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
                    DocumentTypeCode = documentTypeCode,
                    OfficialNumber = officialNumber,
                    DocumentDate = documentDate,
                    CounterpartyKind = customer is null ? "walk_in_customer" : "customer",
                    CounterpartySnapshot = counterpartySnapshot,
                    LegalSnapshot = legalSnapshot,
                    RoundingPrecision = roundingPrecision,
                    UserId = userId
                },
                transaction);

            // Three history rows record the full draft to validated to posted path, even though
            // the document never existed as a draft.
            await WriteHistoryAsync(connection, transaction, documentId, null, "draft", userId, "draft_created");
            await WriteHistoryAsync(connection, transaction, documentId, "draft", "validated", userId, "validated");
            await WriteHistoryAsync(connection, transaction, documentId, "validated", "posted", userId, "posted");

            // The sales order reuses the official number as document_number and stores
            // client_request_id, which LoadExistingResultAsync later uses to detect replays.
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
                    client_request_id,
                    notes,
                    global_discount_mode,
                    global_discount_value,
                    global_discount_amount,
                    created_by_user_id
                )
                VALUES (
                    @DocumentId,
                    @CustomerId,
                    @DocumentNumber,
                    @CustomerName,
                    'posted',
                    @DocumentDate,
                    @PaymentStatus,
                    @PaymentMethod,
                    @PaidAmount,
                    @ClientRequestId,
                    @Notes,
                    @GlobalDiscountMode,
                    @GlobalDiscountValue,
                    @GlobalDiscountAmount,
                    @UserId
                )
                RETURNING id
                """,
                new
                {
                    DocumentId = documentId,
                    CustomerId = customer?.Id,
                    DocumentNumber = officialNumber,
                    CustomerName = customer?.Name ?? NormalizeWalkInCustomerName(request.CustomerName),
                    DocumentDate = documentDate,
                    PaymentStatus = paymentStatus,
                    PaymentMethod = paymentMethod,
                    PaidAmount = totals.PaidAmount,
                    ClientRequestId = clientRequestId,
                    Notes = string.IsNullOrWhiteSpace(request.Notes) ? null : request.Notes!.Trim(),
                    GlobalDiscountMode = globalMode,
                    GlobalDiscountValue = globalVal,
                    GlobalDiscountAmount = calc.GlobalDiscountAmount,
                    UserId = userId
                },
                transaction);

            // Customer sales go to the customer account with both total and paid amount; walk-in
            // sales only produce a cash receipt for the paid amount.
            if (customer is not null)
            {
                await _accounting.PostSalesDocumentAsync(
                    connection,
                    transaction,
                    customer.Id,
                    documentId,
                    documentTypeCode,
                    officialNumber,
                    documentDate,
                    totals.Total,
                    totals.PaidAmount,
                    paymentMethod,
                    userId);
            }
            else
            {
                await _cashJournal.PostCashSaleReceiptAsync(
                    connection,
                    transaction,
                    documentId,
                    documentDate,
                    totals.PaidAmount,
                    paymentMethod,
                    userId,
                    request.Notes);
            }

            // Correction flow: the source document is fully credited by a generated credit note,
            // marked as corrected, and linked to the new document. The credit can then be applied
            // to the new document's total.
            if (request.CorrectionSourceDocumentId.HasValue)
            {
                // FOR UPDATE locks the source document row until commit, so two corrections of the
                // same document cannot both see correction_status none.
                var sourceDoc = await connection.QuerySingleOrDefaultAsync<SourceDocRow>(
                    """
                    SELECT id, official_number, document_type_code AS DocumentTypeCode, status, correction_status AS CorrectionStatus
                    FROM documents
                    WHERE id = @SourceDocId
                    FOR UPDATE
                    """,
                    new { SourceDocId = request.CorrectionSourceDocumentId.Value },
                    transaction);
                if (sourceDoc is null)
                    throw new InvalidOperationException("source_sales_document_not_found");
                // Only a document whose correction_status is exactly none can be corrected; any
                // other value, including an empty one, is rejected.
                if (sourceDoc.CorrectionStatus != "none")
                    throw new InvalidOperationException("document_already_corrected");

                // Loads every line of every sales order attached to the source document; each
                // becomes a credit note line for its full original quantity.
                var originalLines = await connection.QueryAsync<OriginalSalesLineRow>(
                    """
                    SELECT sol.id AS SalesOrderLineId, sol.quantity, sol.product_id AS ProductId, p.track_inventory AS TrackInventory, p.tracking_mode AS TrackingMode, sol.lot_id AS LotId
                    FROM sales_order_lines sol
                    JOIN sales_orders so ON so.id = sol.sales_order_id
                    JOIN products p ON p.id = sol.product_id
                    WHERE so.document_id = @SourceDocId
                    """,
                    new { SourceDocId = request.CorrectionSourceDocumentId.Value },
                    transaction);

                var originalLinesList = originalLines.ToList();

                var lineIds = originalLinesList.Select(l => l.SalesOrderLineId).ToArray();
                // Finds the serial units sold on those lines so the credit note can return the
                // same units.
                var serialUnitsByLine = await connection.QueryAsync<(long Id, long SaleLineId)>(
                    """
                    SELECT id AS Id, sale_line_id AS SaleLineId
                    FROM product_serial_units
                    WHERE sale_line_id = ANY(@LineIds)
                    """,
                    new { LineIds = lineIds },
                    transaction);
                // Groups serial ids by sale line; lines with no serial units have no entry and get
                // null below.
                var serialLookup = serialUnitsByLine
                    .GroupBy(r => r.SaleLineId)
                    .ToDictionary(g => g.Key, g => g.Select(r => r.Id).ToArray());

                var creditNoteLines = new List<SalesCreditNoteLineRequest>();
                foreach (var line in originalLinesList)
                {
                    serialLookup.TryGetValue(line.SalesOrderLineId, out var serials);
                    creditNoteLines.Add(new SalesCreditNoteLineRequest(
                        line.SalesOrderLineId,
                        line.Quantity,
                        serials is { Length: > 0 } ? serials : null));
                }

                // The credit note is dated now rather than with the new document's date, and its
                // note carries the source official number or, if that is null, its id.
                var creditNoteResult = await _creditNotes.PostSalesCreditNoteInternalAsync(
                    connection,
                    transaction,
                    new SalesCreditNoteCreateRequest(
                        request.CorrectionSourceDocumentId.Value,
                        DateTimeOffset.UtcNow,
                        "Correction complete " + (sourceDoc.OfficialNumber ?? sourceDoc.Id.ToString(CultureInfo.InvariantCulture)),
                        creditNoteLines),
                    userId);

                // Marks the source as reversed by the credit note, with the reason string pointing
                // at the credit note id.
                await DocumentReversal.MarkReversedAsync(
                    connection, transaction,
                    request.CorrectionSourceDocumentId.Value,
                    creditNoteResult.DocumentId,
                    userId,
                    "corrected",
                    $"corrected_by_document:{creditNoteResult.DocumentId}");

                // Also create a direct document_link from original to new doc
                await connection.ExecuteAsync(
                    """
                    INSERT INTO document_links (source_document_id, target_document_id, link_type)
                    VALUES (@SourceDocId, @NewDocumentId, 'correction')
                    ON CONFLICT DO NOTHING
                    """,
                    new
                    {
                        SourceDocId = request.CorrectionSourceDocumentId.Value,
                        NewDocumentId = documentId
                    },
                    transaction);

                // Link the credit note to the new document as well
                await connection.ExecuteAsync(
                    """
                    INSERT INTO document_links (source_document_id, target_document_id, link_type)
                    VALUES (@CreditNoteId, @NewDocumentId, 'correction')
                    ON CONFLICT DO NOTHING
                    """,
                    new
                    {
                        CreditNoteId = creditNoteResult.DocumentId,
                        NewDocumentId = documentId
                    },
                    transaction);

                // Sums the credit note's line totals through the report function, scoped to sales
                // orders whose document is the credit note; no rows yields 0.
                var originalInvoiceTotal = await connection.QuerySingleAsync<decimal>(
                    """
                    SELECT COALESCE(SUM(t.line_total), 0)
                    FROM sales_orders so JOIN documents d ON d.id = so.document_id
                    CROSS JOIN LATERAL report_sales_line_totals(d.document_type_code, so.id) t
                    WHERE so.document_id = @CreditNoteId
                    """,
                    new { CreditNoteId = creditNoteResult.DocumentId },
                    transaction);

                // Try to auto-settle using credit from the credit note
                var settleAmount = Math.Min(originalInvoiceTotal, totals.Total);
                if (settleAmount > 0 && customer is not null)
                {
                    await _settlements.AutoSettleCustomerCreditToDocumentAsync(
                        connection, transaction,
                        customer.Id,
                        documentId,
                        creditNoteResult.DocumentId,
                        settleAmount,
                        "credit_note_to_document",
                        userId);
                }
            }

            // Loads cost data once for every distinct serial unit named on any line; later steps
            // look each serial id up in this result.
            var serialCosts = await SerialCostSource.LoadAsync(connection, transaction, requestLines
                .SelectMany(l => l.SerialUnits ?? Array.Empty<SalesLineSerialCreateRequest>())
                .Select(x => x.SerialUnitId)
                .Distinct()
                .ToArray());
            // Resolves one unit cost per request line before the insert loop so costs come from
            // batched queries rather than one query per line.
            var unitCosts = await BatchResolveSalesLineUnitCostsAsync(connection, transaction, requestLines, serialCosts);

            var salesOrderLineIds = new List<long>(requestLines.Length);
            // Inserts lines in request order; an exception on any line aborts the whole posting
            // because the commit is never reached.
            for (var i = 0; i < requestLines.Length; i++)
            {
                var line = requestLines[i];
                // Quantity must agree with the carton count and units per carton as judged by
                // CartonMath.
                if (!CartonMath.IsConsistent(line.Quantity, line.CartonsCount, line.UnitsPerCarton))
                    throw new InvalidOperationException("carton_quantity_mismatch");
                // Index i aligns with lineInputs, which was built from requestLines in the same
                // order.
                var calcLine = calc.Lines[i];
                var (discMode, discVal) = ResolveLineDiscountInput(line);
                // The product is guaranteed present here because ValidateRequest rejected any line
                // whose product was not loaded.
                var product = products[line.ProductId];
                // Delivery lines are stored with a zero tax rate; ValidateRequest already rejects
                // a non-zero rate on them.
                var taxRate = documentTypeCode == "sales_invoice" ? line.TaxRate : 0m;
                var effectivePrice = SalesCalculationService.EffectiveUnitPrice(line);
                var unitCost = unitCosts[line];

                // Product SKU, name and unit are copied onto the line so it keeps the values in
                // force at posting time.
                var salesOrderLineId = await connection.ExecuteScalarAsync<long>(
                    """
                    INSERT INTO sales_order_lines (
                        sales_order_id,
                        product_id,
                        product_sku,
                        product_name,
                        unit_code,
                        quantity,
                        unit_price,
                        serial_gross_amount,
                        unit_cost,
                        serial_cost_amount,
                        discount_percent,
                        discount_mode,
                        discount_value,
                        line_discount_amount,
                        line_global_discount_amount,
                        tax_rate,
                        lot_id,
                        notes,
                        cartons_count,
                        units_per_carton
                    )
                    VALUES (
                        @SalesOrderId,
                        @ProductId,
                        @ProductSku,
                        @ProductName,
                        @UnitCode,
                        @Quantity,
                        @UnitPrice,
                        @SerialGrossAmount,
                        @UnitCost,
                        @SerialCostAmount,
                        @DiscountPercent,
                        @DiscountMode,
                        @DiscountValue,
                        @LineDiscountAmount,
                        @LineGlobalDiscountAmount,
                        @TaxRate,
                        @LotId,
                        @Notes,
                        @CartonsCount,
                        @UnitsPerCarton
                    )
                    RETURNING id
                    """,
                    new
                    {
                        SalesOrderId = salesOrderId,
                        ProductId = product.Id,
                        ProductSku = product.Sku,
                        ProductName = product.Name,
                        UnitCode = product.UnitCode,
                        line.Quantity,
                        UnitPrice = effectivePrice,
                        SerialGrossAmount = SalesCalculationService.SerialGrossAmount(line),
                        UnitCost = unitCost,
                        SerialCostAmount = line.SerialUnits is { Count: > 0 } su
                            ? su.Sum(x => serialCosts[x.SerialUnitId].UnitCost)
                            : (decimal?)null,
                        DiscountPercent = discMode == "percent" ? discVal : 0m,
                        DiscountMode = discMode,
                        DiscountValue = discVal,
                        LineDiscountAmount = calcLine.LineDiscount,
                        LineGlobalDiscountAmount = calcLine.GlobalDiscountShare,
                        TaxRate = taxRate,
                        LotId = line.LotId,
                        Notes = string.IsNullOrWhiteSpace(line.Notes) ? null : line.Notes!.Trim(),
                        CartonsCount = line.CartonsCount,
                        UnitsPerCarton = line.UnitsPerCarton
                    },
                    transaction);

                salesOrderLineIds.Add(salesOrderLineId);

                // Stock is issued only for inventory-tracked products, against the line's lot when
                // given, with the new line id as the movement reference.
                if (product.TrackInventory)
                {
                    await _inventory.IssueAsync(
                        connection,
                        transaction,
                        product.Id,
                        line.LotId,
                        product.TrackByLot,
                        line.Quantity,
                        referenceType: "sales_order_line",
                        referenceId: salesOrderLineId.ToString(),
                        createdByUserId: userId,
                        notes: line.Notes);
                }

                // Serial and lot_serial both count as serial tracking; any other mode, including
                // the default none, does not.
                var productTrackingMode = product.TrackingMode;
                bool trackingModeIsSerial;
                if (productTrackingMode == "serial") trackingModeIsSerial = true;
                else if (productTrackingMode == "lot_serial") trackingModeIsSerial = true;
                else trackingModeIsSerial = false;

                if (trackingModeIsSerial)
                {
                    // Each sold unit carries its actual sale price, notes, purchase serial entry
                    // and unit cost taken from the serial cost lookup.
                    await _tracking.SellSerialUnitsAsync(
                        connection,
                        transaction,
                        product.Id,
                        documentId,
                        salesOrderLineId,
                        (line.SerialUnits ?? Array.Empty<SalesLineSerialCreateRequest>())
                            .Select(x => new SoldSerialUnitItem(
                                x.SerialUnitId,
                                x.ActualSalePrice,
                                x.Notes,
                                serialCosts[x.SerialUnitId].PurchaseSerialEntryId,
                                serialCosts[x.SerialUnitId].UnitCost))
                            .ToArray(),
                        line.LotId,
                        userId);
                }
            }

            // The audit entry and proforma conversion record are written inside the same
            // transaction, so they commit or roll back with the sale.
            await WriteAuditAsync(connection, transaction, userId, "sales.posted", "documents", documentId.ToString());
            await ProformaConversionPosting.RecordAsync(connection, transaction, request, documentId, salesOrderLineIds, userId, new GarviLio.Pro.Api.Audit.AuditService(_db));
            await transaction.CommitAsync();
            // The status in the result is always posted on this path; replays return the status
            // read from the database.
            return new SalesPostResult(documentId, salesOrderId, officialNumber, "posted");
        }
        finally
        {
            await ReleaseClientRequestLockAsync(connection, clientRequestId);
        }
    }

    /// <summary>
    /// Scopes the lock to the sales area with the client request id as key; it is released by
    /// ReleaseClientRequestLockAsync.
    /// </summary>
    private static async Task AcquireClientRequestLockAsync(NpgsqlConnection connection, string clientRequestId)
        => await ClientRequestLock.AcquireAsync(connection, "sales", clientRequestId);

    private static async Task ReleaseClientRequestLockAsync(NpgsqlConnection connection, string clientRequestId)
        => await ClientRequestLock.ReleaseAsync(connection, "sales", clientRequestId);

    /// <summary>
    /// Returns the earliest sales order with this request id whose order and document are both not
    /// cancelled; a cancelled earlier attempt therefore does not block a new posting.
    /// </summary>
    private static async Task<SalesPostResult?> LoadExistingResultAsync(NpgsqlConnection connection, string clientRequestId)
    {
        return await connection.QuerySingleOrDefaultAsync<SalesPostResult>(
            """
            SELECT d.id AS DocumentId,
                   so.id AS SalesOrderId,
                   d.official_number AS OfficialNumber,
                   d.status AS Status
            FROM sales_orders so
            JOIN documents d ON d.id = so.document_id
            WHERE so.client_request_id = @ClientRequestId
              AND so.status <> 'cancelled'
              AND d.status <> 'cancelled'
            ORDER BY so.id
            LIMIT 1
            """,
            new { ClientRequestId = clientRequestId });
    }

    /// <summary>
    /// Matches case-sensitively and exactly; any other code, including differently cased ones,
    /// throws invalid_sales_document_type.
    /// </summary>
    private static string NormalizeDocumentType(string documentTypeCode)
        => documentTypeCode switch
        {
            "sales_invoice" => "sales_invoice",
            "sales_delivery" => "sales_delivery",
            _ => throw new InvalidOperationException("invalid_sales_document_type")
        };

    /// <summary>
    /// Blank status defaults to paid; other values are only trimmed and lowercased here and are
    /// checked in ValidatePayment.
    /// </summary>
    private static string NormalizePaymentStatus(string? paymentStatus)
        => string.IsNullOrWhiteSpace(paymentStatus) ? "paid" : paymentStatus.Trim().ToLowerInvariant();

    /// <summary>
    /// Blank becomes null, which ValidatePayment rejects unless the status is pending.
    /// </summary>
    private static string? NormalizePaymentMethod(string? paymentMethod)
        => string.IsNullOrWhiteSpace(paymentMethod) ? null : paymentMethod.Trim().ToLowerInvariant();

    /// <summary>
    /// Negative values are clamped to zero. In percent mode a zero value falls back to
    /// DiscountPercent, e.g. mode percent, value 0 and percent 5 yield percent 5.
    /// </summary>
    private static (string mode, decimal value) ResolveLineDiscountInput(SalesOrderLineCreateRequest line)
    {
        var mode = DiscountModes.NormalizeLine(line.DiscountMode);
        var value = Math.Max(0m, line.DiscountValue);
        if (mode == "percent" && value == 0m && line.DiscountPercent > 0m)
            value = line.DiscountPercent;
        return (mode, value);
    }

    /// <summary>
    /// Checks run per line in order, so the first failing line decides the error code. The serial
    /// unit set is shared across lines, so a unit may appear only once in the whole request.
    /// </summary>
    private static void ValidateRequest(
        string documentTypeCode,
        SalesOrderCreateRequest request,
        IReadOnlyDictionary<long, SalesProductRow> products)
    {
        // Rejects a missing or empty line list before any per-line check.
        if (request.Lines is null || request.Lines.Count == 0)
            throw new InvalidOperationException("sales_lines_required");
        if (!DocumentPrecision.IsCurrencyExact(request.GlobalDiscountValue))
            throw new InvalidOperationException("document_line_precision_invalid");
        var seenSerialUnits = new HashSet<long>();
        foreach (var line in request.Lines)
        {
            // Serial lines pass 0 as unit price to the precision check, so only their quantity,
            // tax and discount figures are checked here.
            if (!DocumentPrecision.IsLineExact(line.Quantity, line.SerialUnits is { Count: > 0 } ? 0m : line.UnitPrice, line.TaxRate, line.DiscountPercent, line.DiscountValue))
                throw new InvalidOperationException("document_line_precision_invalid");
            if (!products.TryGetValue(line.ProductId, out var product))
                throw new InvalidOperationException("product_not_found");
            if (!product.IsActive || !product.CanBeSold)
                throw new InvalidOperationException("product_not_sellable");
            // Quantity must be above zero, price not negative, and tax rate between 0 and 100
            // inclusive.
            if (line.Quantity <= 0 || line.UnitPrice < 0 || line.TaxRate < 0 || line.TaxRate > 100)
                throw new InvalidOperationException("invalid_sales_line");
            if (line.DiscountPercent < 0 || line.DiscountPercent > 100)
                throw new InvalidOperationException("invalid_line_discount");
            // A lot is required only when the product is both tracked by lot and
            // inventory-tracked.
            if (product.TrackByLot && product.TrackInventory && !line.LotId.HasValue)
                throw new InvalidOperationException("lot_required");

            bool trackingModeIsSerial;
            var pm = product.TrackingMode;
            if (pm == "serial") trackingModeIsSerial = true;
            else if (pm == "lot_serial") trackingModeIsSerial = true;
            else trackingModeIsSerial = false;
            // Serial lines need inventory tracking, a whole-number quantity and exactly one serial
            // unit per unit of quantity, e.g. quantity 3 needs three serial entries.
            if (trackingModeIsSerial)
            {
                if (!product.TrackInventory)
                    throw new InvalidOperationException("invalid_tracking_configuration");
                // The integer check comes first so the int cast in the count check below cannot
                // drop a fraction.
                if (line.Quantity != decimal.Truncate(line.Quantity))
                    throw new InvalidOperationException("serial_quantity_must_be_integer");
                if (line.SerialUnits is null || line.SerialUnits.Count != (int)line.Quantity)
                    throw new InvalidOperationException("serial_quantity_mismatch");
                foreach (var unit in line.SerialUnits)
                {
                    if (!seenSerialUnits.Add(unit.SerialUnitId))
                        throw new InvalidOperationException("duplicate_serial_unit_in_request");
                }
            }
            else if (line.SerialUnits is { Count: > 0 })
            {
                throw new InvalidOperationException("serial_units_not_allowed");
            }

            // Any non-invoice line must have a zero tax rate.
            if (documentTypeCode != "sales_invoice" && line.TaxRate != 0)
                throw new InvalidOperationException("sales_delivery_tax_not_allowed");
        }
    }

    /// <summary>
    /// Accepts only paid, partial and pending. Pending needs no method. Paid and partial need a
    /// method, and partial needs a paid amount strictly between zero and the total.
    /// </summary>
    private static void ValidatePayment(string paymentStatus, string? paymentMethod, SalesCalculationResult totals)
    {
        bool paymentStatusIsValid;
        if (paymentStatus == "paid") paymentStatusIsValid = true;
        else if (paymentStatus == "partial") paymentStatusIsValid = true;
        else if (paymentStatus == "pending") paymentStatusIsValid = true;
        else paymentStatusIsValid = false;
        if (!paymentStatusIsValid)
            throw new InvalidOperationException("invalid_sales_payment");

        if (paymentStatus == "pending")
            return;

        if (string.IsNullOrWhiteSpace(paymentMethod))
            throw new InvalidOperationException("payment_method_required");

        if (paymentStatus == "partial")
        {
            // With total 1000.00, paid amounts of 0.00 or 1000.00 fail and 400.00 passes.
            if (totals.PaidAmount <= 0 || totals.PaidAmount >= totals.Total)
                throw new InvalidOperationException("invalid_sales_payment");
        }
    }

    /// <summary>
    /// An invoice customer must have name, address, legal form, activity nature, RC, NIF and NIS
    /// filled in; AI is not required.
    /// </summary>
    private static void ValidateFiscalCustomer(CustomerReferenceRow? customer)
    {
        if (customer is null)
            throw new InvalidOperationException("customer_required");
        if (string.IsNullOrWhiteSpace(customer.Name)
            || string.IsNullOrWhiteSpace(customer.Address)
            || string.IsNullOrWhiteSpace(customer.LegalForm)
            || string.IsNullOrWhiteSpace(customer.ActivityNature)
            || string.IsNullOrWhiteSpace(customer.Rc)
            || string.IsNullOrWhiteSpace(customer.Nif)
            || string.IsNullOrWhiteSpace(customer.Nis))
        {
            throw new InvalidOperationException("customer_legal_profile_incomplete");
        }
    }

    /// <summary>
    /// A blank name is replaced by a fixed counter-sale label; otherwise the trimmed name is used
    /// for both the snapshot and the order's customer_name.
    /// </summary>
    private static string NormalizeWalkInCustomerName(string? customerName)
        => string.IsNullOrWhiteSpace(customerName) ? "Client comptoir" : customerName.Trim();

    /// <summary>
    /// Fetches all requested products in one query and keys them by id.
    /// </summary>
    private static async Task<Dictionary<long, SalesProductRow>> LoadProductRowsAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long[] productIds)
    {
        var rows = await connection.QueryAsync<SalesProductRow>(
            """
            SELECT id,
                   sku,
                   name,
                   unit_code AS UnitCode,
                   track_inventory AS TrackInventory,
                   track_by_lot AS TrackByLot,
                   tracking_mode AS TrackingMode,
                   can_be_sold AS CanBeSold,
                   is_active AS IsActive
            FROM products
            WHERE id = ANY(@Ids)
            """,
            new { Ids = productIds },
            transaction);

        return rows.ToDictionary(x => x.Id);
    }

    /// <summary>
    /// Unit cost is chosen per line. Serial lines average the costs of their distinct serial units.
    /// Lot lines use the lot's unit cost, and other lines use the product's purchase price. A
    /// missing lot or product row costs 0.
    /// </summary>
    private static async Task<Dictionary<SalesOrderLineCreateRequest, decimal>> BatchResolveSalesLineUnitCostsAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        IReadOnlyCollection<SalesOrderLineCreateRequest> lines,
        IReadOnlyDictionary<long, SerialCostSource.Entry> serialCosts)
    {
        var result = new Dictionary<SalesOrderLineCreateRequest, decimal>(lines.Count);

        // Lot costs are fetched only for non-serial lines that name a lot.
        var lotIds = lines
            .Where(l => (l.SerialUnits == null || l.SerialUnits.Count == 0) && l.LotId.HasValue)
            .Select(l => l.LotId!.Value)
            .Distinct()
            .ToArray();

        Dictionary<long, decimal> lotCosts;
        if (lotIds.Length > 0)
        {
            var lotCostRows = await connection.QueryAsync<(long Id, decimal Cost)>(
                """
                SELECT id AS Id, COALESCE(unit_cost, 0)::numeric(18, 2) AS Cost
                FROM inventory_lots
                WHERE id = ANY(@LotIds)
                """,
                new { LotIds = lotIds },
                transaction);
            lotCosts = lotCostRows.ToDictionary(r => r.Id, r => r.Cost);
        }
        else
        {
            lotCosts = new Dictionary<long, decimal>();
        }

        // Product purchase prices are fetched only for non-serial lines without a lot.
        var productIds = lines
            .Where(l => (l.SerialUnits == null || l.SerialUnits.Count == 0) && !l.LotId.HasValue)
            .Select(l => l.ProductId)
            .Distinct()
            .ToArray();

        Dictionary<long, decimal> productCosts;
        if (productIds.Length > 0)
        {
            var productCostRows = await connection.QueryAsync<(long Id, decimal Cost)>(
                """
                SELECT id AS Id, COALESCE(purchase_price, 0)::numeric(18, 2) AS Cost
                FROM products
                WHERE id = ANY(@ProductIds)
                """,
                new { ProductIds = productIds },
                transaction);
            productCosts = productCostRows.ToDictionary(r => r.Id, r => r.Cost);
        }
        else
        {
            productCosts = new Dictionary<long, decimal>();
        }

        foreach (var line in lines)
        {
            decimal unitCost;
            if (line.SerialUnits is { Count: > 0 })
            {
                var serialIds = line.SerialUnits.Select(x => x.SerialUnitId).Distinct().ToArray();
                // Rounds away from zero to two places, e.g. costs 10.00, 10.00 and 10.01 average
                // 10.0033 and become 10.00.
                unitCost = Math.Round(serialIds.Sum(sid => serialCosts[sid].UnitCost) / serialIds.Length, 2, MidpointRounding.AwayFromZero);
            }
            else if (line.LotId.HasValue)
            {
                unitCost = lotCosts.TryGetValue(line.LotId.Value, out var c) ? c : 0m;
            }
            else
            {
                unitCost = productCosts.TryGetValue(line.ProductId, out var pc) ? pc : 0m;
            }
            // Keyed by the line object itself, matching the unitCosts[line] lookup in the insert
            // loop.
            result[line] = unitCost;
        }

        return result;
    }

    /// <summary>
    /// Uses the lowest-id active company profile. Without one, an empty profile is serialized, so
    /// the document always gets a JSON object.
    /// </summary>
    private static async Task<string> GetActiveLegalSnapshotAsync(NpgsqlConnection connection, NpgsqlTransaction transaction)
    {
        var legal = await connection.QuerySingleOrDefaultAsync<LegalProfileRow>(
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
            transaction: transaction);

        // Serialized with default System.Text.Json options, so JSON keys keep the C# property
        // names.
        return System.Text.Json.JsonSerializer.Serialize(legal ?? new LegalProfileRow());
    }

    /// <summary>
    /// Passes the status transition straight to DocumentHistoryWriter within the caller's
    /// transaction.
    /// </summary>
    private static async Task WriteHistoryAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long documentId,
        string? fromStatus,
        string toStatus,
        long? userId,
        string? notes)
        => await DocumentHistoryWriter.WriteAsync(connection, transaction, documentId, fromStatus, toStatus, userId, notes);

    /// <summary>
    /// Writes the audit row through AuditLogWriter inside the caller's transaction.
    /// </summary>
    private static async Task WriteAuditAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long? userId,
        string action,
        string entityType,
        string entityId)
        => await AuditLogWriter.WriteAsync(connection, transaction, userId, action, entityType, entityId);

    /// <summary>
    /// Customer fields read for validation, the counterparty snapshot, accounting posting and the
    /// order's customer name.
    /// </summary>
    private sealed class CustomerReferenceRow
    {
        public long Id { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string? Phone { get; set; }
        public string? Fax { get; set; }
        public string? Address { get; set; }
        public string? LegalForm { get; set; }
        public string? ActivityNature { get; set; }
        public string? Rc { get; set; }
        public string? Nif { get; set; }
        public string? Nis { get; set; }
        public string? Ai { get; set; }
        public bool IsActive { get; set; }
    }

    /// <summary>
    /// Product flags that decide sellability, lot and serial rules, and stock issue; SKU, name and
    /// unit are copied onto each line.
    /// </summary>
    private sealed class SalesProductRow
    {
        public long Id { get; set; }
        public string Sku { get; set; } = "";
        public string Name { get; set; } = "";
        public string UnitCode { get; set; } = "pcs";
        public bool TrackInventory { get; set; }
        public bool TrackByLot { get; set; }
        public string TrackingMode { get; set; } = "none";
        public bool CanBeSold { get; set; }
        public bool IsActive { get; set; }
    }

    /// <summary>
    /// Company legal details serialized as the document's legal snapshot.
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
    /// One line of the source document, read when building the full correction credit note.
    /// </summary>
    private sealed class OriginalSalesLineRow
    {
        public long SalesOrderLineId { get; set; }
        public decimal Quantity { get; set; }
        public long ProductId { get; set; }
        public string TrackingMode { get; set; } = "none";
        public bool TrackInventory { get; set; }
        public long? LotId { get; set; }
    }

    /// <summary>
    /// Source document state read under FOR UPDATE in the correction step; CorrectionStatus decides
    /// whether correction is allowed.
    /// </summary>
    private sealed class SourceDocRow
    {
        public long Id { get; set; }
        public string DocumentTypeCode { get; set; } = "";
        public string? OfficialNumber { get; set; }
        public string Status { get; set; } = "";
        public string? CounterpartySnapshot { get; set; }
        public string CorrectionStatus { get; set; } = "";
    }
}
