/*
 * Drives payments, cash sessions and treasury through the same API clients the desktop uses,
 * against the hosted API of `ApiHostFixture`. Each test logs in and seeds rows with raw SQL
 * through the fixture, then checks results through the clients. `PostedSaleAsync` posts a one-line
 * sale for a fresh customer and returns its single open debit, which the receipt and refusal tests
 * settle or overdraw. xUnit's `IClassFixture` gives every test in the class one shared fixture, so
 * database state carries over between them. That is why the tests compare deltas or use unique
 * codes where they can.
 */
using GarviLio.Pro.Core.Auth;
using GarviLio.Pro.Core.Cash;
using GarviLio.Pro.Core.Customers;
using GarviLio.Pro.Core.Lists;
using GarviLio.Pro.Core.Payments;
using GarviLio.Pro.Core.Sales;
using GarviLio.Pro.Core.Users;

namespace GarviLio.Pro.Tests;

/// <summary>Payments, cash sessions and treasury through Core's clients, as the desktop calls them.</summary>
public class PaymentsCashTests(ApiHostFixture api) : IClassFixture<ApiHostFixture>
{
    /// <summary>
    /// Each call makes a fresh login, admin by default. The null-forgiving operator makes a failed
    /// login show up as a `NullReferenceException` rather than an assertion failure.
    /// </summary>
    private async Task<string> TokenAsync(string user = "admin", string password = "admin123")
        => (await new AuthApiClient(api.BaseUrl).LoginAsync(user, password, default))!.AccessToken;

    /// <summary>
    /// Appends `RETURNING id` so the INSERT yields the new row's id as the scalar. The SQL passed
    /// in must be one INSERT with no trailing semicolon and no RETURNING of its own.
    /// </summary>
    private Task<long> InsertAsync(string sql) => api.ScalarAsync<long>(sql + " RETURNING id");

    /// <summary>
    /// Creates a customer and a product with `track_inventory` off, so the sale needs no stock. It
    /// posts one unit at `price`, then checks that the new customer has exactly one open entry: a
    /// debit of the full price on the sale's document.
    /// </summary>
    private async Task<(PaymentsApiClient Payments, long CustomerId, long DebitId, SalesApiClient Sales)> PostedSaleAsync(decimal price)
    {
        var token = await TokenAsync();
        // The first eight hex digits of a fresh GUID keep the customer code and SKU unique in the
        // database all the tests share.
        var code = Guid.NewGuid().ToString("N")[..8];
        var customerId = await InsertAsync($"INSERT INTO customers (code, name) VALUES ('C{code}', 'Client {code}')");
        var productId = await InsertAsync($"INSERT INTO products (sku, name, sale_price, track_inventory) VALUES ('P{code}', 'Article', {price}, FALSE)");
        var sales = new SalesApiClient(api.BaseUrl, token);
        var sale = await sales.PostAsync(new SalesOrderCreateRequest(Guid.NewGuid().ToString(), "sales_delivery", customerId,
            "Client", null, "pending", "cash", 0m, null, [new SalesOrderLineCreateRequest(productId, 1m, price, 0m, 0m, null, null)]));
        var payments = new PaymentsApiClient(api.BaseUrl, token);
        // `Assert.Single` holds because the customer was just created, so the sale's debit is its
        // only open entry.
        var debit = Assert.Single(await payments.GetCustomerOpenEntriesAsync(customerId));
        Assert.Equal((sale.DocumentId, "debit", price), (debit.DocumentId!.Value, debit.Direction, debit.OpenAmount));
        return (payments, customerId, debit.LedgerEntryId, sales);
    }

