/*
 * Drives sales through the API end to end. Each test builds its own uniquely named stock through a
 * purchase receipt and a customer. It then posts, corrects, cancels, credits or converts sales
 * documents with Core's clients, and checks totals, balances and stock through the API and by
 * direct SQL. Refusals are compared by the IApiFailure code the client throws. Every test ends by
 * running the coherence verifier over the fixture's database, which must report zero.
 */
using GarviLio.Pro.Core.Auth;
using GarviLio.Pro.Core.CreditNotes;
using GarviLio.Pro.Core.Customers;
using GarviLio.Pro.Core.Inventory;
using GarviLio.Pro.Core.Lists;
using GarviLio.Pro.Core.Products;
using GarviLio.Pro.Core.Proformas;
using GarviLio.Pro.Core.Purchases;
using GarviLio.Pro.Core.Runtime;
using GarviLio.Pro.Core.Sales;
using GarviLio.Pro.Core.Suppliers;

namespace GarviLio.Pro.Tests;

public class SalesTests(ApiHostFixture api) : IClassFixture<ApiHostFixture>
{
    /// <summary>
    /// Holds the admin session's token, the created customer and products, the torch's lot id, and
    /// the phone's serial unit ids in ascending order.
    /// </summary>
    private sealed record Stock(string Token, long CustomerId, ProductDetailItem Phone, ProductDetailItem Cable, ProductDetailItem Torch, long TorchLot, long[] Serials);

    // A serial-tracked phone (units bought at 300 and 320), a quantity cable (10 at 2.5) and a
    // lot-tracked torch (5 in lot L1), received through a purchase; a customer with the legal fields an invoice needs.
    private async Task<Stock> StockAsync()
    {
        // An 8-character suffix keeps names unique, since all tests of the class share one fixture
        // database.
        var tag = Guid.NewGuid().ToString("N")[..8];
        var token = (await new AuthApiClient(api.BaseUrl).LoginAsync("admin", "admin123", default))!.AccessToken;
        var products = new ProductsApiClient(api.BaseUrl, token);
        // All three products use the same template and differ only in name and tracking mode.
        ProductSaveRequest Product(string name, string tracking) => new(name + " " + tag, null, "goods", null, null, null, "pcs", 0m, 500m, 0m, 0, 0, true, true, true, true, [], TrackingMode: tracking);
        var phone = await products.CreateAsync(Product("Mobile", "serial"));
        var cable = await products.CreateAsync(Product("Cable", "none"));
        var torch = await products.CreateAsync(Product("Torche", "lot"));
        var supplier = await new SuppliersApiClient(api.BaseUrl, token).CreateAsync(new("Distrib " + tag, "021", "", "", "Alger", "SARL", "Gros", "RC1", "NIF1", "NIS1", true));
        // "35" followed by a 13-digit random number gives a 15-character serial.
        string Imei() => "35" + Random.Shared.NextInt64(1_000_000_000_000, 9_999_999_999_999);
        // The phone line carries one serial entry per unit, each with its own cost, to match its
        // quantity of 2.
        await new PurchasesApiClient(api.BaseUrl, token).ReceiveAsync(new(Guid.NewGuid().ToString(), "purchase_receipt", supplier.Id, null, null, DateTimeOffset.UtcNow, "pending", null, 0m, null,
        [
            new(phone.Id, phone.Sku, phone.Name, "pcs", 2, 0m, 500m, 0m, 0m, null, null, null, null, null,
                [new(Imei(), null, "new", null, 300m, 500m, null), new(Imei(), null, "new", null, 320m, 500m, null)]),
            new(cable.Id, cable.Sku, cable.Name, "pcs", 10, 2.5m, 5m, 0m, 0m, null, null, null, null, null),
            new(torch.Id, torch.Sku, torch.Name, "pcs", 5, 4m, 8m, 0m, 0m, null, "L1", null, null, null)
        ]));
        var customer = await new CustomersApiClient(api.BaseUrl, token).CreateAsync(new("Client " + tag, "0550", null, "Oran", "RC2", "NIF2", "NIS2", true, LegalForm: "SARL", ActivityNature: "Commerce"));
        var inventory = new InventoryApiClient(api.BaseUrl, token);
        // Ordered by id. The tests take Serials[0] as the unit received at cost 300, and the cost
        // check in the first test relies on that.
        var serials = (await inventory.SearchAvailableSerialsAsync(phone.Id, null)).Select(x => x.Id).Order().ToArray();
        // Assert.Single requires the receipt to have created exactly one lot for the torch.
        return new(token, customer!.Id, phone, cable, torch, Assert.Single(await inventory.SearchLotsAsync(torch.Sku)).LotId, serials);
    }

