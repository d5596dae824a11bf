/*
 * Tracks individually identified stock units, keyed by IMEI, through registration from a purchase
 * line, condition changes, sale, customer return and return to the supplier. Read and search calls
 * are forwarded unchanged to SerialUnitQueries, which is built over the same Db. Each state change
 * reads or locks the unit row, checks its product, status and source links, updates
 * product_serial_units and appends a matching row to product_serial_events through
 * WriteEventAsync, all in one transaction. UpdateConditionAsync and RegisterPurchaseSerialsAsync
 * open and commit their own transaction. The other mutating methods run on a connection and
 * transaction supplied by the caller, who must commit.
 */
using Dapper;
using GarviLio.Pro.Api.Data;
using GarviLio.Pro.Core.Lists;
using Npgsql;
using System.Data;

namespace GarviLio.Pro.Api.Inventory;

/// <summary>
/// Holds no per-call state: each method opens or receives its own connection, so the only shared
/// members are the Db, the query helper and the static condition set.
/// </summary>
public sealed class InventoryTrackingService
{
    private readonly Db _db;
    private readonly SerialUnitQueries _queries;
    /// <summary>
    /// Accepted condition codes. Lookup ignores case, but NormalizeCondition lowercases first, so
    /// the codes written by this class are always the lowercase forms listed here.
    /// </summary>
    private static readonly HashSet<string> ValidConditions = new(StringComparer.OrdinalIgnoreCase)
    {
        "new", "good", "average", "damaged", "refurbished", "unknown"
    };

    public InventoryTrackingService(Db db)
    {
        _db = db;
        // The query helper gets the same Db, so reads and writes go to one database.
        _queries = new SerialUnitQueries(db);
    }

    /// <summary>
    /// Pure pass-through; the filtering of available units and the use of limit are decided in
    /// SerialUnitQueries.
    /// </summary>
    public Task<IReadOnlyCollection<SerialUnitListItem>> SearchAvailableSerialsAsync(
        long productId,
        string? search,
        int limit = 100)
        => _queries.SearchAvailableSerialsAsync(productId, search, limit);

    /// <summary>
    /// excludedIds is handed through untouched, for example to keep units already picked on a
    /// document out of the page.
    /// </summary>
    public Task<ReadPage<SerialUnitListItem>> SearchAvailableSerialsPageAsync(
        long productId,
        string? search,
        GridReadQuery query,
        CancellationToken ct = default,
        IReadOnlyList<long>? excludedIds = null)
        => _queries.SearchAvailablePageAsync(productId, search, query, ct, excludedIds);

    /// <summary>
    /// status and searchMode are passed as given; this class does not validate them.
    /// </summary>
    public Task<IReadOnlyCollection<SerialUnitListItem>> SearchSerialsAsync(
        string? search,
        string? status,
        int limit = 200,
        string? searchMode = null)
        => _queries.SearchSerialsAsync(search, status, limit, searchMode);

    public Task<ReadPage<SerialUnitListItem>> SearchSerialsPageAsync(
        string? search,
        string? status,
        GridReadQuery query,
        string? searchMode = null,
        CancellationToken cancellationToken = default)
        => _queries.SearchSerialsPageAsync(search, status, query, searchMode, cancellationToken);

    public Task<SerialUnitListItem?> GetSerialAsync(long id)
    {
        // Also used after commits below to return the current state of units just written.
        return _queries.GetSerialAsync(id);
    }

