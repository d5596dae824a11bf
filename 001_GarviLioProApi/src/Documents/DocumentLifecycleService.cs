/*
 * Moves purchase documents through their lifecycle in PostgreSQL. A draft is created together with
 * its purchase order, lines and serial units; it is then validated, then posted, or cancelled
 * before it is posted. A sales proforma can instead be issued straight from draft. Each
 * state-changing public method opens its own connection and transaction and writes status history
 * and an audit entry before committing, so an exception thrown earlier discards the whole step.
 * Validate, post and cancel first reload the document through LoadPurchaseAggregateAsync and check
 * its status. Posting receives stock and books supplier accounting; for a correction it first
 * posts a credit note against the source document inside the same transaction.
 */
using Dapper;
using GarviLio.Pro.Api.Audit;
using GarviLio.Pro.Api.Data;
using GarviLio.Pro.Api.Inventory;
using GarviLio.Pro.Api.Payments;
using GarviLio.Pro.Api.CreditNotes;
using GarviLio.Pro.Api.Suppliers;
using GarviLio.Pro.Api.Purchases;
using GarviLio.Pro.Api.Shared;
using GarviLio.Pro.Core.Calculations;
using System.Globalization;
using System.Text.Json;

namespace GarviLio.Pro.Api.Documents;

/// <summary>
/// The class holds no per-call state beyond the injected services. Every collaborator that writes
/// data receives the open connection and transaction, so its rows commit or roll back together with
/// the document.
/// </summary>
public sealed class DocumentLifecycleService
{
    /// <summary>
    /// Opens a fresh connection for each public entry point. IssueProformaAsync works on its
    /// caller's connection and uses _db only to build an AuditService.
    /// </summary>
    private readonly Db _db;
    private readonly DocumentComplianceService _compliance;
    /// <summary>
    /// Reserves official numbers at validation and at proforma issue. Drafts take their TMP-
    /// numbers from a database sequence instead.
    /// </summary>
    private readonly DocumentNumberingService _numbering;
    /// <summary>
    /// Receives stock at posting and returns the lot id, which is then stored on the purchase line.
    /// </summary>
    private readonly InventoryMutationService _inventoryMutation;
    /// <summary>
    /// Registers serial units for serial-tracked lines once ReceiveAsync has returned the lot they
    /// belong to.
    /// </summary>
    private readonly InventoryTrackingService _inventoryTracking;
    private readonly SupplierAccountingService _supplierAccounting;
    private readonly PaymentSettlementService _settlements;
    /// <summary>
    /// Posts the credit note that reverses a corrected source document, inside the posting
    /// transaction of the correcting document.
    /// </summary>
    private readonly PurchaseCreditNotesService _purchaseCreditNotes;

    public DocumentLifecycleService(Db db, DocumentComplianceService compliance, DocumentNumberingService numbering, InventoryMutationService inventoryMutation, InventoryTrackingService inventoryTracking, SupplierAccountingService supplierAccounting, PaymentSettlementService settlements, PurchaseCreditNotesService purchaseCreditNotes)
    {
        _db = db;
        _compliance = compliance;
        _numbering = numbering;
        _inventoryMutation = inventoryMutation;
        _inventoryTracking = inventoryTracking;
        _supplierAccounting = supplierAccounting;
        _settlements = settlements;
        _purchaseCreditNotes = purchaseCreditNotes;
    }

    /// <summary>
    /// Builds a temporary number from document_draft_seq. The sequence is shared by all types, so
    /// draft numbers are unique across types but need not be consecutive within one type. A
    /// sequence value taken by nextval is not returned on rollback.
    /// </summary>
    private static async Task<string> BuildDraftNumberAsync(
        Npgsql.NpgsqlConnection connection,
        Npgsql.NpgsqlTransaction transaction,
        string documentTypeCode)
    {
        var id = await connection.ExecuteScalarAsync<long>(
            """
            SELECT nextval('document_draft_seq')
            """,
            transaction: transaction);

        // Upper-cases the type code and zero-pads the sequence value to ten digits. Type
        // purchase_invoice with value 42 gives TMP-PURCHASE_INVOICE-0000000042. A value longer
        // than ten digits is printed in full.
        return $"TMP-{documentTypeCode.ToUpperInvariant()}-{id:0000000000}";
    }

