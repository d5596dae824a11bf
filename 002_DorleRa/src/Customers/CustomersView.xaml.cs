/*
 * Shows a searchable customer list with a detail panel and ledger for the selected customer, and
 * opens the editor and situation dialogs from it. LoadAsync fills the grid in one of two ways:
 * through GridReadBinding paging when that binding handles the grid, or else by a full search. It
 * then picks a row and calls LoadDetailAsync, which fills the detail fields and the ledger grid in
 * the same two ways. LoadAsync and the selection handler share _isLoading and _reloadPending, so a
 * reload requested mid-load is queued and the handler does not load detail that LoadAsync loads
 * itself. API failures show a message in the feedback host and reset the detail panel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using GarviLio.Pro.Core;
using GarviLio.Pro.Core.Auth;
using GarviLio.Pro.Core.CreditNotes;
using GarviLio.Pro.Core.Customers;
using GarviLio.Pro.Core.Settings;
using GarviLio.Pro.Core.Shared;
using DorleRa.Shared.Grids;
using DorleRa.Shared.UserFeedback;
using DorleRa.Workspace;

namespace DorleRa.Customers;

public partial class CustomersView : UserControl, IPresetSearchView
{
    private readonly CustomersApiClient _api;
    private readonly CreditNotesApiClient _creditNotesApi;
    private readonly SettingsApiClient _settingsApi;
    /// <summary>
    /// Full name of the signed-in user, handed to the situation window.
    /// </summary>
    private readonly string _printedBy;
    /// <summary>
    /// True while LoadAsync runs; the selection handler checks it and skips loading detail.
    /// </summary>
    private bool _isLoading;
    /// <summary>
    /// Set when a load is requested while one is running, so the finally block runs exactly one
    /// more load afterwards.
    /// </summary>
    private bool _reloadPending;

    /// <summary>
    /// A null term becomes an empty search.
    /// </summary>
    public void PresetSearch(string term) => SearchBox.Text = term ?? string.Empty;

    public CustomersView(AuthSession session)
    {
        InitializeComponent();
        // Settings are read once; all three API clients share the base URL and the session's
        // access token.
        var settings = AppSettings.Load();
        _api = new CustomersApiClient(settings.Api.BaseUrl, session.AccessToken);
        _creditNotesApi = new CreditNotesApiClient(settings.Api.BaseUrl, session.AccessToken, session.User.Id);
        _settingsApi = new SettingsApiClient(settings.Api.BaseUrl, session.AccessToken);
        _printedBy = session.User.FullName;
        // The first load waits for Loaded, and the IsLoaded checks in the handlers keep earlier
        // changes from loading, so a preset term is picked up by this first load.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // A reload already running normally defers this call until it ends. When the grid is bound through
        // GridReadBinding, the call goes on, so the paged grid can still refresh.
        if (_isLoading && !GridReadBinding.IsActive(CustomersGrid))
        {
            _reloadPending = true;
            return;
        }

        _isLoading = true;
        try
        {
            // Search text and checkbox are captured here, so later pages fetched by the paging
            // lambda keep using this load's filter.
            var search = SearchBox.Text;
            var includeInactive = IncludeInactiveBox.IsChecked == true;

            // A true result means the binding loaded the grid itself; false falls through to the
            // non-paged search below.
            if (await GridReadBinding.LoadAsync(
                CustomersGrid,
                async (query, ct) => await _api.SearchPageAsync(search, includeInactive, query, ct),
                (loaded, more) => CustomersCountText.Text = GridReadBinding.CountText(loaded, more),
                error => FeedbackHost.Show(
                    Feedback,
                    AppMessageKind.Error,
                    ApiErrorMapper.FromException(error, "Grid.LoadFailed"))))
            {
                FeedbackHost.Clear(Feedback);
                // The count is read from the grid's items, since the paged path has no list of its
                // own.
                if (CustomersGrid.Items.Count == 0)
                {
                    ClearDetail();
                    return;
                }

                // On this path selecting the first row goes through the grid wrapper, not
                // SelectedIndex. The detail is loaded here because the guard flag blocks the
                // selection handler.
                var grid = ReadOnlyGridFactory.Existing(CustomersGrid);
                if (grid != null && grid.SelectedItem == null)
                {
                    grid.SelectFirst();
                }

                if (CustomersGrid.SelectedItem is CustomerListItem current)
                {
                    await LoadDetailAsync(current.Id);
                }

                return;
            }

            // Non-paged path: the whole result is fetched and bound in one step.
            var customers = await _api.SearchAsync(
                SearchBox.Text,
                IncludeInactiveBox.IsChecked == true);
            CustomersGrid.ItemsSource = customers;
            // The count is formatted with the current culture using a display-text format string.
            CustomersCountText.Text = string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                CustomerDisplayText.Text("Customers.CountFormat"),
                customers.Count);
            FeedbackHost.Clear(Feedback);

            if (customers.Count == 0)
            {
                ClearDetail();
                return;
            }

            // A selection that survived the rebind is kept; otherwise the first row is chosen. The
            // handler ignores this change because _isLoading is set, so detail is loaded
            // explicitly below.
            if (CustomersGrid.SelectedItem is not CustomerListItem selected)
            {
                CustomersGrid.SelectedIndex = 0;
                selected = CustomersGrid.SelectedItem as CustomerListItem;
            }

            if (selected is not null)
            {
                await LoadDetailAsync(selected.Id);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (CustomersApiException error)
        {
            // The API error code is turned into display text, and the detail is cleared so a
            // previous customer is not left on screen.
            FeedbackHost.Show(
                Feedback,
                AppMessageKind.Error,
                CustomerDisplayText.FriendlyError(error.Code));
            ClearDetail();
        }
        catch
        {
            FeedbackHost.Show(
                Feedback,
                AppMessageKind.Error,
                CustomerDisplayText.Text("Customers.LoadFailed"));
            ClearDetail();
        }
        finally
        {
            // The flag is reset before the pending check so the follow-up call is not deferred
            // again. Clearing _reloadPending first means several requests during one load still
            // cause only one extra load.
            _isLoading = false;
            if (_reloadPending)
            {
                _reloadPending = false;
                await LoadAsync();
            }
        }
    }

    /// <summary>
    /// Fills the detail panel and ledger for one customer. The detail read goes through
    /// GridSelectionRead with a cancellation token, and cancellation is swallowed silently.
    /// </summary>
    private async Task LoadDetailAsync(long customerId)
    {
        try
        {
            var detail = await GridSelectionRead.ReadAsync(
                CustomersGrid,
                token => _api.GetDetailAsync(customerId, token));
            // A null result leaves the panel as it was.
            if (detail is null)
            {
                return;
            }

            CodeText.Text = detail.Code;
            BalanceText.Text = UiDisplayFormat.Amount(detail.Balance);
            // ValueOrDash shows a dash for values that have no content, matching what ClearDetail
            // sets.
            PhoneText.Text = CustomerDisplayText.ValueOrDash(detail.Phone);
            EmailText.Text = CustomerDisplayText.ValueOrDash(detail.Email);
            AddressText.Text = CustomerDisplayText.ValueOrDash(detail.Address);
            RcText.Text = CustomerDisplayText.ValueOrDash(detail.Rc);
            NifText.Text = CustomerDisplayText.ValueOrDash(detail.Nif);
            NisText.Text = CustomerDisplayText.ValueOrDash(detail.Nis);
            ActiveText.Text = detail.IsActive
                ? CustomerDisplayText.Text("Products.Active")
                : CustomerDisplayText.Text("Customers.InactiveLabel");
            // The ledger is paged the same way as the customer list, with each page mapped to
            // ledger rows and no count callback. If the binding does not handle the grid, the full
            // situation is fetched and bound instead.
            if (!await GridReadBinding.LoadAsync(
                LedgerGrid,
                async (query, ct) => (await _api.GetSituationPageAsync(customerId, query, ct))
                    .Select(ToLedgerItem),
                null,
                error => FeedbackHost.Show(
                    Feedback,
                    AppMessageKind.Error,
                    ApiErrorMapper.FromException(error, "Grid.LoadFailed"))))
            {
                var situation = await _api.GetSituationAsync(customerId, true);
                LedgerGrid.ItemsSource = situation.Items.Select(ToLedgerItem).ToArray();
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (CustomersApiException error)
        {
            FeedbackHost.Show(
                Feedback,
                AppMessageKind.Error,
                CustomerDisplayText.FriendlyError(error.Code));
            // On failure the whole panel is reset, including the ledger.
            ClearDetail();
        }
        catch
        {
            FeedbackHost.Show(
                Feedback,
                AppMessageKind.Error,
                CustomerDisplayText.Text("Customers.LoadFailed"));
            ClearDetail();
        }
    }

    private async void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Before the first Loaded, text changes do not reload; the Loaded handler performs that
        // first load.
        if (IsLoaded)
        {
            await LoadAsync();
        }
    }

    private async void IncludeInactiveBox_Changed(object sender, RoutedEventArgs e)
    {
        if (IsLoaded)
        {
            await LoadAsync();
        }
    }

    private async void CustomersGrid_SelectionChanged(
        object sender,
        SelectionChangedEventArgs e)
    {
        // During LoadAsync this returns early, because LoadAsync loads the detail for the row it
        // selects.
        if (!IsLoaded || _isLoading || CustomersGrid.SelectedItem is not CustomerListItem customer)
        {
            return;
        }

        await LoadDetailAsync(customer.Id);
    }

    private void CustomersGridRow_PreviewMouseRightButtonDown(
        object sender,
        System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is not DataGridRow row)
        {
            return;
        }

        // Right-clicking selects the row under the pointer, so context-menu items that read
        // SelectedItem act on that row. The selection change also loads its detail.
        row.IsSelected = true;
        CustomersGrid.SelectedItem = row.Item;
        row.Focus();
    }

    private async void NewButton_Click(object sender, RoutedEventArgs e)
    {
        // Built without a detail, the editor creates a new customer.
        var window = new CustomerEditorWindow(_api)
        {
            Owner = Window.GetWindow(this),
        };
        if (window.ShowDialog() == true)
        {
            // After a save, the list is reloaded and the saved customer is reselected by Id. This
            // only happens when the grid's source is a read-only collection containing it;
            // otherwise the selection LoadAsync chose stays.
            await LoadAsync();
            if (window.SavedCustomer is not null
                && CustomersGrid.ItemsSource is IReadOnlyCollection<CustomerListItem> refreshed
                && refreshed.FirstOrDefault(x => x.Id == window.SavedCustomer.Id) is { } saved)
            {
                CustomersGrid.SelectedItem = saved;
            }
        }
    }

    private async void EditCustomerMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (CustomersGrid.SelectedItem is not CustomerListItem customer)
        {
            return;
        }

        try
        {
            // A fresh detail is fetched for editing rather than reusing the list row.
            var detail = await _api.GetDetailAsync(customer.Id);
            var window = new CustomerEditorWindow(_api, detail)
            {
                Owner = Window.GetWindow(this),
            };
            if (window.ShowDialog() == true)
            {
                await LoadAsync();
                if (window.SavedCustomer is not null
                    && CustomersGrid.ItemsSource is IReadOnlyCollection<CustomerListItem> refreshed
                    && refreshed.FirstOrDefault(x => x.Id == window.SavedCustomer.Id) is { } saved)
                {
                    CustomersGrid.SelectedItem = saved;
                }
            }
        }
        catch (CustomersApiException error)
        {
            FeedbackHost.Show(
                Feedback,
                AppMessageKind.Error,
                CustomerDisplayText.FriendlyError(error.Code));
        }
        catch
        {
            FeedbackHost.Show(
                Feedback,
                AppMessageKind.Error,
                CustomerDisplayText.Text("Customers.LoadFailed"));
        }
    }

    private async void CustomerSituationMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (CustomersGrid.SelectedItem is not CustomerListItem customer)
        {
            return;
        }

        try
        {
            // Failures while fetching the situation show a message and no window opens.
            var situation = await _api.GetSituationAsync(customer.Id, false);
            var window = new CustomerSituationWindow(
                situation,
                _api,
                _creditNotesApi,
                _settingsApi,
                _printedBy)
            {
                Owner = Window.GetWindow(this),
            };
            window.ShowDialog();
        }
        catch (CustomersApiException error)
        {
            FeedbackHost.Show(
                Feedback,
                AppMessageKind.Error,
                CustomerDisplayText.FriendlyError(error.Code));
        }
        catch
        {
            FeedbackHost.Show(
                Feedback,
                AppMessageKind.Error,
                CustomerDisplayText.Text("Customers.LoadFailed"));
        }
    }

    /// <summary>
    /// Resets the panel to placeholders. The balance is a literal "0.00" rather than a formatted
    /// amount.
    /// </summary>
    private void ClearDetail()
    {
        CodeText.Text = "-";
        BalanceText.Text = "0.00";
        PhoneText.Text = "-";
        EmailText.Text = "-";
        AddressText.Text = "-";
        RcText.Text = "-";
        NifText.Text = "-";
        NisText.Text = "-";
        ActiveText.Text = "-";
        LedgerGrid.ItemsSource = Array.Empty<CustomerLedgerItem>();
    }

    /// <summary>
    /// The reference shows the internal reference and falls back to the external one when it is
    /// null. The entry type is translated to display text.
    /// </summary>
    private static CustomerLedgerItem ToLedgerItem(CustomerSituationItem item)
        => new(
            item.Id,
            item.EntryDate,
            CustomerDisplayText.TranslateEntryType(item.EntryType),
            item.DocumentId,
            item.PaymentId,
            item.InternalReference ?? item.ExternalReference,
            item.DebitAmount,
            item.CreditAmount,
            item.Notes);
}
