/*
 * Drives expenses, application settings, document print payloads and PDFs, reports and the
 * dashboard end to end through Core's API clients. IClassFixture gives this class its own
 * database, and the tests in the class share it. Tests that need sales data go through
 * PostInvoiceAsync: it saves the settings, creates a tagged product, supplier and customer,
 * receives stock, and posts one invoice, whose totals the later assertions check. Because rows
 * from other tests in the class remain, assertions locate the test's own ids, numbers or tags, or
 * use lower bounds. Failures are checked by HTTP status for clients that throw
 * HttpRequestException, and by error code for those with their own exception types.
 */
using System.Net;
using System.Text;
using GarviLio.Pro.Core.Customers;
using GarviLio.Pro.Core.Dashboard;
using GarviLio.Pro.Core.Documents;
using GarviLio.Pro.Core.Expenses;
using GarviLio.Pro.Core.Lists;
using GarviLio.Pro.Core.Products;
using GarviLio.Pro.Core.Purchases;
using GarviLio.Pro.Core.Reports;
using GarviLio.Pro.Core.Runtime;
using GarviLio.Pro.Core.Sales;
using GarviLio.Pro.Core.Settings;
using GarviLio.Pro.Core.Suppliers;
using GarviLio.Pro.Core.Users;

namespace GarviLio.Pro.Tests;

/// <summary>Expenses, documents, reports, dashboard and settings through Core's clients.</summary>
public class BackOfficeTests(ApiHostFixture api) : IClassFixture<ApiHostFixture>
{
    /// <summary>
    /// A four-byte logo used to check that the bytes survive a round trip through settings and the
    /// print payload.
    /// </summary>
    private static readonly byte[] Logo = [0x89, 0x50, 0x4E, 0x47];

    /// <summary>
    /// Each call signs in again as the seeded admin and returns a fresh token.
    /// </summary>
    private Task<string> TokenAsync() => PartiesTests.SignInAsync(api, "admin", "admin123");

    /// <summary>A complete company profile, branding with a logo, and the sales invoice series under the given prefix.</summary>
    private static SaveAppSettingsRequest Settings(AppSettingsResponse current, string invoicePrefix) => new(
        new("Garvi SARL", "Garvi", "SARL", "Commerce de detail", "100000", "RC-16/00-1", "NIF000111", "NIS000222", "AI333", "1 rue Didouche", "Alger", "Algerie", "021000000", "021000001", "contact@garvi.dz"),
        new(19m, 19m, 0.01m),
        new("logo.png", "image/png", Logo, "#1A2B3C", "Merci", "BNA 0001"),
        [new("sales_invoice", "standard", "a4", true, true, true, 3, "")],
        new("50x30", "code128", true, true, true, 2, "", ""),
        [new(current.DocumentSeries.First(x => x.DocumentTypeCode == "sales_invoice").Id, "Factures", invoicePrefix, "monthly", 4)]);

    /// <summary>Saves the settings, receives ten units at 600 from a supplier, then invoices two at 1000 + 19% to a customer.</summary>
    private async Task<SalesPostResult> PostInvoiceAsync(string token, string invoicePrefix = "FVV")
    {
        // Saving the settings first means the invoice takes the new series prefix and the company
        // profile that the print payload and PDF later show.
        var settings = new SettingsApiClient(api.BaseUrl, token);
        await settings.SaveAsync(Settings(await settings.GetAsync(), invoicePrefix));
        // Six characters of a new GUID keep product, supplier and customer names distinct between
        // tests that share this database.
        var tag = Guid.NewGuid().ToString("N")[..6];
        // The product costs 600, sells for 1000 and carries 19% VAT.
        var product = await new ProductsApiClient(api.BaseUrl, token).CreateAsync(new("Perceuse " + tag, null, "goods", null, null, null, "pcs", 600m, 1000m, 19m, 0, 0, true, true, true, true, []));
        var supplier = (await new SuppliersApiClient(api.BaseUrl, token).CreateAsync(new("Fournisseur " + tag, "0550", "", "", "Oran", "SARL", "Gros", "RC1", "NIF1", "NIS1", true)))!;
        // Receiving 10 units at 600 makes a 6000 purchase and puts stock on hand; a fresh client
        // request id keeps the receipt from being read as a replay.
        await new PurchasesApiClient(api.BaseUrl, token).ReceiveAsync(new(Guid.NewGuid().ToString("N"), "purchase_receipt", supplier.Id, supplier.Name, null, null, "pending", "cash", 0m, null,
            [new(product.Id, product.Sku, product.Name, "pcs", 10m, 600m, 1000m, 0m, 19m, null, null, null, null, null)]));
        var customer = (await new CustomersApiClient(api.BaseUrl, token).CreateAsync(new("Client " + tag, "0661", null, "Blida", "RC2", "NIF2", "NIS2", true, LegalForm: "EURL", ActivityNature: "BTP")))!;
        // Two units at 1000 with 19% VAT give 2000 before tax, 380 tax and 2380 in all; because
        // the payment is pending, the customer still owes the full 2380.
        return await new SalesApiClient(api.BaseUrl, token).PostAsync(new(Guid.NewGuid().ToString("N"), "sales_invoice", customer.Id, customer.Name, null, "pending", "cash", 0m, null,
            [new(product.Id, 2m, 1000m, 0m, 19m, null, null)]));
    }