    /// <summary>
    /// Dapper runs the INSERT once for each element of the projected sequence, all within the given
    /// transaction. The caller invokes it only with a non-empty collection.
    /// </summary>
    private static Task InsertPurchaseLineSerialsAsync(
        Npgsql.NpgsqlConnection connection,
        Npgsql.NpgsqlTransaction transaction,
        long purchaseOrderLineId,
        IReadOnlyCollection<PurchaseDraftLineSerialRequest> serialUnits)
    {
        const string sql = @"INSERT INTO purchase_order_line_serials (
    purchase_order_line_id,
    imei,
    serial_number,
    condition_code,
    condition_notes,
    purchase_price,
    planned_sale_price,
    notes
)
VALUES (
    @PurchaseOrderLineId,
    @Imei,
    @SerialNumber,
    @ConditionCode,
    @ConditionNotes,
    @PurchasePrice,
    @PlannedSalePrice,
    @Notes
)";
        // Imei is trimmed with no null check, so every unit must carry one. Blank serial number,
        // condition notes and notes become NULL. A blank condition code becomes good, and a code
        // such as ' Used ' is stored as used. Both prices go through
        // SerialLineAmounts.NormalizePrice before storage.
        return connection.ExecuteAsync(sql, serialUnits.Select(x => new
        {
            PurchaseOrderLineId = purchaseOrderLineId,
            Imei = x.Imei.Trim(),
            SerialNumber = string.IsNullOrWhiteSpace(x.SerialNumber) ? null : x.SerialNumber.Trim(),
            ConditionCode = string.IsNullOrWhiteSpace(x.ConditionCode) ? "good" : x.ConditionCode.Trim().ToLowerInvariant(),
            ConditionNotes = string.IsNullOrWhiteSpace(x.ConditionNotes) ? null : x.ConditionNotes.Trim(),
            PurchasePrice = SerialLineAmounts.NormalizePrice(x.PurchasePrice),
            PlannedSalePrice = SerialLineAmounts.NormalizePrice(x.PlannedSalePrice),
            Notes = string.IsNullOrWhiteSpace(x.Notes) ? null : x.Notes.Trim()
        }), transaction: transaction
        );
    }

    /// <summary>
    /// Null, empty and whitespace-only references all map to null, and any other reference is
    /// trimmed. The stored supplier_invoice_number and the duplicate check therefore never see
    /// padding or blanks.
    /// </summary>
    private static string? NormalizeInvoiceReference(string? reference)
    {
        return string.IsNullOrWhiteSpace(reference) ? null : reference.Trim();
    }

    /// <summary>
    /// Throws duplicate_supplier_invoice when a non-cancelled purchase order of the same supplier
    /// and document type already carries the reference. Because the type must match, a purchase
    /// receipt with the same reference does not conflict. Any other type, a missing supplier or a
    /// blank reference returns before querying.
    /// </summary>
    private static async Task EnsureNoDuplicateSupplierInvoiceAsync(
        Npgsql.NpgsqlConnection connection,
        Npgsql.NpgsqlTransaction transaction,
        string documentTypeCode,
        long? supplierId,
        string? supplierInvoiceReference)
    {
        // Only enforce HARD uniqueness on PURCHASE INVOICES
        if (documentTypeCode != "purchase_invoice" || !supplierId.HasValue || string.IsNullOrWhiteSpace(supplierInvoiceReference))
        {
            return;
        }

        // The comparison trims and upper-cases both sides. A stored ' inv-7 ' therefore matches a
        // new 'INV-7', since upper(btrim(' inv-7 ')) is 'INV-7'. LIMIT 1 is enough because only
        // existence matters.
        var existingPurchaseOrderId = await connection.ExecuteScalarAsync<long?>(
            """
            SELECT po.id
            FROM purchase_orders po
            JOIN documents d ON d.id = po.document_id
            WHERE po.supplier_id = @SupplierId
              AND upper(btrim(po.supplier_invoice_number)) = upper(btrim(@SupplierInvoiceReference))
              AND po.status <> 'cancelled'
              AND d.document_type_code = @DocumentTypeCode
            LIMIT 1
            """,
            new
            {
                SupplierId = supplierId.Value,
                SupplierInvoiceReference = supplierInvoiceReference,
                DocumentTypeCode = documentTypeCode
            },
            transaction: transaction);

        if (existingPurchaseOrderId.HasValue)
        {
            throw new InvalidOperationException("duplicate_supplier_invoice");
        }
    }

    /// <summary>
    /// Serializes the first active legal profile, taking the lowest id when several are active. The
    /// result goes into the draft's legal_snapshot column.
    /// </summary>
    private async Task<string> GetActiveLegalSnapshotAsync(
        Npgsql.NpgsqlConnection connection,
        Npgsql.NpgsqlTransaction transaction)
    {
        var legalProfile = await connection.QuerySingleOrDefaultAsync<LegalProfileRow>(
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

        // With no active profile, a new LegalProfileRow is serialized: LegalName is an empty
        // string and every other property is null. The jsonb cast on insert always receives an
        // object.
        return JsonSerializer.Serialize(legalProfile ?? new LegalProfileRow());
    }

    /// <summary>
    /// Loads one document type inside the caller's transaction and throws unsupported_document_type
    /// when the code is unknown. Validate reads AllowsCounterpartyOptional from the result. Post
    /// reads AffectsStock and Code.
    /// </summary>
    private async Task<DocumentTypeItem> LoadDocumentTypeAsync(
        Npgsql.NpgsqlConnection connection,
        Npgsql.NpgsqlTransaction transaction,
        string documentTypeCode)
    {
        const string sql =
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
            """;

        return await connection.QuerySingleOrDefaultAsync<DocumentTypeItem>(
                   sql,
                   new { Code = documentTypeCode },
                   transaction: transaction)
               ?? throw new InvalidOperationException("unsupported_document_type");
    }

    /// <summary>
    /// Wraps the current rounding precision for a new draft. Validation and posting instead call
    /// DocumentRoundingPolicy.LoadDocumentAsync with the document id.
    /// </summary>
    private static async Task<FiscalCalculationPolicy> LoadFiscalCalculationPolicyAsync(
        Npgsql.NpgsqlConnection connection,
        Npgsql.NpgsqlTransaction transaction)
    {
        var precision = await DocumentRoundingPolicy.LoadCurrentAsync(connection, transaction);
        return new FiscalCalculationPolicy(precision);
    }

    /// <summary>
    /// Reads a document with its purchase order header, its lines and their serial units in at most
    /// three queries. It returns null when the document row does not exist. The transaction may be
    /// null for read-only use, as in GetDocumentAsync.
    /// </summary>
    private async Task<PurchaseDocumentAggregate?> LoadPurchaseAggregateAsync(
        Npgsql.NpgsqlConnection connection,
        Npgsql.NpgsqlTransaction? transaction,
        long documentId)
    {
        const string sql =
            """
            SELECT d.id AS DocumentId,
                   d.document_type_code AS DocumentTypeCode,
                   dt.name AS DocumentTypeName,
                   d.status,
                   d.draft_number AS DraftNumber,
                   d.official_number AS OfficialNumber,
                   d.document_date AS DocumentDate,
                   d.posting_date AS PostingDate,
                   d.counterparty_snapshot::text AS CounterpartySnapshotJson,
                   d.legal_snapshot::text AS LegalSnapshotJson,
                   d.correction_status AS CorrectionStatus,
                   d.corrected_by_document_id AS CorrectedByDocumentId,
                   po.id AS PurchaseOrderId,
                   po.document_number AS PurchaseOrderNumber,
                   po.supplier_id AS SupplierId,
                   po.supplier_name AS SupplierName,
                   po.supplier_invoice_number AS SupplierInvoiceReference,
                   po.payment_status AS PaymentStatus,
                   po.payment_method AS PaymentMethod,
                   po.paid_amount AS PaidAmount,
                   po.notes,
                   po.global_discount_mode AS GlobalDiscountMode,
                   po.global_discount_value AS GlobalDiscountValue,
                   po.global_discount_amount AS GlobalDiscountAmount
            FROM documents d
            JOIN document_types dt ON dt.code = d.document_type_code
            LEFT JOIN purchase_orders po ON po.document_id = d.id
            WHERE d.id = @DocumentId
            LIMIT 1
            """;

        // The purchase order is left-joined, so a document without one still loads. Its order
        // fields come back empty, and the lines query, which joins through purchase_orders,
        // returns no rows.
        var header = await connection.QuerySingleOrDefaultAsync<PurchaseDocumentAggregate>(
            sql,
            new { DocumentId = documentId },
            transaction: transaction);

        if (header is null)
        {
            return null;
        }

        // Each line value falls back from the copy stored on the line, to the product, to a
        // constant. A line with no matching product therefore still loads with its stored name and
        // unit, and with tracking mode none. The tax rate is forced to 0 for every type except
        // purchase_invoice, so all consumers of the aggregate see 0 for those types.
        const string linesSql =
            """
            SELECT pol.id AS LineId,
                   pol.product_id AS ProductId,
                   COALESCE(pol.product_sku, p.sku, '') AS ProductSku,
                   COALESCE(pol.product_name, p.name, '') AS ProductName,
                   COALESCE(pol.unit_code, p.unit_code, 'pcs') AS UnitCode,
                   COALESCE(p.track_by_lot, FALSE) AS TrackByLot,
                   COALESCE(p.tracking_mode, 'none') AS TrackingMode,
                   pol.quantity AS Quantity,
                   pol.unit_cost AS UnitCost,
                   pol.serial_gross_amount AS SerialGrossAmount,
                   pol.sale_price AS SalePrice,
                   pol.discount_percent AS DiscountPercent,
                   pol.discount_mode AS DiscountMode,
                   pol.discount_value AS DiscountValue,
                   pol.line_discount_amount AS LineDiscountAmount,
                   pol.line_global_discount_amount AS LineGlobalDiscountAmount,
                   CASE WHEN d.document_type_code = 'purchase_invoice' THEN pol.tax_rate ELSE 0 END AS TaxRate,
                   pol.lot_code AS LotCode,
                   pol.supplier_lot_code AS SupplierLotCode,
                   pol.expires_at AS ExpiresAt,
                   pol.notes AS Notes
            FROM purchase_order_lines pol
            JOIN purchase_orders po ON po.id = pol.purchase_order_id
            JOIN documents d ON d.id = po.document_id
            LEFT JOIN products p ON p.id = pol.product_id
            WHERE po.document_id = @DocumentId
            ORDER BY pol.id
            """;

        var lines = await connection.QueryAsync<PurchaseDocumentLineRow>(
            linesSql,
            new { DocumentId = documentId },
            transaction: transaction);
        // The lines are materialized once. The serial units attached below then land on the same
        // row objects that are assigned to header.Lines.
        var lineList = lines.AsList();

        var lineIds = lineList.Select(x => x.LineId).ToArray();
        // The serial query is skipped when there are no lines. Every line then keeps its empty
        // SerialUnits default.
        if (lineIds.Length != 0)
        {
            const string serialSql =
                """
                SELECT purchase_order_line_id AS PurchaseOrderLineId,
                       imei,
                       serial_number AS SerialNumber,
                       condition_code AS ConditionCode,
                       condition_notes AS ConditionNotes,
                       purchase_price AS PurchasePrice,
                       planned_sale_price AS PlannedSalePrice,
                       notes
                FROM purchase_order_line_serials
                WHERE purchase_order_line_id = ANY(@LineIds)
                ORDER BY id
                """;

            var serialRows = await connection.QueryAsync<PurchaseLineSerialRow>(
                serialSql,
                new { LineIds = lineIds },
                transaction: transaction);

            var serialLookup = serialRows
                .GroupBy(x => x.PurchaseOrderLineId)
                .ToDictionary(
                    x => x.Key,
                    x => (IReadOnlyCollection<PurchaseDraftLineSerialRequest>)x
                        .Select(s => new PurchaseDraftLineSerialRequest(
                            s.Imei,
                            s.SerialNumber,
                            s.ConditionCode,
                            s.ConditionNotes,
                            s.PurchasePrice,
                            s.PlannedSalePrice,
                            s.Notes))
                        .ToArray());

            // Lines with no serial rows are absent from the lookup and keep the empty array.
            foreach (var line in lineList)
            {
                if (serialLookup.TryGetValue(line.LineId, out var serialUnits))
                {
                    line.SerialUnits = serialUnits;
                }
            }
        }

        header.Lines = lineList;
        return header;
    }

    /// <summary>
    /// Writes a status-history row in the caller's transaction. fromStatus is null only for the
    /// draft_created entry; every later transition passes the status it leaves.
    /// </summary>
    private static Task WriteHistoryAsync(
        Npgsql.NpgsqlConnection connection,
        Npgsql.NpgsqlTransaction transaction,
        long documentId,
        string? fromStatus,
        string toStatus,
        long? userId,
        string? notes)
    {
        return DocumentHistoryWriter.WriteAsync(connection, transaction, documentId, fromStatus, toStatus, userId, notes);
    }

    /// <summary>
    /// Writes an audit row in the caller's transaction, with the document id as text for entityId.
    /// IssueProformaAsync writes its audit row through AuditService instead.
    /// </summary>
    private static Task WriteAuditAsync(
        Npgsql.NpgsqlConnection connection,
        Npgsql.NpgsqlTransaction transaction,
        long? userId,
        string action,
        string entityType,
        string entityId)
    {
        return AuditLogWriter.WriteAsync(connection, transaction, userId, action, entityType, entityId);
    }

    /// <summary>
    /// Moves a sales proforma from draft straight to posted with an official number. It works
    /// inside the caller's connection and transaction and does not commit.
    /// </summary>
    internal async Task IssueProformaAsync(Npgsql.NpgsqlConnection connection, Npgsql.NpgsqlTransaction transaction,
        long documentId, DateTimeOffset date, long? userId)
    {
        // FOR UPDATE locks the row, and the query returns a type only while the document is still
        // a draft. A missing document, a non-draft document and a type other than sales_proforma
        // all end in invalid_document_status.
        var type = await connection.ExecuteScalarAsync<string?>(
            @"SELECT document_type_code FROM documents WHERE id = @documentId AND status = 'draft' FOR UPDATE", new { documentId }, transaction: transaction);
        if (type != "sales_proforma") throw new InvalidOperationException("invalid_document_status");
        // The number is reserved only after the lock and the type check have passed.
        var number = await _numbering.ReserveOfficialNumberAsync(connection, transaction, type, date);

        // series_id takes the lowest-id active series of the type and is NULL when there is none.
        // The history row is inserted here directly, with from-status draft and to-status posted.
        await connection.ExecuteAsync(
            @"UPDATE documents SET status = 'posted', official_number = @number,
    posted_by_user_id = @userId, posted_at = now(), updated_at = now(),
    series_id = (SELECT id FROM document_series WHERE document_type_code = @type AND is_active ORDER BY id LIMIT 1)
WHERE id = @documentId;
INSERT INTO document_status_history (document_id, from_status, to_status, changed_by_user_id)
VALUES (@documentId, 'draft', 'posted', @userId);", new { documentId, number, userId, type }, transaction: transaction);

        // The audit action is proformas.issued, and the id is formatted with the invariant
        // culture.
        await new AuditService(_db).WriteAsync(connection, transaction, new AuditWrite(
            userId, "proformas.issued", "documents", documentId.ToString(CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Creates a draft in one transaction. It checks the type, the supplier and the products,
    /// computes discount amounts, and rejects a duplicate supplier invoice. It then inserts the
    /// document, its history, an optional correction link, the purchase order, and each line with
    /// its packaging and serial units, followed by the audit entry. An exception before the commit
    /// discards every insert. The draft number also serves as the purchase order's document_number
    /// until validation replaces it.
    /// </summary>
    public async Task<PurchaseDraftResult> CreatePurchaseDraftAsync(PurchaseDraftRequest request, long? userId)
    {
        // The client request id is normalized with a limit of 100 and the error code
        // invalid_client_request_id before any connection is opened.
        var clientRequestId = ClientRequestIdHelper.Normalize(
            request.ClientRequestId,
            100,
            "invalid_client_request_id");

        await using var connection = _db.Open();
        await using var transaction = await connection.BeginTransactionAsync();

        // Repeats the query of LoadDocumentTypeAsync inline, with the same
        // unsupported_document_type outcome for an unknown code.
        var docType = await connection.QuerySingleOrDefaultAsync<DocumentTypeItem>(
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
            new { Code = request.DocumentTypeCode },
            transaction: transaction);

        if (docType is null)
        {
            throw new InvalidOperationException("unsupported_document_type");
        }

        // The supplier is optional. Without SupplierId no lookup runs and supplier stays null. A
        // given id must exist and be active, otherwise the call fails with supplier_not_found or
        // supplier_inactive.
        var supplier = request.SupplierId.HasValue
            ? await connection.QuerySingleOrDefaultAsync<SupplierReferenceRow>(
                """
                SELECT id,
                       code,
                       name,
                       rc,
                       nif,
                       nis,
                       is_active AS IsActive
                FROM suppliers
                WHERE id = @Id
                LIMIT 1
                """,
                new { Id = request.SupplierId.Value },
                transaction: transaction)
            : null;

        if (request.SupplierId.HasValue && supplier is null)
        {
            throw new InvalidOperationException("supplier_not_found");
        }
        if (supplier is not null && !supplier.IsActive)
        {
            throw new InvalidOperationException("supplier_inactive");
        }

        // Distinct product ids are loaded in one query into a dictionary keyed by id. With no
        // product lines, the query is skipped and the dictionary is empty. Ids not found in
        // products are simply absent from the dictionary passed to ValidateDraft.
        var productIds = request.Lines
            .Where(x => x.ProductId.HasValue)
            .Select(x => x.ProductId!.Value)
            .Distinct()
            .ToArray();

        var productRows = productIds.Length == 0
            ? new Dictionary<long, PurchaseProductValidationRow>()
            : (await connection.QueryAsync<PurchaseProductValidationRow>(
                    """
                    SELECT id,
                           name,
                           track_by_lot AS TrackByLot,
                           tracking_mode AS TrackingMode,
                           can_be_purchased AS CanBePurchased
                    FROM products
                    WHERE id = ANY(@Ids)
                    """,
                    new { Ids = productIds },
                    transaction: transaction))
            .ToDictionary(x => x.Id);

        // The current rounding precision drives both validation and the discount computation. It
        // is also stored on the document as rounding_precision, which later steps read back.
        var fiscalPolicy = await LoadFiscalCalculationPolicyAsync(connection, transaction);
        PurchaseValidationService.ValidateDraft(
            request.DocumentTypeCode,
            docType.AllowsCounterpartyOptional,
            request.SupplierId,
            supplier?.Name ?? request.SupplierName,
            request.SupplierInvoiceReference,
            request.PaymentStatus,
            request.PaymentMethod,
            request.PaidAmount,
            request.Lines,
            productRows,
            fiscalPolicy,
            request.GlobalDiscountMode,
            request.GlobalDiscountValue);
        // draftLines is fixed as an array, so index i in draftLines, lineInputs and
        // discountResult.Lines always refers to the same line in the insert loop.
        var draftLines = request.Lines.ToArray();
        // Each input carries the effective unit cost, the resolved line discount, the tax rate,
        // the serial gross amount and a flag that is true only for purchase_invoice.
        var lineInputs = draftLines.Select(
                l =>
                {
                    var (discountMode, discountValue) = ResolvePurchaseLineDiscountInput(l);
                    return new DocumentLineInput(
                        l.Quantity,
                        DocumentCalculationService.EffectivePurchaseUnitCost(l),
                        discountMode,
                        discountValue,
                        l.TaxRate,
                        request.DocumentTypeCode == "purchase_invoice",
                        DocumentCalculationService.SerialGrossAmount(l));
                })
            .ToArray();
        // A negative global discount value is clamped to 0: -5 becomes 0, while 12.5 stays 12.5.
        // The normalized mode and the clamped value are what the purchase order stores.
        var globalDiscountMode = DiscountModes.NormalizeGlobal(request.GlobalDiscountMode);
        var globalDiscountValue = Math.Max(0m, request.GlobalDiscountValue);
        var discountResult = LineMoneyMath.ComputeDocument(
            lineInputs,
            globalDiscountMode,
            globalDiscountValue,
            fiscalPolicy.RoundingPrecision);
        // Only purchase invoices keep a supplier invoice reference. For every other type it is
        // null, so the order is stored without one and the duplicate check returns at once.
        var supplierInvoiceReference = request.DocumentTypeCode == "purchase_invoice"
            ? NormalizeInvoiceReference(request.SupplierInvoiceReference)
            : null;

        // This check runs before any insert, so a duplicate leaves no document row behind.
        await EnsureNoDuplicateSupplierInvoiceAsync(
            connection,
            transaction,
            request.DocumentTypeCode,
            supplier?.Id,
            supplierInvoiceReference);

        // These snapshots are taken at draft time. Validation may replace them with compliance
        // snapshots.
        var legalSnapshot = await GetActiveLegalSnapshotAsync(connection, transaction);
        // The snapshot is built from the looked-up supplier row, not from request.SupplierName.
        // Without a supplier, every supplier field is null while Kind stays supplier and
        // InvoiceReference keeps the normalized value.
        var counterpartySnapshot = JsonSerializer.Serialize(new
        {
            Kind = "supplier",
            supplier?.Id,
            supplier?.Code,
            supplier?.Name,
            supplier?.LegalForm,
            supplier?.ActivityNature,
            supplier?.Rc,
            supplier?.Nif,
            supplier?.Nis,
            InvoiceReference = supplierInvoiceReference
        });

        // A missing document date defaults to the current time. The value after ToUtc is stored as
        // both document_date and order_date.
        var documentDate = (request.DocumentDate ?? DateTimeOffset.UtcNow).ToUtc();

        // The draft number is drawn inside the transaction, but the sequence value stays consumed
        // even if the transaction rolls back.
        var draftNumber = await BuildDraftNumberAsync(connection, transaction, request.DocumentTypeCode);

        // The document starts in draft with counterparty_kind supplier, both snapshots cast to
        // jsonb, and calculation_version 1. The returned id keys the history, link, purchase order
        // and audit rows that follow.
        var documentId = await connection.ExecuteScalarAsync<long>(
            """
            INSERT INTO documents (
                document_type_code,
                draft_number,
                status,
                document_date,
                counterparty_kind,
                counterparty_snapshot,
                legal_snapshot,
                rounding_precision,
                calculation_version,
                created_by_user_id
            )
            VALUES (
                @DocumentTypeCode,
                @DraftNumber,
                'draft',
                @DocumentDate,
                'supplier',
                CAST(@CounterpartySnapshot AS jsonb),
                CAST(@LegalSnapshot AS jsonb),
                @RoundingPrecision,
                1,
                @CreatedByUserId
            )
            RETURNING id
            """,
            new
            {
                request.DocumentTypeCode,
                DraftNumber = draftNumber,
                DocumentDate = documentDate,
                CounterpartySnapshot = counterpartySnapshot,
                LegalSnapshot = legalSnapshot,
                RoundingPrecision = fiscalPolicy.RoundingPrecision,
                CreatedByUserId = userId
            },
            transaction: transaction);

        // The first history row has no from-status and carries the note draft_created.
        await WriteHistoryAsync(connection, transaction, documentId, null, "draft", userId, "draft_created");

        // The correction link from source to new draft is written only while the source's
        // correction_status is still none. Otherwise the draft is created with no link and later
        // posts as an ordinary purchase. PostDocumentAsync finds the source through this link and
        // repeats the status check with the source row locked.
        if (request.CorrectionSourceDocumentId.HasValue)
        {
            var sourceDocId = request.CorrectionSourceDocumentId.Value;

            // GUARD: verify the source document is NOT already corrected (prevents double-correction)
            var alreadyCorrected = await connection.ExecuteScalarAsync<bool>(
                """
                SELECT EXISTS(
                    SELECT 1 FROM documents
                    WHERE id = @SourceDocId
                      AND correction_status = 'none'
                )
                """,
                new { SourceDocId = sourceDocId },
                transaction: transaction);

            if (alreadyCorrected)
            {
                // ON CONFLICT DO NOTHING skips a link row that would violate a unique constraint
                // instead of failing the draft.
                await connection.ExecuteAsync(
                    """
                    INSERT INTO document_links (source_document_id, target_document_id, link_type)
                    VALUES (@SourceDocId, @NewDocumentId, 'correction')
                    ON CONFLICT DO NOTHING
                    """,
                    new { SourceDocId = sourceDocId, NewDocumentId = documentId },
                    transaction: transaction);
            }
        }

        // The order row reuses the draft number as document_number. It stores an empty supplier
        // name when there is no supplier, trims or nulls the payment method and notes, and records
        // the computed global discount amount.
        long purchaseOrderId;
        try
        {
            purchaseOrderId = await connection.ExecuteScalarAsync<long>(
            """
            INSERT INTO purchase_orders (
                document_id,
                supplier_id,
                document_number,
                supplier_name,
                supplier_invoice_number,
                status,
                order_date,
                payment_status,
                payment_method,
                paid_amount,
                client_request_id,
                notes,
                global_discount_mode,
                global_discount_value,
                global_discount_amount,
                received_by_user_id
            )
            VALUES (
                @DocumentId,
                @SupplierId,
                @DocumentNumber,
                @SupplierName,
                @SupplierInvoiceNumber,
                'draft',
                @OrderDate,
                @PaymentStatus,
                @PaymentMethod,
                @PaidAmount,
                @ClientRequestId,
                @Notes,
                @GlobalDiscountMode,
                @GlobalDiscountValue,
                @GlobalDiscountAmount,
                @CreatedByUserId
            )
            RETURNING id
            """,
            new
            {
                DocumentId = documentId,
                SupplierId = supplier?.Id,
                DocumentNumber = draftNumber,
                SupplierName = supplier?.Name ?? string.Empty,
                SupplierInvoiceNumber = supplierInvoiceReference,
                OrderDate = documentDate,
                request.PaymentStatus,
                PaymentMethod = string.IsNullOrWhiteSpace(request.PaymentMethod) ? null : request.PaymentMethod.Trim(),
                request.PaidAmount,
                ClientRequestId = clientRequestId,
                Notes = string.IsNullOrWhiteSpace(request.Notes) ? null : request.Notes.Trim(),
                GlobalDiscountMode = globalDiscountMode,
                GlobalDiscountValue = globalDiscountValue,
                GlobalDiscountAmount = discountResult.GlobalDiscountAmount,
                CreatedByUserId = userId
            },
            transaction: transaction);
        }
        catch (Npgsql.PostgresException ex) when (
            ex.SqlState == "23505"
            && ex.ConstraintName == "ux_purchase_orders_supplier_invoice_active")
        {
            // A unique violation (SQLSTATE 23505) on ux_purchase_orders_supplier_invoice_active is
            // reported with the same code as the pre-check. This covers a concurrent draft that
            // passed the check first. Other database errors propagate unchanged.
            throw new InvalidOperationException("duplicate_supplier_invoice");
        }

        // Lines are inserted in request order. A failure on a later line throws after earlier rows
        // were written, and the uncommitted transaction discards them.
        for (var i = 0; i < draftLines.Length; i++)
        {
            var line = draftLines[i];
            // The carton consistency check runs per line at insert time, so a mismatch throws
            // carton_quantity_mismatch inside the open transaction.
            if (!CartonMath.IsConsistent(line.Quantity, line.CartonsCount, line.UnitsPerCarton))
                throw new InvalidOperationException("carton_quantity_mismatch");

            // totals holds the amounts computed for this same index, so LineDiscount and
            // GlobalDiscountShare are the shares already allocated to this line.
            var totals = discountResult.Lines[i];
            // The discount is resolved with the same function used for lineInputs, so the stored
            // mode and value match what was computed. discount_percent keeps the value only in
            // percent mode: percent 5 stores 5, and any other mode stores 0.
            var (lineMode, lineValue) = ResolvePurchaseLineDiscountInput(line);
            var unitCost = DocumentCalculationService.EffectivePurchaseUnitCost(line);
            var salePrice = DocumentCalculationService.EffectivePurchaseSalePrice(line);
            // ProductName and UnitCode are trimmed with no null check, so they must be present
            // here. A blank SKU, lot codes and notes become NULL, and ExpiresAt goes through
            // ToUtcOrNull.
            var lineId = await connection.ExecuteScalarAsync<long>(
            """
                INSERT INTO purchase_order_lines (
                    purchase_order_id,
                    product_id,
                    product_sku,
                    product_name,
                    unit_code,
                    quantity,
                    unit_cost,
                    serial_gross_amount,
                    sale_price,
                    discount_percent,
                    discount_mode,
                    discount_value,
                    line_discount_amount,
                    line_global_discount_amount,
                    tax_rate,
                    lot_code,
                    supplier_lot_code,
                    expires_at,
                    notes,
                    cartons_count,
                    units_per_carton
                )
                VALUES (
                    @PurchaseOrderId,
                    @ProductId,
                    @ProductSku,
                    @ProductName,
                    @UnitCode,
                    @Quantity,
                    @UnitCost,
                    @SerialGrossAmount,
                    @SalePrice,
                    @DiscountPercent,
                    @DiscountMode,
                    @DiscountValue,
                    @LineDiscountAmount,
                    @LineGlobalDiscountAmount,
                    @TaxRate,
                    @LotCode,
                    @SupplierLotCode,
                    @ExpiresAt,
                    @Notes,
                    @CartonsCount,
                    @UnitsPerCarton
                )
                RETURNING id
                """,
                new
                {
                    PurchaseOrderId = purchaseOrderId,
                    line.ProductId,
                    ProductSku = string.IsNullOrWhiteSpace(line.ProductSku) ? null : line.ProductSku.Trim(),
                    ProductName = line.ProductName.Trim(),
                    UnitCode = line.UnitCode.Trim(),
                    line.Quantity,
                    UnitCost = unitCost,
                    SerialGrossAmount = DocumentCalculationService.SerialGrossAmount(line),
                    SalePrice = salePrice,
                    DiscountPercent = lineMode == "percent" ? lineValue : 0m,
                    DiscountMode = lineMode,
                    DiscountValue = lineValue,
                    LineDiscountAmount = totals.LineDiscount,
                    LineGlobalDiscountAmount = totals.GlobalDiscountShare,
                    line.TaxRate,
                    LotCode = string.IsNullOrWhiteSpace(line.LotCode) ? null : line.LotCode.Trim(),
                    SupplierLotCode = string.IsNullOrWhiteSpace(line.SupplierLotCode)
                        ? null
                        : line.SupplierLotCode.Trim(),
                    ExpiresAt = line.ExpiresAt.ToUtcOrNull(),
                    Notes = string.IsNullOrWhiteSpace(line.Notes) ? null : line.Notes.Trim(),
                    line.CartonsCount,
                    line.UnitsPerCarton
                },
                transaction: transaction);

            // Save packaging to supplier record
            if (request.SupplierId.HasValue && line.ProductId.HasValue && line.UnitsPerCarton is > 0m)
            {
                // Upserts one packaging row per product and supplier with the latest units per
                // carton. When several lines share a product, the last of them wins. The pattern
                // `is > 0m` excludes null, zero and negative values.
                await connection.ExecuteAsync(
                """
                    INSERT INTO product_supplier_packaging (product_id, supplier_id, units_per_carton, updated_at)
                    VALUES (@ProductId, @SupplierId, @UnitsPerCarton, now())
                    ON CONFLICT (product_id, supplier_id)
                    DO UPDATE SET units_per_carton = EXCLUDED.units_per_carton, updated_at = now()
                    """,
                    new
                    {
                        ProductId = line.ProductId!.Value,
                        SupplierId = request.SupplierId.Value,
                        UnitsPerCarton = line.UnitsPerCarton!.Value
                    },
                    transaction: transaction);
            }

            // Serial units are stored on the draft line only. Posting later turns them into
            // inventory serial units through RegisterPurchaseLineSerialsAsync.
            if (line.SerialUnits is { Count: > 0 })
            {
                await InsertPurchaseLineSerialsAsync(connection, transaction, lineId, line.SerialUnits);
            }

        }

        // The audit entry and the commit come last. A returned result therefore means the
        // document, the order, the lines and the history all exist with status draft.
        await WriteAuditAsync(connection, transaction, userId, "documents.draft_created", "documents", documentId.ToString());
        await transaction.CommitAsync();

        return new PurchaseDraftResult(documentId, purchaseOrderId, draftNumber, "draft");
    }

    /// <summary>
    /// Returns the normalized line discount mode and a non-negative value. When the mode is percent
    /// and the clamped value is 0, a positive DiscountPercent is used instead. For example, percent
    /// with value 0 and DiscountPercent 10 gives (percent, 10). A value of -3 is first clamped to
    /// 0, so the same fallback applies.
    /// </summary>
    private static (string Mode, decimal Value) ResolvePurchaseLineDiscountInput(PurchaseDraftLineRequest line)
    {
        var mode = DiscountModes.NormalizeLine(line.DiscountMode);
        var value = Math.Max(0m, line.DiscountValue);

        // The fallback value is taken only when it is above 0, so the result is never negative.
        if (mode == "percent" && value == 0m && line.DiscountPercent > 0m)
        {
            value = line.DiscountPercent;
        }

        return (mode, value);
    }

    /// <summary>
    /// Lists every document type ordered by code, on its own connection with no transaction.
    /// </summary>
    public async Task<IReadOnlyCollection<DocumentTypeItem>> GetDocumentTypesAsync()
    {
        await using var connection = _db.Open();
        var rows = await connection.QueryAsync<DocumentTypeItem>(
            """
            SELECT code,
                   name,
                   is_fiscal AS IsFiscal,
                   affects_stock AS AffectsStock,
                   affects_accounting AS AffectsAccounting,
                   allows_counterparty_optional AS AllowsCounterpartyOptional
            FROM document_types
            ORDER BY code
            """);
        return rows.AsList();
    }

    /// <summary>
    /// Lists every series, active or not, ordered by document type and then by id.
    /// </summary>
    public async Task<IReadOnlyCollection<DocumentSeriesItem>> GetDocumentSeriesAsync()
    {
        await using var connection = _db.Open();
        var rows = await connection.QueryAsync<DocumentSeriesItem>(
            """
            SELECT id,
                   document_type_code AS DocumentTypeCode,
                   name,
                   prefix,
                   period_kind AS PeriodKind,
                   sequence_padding AS SequencePadding,
                   current_year AS CurrentYear,
                   site_code AS SiteCode,
                   is_active AS IsActive
            FROM document_series
            ORDER BY document_type_code, id
            """);
        return rows.AsList();
    }

    /// <summary>
    /// Returns a read-only view of a document, or null when it does not exist, loaded with no
    /// transaction. The counterparty kind is reported as supplier for every document.
    /// </summary>
    public async Task<DocumentSnapshot?> GetDocumentAsync(long documentId)
    {
        await using var connection = _db.Open();
        var aggregate = await LoadPurchaseAggregateAsync(connection, null, documentId);
        if (aggregate is null)
        {
            return null;
        }

        // The snapshot lines leave out the line id, tracking flags, serial gross amount, supplier
        // lot code, notes and serial units that the aggregate holds.
        return new DocumentSnapshot(
            aggregate.DocumentId,
            aggregate.DocumentTypeCode,
            aggregate.DocumentTypeName,
            aggregate.Status,
            aggregate.DraftNumber,
            aggregate.OfficialNumber,
            aggregate.DocumentDate,
            aggregate.PostingDate,
            "supplier",
            aggregate.CounterpartySnapshotJson,
            aggregate.LegalSnapshotJson,
            aggregate.PurchaseOrderId,
            aggregate.PurchaseOrderNumber,
            aggregate.SupplierId,
            aggregate.SupplierName,
            aggregate.SupplierInvoiceReference,
            aggregate.PaymentStatus,
            aggregate.PaymentMethod,
            aggregate.PaidAmount,
            aggregate.Notes,
            aggregate.Lines.Select(x => new DocumentSnapshotLine(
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
                x.ExpiresAt,
                x.DiscountMode,
                x.DiscountValue,
                x.LineDiscountAmount,
                x.LineGlobalDiscountAmount)).ToArray(),
            aggregate.CorrectionStatus,
            aggregate.CorrectedByDocumentId,
            aggregate.GlobalDiscountMode,
            aggregate.GlobalDiscountValue,
            aggregate.GlobalDiscountAmount);
    }

    /// <summary>
    /// Returns the status history oldest first, with rows that share changed_at ordered by id. An
    /// unknown document gives an empty list.
    /// </summary>
    public async Task<IReadOnlyCollection<DocumentHistoryItem>> GetDocumentHistoryAsync(long documentId)
    {
        await using var connection = _db.Open();
        var rows = await connection.QueryAsync<DocumentHistoryItem>(
            """
            SELECT id,
                   from_status AS FromStatus,
                   to_status AS ToStatus,
                   changed_by_user_id AS ChangedByUserId,
                   changed_at AS ChangedAt,
                   notes
            FROM document_status_history
            WHERE document_id = @DocumentId
            ORDER BY changed_at, id
            """,
            new { DocumentId = documentId });
        return rows.AsList();
    }

    /// <summary>
    /// Moves a draft to validated. It reloads the draft, re-runs the draft validation on the stored
    /// data, builds compliance snapshots and reserves the official number. It then writes that
    /// number to both the document and its purchase order.
    /// </summary>
    public async Task<DocumentTransitionResult> ValidateDocumentAsync(long documentId, long? userId)
    {
        await using var connection = _db.Open();
        await using var transaction = await connection.BeginTransactionAsync();

        var aggregate = await LoadPurchaseAggregateAsync(connection, transaction, documentId)
            ?? throw new InvalidOperationException("document_not_found");

        // Only status draft is accepted. A missing document has already failed with
        // document_not_found.
        if (aggregate.Status != "draft")
        {
            throw new InvalidOperationException("invalid_document_status");
        }

        var docType = await LoadDocumentTypeAsync(connection, transaction, aggregate.DocumentTypeCode);
        // Product rows are rebuilt from the stored lines instead of the products table, with
        // CanBePurchased fixed to true. The purchasable flag is therefore not checked again at
        // validation. Tracking flags come from the products join in the aggregate query.
        var productRows = aggregate.Lines
            .Where(x => x.ProductId.HasValue)
            .ToDictionary(
                x => x.ProductId!.Value,
                x => new PurchaseProductValidationRow(
                    x.ProductId!.Value,
                    x.ProductName,
                    x.TrackByLot,
                    x.TrackingMode,
                    true));

        // Stored lines are turned back into PurchaseDraftLineRequest records, including serial
        // units and discount mode and value, so that ValidateDraft checks the persisted data.
        var validationLines = aggregate.Lines
            .Select(x => new PurchaseDraftLineRequest(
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
                x.SerialUnits,
                x.DiscountMode,
                x.DiscountValue)).ToArray();

        var validationProductRows = (IReadOnlyDictionary<long, PurchaseProductValidationRow>)productRows;

        // Precision is loaded for this document id rather than from the current policy used for
        // new drafts.
        var precision = await DocumentRoundingPolicy.LoadDocumentAsync(connection, transaction, documentId);

        PurchaseValidationService.ValidateDraft(
            aggregate.DocumentTypeCode,
            docType.AllowsCounterpartyOptional,
            aggregate.SupplierId,
            aggregate.SupplierName,
            aggregate.SupplierInvoiceReference,
            aggregate.PaymentStatus,
            aggregate.PaymentMethod,
            aggregate.PaidAmount,
            validationLines,
            validationProductRows,
            new FiscalCalculationPolicy(precision),
            aggregate.GlobalDiscountMode,
            aggregate.GlobalDiscountValue);

        // Builds the snapshots that replace the draft-time ones. If either JSON value is null, the
        // COALESCE below keeps the stored snapshot.
        var complianceSnapshot = await _compliance.BuildValidationSnapshotsAsync(
            connection,
            transaction,
            aggregate.DocumentTypeCode,
            aggregate.SupplierId,
            aggregate.SupplierInvoiceReference);

        // The number is reserved for the type and the document date, and only after every check
        // above has passed.
        var officialNumber = await _numbering.ReserveOfficialNumberAsync(
            connection,
            transaction,
            aggregate.DocumentTypeCode,
            aggregate.DocumentDate);

        // series_id comes from the active document_series row of the same type, which is joined in
        // the FROM clause together with the document id condition.
        await connection.ExecuteAsync(
            """
            UPDATE documents
            SET official_number = @OfficialNumber,
                counterparty_snapshot = COALESCE(CAST(@CounterpartySnapshot AS jsonb), counterparty_snapshot),
                legal_snapshot = COALESCE(CAST(@LegalSnapshot AS jsonb), legal_snapshot),
                status = 'validated',
                validated_at = now(),
                validated_by_user_id = @ValidatedByUserId,
                updated_at = now(),
                series_id = ds.id
            FROM document_series ds
            WHERE documents.id = @DocumentId
              AND ds.document_type_code = documents.document_type_code
              AND ds.is_active = TRUE
            """,
            new
            {
                DocumentId = documentId,
                OfficialNumber = officialNumber,
                CounterpartySnapshot = complianceSnapshot.CounterpartySnapshotJson,
                LegalSnapshot = complianceSnapshot.LegalSnapshotJson,
                ValidatedByUserId = userId
            },
            transaction: transaction);

        // The purchase order's draft number is replaced with the official one, so both rows carry
        // the same number from here on.
        await connection.ExecuteAsync(
            """
            UPDATE purchase_orders
            SET document_number = @OfficialNumber,
                status = 'validated'
            WHERE document_id = @DocumentId
            """,
            new { DocumentId = documentId, OfficialNumber = officialNumber },
            transaction: transaction);

        await WriteHistoryAsync(connection, transaction, documentId, "draft", "validated", userId, "validated");
        await WriteAuditAsync(connection, transaction, userId, "documents.validated", "documents", documentId.ToString());
        await transaction.CommitAsync();

        return new DocumentTransitionResult(documentId, "validated", officialNumber);
    }

    /// <summary>
    /// Posts a validated document in one transaction. If a correction link points at a source
    /// document, the source is first reversed by a credit note. Stock is then received when the
    /// type affects stock, and supplier accounting is booked for invoices and receipts with a
    /// supplier. Any correction credit is settled against the new document, and both rows are
    /// marked posted. An exception before the commit also rolls back the credit note.
    /// </summary>
    public async Task<DocumentTransitionResult> PostDocumentAsync(long documentId, long? userId)
    {
        PurchaseDocumentAggregate aggregate;
        decimal precision;
        await using var connection = _db.Open();
        await using var transaction = await connection.BeginTransactionAsync();

        aggregate = await LoadPurchaseAggregateAsync(connection, transaction, documentId)
                                ?? throw new InvalidOperationException("document_not_found");
        if (aggregate.Status != "validated")
        {
            throw new InvalidOperationException("invalid_document_status");
        }

        precision = await DocumentRoundingPolicy.LoadDocumentAsync(connection, transaction, documentId);
        var fiscalPolicy = new FiscalCalculationPolicy(precision);

        // The source is found through the correction link written at draft time. Without a link,
        // the document posts as an ordinary purchase.
        var sourceDocId = await connection.ExecuteScalarAsync<long?>(
            """
            SELECT source_document_id
            FROM document_links
            WHERE target_document_id = @DocumentId
              AND link_type = 'correction'
            LIMIT 1
            """,
            new { DocumentId = documentId },
            transaction: transaction);

        var isCorrection = sourceDocId.HasValue;
        long? creditNoteId = null;
        // Lots whose balance was pre-incremented for a correction and need rollback after receiving
        var preAddedLots = new List<(long LotId, decimal Qty)>();

        if (sourceDocId.HasValue)
        {
            // FOR UPDATE locks the source row, so a second post that corrects the same source
            // waits here and then sees the updated status.
            var sourceRow = await connection.QuerySingleOrDefaultAsync(
                """
                SELECT id, correction_status, official_number
                FROM documents
                WHERE id = @SourceDocId
                FOR UPDATE
                """,
                new { SourceDocId = sourceDocId.Value },
                transaction: transaction);

            if (sourceRow is null)
            {
                throw new InvalidOperationException("source_purchase_document_not_found");
            }

            // A source whose correction_status is no longer none fails with
            // document_already_corrected, even though the link exists.
            if (sourceRow.correction_status != "none")
            {
                throw new InvalidOperationException("document_already_corrected");
            }

            // The inner join to products leaves lines without a product out of the credit note.
            // lot_id is the lot stored on each source line when that line was posted.
            var sourceLines = await connection.QueryAsync(
                """
                SELECT pol.id, pol.quantity, p.tracking_mode, pol.lot_id
                FROM purchase_order_lines pol
                JOIN purchase_orders po ON po.id = pol.purchase_order_id
                JOIN products p ON p.id = pol.product_id
                WHERE po.document_id = @SourceDocId
                """,
                new { SourceDocId = sourceDocId.Value },
                transaction: transaction);

            // Pre-add returned stock to lot balance while we hold the transaction
            foreach (var line in sourceLines)
            {
                // A source line with a lot has its quantity added to the lot balance and recorded
                // in preAddedLots. The same amount is subtracted after receiving, so these manual
                // changes net to zero. In between, the credit note posts against the raised
                // balance: lot 5 holding 3 with a source quantity of 2 stands at 5 when the credit
                // note posts.
                if (line.lot_id is not null)
                {
                    var lotId = (long)line.lot_id;
                    var qty = (decimal)line.quantity;
                    // Lock the balance row and increment manually
                    await connection.ExecuteScalarAsync<decimal?>(
                        "SELECT quantity_on_hand FROM inventory_lot_balances WHERE lot_id = @LotId FOR UPDATE",
                        new { LotId = lotId },
                        transaction: transaction);
                    // The SELECT above only takes the row lock; its result is discarded. A lot
                    // without a balance row updates nothing here, is still recorded, and its later
                    // subtraction likewise updates nothing.
                    await connection.ExecuteAsync(
                        """
                        UPDATE inventory_lot_balances
                        SET quantity_on_hand = quantity_on_hand + @Quantity,
                            updated_at = now()
                        WHERE lot_id = @LotId
                        """,
                        new { LotId = lotId, Quantity = qty },
                        transaction: transaction);
                    preAddedLots.Add((lotId, qty));
                }
            }

            // Each source line becomes a credit note line for its full quantity. Serial-tracked
            // lines also list every product_serial_units id created from that purchase line, while
            // other lines pass null.
            var creditNoteLines = new List<PurchaseCreditNoteLineRequest>();
            foreach (var line in sourceLines)
            {
                long[]? serialIds = null;
                if (line.tracking_mode == "serial" || line.tracking_mode == "lot_serial")
                {
                    var sIds = await connection.QueryAsync<long>(
                        "SELECT id\r\nFROM product_serial_units\r\nWHERE purchase_line_id = @PurchaseLineId",
                        new { PurchaseLineId = (long)line.id }, transaction: transaction);
                    serialIds = sIds.ToArray();
                }

                creditNoteLines.Add(new PurchaseCreditNoteLineRequest((long)line.id, (decimal)line.quantity, serialIds));
            }

            // The credit note takes the correcting document's date and the reason Correction.
            var creditNoteRequest = new PurchaseCreditNoteCreateRequest(
                sourceDocId.Value,
                aggregate.DocumentDate,
                "Correction",
                creditNoteLines);

            // The credit note posts inside this transaction, and its document id is kept for the
            // settlement after accounting.
            var creditNoteResult = await _purchaseCreditNotes.PostInternalAsync(connection, transaction, creditNoteRequest, userId, true);
            creditNoteId = creditNoteResult.DocumentId;

            // Records the source as corrected by the credit note, with a note such as
            // corrected_by_document:87 for credit note 87.
            await DocumentReversal.MarkReversedAsync(connection, transaction, sourceDocId.Value, creditNoteId.Value, userId, "corrected", $"corrected_by_document:{creditNoteId.Value}");
        }

        // Stock moves only for types whose AffectsStock flag is set, and lines without a product
        // are skipped.
        var docType = await LoadDocumentTypeAsync(connection, transaction, aggregate.DocumentTypeCode);
        if (docType.AffectsStock)
        {
            foreach (var line in aggregate.Lines)
            {
                if (!line.ProductId.HasValue)
                {
                    continue;
                }

                // Serial modes store the returned lot on the line and then register the line's
                // serial units against that lot. isCorrection tells the tracking service whether
                // this document came from a correction. This branch leaves product prices
                // unchanged.
                if (line.TrackingMode == "serial" || line.TrackingMode == "lot_serial")
                {
                    // The lot flag here comes from the tracking mode, not from TrackByLot:
                    // lot_serial passes true and serial passes false.
                    var lotId = await _inventoryMutation.ReceiveAsync(
                        connection,
                        transaction,
                        line.ProductId.Value,
                        line.TrackingMode == "lot_serial",
                        line.Quantity,
                        line.UnitCost,
                        "purchase_order_line",
                        line.LineId.ToString(),
                        userId,
                        line.LotCode,
                        line.SupplierLotCode,
                        line.ExpiresAt,
                        line.Notes);

                    // The lot_id stored on the line is what a later correction of this document
                    // reads as the lot to adjust.
                    await connection.ExecuteAsync(
                        """
                        UPDATE purchase_order_lines
                        SET lot_id = @LotId
                        WHERE id = @LineId
                        """,
                        new { LotId = lotId, LineId = line.LineId },
                        transaction: transaction);

                    await _inventoryTracking.RegisterPurchaseLineSerialsAsync(
                        connection,
                        transaction,
                        line.ProductId.Value,
                        aggregate.SupplierId,
                        lotId,
                        documentId,
                        line.LineId,
                        line.SerialUnits.Select(x => new SerialUnitRegistrationItem(
                            x.Imei,
                            x.SerialNumber,
                            x.ConditionCode,
                            x.ConditionNotes,
                            x.PurchasePrice,
                            x.PlannedSalePrice,
                            x.Notes)).ToArray(),
                        userId,
                        isCorrection);
                }
                else
                {
                    // Other lines use the product's TrackByLot flag. The line id passed as text
                    // lets each stock movement point back to its purchase line.
                    var lotId = await _inventoryMutation.ReceiveAsync(
                        connection,
                        transaction,
                        line.ProductId.Value,
                        line.TrackByLot,
                        line.Quantity,
                        line.UnitCost,
                        "purchase_order_line",
                        line.LineId.ToString(),
                        userId,
                        line.LotCode,
                        line.SupplierLotCode,
                        line.ExpiresAt,
                        line.Notes);

                    await connection.ExecuteAsync(
                        """
                        UPDATE purchase_order_lines
                        SET lot_id = @LotId
                        WHERE id = @LineId
                        """,
                        new { LotId = lotId, LineId = line.LineId },
                        transaction: transaction);
                    // Non-serial lines overwrite the product's purchase and sale prices with this
                    // line's values. When several lines share a product, the last in line-id order
                    // wins.
                    await connection.ExecuteAsync(
                        """
                        UPDATE products
                        SET purchase_price = @UnitCost,
                            sale_price = @SalePrice,
                            updated_at = now()
                        WHERE id = @ProductId
                        """,
                        new
                        {
                            ProductId = line.ProductId.Value,
                            UnitCost = line.UnitCost,
                            line.SalePrice
                        },
                        transaction: transaction);
                }
            }
        }

        // Takes back the quantities added before the credit note, now that receiving has run. It
        // runs whether or not the type affects stock.
        foreach (var (lotId, qty) in preAddedLots)
        {
            await connection.ExecuteAsync(
                """
                UPDATE inventory_lot_balances
                SET quantity_on_hand = quantity_on_hand - @Quantity,
                    updated_at = now()
                WHERE lot_id = @LotId
                """,
                new { LotId = lotId, Quantity = qty },
                transaction: transaction);
        }

        // Payment checks and accounting apply only to purchase invoices and receipts with a
        // supplier. Purchase orders and documents without a supplier go straight to the status
        // update.
        if (aggregate.DocumentTypeCode is "purchase_invoice" or "purchase_receipt" && aggregate.SupplierId.HasValue)
        {
            precision = fiscalPolicy.RoundingPrecision;
            // Totals are recomputed from stored amounts. Gross is the serial gross amount when
            // present, else quantity times unit cost (3 × 12.50 = 37.50), rounded to the document
            // precision. The stored line and global discount shares and the tax rate complete each
            // input, and the last argument flags purchase_invoice.
            var postingLines = aggregate.Lines
                .Select(x => new StoredLineInput(
                    LineMoneyMath.Round(x.SerialGrossAmount ?? x.Quantity * x.UnitCost, precision),
                    x.LineDiscountAmount,
                    x.LineGlobalDiscountAmount,
                    x.TaxRate,
                    aggregate.DocumentTypeCode == "purchase_invoice"))
                .ToArray();
            var totals = LineMoneyMath.SumStoredLines(postingLines, precision);
            // The status is trimmed and lower-cased, so ' Paid ' counts as paid, and the paid
            // amount is rounded first. With total T: pending needs 0, partial needs 0 < paid < T,
            // and paid needs exactly T. Any other status, including null, fails. With T = 1000,
            // partial 400 passes, while partial 1000 and paid 999.99 fail.
            var paymentStatus = aggregate.PaymentStatus?.Trim().ToLowerInvariant();
            var purchasePaidAmount = DocumentCalculationService.RoundMoney(aggregate.PaidAmount);

            if (paymentStatus is not ("paid" or "partial" or "pending"))
            {
                throw new InvalidOperationException("invalid_purchase_payment");
            }

            if (paymentStatus == "pending" && purchasePaidAmount != 0m)
            {
                throw new InvalidOperationException("invalid_purchase_payment");
            }

            if (paymentStatus == "partial" && (purchasePaidAmount <= 0m || purchasePaidAmount >= totals.Total))
            {
                throw new InvalidOperationException("invalid_purchase_payment");
            }

            if (paymentStatus == "paid" && purchasePaidAmount != totals.Total)
            {
                throw new InvalidOperationException("invalid_purchase_payment");
            }

            // Invoices and receipts use separate accounting calls with identical arguments:
            // official number, document date, total and paid amount.
            if (aggregate.DocumentTypeCode == "purchase_invoice")
            {
                await _supplierAccounting.PostPurchaseInvoiceAsync(
                    connection,
                    transaction,
                    aggregate.SupplierId.Value,
                    documentId,
                    aggregate.OfficialNumber,
                    aggregate.DocumentDate,
                    totals.Total,
                    purchasePaidAmount,
                    aggregate.PaymentMethod,
                    userId);
            }
            else
            {
                await _supplierAccounting.PostPurchaseReceiptAsync(
                    connection,
                    transaction,
                    aggregate.SupplierId.Value,
                    documentId,
                    aggregate.OfficialNumber,
                    aggregate.DocumentDate,
                    totals.Total,
                    purchasePaidAmount,
                    aggregate.PaymentMethod,
                    userId);
            }

            // Auto-settle credit notes against this invoice
            if (sourceDocId.HasValue && creditNoteId.HasValue)
            {
                // The credit note's total is the sum of report_purchase_line_totals over its
                // purchase order lines, or 0 when it has none.
                var creditNoteTotal = await connection.QuerySingleAsync<decimal>(
                    """
                    SELECT COALESCE(SUM(t.line_total), 0)
                    FROM purchase_orders po JOIN documents d ON d.id = po.document_id
                    CROSS JOIN LATERAL report_purchase_line_totals(d.document_type_code, po.id) t
                    WHERE po.document_id = @CreditNoteId
                    """,
                    new { CreditNoteId = creditNoteId.Value },
                    transaction: transaction);

                // Only the smaller of the credit total and the document total is settled. A 1200
                // credit against a 1000 invoice settles 1000, and a zero credit settles nothing.
                var settleAmount = Math.Min(creditNoteTotal, totals.Total);
                if (settleAmount > 0m)
                {
                    await _settlements.AutoSettleSupplierCreditToDocumentAsync(
                        connection,
                        transaction,
                        aggregate.SupplierId.Value,
                        documentId,
                        creditNoteId.Value,
                        settleAmount,
                        "credit_note_to_document",
                        userId);
                }
            }
        }

        // posting_date keeps any value already set and otherwise takes the current time, while
        // posted_at is always set to the current time.
        await connection.ExecuteAsync(
            """
            UPDATE documents
            SET status = 'posted',
                posting_date = COALESCE(posting_date, now()),
                posted_at = now(),
                posted_by_user_id = @PostedByUserId,
                updated_at = now()
            WHERE id = @DocumentId
            """,
            new { DocumentId = documentId, PostedByUserId = userId },
            transaction: transaction);

        // A purchase order becomes ordered and every other type becomes received. The status is
        // set even when no stock moved.
        await connection.ExecuteAsync(
            """
            UPDATE purchase_orders
            SET status = @Status
            WHERE document_id = @DocumentId
            """,
            new { DocumentId = documentId, Status = docType.Code == "purchase_order" ? "ordered" : "received" },
            transaction: transaction);

        await WriteHistoryAsync(connection, transaction, documentId, "validated", "posted", userId, "posted");
        await WriteAuditAsync(connection, transaction, userId, "documents.posted", "documents", documentId.ToString());
        await transaction.CommitAsync();

        // The result carries the official number reserved at validation; posting reserves none.
        return new DocumentTransitionResult(documentId, "posted", aggregate.OfficialNumber);
    }

    /// <summary>
    /// Cancels a document in any status other than posted or cancelled, which in this class means
    /// draft or validated. Both the document and its purchase order become cancelled, and history
    /// records the real previous status. A cancelled order is ignored by the duplicate supplier
    /// invoice check, so its reference can be used again.
    /// </summary>
    public async Task<DocumentTransitionResult> CancelDocumentAsync(long documentId, long? userId)
    {
        await using var connection = _db.Open();
        await using var transaction = await connection.BeginTransactionAsync();

        var aggregate = await LoadPurchaseAggregateAsync(connection, transaction, documentId)
                         ?? throw new InvalidOperationException("document_not_found");

        // Posted documents are refused with their own code. The correction flow in
        // PostDocumentAsync reverses them through a credit note instead.
        if (aggregate.Status == "posted")
        {
            throw new InvalidOperationException("posted_documents_cannot_be_cancelled");
        }
        if (aggregate.Status == "cancelled")
        {
            throw new InvalidOperationException("invalid_document_status");
        }

        await connection.ExecuteAsync(
            """
            UPDATE documents
            SET status = 'cancelled',
                cancelled_at = now(),
                cancelled_by_user_id = @CancelledByUserId,
                updated_at = now()
            WHERE id = @DocumentId
            """,
            new { DocumentId = documentId, CancelledByUserId = userId },
            transaction: transaction);

        await connection.ExecuteAsync(
            """
            UPDATE purchase_orders
            SET status = 'cancelled'
            WHERE document_id = @DocumentId
            """,
            new { DocumentId = documentId },
            transaction: transaction);

        await WriteHistoryAsync(connection, transaction, documentId, aggregate.Status, "cancelled", userId, "cancelled");
        await WriteAuditAsync(connection, transaction, userId, "documents.cancelled", "documents", documentId.ToString());
        await transaction.CommitAsync();

        return new DocumentTransitionResult(documentId, "cancelled", aggregate.OfficialNumber);
    }

    /// <summary>
    /// Holds the active legal profile. Its property names become the keys of the legal snapshot
    /// JSON. When no profile is active, a new instance is serialized with LegalName empty and every
    /// other property null.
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
    /// Holds a document joined with its purchase order, filled by LoadPurchaseAggregateAsync. Lines
    /// are assigned afterwards from a separate query. The initializers give the values of
    /// properties that no query fills, such as an empty Lines array.
    /// </summary>
    private sealed class PurchaseDocumentAggregate
    {
        public long DocumentId { get; set; }
        public string DocumentTypeCode { get; set; } = "";
        public string DocumentTypeName { get; set; } = "";
        public string Status { get; set; } = "";
        public string DraftNumber { get; set; } = "";
        public string? OfficialNumber { get; set; }
        public DateTimeOffset DocumentDate { get; set; }
        public DateTimeOffset? PostingDate { get; set; }
        public string CounterpartySnapshotJson { get; set; } = "{}";
        public string LegalSnapshotJson { get; set; } = "{}";
        public long? PurchaseOrderId { get; set; }
        public string? PurchaseOrderNumber { get; set; }
        public long? SupplierId { get; set; }
        public string? SupplierName { get; set; }
        public string? SupplierInvoiceReference { get; set; }
        public string PaymentStatus { get; set; } = "pending";
        public string? PaymentMethod { get; set; }
        public decimal PaidAmount { get; set; }
        public string? Notes { get; set; }
        public string CorrectionStatus { get; set; } = "none";
        public long? CorrectedByDocumentId { get; set; }
        public IReadOnlyCollection<PurchaseDocumentLineRow> Lines { get; set; } = Array.Empty<PurchaseDocumentLineRow>();
        public string GlobalDiscountMode { get; set; } = "none";
        public decimal GlobalDiscountValue { get; set; }
        public decimal GlobalDiscountAmount { get; set; }
    }

    /// <summary>
    /// Holds one purchase line with the product's tracking data. TaxRate is 0 for every type but
    /// purchase_invoice, and SerialUnits is attached after loading.
    /// </summary>
    private sealed class PurchaseDocumentLineRow
    {
        public long LineId { get; set; }
        public long? ProductId { get; set; }
        public string ProductSku { get; set; } = "";
        public string ProductName { get; set; } = "";
        public string UnitCode { get; set; } = "pcs";
        public bool TrackByLot { get; set; }
        public string TrackingMode { get; set; } = "none";
        public decimal Quantity { get; set; }
        public decimal UnitCost { get; set; }
        public decimal? SerialGrossAmount { get; set; }
        public decimal SalePrice { get; set; }
        public decimal DiscountPercent { get; set; }
        public string DiscountMode { get; set; } = "percent";
        public decimal DiscountValue { get; set; }
        public decimal LineDiscountAmount { get; set; } = 0;
        public decimal LineGlobalDiscountAmount { get; set; } = 0;
        public decimal TaxRate { get; set; }
        public string? LotCode { get; set; }
        public string? SupplierLotCode { get; set; }
        public DateTimeOffset? ExpiresAt { get; set; }
        public string? Notes { get; set; }
        public IReadOnlyCollection<PurchaseDraftLineSerialRequest> SerialUnits { get; set; } = Array.Empty<PurchaseDraftLineSerialRequest>();
    }

    /// <summary>
    /// Holds one flat serial row keyed by its purchase line. Rows are regrouped per line into
    /// PurchaseDraftLineSerialRequest records.
    /// </summary>
    private sealed class PurchaseLineSerialRow
    {
        public long PurchaseOrderLineId { get; set; }
        public string Imei { get; set; } = "";
        public string? SerialNumber { get; set; }
        public string ConditionCode { get; set; } = "good";
        public string? ConditionNotes { get; set; }
        public decimal PurchasePrice { get; set; }
        public decimal PlannedSalePrice { get; set; }
        public string? Notes { get; set; }
    }

    /// <summary>
    /// Holds the supplier columns that the draft's active check and counterparty snapshot read.
    /// </summary>
    private sealed class SupplierReferenceRow
    {
        public long Id { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string? LegalForm { get; set; }
        public string? ActivityNature { get; set; }
        public string? Rc { get; set; }
        public string? Nif { get; set; }
        public string? Nis { get; set; }
        public bool IsActive { get; set; }
    }
}
