/*
 * Integration tests drive the purchases API end to end. Each test logs in, builds a supplier and
 * two tracked products through SetUpAsync, and posts documents built by Invoice. It then reads
 * stock, serial units and the supplier balance back through the inventory, suppliers and
 * credit-note clients. Every setup name gives its products and supplier distinct names, so tests
 * sharing one fixture database keep separate lots, serials and balances. The coherence class
 * reruns all five tests on its own fixture and then requires the coherence verifier to pass on the
 * rows they wrote.
 */
using GarviLio.Pro.Core.Auth;
using GarviLio.Pro.Core.CreditNotes;
using GarviLio.Pro.Core.Inventory;
using GarviLio.Pro.Core.Lists;
using GarviLio.Pro.Core.Products;
using GarviLio.Pro.Core.Purchases;
using GarviLio.Pro.Core.Suppliers;

namespace GarviLio.Pro.Tests;

public class PurchasesTests(ApiHostFixture api) : IClassFixture<ApiHostFixture>
{
    /// <summary>
    /// Holds clients that all share one admin token, plus the supplier and the lot-tracked and
    /// serial-tracked products a test works on.
    /// </summary>
    private sealed record Setup(PurchasesApiClient Purchases, CreditNotesApiClient CreditNotes, InventoryApiClient Inventory,
        SuppliersApiClient Suppliers, SupplierDetailItem Supplier, ProductDetailItem Lot, ProductDetailItem Serial);

    /// <summary>
    /// Logs in, fills the seller legal profile with SQL, then creates a supplier and two products
    /// whose names start with name, so each call yields fresh records. The two product CreateAsync
    /// calls in the return run in argument order, lot first.
    /// </summary>
    private async Task<Setup> SetUpAsync(string name)
    {
        var token = (await new AuthApiClient(api.BaseUrl).LoginAsync("admin", "admin123", default))!.AccessToken;
        var products = new ProductsApiClient(api.BaseUrl, token);
        var suppliers = new SuppliersApiClient(api.BaseUrl, token);
        // Both products buy at 4, sell at 9.5 and carry 19% tax. Only the lot mode sets
        // TrackByLot, while TrackingMode is the mode string itself.
        ProductSaveRequest Product(string mode) => new($"{name} {mode}", null, "goods", null, null, null, "pcs", 4m, 9.5m, 19m, 0, 0,
            true, true, true, true, [], TrackByLot: mode == "lot", TrackingMode: mode);
        // Test setup (settings are another module): a purchase invoice needs complete seller and supplier legal profiles.
        await api.ScalarAsync<object?>("""
            UPDATE company_legal_profiles SET legal_name = 'GarviLio SARL', legal_form = 'SARL', activity_nature = 'Commerce',
              rc = 'RC1', nif = 'NIF1', nis = 'NIS1', ai = 'AI1', address = 'Alger', phone = '021', fax = '022'
            """);
        // Creates the supplier with a complete legal profile, which a purchase invoice needs
        // alongside the seller's.
        var supplier = await suppliers.CreateAsync(new($"{name} Supply", "021", "022", "", "Oran", "EURL", "Import", "RC2", "NIF2", "NIS2", true, "AI2"));
        return new(new(api.BaseUrl, token), new(api.BaseUrl, token), new(api.BaseUrl, token), suppliers, supplier,
            await products.CreateAsync(Product("lot")), await products.CreateAsync(Product("serial")));
    }

    /// <summary>
    /// Fixed expiry stamped on every lot line, compared exactly when the invoice detail is read
    /// back.
    /// </summary>
    private static readonly DateTimeOffset Expiry = new(2030, 6, 30, 0, 0, 0, TimeSpan.Zero);

