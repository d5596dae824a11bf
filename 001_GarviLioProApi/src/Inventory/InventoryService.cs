/*
 * Reads inventory lists from PostgreSQL through Dapper: per-product stock, lots, movement history
 * and stock valuation. All of them share the same search rules: a blank search disables filtering,
 * and otherwise a %term% pattern is matched with ILIKE against the columns picked by a normalized
 * search mode. Each list comes in two forms. A bounded list method appends its own ORDER BY and
 * LIMIT. A page method hands the same SQL, its parameters and a GridReadDefinition to GridPageSql.
 * Both valuation methods throw when a serial-tracked product has a unit without exactly one posted
 * purchase cost entry.
 */
using Dapper;
using GarviLio.Pro.Api.Data;
using GarviLio.Pro.Core.Lists;
using Npgsql;

namespace GarviLio.Pro.Api.Inventory;

/// <summary>
/// Stateless apart from the injected Db. Every public method builds its parameters from scratch and
/// runs its query on a connection it opens itself, so calls do not depend on each other's order.
/// </summary>
public sealed class InventoryService
{
    /// <summary>
    /// Each public method opens its own connection with _db.Open and disposes it through await
    /// using when the method returns.
    /// </summary>
    private readonly Db _db;

    /// <summary>
    /// Returns one row per lot with its product and balance. A lot with no balance row gets zero
    /// quantities through COALESCE, and available is on hand minus reserved, e.g. 10 on hand and 3
    /// reserved give 7. The barcode join repeats a lot once per barcode, and the GROUP BY folds
    /// those copies back into one row. Search runs inside the CTE and the status filter outside it,
    /// so the status conditions can use the computed QuantityAvailable. 'expiring' means an expiry
    /// from now up to 30 days ahead. 'expired' checks only the date, not the lot status.
    /// </summary>
    private const string LotsListSql = """
        WITH rows AS (
            SELECT l.id AS LotId,
                   p.id AS ProductId,
                   p.sku AS ProductSku,
                   p.name AS ProductName,
                   p.track_by_lot AS TrackByLot,
                   l.lot_code AS LotCode,
                   l.supplier_lot_code AS SupplierLotCode,
                   l.received_at AS ReceivedAt,
                   l.expires_at AS ExpiresAt,
                   l.unit_cost AS UnitCost,
                   COALESCE(b.quantity_on_hand, 0) AS QuantityOnHand,
                   COALESCE(b.quantity_reserved, 0) AS QuantityReserved,
                   COALESCE(b.quantity_on_hand, 0) - COALESCE(b.quantity_reserved, 0) AS QuantityAvailable,
                   l.status
            FROM inventory_lots l
            JOIN products p ON p.id = l.product_id
            LEFT JOIN inventory_lot_balances b ON b.lot_id = l.id
            LEFT JOIN product_barcodes pb ON pb.product_id = p.id
            WHERE @Search IS NULL
               OR (@SearchMode = 'sku' AND p.sku ILIKE @Search)
               OR (@SearchMode = 'name' AND p.name ILIKE @Search)
                   OR (@SearchMode = 'barcode' AND pb.barcode ILIKE @Search)
                   OR (@SearchMode = 'imei' AND EXISTS (
                       SELECT 1
                       FROM product_serial_units psu
                       WHERE psu.product_id = p.id
                         AND (psu.imei ILIKE @Search OR psu.serial_number ILIKE @Search)
                   ))
                   OR (@SearchMode = 'all' AND (
                       p.sku ILIKE @Search
                       OR p.name ILIKE @Search
                       OR pb.barcode ILIKE @Search
                       OR l.lot_code ILIKE @Search
                       OR l.supplier_lot_code ILIKE @Search
                   ))
            GROUP BY l.id, p.id, p.sku, p.name, p.track_by_lot, b.quantity_on_hand, b.quantity_reserved
        )
        SELECT *
        FROM rows
        WHERE @Status IS NULL
           OR (@Status = 'available' AND QuantityAvailable > 0 AND status = 'available')
           OR (@Status = 'expired' AND ExpiresAt IS NOT NULL AND ExpiresAt < now())
           OR (@Status = 'expiring' AND ExpiresAt IS NOT NULL AND ExpiresAt >= now() AND ExpiresAt < now() + interval '30 days')
        """;