    [Fact]
    public async Task An_expense_with_two_lines_is_numbered_totalled_listed_and_cancelled()
    {
        var expenses = new ExpensesApiClient(api.BaseUrl, await TokenAsync());
        // The fixture's database holds exactly one expense category, which both lines use.
        var category = Assert.Single(await expenses.GetCategoriesAsync());
        // The beneficiary is sent with surrounding spaces and comes back trimmed.
        var created = await expenses.CreateAsync(new(null, " Sonelgaz ", "cash", null, null,
            [new(category.Id, "Electricite", 100m, 19m, null), new(category.Id, "Eau", 40m, 9m, "mars")]));
        // The subtotal is 100 + 40 = 140, the tax is 100×19% + 40×9% = 19 + 3.6 = 22.6, and the
        // total is 162.6.
        Assert.Equal((140m, 22.6m, 162.6m, "posted", "Sonelgaz"), (created.TotalSubtotal, created.TotalTax, created.TotalAmount, created.Status, created.BeneficiaryName));
        Assert.Matches(@"^BDP/\d{4}/\d{6}$", created.DocumentNumber);
        Assert.Contains(await expenses.ListAsync(null, null, "sonelgaz"), x => x.Id == created.Id);
        var reports = new ReportsApiClient(api.BaseUrl, await TokenAsync());
        Assert.Contains(await reports.GetExpensesAsync(null, null), x => x.ExpenseId == created.Id && x.TotalAmount == 162.6m);
        // The server filters the page by document number, so its single row must be this voucher.
        var reportPage = await reports.ReadPageAsync<ReportExpenseRow>("expenses", null, null, new GridReadQuery { Filters = [new GridFilter("DocumentNumber", "equals", created.DocumentNumber)] });
        Assert.Equal("Sonelgaz", Assert.Single(reportPage.Items).BeneficiaryName);

        // After cancelling, the voucher is still listed, now with status cancelled.
        await expenses.CancelAsync(created.Id);
        var page = await expenses.ListPageAsync(null, null, null, new GridReadQuery { Filters = [new GridFilter("DocumentNumber", "equals", created.DocumentNumber)] });
        Assert.Equal("cancelled", Assert.Single(page.Items).Status);
        // The payment method " Card " comes back trimmed and in lower case, and a null beneficiary
        // is accepted.
        Assert.Equal("card", (await expenses.CreateAsync(new(null, null, " Card ", null, null, [new(category.Id, "TPE", 10m, 0m, null)]))).PaymentMethod);
    }