    // 10 lot units at 4 and one serial unit per IMEI at 300, taxed at 19%.
    private static PurchaseOrderCreateRequest Invoice(Setup s, string reference, params string[] imeis) => new(
        Guid.NewGuid().ToString(), "purchase_invoice", s.Supplier.Id, null, reference, null, "pending", null, 0, null,
        [
            new(s.Lot.Id, s.Lot.Sku, s.Lot.Name, "pcs", 10, 4m, 9.5m, 0, 19m, null, "LOT-" + reference, "S-" + reference, Expiry, null,
                CartonsCount: 2, UnitsPerCarton: 5),
            new(s.Serial.Id, s.Serial.Sku, s.Serial.Name, "pcs", imeis.Length, 300m, 450m, 0, 19m, null, null, null, null, null,
                imeis.Select(x => new PurchaseLineSerialCreateRequest(x, null, null, null, 300m, 450m, null)).ToArray())
        ]);

    /// <summary>
    /// Sums on-hand quantity over the lots found by the product SKU whose code matches, so a code
    /// with no lot reads as 0 rather than failing.
    /// </summary>
    private async Task<decimal> LotOnHandAsync(Setup s, string lotCode) =>
        (await s.Inventory.SearchLotsAsync(s.Lot.Sku)).Where(x => x.LotCode == lotCode).Sum(x => x.QuantityOnHand);

    /// <summary>
    /// Reads the supplier's current ledger balance, the figure each test traces through invoices,
    /// receipts and credit notes.
    /// </summary>
    private async Task<decimal> BalanceAsync(Setup s) => (await s.Suppliers.GetSituationAsync(s.Supplier.Id)).CurrentBalance;

    [Fact]
    public async Task An_invoice_receives_lots_and_serial_units_posts_the_supplier_ledger_and_reads_back()
    {
        var s = await SetUpAsync("Recv");
        var received = await s.Purchases.ReceiveAsync(Invoice(s, "F-100", "IMEI-R1", "IMEI-R2"));
        Assert.Equal("posted", received.Status);
        Assert.StartsWith("FAA/", received.OfficialNumber);

        // Ten lot units land under the lot code derived from the reference.
        Assert.Equal(10, await LotOnHandAsync(s, "LOT-F-100"));
        // Order() sorts the IMEIs so the comparison does not depend on the order the search
        // returns them.
        Assert.Equal(["IMEI-R1", "IMEI-R2"], (await s.Inventory.SearchAvailableSerialsAsync(s.Serial.Id, null)).Select(x => x.Imei).Order());
        // Balance is the taxed invoice total: 10 × 4 + 2 × 300 = 640, plus 19% tax of 121.6, gives
        // 761.6.
        Assert.Equal(761.6m, await BalanceAsync(s));

        var detail = await s.Purchases.GetDocumentAsync(received.DocumentId);
        Assert.Equal(("posted", "F-100", s.Supplier.Id), (detail.Status, detail.SupplierInvoiceReference, detail.SupplierId));
        var lotLine = detail.Lines.Single(x => x.ProductId == s.Lot.Id);
        Assert.Equal(("LOT-F-100", "S-F-100", Expiry), (lotLine.LotCode, lotLine.SupplierLotCode, lotLine.ExpiresAt));
        Assert.Equal(2, detail.Lines.Single(x => x.ProductId == s.Serial.Id).SerialUnits.Count);
        // Searching by the official number finds just this invoice, listed with the same 761.6
        // total and still open to a credit note.
        var listed = Assert.Single(await s.Purchases.SearchDocumentsAsync(received.OfficialNumber, "purchase_invoice"));
        Assert.Equal((761.6m, true), (listed.TotalAmount, listed.CanCreateCreditNote));
        // The returnable scope plus a grid filter on the supplier's own reference must also single
        // out this invoice.
        var page = await s.Purchases.SearchDocumentsPageAsync(null, null, null, null, "returnable",
            new GridReadQuery { Filters = [new GridFilter("SupplierInvoiceReference", "equals", "F-100")] });
        Assert.Equal(received.DocumentId, Assert.Single(page.Items).DocumentId);

        // A receipt paid in full (untaxed) adds no balance and replays by its request id; an order moves no stock.
        var receipt = Invoice(s, "B-1", "IMEI-R3") with { DocumentTypeCode = "purchase_receipt", PaymentStatus = "paid", PaidAmount = 340m, PaymentMethod = "cash" };
        var posted = await s.Purchases.ReceiveAsync(receipt);
        // Posting the same request again returns an equal result because the with copy keeps the
        // Guid request id that Invoice drew.
        Assert.Equal(posted, await s.Purchases.ReceiveAsync(receipt));
        Assert.StartsWith("BRA/", posted.OfficialNumber);
        var order = Invoice(s, "O-1");
        // The order carries only the lot line, so it needs no IMEIs, and it still posts.
        Assert.Equal("posted", (await s.Purchases.ReceiveAsync(order with { DocumentTypeCode = "purchase_order", Lines = [order.Lines.First()] })).Status);
        // LOT-B-1 holds 10, not 20, so the replay added no stock, and LOT-O-1 holds nothing from
        // the order.
        Assert.Equal((10m, 0m), (await LotOnHandAsync(s, "LOT-B-1"), await LotOnHandAsync(s, "LOT-O-1")));
        // Three serials are now available: R1 and R2 from the invoice and R3 from the receipt.
        Assert.Equal(3, (await s.Inventory.SearchAvailableSerialsAsync(s.Serial.Id, null)).Count);
        // Unchanged at 761.6: the receipt's 10 × 4 + 300 = 340 is paid in full with no tax, and
        // the order adds nothing.
        Assert.Equal(761.6m, await BalanceAsync(s));
    }