    /// <summary>
    /// reference_id is text. The regex lets only all-digit values be cast to BIGINT, so other
    /// references yield NULL instead of a cast error. Each document join is gated on
    /// reference_type, so at most one branch matches a movement. DocumentNumber takes the first
    /// official number found and falls back to the raw reference_id. NULLIF turns empty
    /// counterparty names into NULL so the next candidate is tried. The date bounds are half-open:
    /// From inclusive, ToExclusive exclusive. The long GROUP BY removes duplicates created by the
    /// product barcode join.
    /// </summary>
    private const string MovementsListSql = """
        WITH movement_refs AS (
            SELECT im.*,
                   CASE WHEN im.reference_id ~ '^[0-9]+$' THEN im.reference_id::BIGINT END AS reference_row_id
            FROM inventory_movements im
        )
        SELECT im.id AS MovementId,
               im.occurred_at AS OccurredAt,
               p.id AS ProductId,
               p.sku AS ProductSku,
               p.name AS ProductName,
               p.unit_code AS UnitCode,
               im.movement_type AS MovementType,
               im.quantity AS Quantity,
               lot.lot_code AS LotCode,
               lot.supplier_lot_code AS SupplierLotCode,
               im.reference_type AS ReferenceType,
               im.reference_id AS ReferenceId,
               COALESCE(
                   purchase_doc.official_number,
                   sales_doc.official_number,
                   purchase_credit_doc.official_number,
                   sales_credit_doc.official_number,
                   im.reference_id
               ) AS DocumentNumber,
               COALESCE(
                   NULLIF(po.supplier_name, ''),
                   NULLIF(pco.supplier_name, ''),
                   NULLIF(so.customer_name, ''),
                   NULLIF(sco.customer_name, '')
               ) AS CounterpartyName,
               im.notes AS Notes,
               u.username AS CreatedByUsername
        FROM movement_refs im
        JOIN products p ON p.id = im.product_id
        LEFT JOIN inventory_lots lot ON lot.id = im.lot_id
        LEFT JOIN purchase_order_lines pol
               ON im.reference_type = 'purchase_order_line'
              AND pol.id = im.reference_row_id
        LEFT JOIN purchase_orders po ON po.id = pol.purchase_order_id
        LEFT JOIN documents purchase_doc ON purchase_doc.id = po.document_id
        LEFT JOIN sales_order_lines sol
               ON im.reference_type = 'sales_order_line'
              AND sol.id = im.reference_row_id
        LEFT JOIN sales_orders so ON so.id = sol.sales_order_id
        LEFT JOIN documents sales_doc ON sales_doc.id = so.document_id
        LEFT JOIN purchase_order_lines pcol
               ON im.reference_type = 'purchase_credit_note_line'
              AND pcol.id = im.reference_row_id
        LEFT JOIN purchase_orders pco ON pco.id = pcol.purchase_order_id
        LEFT JOIN documents purchase_credit_doc ON purchase_credit_doc.id = pco.document_id
        LEFT JOIN sales_order_lines scol
               ON im.reference_type = 'sales_credit_note_line'
              AND scol.id = im.reference_row_id
        LEFT JOIN sales_orders sco ON sco.id = scol.sales_order_id
        LEFT JOIN documents sales_credit_doc ON sales_credit_doc.id = sco.document_id
        LEFT JOIN users u ON u.id = im.created_by_user_id
        LEFT JOIN product_barcodes pb ON pb.product_id = p.id
        WHERE (@HasFrom = FALSE OR im.occurred_at >= @From)
          AND (@HasTo = FALSE OR im.occurred_at < @ToExclusive)
          AND (@MovementType IS NULL OR im.movement_type = @MovementType)
          AND (
               @Search IS NULL
               OR (@SearchMode = 'sku' AND p.sku ILIKE @Search)
               OR (@SearchMode = 'name' AND p.name ILIKE @Search)
               OR (@SearchMode = 'barcode' AND pb.barcode ILIKE @Search)
               OR (@SearchMode = 'imei' AND EXISTS (
                   SELECT 1
                   FROM product_serial_units psu
                   WHERE psu.product_id = p.id
                     AND (psu.imei ILIKE @Search OR psu.serial_number ILIKE @Search)
               ))
               OR (@SearchMode = 'all' AND (
                   p.sku ILIKE @Search
                   OR p.name ILIKE @Search
                   OR pb.barcode ILIKE @Search
                   OR lot.lot_code ILIKE @Search
                   OR lot.supplier_lot_code ILIKE @Search
                   OR im.movement_type ILIKE @Search
                   OR im.reference_id ILIKE @Search
                   OR purchase_doc.official_number ILIKE @Search
                   OR sales_doc.official_number ILIKE @Search
                   OR purchase_credit_doc.official_number ILIKE @Search
                   OR sales_credit_doc.official_number ILIKE @Search
                   OR po.supplier_name ILIKE @Search
                   OR pco.supplier_name ILIKE @Search
                   OR so.customer_name ILIKE @Search
                   OR sco.customer_name ILIKE @Search
               ))
          )
        GROUP BY im.id, im.occurred_at, p.id, p.sku, p.name, p.unit_code, im.movement_type,
                 im.quantity, lot.lot_code, lot.supplier_lot_code, im.reference_type, im.reference_id,
                 purchase_doc.official_number, sales_doc.official_number, purchase_credit_doc.official_number,
                 sales_credit_doc.official_number, po.supplier_name, pco.supplier_name, so.customer_name,
                 sco.customer_name, im.notes, u.username
        """;

