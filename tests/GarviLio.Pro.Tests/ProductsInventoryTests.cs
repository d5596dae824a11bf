/*
 * Tests the product catalogue and inventory through the Core API clients against the shared hosted
 * API. It also calls server-side types directly: the barcode encoders, and the inventory service
 * used to seed stock. One test follows a product from generated barcodes through search, edit,
 * label PDF, print payload and deactivation. Another seeds lot and serial stock, runs a count
 * session through review to validation, registers and cancels losses, then runs the coherence
 * verifier over the data. The last checks the EAN-13 and Code 128 encoders on fixed inputs. The
 * class fixture's database is shared by all three.
 */
using System.Text;
using GarviLio.Pro.Core.Auth;
using GarviLio.Pro.Core.Inventory;
using GarviLio.Pro.Core.Lists;
using GarviLio.Pro.Core.Products;
using Npgsql;
using BarcodeBar = GarviLio.Pro.Api.Products.BarcodeBar;
using Code128Barcode = GarviLio.Pro.Api.Products.Code128Barcode;
using Ean13Barcode = GarviLio.Pro.Api.Products.Ean13Barcode;
using InventoryMutationService = GarviLio.Pro.Api.Inventory.InventoryMutationService;

namespace GarviLio.Pro.Tests;

public class ProductsInventoryTests(ApiHostFixture api) : IClassFixture<ApiHostFixture>
{
    /// <summary>
    /// Logs in as admin for each test and returns the access token.
    /// </summary>
    private async Task<string> TokenAsync() => (await new AuthApiClient(api.BaseUrl).LoginAsync("admin", "admin123", default))!.AccessToken;

    /// <summary>
    /// Builds a save request with fixed prices and flags. A barcode, when given, is the single
    /// entry flagged true, which the create test shows becomes the primary barcode. `minimumStock`
    /// drives the shortage check, and `trackingMode` selects none, lot or serial. The 4m is the
    /// unit value behind the stock valuation checked later.
    /// </summary>
    private static ProductSaveRequest Product(string name, string? barcode = null, string trackingMode = "none", decimal minimumStock = 0)
        => new(name, null, "goods", null, null, null, "pcs", 4m, 9.5m, 19m, minimumStock, 0, true, true, true, true,
            barcode is null ? [] : [new ProductBarcodeSaveRequest(barcode, null, true)], TrackingMode: trackingMode);

    [Fact]
    public async Task A_product_is_created_found_edited_labelled_and_deactivated()
    {
        var products = new ProductsApiClient(api.BaseUrl, await TokenAsync());
        var generated = await products.GenerateBarcodesAsync(2, "ean13");
        Assert.Equal(2, generated.Barcodes.Count);
        // Every generated code starts with `29` and carries a valid check digit.
        Assert.All(generated.Barcodes, code => Assert.True(code.StartsWith("29") && Ean13Barcode.IsValid(code)));
        var barcode = generated.Barcodes.First();

        var created = await products.CreateAsync(Product("Lampe Tige", barcode));
        Assert.False(string.IsNullOrEmpty(created.Sku));
        Assert.Equal(barcode, created.PrimaryBarcode);
        // A lowercase fragment finds "Lampe Tige", so the search ignores case and matches part of
        // the name. The `false` flag leaves out inactive products, as the searches after
        // deactivation show.
        Assert.Contains(await products.SearchAsync("tige", false), x => x.Id == created.Id);
        // The page route reads the grid query from the POST body.
        var page = await products.SearchPageAsync(null, false, new GridReadQuery { Filters = [new GridFilter("Sku", "equals", created.Sku)] });
        Assert.Equal(created.Id, Assert.Single(page.Items).Id);
        Assert.Equal(created.Id, (await products.FindByBarcodeAsync(barcode, false))!.Id);
        // Scanning the same barcode resolves to the same product as the plain barcode lookup.
        Assert.Equal(created.Id, (await products.ResolveScanAsync(barcode, false))!.Product.Id);

        await products.UpdateAsync(created.Id, Product("Lampe Tige Noire", barcode));
        Assert.Equal("Lampe Tige Noire", (await products.GetAsync(created.Id))!.Name);

        var pdf = await products.GetLabelPdfAsync(created.Id, 2);
        // ASCII decoding keeps one character per byte, so string indexes equal byte offsets. The
        // `startxref` check relies on that.
        var text = Encoding.ASCII.GetString(pdf.Bytes);
        Assert.StartsWith("%PDF-1.4", text);
        Assert.EndsWith("%%EOF\n", text);
        // startxref points at the cross-reference table.
        Assert.StartsWith("xref\n0 ", text[int.Parse(text[(text.LastIndexOf("startxref\n") + 10)..].Split('\n')[0])..]);
        // Two copies were asked for, so the page tree counts 2.
        Assert.Contains("/Count 2", text);
        Assert.Contains("(Lampe Tige Noire) Tj", text);
        Assert.Contains($"({barcode}) Tj", text);
        var payload = (await products.GetLabelPrintPayloadAsync(created.Id))!;
        Assert.Equal("ean13", payload.ResolvedSymbology);
        // The print payload's bars must match the encoder's bars for the same code, in both
        // position and width.
        Assert.Equal(Ean13Barcode.Encode(barcode).Select(x => (x.X, x.Width)), payload.Bars.Select(x => (x.X, x.Width)));

        await products.SetActiveAsync(created.Id, false);
        Assert.DoesNotContain(await products.SearchAsync("tige", false), x => x.Id == created.Id);
        Assert.Contains(await products.SearchAsync("tige", true), x => x.Id == created.Id);
        // An inactive product gets no label and is reported as not found.
        Assert.Equal("product_not_found", (await Assert.ThrowsAsync<ProductsApiException>(() => products.GetLabelPdfAsync(created.Id))).Code);
        // An unknown barcode returns null rather than throwing.
        Assert.Null(await products.FindByBarcodeAsync("0000", false));
        // A new product with the same name in different case counts as a duplicate, even though
        // the original is now inactive.
        Assert.Equal("probable_duplicate_product", (await Assert.ThrowsAsync<ProductsApiException>(() => products.CreateAsync(Product("lampe tige noire")))).Code);
        Assert.Equal("invalid_product_barcode_generation_count", (await Assert.ThrowsAsync<ProductsApiException>(() => products.GenerateBarcodesAsync(101, "ean13"))).Code);
    }