    [Fact]
    public async Task A_correction_reverses_the_invoice_through_a_credit_note_and_posts_the_replacement()
    {
        var s = await SetUpAsync("Corr");
        var source = await s.Purchases.ReceiveAsync(Invoice(s, "F-200", "IMEI-C1"));
        // Correcting returns a replacement draft that copies the source's supplier and both of its
        // lines.
        var draft = (await s.Purchases.CorrectDocumentAsync(source.DocumentId, new("quantité erronée"))).ReplacementDraft;
        Assert.Equal((s.Supplier.Id, 2), (draft.SupplierId, draft.Lines.Count));

        // An IMEI held by another product's unit is refused, not taken over by the replacement.
        var other = await SetUpAsync("Corr other");
        await other.Purchases.ReceiveAsync(Invoice(other, "F-199", "IMEI-C0"));
        // Reusing IMEI-C1 is allowed because it belongs to the source being corrected, but adding
        // IMEI-C0 makes the whole post fail.
        await Assert.ThrowsAsync<PurchasesApiException>(() => s.Purchases.ReceiveAsync(
            Invoice(s, "F-201", "IMEI-C1", "IMEI-C0") with { CorrectionSourceDocumentId = source.DocumentId }));
        // The refused attempt left IMEI-C0 available under the other product.
        Assert.Equal("IMEI-C0", Assert.Single(await other.Inventory.SearchAvailableSerialsAsync(other.Serial.Id, null)).Imei);

        var replacement = Invoice(s, "F-201", "IMEI-C1") with { CorrectionSourceDocumentId = source.DocumentId };
        // Cuts the lot line to 8 units and clears the carton fields, since 2 cartons of 5 would
        // describe 10.
        replacement = replacement with { Lines = [replacement.Lines.First() with { Quantity = 8, CartonsCount = null, UnitsPerCarton = null }, replacement.Lines.Last()] };
        var corrected = await s.Purchases.ReceiveAsync(replacement);

        // The source's lot is reversed through the credit note, so across both lot codes only the
        // replacement's 8 remain.
        Assert.Equal(8, await LotOnHandAsync(s, "LOT-F-200") + await LotOnHandAsync(s, "LOT-F-201"));
        Assert.Equal("IMEI-C1", Assert.Single(await s.Inventory.SearchAvailableSerialsAsync(s.Serial.Id, null)).Imei);
        // The source's 340 × 1.19 = 404.6 is reversed, and the replacement's 8 × 4 + 300 = 332,
        // times 1.19, leaves 395.08.
        Assert.Equal(395.08m, await BalanceAsync(s));
        var listed = Assert.Single(await s.Purchases.SearchDocumentsAsync(source.OfficialNumber, "purchase_invoice"));
        Assert.Equal("corrected", listed.CorrectionStatus);
        Assert.Equal("posted", (await s.Purchases.GetDocumentAsync(corrected.DocumentId)).Status);
        // A second correction of the same source is refused with a stable error code.
        Assert.Equal("document_already_corrected",
            (await Assert.ThrowsAsync<PurchasesApiException>(() => s.Purchases.CorrectDocumentAsync(source.DocumentId, new("encore")))).Code);
    }

