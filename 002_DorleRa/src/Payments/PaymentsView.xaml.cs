/*
 * Runs a two-sided payments screen: one side for customers and one for suppliers, each with a
 * counterparty picker, a grid of open ledger entries, amount, notes, method and treasury account
 * inputs. Search results fill the picker. Accepting a new counterparty clears the side's draft and
 * loads that counterparty's open entries through RunAsync. Receipts, payments and refunds spread
 * an amount over the selected rows oldest first, ask for confirmation, post to the payments API
 * and reload the grid. Settlements pair selected debit rows against credit rows. Every API call
 * goes through RunAsync, which sets the shared _isBusy flag and turns failures into feedback
 * messages.
 */
using GarviLio.Pro.Core.Auth;
using GarviLio.Pro.Core;
using GarviLio.Pro.Core.Customers;
using GarviLio.Pro.Core.Payments;
using GarviLio.Pro.Core.Suppliers;
using GarviLio.Pro.Core.Cash;
using GarviLio.Pro.Core.Lists;
using GarviLio.Pro.Core.Shared;
using DorleRa.Shared.Grids;
using DorleRa.Shared.UnsavedChanges;
using DorleRa.Shared.UserFeedback;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Linq;
using System.Text;

namespace DorleRa.Payments;

public partial class PaymentsView : UserControl, IHasUnsavedChanges
{
    /// <summary>
    /// Last customer accepted by ChangeCounterpartyAsync. It is compared with the picker's new
    /// selection and restored into the picker when the user refuses to discard a draft.
    /// </summary>
    private object? _selectedCustomer;
    /// <summary>
    /// Last supplier accepted by ChangeCounterpartyAsync, used the same way as _selectedCustomer
    /// for the supplier picker.
    /// </summary>
    private object? _selectedSupplier;
    /// <summary>
    /// Set while code changes a picker's ItemsSource or selection itself, so the SelectionChanged
    /// handlers return at once instead of treating the change as a user choice.
    /// </summary>
    private bool _changingCounterparty;
    private readonly PaymentsApiClient _paymentsApi;
    private readonly CustomersApiClient _customersApi;
    private readonly SuppliersApiClient _suppliersApi;
    /// <summary>
    /// True only while RunAsync is running an action; a second RunAsync call during that time
    /// returns without doing anything.
    /// </summary>
    private bool _isBusy;
    /// <summary>
    /// Guards the Loaded handler, since Loaded can be raised again when the control is re-attached;
    /// the lists are fetched only the first time.
    /// </summary>
    private bool _initialListsLoaded;

    /// <summary>
    /// A running operation counts as unsaved work, in addition to a draft on either side.
    /// </summary>
    public bool HasUnsavedChanges =>
        _isBusy || HasPaymentDraft(customer: true) || HasPaymentDraft(customer: false);

    /// <summary>
    /// A side has a draft when its amount or notes box has non-blank text, or when any loaded grid
    /// row is ticked or has allocation text. It reads grid.Items, so it sees whatever rows the grid
    /// currently shows.
    /// </summary>
    private bool HasPaymentDraft(bool customer)
    {
        if (!string.IsNullOrWhiteSpace((customer ? CustomerAmountBox : SupplierAmountBox).Text) ||
            !string.IsNullOrWhiteSpace((customer ? CustomerNotesBox : SupplierNotesBox).Text))
        {
            return true;
        }

        return (customer ? CustomerEntriesGrid : SupplierEntriesGrid).Items
            .OfType<PaymentOpenEntryRow>()
            .Any(x => x.IsSelected || !string.IsNullOrWhiteSpace(x.AllocationText));
    }

    /// <summary>
    /// The row edit is committed first, so a half-typed allocation becomes part of the draft check;
    /// a failed commit or a busy view blocks the change. The user is asked to confirm only when
    /// there is a draft.
    /// </summary>
    private bool CanReplaceCounterparty(bool customer)
    {
        if (_isBusy ||
            !GridEditing.Commit(customer ? CustomerEntriesGrid : SupplierEntriesGrid, DataGridEditingUnit.Row))
        {
            return false;
        }

        return !HasPaymentDraft(customer) ||
            UnsavedChangesGuard.ConfirmDiscard(Window.GetWindow(this));
    }

