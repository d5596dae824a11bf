/*
 * Reads serialized inventory units from PostgreSQL through Dapper, joining each unit to its
 * product, lot, supplier and purchase and sale documents. Two SQL bodies share one projection and
 * join block. One is limited to a single product's available or returned units; the other filters
 * by an optional status and a search mode. List methods add their own ORDER BY and LIMIT, while
 * page methods pass the same SQL to GridPageSql with a sort definition. Every method opens and
 * disposes its own connection from the injected Db.
 */
using Dapper;
using GarviLio.Pro.Api.Data;
using GarviLio.Pro.Core.Lists;

namespace GarviLio.Pro.Api.Inventory;


internal sealed class SerialUnitQueries(Db db)
{
    /// <summary>
    /// Lists units of one product that can be picked, newest receipt first. Units without a
    /// received date come after dated ones, and Id breaks ties.
    /// </summary>
    internal async Task<IReadOnlyCollection<SerialUnitListItem>> SearchAvailableSerialsAsync(long productId, string? search, int limit = 100)
    {
        await using var connection = _db.Open();
        // A blank search becomes null, which switches off every search condition in the SQL.
        // Otherwise the trimmed text is wrapped in %, so ILIKE matches it anywhere, ignoring case:
        // ' 3567 ' becomes '%3567%'.
        var pattern = string.IsNullOrWhiteSpace(search) ? null : $"%{search.Trim()}%";
        // Caps rows to 1..200: a limit of 0 reads 1 row, and 1000 reads 200.
        var rowLimit = Math.Clamp(limit, 1, 200);
        var results = await connection.QueryAsync<SerialUnitListItem>($"{AvailableSerialListSql}\nORDER BY ReceivedAt DESC NULLS LAST, Id DESC LIMIT @Limit", new { ProductId = productId, Search = pattern, Limit = rowLimit });
        return results.AsList();
    }

    internal async Task<IReadOnlyCollection<SerialUnitListItem>> SearchSerialsAsync(string? search, string? status, int limit = 200, string? searchMode = null)
    {
        await using var connection = _db.Open();
        var pattern = string.IsNullOrWhiteSpace(search) ? null : $"%{search.Trim()}%";
        // An unknown status throws before any query runs; null means all statuses.
        var validStatus = ValidateStatus(status);
        var mode = NormalizeSearchMode(searchMode);
        // Clamped to 1..500, a wider cap than the available-unit list.
        var rowLimit = Math.Clamp(limit, 1, 500);
        var results = await connection.QueryAsync<SerialUnitListItem>($"{SerialListSql}\nORDER BY UpdatedAt DESC, Id DESC LIMIT @Limit", new { Search = pattern, SearchMode = mode, Status = validStatus, Limit = rowLimit });
        return results.AsList();
    }

    internal async Task<SerialUnitListItem> GetSerialAsync(long id)
    {
        await using var connection = _db.Open();
        // Passes no transaction, and a missing id raises serial_unit_not_found instead of
        // returning null.
        return await LoadSerialAsync(connection, null, id) ?? throw new InvalidOperationException("serial_unit_not_found");
    }