    [Fact]
    public async Task Settings_are_saved_read_back_and_a_changed_series_numbers_the_next_invoice()
    {
        var token = await TokenAsync();
        // The lower-case prefix comes back in upper case, followed by a six-digit period part and
        // a sequence padded to four digits.
        var invoice = await PostInvoiceAsync(token, "fv-b");
        Assert.Matches(@"^FV-B/\d{6}/\d{4}$", invoice.OfficialNumber);
        var read = await new SettingsApiClient(api.BaseUrl, token).GetAsync();
        Assert.Equal(("Garvi SARL", "NIF000111", "#1A2B3C", "BNA 0001"), (read.Company.LegalName, read.Company.Nif, read.Branding.HeaderAccentColor, read.Branding.BankDetails));
        Assert.Equal(Logo, read.Branding.LogoBytes);
        // The copy count and the other values read back are the ones that Settings saved.
        Assert.Equal(3, read.PrintProfiles.Single(x => x.DocumentTypeCode == "sales_invoice").DefaultCopies);
        Assert.Equal(("50x30", "code128", 2), (read.ProductLabels.LabelSize, read.ProductLabels.BarcodeSymbology, read.ProductLabels.DefaultCopies));
        Assert.Equal(("FV-B", "monthly", 4), read.DocumentSeries.Where(x => x.DocumentTypeCode == "sales_invoice").Select(x => (x.Prefix, x.PeriodKind, x.SequencePadding)).Single());
        // The tax defaults endpoint returns the sales VAT rate saved in the tax block.
        Assert.Equal(19m, (await new SettingsApiClient(api.BaseUrl, token).GetTaxDefaultsAsync()).DefaultSalesVatRate);
    }

    [Fact]
    public async Task A_posted_invoice_gives_its_print_payload_and_an_archived_pdf_with_the_company_details()
    {
        var token = await TokenAsync();
        var invoice = await PostInvoiceAsync(token);
        var documents = new DocumentPdfApiClient(api.BaseUrl, token);

        var payload = (await documents.GetPrintPayloadAsync(invoice.DocumentId))!;
        Assert.Equal((invoice.OfficialNumber, "Garvi SARL", "NIF000111", "RC-16/00-1", 3),
            (payload.OfficialNumber, payload.Company.LegalName, payload.Company.Nif, payload.Company.Rc, payload.DefaultCopies));
        // The totals are 2 × 1000 = 2000 before tax, 380 at 19%, and 2380 in all.
        Assert.Equal((2000m, 380m, 2380m), (payload.Totals.TotalHt, payload.Totals.TotalTax, payload.Totals.TotalTtc));
        Assert.Equal("Deux mille trois cent quatre-vingts dinars algériens", payload.Totals.TotalTtcInWords);
        Assert.Equal(Logo, payload.LogoBytes);
        Assert.Equal(2m, Assert.Single(payload.Items).Quantity);

        var pdf = await documents.GetPdfAsync(invoice.DocumentId);
        // Latin1 maps each byte to one character, so the PDF's text operators can be searched as
        // plain strings.
        var text = Encoding.Latin1.GetString(pdf.Bytes);
        Assert.StartsWith("%PDF", text);
        Assert.Contains("(Garvi SARL) Tj", text);
        Assert.Contains("NIF NIF000111", text);
        // The PDF text spells the amount in words without the accent that the payload keeps.
        Assert.Contains("somme de: Deux mille trois cent quatre-vingts dinars algeriens.", text);
        // The first archive stays the official one.
        Assert.True(await documents.UploadArchiveAsync(invoice.DocumentId, "%PDF-other"u8.ToArray()));
        // The upload reports true, yet the PDF served afterwards is byte for byte the first one.
        Assert.Equal(pdf.Bytes, (await documents.GetPdfAsync(invoice.DocumentId)).Bytes);
        var profile = (await documents.GetPrintProfileAsync(invoice.DocumentId))!;
        Assert.Equal(("sales_invoice", "standard", true, 3), (profile.DocumentTypeCode, profile.LayoutKind, profile.ArchivePdfOnPost, profile.DefaultCopies));
    }

    [Fact]
    public async Task Reports_and_the_dashboard_show_a_posted_invoice()
    {
        var token = await TokenAsync();
        var invoice = await PostInvoiceAsync(token);
        var reports = new ReportsApiClient(api.BaseUrl, token);
        // A window of one day either side of now holds the invoice posted a moment ago.
        var (from, to) = (DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));

