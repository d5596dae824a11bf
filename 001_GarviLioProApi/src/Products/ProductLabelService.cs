/*
 * Builds printable product labels, either as a PDF file or as a print payload with pre-encoded
 * barcode bars. Both label methods open one connection and run the same steps in order: load the
 * active product, throw "product_not_found" when none is found, then load the first active
 * settings row. The PDF path clamps the requested copy count and names the file after the
 * product's SKU. The payload path chooses a barcode symbology and encodes the bars before
 * returning them alongside the display flags. GetSettingsAsync runs the same settings query but
 * maps it to a public result type.
 */
using Dapper;
using GarviLio.Pro.Api.Data;

namespace GarviLio.Pro.Api.Products;

public sealed class ProductLabelService
{
    private readonly Db _db;

    public ProductLabelService(Db db) => _db = db;

    public async Task<ProductLabelPdfResult> CreateLabelPdfAsync(
        long productId,
        int? copies)
    {
        await using var connection = _db.Open();
        var product = await LoadProductAsync(connection, productId);
        if (product is null)
            throw new InvalidOperationException("product_not_found");

        var settings = await LoadSettingsAsync(connection);
        // A null request falls back to the configured default, and the result is always kept
        // within 1 to 100; for example, 0 becomes 1 and 250 becomes 100.
        var effectiveCopies = Math.Clamp(
            copies ?? settings.DefaultCopies,
            1,
            100);
        var pdf = ProductLabelPdfWriter.Create(
            product,
            settings,
            effectiveCopies);

        return new ProductLabelPdfResult(
            $"label-{Sanitize(product.Sku)}.pdf",
            "application/pdf",
            pdf);
    }

    public async Task<ProductLabelPrintPayload> GetPrintPayloadAsync(long productId)
    {
        await using var connection = _db.Open();
        var product = await LoadProductAsync(connection, productId);
        if (product is null)
            throw new InvalidOperationException("product_not_found");

        var settings = await LoadSettingsAsync(connection);
        // When the product has no barcode row, the SKU itself is encoded.
        var barcode = product.PrimaryBarcode ?? product.Sku;
        var symbology = ResolveSymbology(
            settings.BarcodeSymbology,
            barcode);
        // Only a resolved value of "ean13" uses the EAN-13 encoder; every other outcome is encoded
        // as Code 128.
        var bars = symbology == "ean13"
            ? Ean13Barcode.Encode(barcode)
            : Code128Barcode.EncodeAuto(barcode);

        return new ProductLabelPrintPayload(
            product.Id,
            product.Sku,
            product.Name,
            product.SalePrice,
            barcode,
            settings.LabelSize,
            symbology,
            settings.ShowProductName,
            settings.ShowSalePrice,
            settings.ShowBarcodeText,
            Math.Clamp(settings.DefaultCopies, 1, 100),
            settings.PrinterName,
            settings.LayoutJson,
            bars.Select(x => new ProductLabelBar(x.X, x.Width)).ToArray());
    }

    public async Task<ProductLabelPrintSettingsResult> GetSettingsAsync()
    {
        await using var connection = _db.Open();
        // QuerySingleAsync throws when no active settings row exists, and the same applies to
        // LoadSettingsAsync.
        return await connection.QuerySingleAsync<ProductLabelPrintSettingsResult>(
            """
            SELECT label_size AS LabelSize,
                   barcode_symbology AS BarcodeSymbology,
                   show_product_name AS ShowProductName,
                   show_sale_price AS ShowSalePrice,
                   show_barcode_text AS ShowBarcodeText,
                   default_copies AS DefaultCopies,
                   printer_name AS PrinterName,
                   layout_json AS LayoutJson
            FROM product_label_print_settings
            WHERE is_active = TRUE
            ORDER BY id
            LIMIT 1
            """);
    }

    /// <summary>
    /// Returns null for a missing or inactive product. The lateral join attaches at most one
    /// barcode, taking the primary first and then the lowest id, so a product with no barcodes
    /// still comes back with PrimaryBarcode null.
    /// </summary>
    private static async Task<ProductLabelRow?> LoadProductAsync(
        System.Data.Common.DbConnection connection,
        long productId)
    {
        return await connection.QuerySingleOrDefaultAsync<ProductLabelRow>(
            """
            SELECT p.id,
                   p.sku,
                   p.name,
                   p.sale_price AS SalePrice,
                   pb.barcode AS PrimaryBarcode
            FROM products p
            LEFT JOIN LATERAL (
                SELECT barcode
                FROM product_barcodes
                WHERE product_id = p.id
                ORDER BY is_primary DESC, id
                LIMIT 1
            ) pb ON TRUE
            WHERE p.id = @ProductId
              AND p.is_active = TRUE
            """,
            new { ProductId = productId });
    }

    private static async Task<ProductLabelSettingsRow> LoadSettingsAsync(
        System.Data.Common.DbConnection connection)
    {
        return await connection.QuerySingleAsync<ProductLabelSettingsRow>(
            """
            SELECT label_size AS LabelSize,
                   barcode_symbology AS BarcodeSymbology,
                   show_product_name AS ShowProductName,
                   show_sale_price AS ShowSalePrice,
                   show_barcode_text AS ShowBarcodeText,
                   default_copies AS DefaultCopies,
                   printer_name AS PrinterName,
                   layout_json AS LayoutJson
            FROM product_label_print_settings
            WHERE is_active = TRUE
            ORDER BY id
            LIMIT 1
            """);
    }

    /// <summary>
    /// A configured "ean13" requires a valid EAN-13 value and otherwise throws
    /// "invalid_product_barcode". "auto" picks EAN-13 only when the value validates, and any other
    /// configured value, including an unknown one, falls through to "code128".
    /// </summary>
    private static string ResolveSymbology(string configured, string barcode)
    {
        if (configured == "ean13")
        {
            if (!Ean13Barcode.IsValid(barcode))
                throw new InvalidOperationException("invalid_product_barcode");
            return "ean13";
        }

        if (configured == "auto" && Ean13Barcode.IsValid(barcode))
            return "ean13";

        return "code128";
    }

    private static string Sanitize(string value)
    {
        // char.IsLetterOrDigit also keeps non-ASCII letters and digits, and the output has the
        // same length as the input.
        var chars = value.Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray();
        return new string(chars);
    }
}