    static string NormalizeSearchMode(string? value)
    {
        var mode = string.IsNullOrWhiteSpace(value) ? "all" : value.Trim().ToLowerInvariant();
        // Unknown modes fall back to 'all' instead of failing, unlike status: 'IMEI ' becomes
        // 'imei', and 'serial' becomes 'all'.
        return mode is "sku" or "name" or "barcode" or "imei" ? mode : "all";
    }
    /// <summary>
    /// Loads one unit by id with the same columns and joins as the list SQL, optionally inside the
    /// caller's transaction. LIMIT 1 keeps QuerySingleOrDefaultAsync to at most one row, and no row
    /// yields null.
    /// </summary>
    static async Task<SerialUnitListItem?> LoadSerialAsync(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction? transaction, long id)
    {
        const string sql = """
            SELECT psu.id,
                   psu.product_id AS ProductId,
                   p.sku AS ProductSku,
                   p.name AS ProductName,
                   psu.imei,
                   psu.serial_number AS SerialNumber,
                   psu.condition_code AS ConditionCode,
                   psu.condition_notes AS ConditionNotes,
                   psu.status,
                   psu.lot_id AS LotId,
                   l.lot_code AS LotCode,
                   psu.supplier_id AS SupplierId,
                   s.name AS SupplierName,
                   psu.purchase_document_id AS PurchaseDocumentId,
                   pd.official_number AS PurchaseNumber,
                   psu.purchase_line_id AS PurchaseLineId,
                   psu.sale_document_id AS SaleDocumentId,
                   sd.official_number AS SaleNumber,
                   psu.sale_line_id AS SaleLineId,
                   psu.purchase_price AS PurchasePrice,
                   psu.planned_sale_price AS PlannedSalePrice,
                   psu.actual_sale_price AS ActualSalePrice,
                   psu.received_at AS ReceivedAt,
                   psu.sold_at AS SoldAt,
                   psu.created_at AS CreatedAt,
                   psu.updated_at AS UpdatedAt
            FROM product_serial_units psu
            JOIN products p ON p.id = psu.product_id
            LEFT JOIN inventory_lots l ON l.id = psu.lot_id
            LEFT JOIN suppliers s ON s.id = psu.supplier_id
            LEFT JOIN documents pd ON pd.id = psu.purchase_document_id
            LEFT JOIN documents sd ON sd.id = psu.sale_document_id
            WHERE psu.id = @Id
            LIMIT 1
            """;

        return await connection.QuerySingleOrDefaultAsync<SerialUnitListItem>(sql, new { Id = id }, transaction);
    }

    static string? ValidateStatus(string? status)
    {
        var normalized = string.IsNullOrWhiteSpace(status) ? null : status.Trim().ToLowerInvariant();

        // ' Sold ' normalizes to 'sold' and passes, while 'shipped' throws invalid_serial_status.
        return normalized is null or "available" or "reserved" or "sold" or "returned" or "returned_to_supplier" or "lost" or "blocked"
            or "cancelled"
            ? normalized
            : throw new InvalidOperationException("invalid_serial_status");
    }

    /// <summary>
    /// The aliases give the property names Dapper maps onto SerialUnitListItem.
    /// </summary>
    private const string SerialUnitProjection = """
    SELECT psu.id,
           psu.product_id AS ProductId,
           p.sku AS ProductSku,
           p.name AS ProductName,
           psu.imei,
           psu.serial_number AS SerialNumber,
           psu.condition_code AS ConditionCode,
           psu.condition_notes AS ConditionNotes,
           psu.status,
           psu.lot_id AS LotId,
           l.lot_code AS LotCode,
           psu.supplier_id AS SupplierId,
           s.name AS SupplierName,
           psu.purchase_document_id AS PurchaseDocumentId,
           pd.official_number AS PurchaseNumber,
           psu.purchase_line_id AS PurchaseLineId,
           psu.sale_document_id AS SaleDocumentId,
           sd.official_number AS SaleNumber,
           psu.sale_line_id AS SaleLineId,
           psu.purchase_price AS PurchasePrice,
           psu.planned_sale_price AS PlannedSalePrice,
           psu.actual_sale_price AS ActualSalePrice,
           psu.received_at AS ReceivedAt,
           psu.sold_at AS SoldAt,
           psu.created_at AS CreatedAt,
           psu.updated_at AS UpdatedAt
    """;

    private const string SerialUnitJoinsBase = """
    FROM product_serial_units psu
    JOIN products p ON p.id = psu.product_id
    LEFT JOIN inventory_lots l ON l.id = psu.lot_id
    LEFT JOIN suppliers s ON s.id = psu.supplier_id
    LEFT JOIN documents pd ON pd.id = psu.purchase_document_id
    LEFT JOIN documents sd ON sd.id = psu.sale_document_id
    """;
    
    /// <summary>
    /// Only available or returned units qualify, and the search covers IMEI, serial number and
    /// condition notes. The WHERE ends at its closing parenthesis, so callers can append more AND
    /// conditions, as SearchAvailablePageAsync does.
    /// </summary>
    const string AvailableSerialListSql =
        $"{SerialUnitProjection}\n{SerialUnitJoinsBase}" +
        "\nWHERE psu.product_id = @ProductId\n  AND psu.status IN ('available', 'returned')\n  AND (\n        @Search IS NULL\n        OR psu.imei ILIKE @Search\n        OR psu.serial_number ILIKE @Search\n        OR psu.condition_notes ILIKE @Search\n      )";

