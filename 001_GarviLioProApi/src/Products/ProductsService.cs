/*
 * Reads and writes product records in PostgreSQL through Dapper, with one short-lived connection
 * per public call. Lookups include list search, exact barcode lookup and scan resolution, and they
 * all return the same list projection: primary barcode, barcode count, stock quantities, available
 * serial count and latest carton size. A scan that matches no barcode falls back to serialized
 * units by IMEI or serial number. Create and update follow a fixed order: normalize and validate
 * the request, check for a probable duplicate, write the product, replace its barcodes, commit,
 * and then re-read the detail on a fresh connection. Failures surface as InvalidOperationException
 * carrying a short code string such as product_not_found or duplicate_product.
 */
using Dapper;
using GarviLio.Pro.Core.Lists;
using GarviLio.Pro.Core.Products;
using GarviLio.Pro.Api.Data;
using Npgsql;

namespace GarviLio.Pro.Api.Products;

public sealed class ProductsService
{
    /// <summary>
    /// Each public method opens and disposes its own connection from this. The private helpers
    /// instead take the caller's connection and transaction, so their work joins the caller's unit
    /// of work.
    /// </summary>
    private readonly Db _db;
    /// <summary>
    /// Row key "Id" and a default sort on Name, handed to GridPageSql so paged reads of ListSql get
    /// a stable order when the grid query specifies none.
    /// </summary>
    private static readonly GridReadDefinition<ProductListItem> ListDefinition = new(
        key: "Id",
        defaultSorts: [new GridSort("Name")]);
    /// <summary>
    /// The matched CTE filters products by the active flag and by an ILIKE pattern against SKU,
    /// name, any barcode, or any serial unit's IMEI or serial number. The outer select adds the
    /// barcode flagged primary (else the lowest id), the barcode count, and on-hand stock from
    /// product_stock_balances. Available stock is on-hand minus lot reservations, floored at zero:
    /// on-hand 5 and reserved 8 give 0. It also adds the count of units with status available or
    /// returned, and the carton size from the most recently updated packaging row. No ORDER BY or
    /// LIMIT is included, so callers append their own.
    /// </summary>
    private const string ListSql = """
WITH matched AS (
    SELECT p.id,
           p.sku,
           p.name,
           p.description,
           p.product_type,
           p.category,
           p.brand,
           p.lifecycle_state,
           p.unit_code,
           p.purchase_price,
           p.sale_price,
           p.tax_rate,
           p.minimum_stock,
           p.reorder_point,
           p.track_inventory,
           p.track_by_lot,
           p.tracking_mode,
           p.can_be_sold,
           p.can_be_purchased,
           p.is_active,
           p.legacy_id,
           p.created_at,
           p.updated_at
    FROM products p
    WHERE (@IncludeInactive = TRUE OR p.is_active = TRUE)
      AND (
            @Search IS NULL
            OR p.sku ILIKE @Search
            OR p.name ILIKE @Search
            OR EXISTS (
                SELECT 1
                FROM product_barcodes x
                WHERE x.product_id = p.id
                  AND x.barcode ILIKE @Search
            )
            OR EXISTS (
                SELECT 1
                FROM product_serial_units psu
                WHERE psu.product_id = p.id
                  AND (
                      psu.imei ILIKE @Search
                      OR psu.serial_number ILIKE @Search
                  )
            )
          )
)
SELECT p.id,
       p.sku,
       pb.barcode AS PrimaryBarcode,
       COALESCE(bc.barcode_count, 0) AS BarcodeCount,
       p.name,
       p.description,
       p.product_type AS ProductType,
       p.category,
       p.brand,
       p.lifecycle_state AS LifecycleState,
       p.unit_code AS UnitCode,
       p.purchase_price AS PurchasePrice,
       p.sale_price AS SalePrice,
       p.tax_rate AS TaxRate,
       p.minimum_stock AS MinimumStock,
       p.reorder_point AS ReorderPoint,
       COALESCE(m.quantity_on_hand, 0) AS QuantityOnHand,
       GREATEST(COALESCE(m.quantity_on_hand, 0) - COALESCE(r.quantity_reserved, 0), 0) AS QuantityAvailable,
       COALESCE(s.available_serial_count, 0) AS AvailableSerialCount,
       p.track_inventory AS TrackInventory,
       p.track_by_lot AS TrackByLot,
       p.tracking_mode AS TrackingMode,
       p.can_be_sold AS CanBeSold,
       p.can_be_purchased AS CanBePurchased,
       p.is_active AS IsActive,
       p.legacy_id AS LegacyId,
       p.created_at AS CreatedAt,
       p.updated_at AS UpdatedAt,
       (SELECT psp.units_per_carton
        FROM product_supplier_packaging psp
        WHERE psp.product_id = p.id
        ORDER BY psp.updated_at DESC
        LIMIT 1) AS LastUnitsPerCarton
FROM matched p
LEFT JOIN LATERAL (
    SELECT barcode
    FROM product_barcodes
    WHERE product_id = p.id
    ORDER BY is_primary DESC, id
    LIMIT 1
) pb ON TRUE
LEFT JOIN LATERAL (
    SELECT COUNT(*)::int AS barcode_count
    FROM product_barcodes
    WHERE product_id = p.id
) bc ON TRUE
LEFT JOIN product_stock_balances m ON m.product_id = p.id
LEFT JOIN LATERAL (
    SELECT COALESCE(SUM(ilb.quantity_reserved), 0) AS quantity_reserved
    FROM inventory_lot_balances ilb
    JOIN inventory_lots il ON il.id = ilb.lot_id
    WHERE il.product_id = p.id
) r ON TRUE
LEFT JOIN LATERAL (
    SELECT COUNT(*) FILTER (WHERE status IN ('available', 'returned'))::int AS available_serial_count
    FROM product_serial_units
    WHERE product_id = p.id
) s ON TRUE
""";