    [Fact]
    public async Task A_receipt_settles_a_posted_sale_and_a_retry_replays_it()
    {
        var (payments, customerId, debitId, sales) = await PostedSaleAsync(100m);
        // The receipt of 70 gives only 60 to the sale. The other 10 stays open as credit on the
        // receipt's own ledger entry.
        var receipt = new RegisterCustomerPaymentRequest(customerId, null, "bank", 70m, "acompte", [new DebtAllocationRequest(debitId, 60m)], ClientRequestId: "receipt-1");
        var first = await payments.RegisterCustomerReceiptAsync(receipt);
        // Sending the identical request with the same `ClientRequestId` returns the first result.
        // The count of movements below confirms that nothing was booked twice.
        Assert.Equal(first, await payments.RegisterCustomerReceiptAsync(receipt));
        Assert.Equal(1L, await api.ScalarAsync<long>($"SELECT count(*) FROM customer_money_movements WHERE customer_id = {customerId}"));

        var open = (await payments.GetOpenEntriesPageAsync(true, customerId, new GridReadQuery())).Items;
        // Open amounts after the receipt: the debit is 100 − 60 = 40, and the receipt's credit is
        // 70 − 60 = 10.
        Assert.Equal(40m, open.Single(x => x.LedgerEntryId == debitId).OpenAmount);
        Assert.Equal(10m, open.Single(x => x.LedgerEntryId == first.LedgerEntryId).OpenAmount);
        // The customer's situation shows the sale and the receipt: 100 owed, 70 paid.
        var situation = (await new CustomersApiClient(api.BaseUrl, await TokenAsync()).GetSituationAsync(customerId))!;
        // The balance is debit minus credit: 100 − 70 = 30.
        Assert.Equal((100m, 70m, 30m), (situation.TotalDebit, situation.TotalCredit, situation.CurrentBalance));

        // The 10 left on the receipt is refunded; a second receipt is settled by hand against the sale.
        await payments.RegisterCustomerRefundAsync(new RegisterCustomerRefundRequest(customerId, null, null, "bank", 10m, "",
            [new RefundCreditAllocationRequest(first.LedgerEntryId, 10m)], ClientRequestId: "refund-1"));
        // With no allocations, the whole 40 of this receipt stays as open credit until the
        // settlement below.
        var second = await payments.RegisterCustomerReceiptAsync(new RegisterCustomerPaymentRequest(customerId, null, "bank", 40m, "", [], ClientRequestId: "receipt-2"));
        // The settlement pairs the debit (first) with the second receipt's credit (second) for 40.
        // The expected result holds 1 and 40, matching that single allocation.
        Assert.Equal(new SettlementBatchResult(1, 40m), await payments.RegisterCustomerSettlementAsync(
            new RegisterCustomerSettlementRequest(customerId, "settle-1", [new LedgerSettlementAllocationRequest(debitId, second.LedgerEntryId, 40m)])));
        // Everything is now closed: the debit went 40 → 0, the first receipt 10 → 0 through the
        // refund, and the second receipt 40 → 0.
        Assert.Empty(await payments.GetCustomerOpenEntriesAsync(customerId));
        // The sale's document id is read from `open`, the page captured before settlement, because
        // the debit no longer appears among open entries.
        var sale = Assert.Single(await sales.SearchDocumentsAsync(null, null), x => x.DocumentId == open.Single(e => e.LedgerEntryId == debitId).DocumentId);
        // The settled amount is 60 from the first receipt plus 40 from the settlement, which is
        // 100, leaving 0 outstanding.
        Assert.Equal(("settled", 100m, 0m), (sale.PaymentStatus, sale.SettledAmount, sale.OutstandingAmount));
    }

    [Fact]
    public async Task A_supplier_payment_and_refund_are_settled_against_each_other()
    {
        var payments = new PaymentsApiClient(api.BaseUrl, await TokenAsync());
        // The fixed code `S1` relies on no other test inserting a supplier with the same code into
        // the shared database.
        var supplierId = await InsertAsync("INSERT INTO suppliers (code, name) VALUES ('S1', 'Fournisseur')");
        var paid = await payments.RegisterSupplierPaymentAsync(new RegisterSupplierPaymentRequest(supplierId, null, "bank", 50m, null, [], ClientRequestId: "pay-1"));
        var refund = await payments.RegisterSupplierRefundReceivedAsync(new RegisterSupplierRefundRequest(supplierId, null, null, "bank", 20m, null, [], ClientRequestId: "back-1"));
        Assert.Equal(new SettlementBatchResult(1, 20m), await payments.RegisterSupplierSettlementAsync(
            new RegisterSupplierSettlementRequest(supplierId, "s-settle-1", [new LedgerSettlementAllocationRequest(refund.LedgerEntryId, paid.LedgerEntryId, 20m)])));
        var open = Assert.Single(await payments.GetSupplierOpenEntriesAsync(supplierId));
        // Only the payment stays open, at 50 − 20 = 30. The refund's 20 was fully used.
        Assert.Equal((paid.LedgerEntryId, "credit", 30m), (open.LedgerEntryId, open.Direction, open.OpenAmount));
    }