    /// <summary>
    /// The product_barcodes LEFT JOIN yields one row per barcode of the product. Grouping on the
    /// unit id and the joined text columns folds these back into one row per unit, so a product
    /// with three barcodes does not list each unit three times.
    /// </summary>
    private const string SerialListSql = $"""
    {SerialUnitProjection}
    {SerialUnitJoinsBase}
    LEFT JOIN product_barcodes pb ON pb.product_id = p.id
    WHERE (@Status IS NULL OR psu.status = @Status)
      AND (
            @Search IS NULL
            OR (@SearchMode = 'sku' AND p.sku ILIKE @Search)
            OR (@SearchMode = 'name' AND p.name ILIKE @Search)
            OR (@SearchMode = 'barcode' AND pb.barcode ILIKE @Search)
            OR (@SearchMode = 'imei' AND (
                psu.imei ILIKE @Search
                OR psu.serial_number ILIKE @Search
            ))
            OR (@SearchMode = 'all' AND (
                p.sku ILIKE @Search
                OR p.name ILIKE @Search
                OR pb.barcode ILIKE @Search
                OR psu.imei ILIKE @Search
                OR psu.serial_number ILIKE @Search
                OR psu.condition_notes ILIKE @Search
                OR l.lot_code ILIKE @Search
                OR s.name ILIKE @Search
                OR pd.official_number ILIKE @Search
                OR sd.official_number ILIKE @Search
            ))
          )
    GROUP BY psu.id, p.sku, p.name, l.lot_code, s.name, pd.official_number, sd.official_number
    """;

    readonly Db _db = db;
    /// <summary>
    /// Both definitions use Id as the key and sort on the same columns as the matching list
    /// method's ORDER BY: UpdatedAt here, ReceivedAt then Id below.
    /// </summary>
    private static readonly GridReadDefinition<SerialUnitListItem> SerialDefinition = new("Id", [new GridSort("UpdatedAt", true)]);
    private static readonly GridReadDefinition<SerialUnitListItem> AvailableDefinition = new("Id", [new GridSort("ReceivedAt", true), new GridSort("Id", true)]);


    /// <summary>
    /// Paged form of SearchSerialsAsync: the SQL carries no ORDER BY or LIMIT, and GridPageSql
    /// applies the query against SerialDefinition.
    /// </summary>
    internal async Task<ReadPage<SerialUnitListItem>> SearchSerialsPageAsync(string? search, string? status, GridReadQuery query, string? searchMode = null, CancellationToken cancellationToken = default)
    {
        await using var connection = _db.Open();
        var pattern = string.IsNullOrWhiteSpace(search) ? null : $"%{search.Trim()}%";
        var mode = NormalizeSearchMode(searchMode);
        var validStatus = ValidateStatus(status);
        return await GridPageSql.ReadAsync<SerialUnitListItem>(connection, SerialListSql, new { Search = pattern, SearchMode = mode, Status = validStatus }, query, SerialDefinition, cancellationToken);
    }

    internal async Task<ReadPage<SerialUnitListItem>> SearchAvailablePageAsync(
        long productId,
        string? search,
        GridReadQuery query,
        CancellationToken ct = default,
        IReadOnlyList<long>? excludedIds = null)
    {
        // Duplicates are dropped and ids sorted, so [5, 3, 5] becomes [3, 5]. Null gives an empty
        // array, for which id = ANY is false on every row, so nothing is excluded.
        var excluded = excludedIds?.Distinct().Order().ToArray() ?? [];
        if (excluded.Any(id => id <= 0)) throw new ArgumentException("grid_query_invalid");
        await using var connection = _db.Open();
        // The appended NOT ANY joins the WHERE of AvailableSerialListSql through AND and leaves
        // out the given unit ids.
        return await GridPageSql.ReadAsync<SerialUnitListItem>(connection, $"{AvailableSerialListSql}\nAND NOT (psu.id = ANY(@ExcludedIds))", new { ProductId = productId, ExcludedIds = excluded, Search = string.IsNullOrWhiteSpace(search) ? null : $"%{search.Trim()}%" }, query, AvailableDefinition, ct);
    }
}