    [Fact]
    public async Task A_validated_count_adjusts_stock_that_losses_lower_and_cancelled_losses_restore()
    {
        const string imei = "356938035643809";
        var token = await TokenAsync();
        var products = new ProductsApiClient(api.BaseUrl, token);
        var inventory = new InventoryApiClient(api.BaseUrl, token);
        // The bulb has no tracking and a minimum of 20. The torch is tracked by lot and the phone
        // by serial.
        var bulb = await products.CreateAsync(Product("Ampoule E27", minimumStock: 20));
        var torch = await products.CreateAsync(Product("Torche", trackingMode: "lot"));
        var phone = await products.CreateAsync(Product("Mobile X1", trackingMode: "serial"));
        // Test setup (purchases are another module): receipts go through the inventory service the
        // purchase posting uses; the phone's posted purchase receipt rows are inserted directly.
        await using (var connection = new NpgsqlConnection(api.ConnectionString))
        {
            await connection.OpenAsync();
            // Both receipts and the purchase rows share one transaction, so none of them is
            // visible to the API until the commit.
            await using var tx = await connection.BeginTransactionAsync();
            // Receives 5 torches at 2.5 into lot `LOT-A`. The lot search below expects that
            // quantity.
            await new InventoryMutationService().ReceiveAsync(connection, tx, torch.Id, true, 5, 2.5m, "test_receipt", "torch", null, "LOT-A", null, null, null);
            await new InventoryMutationService().ReceiveAsync(connection, tx, phone.Id, false, 1, 300m, "test_receipt", "phone", null, null, null, null, null);
            // Each CTE feeds its ids to the next: document, order, line, line serial. The final
            // insert links the serial unit to the purchase document and line, so the IMEI shows as
            // an available unit of the phone.
            await new NpgsqlCommand("""
                WITH d AS (INSERT INTO documents (document_type_code, status) VALUES ('purchase_receipt', 'posted') RETURNING id),
                o AS (INSERT INTO purchase_orders (document_id, document_number) SELECT id, 'BRA-TEST' FROM d RETURNING id, document_id),
                l AS (INSERT INTO purchase_order_lines (purchase_order_id, product_id, quantity, unit_cost) SELECT id, @Product, 1, 300 FROM o RETURNING id),
                s AS (INSERT INTO purchase_order_line_serials (purchase_order_line_id, imei, purchase_price) SELECT id, @Imei, 300 FROM l)
                INSERT INTO product_serial_units (product_id, imei, purchase_document_id, purchase_line_id, purchase_price)
                SELECT @Product, @Imei, o.document_id, l.id, 300 FROM o, l
                """, connection, tx) { Parameters = { new("Product", phone.Id), new("Imei", imei) } }.ExecuteNonQueryAsync();
            await tx.CommitAsync();
        }
        Assert.Equal(5, Assert.Single(await inventory.SearchLotsAsync(torch.Sku)).QuantityOnHand);
        var unit = Assert.Single(await inventory.SearchAvailableSerialsAsync(phone.Id, null));
        Assert.Equal(imei, unit.Imei);
        Assert.Contains(await inventory.SearchSerialsAsync(imei), x => x.Id == unit.Id && x.Status == "available");

        var count = await inventory.OpenCountSessionAsync(new("selection", null, [bulb.Id, phone.Id], false, "direct", null, null, "INV-1", null));
        var line = Assert.Single(count.Lines, x => x.ProductId == bulb.Id);
        // The bulb was never received, so the system expects 0.
        Assert.Equal(0, line.SystemQuantity);
        // Submitting with lines still uncounted is refused.
        Assert.Equal("count_incomplete", (await Assert.ThrowsAsync<InventoryApiException>(() => inventory.SubmitCountSessionAsync(count.Id))).Code);
        // The other lines are saved at their system quantity (null read as 0), so only the bulb
        // shows a difference.
        foreach (var other in count.Lines.Where(x => x.LineId != line.LineId))
            await inventory.SaveCountLineAsync(count.Id, other.LineId, other.SystemQuantity ?? 0);
        // Counting 12 against 0 gives the gain of 12 checked in the movements.
        await inventory.SaveCountLineAsync(count.Id, line.LineId, 12);
        await inventory.ScanCountSerialAsync(count.Id, imei);
        // A number that does not belong to the counted products still records, as a
        // `foreign_product` anomaly, instead of being refused.
        var scanned = await inventory.ScanCountSerialAsync(count.Id, "999999999999999");
        Assert.Contains(scanned.Serials, x => x.Imei == imei && x.Expected && x.Scanned);
        Assert.Contains(scanned.Serials, x => x.Anomaly == "foreign_product");
        // Submit moves the session to review, and validation applies it. After that, cancellation
        // is refused.
        Assert.Equal("review", (await inventory.SubmitCountSessionAsync(count.Id)).Status);
        Assert.Equal("validated", (await inventory.ValidateCountSessionAsync(count.Id, "ok")).Status);
        Assert.Equal("count_session_already_validated", (await Assert.ThrowsAsync<InventoryApiException>(() => inventory.CancelCountSessionAsync(count.Id))).Code);

        async Task<decimal> OnHand() => Assert.Single(await inventory.SearchProductStockAsync(bulb.Sku)).QuantityOnHand;
        Assert.Equal(12, await OnHand());
        // 12 on hand is below the minimum of 20, so the bulb is listed as a shortage.
        Assert.Contains(await inventory.SearchShortagesAsync(bulb.Sku), x => x.ProductId == bulb.Id);
        Assert.Contains(await inventory.SearchMovementsAsync(bulb.Sku), x => x.MovementType == "inventory_count_gain" && x.Quantity == 12);
        // The stock value is 12 on hand × 4 per unit = 48.
        Assert.Equal(48m, Assert.Single(await inventory.SearchValuationAsync(bulb.Sku)).StockValue);
        var grid = await inventory.ReadGridAsync<InventoryProductStockItem>("stock", new GridReadQuery { Filters = [new GridFilter("ProductSku", "equals", bulb.Sku)] });
        Assert.Equal(12, Assert.Single(grid.Items).QuantityOnHand);

        // The loss of 3 takes on-hand stock from 12 to 9.
        var loss = await inventory.RegisterLossAsync(new(bulb.Id, 3, null, null, "breakage", null, Guid.NewGuid().ToString()));
        Assert.Equal(9, await OnHand());
        // A serial loss names the unit and marks it `lost`.
        await inventory.RegisterLossAsync(new(phone.Id, 1, null, unit.Id, "theft", null, Guid.NewGuid().ToString()));
        Assert.Equal("lost", Assert.Single(await inventory.SearchSerialsAsync(imei)).Status);
        // Cancelling the bulb's loss puts the 3 back: 9 + 3 = 12.
        Assert.Equal("cancelled", (await inventory.CancelLossAsync(loss.AdjustmentId, new("found"))).Status);
        Assert.Equal(12, await OnHand());
        // The cancelled loss is still listed. The count of 2 holds only while no other test in
        // this shared database registers losses.
        Assert.Equal(2, (await inventory.SearchLossesAsync(null)).Count);
        // Losing 13 when only 12 are on hand is refused.
        Assert.Equal("insufficient_stock", (await Assert.ThrowsAsync<InventoryApiException>(() => inventory.RegisterLossAsync(new(bulb.Id, 13, null, null, "breakage", null, Guid.NewGuid().ToString())))).Code);

        var cancelled = await inventory.OpenCountSessionAsync(new("full", null, null, true, "direct", null, null, null, null));
        Assert.Equal("cancelled", (await inventory.CancelCountSessionAsync(cancelled.Id, "later")).Status);
        // `selection` and `full` are accepted scope kinds, but `shelf` is refused.
        Assert.Equal("invalid_scope_kind", (await Assert.ThrowsAsync<InventoryApiException>(() => inventory.OpenCountSessionAsync(new("shelf", null, null, null, "direct", null, null, null, null)))).Code);
        // Count and loss movements resolve for the verifier, which a restore runs.
        var previous = Console.Out;
        var output = new StringWriter();
        // The verifier reports to the console, so its output is captured here. The `finally`
        // restores the previous writer even if the run throws.
        Console.SetOut(output);
        try { await CoherenceVerifier.RunAsync(["--connection=" + api.ConnectionString]); }
        finally { Console.SetOut(previous); }
        Assert.Contains("PASS inventory.movement_references", output.ToString());
    }