    public ProductsService(Db db)
    {
        _db = db;
    }

    /// <summary>
    /// Blank input returns null before any connection is opened. The SQL trims and upper-cases both
    /// sides, so " abc123 " finds a stored "ABC123". LIMIT 1 inside the CTE keeps the result to at
    /// most one product even when several barcode rows match. On-hand stock here is the sum of
    /// inventory_movements.quantity for the product.
    /// </summary>
    public async Task<ProductListItem?> FindByBarcodeAsync(string barcode, bool includeInactive)
    {
        if (string.IsNullOrWhiteSpace(barcode)) return null;
        await using var connection = _db.Open();
        const string sql = """
WITH matched AS (
    SELECT p.id,
           p.sku,
           p.name,
           p.description,
           p.product_type,
           p.category,
           p.brand,
           p.lifecycle_state,
           p.unit_code,
           p.purchase_price,
           p.sale_price,
           p.tax_rate,
           p.minimum_stock,
           p.reorder_point,
           p.track_inventory,
           p.track_by_lot,
           p.tracking_mode,
           p.can_be_sold,
           p.can_be_purchased,
           p.is_active,
           p.legacy_id,
           p.created_at,
           p.updated_at
    FROM product_barcodes pb
    JOIN products p ON p.id = pb.product_id
    WHERE upper(btrim(pb.barcode)) = upper(btrim(@Barcode))
      AND (@IncludeInactive = TRUE OR p.is_active = TRUE)
    LIMIT 1
)
SELECT p.id,
       p.sku,
       primary_barcode.barcode AS PrimaryBarcode,
       COALESCE(bc.barcode_count, 0) AS BarcodeCount,
       p.name,
       p.description,
       p.product_type AS ProductType,
       p.category,
       p.brand,
       p.lifecycle_state AS LifecycleState,
       p.unit_code AS UnitCode,
       p.purchase_price AS PurchasePrice,
       p.sale_price AS SalePrice,
       p.tax_rate AS TaxRate,
       p.minimum_stock AS MinimumStock,
       p.reorder_point AS ReorderPoint,
       COALESCE(m.quantity_on_hand, 0) AS QuantityOnHand,
       GREATEST(COALESCE(m.quantity_on_hand, 0) - COALESCE(r.quantity_reserved, 0), 0) AS QuantityAvailable,
       COALESCE(s.available_serial_count, 0) AS AvailableSerialCount,
       p.track_inventory AS TrackInventory,
       p.track_by_lot AS TrackByLot,
       p.tracking_mode AS TrackingMode,
       p.can_be_sold AS CanBeSold,
       p.can_be_purchased AS CanBePurchased,
       p.is_active AS IsActive,
       p.legacy_id AS LegacyId,
       p.created_at AS CreatedAt,
       p.updated_at AS UpdatedAt,
       (SELECT psp.units_per_carton
        FROM product_supplier_packaging psp
        WHERE psp.product_id = p.id
        ORDER BY psp.updated_at DESC
        LIMIT 1) AS LastUnitsPerCarton
FROM matched p
LEFT JOIN LATERAL (
    SELECT barcode
    FROM product_barcodes
    WHERE product_id = p.id
    ORDER BY is_primary DESC, id
    LIMIT 1
) primary_barcode ON TRUE
LEFT JOIN LATERAL (
    SELECT COUNT(*)::int AS barcode_count
    FROM product_barcodes
    WHERE product_id = p.id
) bc ON TRUE
LEFT JOIN LATERAL (
    SELECT SUM(quantity) AS quantity_on_hand
    FROM inventory_movements
    WHERE product_id = p.id
) m ON TRUE
LEFT JOIN LATERAL (
    SELECT COALESCE(SUM(ilb.quantity_reserved), 0) AS quantity_reserved
    FROM inventory_lot_balances ilb
    JOIN inventory_lots il ON il.id = ilb.lot_id
    WHERE il.product_id = p.id
) r ON TRUE
LEFT JOIN LATERAL (
    SELECT COUNT(*) FILTER (WHERE status IN ('available', 'returned'))::int AS available_serial_count
    FROM product_serial_units
    WHERE product_id = p.id
) s ON TRUE
""";
        // Every lateral join yields exactly one row per matched product, so this query returns
        // zero or one row. That is what QuerySingleOrDefaultAsync needs, since it throws on more
        // than one row.
        return await connection.QuerySingleOrDefaultAsync<ProductListItem>(sql, new
        {
            Barcode = barcode.Trim(),
            IncludeInactive = includeInactive
        });
    }