    [Fact]
    public async Task Payments_refuse_what_the_entries_cannot_carry()
    {
        var (payments, customerId, debitId, _) = await PostedSaleAsync(30m);
        // Returns the error code carried by the `PaymentsApiException` that the call must throw.
        async Task<string> Refused(Func<Task> call) => (await Assert.ThrowsAsync<PaymentsApiException>(call)).Code;
        // The allocation of 25 is more than the receipt's own 20.
        Assert.Equal("payment_allocation_exceeds_amount", await Refused(() => payments.RegisterCustomerReceiptAsync(
            new RegisterCustomerPaymentRequest(customerId, null, "bank", 20m, "", [new DebtAllocationRequest(debitId, 25m)], ClientRequestId: "over-1"))));
        // The receipt of 50 can carry 50, but the debit has only 30 open.
        Assert.Equal("settlement_exceeds_open_amount", await Refused(() => payments.RegisterCustomerReceiptAsync(
            new RegisterCustomerPaymentRequest(customerId, null, "bank", 50m, "", [new DebtAllocationRequest(debitId, 50m)], ClientRequestId: "over-2"))));
        var (_, otherCustomerId, otherDebitId, _) = await PostedSaleAsync(30m);
        // A 5 credit that belongs to the first customer. The settlement below files it under the
        // second customer.
        var credit = await payments.RegisterCustomerReceiptAsync(new RegisterCustomerPaymentRequest(customerId, null, "bank", 5m, "", [], ClientRequestId: "credit-1"));
        Assert.Equal("settlement_counterparty_mismatch", await Refused(() => payments.RegisterCustomerSettlementAsync(
            new RegisterCustomerSettlementRequest(otherCustomerId, "cross-1", [new LedgerSettlementAllocationRequest(otherDebitId, credit.LedgerEntryId, 5m)]))));
        // The same request id with another content is a conflict, not a replay.
        Assert.Equal("payment_request_conflict", await Refused(() => payments.RegisterCustomerReceiptAsync(
            new RegisterCustomerPaymentRequest(customerId, null, "bank", 6m, "", [], ClientRequestId: "credit-1"))));
        // The debit is still fully open at 30. None of the refused requests left an allocation
        // behind, including the 50 tried on it above.
        Assert.Equal(30m, Assert.Single(await payments.GetCustomerOpenEntriesAsync(customerId), x => x.LedgerEntryId == debitId).OpenAmount);
    }