    /// <summary>
    /// Normalizes the code before opening a connection, so an invalid code fails without touching
    /// the database. The row is then locked with FOR UPDATE so its status cannot change between the
    /// sold check and the update.
    /// </summary>
    public async Task<SerialUnitListItem?> UpdateConditionAsync(
        long id,
        UpdateSerialConditionRequest request,
        long? userId)
    {
        var condition = NormalizeCondition(request.ConditionCode);
        var notes = string.IsNullOrWhiteSpace(request.ConditionNotes)
            ? null
            : request.ConditionNotes.Trim();
        // Both are disposed when the method exits; if anything throws before CommitAsync,
        // disposing the open transaction rolls it back.
        await using var connection = _db.Open();
        await using var transaction = await connection.BeginTransactionAsync();
        var current = await connection.QuerySingleOrDefaultAsync<SerialConditionRow>(
            """
            SELECT status,
                   condition_code AS ConditionCode
            FROM product_serial_units
            WHERE id = @Id
            FOR UPDATE
            """,
            new { Id = id },
            transaction);
        // A missing id is reported by exception rather than by returning null.
        if (current is null) throw new InvalidOperationException("serial_unit_not_found");
        // Sold is the only status that blocks the change; any other status may be re-graded.
        if (current.Status == "sold")
            throw new InvalidOperationException("sold_serial_unit_cannot_change_condition");

        await connection.ExecuteAsync(
            """
            UPDATE product_serial_units
            SET condition_code = @ConditionCode,
                condition_notes = @ConditionNotes,
                updated_at = now()
            WHERE id = @Id
            """,
            new { Id = id, ConditionCode = condition, ConditionNotes = notes },
            transaction);
        // Status is passed as both from and to, since only the condition changes. The note records
        // the transition, such as good->damaged, or, when the code is unchanged, the trimmed user
        // notes (good to good with notes 'scratch' stores 'scratch').
        await WriteEventAsync(
            connection, transaction, id, "condition_changed",
            current.Status, current.Status, null, null, userId,
            current.ConditionCode == condition ? notes : $"{current.ConditionCode}->{condition}");
        await transaction.CommitAsync();
        // Read after commit so the returned item reflects the update.
        return await GetSerialAsync(id);
    }

    /// <summary>
    /// Blank or null input defaults to good; other input is trimmed and lowercased before the
    /// lookup. For example, ' Damaged ' becomes damaged, while 'broken' throws
    /// invalid_serial_condition.
    /// </summary>
    private static string NormalizeCondition(string? value)
    {
        var condition = string.IsNullOrWhiteSpace(value)
            ? "good"
            : value.Trim().ToLowerInvariant();
        if (!ValidConditions.Contains(condition))
            throw new InvalidOperationException("invalid_serial_condition");
        return condition;
    }

    /// <summary>
    /// Receives the two locked columns; the SQL alias ConditionCode maps condition_code onto the
    /// property.
    /// </summary>
    private sealed class SerialConditionRow
    {
        public string Status { get; set; } = "";
        public string ConditionCode { get; set; } = "";
    }