    [Fact]
    public async Task Cancelling_an_invoice_returns_its_stock_and_clears_the_supplier_balance()
    {
        var s = await SetUpAsync("Canc");
        var source = await s.Purchases.ReceiveAsync(Invoice(s, "F-300", "IMEI-X1"));
        var cancelled = await s.Purchases.CancelDocumentAsync(source.DocumentId);
        Assert.StartsWith("AVF/", cancelled.CreditNoteOfficialNumber);

        // The credit note takes back all 10 lot units and the one serial unit and reverses the
        // 404.6 invoice (340 × 1.19) to a zero balance.
        Assert.Equal(0, await LotOnHandAsync(s, "LOT-F-300"));
        Assert.Empty(await s.Inventory.SearchAvailableSerialsAsync(s.Serial.Id, null));
        Assert.Equal(0m, await BalanceAsync(s));
        Assert.Equal("cancelled", Assert.Single(await s.Purchases.SearchDocumentsAsync(source.OfficialNumber, "purchase_invoice")).CorrectionStatus);
        // Cancelling twice fails with document_already_cancelled.
        Assert.Equal("document_already_cancelled",
            (await Assert.ThrowsAsync<PurchasesApiException>(() => s.Purchases.CancelDocumentAsync(source.DocumentId))).Code);
    }

    [Fact]
    public async Task A_purchase_credit_note_returns_part_of_an_invoice_to_the_supplier()
    {
        var s = await SetUpAsync("Cred");
        var source = await s.Purchases.ReceiveAsync(Invoice(s, "F-400", "IMEI-N1", "IMEI-N2"));
        // The purchase source preview reports, per invoice line, what is still returnable.
        var preview = await s.CreditNotes.GetPurchaseSourceAsync(source.DocumentId);
        var lotLine = preview.Lines.Single(x => x.ProductId == s.Lot.Id);
        var serialLine = preview.Lines.Single(x => x.ProductId == s.Serial.Id);
        Assert.Equal((10m, 2), (lotLine.RemainingQuantity, serialLine.SerialUnits.Count(x => x.IsReturnable)));

        // A serial return names the exact unit by its id, not only a count.
        var returned = serialLine.SerialUnits.Single(x => x.Imei == "IMEI-N1").SerialUnitId;
        // Returns 3 lot units and one serial unit under a fresh request id.
        var note = await s.CreditNotes.PostPurchaseAsync(new(source.DocumentId, null, "retour",
            [new(lotLine.PurchaseOrderLineId, 3), new(serialLine.PurchaseOrderLineId, 1, [returned])], Guid.NewGuid().ToString()));
        Assert.Equal("posted", note.Status);

        Assert.Equal(7, await LotOnHandAsync(s, "LOT-F-400"));
        Assert.Equal("IMEI-N2", Assert.Single(await s.Inventory.SearchAvailableSerialsAsync(s.Serial.Id, null)).Imei);
        // The returned value is 3 × 4 + 300 = 312, plus 19% = 371.28, which taken off 761.6 leaves
        // 390.32.
        Assert.Equal(390.32m, await BalanceAsync(s));
        // Remaining quantity on the lot line drops from 10 to 7 after the return.
        Assert.Equal(7m, (await s.CreditNotes.GetPurchaseSourceAsync(source.DocumentId)).Lines.Single(x => x.ProductId == s.Lot.Id).RemainingQuantity);
        Assert.Equal(note.OfficialNumber, (await s.Purchases.GetCreditNotePreviewAsync(note.DocumentId)).OfficialNumber);
        // The creditNotes scope filtered by supplier name lists the note, linked back to its
        // source invoice with the 371.28 total.
        var notes = await s.Purchases.SearchDocumentsPageAsync(s.Supplier.Name, null, null, null, "creditNotes", new GridReadQuery());
        Assert.Equal((note.DocumentId, source.DocumentId, 371.28m), notes.Items.Select(x => (x.DocumentId, x.LinkedDocumentId, x.TotalAmount)).Single());
    }