    [Fact]
    public async Task A_cash_session_takes_a_cash_receipt_collects_to_the_safe_and_closes_with_its_counted_difference()
    {
        var token = await TokenAsync();
        var cash = new CashApiClient(api.BaseUrl, token);
        // Expects exactly one `register_cash` account, so the session is opened on the same
        // register each time.
        var register = Assert.Single(await cash.GetTreasuryAccountsAsync("register_cash"));
        var session = (await cash.OpenSessionAsync(new OpenCashSessionRequest(100m, "fond", register.Id)))!;
        Assert.Equal("open", session.Status);
        // Only one session can be open per register, whatever float is given.
        Assert.Equal("cash_session_already_open", (await Assert.ThrowsAsync<CashApiException>(() => cash.OpenSessionAsync(new OpenCashSessionRequest(0m, null, register.Id)))).Code);

        var customerId = await InsertAsync("INSERT INTO customers (code, name) VALUES ('CASH1', 'Client comptant')");
        // A receipt paid in cash is booked into the register's open session. The journal below
        // shows it there.
        var receipt = await new PaymentsApiClient(api.BaseUrl, token).RegisterCustomerReceiptAsync(
            new RegisterCustomerPaymentRequest(customerId, null, "cash", 20m, "", [], ClientRequestId: "cash-receipt-1"));
        await cash.CollectToSafeAsync(session.SessionId, new CollectCashSessionRequest(30m, "coffre"));
        // The journal lists only the receipt; the collection to the safe is not among the entries
        // returned.
        var journal = Assert.Single(await cash.GetEntriesAsync(session.SessionId));
        Assert.Equal(("customer_receipt", 20m), (journal.EntryType, journal.Amount));

        var closed = (await cash.CloseSessionAsync(session.SessionId, new CloseCashSessionRequest(85m, "compté")))!;
        // The theoretical amount is float 100 + receipt 20 − collection 30 = 90. Counting 85 gives
        // a difference of 85 − 90 = −5.
        Assert.Equal(("closed", 90m, 85m, -5m), (closed.Status, closed.TheoreticalAmount, closed.CountedAmount, closed.DifferenceAmount));
        // The session closed directly without waiting for approval, so approving it now is
        // refused.
        Assert.Equal("cash_session_not_pending_close", (await Assert.ThrowsAsync<CashApiException>(() => cash.ApproveCloseAsync(session.SessionId))).Code);
        Assert.Contains(await cash.GetSessionsAsync(register.Id, status: "closed"), x => x.SessionId == session.SessionId);
    }

    [Fact]
    public async Task A_treasury_transfer_shows_in_balances_and_the_report_and_needs_the_admin_permission()
    {
        var token = await TokenAsync();
        var cash = new CashApiClient(api.BaseUrl, token);
        var accounts = await new PaymentsApiClient(api.BaseUrl, token).GetTreasuryAccountsAsync();
        // Each account type is expected to match exactly one treasury account.
        long Id(string type) => accounts.Single(x => x.AccountType == type).Id;
        Dictionary<long, decimal> Balances(ReadPage<TreasuryAccountBalance> page) => page.Items.ToDictionary(x => x.AccountId, x => x.Balance);
        // Balances are captured before the transfer, and the assertions compare differences, so
        // movements from earlier tests sharing the database do not matter.
        var before = Balances(await cash.GetTreasuryBalancesPageAsync(new GridReadQuery()));

        await cash.CreateTransferAsync(new TreasuryTransferRequest(Id("safe"), Id("bank"), 25m, "bank_deposit", "versement", "transfer-1"));
        var after = Balances(await cash.GetTreasuryBalancesPageAsync(new GridReadQuery()));
        // The 25 leaves the safe and arrives at the bank.
        Assert.Equal((before[Id("safe")] - 25m, before[Id("bank")] + 25m), (after[Id("safe")], after[Id("bank")]));
        // A window of one day either side of now is sure to contain the transfer just made.
        var report = (await cash.GetTreasuryReportAsync(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1)))!;
        // The report's safe balance must equal the one on the balances page.
        Assert.Equal(after[Id("safe")], report.Balances.Single(x => x.AccountId == Id("safe")).Balance);

        // `ScalarAsync` runs all three statements, and the final `SELECT 1::bigint` gives it a
        // scalar to return. The role receives every permission code in `permissions`, so the
        // refusal below comes from the cash-admin check and not from a missing grant.
        await api.ScalarAsync<long>("INSERT INTO roles (id, name) VALUES ('cashier', 'Caissier'); INSERT INTO role_permissions SELECT 'cashier', code FROM permissions; SELECT 1::bigint");
        await new UsersApiClient(api.BaseUrl, token).CreateUserAsync(new CreateUserRequest("caisse", "Caissier", "caisse@example.com", "cashier", "secret123"));
        var cashier = new CashApiClient(api.BaseUrl, await TokenAsync("caisse", "secret123"));
        // The same transfer that admin just made is refused for the cashier.
        Assert.Equal("cash_admin_required", (await Assert.ThrowsAsync<CashApiException>(() =>
            cashier.CreateTransferAsync(new TreasuryTransferRequest(Id("safe"), Id("bank"), 5m, "bank_deposit", "", "transfer-2")))).Code);
    }
}
