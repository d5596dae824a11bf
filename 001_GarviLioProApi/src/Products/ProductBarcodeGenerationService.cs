/*
 * Generates a batch of new product barcodes from the database sequence product_barcode_seq,
 * formatting each number as either a prefixed Code 128 text or a 13-digit EAN-13 value.
 * GenerateAsync normalizes the format and uses one connection for the whole batch. It keeps
 * drawing numbers until enough candidates are collected, skipping any that repeat within the batch
 * or already exist in product_barcodes. The result carries the normalized format name and the
 * barcodes in generation order.
 */
using Dapper;
using GarviLio.Pro.Api.Data;

namespace GarviLio.Pro.Api.Products;

public sealed record ProductBarcodeGenerationResult(
    string Format,
    IReadOnlyCollection<string> Barcodes);

public sealed class ProductBarcodeGenerationService(Db db)
{
    private const int MaxGeneratedBarcodes = 100;

    public async Task<ProductBarcodeGenerationResult> GenerateAsync(ProductBarcodeGenerationRequest request)
    {
        // A zero or negative count is treated as a request for one barcode, e.g. Count 0 yields 1.
        var count = request.Count <= 0 ? 1 : request.Count;
        if (count > MaxGeneratedBarcodes)
        {
            throw new InvalidOperationException("invalid_product_barcode_generation_count");
        }

        var format = NormalizeFormat(request.Format);
        var generated = new List<string>(count);
        await using var connection = db.Open();

        var attempts = 0;
        while (generated.Count < count)
        {
            attempts++;
            // Caps total sequence draws at count plus 100 so repeated collisions end in an error
            // rather than an endless loop, e.g. count 5 allows 105 draws.
            if (attempts > count + MaxGeneratedBarcodes)
            {
                throw new InvalidOperationException("product_barcode_generation_exhausted");
            }

            var sequence = await connection.ExecuteScalarAsync<long>(
                "SELECT nextval('product_barcode_seq')");
            var candidate = format == "ean13"
                ? BuildInternalEan13(sequence)
                : BuildInternalCode128(sequence);

            if (generated.Contains(candidate, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            // The match ignores case and surrounding whitespace, so a stored " ebp000000042 "
            // blocks EBP000000042.
            var exists = await connection.ExecuteScalarAsync<bool>(
                """
                SELECT EXISTS (
                    SELECT 1
                    FROM product_barcodes
                    WHERE upper(btrim(barcode)) = upper(btrim(@Barcode))
                )
                """,
                new { Barcode = candidate });
            if (!exists)
            {
                generated.Add(candidate);
            }
        }

        return new ProductBarcodeGenerationResult(format, generated);
    }

    private static string NormalizeFormat(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "code128";
        }

        return value.Trim().ToLowerInvariant() switch
        {
            "code128" or "internal" or "internal_code128" => "code128",
            "ean13" or "ean-13" => "ean13",
            _ => throw new InvalidOperationException("invalid_product_barcode_format"),
        };
    }

    private static string BuildInternalCode128(long sequence)
    {
        if (sequence <= 0)
        {
            throw new InvalidOperationException("product_barcode_generation_exhausted");
        }

        // Pads to nine digits, so 42 becomes EBP000000042, while longer sequences simply produce
        // more digits.
        return $"EBP{sequence:000000000}";
    }

    private static string BuildInternalEan13(long sequence)
    {
        if (sequence <= 0 || sequence > 9_999_999_999L)
        {
            throw new InvalidOperationException("product_barcode_generation_exhausted");
        }

        // The prefix 29 plus ten padded digits makes 12 digits, so 42 becomes 290000000042 before
        // the check digit brings it to 13.
        var payload = $"29{sequence:0000000000}";
        return payload + Ean13Barcode.CalculateCheckDigit(payload).ToString(
            System.Globalization.CultureInfo.InvariantCulture);
    }
}