    /// <summary>
    /// Shared by both pickers' SelectionChanged events and by the search methods after they refill
    /// a picker.
    /// </summary>
    private async Task ChangeCounterpartyAsync(bool customer)
    {
        // Programmatic selection changes are ignored here; the code that makes them calls this
        // method itself when it needs to.
        if (_changingCounterparty)
        {
            return;
        }

        var box = customer ? CustomerBox : SupplierBox;
        var current = customer ? _selectedCustomer : _selectedSupplier;
        var requested = box.SelectedItem;
        var currentId = CounterpartyId(current);
        var requestedId = CounterpartyId(requested);
        // CounterpartyId returns null for null or unknown items, so two empty selections count as
        // equal and cause no reload.
        if (currentId == requestedId)
        {
            return;
        }

        // The user kept the draft: put the previous item back in the picker, with the flag set so
        // the SelectionChanged this causes does not run this method again.
        if (!CanReplaceCounterparty(customer))
        {
            _changingCounterparty = true;
            try { box.SelectedItem = current; }
            finally { _changingCounterparty = false; }
            return;
        }

        // The new choice is stored before the grid and text boxes are cleared and entries are
        // fetched, so a later comparison sees the accepted counterparty.
        if (customer)
        {
            _selectedCustomer = requested;
        }
        else
        {
            _selectedSupplier = requested;
        }

        ClearEntries(customer);
        (customer ? CustomerNotesBox : SupplierNotesBox).Text = "";
        (customer ? CustomerAmountBox : SupplierAmountBox).Text = "";
        // The load depends on the requested item's runtime type; a null selection only clears the
        // side.
        var customerItem = requested as CustomerListItem;
        if (customerItem is not null)
        {
            await RunAsync(() => LoadCustomerEntriesAsync(customerItem.Id), "Payments.LoadFailed");
        }
        else
        {
            var supplierItem = requested as SupplierListItem;
            if (supplierItem is not null)
            {
                await RunAsync(() => LoadSupplierEntriesAsync(supplierItem.Id), "Payments.LoadFailed");
            }
        }
    }

    /// <summary>
    /// Releases the grid's paged binding before setting an empty array, so no pending page can
    /// refill the grid for the previous counterparty.
    /// </summary>
    private void ClearEntries(bool customer)
    {
        var grid = customer ? CustomerEntriesGrid : SupplierEntriesGrid;
        GridReadBinding.Release(grid);
        grid.ItemsSource = Array.Empty<PaymentOpenEntryRow>();
    }

    /// <summary>
    /// Loads a side's open entries page by page through GridReadBinding, mapping each API page into
    /// PaymentOpenEntryRow objects for that side. Load errors appear in the view's feedback area.
    /// The last delegate is CanChangeEntriesCriteria, which decides whether the grid's criteria may
    /// change. The bool result tells the Load*EntriesAsync callers whether they can skip the direct
    /// fetch.
    /// </summary>
    private Task<bool> LoadEntriesGridAsync(
        DataGrid grid, bool customer, long id)
    {
        GridReadLabelResources.SetScope(
            grid, customer ? "customer" : "supplier");
        return GridReadBinding.LoadAsync<PaymentOpenEntryRow>(
            grid,
            async (query, ct) =>
                (await _paymentsApi.GetOpenEntriesPageAsync(customer, id, query, ct))
                    .Select(x => new PaymentOpenEntryRow(x, customer)),
            null,
            ex => FeedbackHost.Show(
                Feedback,
                AppMessageKind.Error,
                ApiErrorMapper.FromException(ex, "Payments.LoadFailed")),
            null,
            () => CanChangeEntriesCriteria(grid));
    }

    /// <summary>
    /// Before the grid's criteria change, the current edit is committed. If any row is ticked or
    /// has allocation text, the user must agree to discard. Those rows are then reset, so work on
    /// one result set does not stay attached to rows after the change.
    /// </summary>
    private bool CanChangeEntriesCriteria(DataGrid grid)
    {
        if (!GridEditing.Commit(grid, DataGridEditingUnit.Row))
        {
            return false;
        }

        var rows = grid.Items.OfType<PaymentOpenEntryRow>()
            .Where(x => x.IsSelected || !string.IsNullOrWhiteSpace(x.AllocationText))
            .ToArray();
        if (rows.Length == 0)
        {
            return true;
        }

        if (!UnsavedChangesGuard.ConfirmDiscard(Window.GetWindow(this)))
        {
            return false;
        }

        foreach (var row in rows)
        {
            row.IsSelected = false;
            row.AllocationText = "";
        }

        return true;
    }

    private IReadOnlyCollection<PaymentAccountOption> _treasuryAccounts = Array.Empty<PaymentAccountOption>();