    /// <summary>
    /// Resuelve un código escaneado al productId + (opcionalmente) los datos de la
    /// unidad serializada cuando el código corresponde al IMEI/serial de una unidad.
    /// </summary>
    public async Task<ProductScanMatch?> ResolveScanAsync(string code, bool includeInactive, bool forSale)
    {
        // Empty or whitespace codes resolve to nothing rather than running either lookup.
        if (string.IsNullOrWhiteSpace(code)) return null;
        var trimmed = code.Trim();

        // Barcodes take precedence: a code that is both a barcode and a unit's IMEI resolves as
        // the barcode, with no serial info.
        var product = await FindByBarcodeAsync(trimmed, includeInactive);
        if (product is not null)
        {
            return new ProductScanMatch(product, "barcode", null);
        }

        // Opened only after the barcode lookup fails; FindByBarcodeAsync uses and disposes its own
        // separate connection.
        await using var connection = _db.Open();
        // Matches the IMEI, or the serial number when one is present, using the same trim and
        // case-insensitive rule as barcodes. The lot join is a LEFT JOIN, so units without a lot
        // still match, with a null LotCode.
        const string serialSql = """
SELECT psu.id AS SerialUnitId,
       psu.product_id AS ProductId,
       psu.imei AS Imei,
       psu.serial_number AS SerialNumber,
       psu.condition_code AS ConditionCode,
       psu.lot_id AS LotId,
       l.lot_code AS LotCode,
       psu.planned_sale_price AS PlannedSalePrice,
       psu.status AS Status
FROM product_serial_units psu
LEFT JOIN inventory_lots l ON l.id = psu.lot_id
WHERE upper(btrim(psu.imei)) = upper(btrim(@Code))
   OR (
       psu.serial_number IS NOT NULL
       AND upper(btrim(psu.serial_number)) = upper(btrim(@Code))
   )
LIMIT 1
""";
        var serialRow = await connection.QuerySingleOrDefaultAsync<SerialScanRow>(serialSql, new { Code = trimmed });
        // An unknown code yields null, the same result as blank input.
        if (serialRow is null) return null;

        // Only when selling does status matter. Available and returned pass, compared
        // case-insensitively, which is the same pair counted in AvailableSerialCount. Any other
        // status throws instead of returning null, so callers can tell "not found" apart from "not
        // sellable". When forSale is false, units in any status are returned.
        if (forSale && !string.Equals(serialRow.Status, "available", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(serialRow.Status, "returned", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("serial_not_available_for_sale");
        }

        // Reuses the open connection and respects includeInactive. A unit whose product is
        // inactive therefore resolves to null when inactive products are excluded.
        var serialProduct = await LoadProductListItemAsync(connection, serialRow.ProductId, includeInactive);
        if (serialProduct is null) return null;

        var serialInfo = new ProductScanSerialInfo(
            serialRow.SerialUnitId,
            serialRow.Imei,
            serialRow.SerialNumber,
            serialRow.ConditionCode,
            serialRow.LotId,
            serialRow.LotCode,
            serialRow.PlannedSalePrice,
            serialRow.Status);

        // The "imei" tag is used whether the code matched the IMEI or the serial number.
        return new ProductScanMatch(serialProduct, "imei", serialInfo);
    }

    /// <summary>
    /// A missing id throws product_not_found rather than returning null. The barcodes and the last
    /// purchase are then filled in by two further queries on the same connection.
    /// </summary>
    public async Task<ProductDetailItem?> GetDetailAsync(long id)
    {
        await using var connection = _db.Open();
        const string productSql = """
SELECT id,
       sku,
       name,
       description,
       product_type AS ProductType,
       category,
       brand,
       lifecycle_state AS LifecycleState,
       unit_code AS UnitCode,
       purchase_price AS PurchasePrice,
       sale_price AS SalePrice,
       tax_rate AS TaxRate,
       minimum_stock AS MinimumStock,
       reorder_point AS ReorderPoint,
       track_inventory AS TrackInventory,
       track_by_lot AS TrackByLot,
       tracking_mode AS TrackingMode,
       can_be_sold AS CanBeSold,
       can_be_purchased AS CanBePurchased,
       is_active AS IsActive,
       legacy_id AS LegacyId,
       created_at AS CreatedAt,
       updated_at AS UpdatedAt
FROM products
WHERE id = @Id
""";
        var product = await connection.QuerySingleOrDefaultAsync<ProductDetailItem>(productSql, new { Id = id });
        if (product is null) throw new InvalidOperationException("product_not_found");

        const string barcodeSql = """
SELECT id,
       barcode,
       label,
       is_primary AS IsPrimary
FROM product_barcodes
WHERE product_id = @ProductId
ORDER BY is_primary DESC, id
""";
        // Barcodes are ordered primary first, then by id, which is the same order the list SQL
        // uses to pick PrimaryBarcode.
        var barcodes = (await connection.QueryAsync<ProductBarcodeItem>(barcodeSql, new { ProductId = id })).AsList();
        product.Barcodes = barcodes;
        product.BarcodeCount = barcodes.Count;
        // Falls back to the first barcode when none is flagged primary, and to null when the
        // product has no barcodes.
        product.PrimaryBarcode = barcodes.FirstOrDefault(x => x.IsPrimary)?.Barcode ?? barcodes.FirstOrDefault()?.Barcode;
        // Only posted documents count. The latest posting date wins, and ties on the same date go
        // to the highest line id.
        const string lastPurchaseSql = """
SELECT po.supplier_id AS LastSupplierId,
       po.supplier_name AS LastSupplierName,
       d.posting_date AS LastPurchaseDate,
       pol.unit_cost AS LastPurchaseCost
FROM purchase_order_lines pol
JOIN purchase_orders po ON po.id = pol.purchase_order_id
JOIN documents d ON d.id = po.document_id
WHERE pol.product_id = @ProductId
  AND d.status = 'posted'
ORDER BY d.posting_date DESC, pol.id DESC
LIMIT 1
""";
        var lastPurchase = await connection.QuerySingleOrDefaultAsync<LastPurchaseRow>(lastPurchaseSql, new { ProductId = id });
        // With no posted purchase, the last-supplier fields keep whatever defaults
        // ProductDetailItem gives them.
        if (lastPurchase is not null)
        {
            product.LastSupplierId = lastPurchase.LastSupplierId;
            product.LastSupplierName = lastPurchase.LastSupplierName;
            product.LastPurchaseDate = lastPurchase.LastPurchaseDate;
            product.LastPurchaseCost = lastPurchase.LastPurchaseCost;
        }

        return product;
    }

    /// <summary>
    /// Normalize runs first, so an invalid payload throws before a connection is opened. The
    /// duplicate check sits outside the try, so its probable_duplicate_product error is not
    /// rewrapped. Any exception before CommitAsync leaves the transaction uncommitted, and
    /// disposing it rolls back the product and barcode inserts together.
    /// </summary>
    public async Task<ProductDetailItem?> CreateAsync(ProductSaveRequest request)
    {
        var product = Normalize(request);
        await using var connection = _db.Open();
        await using var transaction = await connection.BeginTransactionAsync();
        await EnsureNoProbableDuplicateAsync(connection, transaction, null, product);
        long id;
        try
        {
            // The SKU number comes from a database sequence inside the transaction. Sequence
            // values are not returned on rollback, so a failed create leaves a gap in the SKU
            // numbers.
            var sku = await GenerateSkuAsync(connection, transaction);
        const string sql = """
INSERT INTO products (
    sku,
    name,
    description,
    product_type,
    category,
    brand,
    lifecycle_state,
    unit_code,
    purchase_price,
    sale_price,
    tax_rate,
    minimum_stock,
    reorder_point,
    track_inventory,
    track_by_lot,
    tracking_mode,
    can_be_sold,
    can_be_purchased,
    is_active
)
VALUES (
    @Sku,
    @Name,
    @Description,
    @ProductType,
    @Category,
    @Brand,
    @LifecycleState,
    @UnitCode,
    @PurchasePrice,
    @SalePrice,
    @TaxRate,
    @MinimumStock,
    @ReorderPoint,
    @TrackInventory,
    @TrackByLot,
    @TrackingMode,
    @CanBeSold,
    @CanBePurchased,
    @IsActive
)
RETURNING id
""";
            // legacy_id, created_at and updated_at are not supplied here, so the product gets
            // whatever the table assigns them.
            id = await connection.ExecuteScalarAsync<long>(sql, new
            {
                Sku = sku,
                product.Name,
                product.Description,
                product.ProductType,
                product.Category,
                product.Brand,
                product.LifecycleState,
                product.UnitCode,
                product.PurchasePrice,
                product.SalePrice,
                product.TaxRate,
                product.MinimumStock,
                product.ReorderPoint,
                product.TrackInventory,
                product.TrackByLot,
                product.TrackingMode,
                product.CanBeSold,
                product.CanBePurchased,
                product.IsActive
            }, transaction);

            // Barcodes are inserted in the same transaction as the product, so a barcode conflict
            // also undoes the product row.
            await UpsertBarcodesAsync(connection, transaction, id, product.Barcodes);
            await transaction.CommitAsync();
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UniqueViolation)
        {
            throw new InvalidOperationException("duplicate_product", ex);
        }

        // The detail is re-read after commit on a new connection, so the result reflects the
        // stored, normalized values.
        return await GetDetailAsync(id);
    }

    /// <summary>
    /// Passing the id to the duplicate check keeps the product from matching itself. The SKU is
    /// never changed by an update.
    /// </summary>
    public async Task<ProductDetailItem?> UpdateAsync(long id, ProductSaveRequest request)
    {
        var product = Normalize(request);
        await using var connection = _db.Open();
        await using var transaction = await connection.BeginTransactionAsync();
        await EnsureNoProbableDuplicateAsync(connection, transaction, id, product);
        try
        {
        const string sql = """
UPDATE products
SET name = @Name,
    description = @Description,
    product_type = @ProductType,
    category = @Category,
    brand = @Brand,
    lifecycle_state = @LifecycleState,
    unit_code = @UnitCode,
    purchase_price = @PurchasePrice,
    sale_price = @SalePrice,
    tax_rate = @TaxRate,
    minimum_stock = @MinimumStock,
    reorder_point = @ReorderPoint,
    track_inventory = @TrackInventory,
    track_by_lot = @TrackByLot,
    tracking_mode = @TrackingMode,
    can_be_sold = @CanBeSold,
    can_be_purchased = @CanBePurchased,
    is_active = @IsActive,
    updated_at = now()
WHERE id = @Id
""";
            var updated = await connection.ExecuteAsync(sql, new { Id = id, product.Name, product.Description, product.ProductType, product.Category, product.Brand, product.LifecycleState, product.UnitCode, product.PurchasePrice, product.SalePrice, product.TaxRate, product.MinimumStock, product.ReorderPoint, product.TrackInventory, product.TrackByLot, product.TrackingMode, product.CanBeSold, product.CanBePurchased, product.IsActive }, transaction);
            // Zero affected rows means the id does not exist. This error is not a
            // PostgresException, so it escapes unchanged, and disposing the transaction rolls it
            // back.
            if (updated == 0) throw new InvalidOperationException("product_not_found");

            // Barcodes are replaced wholesale: all existing rows are deleted and the normalized
            // list is inserted again, so barcode ids change on every save. An empty list leaves
            // the product with no barcodes.
            await connection.ExecuteAsync("DELETE FROM product_barcodes WHERE product_id = @ProductId", new { ProductId = id }, transaction);
            await UpsertBarcodesAsync(connection, transaction, id, product.Barcodes);
            await transaction.CommitAsync();
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UniqueViolation)
        {
            throw new InvalidOperationException("duplicate_product", ex);
        }

        return await GetDetailAsync(id);
    }

    /// <summary>
    /// Touches only the active flag and updated_at. The reload passes includeInactive true so that
    /// a just-deactivated product is still returned.
    /// </summary>
    public async Task<ProductListItem?> SetActiveAsync(long id, bool isActive)
    {
        await using var connection = _db.Open();
        var updated = await connection.ExecuteAsync(
            "UPDATE products SET is_active = @IsActive, updated_at = now() WHERE id = @Id",
            new { Id = id, IsActive = isActive });
        if (updated == 0) throw new InvalidOperationException("product_not_found");

        return await LoadProductListItemAsync(connection, id, true);
    }

    private static async Task<string> GenerateSkuAsync(NpgsqlConnection connection, NpgsqlTransaction transaction)
    {
        var numeric = await connection.ExecuteScalarAsync<long>(
            "SELECT nextval('product_sku_seq')",
            transaction: transaction);
        // Zero-padded to at least eight digits: 42 becomes "PRD-00000042", while 123456789 becomes
        // "PRD-123456789" with no truncation.
        return $"PRD-{numeric:00000000}";
    }

    /// <summary>
    /// Inserts one row per barcode. Dapper runs the statement once for each element of the
    /// projected sequence, all inside the given transaction. An empty collection returns without
    /// issuing any query. This method never removes existing rows, so UpdateAsync deletes them
    /// first.
    /// </summary>
    private static async Task UpsertBarcodesAsync(NpgsqlConnection connection, NpgsqlTransaction transaction, long productId, IReadOnlyCollection<ProductBarcodeSaveRequest> barcodes)
    {
        if (barcodes.Count == 0)
        {
            return;
        }

        const string sql = """
INSERT INTO product_barcodes (product_id, barcode, label, is_primary)
VALUES (@ProductId, @Barcode, @Label, @IsPrimary)
""";
        await connection.ExecuteAsync(sql, barcodes.Select(x => new
        {
            ProductId = productId,
            x.Barcode,
            x.Label,
            x.IsPrimary
        }), transaction);
    }

    /// <summary>
    /// Treats a product as a probable duplicate when name and unit code match case-insensitively,
    /// and brand and category match case-insensitively with null counted as empty. For example,
    /// "Cable USB" with no brand matches an existing "cable usb" whose brand is null or empty.
    /// Inactive products are included in the check. When productId is given, that row is excluded.
    /// </summary>
    private static async Task EnsureNoProbableDuplicateAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long? productId,
        ProductSaveRequest request)
    {
        const string sql = """
SELECT id
FROM products
WHERE lower(name) = lower(@Name)
  AND COALESCE(lower(brand), '') = COALESCE(lower(@Brand), '')
  AND COALESCE(lower(category), '') = COALESCE(lower(@Category), '')
  AND lower(unit_code) = lower(@UnitCode)
  AND (@ProductId IS NULL OR id <> @ProductId)
LIMIT 1
""";
        var duplicateId = await connection.ExecuteScalarAsync<long?>(
            sql,
            new
            {
                ProductId = productId,
                request.Name,
                request.Brand,
                request.Category,
                request.UnitCode
            },
            transaction);
        if (duplicateId.HasValue)
        {
            throw new InvalidOperationException("probable_duplicate_product");
        }
    }

    /// <summary>
    /// Trims text fields and applies defaults: lifecycle "active" and unit "pcs". Blank optional
    /// text becomes null. Barcodes are trimmed and upper-cased, blank ones are dropped, and
    /// duplicates keep their first occurrence. The remaining steps validate ranges, resolve
    /// tracking, and apply product-type rules.
    /// </summary>
    private static ProductSaveRequest Normalize(ProductSaveRequest request)
    {
        var name = request.Name.Trim();
        var productType = ProductTypeRules.NormalizeType(request.ProductType);
        var lifecycleState = string.IsNullOrWhiteSpace(request.LifecycleState) ? "active" : request.LifecycleState.Trim();
        var unitCode = string.IsNullOrWhiteSpace(request.UnitCode) ? "pcs" : request.UnitCode.Trim();
        var description = string.IsNullOrWhiteSpace(request.Description) ? null : request.Description.Trim();
        var category = string.IsNullOrWhiteSpace(request.Category) ? null : request.Category.Trim();
        var brand = string.IsNullOrWhiteSpace(request.Brand) ? null : request.Brand.Trim();
        var barcodes = request.Barcodes
            .Where(x => !string.IsNullOrWhiteSpace(x.Barcode))
            .Select(x => new ProductBarcodeSaveRequest(NormalizeBarcode(x.Barcode), string.IsNullOrWhiteSpace(x.Label) ? null : x.Label.Trim(), x.IsPrimary))
            .DistinctBy(x => x.Barcode, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new InvalidOperationException("invalid_product_payload");
        }

        // Range checks use the raw request values before rounding. Prices and stock thresholds
        // must be at least 0, and the tax rate must lie between 0 and 100 inclusive.
        if (request.PurchasePrice < 0 || request.SalePrice < 0 || request.TaxRate < 0 || request.TaxRate > 100 || request.MinimumStock < 0 || request.ReorderPoint < 0)
        {
            throw new InvalidOperationException("invalid_product_price");
        }

        var trackingMode = NormalizeTrackingMode(request.TrackingMode, request.TrackInventory, request.TrackByLot);
        // Lot tracking is on if it was requested or if the mode implies lots. For example, mode
        // "lot_serial" with TrackByLot false still gives true.
        var trackByLot = request.TrackByLot || trackingMode is "lot" or "lot_serial";
        // Lot tracking requires inventory tracking. TrackInventory false with TrackByLot true
        // throws invalid_lot_tracking, even though the mode was forced to "none".
        if (!request.TrackInventory && trackByLot)
        {
            throw new InvalidOperationException("invalid_lot_tracking");
        }
        if (!request.TrackInventory && trackingMode is "serial" or "lot_serial")
        {
            throw new InvalidOperationException("invalid_serial_tracking");
        }
        // From here on, the tracking flags, mode, purchasability, purchase price and stock
        // thresholds are taken from what ProductTypeRules.Apply returns, not from the request.
        var capabilities = ProductTypeRules.Apply(productType, new ProductCapabilities(
            request.TrackInventory,
            trackByLot,
            trackingMode,
            request.CanBePurchased,
            request.PurchasePrice,
            request.MinimumStock,
            request.ReorderPoint));

        if (barcodes.Count > 0)
        {
            // With no barcode flagged primary, the first one becomes primary. [A, B], both
            // unflagged, becomes A primary. Two or more flagged barcodes are rejected below.
            if (barcodes.All(x => !x.IsPrimary))
            {
                barcodes[0] = barcodes[0] with { IsPrimary = true };
            }

            if (barcodes.Count(x => x.IsPrimary) > 1)
            {
                throw new InvalidOperationException("invalid_primary_barcode");
            }
        }

        // Rounding uses decimal.Round's default midpoint-to-even rule: prices and tax to 2 places,
        // so 10.125 becomes 10.12, and stock thresholds to 3 places. CanBeSold and IsActive pass
        // through from the request unchanged.
        return new ProductSaveRequest(
            name,
            description,
            productType,
            category,
            brand,
            lifecycleState,
            unitCode,
            decimal.Round(capabilities.PurchasePrice, 2),
            decimal.Round(request.SalePrice, 2),
            decimal.Round(request.TaxRate, 2),
            decimal.Round(capabilities.MinimumStock, 3),
            decimal.Round(capabilities.ReorderPoint, 3),
            capabilities.TrackInventory,
            capabilities.TrackByLot,
            request.CanBeSold,
            capabilities.CanBePurchased,
            request.IsActive,
            barcodes,
            capabilities.TrackingMode);
    }

    /// <summary>
    /// A blank value defaults from the lot flag: "lot" or "none". Any other value is trimmed and
    /// lower-cased, so " Serial " becomes "serial". Disabling inventory forces "none" before
    /// validation, so an unknown value such as "batch" throws only when inventory tracking is on.
    /// </summary>
    private static string NormalizeTrackingMode(string? value, bool trackInventory, bool trackByLot)
    {
        var mode = string.IsNullOrWhiteSpace(value)
            ? trackByLot ? "lot" : "none"
            : value.Trim().ToLowerInvariant();
        if (!trackInventory) mode = "none";
        return mode is "none" or "lot" or "serial" or "lot_serial"
            ? mode
            : throw new InvalidOperationException("invalid_tracking_mode");
    }

    /// <summary>
    /// Stored barcodes are upper-case and trimmed, in line with the upper(btrim()) comparisons used
    /// when looking them up.
    /// </summary>
    private static string NormalizeBarcode(string value) => value.Trim().ToUpperInvariant();

    /// <summary>
    /// Same projection as FindByBarcodeAsync, including on-hand summed from inventory_movements,
    /// but selected by id and run on the caller's connection. Returns null when the id is missing,
    /// or when the product is inactive and inactive products are excluded.
    /// </summary>
    private static async Task<ProductListItem?> LoadProductListItemAsync(NpgsqlConnection connection, long productId, bool includeInactive)
    {
        const string sql = """
WITH matched AS (
    SELECT p.id,
           p.sku,
           p.name,
           p.description,
           p.product_type,
           p.category,
           p.brand,
           p.lifecycle_state,
           p.unit_code,
           p.purchase_price,
           p.sale_price,
           p.tax_rate,
           p.minimum_stock,
           p.reorder_point,
           p.track_inventory,
           p.track_by_lot,
           p.tracking_mode,
           p.can_be_sold,
           p.can_be_purchased,
           p.is_active,
           p.legacy_id,
           p.created_at,
           p.updated_at
    FROM products p
    WHERE p.id = @ProductId
      AND (@IncludeInactive = TRUE OR p.is_active = TRUE)
)
SELECT p.id,
       p.sku,
       primary_barcode.barcode AS PrimaryBarcode,
       COALESCE(bc.barcode_count, 0) AS BarcodeCount,
       p.name,
       p.description,
       p.product_type AS ProductType,
       p.category,
       p.brand,
       p.lifecycle_state AS LifecycleState,
       p.unit_code AS UnitCode,
       p.purchase_price AS PurchasePrice,
       p.sale_price AS SalePrice,
       p.tax_rate AS TaxRate,
       p.minimum_stock AS MinimumStock,
       p.reorder_point AS ReorderPoint,
       COALESCE(m.quantity_on_hand, 0) AS QuantityOnHand,
       GREATEST(COALESCE(m.quantity_on_hand, 0) - COALESCE(r.quantity_reserved, 0), 0) AS QuantityAvailable,
       COALESCE(s.available_serial_count, 0) AS AvailableSerialCount,
       p.track_inventory AS TrackInventory,
       p.track_by_lot AS TrackByLot,
       p.tracking_mode AS TrackingMode,
       p.can_be_sold AS CanBeSold,
       p.can_be_purchased AS CanBePurchased,
       p.is_active AS IsActive,
       p.legacy_id AS LegacyId,
       p.created_at AS CreatedAt,
       p.updated_at AS UpdatedAt,
       (SELECT psp.units_per_carton
        FROM product_supplier_packaging psp
        WHERE psp.product_id = p.id
        ORDER BY psp.updated_at DESC
        LIMIT 1) AS LastUnitsPerCarton
FROM matched p
LEFT JOIN LATERAL (
    SELECT barcode
    FROM product_barcodes
    WHERE product_id = p.id
    ORDER BY is_primary DESC, id
    LIMIT 1
) primary_barcode ON TRUE
LEFT JOIN LATERAL (
    SELECT COUNT(*)::int AS barcode_count
    FROM product_barcodes
    WHERE product_id = p.id
) bc ON TRUE
LEFT JOIN LATERAL (
    SELECT SUM(quantity) AS quantity_on_hand
    FROM inventory_movements
    WHERE product_id = p.id
) m ON TRUE
LEFT JOIN LATERAL (
    SELECT COALESCE(SUM(ilb.quantity_reserved), 0) AS quantity_reserved
    FROM inventory_lot_balances ilb
    JOIN inventory_lots il ON il.id = ilb.lot_id
    WHERE il.product_id = p.id
) r ON TRUE
LEFT JOIN LATERAL (
    SELECT COUNT(*) FILTER (WHERE status IN ('available', 'returned'))::int AS available_serial_count
    FROM product_serial_units
    WHERE product_id = p.id
) s ON TRUE
""";
        return await connection.QuerySingleOrDefaultAsync<ProductListItem>(sql, new
        {
            ProductId = productId,
            IncludeInactive = includeInactive
        });
    }

    public async Task<IReadOnlyCollection<ProductListItem>> SearchAsync(string? search, bool includeInactive)
    {
        await using var connection = _db.Open();
        // Appends a fixed order by name, with id breaking ties, and caps the result at 500 rows.
        const string sql = ListSql + @"
ORDER BY name, id LIMIT 500";
        var rows = await connection.QueryAsync<ProductListItem>(sql, new
        {
            Search = SearchPattern(search),
            IncludeInactive = includeInactive
        });
        return rows.AsList();
    }

    public async Task<ReadPage<ProductListItem>> SearchPageAsync(string? search, bool includeInactive, GridReadQuery query, CancellationToken cancellationToken = default)
    {
        await using var connection = _db.Open();
        // The unordered ListSql is passed through so that GridPageSql can apply the query's paging
        // and sorting, with ListDefinition supplying the key and the default sort.
        return await GridPageSql.ReadAsync<ProductListItem>(
            connection,
            ListSql,
            new { Search = SearchPattern(search), IncludeInactive = includeInactive },
            query,
            ListDefinition,
            cancellationToken);
    }

    /// <summary>
    /// " ab " becomes "%ab%", a substring match for ILIKE. Blank input gives null, which switches
    /// the search filter off in ListSql. A % or _ typed in the search keeps its ILIKE wildcard
    /// meaning.
    /// </summary>
    private static string? SearchPattern(string? search) => string.IsNullOrWhiteSpace(search) ? null : $"%{search.Trim()}%";

    /// <summary>
    /// Row shape for the serial-unit scan query. Its property names match the SQL column aliases so
    /// that Dapper can map them.
    /// </summary>
    private sealed class SerialScanRow
    {
        public long SerialUnitId { get; set; }
        public long ProductId { get; set; }
        public string Imei { get; set; } = "";
        public string? SerialNumber { get; set; }
        public string ConditionCode { get; set; } = "";
        public long? LotId { get; set; }
        public string? LotCode { get; set; }
        public decimal PlannedSalePrice { get; set; }
        public string Status { get; set; } = "";
    }
}