        Assert.Contains(await reports.GetSalesAsync(from, to), x => x.DocumentId == invoice.DocumentId && x.TotalAmount == 2380m);
        var page = await reports.ReadPageAsync<ReportDocumentRow>("sales", from, to, new GridReadQuery { Filters = [new GridFilter("DocumentNumber", "equals", invoice.OfficialNumber)] });
        Assert.Equal(2380m, Assert.Single(page.Items).TotalAmount);
        // Limits the detailed report to the sales category, with both the minimum and maximum
        // amount set to 2380.
        var detailed = await reports.ReadDetailedPageAsync(from, to, ["sales"], null, 2380m, 2380m, new GridReadQuery());
        Assert.Contains(detailed.Items, x => x.DocumentNumber == invoice.OfficialNumber);
        // The page's Totals entry for TotalAmount equals the sum of that column over its items.
        Assert.Equal(detailed.Items.Sum(x => x.TotalAmount), detailed.Totals!["TotalAmount"]);
        // The category the desktop sends for purchases.
        var purchases = await reports.ReadDetailedPageAsync(from, to, ["purchases"], null, null, null, new GridReadQuery());
        Assert.Contains(purchases.Items, x => x.DocumentTypeCode == "purchase_receipt");
        Assert.DoesNotContain(purchases.Items, x => x.DocumentNumber == invoice.OfficialNumber);
        // Greater-or-equal because invoices from other tests on the same database add to the sales
        // metric.
        Assert.True((await reports.GetSummaryAsync(from, to))!.Metrics.Single(x => x.Key == "Reports.Sales").Value >= 2380m);
        // The receipt in PostInvoiceAsync is 10 × 600 = 6000.
        Assert.Contains(await reports.GetPurchasesAsync(from, to), x => x.TotalAmount == 6000m);
        // The 10 units received minus the 2 invoiced leave 8 on hand.
        Assert.Contains(await reports.GetInventoryAsync(to), x => x.QuantityOnHand == 8m);
        Assert.Contains(await reports.GetBalancesAsync(to), x => x.PartyKind == "customer" && x.Balance == 2380m);