    /// <summary>
    /// One phone at 500 and, by default, 4 cables at 5, both taxed at 19%: 595 + 23.8 = 618.8.
    /// UnitsPerCarton is cables / cartons. With cartons null the lifted division yields null; with
    /// 4 cables in 2 cartons it yields 2.
    /// </summary>
    private static SalesOrderCreateRequest Invoice(Stock s, long serial, decimal cables = 4, decimal? cartons = null) => new(Guid.NewGuid().ToString(), "sales_invoice", s.CustomerId, "", DateTimeOffset.UtcNow, "pending", "", 0m, null,
    [
        new(s.Phone.Id, 1, 500m, 0m, 19m, null, null, [new(serial, 500m, null)]),
        new(s.Cable.Id, cables, 5m, 0m, 19m, null, null, CartonsCount: cartons, UnitsPerCarton: cables / cartons)
    ]);

    /// <summary>
    /// The thrown exception must implement IApiFailure, and its code is returned.
    /// </summary>
    private static async Task<string> Code(Func<Task> call) => ((IApiFailure)await Assert.ThrowsAnyAsync<Exception>(call)).Code;

    [Fact]
    public async Task A_cart_is_saved_and_submitted_into_a_posted_invoice()
    {
        var s = await StockAsync();
        var carts = new SalesCartApiClient(api.BaseUrl, s.Token);
        var id = Guid.NewGuid();
        var draft = new SalesDraftDto { DocumentTypeCode = "sales_invoice", CustomerName = "Client" };
        // Version 0 creates the cart. Each later save must pass the current version and gets back
        // the next one.
        var saved = await carts.SaveAsync(id, new(0, draft));
        saved = await carts.SaveAsync(id, new(saved.Version, draft));
        var other = await carts.SaveAsync(Guid.NewGuid(), new(0, draft));
        Assert.Contains(await carts.ListAsync(), x => x.Id == id);
        Assert.Equal(saved.Version, (await carts.GetAsync(id)).Version);
        await carts.DiscardAsync(other.Id, other.Version);
        Assert.DoesNotContain(await carts.ListAsync(), x => x.Id == other.Id);
        // A stale version is refused with a conflict instead of overwriting the cart.
        Assert.Equal("sales_cart_conflict", await Code(() => carts.SaveAsync(id, new(saved.Version - 1, draft))));

        // Submitting also takes the cart's current version and posts the given request as the
        // invoice.
        var posted = await carts.SubmitAsync(id, new(saved.Version, Invoice(s, s.Serials[0])));
        Assert.Equal("posted", posted.Status);
        var sales = new SalesApiClient(api.BaseUrl, s.Token);
        var detail = await sales.GetDocumentAsync(posted.DocumentId);
        Assert.Equal((posted.OfficialNumber, 2), (detail.OfficialNumber, detail.Lines.Count));
        Assert.Equal(s.Serials[0], Assert.Single(detail.Lines.Single(x => x.ProductId == s.Phone.Id).SerialUnits).SerialUnitId);
        // 618.8 is the total worked out in Invoice.
        Assert.Contains(await sales.SearchDocumentsAsync(posted.OfficialNumber, "sales_invoice"), x => x.DocumentId == posted.DocumentId && x.TotalAmount == 618.8m);
        var page = await sales.SearchDocumentsPageAsync(posted.OfficialNumber, null, null, null, "returnable", new GridReadQuery());
        // The "returnable" filter lists the invoice and marks it as eligible for a credit note.
        Assert.True(Assert.Single(page.Items).CanCreateCreditNote);
        // Stock issued: the phone at its own cost (300 of 620), 4 of 10 cables; the invoice is owed.
        Assert.Equal(300m, await api.ScalarAsync<decimal>($"SELECT unit_cost FROM sales_order_line_serials WHERE serial_unit_id = {s.Serials[0]}"));
        var inventory = new InventoryApiClient(api.BaseUrl, s.Token);
        // The remaining stock value is that of the unsold unit, 320.
        Assert.Equal(320m, Assert.Single(await inventory.SearchValuationAsync(s.Phone.Sku)).StockValue);
        Assert.Equal(6m, Assert.Single(await inventory.SearchProductStockAsync(s.Cable.Sku)).QuantityOnHand);
        Assert.Equal(618.8m, (await new CustomersApiClient(api.BaseUrl, s.Token).GetSituationAsync(s.CustomerId))!.CurrentBalance);

        // A serial unit is sold once.
        Assert.Equal("serial_unit_not_available", await Code(() => sales.PostAsync(Invoice(s, s.Serials[0]))));
        await VerifyAsync();
    }