    [Fact]
    public async Task Duplicate_supplier_invoices_and_returns_beyond_the_received_quantity_are_refused()
    {
        var s = await SetUpAsync("Errs");
        var source = await s.Purchases.ReceiveAsync(Invoice(s, "F-500", "IMEI-E1"));
        // The reference " f-500 " differs only in spaces and case and still counts as a duplicate
        // for this supplier.
        Assert.Equal("duplicate_supplier_invoice",
            (await Assert.ThrowsAsync<PurchasesApiException>(() => s.Purchases.ReceiveAsync(Invoice(s, " f-500 ", "IMEI-E2")))).Code);

        var lotLine = (await s.CreditNotes.GetPurchaseSourceAsync(source.DocumentId)).Lines.Single(x => x.ProductId == s.Lot.Id);
        // Each return gets a new request id, so none of them replays an earlier one.
        Task Return(decimal quantity) => s.CreditNotes.PostPurchaseAsync(new(source.DocumentId, null, "retour",
            [new(lotLine.PurchaseOrderLineId, quantity)], Guid.NewGuid().ToString()));
        // 11 exceeds the 10 received. Then 6 succeeds and leaves 4, so 5 is refused as well.
        Assert.Equal("purchase_credit_note_quantity_exceeds_source", (await Assert.ThrowsAsync<CreditNotesApiException>(() => Return(11))).Code);
        await Return(6);
        Assert.Equal("purchase_credit_note_quantity_exceeds_source", (await Assert.ThrowsAsync<CreditNotesApiException>(() => Return(5))).Code);
    }
}

// The purchase jobs on a database of their own, then the coherence verifier over what they wrote
// (in the verifier's collection, as it writes to the process-wide console).
[Collection("verifier")]
public class PurchasesCoherenceTests(ApiHostFixture api) : IClassFixture<ApiHostFixture>
{
    [Fact]
    public async Task The_verifier_passes_on_what_the_purchase_jobs_wrote()
    {
        // Builds the test class by hand on this class's own fixture, so the jobs write into that
        // fixture's database.
        var jobs = new PurchasesTests(api);
        await jobs.An_invoice_receives_lots_and_serial_units_posts_the_supplier_ledger_and_reads_back();
        await jobs.A_correction_reverses_the_invoice_through_a_credit_note_and_posts_the_replacement();
        await jobs.Cancelling_an_invoice_returns_its_stock_and_clears_the_supplier_balance();
        await jobs.A_purchase_credit_note_returns_part_of_an_invoice_to_the_supplier();
        await jobs.Duplicate_supplier_invoices_and_returns_beyond_the_received_quantity_are_refused();
        // Console output is captured so the verifier's report can serve as the assertion message,
        // and it is restored in finally even when an assertion throws.
        var previous = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try { Assert.True(await CoherenceVerifier.RunAsync(["--connection=" + api.ConnectionString]) == 0, output.ToString()); }
        finally { Console.SetOut(previous); }
        // A zero exit is not enough: no check may report FAIL in the output.
        Assert.DoesNotContain("FAIL", output.ToString());
    }
}