        var dashboard = (await new DashboardApiClient(api.BaseUrl, token).GetSummaryAsync(default))!;
        Assert.Contains(dashboard.RecentDocuments, x => x.DocumentId == invoice.DocumentId && x.TotalAmount == 2380m);
        Assert.NotEmpty(dashboard.Metrics);
    }

    [Fact]
    public async Task Expense_and_document_errors_answer_with_their_codes()
    {
        var token = await TokenAsync();
        var expenses = new ExpensesApiClient(api.BaseUrl, token);
        var documents = new DocumentPdfApiClient(api.BaseUrl, token);
        var categoryId = (await expenses.GetCategoriesAsync()).Single().Id;
        // Builds an expense with the fixed client request id "replay-1" and zero or one line.
        CreateExpenseRequest Request(string method, CreateExpenseLineRequest? line = null) => new(null, null, method, null, "replay-1", line is null ? [] : [line]);
        // Returns the HTTP status carried by the HttpRequestException that the expense and
        // dashboard clients throw.
        async Task<HttpStatusCode?> Status(Func<Task> call) => (await Assert.ThrowsAsync<HttpRequestException>(call)).StatusCode;

        // A voucher with no lines is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, await Status(() => expenses.CreateAsync(Request("bank"))));
        // A line with a zero amount is refused, and so is the "cheque" method on the next line.
        Assert.Equal(HttpStatusCode.BadRequest, await Status(() => expenses.CreateAsync(Request("bank", new(categoryId, "x", 0m, 19m, null)))));
        Assert.Equal(HttpStatusCode.BadRequest, await Status(() => expenses.CreateAsync(Request("cheque", new(categoryId, "x", 10m, 19m, null)))));
        // An unknown category id answers 404 on create, and an unknown voucher id answers 404 on
        // cancel.
        Assert.Equal(HttpStatusCode.NotFound, await Status(() => expenses.CreateAsync(Request("bank", new(999_999, "x", 10m, 19m, null)))));
        Assert.Equal(HttpStatusCode.NotFound, await Status(() => expenses.CancelAsync(999_999)));
        // A replayed client request id returns the first voucher; a second cancel changes nothing.
        var voucher = await expenses.CreateAsync(Request("bank", new(categoryId, "Loyer", 500m, 0m, null)));
        // The failed requests above also used "replay-1" but did not take the id, since this
        // replay returns the voucher created just before it.
        Assert.Equal(voucher.Id, (await expenses.CreateAsync(Request("bank", new(categoryId, "Autre", 9m, 0m, null)))).Id);

        async Task<string> Code(Func<Task> call) => (await Assert.ThrowsAsync<DocumentPdfApiException>(call)).Code;
        Assert.Equal("document_not_found", await Code(() => documents.GetPdfAsync(999_999)));
        Assert.Equal("document_not_found", await Code(() => documents.GetPrintPayloadAsync(999_999)));
        // An expense voucher has no sales or purchase lines to print; once cancelled it is not printable at all.
        Assert.Equal("document_lines_required", await Code(() => documents.GetPrintPayloadAsync(voucher.DocumentId)));
        await expenses.CancelAsync(voucher.Id);
        // The second cancel does not throw.
        await expenses.CancelAsync(voucher.Id);
        Assert.Equal("invalid_document_status", await Code(() => documents.GetPrintProfileAsync(voucher.DocumentId)));
        // Uploading an archive for the cancelled voucher returns false.
        Assert.False(await documents.UploadArchiveAsync(voucher.DocumentId, "not a pdf"u8.ToArray()));
    }

    [Fact]
    public async Task Settings_dashboard_and_report_errors_answer_with_their_codes()
    {
        var token = await TokenAsync();
        var settings = new SettingsApiClient(api.BaseUrl, token);
        // A valid baseline; each case below changes one field of it with `with`.
        var valid = Settings(await settings.GetAsync(), "FVV");
        async Task<string> Code(SaveAppSettingsRequest request) => (await Assert.ThrowsAsync<SettingsApiException>(() => settings.SaveAsync(request))).Code;

        // The placeholder NIF counts as an incomplete legal profile.
        Assert.Equal("company_legal_profile_incomplete", await Code(valid with { Company = valid.Company with { Nif = "A_CONFIGURER" } }));
        // A sales VAT rate above 100 is refused.
        Assert.Equal("invalid_tax_settings", await Code(valid with { Tax = valid.Tax with { DefaultSalesVatRate = 101m } }));
        // A colour name is refused where the hex form saved by Settings is accepted, and image/gif
        // is refused where image/png is accepted.
        Assert.Equal("invalid_branding_settings", await Code(valid with { Branding = valid.Branding with { HeaderAccentColor = "red" } }));
        Assert.Equal("invalid_branding_settings", await Code(valid with { Branding = valid.Branding with { LogoContentType = "image/gif" } }));
        Assert.Equal("invalid_print_profile", await Code(valid with { PrintProfiles = [valid.PrintProfiles.First() with { PaperKind = "a5" }] }));
        Assert.Equal("invalid_product_label_settings", await Code(valid with { ProductLabels = valid.ProductLabels with { BarcodeSymbology = "qr" } }));
        // A prefix starting with a hyphen is refused, and so is the id of the expense voucher
        // series placed where a sales invoice series is expected.
        Assert.Equal("invalid_document_series", await Code(valid with { DocumentSeries = [valid.DocumentSeries.First() with { Prefix = "-FV" }] }));
        var expenseSeries = await api.ScalarAsync<long>("SELECT id FROM document_series WHERE document_type_code = 'expense_voucher'");
        Assert.Equal("invalid_document_series", await Code(valid with { DocumentSeries = [valid.DocumentSeries.First() with { Id = expenseSeries }] }));

        var dashboard = new DashboardApiClient(api.BaseUrl, token);
        // "year" is not an accepted dashboard period and answers 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Assert.ThrowsAsync<HttpRequestException>(() => dashboard.GetSummaryAsync(default, "year"))).StatusCode);

        // A clerk with reports.view reads the reports but not the detailed one, the dashboard or the settings.
        await PartiesTests.CreateClerkAsync(api, new UsersApiClient(api.BaseUrl, token), "reader", "reports.view");
        var reader = await PartiesTests.SignInAsync(api, "reader", "secret1");
        var reports = new ReportsApiClient(api.BaseUrl, reader);
        Assert.NotNull(await reports.GetSummaryAsync(null, null));
        // reports.view is not enough for the detailed report, which answers Forbidden.
        Assert.Equal("Forbidden", (await Assert.ThrowsAsync<ApiReadException>(() => reports.ReadDetailedPageAsync(null, null, [], null, null, null, new GridReadQuery()))).Code);
        Assert.Equal(HttpStatusCode.Forbidden, (await Assert.ThrowsAsync<HttpRequestException>(() => new DashboardApiClient(api.BaseUrl, reader).GetSummaryAsync(default))).StatusCode);
        Assert.Equal("Forbidden", (await Assert.ThrowsAsync<SettingsApiException>(() => new SettingsApiClient(api.BaseUrl, reader).GetAsync())).Code);
    }
}
