/*
 * Manages the supplier screen: a searchable list, a detail panel with the selected supplier's
 * ledger, and context actions to create, edit or view a supplier's situation. The constructor
 * builds three API clients from saved settings and the session token, and the first list load runs
 * once the control is loaded. After that, changes to the search text or the inactive filter reload
 * the list. LoadAsync tries server-paged grid binding first and falls back to a full search. The
 * _isLoading and _reloadPending flags fold overlapping reload requests into one follow-up run.
 * Selection changes load the detail panel only when no list load is running.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using GarviLio.Pro.Core;
using GarviLio.Pro.Core.Auth;
using GarviLio.Pro.Core.CreditNotes;
using GarviLio.Pro.Core.Lists;
using GarviLio.Pro.Core.Shared;
using GarviLio.Pro.Core.Suppliers;
using DorleRa.Shared.Forms;
using DorleRa.Shared.Grids;
using DorleRa.Shared.UserFeedback;
using DorleRa.Workspace;

namespace DorleRa.Suppliers;

/// <summary>
/// Vue principale de gestion des fournisseurs.
/// Grille paginee, panneau detail et edition.
/// </summary>
public partial class SuppliersView : UserControl, IPresetSearchView
{
    private readonly SuppliersApiClient _api;
    private readonly CreditNotesApiClient _creditNotesApi;
    private readonly GarviLio.Pro.Core.Settings.SettingsApiClient _settingsApi;
    private readonly string _printedBy;
    /// <summary>
    /// True while LoadAsync runs; the selection handler reads it to skip detail loads that
    /// LoadAsync will do itself.
    /// </summary>
    private bool _isLoading;
    /// <summary>
    /// Set when a reload is requested during a running load; any number of such requests collapse
    /// into a single rerun in the finally block.
    /// </summary>
    private bool _reloadPending;

    /// <summary>
    /// A null term clears the search box.
    /// </summary>
    public void PresetSearch(string term) => SearchBox.Text = term ?? string.Empty;

    public SuppliersView(AuthSession session)
    {
        InitializeComponent();

        // Settings are read once per view, and all three clients share the same base URL and
        // session token.
        var settings = AppSettings.Load();
        _api = new SuppliersApiClient(settings.Api.BaseUrl, session.AccessToken);
        _creditNotesApi = new CreditNotesApiClient(settings.Api.BaseUrl, session.AccessToken, session.User.Id);
        _settingsApi = new GarviLio.Pro.Core.Settings.SettingsApiClient(settings.Api.BaseUrl, session.AccessToken);
        _printedBy = session.User.FullName;
        // The first list load waits for Loaded; the text and checkbox handlers ignore changes
        // until then.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // A reload already in progress defers this call until it ends, except when the grid is
        // bound to server paging; then the new search is passed on to the paged read.
        if (_isLoading && !GridReadBinding.IsActive(SuppliersGrid))
        {
            _reloadPending = true;
            return;
        }

        _isLoading = true;
        try
        {
            // Copies the search text and filter into locals so the paged read lambda uses the
            // values of this call, not whatever the controls hold when it runs.
            var search = SearchBox.Text;
            var show = IncludeInactiveBox.IsChecked == true;
            // When this returns true, the grid was filled through paging and the block ends with a
            // return; otherwise execution falls through to the full unpaged search below.
            if (await GridReadBinding.LoadAsync<SupplierListItem>(
                SuppliersGrid,
                (query, token) => _api.SearchPageAsync(search, show, query, token),
                (loaded, more) => SuppliersCountText.Text = GridReadBinding.CountText(loaded, more),
                error => FeedbackHost.Show(Feedback, AppMessageKind.Error, DorleRa.Shared.UserFeedback.ApiErrorMapper.FromException(error, "Grid.LoadFailed"))))
            {
                FeedbackHost.Clear(Feedback);
                if (SuppliersGrid.Items.Count == 0)
                {
                    ClearDetail();
                    return;
                }

                var grid = ReadOnlyGridFactory.Existing(SuppliersGrid);
                // A row is picked only when nothing is selected, so a selection that survives the
                // reload is kept.
                if (grid is { SelectedItem: null })
                {
                    grid.SelectFirst();
                }

                if (SuppliersGrid.SelectedItem is SupplierListItem current)
                {
                    // The detail is loaded here because the selection handler returns early while
                    // _isLoading is still true.
                    await LoadDetailAsync(current.Id);
                }

                return;
            }

            var suppliers = await _api.SearchAsync(SearchBox.Text, IncludeInactiveBox.IsChecked == true);
            SuppliersGrid.ItemsSource = suppliers;
            // The count label comes from a culture-formatted resource pattern filled with the
            // number of suppliers returned.
            SuppliersCountText.Text = string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                SupplierDisplayText.Text("Suppliers.CountFormat"),
                suppliers.Count);
            FeedbackHost.Clear(Feedback);

            if (suppliers.Count == 0)
            {
                ClearDetail();
                return;
            }

            // Conserve la selection apres rechargement ; sinon premiere ligne.
            var selected = SuppliersGrid.SelectedItem as SupplierListItem;
            if (selected is null)
            {
                // Setting SelectedIndex raises SelectionChanged, but that handler bails out during
                // loading, hence the explicit detail load below.
                SuppliersGrid.SelectedIndex = 0;
                selected = SuppliersGrid.SelectedItem as SupplierListItem;
            }

            if (selected is not null)
            {
                await LoadDetailAsync(selected.Id);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (SuppliersApiException error)
        {
            // API errors map their code to a friendly message; any other failure shows a generic
            // load message, and both paths empty the detail panel.
            FeedbackHost.Show(Feedback, AppMessageKind.Error, SupplierDisplayText.FriendlyError(error.Code));
            ClearDetail();
        }
        catch
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, SupplierDisplayText.Text("Suppliers.LoadFailed"));
            ClearDetail();
        }
        finally
        {
            // The flag must be cleared before the rerun, or the recursive call would see a load in
            // progress and defer itself again.
            _isLoading = false;
            if (_reloadPending)
            {
                _reloadPending = false;
                // The rerun reads the current search box and checkbox, so only the latest request
                // is served.
                await LoadAsync();
            }
        }
    }

    private async Task LoadDetailAsync(long supplierId)
    {
        try
        {
            // A null result leaves the panel unchanged, with the previous values still shown.
            var detail = await GridSelectionRead.ReadAsync(
                SuppliersGrid,
                token => _api.GetDetailAsync(supplierId, token));
            if (detail is null)
            {
                return;
            }

            CodeText.Text = detail.Code;
            BalanceText.Text = UiDisplayFormat.Amount(detail.Balance);
            // Optional text fields show a dash when they have no value.
            PhoneText.Text = SupplierDisplayText.ValueOrDash(detail.Phone);
            FaxText.Text = SupplierDisplayText.ValueOrDash(detail.Fax);
            EmailText.Text = SupplierDisplayText.ValueOrDash(detail.Email);
            AddressText.Text = SupplierDisplayText.ValueOrDash(detail.Address);
            RcText.Text = SupplierDisplayText.ValueOrDash(detail.Rc);
            NifText.Text = SupplierDisplayText.ValueOrDash(detail.Nif);
            NisText.Text = SupplierDisplayText.ValueOrDash(detail.Nis);
            LegalFormText.Text = SupplierDisplayText.ValueOrDash(detail.LegalForm);
            ActivityNatureText.Text = SupplierDisplayText.ValueOrDash(detail.ActivityNature);
            ActiveText.Text = detail.IsActive
                ? SupplierDisplayText.Text("Products.Active")
                : SupplierDisplayText.Text("Suppliers.InactiveLabel");

            // Relevé complet du fournisseur, pagine depuis le serveur.
            if (!await GridReadBinding.LoadAsync<SupplierLedgerItem>(
                        LedgerGrid,
                        async (q, token) => (await _api.GetSituationPageAsync(supplierId, q, token)).Select(ToLedgerItem),
                        failed: error => FeedbackHost.Show(Feedback, AppMessageKind.Error, DorleRa.Shared.UserFeedback.ApiErrorMapper.FromException(error, "Grid.LoadFailed"))))
            {
                var situation = await _api.GetSituationAsync(supplierId, true);
                // ToArray materializes the mapped rows so the grid does not enumerate the
                // projection again.
                LedgerGrid.ItemsSource = situation.Items.Select(ToLedgerItem).ToArray();
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (SuppliersApiException error)
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, SupplierDisplayText.FriendlyError(error.Code));
            ClearDetail();
        }
        catch
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, SupplierDisplayText.Text("Suppliers.LoadFailed"));
            ClearDetail();
        }
    }

    private async void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Text changes raised before the control is loaded are ignored; the Loaded handler
        // performs the first load.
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

    private async void SuppliersGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips detail loads during a list reload and when the selection is empty or not a
        // supplier row.
        if (!IsLoaded || _isLoading || SuppliersGrid.SelectedItem is not SupplierListItem s)
        {
            return;
        }

        await LoadDetailAsync(s.Id);
    }

    private void SuppliersGridRow_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not DataGridRow { } row)
        {
            return;
        }

        // A right-click selects the row under the pointer, so the context menu actions, which read
        // SelectedItem, act on that row.
        row.IsSelected = true;
        SuppliersGrid.SelectedItem = row.Item;
        row.Focus();
    }

    private async void NewButton_Click(object sender, RoutedEventArgs e)
    {
        var window = new SupplierEditorWindow(_api)
        {
            Owner = Window.GetWindow(this)
        };

        if (window.ShowDialog() == true)
        {
            await LoadAsync();
            // The saved supplier is reselected only when ItemsSource is a read-only collection of
            // list items; otherwise the selection stays as LoadAsync left it.
            if (window.SavedSupplier is { } s
                && SuppliersGrid.ItemsSource is System.Collections.Generic.IReadOnlyCollection<SupplierListItem> items
                && items.FirstOrDefault(x => x.Id == s.Id) is { } match)
            {
                SuppliersGrid.SelectedItem = match;
            }
        }
    }

    private async void EditSupplierMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (SuppliersGrid.SelectedItem is not SupplierListItem s)
        {
            return;
        }

        try
        {
            // The editor gets a fresh detail from the server rather than the list row.
            var detail = await _api.GetDetailAsync(s.Id);
            var window = new SupplierEditorWindow(_api, detail)
            {
                Owner = Window.GetWindow(this)
            };

            if (window.ShowDialog() == true)
            {
                await LoadAsync();
                // Same reselection rule as after creating a supplier.
                if (window.SavedSupplier is { } saved
                    && SuppliersGrid.ItemsSource is System.Collections.Generic.IReadOnlyCollection<SupplierListItem> items
                    && items.FirstOrDefault(x => x.Id == saved.Id) is { } match)
                {
                    SuppliersGrid.SelectedItem = match;
                }
            }
        }
        catch (SuppliersApiException error)
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, SupplierDisplayText.FriendlyError(error.Code));
        }
        catch
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, SupplierDisplayText.Text("Suppliers.LoadFailed"));
        }
    }

    private async void SupplierSituationMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (SuppliersGrid.SelectedItem is not SupplierListItem s)
        {
            return;
        }

        try
        {
            // The situation window is opened with data fetched just before; if fetching fails,
            // only a message is shown and no window opens.
            var items = await _api.GetSituationAsync(s.Id, false);
            var window = new SupplierSituationWindow(items, _api, _creditNotesApi, _settingsApi, _printedBy)
            {
                Owner = Window.GetWindow(this)
            };

            // The dialog result is ignored, so closing the situation window does not reload the
            // list.
            window.ShowDialog();
        }
        catch (SuppliersApiException error)
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, SupplierDisplayText.FriendlyError(error.Code));
        }
        catch
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, SupplierDisplayText.Text("Suppliers.LoadFailed"));
        }
    }

    private void ClearDetail()
    {
        // Resets every detail field to a placeholder and empties the ledger, so no stale supplier
        // data stays visible after an error or an empty result.
        CodeText.Text = "-";
        BalanceText.Text = "0.00";
        PhoneText.Text = "-";
        FaxText.Text = "-";
        EmailText.Text = "-";
        AddressText.Text = "-";
        RcText.Text = "-";
        NifText.Text = "-";
        NisText.Text = "-";
        LegalFormText.Text = "-";
        ActivityNatureText.Text = "-";
        ActiveText.Text = "-";
        LedgerGrid.ItemsSource = Array.Empty<SupplierLedgerItem>();
    }

    /// <summary>
    /// The reference column prefers the internal reference and falls back to the external one; the
    /// entry type is shown translated.
    /// </summary>
    private static SupplierLedgerItem ToLedgerItem(SupplierSituationItem item) =>
            new(item.Id, item.EntryDate, SupplierDisplayText.TranslateEntryType(item.EntryType),
                item.DocumentId, item.PaymentId, item.InternalReference ?? item.ExternalReference,
                item.DebitAmount, item.CreditAmount, item.Notes);
}