    [Fact]
    public async Task A_posted_sale_is_corrected_and_another_cancelled()
    {
        var s = await StockAsync();
        var sales = new SalesApiClient(api.BaseUrl, s.Token);
        // Cartons 2 split the 4 cables into 2 per carton.
        var first = await sales.PostAsync(Invoice(s, s.Serials[0], cartons: 2));
        var correction = await sales.CorrectDocumentAsync(first.DocumentId, new("prix"));
        Assert.Equal(first.OfficialNumber, correction.SourceOfficialNumber);
        // The replacement draft is unsaved (document id 0) and copies both source lines.
        Assert.Equal((0L, 2), (correction.ReplacementDraft.DocumentId, correction.ReplacementDraft.Lines.Count));
        // The draft keeps the cables' carton split: 2 cartons of 2.
        var cables = correction.ReplacementDraft.Lines.Single(x => x.ProductId == s.Cable.Id);
        Assert.Equal((2m, 2m), (cables.CartonsCount, cables.UnitsPerCarton));
        // The replacement posts with the source named: the source is credited in full, so its
        // phone can be sold again on it.
        Assert.Equal("posted", (await sales.PostAsync(Invoice(s, s.Serials[0], 3) with { CorrectionSourceDocumentId = first.DocumentId })).Status);
        var listed = await sales.SearchDocumentsAsync(first.OfficialNumber, null);
        Assert.Equal("corrected", Assert.Single(listed, x => x.DocumentId == first.DocumentId).CorrectionStatus);
        // A document can be corrected only once.
        Assert.Equal("document_already_corrected", await Code(() => sales.CorrectDocumentAsync(first.DocumentId, new("encore"))));

        // A walk-in delivery, paid in cash: the other phone and 2 torches of lot L1.
        var second = await sales.PostAsync(new(Guid.NewGuid().ToString(), "sales_delivery", null, "", DateTimeOffset.UtcNow, "paid", "cash", 0m, null,
            [new(s.Phone.Id, 1, 450m, 0m, 0m, null, null, [new(s.Serials[1], 450m, null)]), new(s.Torch.Id, 2, 8m, 0m, 0m, s.TorchLot, null)]));
        var inventory = new InventoryApiClient(api.BaseUrl, s.Token);
        // The 5 received minus the 2 sold leaves 3 in lot L1.
        Assert.Equal(3m, Assert.Single(await inventory.SearchLotsAsync(s.Torch.Sku)).QuantityOnHand);
        var cancelled = await sales.CancelDocumentAsync(second.DocumentId);
        // Cancelling issues a credit note rather than removing the sale. The checks below show it
        // returning the serial unit and both torches to stock.
        Assert.True(cancelled.CreditNoteDocumentId > 0);
        Assert.Contains(await inventory.SearchAvailableSerialsAsync(s.Phone.Id, null), x => x.Id == s.Serials[1]);
        Assert.Equal(5m, Assert.Single(await inventory.SearchLotsAsync(s.Torch.Sku)).QuantityOnHand);
        Assert.Equal("document_already_cancelled", await Code(() => sales.CancelDocumentAsync(second.DocumentId)));
        // Customer owes the replacement only: 595 + 3 x 5.95.
        Assert.Equal(612.85m, (await new CustomersApiClient(api.BaseUrl, s.Token).GetSituationAsync(s.CustomerId))!.CurrentBalance);
        await VerifyAsync();
    }