    [Fact]
    public void Encoders_follow_the_EAN13_and_Code128_rules()
    {
        Assert.Equal(1, Ean13Barcode.CalculateCheckDigit("400638133393"));
        Assert.Equal(7, Ean13Barcode.CalculateCheckDigit("590123412345"));
        Assert.True(Ean13Barcode.IsValid("4006381333931"));
        Assert.False(Ean13Barcode.IsValid("4006381333932"));
        // 95 modules in 30 bars, after the 11-module quiet zone (the writers add 10).
        var ean = Ean13Barcode.Encode("5901234123457");
        // Guards, twelve digits and center give 3 + 42 + 5 + 42 + 3 = 95 modules. In bars, that is
        // 2 per guard, 2 per digit and 2 in the center: 2 + 24 + 2 + 2 = 30.
        Assert.Equal(30, ean.Count);
        Assert.Equal((1, 96), (ean[0].X, ean[^1].X + ean[^1].Width));
        // The last digit should be 7, so the code is rejected with the product barcode error.
        Assert.Equal("invalid_product_barcode", Assert.Throws<InvalidOperationException>(() => Ean13Barcode.Encode("5901234123458")).Message);

        // Start B, P J J 1 2 3 C, checksum 55 (bars 311321) at modules 88-98, stop.
        var modules = Modules(Code128Barcode.EncodeAuto("PJJ123C"));
        // Start B, seven characters and the checksum make nine 11-module symbols, which is 99
        // modules, plus the 13-module stop: 112. The checksum is 104 + 48·1 + 42·2 + 42·3 + 17·4 +
        // 18·5 + 19·6 + 35·7 = 879, and 879 mod 103 = 55.
        Assert.Equal(112, modules.Length);
        Assert.Equal("11101000110", modules.Substring(88, 11));
        Assert.EndsWith("1100011101011", modules);
        // EBP, one 0 in B, then code C for the eight digits left: 11 symbols and the stop.
        Assert.Equal(11 * 11 + 13, Modules(Code128Barcode.EncodeAuto("EBP000000042")).Length);
        // `é` is outside the character set Code 128 encodes.
        Assert.Equal("invalid_product_barcode", Assert.Throws<InvalidOperationException>(() => Code128Barcode.EncodeAuto("café")).Message);
    }

    /// <summary>
    /// Renders bars as a string of 0s and 1s: gaps are padded with `0` up to each bar's X, then `1`
    /// is written Width times. Bars must come in ascending, non-overlapping order, or the padding
    /// count goes negative and `Append` throws. Nothing is added after the last bar.
    /// </summary>
    private static string Modules(IReadOnlyList<BarcodeBar> bars)
    {
        var modules = new StringBuilder();
        foreach (var bar in bars) modules.Append('0', bar.X - modules.Length).Append('1', bar.Width);
        return modules.ToString();
    }
}