    /// <summary>
    /// Covers only products with track_inventory set. Its aliases are the names ProjectProductStock
    /// reads (p.ProductId, p.TrackingMode, p.MinimumStock, p.IsActive) and the names listed in
    /// ProductStockMetadataFields, so all three must change together. Barcode and serial matches go
    /// through EXISTS, which keeps a product with several barcodes to a single row. Here 'all' also
    /// covers IMEI and serial numbers but not lot codes.
    /// </summary>
    private const string ProductStockMetadataSql = """
        SELECT p.id AS ProductId, p.sku AS ProductSku, p.name AS ProductName,
               p.category AS FamilyName, p.unit_code AS UnitCode, p.tracking_mode AS TrackingMode,
               p.minimum_stock AS MinimumStock, p.is_active AS IsActive
        FROM products p
            WHERE p.track_inventory = TRUE
              AND (@Search IS NULL
                   OR (@SearchMode = 'sku' AND p.sku ILIKE @Search)
                   OR (@SearchMode = 'name' AND p.name ILIKE @Search)
                   OR (@SearchMode = 'barcode' AND EXISTS (SELECT 1 FROM product_barcodes search_barcode WHERE search_barcode.product_id = p.id AND search_barcode.barcode ILIKE @Search))
                   OR (@SearchMode = 'imei' AND EXISTS (
                       SELECT 1
                       FROM product_serial_units psu
                       WHERE psu.product_id = p.id
                         AND (psu.imei ILIKE @Search OR psu.serial_number ILIKE @Search)
                   ))
                   OR (@SearchMode = 'all' AND (
                       p.sku ILIKE @Search
                       OR p.name ILIKE @Search
                       OR EXISTS (SELECT 1 FROM product_barcodes search_barcode WHERE search_barcode.product_id = p.id AND search_barcode.barcode ILIKE @Search)
                       OR EXISTS (
                           SELECT 1
                           FROM product_serial_units psu
                           WHERE psu.product_id = p.id
                             AND (psu.imei ILIKE @Search OR psu.serial_number ILIKE @Search)
                       )
                   )))
        """;

    public InventoryService(Db db)
    {
        _db = db;
    }

    /// <summary>
    /// Full stock query: the metadata query wrapped by ProjectProductStock. Being
    /// expression-bodied, it rebuilds the same string on every read.
    /// </summary>
    private static string ProductStockListSql => ProjectProductStock(ProductStockMetadataSql);

    /// <summary>
    /// Wraps any candidate query that returns the metadata aliases as subquery p and adds the stock
    /// columns per product through LATERAL joins. Unquoted identifiers fold to lower case in
    /// PostgreSQL, so p.ProductId matches the inner alias ProductId. On hand is the sum of all
    /// movement quantities. Serial modes count units in 'available' or 'returned' as available.
    /// Reserved is always 0. StockStatus checks in order: inactive, then shortage, then available,
    /// else zero. With minimum 5: on hand 5 gives shortage and 6 gives available; with minimum 0,
    /// on hand 0 gives zero. The primary barcode prefers is_primary, then the lowest id.
    /// </summary>
    private static string ProjectProductStock(string candidates) => $$$"""
        WITH rows AS (
            SELECT p.*, pb.barcode AS PrimaryBarcode,
                   COALESCE(m.quantity_on_hand, 0) AS QuantityOnHand,
                   0::numeric AS QuantityReserved,
                   CASE WHEN p.TrackingMode IN ('serial', 'lot_serial') THEN COALESCE(s.available_serial_count, 0)::numeric
                        ELSE COALESCE(m.quantity_on_hand, 0) END AS QuantityAvailable,
                   COALESCE(s.available_serial_count, 0) AS AvailableSerialCount,
                   CASE WHEN p.IsActive = FALSE THEN 'inactive'
                        WHEN COALESCE(m.quantity_on_hand, 0) <= p.MinimumStock AND p.MinimumStock > 0 THEN 'shortage'
                        WHEN COALESCE(m.quantity_on_hand, 0) > 0 THEN 'available' ELSE 'zero' END AS StockStatus,
                   m.last_movement_at AS LastMovementAt
            FROM ({{{candidates}}}) p
            LEFT JOIN LATERAL (
                SELECT SUM(quantity) AS quantity_on_hand, MAX(occurred_at) AS last_movement_at
                FROM inventory_movements WHERE product_id = p.ProductId
            ) m ON true
            LEFT JOIN LATERAL (
                SELECT COUNT(*) FILTER (WHERE status IN ('available', 'returned')) AS available_serial_count
                FROM product_serial_units WHERE product_id = p.ProductId
            ) s ON true
            LEFT JOIN LATERAL (
                SELECT barcode FROM product_barcodes WHERE product_id = p.ProductId
                ORDER BY is_primary DESC, id LIMIT 1
            ) pb ON true
        )
        SELECT * FROM rows
        WHERE @Status IS NULL OR @Status = 'all'
           OR (@Status = 'available' AND QuantityAvailable > 0 AND IsActive = TRUE)
           OR (@Status = 'shortage' AND StockStatus = 'shortage')
           OR (@Status = 'inactive' AND IsActive = FALSE)
        """;