    /// <summary>
    /// Each API client is built from the configured base URL and the session's access token. The
    /// _treasuryAccounts field initializer runs before this body, so it is already an empty array
    /// while InitializeComponent raises its first events.
    /// </summary>
    public PaymentsView(AuthSession session)
    {
        InitializeComponent();
        var settings = AppSettings.Load();
        _paymentsApi = new PaymentsApiClient(settings.Api.BaseUrl, session.AccessToken);
        _customersApi = new CustomersApiClient(settings.Api.BaseUrl, session.AccessToken);
        _suppliersApi = new SuppliersApiClient(settings.Api.BaseUrl, session.AccessToken);
        Loaded += async (_, _) =>
        {
            if (_initialListsLoaded) return;
            _initialListsLoaded = true;
            await LoadInitialListsAsync();
        };
        // Enter in a search box runs the same search as the button. Marking the key handled keeps
        // it from reaching other handlers.
        CustomerSearchBox.KeyDown += async (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                await SearchCustomersAsync();
            }
        };
        SupplierSearchBox.KeyDown += async (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                await SearchSuppliersAsync();
            }
        };
    }

    private async void SearchCustomers_Click(object sender, RoutedEventArgs e) => await SearchCustomersAsync();
    private async void SearchSuppliers_Click(object sender, RoutedEventArgs e) => await SearchSuppliersAsync();

    /// <summary>
    /// Treasury accounts are loaded first so that DefaultAccount has data. Both pickers are filled
    /// without selecting anything, so no entries load until the user chooses a counterparty.
    /// </summary>
    private async Task LoadInitialListsAsync()
    {
        await LoadTreasuryAccountsAsync();
        await SearchCustomersAsync(selectFirst: false);
        await SearchSuppliersAsync(selectFirst: false);
    }

    private async Task LoadTreasuryAccountsAsync()
    {
        await RunAsync(async () =>
        {
            var accounts = await _paymentsApi.GetTreasuryAccountsAsync();
            // Only accounts of type register_cash, safe or bank are offered. Both sides share the
            // same array.
            _treasuryAccounts = accounts
                .Where(x => x.AccountType is "register_cash" or "safe" or "bank")
                .Select(x => new PaymentAccountOption(x))
                .ToArray();
            CustomerTreasuryAccountBox.ItemsSource = _treasuryAccounts;
            SupplierTreasuryAccountBox.ItemsSource = _treasuryAccounts;
            // DefaultAccount falls back to the first account when none is register_cash, and to
            // null when the list is empty.
            CustomerTreasuryAccountBox.SelectedItem = DefaultAccount("register_cash");
            SupplierTreasuryAccountBox.SelectedItem = DefaultAccount("register_cash");
        }, "Payments.LoadFailed");
    }

    /// <summary>
    /// The discard check runs before the API call, so an unsaved draft can stop the search. On
    /// success the picker is refilled, the side's draft is cleared, and _selectedCustomer is reset
    /// to null. ChangeCounterpartyAsync then sees the new selection, if any, as a change and loads
    /// its entries. With selectFirst true and at least one result, the first customer is selected
    /// and its entries load. When RunAsync fails or is busy, loaded stays false and nothing else
    /// happens.
    /// </summary>
    private async Task SearchCustomersAsync(bool selectFirst = true)
    {
        if (!CanReplaceCounterparty(customer: true))
        {
            return;
        }

        var loaded = false;
        await RunAsync(async () =>
        {
            // Inactive customers are left out of the search.
            var items = await _customersApi.SearchAsync(CustomerSearchBox.Text, includeInactive: false);
            _changingCounterparty = true;
            try
            {
                CustomerBox.ItemsSource = items;
                // This selection happens while _changingCounterparty is set, so SelectionChanged
                // does nothing. The entries load through the explicit ChangeCounterpartyAsync call
                // below.
                if (selectFirst && items.Count > 0)
                {
                    CustomerBox.SelectedIndex = 0;
                }
                CustomerAmountBox.Text = "";
                CustomerNotesBox.Text = "";
                ClearEntries(customer: true);
                _selectedCustomer = null;
                loaded = true;
            }
            finally
            {
                _changingCounterparty = false;
            }
        }, "Payments.LoadFailed");
        if (loaded)
        {
            await ChangeCounterpartyAsync(customer: true);
        }
    }

    /// <summary>
    /// Same flow as SearchCustomersAsync for the supplier side. The supplier search takes only the
    /// search text.
    /// </summary>
    private async Task SearchSuppliersAsync(bool selectFirst = true)
    {
        if (!CanReplaceCounterparty(customer: false))
        {
            return;
        }

        var loaded = false;
        await RunAsync(async () =>
        {
            var items = await _suppliersApi.SearchAsync(SupplierSearchBox.Text);
            _changingCounterparty = true;
            try
            {
                SupplierBox.ItemsSource = items;
                if (selectFirst && items.Count > 0)
                {
                    SupplierBox.SelectedIndex = 0;
                }
                SupplierAmountBox.Text = "";
                SupplierNotesBox.Text = "";
                ClearEntries(customer: false);
                _selectedSupplier = null;
                loaded = true;
            }
            finally
            {
                _changingCounterparty = false;
            }
        }, "Payments.LoadFailed");
        if (loaded)
        {
            await ChangeCounterpartyAsync(customer: false);
        }
    }

    private async void CustomerBox_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
        await ChangeCounterpartyAsync(customer: true);

    private async void SupplierBox_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
        await ChangeCounterpartyAsync(customer: false);

    /// <summary>
    /// The method's default account type is selected on the matching side: "bank" maps to a bank
    /// account and every other method to register_cash. The early return covers events raised
    /// before any accounts are loaded.
    /// </summary>
    private void PaymentMethodBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_treasuryAccounts.Count == 0)
        {
            return;
        }

        if (sender == CustomerMethodBox)
        {
            CustomerTreasuryAccountBox.SelectedItem = DefaultAccount(DefaultAccountTypeForMethod(SelectedPaymentMethod(CustomerMethodBox)));
            return;
        }

        if (sender == SupplierMethodBox)
        {
            SupplierTreasuryAccountBox.SelectedItem = DefaultAccount(DefaultAccountTypeForMethod(SelectedPaymentMethod(SupplierMethodBox)));
        }
    }

    /// <summary>
    /// When the paged grid load returns true, the amount box is cleared and the method ends.
    /// Otherwise all open entries are fetched at once and bound as an array. In both cases the
    /// amount box is cleared afterwards, so a stale total is never shown with new rows.
    /// </summary>
    private async Task LoadCustomerEntriesAsync(long customerId)
    {
        if (await LoadEntriesGridAsync(CustomerEntriesGrid, customer: true, customerId))
        {
            CustomerAmountBox.Text = "";
            return;
        }

        var entries = await _paymentsApi.GetCustomerOpenEntriesAsync(customerId);
        CustomerEntriesGrid.ItemsSource = entries
            .Select(x => new PaymentOpenEntryRow(x, isCustomer: true))
            .ToArray();
        CustomerAmountBox.Text = "";
    }

    /// <summary>
    /// Supplier counterpart of LoadCustomerEntriesAsync, with the same two load paths.
    /// </summary>
    private async Task LoadSupplierEntriesAsync(long supplierId)
    {
        if (await LoadEntriesGridAsync(SupplierEntriesGrid, customer: false, supplierId))
        {
            SupplierAmountBox.Text = "";
            return;
        }

        var entries = await _paymentsApi.GetSupplierOpenEntriesAsync(supplierId);
        SupplierEntriesGrid.ItemsSource = entries
            .Select(x => new PaymentOpenEntryRow(x, isCustomer: false))
            .ToArray();
        SupplierAmountBox.Text = "";
    }

    /// <summary>
    /// Receipts spread the amount over debit rows that are ticked and already have a positive
    /// allocation. With allowEmpty true and no such rows, a typed positive amount is still accepted
    /// and posted with no allocations, which the confirmation shows as an advance.
    /// </summary>
    private async void CustomerReceipt_Click(object sender, RoutedEventArgs e)
    {
        var selectedItem = CustomerBox.SelectedItem;
        if (selectedItem is not CustomerListItem customer) return;

        var rows = SelectedRows(CustomerEntriesGrid, "debit");

        if (!TryResolveAmount(CustomerAmountBox.Text, rows, out var amount, allowEmpty: true)) return;
        rows = ApplyAmountToSelectedRows(rows, amount);
        if (!ConfirmPaymentAction("Payments.ConfirmReceipt", amount, rows)) return;
        // The request id is created once per click, before the call, and sent as ClientRequestId
        // with this one request.
        var requestId = Guid.NewGuid().ToString("N");

        await RunAsync(async () =>
        {
            await _paymentsApi.RegisterCustomerReceiptAsync(new RegisterCustomerPaymentRequest(
                CustomerId: customer.Id,
                PaymentDate: DateTimeOffset.UtcNow,
                PaymentMethod: SelectedPaymentMethod(CustomerMethodBox),
                Amount: amount,
                Notes: CustomerNotesBox.Text,
                DebtAllocations: rows.Select(x => new DebtAllocationRequest(x.LedgerEntryId, x.AllocationAmount)).ToArray(),
                TreasuryAccountId: SelectedTreasuryAccountId(CustomerTreasuryAccountBox),
                ClientRequestId: requestId));
            // After a successful post, the grid is emptied and the amount box cleared before the
            // reload, so the posted rows are not shown while the new entries load.
            CustomerEntriesGrid.ItemsSource = null;
            CustomerAmountBox.Text = "";
            await LoadCustomerEntriesAsync(customer.Id);
            FeedbackHost.Show(
                Feedback,
                AppMessageKind.Success,
                Text("Payments.CustomerReceiptPosted"));
        }, "Payments.PostFailed");
    }

    /// <summary>
    /// Refunds use ticked credit rows. allowEmpty is false, so at least one credit row with a
    /// positive allocation is required; a typed amount alone is rejected.
    /// </summary>
    private async void CustomerRefund_Click(object sender, RoutedEventArgs e)
    {
        var selectedItem = CustomerBox.SelectedItem;
        if (selectedItem is not CustomerListItem customer) return;

        var rows = SelectedRows(CustomerEntriesGrid, "credit");
        if (!TryResolveAmount(CustomerAmountBox.Text, rows, out var amount, allowEmpty: false)) return;
        rows = ApplyAmountToSelectedRows(rows, amount);
        if (!ConfirmPaymentAction("Payments.ConfirmRefund", amount, rows)) return;
        var requestId = Guid.NewGuid().ToString("N");

        await RunAsync(async () =>
        {
            await _paymentsApi.RegisterCustomerRefundAsync(new RegisterCustomerRefundRequest(
                CustomerId: customer.Id,
                SourceDocumentId: null,
                RefundDate: DateTimeOffset.UtcNow,
                PaymentMethod: SelectedPaymentMethod(CustomerMethodBox),
                Amount: amount,
                Notes: CustomerNotesBox.Text,
                CreditAllocations: rows.Select(x => new RefundCreditAllocationRequest(x.LedgerEntryId, x.AllocationAmount)).ToArray(),
                TreasuryAccountId: SelectedTreasuryAccountId(CustomerTreasuryAccountBox),
                ClientRequestId: requestId));
            CustomerEntriesGrid.ItemsSource = null;
            CustomerAmountBox.Text = "";
            await LoadCustomerEntriesAsync(customer.Id);
            FeedbackHost.Show(
                Feedback,
                AppMessageKind.Success,
                Text("Payments.CustomerRefundPosted"));
        }, "Payments.PostFailed");
    }

    /// <summary>
    /// Settles the selected debits against the selected credits with no money movement. There is no
    /// confirmation dialog; the request carries only the paired allocations and a new request id.
    /// </summary>
    private async void CustomerSettleCredits_Click(object sender, RoutedEventArgs e)
    {
        var selectedItem = CustomerBox.SelectedItem;
        if (selectedItem is not CustomerListItem customer) return;

        var debits = SelectedRows(CustomerEntriesGrid, "debit");
        var credits = SelectedRows(CustomerEntriesGrid, "credit");
        if (!TryBuildSettlementAllocations(CustomerAmountBox.Text, debits, credits, out var allocations)) return;

        await RunAsync(async () =>
        {
            await _paymentsApi.RegisterCustomerSettlementAsync(new RegisterCustomerSettlementRequest(
                CustomerId: customer.Id,
                ClientRequestId: Guid.NewGuid().ToString("N"),
                Allocations: allocations));
            CustomerEntriesGrid.ItemsSource = null;
            CustomerAmountBox.Text = "";
            await LoadCustomerEntriesAsync(customer.Id);
            FeedbackHost.Show(
                Feedback,
                AppMessageKind.Success,
                Text("Payments.CreditsApplied"));
        }, "Payments.PostFailed");
    }

    /// <summary>
    /// Supplier payments follow the customer receipt flow on the supplier grid: debit rows, an
    /// optional unallocated advance, and the same confirmation.
    /// </summary>
    private async void SupplierPayment_Click(object sender, RoutedEventArgs e)
    {
        var selectedItem = SupplierBox.SelectedItem;
        if (selectedItem is not SupplierListItem supplier) return;

        var rows = SelectedRows(SupplierEntriesGrid, "debit");

        if (!TryResolveAmount(SupplierAmountBox.Text, rows, out var amount, allowEmpty: true)) return;
        rows = ApplyAmountToSelectedRows(rows, amount);
        if (!ConfirmPaymentAction("Payments.ConfirmSupplierPayment", amount, rows)) return;
        var requestId = Guid.NewGuid().ToString("N");

        await RunAsync(async () =>
        {
            await _paymentsApi.RegisterSupplierPaymentAsync(new RegisterSupplierPaymentRequest(
                SupplierId: supplier.Id,
                PaymentDate: DateTimeOffset.UtcNow,
                PaymentMethod: SelectedPaymentMethod(SupplierMethodBox),
                Amount: amount,
                Notes: SupplierNotesBox.Text,
                DebtAllocations: rows.Select(x => new DebtAllocationRequest(x.LedgerEntryId, x.AllocationAmount)).ToArray(),
                TreasuryAccountId: SelectedTreasuryAccountId(SupplierTreasuryAccountBox),
                ClientRequestId: requestId));
            SupplierEntriesGrid.ItemsSource = null;
            SupplierAmountBox.Text = "";
            await LoadSupplierEntriesAsync(supplier.Id);
            FeedbackHost.Show(
                Feedback,
                AppMessageKind.Success,
                Text("Payments.SupplierPaymentPosted"));
        }, "Payments.PostFailed");
    }

    /// <summary>
    /// Refunds received from a supplier follow the customer refund flow: credit rows only, and at
    /// least one row is required.
    /// </summary>
    private async void SupplierRefund_Click(object sender, RoutedEventArgs e)
    {
        var selectedItem = SupplierBox.SelectedItem;
        if (selectedItem is not SupplierListItem supplier) return;

        var rows = SelectedRows(SupplierEntriesGrid, "credit");
        if (!TryResolveAmount(SupplierAmountBox.Text, rows, out var amount, allowEmpty: false)) return;
        rows = ApplyAmountToSelectedRows(rows, amount);
        if (!ConfirmPaymentAction("Payments.ConfirmSupplierRefund", amount, rows)) return;
        var requestId = Guid.NewGuid().ToString("N");

        await RunAsync(async () =>
        {
            await _paymentsApi.RegisterSupplierRefundReceivedAsync(new RegisterSupplierRefundRequest(
                SupplierId: supplier.Id,
                SourceDocumentId: null,
                RefundDate: DateTimeOffset.UtcNow,
                PaymentMethod: SelectedPaymentMethod(SupplierMethodBox),
                Amount: amount,
                Notes: SupplierNotesBox.Text,
                CreditAllocations: rows.Select(x => new RefundCreditAllocationRequest(x.LedgerEntryId, x.AllocationAmount)).ToArray(),
                TreasuryAccountId: SelectedTreasuryAccountId(SupplierTreasuryAccountBox),
                ClientRequestId: requestId));
            SupplierEntriesGrid.ItemsSource = null;
            SupplierAmountBox.Text = "";
            await LoadSupplierEntriesAsync(supplier.Id);
            FeedbackHost.Show(
                Feedback,
                AppMessageKind.Success,
                Text("Payments.SupplierRefundPosted"));
        }, "Payments.PostFailed");
    }

    /// <summary>
    /// Supplier counterpart of CustomerSettleCredits_Click.
    /// </summary>
    private async void SupplierSettleCredits_Click(object sender, RoutedEventArgs e)
    {
        var selectedItem = SupplierBox.SelectedItem;
        if (selectedItem is not SupplierListItem supplier) return;

        var debits = SelectedRows(SupplierEntriesGrid, "debit");
        var credits = SelectedRows(SupplierEntriesGrid, "credit");
        if (!TryBuildSettlementAllocations(SupplierAmountBox.Text, debits, credits, out var allocations)) return;

        await RunAsync(async () =>
        {
            await _paymentsApi.RegisterSupplierSettlementAsync(new RegisterSupplierSettlementRequest(
                SupplierId: supplier.Id,
                ClientRequestId: Guid.NewGuid().ToString("N"),
                Allocations: allocations));
            SupplierEntriesGrid.ItemsSource = null;
            SupplierAmountBox.Text = "";
            await LoadSupplierEntriesAsync(supplier.Id);
            FeedbackHost.Show(
                Feedback,
                AppMessageKind.Success,
                Text("Payments.CreditsApplied"));
        }, "Payments.PostFailed");
    }

    /// <summary>
    /// Runs one UI action at a time: a call made while another is running returns at once with no
    /// message. Old feedback is cleared before the action runs. Cancellation is ignored. Each API
    /// exception type's error code is mapped to a message with fallbackKey as the default; any
    /// other exception shows the fallbackKey text. _isBusy is reset in finally, so a failure never
    /// leaves the view locked.
    /// </summary>
    private async Task RunAsync(Func<Task> action, string fallbackKey)
    {
        if (_isBusy) return;
        _isBusy = true;
        try { FeedbackHost.Clear(Feedback); await action(); }
        catch (OperationCanceledException) { }
        catch (PaymentsApiException pae) { FeedbackHost.Show(Feedback, AppMessageKind.Error, ApiErrorMapper.ToMessage(pae.Code, fallbackKey)); }
        catch (CustomersApiException cae) { FeedbackHost.Show(Feedback, AppMessageKind.Error, ApiErrorMapper.ToMessage(cae.Code, fallbackKey)); }
        catch (SuppliersApiException sae) { FeedbackHost.Show(Feedback, AppMessageKind.Error, ApiErrorMapper.ToMessage(sae.Code, fallbackKey)); }
        catch { FeedbackHost.Show(Feedback, AppMessageKind.Error, Text(fallbackKey)); }
        finally { _isBusy = false; }
    }

    /// <summary>
    /// Reads the grid's ItemsSource, not Items; a null or other source gives no rows. A row counts
    /// only when it is ticked, its Direction matches ignoring case, and its allocation is positive.
    /// </summary>
    private static IReadOnlyCollection<PaymentOpenEntryRow> SelectedRows(DataGrid grid, string direction) =>
        ((grid.ItemsSource as IEnumerable<PaymentOpenEntryRow>) ?? Array.Empty<PaymentOpenEntryRow>())
            .Where(x => x.IsSelected && x.Direction.Equals(direction, StringComparison.OrdinalIgnoreCase) && x.AllocationAmount > 0)
            .ToArray();

    /// <summary>
    /// Works out the amount to post. With no rows, only an allowed, positive typed amount passes;
    /// anything else warns the user to select entries. With rows, a typed amount must parse as
    /// non-negative and stay positive after rounding. A blank box uses the rounded sum of the rows'
    /// allocations, for example 40 and 60 give 100. amount is reset to 0 on the no-rows failure
    /// path.
    /// </summary>
    private bool TryResolveAmount(string text, IReadOnlyCollection<PaymentOpenEntryRow> rows, out decimal amount, bool allowEmpty = false)
    {
        amount = 0m;
        if (rows.Count == 0)
        {
            if (allowEmpty && !string.IsNullOrWhiteSpace(text) &&
                UiNumberParser.TryReadNonNegativeDecimal(text, out amount) &&
                (amount = PaymentAmounts.Round(amount)) > 0)
            {
                return true;
            }
            amount = 0m;
            FeedbackHost.Show(Feedback, AppMessageKind.Warning, Text("Payments.SelectEntries"));
            return false;
        }

        if (!string.IsNullOrWhiteSpace(text))
        {
            if (!UiNumberParser.TryReadNonNegativeDecimal(text, out amount) ||
                (amount = PaymentAmounts.Round(amount)) <= 0)
            {
                FeedbackHost.Show(Feedback, AppMessageKind.Warning, Text("Payments.InvalidAmount"));
                return false;
            }

            return true;
        }

        amount = PaymentAmounts.Round(rows.Sum(x => x.AllocationAmount));

        if (amount <= 0)
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Warning, Text("Payments.InvalidAmount"));
            return false;
        }

        return true;
    }

    /// <summary>
    /// Répartit le montant saisi sur les lignes sélectionnées (date puis identifiant).
    /// </summary>
    private static IReadOnlyCollection<PaymentOpenEntryRow> ApplyAmountToSelectedRows(
        IReadOnlyCollection<PaymentOpenEntryRow> rows,
        decimal amount)
    {
        var remaining = PaymentAmounts.Round(amount);
        // The oldest rows are filled first. Each row gets the smaller of its open amount and what
        // remains. Example: 100 over open amounts 70 (older) and 50 gives 70 then 30, and a third
        // row would get 0 and be dropped. Any amount above the rows' summed open amounts stays
        // unallocated, while the request still carries the full amount.
        foreach (var row in rows.OrderBy(x => x.EntryDate).ThenBy(x => x.LedgerEntryId))
        {
            var allocation = Math.Min(row.OpenAmount, remaining);
            row.AllocationText = UiDisplayFormat.Amount(allocation);
            remaining = PaymentAmounts.Round(remaining - allocation);
        }

        return rows.Where(x => x.AllocationAmount > 0).ToArray();
    }

    /// <summary>
    /// Builds the confirmation text: the action and its amount, a blank line, then either the
    /// advance notice or one line per row with its reference, allocation and remaining amount.
    /// Returns whether the user confirmed.
    /// </summary>
    private bool ConfirmPaymentAction(
        string verbKey,
        decimal amount,
        IReadOnlyCollection<PaymentOpenEntryRow> rows)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"{Text(verbKey)} : {UiDisplayFormat.AmountWithCurrency(amount)}");
        sb.AppendLine();
        if (rows.Count == 0)
        {
            sb.AppendLine(Text("Payments.AdvanceNoAllocation"));
        }
        else
        {
            foreach (var row in rows)
            {
                sb.AppendLine(
                    $"  {row.ReferenceNumber} : {UiDisplayFormat.AmountWithCurrency(row.AllocationAmount)}  " +
                    $"({Text("Payments.Remaining")} {UiDisplayFormat.AmountWithCurrency(row.RemainingAmount)})");
            }
        }

        return AppDialog.ConfirmQuestion(
            Window.GetWindow(this),
            sb.ToString(),
            Text("Payments.ConfirmTitle"));
    }

    private bool TryBuildSettlementAllocations(
        string text,
        IReadOnlyCollection<PaymentOpenEntryRow> debitRows,
        IReadOnlyCollection<PaymentOpenEntryRow> creditRows,
        out IReadOnlyCollection<LedgerSettlementAllocationRequest> allocations)
    {
        // Both a debit row and a credit row are needed. The settlement cannot exceed the smaller
        // of the two allocation totals: debits of 120 and credits of 45 cap it at 45.
        allocations = Array.Empty<LedgerSettlementAllocationRequest>();
        if (debitRows.Count == 0 || creditRows.Count == 0)
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Warning, Text("Payments.SelectDebitAndCredit"));
            return false;
        }

        var debitTotal = debitRows.Sum(x => x.AllocationAmount);
        var creditTotal = creditRows.Sum(x => x.AllocationAmount);
        var max = PaymentAmounts.Round(Math.Min(debitTotal, creditTotal));
        if (max <= 0)
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Warning, Text("Payments.InvalidAmount"));
            return false;
        }

        // A blank amount box settles the full cap. A typed value that fails to parse, rounds to
        // zero or less, or exceeds the cap, such as 50 against a cap of 45, is rejected with the
        // same too-high warning.
        var amount = max;
        if (!string.IsNullOrWhiteSpace(text))
        {
            if (!UiNumberParser.TryReadNonNegativeDecimal(text, out amount) ||
                (amount = PaymentAmounts.Round(amount)) <= 0 ||
                amount > max)
            {
                FeedbackHost.Show(Feedback, AppMessageKind.Warning, Text("Payments.AllocationTooHigh"));
                return false;
            }
        }

        allocations = PairSettlementAllocations(debitRows, creditRows, amount);
        if (allocations.Count == 0)
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Warning, Text("Payments.InvalidAmount"));
            return false;
        }

        return true;
    }

    /// <summary>
    /// Apparie les débits et crédits sélectionnés par date puis identifiant,
    /// afin de garder une répartition déterministe.
    /// </summary>
    private static IReadOnlyCollection<LedgerSettlementAllocationRequest> PairSettlementAllocations(
        IReadOnlyCollection<PaymentOpenEntryRow> debitRows,
        IReadOnlyCollection<PaymentOpenEntryRow> creditRows,
        decimal amount)
    {
        // Walks the sorted debits and credits with two indexes. Each step takes the smallest of
        // the amount left, the debit's remainder and the credit's remainder. Whichever side
        // reaches zero moves on, and both can move on in the same step. Example: debits 50 and 30,
        // credit 60, amount 60 gives (d1, c1, 50), then (d2, c1, 10), and the loop stops when the
        // credits run out.
        var remaining = PaymentAmounts.Round(amount);
        var debits = debitRows.OrderBy(x => x.EntryDate).ThenBy(x => x.LedgerEntryId)
            .Select(x => new AllocationCursor(x.LedgerEntryId, x.AllocationAmount)).ToArray();
        var credits = creditRows.OrderBy(x => x.EntryDate).ThenBy(x => x.LedgerEntryId)
            .Select(x => new AllocationCursor(x.LedgerEntryId, x.AllocationAmount)).ToArray();
        var allocations = new List<LedgerSettlementAllocationRequest>();
        var di = 0;
        var ci = 0;

        while (remaining > 0 && di < debits.Length && ci < credits.Length)
        {
            // AllocationCursor is a class, so changing Remaining through these locals updates the
            // array entries the later steps read.
            var debit = debits[di];
            var credit = credits[ci];
            var allocation = Math.Min(remaining, Math.Min(debit.Remaining, credit.Remaining));
            allocation = PaymentAmounts.Round(allocation);
            // Stops if rounding brings a step to zero, so the loop cannot spin without moving
            // forward.
            if (allocation <= 0)
            {
                break;
            }

            allocations.Add(new LedgerSettlementAllocationRequest(debit.LedgerEntryId, credit.LedgerEntryId, allocation));
            debit.Remaining = PaymentAmounts.Round(debit.Remaining - allocation);
            credit.Remaining = PaymentAmounts.Round(credit.Remaining - allocation);
            remaining = PaymentAmounts.Round(remaining - allocation);

            if (debit.Remaining <= 0)
            {
                di++;
            }

            if (credit.Remaining <= 0)
            {
                ci++;
            }
        }

        return allocations;
    }

    /// <summary>
    /// The method code comes from the selected ComboBoxItem's Tag; it is "cash" when nothing is
    /// selected or the item has no Tag.
    /// </summary>
    private static string SelectedPaymentMethod(Selector box) =>
        (box.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "cash";

    private long? SelectedTreasuryAccountId(Selector box) =>
        (box.SelectedItem as PaymentAccountOption)?.Id;

    private PaymentAccountOption? DefaultAccount(string accountType) =>
        _treasuryAccounts.FirstOrDefault(x => x.AccountType.Equals(accountType, StringComparison.OrdinalIgnoreCase))
        ?? _treasuryAccounts.FirstOrDefault();

    private static string DefaultAccountTypeForMethod(string paymentMethod) =>
        paymentMethod == "bank" ? "bank" : "register_cash";

    /// <summary>
    /// Looks up a localized string in the application resources and shows the key itself when no
    /// string resource exists.
    /// </summary>
    private static string Text(string key) => System.Windows.Application.Current.TryFindResource(key) as string ?? key;

    /// <summary>
    /// Gives the id of a customer or supplier item, and null for anything else, including null.
    /// </summary>
    internal static long? CounterpartyId(object? item)
    {
        if (item is CustomerListItem customer)
        {
            return customer.Id;
        }

        if (item is SupplierListItem supplier)
        {
            return supplier.Id;
        }

        return null;
    }

    /// <summary>
    /// Mutable remainder of one ledger entry while debits and credits are paired; it is used only
    /// inside PairSettlementAllocations.
    /// </summary>
    private sealed class AllocationCursor(long ledgerEntryId, decimal remaining)
    {
        public long LedgerEntryId { get; } = ledgerEntryId;

        public decimal Remaining { get; set; } = remaining;
    }
}