    [Fact]
    public async Task Part_of_a_sale_is_returned_with_a_sales_credit_note()
    {
        var s = await StockAsync();
        var sale = await new SalesApiClient(api.BaseUrl, s.Token).PostAsync(Invoice(s, s.Serials[0]));
        var notes = new CreditNotesApiClient(api.BaseUrl, s.Token);
        // The source view gives each line's id and the quantity still returnable on it.
        var source = await notes.GetSalesSourceAsync(sale.DocumentId);
        var phone = source.Lines.Single(x => x.ProductId == s.Phone.Id);
        var cable = source.Lines.Single(x => x.ProductId == s.Cable.Id);
        Assert.Equal(4m, cable.RemainingQuantity);
        var note = await notes.PostSalesAsync(new(sale.DocumentId, DateTimeOffset.UtcNow, "retour",
            [new(phone.SalesOrderLineId, 1, [s.Serials[0]]), new(cable.SalesOrderLineId, 2)], Guid.NewGuid().ToString()));
        Assert.Equal("posted", note.Status);
        // 4 cables sold and 2 returned leaves 2 returnable, and stock goes from 6 back to 8.
        Assert.Equal(2m, (await notes.GetSalesSourceAsync(sale.DocumentId)).Lines.Single(x => x.ProductId == s.Cable.Id).RemainingQuantity);
        Assert.Equal(8m, Assert.Single(await new InventoryApiClient(api.BaseUrl, s.Token).SearchProductStockAsync(s.Cable.Sku)).QuantityOnHand);
        // What remains owed is 2 cables at 5 plus 19%: 2 × 5.95 = 11.9.
        Assert.Equal(11.9m, (await new CustomersApiClient(api.BaseUrl, s.Token).GetSituationAsync(s.CustomerId))!.CurrentBalance);

        // Returning 3 cables when only 2 remain is refused.
        Assert.Equal("credit_note_quantity_exceeds_source", await Code(() => notes.PostSalesAsync(new(sale.DocumentId, null, "trop",
            [new(cable.SalesOrderLineId, 3)], Guid.NewGuid().ToString()))));
        await VerifyAsync();
    }

    [Fact]
    public async Task A_proforma_is_issued_listed_and_converted_once_into_a_sale()
    {
        var s = await StockAsync();
        var sales = new SalesApiClient(api.BaseUrl, s.Token);
        // A UTC midnight date. The proforma stays valid for 10 days from it.
        var today = new DateTimeOffset(DateTime.UtcNow.Date);
        var proforma = await sales.IssueProformaAsync(new(Guid.NewGuid().ToString(), today, today.AddDays(10), s.CustomerId, "Client", "",
            [new(s.Cable.Id, s.Cable.Name, "pcs", 5, 5m, 0m, 19m)]));
        // 5 cables at 5 with 19% tax: 25 × 1.19 = 29.75.
        Assert.Equal(29.75m, proforma.Total);
        Assert.Contains(await sales.ListProformasAsync(), x => x.DocumentId == proforma.DocumentId);
        Assert.Contains((await sales.ListProformasPageAsync(new GridReadQuery())).Items, x => x.DocumentId == proforma.DocumentId);
        var draft = await sales.PrepareProformaConversionAsync(proforma.DocumentId);
        var line = Assert.Single(draft.Proforma.Lines);
        // The conversion names the proforma, its line number and the identity from
        // PrepareProformaConversionAsync. Each call makes a new request id, so the second post is
        // a separate request and must be refused on the proforma itself.
        SalesOrderCreateRequest Convert() => new(Guid.NewGuid().ToString(), "sales_invoice", s.CustomerId, "", DateTimeOffset.UtcNow, "pending", "", 0m, null,
            [new(s.Cable.Id, line.Quantity, line.UnitPrice, 0m, line.TaxRate, null, null, ProformaSourceLineNumber: line.LineNumber)],
            ProformaSourceDocumentId: proforma.DocumentId, ProformaSourceIdentity: draft.SourceIdentity);
        var sale = await sales.PostAsync(Convert());
        // The proforma records the sale it was converted into.
        Assert.Equal(sale.DocumentId, Assert.Single(await sales.ListProformasAsync(), x => x.DocumentId == proforma.DocumentId).ConvertedDocumentId);
        // The 10 cables received minus the 5 sold leaves 5.
        Assert.Equal(5m, Assert.Single(await new InventoryApiClient(api.BaseUrl, s.Token).SearchProductStockAsync(s.Cable.Sku)).QuantityOnHand);
        Assert.Equal("proforma_already_converted", await Code(() => sales.PostAsync(Convert())));
        await VerifyAsync();
    }

    /// <summary>
    /// Runs the coherence verifier with the fixture database as its connection argument and expects
    /// a result of 0.
    /// </summary>
    private async Task VerifyAsync() => Assert.Equal(0, await CoherenceVerifier.RunAsync(["--connection=" + api.ConnectionString]));
}