    /// <summary>
    /// Bounded stock list ordered by name and SKU. The limit defaults to 1000 and is clamped to
    /// 1..1000: null gives 1000, 0 gives 1, 5000 gives 1000.
    /// </summary>
    public async Task<IReadOnlyCollection<InventoryProductStockItem>> SearchProductStockAsync(
        string? search,
        string? searchMode = null,
        string? status = null,
        int? limit = null)
    {
        await using var connection = _db.Open();
        // Trimmed input inside %...% gives a case-insensitive substring match under ILIKE, e.g. "
        // abc " becomes "%abc%". Any % or _ typed by the user keeps its LIKE wildcard meaning.
        string? pattern = string.IsNullOrWhiteSpace(search) ? null : $"%{search.Trim()}%";
        var mode = NormalizeSearchMode(searchMode);
        // The status is passed to SQL as is after trimming and lowering. A value not named in the
        // status filter matches no row, so the result is empty.
        var normalizedStatus = NormalizeFilter(status);
        return (await connection.QueryAsync<InventoryProductStockItem>(
            $"{ProductStockListSql}\nORDER BY ProductName, ProductSku LIMIT @Limit",
            new { Search = pattern, SearchMode = mode, Status = normalizedStatus,
                Limit = Math.Clamp(limit ?? 1000, 1, 1000) })).AsList();
    }

    /// <summary>
    /// Paged stock list. GridPageSql receives the parameters, the grid query and
    /// ProductStockDefinition, plus either the full stock query or the bare metadata query together
    /// with ProjectProductStock.
    /// </summary>
    public async Task<ReadPage<InventoryProductStockItem>> SearchProductStockPageAsync(
        string? search, GridReadQuery query, string? searchMode = null, string? status = null,
        CancellationToken cancellationToken = default)
    {
        await using var connection = _db.Open();
        string? pattern = string.IsNullOrWhiteSpace(search) ? null : $"%{search.Trim()}%";
        var mode = NormalizeSearchMode(searchMode);
        var normalizedStatus = NormalizeFilter(status);
        // Validate runs before the Sorts, Filters and Displays of the query are inspected below.
        query.Validate();
        var args = new { Search = pattern, SearchMode = mode, Status = normalizedStatus };
        // The bare metadata query is chosen only when no status filter applies ('all' counts as
        // none) and every sort, filter and displayed field is a product card column. A status
        // filter, or any use of a computed column such as QuantityOnHand or StockStatus, needs the
        // projected columns, so it forces the full query. The 'is null or "all"' pattern binds
        // before the && chain.
        var trustedCandidates = normalizedStatus is null or "all" &&
            query.Sorts.All(x => ProductStockMetadataFields.Contains(x.Field)) &&
            query.Filters.All(x => ProductStockMetadataFields.Contains(x.Field)) &&
            query.Displays.All(x => ProductStockMetadataFields.Contains(x.Field));
        // In the metadata case, ProjectProductStock is passed as a separate argument instead of
        // being applied here; otherwise null is passed and the full query is used as given.
        return await GridPageSql.ReadAsync<InventoryProductStockItem>(
            connection, trustedCandidates ? ProductStockMetadataSql : ProductStockListSql, args,
            query, ProductStockDefinition, cancellationToken, trustedCandidates ? ProjectProductStock : null);
    }

    /// <summary>
    /// Shortage list: the bounded stock list with status "shortage", i.e. active products whose
    /// on-hand quantity is at or below a positive minimum stock, with the default limit of 1000.
    /// </summary>
    public Task<IReadOnlyCollection<InventoryProductStockItem>> SearchShortagesAsync(
        string? search,
        string? searchMode = null)
    {
        return SearchProductStockAsync(search, searchMode, "shortage");
    }

    private static string NormalizeSearchMode(string? value)
    {
        string mode = string.IsNullOrWhiteSpace(value) ? "all" : value.Trim().ToLowerInvariant();
        return mode is "sku" or "name" or "barcode" or "imei" ? mode : "all";
    }