    /// <summary>
    /// Appends one audit row per state change. It runs on the caller's transaction, so the event
    /// commits or rolls back together with the change it describes.
    /// </summary>
    private static Task WriteEventAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long serialUnitId,
        string eventType,
        string? fromStatus,
        string toStatus,
        long? documentId,
        long? documentLineId,
        long? userId,
        string? notes)
    {
        return connection.ExecuteAsync(
            """
            INSERT INTO product_serial_events (
                serial_unit_id,
                event_type,
                from_status,
                to_status,
                document_id,
                document_line_id,
                notes,
                created_by_user_id
            )
            VALUES (
                @SerialUnitId,
                @EventType,
                @FromStatus,
                @ToStatus,
                @DocumentId,
                @DocumentLineId,
                @Notes,
                @CreatedByUserId
            )
            """,
            new
            {
                SerialUnitId = serialUnitId,
                EventType = eventType,
                FromStatus = fromStatus,
                ToStatus = toStatus,
                DocumentId = documentId,
                DocumentLineId = documentLineId,
                Notes = notes,
                CreatedByUserId = userId,
            },
            transaction);
    }

    /// <summary>
    /// Registers new units for a standalone request in its own transaction. Input is normalized
    /// first. The product must then exist and be in serial or lot_serial mode, and an optional
    /// supplier must be active. The referenced purchase line must belong to a posted receipt or
    /// invoice for the same product, with a whole quantity equal to the number of units.
    /// </summary>
    public async Task<IReadOnlyCollection<SerialUnitListItem>> RegisterPurchaseSerialsAsync(
        RegisterSerialUnitsRequest request,
        long? userId)
    {
        // Normalizing before the connection opens means malformed input fails without any database
        // round trip.
        var units = NormalizeRegistration(request);

        await using var connection = _db.Open();
        await using var transaction = await connection.BeginTransactionAsync();
        var trackingMode = await connection.ExecuteScalarAsync<string?>(
            """
            SELECT tracking_mode
            FROM products
            WHERE id = @ProductId
            LIMIT 1
            """,
            new { request.ProductId },
            transaction);
        // Dapper returns null both when no row exists and when tracking_mode is NULL, so both
        // cases report product_not_found.
        if (trackingMode is null)
            throw new InvalidOperationException("product_not_found");
        // Products in any other tracking mode carry no individual units and are refused.
        if (trackingMode is not ("serial" or "lot_serial"))
            throw new InvalidOperationException("product_not_serial_tracked");

        // The supplier check runs only when a supplier is given; an inactive supplier counts as
        // missing.
        if (request.SupplierId is not null)
        {
            var supplierExists = await connection.ExecuteScalarAsync<bool>(
                "SELECT EXISTS (SELECT 1 FROM suppliers WHERE id = @SupplierId AND is_active = TRUE)",
                new { request.SupplierId },
                transaction);
            if (!supplierExists)
                throw new InvalidOperationException("supplier_not_found");
        }

        // Both the document and the line are required, so every unit registered here is tied to a
        // purchase source.
        if (request.PurchaseDocumentId is null || request.PurchaseLineId is null)
            throw new InvalidOperationException("serial_purchase_source_required");

        // The line is reached through its purchase order and document and must match both ids, so
        // a line id from another document is not found.
        var purchaseLine = await connection.QuerySingleOrDefaultAsync<SerialPurchaseSourceRow>(
            """
            SELECT d.id AS DocumentId,
                   d.document_type_code AS DocumentTypeCode,
                   d.status AS DocumentStatus,
                   pol.id AS LineId,
                   pol.product_id AS ProductId,
                   pol.quantity AS Quantity
            FROM purchase_order_lines pol
            JOIN purchase_orders po ON po.id = pol.purchase_order_id
            JOIN documents d ON d.id = po.document_id
            WHERE d.id = @DocumentId
              AND pol.id = @LineId
            LIMIT 1
            """,
            new
            {
                DocumentId = request.PurchaseDocumentId.Value,
                LineId = request.PurchaseLineId.Value,
            },
            transaction);
        if (purchaseLine is null)
            throw new InvalidOperationException("purchase_line_not_found");
        if (purchaseLine.ProductId != request.ProductId)
            throw new InvalidOperationException("purchase_line_product_mismatch");
        // This path accepts only documents with status posted, while
        // RegisterPurchaseLineSerialsAsync requires validated.
        if (purchaseLine.DocumentStatus != "posted")
            throw new InvalidOperationException("serial_purchase_document_not_posted");
        if (purchaseLine.DocumentTypeCode is not ("purchase_receipt" or "purchase_invoice"))
            throw new InvalidOperationException("serial_purchase_document_not_stock_effective");
        // The line quantity must be a whole number equal to the unit count. For example, 3.000
        // with three units passes, 2.5 fails the truncation test, and 3 with two units fails the
        // count.
        if (purchaseLine.Quantity != decimal.Truncate(purchaseLine.Quantity)
            || purchaseLine.Quantity != units.Count)
        {
            throw new InvalidOperationException("serial_quantity_mismatch");
        }
        // Lot is null here, and the correction flag keeps its default of false, so every unit goes
        // through the plain insert.
        var createdIds = await InsertSerialUnitsAsync(
            connection,
            transaction,
            request.ProductId,
            request.SupplierId,
            null,
            request.PurchaseDocumentId,
            request.PurchaseLineId,
            units,
            userId);
        await transaction.CommitAsync();

        // Units are re-read one by one after commit, in insertion order. The null-forgiving
        // operator assumes each just-committed id can be read back.
        var results = new List<SerialUnitListItem>(createdIds.Count);
        foreach (var id in createdIds)
        {
            results.Add((await GetSerialAsync(id))!);
        }
        return results;
    }

    /// <summary>
    /// Variant for callers already inside their own transaction: it uses their connection, checks
    /// the same line rules as RegisterPurchaseSerialsAsync without the tracking-mode and supplier
    /// checks, and leaves commit to the caller.
    /// </summary>
    public async Task RegisterPurchaseLineSerialsAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long productId,
        long? supplierId,
        long? lotId,
        long purchaseDocumentId,
        long purchaseLineId,
        IReadOnlyCollection<SerialUnitRegistrationItem> serialUnits,
        long? userId,
        bool isCorrection = false)
    {
        // No expected quantity is passed, so the line quantity is the only count check.
        var units = NormalizeUnits(serialUnits, null);
        var purchaseLine = await connection.QuerySingleOrDefaultAsync<SerialPurchaseSourceRow>(
            """
            SELECT d.id AS DocumentId,
                   d.document_type_code AS DocumentTypeCode,
                   d.status AS DocumentStatus,
                   pol.id AS LineId,
                   pol.product_id AS ProductId,
                   pol.quantity AS Quantity
            FROM purchase_order_lines pol
            JOIN purchase_orders po ON po.id = pol.purchase_order_id
            JOIN documents d ON d.id = po.document_id
            WHERE d.id = @DocumentId
              AND pol.id = @LineId
            LIMIT 1
            """,
            new { DocumentId = purchaseDocumentId, LineId = purchaseLineId },
            transaction);
        if (purchaseLine is null)
            throw new InvalidOperationException("purchase_line_not_found");
        if (purchaseLine.ProductId != productId)
            throw new InvalidOperationException("purchase_line_product_mismatch");
        // Here the document must be in validated status.
        if (purchaseLine.DocumentStatus != "validated")
            throw new InvalidOperationException("serial_purchase_document_not_validated");
        if (purchaseLine.DocumentTypeCode is not ("purchase_receipt" or "purchase_invoice"))
            throw new InvalidOperationException("serial_purchase_document_not_stock_effective");
        if (purchaseLine.Quantity != decimal.Truncate(purchaseLine.Quantity)
            || purchaseLine.Quantity != units.Count)
        {
            throw new InvalidOperationException("serial_quantity_mismatch");
        }

        // With isCorrection set, a unit whose IMEI matches a unit of this product returned to the
        // supplier is reactivated instead of inserted.
        await InsertSerialUnitsAsync(
            connection, transaction, productId, supplierId, lotId,
            purchaseDocumentId, purchaseLineId, units, userId, isCorrection);
    }

    /// <summary>
    /// Joined purchase document and line fields used by both registration paths to validate the
    /// source.
    /// </summary>
    private sealed class SerialPurchaseSourceRow
    {
        public long DocumentId { get; set; }
        public string DocumentTypeCode { get; set; } = "";
        public string DocumentStatus { get; set; } = "";
        public long LineId { get; set; }
        public long ProductId { get; set; }
        public decimal Quantity { get; set; }
    }

    /// <summary>
    /// Adds the request's ExpectedQuantity as an extra count check before the shared normalization.
    /// </summary>
    private static IReadOnlyCollection<NormalizedSerialUnit> NormalizeRegistration(
        RegisterSerialUnitsRequest request)
        => NormalizeUnits(request.Units, request.ExpectedQuantity);

    /// <summary>
    /// Validates and cleans a batch without touching the database. It rejects an empty list, a
    /// count that differs from expectedQuantity when one is given, and negative prices. Blank text
    /// fields become null, condition and IMEI are normalized, and IMEIs repeated within the batch
    /// are refused.
    /// </summary>
    private static IReadOnlyCollection<NormalizedSerialUnit> NormalizeUnits(
        IReadOnlyCollection<SerialUnitRegistrationItem> units,
        int? expectedQuantity)
    {
        if (units.Count == 0)
            throw new InvalidOperationException("serial_units_required");
        if (expectedQuantity.HasValue && expectedQuantity.Value != units.Count)
            throw new InvalidOperationException("serial_quantity_mismatch");
        // Prices are checked both before and after NormalizePrice, so a negative value is refused
        // whether it is supplied or results from normalization.
        if (units.Any(x => x.PurchasePrice < 0 || x.PlannedSalePrice < 0))
            throw new InvalidOperationException("invalid_serial_price");

        // ToArray runs the projection once, so NormalizeImei and NormalizeCondition run, and can
        // throw, here rather than on each later enumeration.
        var normalized = units.Select(x => new NormalizedSerialUnit(
            NormalizeImei(x.Imei),
            string.IsNullOrWhiteSpace(x.SerialNumber) ? null : x.SerialNumber.Trim(),
            NormalizeCondition(x.ConditionCode),
            string.IsNullOrWhiteSpace(x.ConditionNotes) ? null : x.ConditionNotes.Trim(),
            Core.Calculations.SerialLineAmounts.NormalizePrice(x.PurchasePrice),
            Core.Calculations.SerialLineAmounts.NormalizePrice(x.PlannedSalePrice),
            string.IsNullOrWhiteSpace(x.Notes) ? null : x.Notes.Trim())).ToArray();
        if (normalized.Any(x => x.PurchasePrice < 0 || x.PlannedSalePrice < 0))
            throw new InvalidOperationException("invalid_serial_price");
        // IMEIs are already trimmed and uppercased, so 'ab12' and ' AB12 ' collapse to one value
        // and the batch is refused. Clashes with units already stored are handled in
        // InsertSerialUnitsAsync.
        if (normalized.Select(x => x.Imei).Distinct(StringComparer.OrdinalIgnoreCase).Count()
            != normalized.Length)
        {
            throw new InvalidOperationException("duplicate_serial_unit_in_request");
        }
        return normalized;
    }

    /// <summary>
    /// Writes each normalized unit in order and returns the ids in that order. New units start as
    /// available with received_at set to now, and each is followed by a received event.
    /// </summary>
    private static async Task<IReadOnlyCollection<long>> InsertSerialUnitsAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long productId,
        long? supplierId,
        long? lotId,
        long? purchaseDocumentId,
        long? purchaseLineId,
        IReadOnlyCollection<NormalizedSerialUnit> units,
        long? userId,
        bool isCorrection = false)
    {
        var createdIds = new List<long>(units.Count);
        try
        {
            foreach (var unit in units)
            {
                if (isCorrection)
                {
                    // Both sides are trimmed and uppercased, so a stored IMEI saved with other
                    // spacing or casing still matches.
                    var existing = await connection.QuerySingleOrDefaultAsync<ExistingSerialRow>(
                        """
                        SELECT id AS Id, status AS Status
                        FROM product_serial_units
                        WHERE upper(btrim(imei)) = upper(btrim(@Imei))
                          AND product_id = @ProductId
                          AND status = 'returned_to_supplier'
                        LIMIT 1
                        """,
                        new { unit.Imei, ProductId = productId },
                        transaction);
                    if (existing is not null)
                    {
                        // Given the query filter, status is always returned_to_supplier here, and
                        // it becomes the event's from status.
                        var serialUnitId = existing.Id;
                        var status = existing.Status;
                        var originalStatus = "available";
                        // The status the unit had just before its latest supplier return is
                        // restored; with no such event, or an empty one, the unit comes back as
                        // "available". Only units of this product currently returned to the
                        // supplier are matched; any other IMEI falls through to the insert.
                        var returnedStatus = await connection.QueryFirstOrDefaultAsync<string?>(
                            """
                            SELECT from_status
                            FROM product_serial_events
                            WHERE serial_unit_id = @Id
                              AND event_type = 'returned_to_supplier'
                            ORDER BY occurred_at DESC, id DESC
                            LIMIT 1
                            """,
                            new { Id = serialUnitId },
                            transaction);
                        if (!string.IsNullOrEmpty(returnedStatus))
                            originalStatus = returnedStatus;

                        // The reactivated row is relinked to the new purchase source, lot,
                        // supplier and prices, and its supplier-return links and returned_at are
                        // cleared. Its IMEI, serial number, condition and notes stay as stored.
                        await connection.ExecuteAsync(
                            """
                            UPDATE product_serial_units
                            SET status = @Status,
                                lot_id = @LotId,
                                supplier_id = @SupplierId,
                                purchase_document_id = @PurchaseDocumentId,
                                purchase_line_id = @PurchaseLineId,
                                purchase_price = @PurchasePrice,
                                planned_sale_price = @PlannedSalePrice,
                                supplier_return_document_id = NULL,
                                supplier_return_line_id = NULL,
                                returned_at = NULL,
                                updated_at = now()
                            WHERE id = @Id
                            """,
                            new
                            {
                                Id = serialUnitId,
                                Status = originalStatus,
                                LotId = lotId,
                                SupplierId = supplierId,
                                PurchaseDocumentId = purchaseDocumentId,
                                PurchaseLineId = purchaseLineId,
                                unit.PurchasePrice,
                                unit.PlannedSalePrice,
                            },
                            transaction);
                        // Reactivated ids are returned alongside inserted ones, one id per
                        // requested unit.
                        createdIds.Add(serialUnitId);
                        // The event notes carry the fixed marker received_correction instead of
                        // the unit notes.
                        await WriteEventAsync(
                            connection,
                            transaction,
                            serialUnitId,
                            "received",
                            status,
                            originalStatus,
                            purchaseDocumentId,
                            purchaseLineId,
                            userId,
                            "received_correction");
                        continue;
                    }
                }

                // Every new unit is inserted as available; RETURNING id gives its key for the
                // event and the result list.
                var id = await connection.ExecuteScalarAsync<long>(
                    """
                    INSERT INTO product_serial_units (
                        product_id,
                        imei,
                        serial_number,
                        condition_code,
                        condition_notes,
                        status,
                        lot_id,
                        supplier_id,
                        purchase_document_id,
                        purchase_line_id,
                        purchase_price,
                        planned_sale_price,
                        received_at,
                        created_by_user_id
                    )
                    VALUES (
                        @ProductId,
                        @Imei,
                        @SerialNumber,
                        @ConditionCode,
                        @ConditionNotes,
                        'available',
                        @LotId,
                        @SupplierId,
                        @PurchaseDocumentId,
                        @PurchaseLineId,
                        @PurchasePrice,
                        @PlannedSalePrice,
                        now(),
                        @CreatedByUserId
                    )
                    RETURNING id
                    """,
                    new
                    {
                        ProductId = productId,
                        unit.Imei,
                        unit.SerialNumber,
                        unit.ConditionCode,
                        unit.ConditionNotes,
                        LotId = lotId,
                        SupplierId = supplierId,
                        PurchaseDocumentId = purchaseDocumentId,
                        PurchaseLineId = purchaseLineId,
                        unit.PurchasePrice,
                        unit.PlannedSalePrice,
                        CreatedByUserId = userId,
                    },
                    transaction);
                createdIds.Add(id);
                // A null from status marks the unit's first appearance. The event stores the
                // unit's own notes.
                await WriteEventAsync(
                    connection,
                    transaction,
                    id,
                    "received",
                    null,
                    "available",
                    purchaseDocumentId,
                    purchaseLineId,
                    userId,
                    unit.Notes);
            }
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UniqueViolation)
        {
            // A unique violation from any statement in the loop is reported as
            // duplicate_serial_unit, with the database error kept as the inner exception.
            // PostgreSQL leaves the transaction aborted after the failed statement.
            throw new InvalidOperationException("duplicate_serial_unit", ex);
        }

        return createdIds;
    }

    /// <summary>
    /// Id and status of a unit found by the correction lookup.
    /// </summary>
    private sealed class ExistingSerialRow
    {
        public long Id { get; set; }
        public string Status { get; set; } = "";
    }

    /// <summary>
    /// Trims and uppercases, so ' ab12 ' is stored as AB12; a value that is blank after trimming
    /// throws invalid_serial_unit.
    /// </summary>
    private static string NormalizeImei(string value)
    {
        var imei = value.Trim().ToUpperInvariant();
        if (imei.Length == 0)
            throw new InvalidOperationException("invalid_serial_unit");
        return imei;
    }

    /// <summary>
    /// Cleaned form of one registration item; Imei and ConditionCode are never blank once built by
    /// NormalizeUnits.
    /// </summary>
    private sealed record NormalizedSerialUnit(
        string Imei,
        string? SerialNumber,
        string ConditionCode,
        string? ConditionNotes,
        decimal PurchasePrice,
        decimal PlannedSalePrice,
        string? Notes);

    /// <summary>
    /// Marks units sold on the caller's transaction. Each row is locked with FOR UPDATE and must
    /// belong to the product, be available or returned, and lie in expectedLotId when one is given.
    /// For each unit the row is updated, a sales_order_line_serials link is inserted, and a sold
    /// event is written.
    /// </summary>
    public async Task SellSerialUnitsAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long productId,
        long saleDocumentId,
        long saleLineId,
        IReadOnlyCollection<SoldSerialUnitItem> serialUnits,
        long? expectedLotId,
        long? userId)
    {
        if (serialUnits.Count == 0)
            throw new InvalidOperationException("serial_units_required");
        // Repeated ids are refused up front; otherwise the second pass would find the unit already
        // sold and fail with a less precise error.
        if (serialUnits.Select(x => x.SerialUnitId).Distinct().Count() != serialUnits.Count)
            throw new InvalidOperationException("duplicate_serial_unit_in_request");

        foreach (var unit in serialUnits)
        {
            // The price is checked inside the loop, so earlier units of the batch are already
            // updated on the transaction when a later price fails.
            if (unit.ActualSalePrice < 0)
                throw new InvalidOperationException("invalid_serial_price");
            var current = await connection.QuerySingleOrDefaultAsync<SerialSaleSourceRow>(
                """
                SELECT id,
                       product_id AS ProductId,
                       status,
                       lot_id AS LotId,
                       imei
                FROM product_serial_units
                WHERE id = @Id
                FOR UPDATE
                """,
                new { Id = unit.SerialUnitId },
                transaction);
            if (current is null)
                throw new InvalidOperationException("serial_unit_not_found");
            if (current.ProductId != productId)
                throw new InvalidOperationException("serial_product_mismatch");
            // A unit that came back from a customer, with status returned, can be sold again.
            if (current.Status is not ("available" or "returned"))
                throw new InvalidOperationException("serial_unit_not_available");
            // When expectedLotId is given, a unit with no lot also fails, since a null LotId never
            // equals a value.
            if (expectedLotId is not null && current.LotId != expectedLotId.Value)
                throw new InvalidOperationException("serial_lot_mismatch");

            await connection.ExecuteAsync(
                """
                UPDATE product_serial_units
                SET status = 'sold',
                    sale_document_id = @SaleDocumentId,
                    sale_line_id = @SaleLineId,
                    actual_sale_price = @ActualSalePrice,
                    sold_at = now(),
                    updated_at = now()
                WHERE id = @Id
                """,
                new
                {
                    Id = unit.SerialUnitId,
                    SaleDocumentId = saleDocumentId,
                    SaleLineId = saleLineId,
                    ActualSalePrice = Core.Calculations.SerialLineAmounts
                        .NormalizePrice(unit.ActualSalePrice),
                },
                transaction);

            // saleLineId is stored as the sales order line id, and the IMEI snapshot is the value
            // read under the row lock.
            await connection.ExecuteAsync(
                """
                INSERT INTO sales_order_line_serials (
                    sales_order_line_id,
                    serial_unit_id,
                    imei_snapshot,
                    sale_price,
                    purchase_serial_entry_id,
                    unit_cost
                )
                VALUES (
                    @SalesOrderLineId,
                    @SerialUnitId,
                    @ImeiSnapshot,
                    @SalePrice,
                    @PurchaseSerialEntryId,
                    @UnitCost
                )
                """,
                new
                {
                    SalesOrderLineId = saleLineId,
                    SerialUnitId = unit.SerialUnitId,
                    ImeiSnapshot = current.Imei,
                    SalePrice = Core.Calculations.SerialLineAmounts
                        .NormalizePrice(unit.ActualSalePrice),
                    PurchaseSerialEntryId = unit.PurchaseSerialEntryId,
                    UnitCost = unit.UnitCost,
                },
                transaction);
            // The from status records whether the unit was available or returned before this sale.
            await WriteEventAsync(
                connection,
                transaction,
                unit.SerialUnitId,
                "sold",
                current.Status,
                "sold",
                saleDocumentId,
                saleLineId,
                userId,
                unit.Notes);
        }
    }

    /// <summary>
    /// Takes sold units back from a customer on the caller's transaction. Each locked row must be
    /// of the product, currently sold, and linked to sourceSaleLineId. It then becomes returned
    /// with returned_at set, and a returned event stores the shared notes. The sale links on the
    /// row stay in place.
    /// </summary>
    public async Task ReturnSoldSerialUnitsAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long productId,
        long sourceSaleLineId,
        long returnDocumentId,
        long returnLineId,
        IReadOnlyCollection<long> serialUnitIds,
        long? userId,
        string? notes)
    {
        if (serialUnitIds.Count == 0)
            throw new InvalidOperationException("serial_units_required");
        // Repeated ids are refused before any row is touched.
        if (serialUnitIds.Distinct().Count() != serialUnitIds.Count)
            throw new InvalidOperationException("duplicate_serial_unit_in_request");

        foreach (var serialUnitId in serialUnitIds)
        {
            var current = await connection.QuerySingleOrDefaultAsync<SerialReturnSourceRow>(
                """
                SELECT psu.id,
                       psu.product_id AS ProductId,
                       psu.status,
                       psu.sale_line_id AS SaleLineId,
                       psu.imei
                FROM product_serial_units psu
                WHERE psu.id = @Id
                FOR UPDATE
                """,
                new { Id = serialUnitId },
                transaction);
            if (current is null)
                throw new InvalidOperationException("serial_unit_not_found");
            if (current.ProductId != productId)
                throw new InvalidOperationException("serial_product_mismatch");
            if (current.Status != "sold")
                throw new InvalidOperationException("serial_unit_not_sold");
            // A unit with no sale line, or one sold on another line, is refused.
            if (current.SaleLineId != sourceSaleLineId)
                throw new InvalidOperationException("serial_sale_line_mismatch");

            await connection.ExecuteAsync(
                """
                UPDATE product_serial_units
                SET status = 'returned',
                    returned_at = now(),
                    updated_at = now()
                WHERE id = @Id
                """,
                new { Id = serialUnitId },
                transaction);
            await WriteEventAsync(
                connection,
                transaction,
                serialUnitId,
                "returned",
                "sold",
                "returned",
                returnDocumentId,
                returnLineId,
                userId,
                notes);
        }
    }

    /// <summary>
    /// Sends units back to the supplier on the caller's transaction. Each locked row must be of the
    /// product and come from sourcePurchaseLineId. Outside corrections it must also be available or
    /// returned, and when expectedLotId is given it must be in that lot. The row records the return
    /// document and line, and the event keeps the prior status.
    /// </summary>
    public async Task ReturnPurchasedSerialUnitsToSupplierAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long productId,
        long sourcePurchaseLineId,
        long returnDocumentId,
        long returnLineId,
        IReadOnlyCollection<long> serialUnitIds,
        long? expectedLotId,
        long? userId,
        string? notes,
        bool isCorrection = false)
    {
        if (serialUnitIds.Count == 0)
            throw new InvalidOperationException("serial_units_required");
        if (serialUnitIds.Distinct().Count() != serialUnitIds.Count)
            throw new InvalidOperationException("duplicate_serial_unit_in_request");

        foreach (var serialUnitId in serialUnitIds)
        {
            var current = await connection.QuerySingleOrDefaultAsync<SerialSupplierReturnSourceRow>(
                """
                SELECT id,
                       product_id AS ProductId,
                       status,
                       lot_id AS LotId,
                       purchase_line_id AS PurchaseLineId
                FROM product_serial_units
                WHERE id = @Id
                FOR UPDATE
                """,
                new { Id = serialUnitId },
                transaction);
            if (current is null)
                throw new InvalidOperationException("serial_unit_not_found");
            if (current.ProductId != productId)
                throw new InvalidOperationException("serial_product_mismatch");
            if (current.PurchaseLineId != sourcePurchaseLineId)
                throw new InvalidOperationException("serial_purchase_line_mismatch");
            // With isCorrection the status check is skipped, so a unit in any status can be moved
            // to returned_to_supplier.
            if (!isCorrection && current.Status is not ("available" or "returned"))
                throw new InvalidOperationException("serial_unit_not_returnable_to_supplier");
            // A unit without a lot fails when a lot is expected, as in SellSerialUnitsAsync.
            if (expectedLotId is not null && current.LotId != expectedLotId.Value)
                throw new InvalidOperationException("serial_lot_mismatch");

            await connection.ExecuteAsync(
                """
                UPDATE product_serial_units
                SET status = 'returned_to_supplier',
                    supplier_return_document_id = @ReturnDocumentId,
                    supplier_return_line_id = @ReturnLineId,
                    returned_at = now(),
                    updated_at = now()
                WHERE id = @Id
                """,
                new { Id = serialUnitId, ReturnDocumentId = returnDocumentId, ReturnLineId = returnLineId },
                transaction);
            // This from status is what the correction path of InsertSerialUnitsAsync reads back to
            // restore the unit, for example available to returned_to_supplier and back to
            // available.
            await WriteEventAsync(
                connection,
                transaction,
                serialUnitId,
                "returned_to_supplier",
                current.Status,
                "returned_to_supplier",
                returnDocumentId,
                returnLineId,
                userId,
                notes);
        }
    }

    /// <summary>
    /// Row locked for a sale; a nullable LotId lets the lot comparison treat an unset lot as a
    /// mismatch.
    /// </summary>
    private sealed class SerialSaleSourceRow
    {
        public long Id { get; set; }
        public long ProductId { get; set; }
        public long? LotId { get; set; }
        public string Status { get; set; } = "";
        public string Imei { get; set; } = "";
    }

    /// <summary>
    /// Row locked for a customer return; a null SaleLineId never equals the requested sale line.
    /// </summary>
    private sealed class SerialReturnSourceRow
    {
        public long Id { get; set; }
        public long ProductId { get; set; }
        public long? SaleLineId { get; set; }
        public string Status { get; set; } = "";
        public string Imei { get; set; } = "";
    }

    /// <summary>
    /// Row locked for a supplier return; a null PurchaseLineId never equals the requested purchase
    /// line.
    /// </summary>
    private sealed class SerialSupplierReturnSourceRow
    {
        public long Id { get; set; }
        public long ProductId { get; set; }
        public long? LotId { get; set; }
        public long? PurchaseLineId { get; set; }
        public string Status { get; set; } = "";
    }
}