    /// <summary>
    /// A blank value becomes null, which every query treats as "no filter". Any other value is
    /// trimmed and lower-cased so it can be compared with the lower-case literals in the SQL.
    /// </summary>
    private static string? NormalizeFilter(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Bounded lot list with a fixed limit of 1000. Lots without an expiry or receipt date sort
    /// after dated ones within each product, and LotId breaks ties.
    /// </summary>
    public async Task<IReadOnlyCollection<InventoryLotListItem>> SearchLotsAsync(
        string? search,
        string? searchMode = null,
        string? status = null)
    {
        await using var connection = _db.Open();
        string? pattern = string.IsNullOrWhiteSpace(search) ? null : $"%{search.Trim()}%";
        string mode = NormalizeSearchMode(searchMode);
        string? normalizedStatus = NormalizeFilter(status);

        var rows = await connection.QueryAsync<InventoryLotListItem>(
            LotsListSql + "\nORDER BY ProductName, ExpiresAt NULLS LAST, ReceivedAt NULLS LAST, LotId LIMIT 1000",
            new { Search = pattern, SearchMode = mode, Status = normalizedStatus });

        return rows.AsList();
    }

    /// <summary>
    /// Paged lot list. When productId is given, the result is further narrowed to that product's
    /// lots with a positive available quantity, e.g. for picking a lot to issue. When it is null,
    /// the outer filter passes every row.
    /// </summary>
    public async Task<ReadPage<InventoryLotListItem>> SearchLotsPageAsync(
        string? search, GridReadQuery query, string? searchMode = null, string? status = null,
        CancellationToken cancellationToken = default, long? productId = null)
    {
        await using var connection = _db.Open();
        string? pattern = string.IsNullOrWhiteSpace(search) ? null : $"%{search.Trim()}%";
        string mode = NormalizeSearchMode(searchMode);
        string? normalizedStatus = NormalizeFilter(status);
        // Const concatenation of const strings is resolved at compile time. The lot query is
        // wrapped as a subquery so the product filter can use its computed QuantityAvailable.
        const string listSql = "SELECT * FROM (\n" + LotsListSql + "\n) available_lots WHERE (@ProductId IS NULL OR (ProductId = @ProductId AND QuantityAvailable > 0))";
        return await GridPageSql.ReadAsync<InventoryLotListItem>(
            connection, listSql,
            new { Search = pattern, SearchMode = mode, Status = normalizedStatus, ProductId = productId },
            query, LotsDefinition, cancellationToken);
    }
    /// <summary>
    /// Grid setup for lots: LotId, with a default ascending order by product name, expiry and
    /// receipt, matching the bounded list.
    /// </summary>
    private static readonly GridReadDefinition<InventoryLotListItem> LotsDefinition = new("LotId", [new("ProductName", Descending: false), new("ExpiresAt", Descending: false), new("ReceivedAt", Descending: false)]);
    /// <summary>
    /// Movements default to newest first, in line with the bounded movement list.
    /// </summary>
    private static readonly GridReadDefinition<InventoryMovementListItem> MovementsDefinition = new("MovementId", [new("OccurredAt", Descending: true)]);
    /// <summary>
    /// Stock grid: ProductId, with a default ascending order by name then SKU, the same as the
    /// bounded stock list.
    /// </summary>
    private static readonly GridReadDefinition<InventoryProductStockItem> ProductStockDefinition = new("ProductId", [new("ProductName", Descending: false), new("ProductSku", Descending: false)]);
    /// <summary>
    /// Case-insensitive set of the columns produced by ProductStockMetadataSql itself. A field
    /// missing from this set makes SearchProductStockPageAsync take the full stock query, so new
    /// metadata columns should be added here.
    /// </summary>
    private static readonly HashSet<string> ProductStockMetadataFields = new(StringComparer.OrdinalIgnoreCase)
    {
        "ProductId", "ProductSku", "ProductName", "FamilyName", "UnitCode", "TrackingMode", "MinimumStock", "IsActive"
    };

/// <summary>
/// Bounded movement list, newest first, with MovementId breaking ties between equal timestamps.
/// </summary>
public async Task<IReadOnlyCollection<InventoryMovementListItem>> SearchMovementsAsync(
        string? search,
        int? limit,
        DateOnly? from = null,
        DateOnly? to = null,
        string? movementType = null,
        string? searchMode = null)
    {
        await using var connection = _db.Open();
        string? pattern = string.IsNullOrWhiteSpace(search) ? null : $"%{search.Trim()}%";
        // Default 300, clamped to 1..1000: null gives 300, -5 gives 1, 2000 gives 1000.
        int boundedLimit = Math.Clamp(limit ?? 300, 1, 1000);
        string mode = NormalizeSearchMode(searchMode);
        string? normalizedMovementType = NormalizeFilter(movementType);
        // Both dates are inclusive days. From becomes midnight at its start, and To becomes
        // midnight of the following day used as an exclusive bound, so to = D keeps every movement
        // on day D. When a date is absent, its Has flag is false and the SQL skips that
        // comparison; the epoch value only gives the parameter a typed value.
        var rows = await connection.QueryAsync<InventoryMovementListItem>(
            MovementsListSql + "\nORDER BY OccurredAt DESC, MovementId DESC LIMIT @Limit",
            new
            {
                Search = pattern,
                SearchMode = mode,
                MovementType = normalizedMovementType,
                HasFrom = from.HasValue,
                From = from?.ToDateTime(TimeOnly.MinValue) ?? DateTime.UnixEpoch,
                HasTo = to.HasValue,
                ToExclusive = to?.AddDays(1).ToDateTime(TimeOnly.MinValue) ?? DateTime.UnixEpoch,
                Limit = boundedLimit
            });

        return rows.AsList();
    }

    /// <summary>
    /// Paged movement list with the same parameters and date handling as SearchMovementsAsync.
    /// Ordering and limits come from the grid query and MovementsDefinition.
    /// </summary>
    public async Task<ReadPage<InventoryMovementListItem>> SearchMovementsPageAsync(
        string? search, GridReadQuery query, DateOnly? from = null, DateOnly? to = null,
        string? movementType = null, string? searchMode = null,
        CancellationToken cancellationToken = default)
    {
        await using var connection = _db.Open();
        string? pattern = string.IsNullOrWhiteSpace(search) ? null : $"%{search.Trim()}%";
        string mode = NormalizeSearchMode(searchMode);
        string? normalizedMovementType = NormalizeFilter(movementType);
        return await GridPageSql.ReadAsync<InventoryMovementListItem>(
            connection, MovementsListSql,
            new
            {
                Search = pattern, SearchMode = mode, MovementType = normalizedMovementType,
                HasFrom = from.HasValue,
                From = from?.ToDateTime(TimeOnly.MinValue) ?? DateTime.UnixEpoch,
                HasTo = to.HasValue,
                ToExclusive = to?.AddDays(1).ToDateTime(TimeOnly.MinValue) ?? DateTime.UnixEpoch
            }, query, MovementsDefinition, cancellationToken);
    }

    /// <summary>
    /// Bounded valuation list of up to 1000 products. It throws
    /// InvalidOperationException("inventory_cost_source_missing") if any returned product has a
    /// serial unit without exactly one posted purchase cost.
    /// </summary>
    public async Task<IReadOnlyCollection<InventoryValuationListItem>> SearchValuationAsync(
        string? search,
        string? searchMode = null,
        string? status = null)
    {
        await using var connection = _db.Open();
        string? pattern = string.IsNullOrWhiteSpace(search) ? null : $"%{search.Trim()}%";
        string mode = NormalizeSearchMode(searchMode);
        string? normalizedStatus = NormalizeFilter(status);

        // Products flagged serial_cost_source_missing sort first, so the LIMIT cannot drop them
        // and the check below always sees them when they are in the search result.
        var rows = (await connection.QueryAsync<InventoryValuationListItem>(
            ValuationListSql + "\nORDER BY (ValuationMethod = 'serial_cost_source_missing') DESC, StockValue DESC, ProductName, ProductSku LIMIT 1000",
            new { Search = pattern, SearchMode = mode, Status = normalizedStatus })).AsList();

        // The SQL always returns flagged rows, whatever the status filter, so this check works for
        // every status.
        if (rows.Any(x => x.ValuationMethod == "serial_cost_source_missing"))
        {
            throw new InvalidOperationException("inventory_cost_source_missing");
        }

        return rows;
    }

    /// <summary>
    /// Candidates are MATERIALIZED, so the product search runs once and every later CTE reuses its
    /// ids. Here 'all' combines the sku, name, barcode and IMEI/serial branches through IN lists.
    /// Lot value is balance times lot unit cost, for 'lot' products only. For each available or
    /// returned serial unit, a lateral subquery counts the posted purchase invoice or receipt
    /// serial entries on its purchase line with the same trimmed, case-insensitive IMEI. Zero or
    /// several entries mark the unit invalid, and MIN picks the cost. Other modes use a weighted
    /// average purchase cost, net of line and global discounts, or else the product card price.
    /// </summary>
    private static string ValuationListSql => """
        WITH candidates AS MATERIALIZED (
            SELECT p.id, p.sku, p.name, p.category, p.unit_code, p.tracking_mode,
                   p.purchase_price, p.sale_price
            FROM products p
            WHERE p.track_inventory = TRUE
              AND (@Search IS NULL
                   OR (@SearchMode IN ('sku', 'all') AND p.sku ILIKE @Search)
                   OR (@SearchMode IN ('name', 'all') AND p.name ILIKE @Search)
                   OR (@SearchMode IN ('barcode', 'all') AND EXISTS (
                       SELECT 1 FROM product_barcodes pb
                       WHERE pb.product_id = p.id AND pb.barcode ILIKE @Search))
                   OR (@SearchMode IN ('imei', 'all') AND EXISTS (
                       SELECT 1 FROM product_serial_units psu
                       WHERE psu.product_id = p.id
                         AND (psu.imei ILIKE @Search OR psu.serial_number ILIKE @Search))))
        ),
        movement_stock AS (
            SELECT product_id,
                   SUM(quantity) AS quantity_on_hand,
                   SUM(quantity) FILTER (WHERE lot_id IS NULL) AS non_lot_quantity_on_hand,
                   MAX(occurred_at) AS last_movement_at
            FROM inventory_movements
            WHERE product_id IN (SELECT id FROM candidates)
            GROUP BY product_id
        ),
        lot_values AS (
            SELECT l.product_id,
                   SUM(b.quantity_on_hand) AS lot_quantity_on_hand,
                   SUM(b.quantity_on_hand * l.unit_cost) AS lot_stock_value
            FROM inventory_lots l
            JOIN inventory_lot_balances b ON b.lot_id = l.id
            JOIN candidates c ON c.id = l.product_id AND c.tracking_mode = 'lot'
            GROUP BY l.product_id
        ),
        serial_values AS (
            SELECT item.product_id,
                   COUNT(*)::numeric AS serial_quantity_available,
                   SUM(source.unit_cost) AS serial_stock_value,
                   SUM(item.planned_sale_price) AS serial_potential_revenue,
                   COUNT(*) FILTER (WHERE source.entry_count <> 1) AS invalid_source_count
            FROM product_serial_units item
            JOIN candidates c ON c.id = item.product_id AND c.tracking_mode IN ('serial', 'lot_serial')
            CROSS JOIN LATERAL (
                SELECT COUNT(*) AS entry_count, MIN(entries.UnitCost) AS unit_cost
                FROM (
                    SELECT u.id AS SerialUnitId, s.id AS PurchaseSerialEntryId, s.purchase_price AS UnitCost
        FROM product_serial_units u
        JOIN purchase_order_line_serials s ON s.purchase_order_line_id = u.purchase_line_id
            AND upper(btrim(s.imei)) = upper(btrim(u.imei))
        JOIN purchase_order_lines l ON l.id = s.purchase_order_line_id AND l.product_id = u.product_id
        JOIN purchase_orders o ON o.id = l.purchase_order_id
        JOIN documents d ON d.id = o.document_id AND d.status = 'posted'
            AND d.document_type_code IN ('purchase_invoice', 'purchase_receipt')
                    WHERE u.id = item.id
                ) entries
            ) source
            WHERE item.status IN ('available', 'returned')
            GROUP BY item.product_id
        ),
        purchase_costs AS (
            SELECT pol.product_id,
               SUM(COALESCE(pol.serial_gross_amount, pol.quantity * pol.unit_cost)
                   - pol.line_discount_amount - pol.line_global_discount_amount) AS purchase_value,
               SUM(pol.quantity) AS purchase_quantity
        FROM purchase_order_lines pol
        JOIN purchase_orders po ON po.id = pol.purchase_order_id
        JOIN documents d ON d.id = po.document_id
        JOIN candidates c ON c.id = pol.product_id AND c.tracking_mode NOT IN ('serial', 'lot_serial')
        WHERE pol.product_id IS NOT NULL AND d.status = 'posted'
          AND d.document_type_code IN ('purchase_receipt', 'purchase_invoice')
        GROUP BY pol.product_id
        ),
        primary_barcodes AS (
            SELECT DISTINCT ON (product_id)
                   product_id,
                   barcode
            FROM product_barcodes
            WHERE product_id IN (SELECT id FROM candidates)
            ORDER BY product_id, is_primary DESC, id
        ),
        rows AS (
        SELECT  p.id AS ProductId,
            p.sku AS ProductSku,
            pb.barcode AS PrimaryBarcode,
            p.name AS ProductName,
            p.category AS FamilyName,
            p.unit_code AS UnitCode,
            p.tracking_mode AS TrackingMode,
            COALESCE(m.quantity_on_hand, 0) AS QuantityOnHand,
            CASE
                WHEN p.tracking_mode IN ('serial', 'lot_serial') THEN COALESCE(s.serial_quantity_available, 0)
                ELSE COALESCE(m.quantity_on_hand, 0)
            END AS QuantityAvailable,
            CASE
                WHEN p.tracking_mode IN ('serial', 'lot_serial')
                    THEN COALESCE(ROUND(s.serial_stock_value / NULLIF(s.serial_quantity_available, 0), 2), 0)
                WHEN p.tracking_mode = 'lot' AND COALESCE(l.lot_quantity_on_hand, 0) > 0
                    THEN ROUND(COALESCE(l.lot_stock_value, 0) / l.lot_quantity_on_hand, 2)
                ELSE ROUND(CASE WHEN COALESCE(pc.purchase_quantity, 0) > 0 THEN pc.purchase_value / pc.purchase_quantity ELSE p.purchase_price END, 2)
            END AS UnitCost,
            CASE
                WHEN p.tracking_mode IN ('serial', 'lot_serial') THEN ROUND(COALESCE(s.serial_stock_value, 0), 2)
                WHEN p.tracking_mode = 'lot' THEN ROUND(COALESCE(l.lot_stock_value, 0), 2)
                ELSE ROUND(COALESCE(m.non_lot_quantity_on_hand, 0) * (CASE WHEN COALESCE(pc.purchase_quantity, 0) > 0 THEN pc.purchase_value / pc.purchase_quantity ELSE p.purchase_price END), 2)
            END AS StockValue,
            p.sale_price AS SalePrice,
            CASE
                WHEN p.tracking_mode IN ('serial', 'lot_serial') THEN ROUND(COALESCE(s.serial_potential_revenue, 0), 2)
                ELSE ROUND(COALESCE(m.quantity_on_hand, 0) * p.sale_price, 2)
            END AS PotentialRevenue,
            CASE
                WHEN p.tracking_mode IN ('serial', 'lot_serial') THEN ROUND(COALESCE(s.serial_potential_revenue, 0) - COALESCE(s.serial_stock_value, 0), 2)
                WHEN p.tracking_mode = 'lot' THEN ROUND((COALESCE(m.quantity_on_hand, 0) * p.sale_price) - COALESCE(l.lot_stock_value, 0), 2)
                ELSE ROUND((COALESCE(m.non_lot_quantity_on_hand, 0) * p.sale_price) - (COALESCE(m.non_lot_quantity_on_hand, 0) * (CASE WHEN COALESCE(pc.purchase_quantity, 0) > 0 THEN pc.purchase_value / pc.purchase_quantity ELSE p.purchase_price END)), 2)
            END AS PotentialMargin,
            CASE
                WHEN p.tracking_mode IN ('serial', 'lot_serial') AND COALESCE(s.invalid_source_count, 0) > 0 THEN 'serial_cost_source_missing'
                WHEN p.tracking_mode IN ('serial', 'lot_serial') THEN 'exact_serial'
                WHEN p.tracking_mode = 'lot' THEN 'exact_lot'
                WHEN COALESCE(pc.purchase_quantity, 0) > 0 THEN 'weighted_average_purchase'
                ELSE 'product_card_cost'
            END AS ValuationMethod,
            m.last_movement_at AS LastMovementAt
         FROM candidates p
         LEFT JOIN movement_stock m ON m.product_id = p.id
         LEFT JOIN lot_values l ON l.product_id = p.id
         LEFT JOIN serial_values s ON s.product_id = p.id
         LEFT JOIN purchase_costs pc ON pc.product_id = p.id
         LEFT JOIN primary_barcodes pb ON pb.product_id = p.id
        )
        SELECT *
        FROM rows
        WHERE ValuationMethod = 'serial_cost_source_missing'
           OR @Status IS NULL
           OR @Status = 'all'
           OR (@Status = 'positive' AND QuantityAvailable > 0)
           OR (@Status = 'zero' AND QuantityAvailable = 0)
           OR (@Status = 'valued' AND StockValue > 0)
        """;

    /// <summary>
    /// Valuation grid: ProductId, with a default order by stock value descending, then name.
    /// </summary>
    private static readonly GridReadDefinition<InventoryValuationListItem> ValuationDefinition = new("ProductId", [new("StockValue", Descending: true), new("ProductName", Descending: false)]);

    /// <summary>
    /// Paged valuation. When no After cursor is given, it first checks the whole search result for
    /// products flagged serial_cost_source_missing and then computes totals. The page read itself
    /// is checked again before returning.
    /// </summary>
    public async Task<ReadPage<InventoryValuationListItem>> SearchValuationPageAsync(
        string? search, GridReadQuery query, string? searchMode = null, string? status = null,
        CancellationToken cancellationToken = default)
    {
        await using var connection = _db.Open();
        var args = new
        {
            Search = string.IsNullOrWhiteSpace(search) ? null : $"%{search.Trim()}%",
            SearchMode = NormalizeSearchMode(searchMode),
            Status = NormalizeFilter(status)
        };
        // Totals stay null on pages read with an After cursor and are filled only when it is
        // absent.
        IReadOnlyDictionary<string, decimal>? totals = null;
        if (query.After is null)
        {
            // EXISTS over the whole valuation, not just the page, so a flagged product anywhere in
            // the search result fails the request, even one that would sort onto a later page.
            var invalidExists = await connection.ExecuteScalarAsync<bool>(new CommandDefinition(
                "SELECT EXISTS(SELECT 1 FROM (" + ValuationListSql + ") valuation WHERE ValuationMethod = 'serial_cost_source_missing')",
                args, flags: CommandFlags.Buffered, cancellationToken: cancellationToken));
            if (invalidExists) throw new InvalidOperationException("inventory_cost_source_missing");
            // Runs only after the check above, so the StockValue and PotentialMargin totals are
            // never summed over a set that includes a flagged product.
            totals = await GridPageSql.SumAsync<InventoryValuationListItem>(
                connection, ValuationListSql, args, query, ValuationDefinition,
                ["StockValue", "PotentialMargin"], cancellationToken);
        }
        // Cursor pages skip the whole-set check, so this read depends on the item check right
        // after it.
        var page = await GridPageSql.ReadAsync<InventoryValuationListItem>(
            connection, ValuationListSql, args, query, ValuationDefinition, cancellationToken);
        // Flagged rows are returned under any status, so a flagged product on this page raises the
        // same error as the bounded list.
        if (page.Items.Any(x => x.ValuationMethod == "serial_cost_source_missing"))
            throw new InvalidOperationException("inventory_cost_source_missing");
        // Returns the page as read with Totals replaced, null on cursor pages and the sums
        // otherwise.
        return page with { Totals = totals };
    }
}
