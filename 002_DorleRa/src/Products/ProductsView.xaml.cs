/*
 * Drives a product list screen: it builds product, inventory and supplier API clients from the app
 * settings and the session's access token, loads products into a read-only grid, and shows the
 * selected product in a side pane that can be opened and closed. LoadAsync is the one reload path,
 * used on first load, on search or filter changes, and after edits and status changes. It prefers
 * the paged grid binding and falls back to a full search that keeps the current selection.
 * Selection changes update the pane only while it is open, and a separate detail fetch fills the
 * last-purchase tiles. Label print and preview pick a serial-aware routine from the product's
 * tracking mode, and every failure is reported through the shared feedback host.
 */
using System;
using System.Linq;
using System.Net.Http;
using GarviLio.Pro.Core;
using GarviLio.Pro.Core.Auth;
using GarviLio.Pro.Core.Products;
using GarviLio.Pro.Core.Lists;
using GarviLio.Pro.Core.Suppliers;
using System.Threading.Tasks;
using GarviLio.Pro.Core.Inventory;
using DorleRa.Inventory;
using DorleRa.Shared;
using DorleRa.Shared.Grids;
using DorleRa.Shared.UserFeedback;
using DorleRa.Workspace;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DorleRa.Suppliers;
using GarviLio.Pro.Core.Shared;

namespace DorleRa.Products;

public partial class ProductsView : UserControl, IPresetSearchView
{
    /// <summary>
    /// Assigned by InitializeProductGrid during construction, hence null!. The grid event handlers
    /// compare against this field, so an adapter that has been replaced stops reacting.
    /// </summary>
    private IReadOnlyGridAdapter _productListGrid = null!;
    private readonly ProductsApiClient _api;
    private readonly InventoryApiClient _inventoryApi;
    private readonly SuppliersApiClient _suppliersApi;
    /// <summary>
    /// _isLoading and _reloadPending together stop loads from overlapping. Any number of reload
    /// requests made during a load collapse into one rerun from LoadAsync's finally block.
    /// </summary>
    private bool _isLoading;
    private bool _reloadPending;
    /// <summary>
    /// Set by ShowDetail and cleared by HideDetail. Selection changes and reloads write product
    /// fields into the pane only while this is true.
    /// </summary>
    private bool _isDetailPaneOpen;
    /// <summary>
    /// Id of the product whose detail fetch is the latest one. LoadLastPurchaseAsync checks it
    /// after its await to drop late results, and HideDetail nulls it.
    /// </summary>
    private long? _detailProductId;
    /// <summary>
    /// Set from LastPurchaseDisplay.Show and reset by ClearDetail. A click on the last-supplier
    /// text opens this supplier, and does nothing while it is null.
    /// </summary>
    private long? _lastSupplierId;

    /// <summary>
    /// Null when nothing is selected or when the selected item is not a ProductRowView.
    /// </summary>
    private ProductRowView? SelectedProductRow =>
        _productListGrid.SelectedItem as ProductRowView;

    /// <summary>
    /// Runs from the constructor after InitializeComponent, because ProductsGrid must already
    /// exist.
    /// </summary>
    private void InitializeProductGrid()
    {
        _productListGrid = ReadOnlyGridFactory.Create(
            ProductsGrid,
            typeof(ProductRowView));
        ConnectProductGrid(_productListGrid);
    }

    private void ConnectProductGrid(IReadOnlyGridAdapter adapter)
    {
        // The ReferenceEquals check makes events from an adapter that is no longer
        // _productListGrid do nothing.
        adapter.SelectionChanged += (_, _) =>
        {
            if (ReferenceEquals(_productListGrid, adapter))
            {
                OnProductSelectionChanged();
            }
        };
        // Row activation opens the selected product in the editor with isReadOnly false.
        adapter.RowActivated += async (_, _) =>
        {
            if (ReferenceEquals(_productListGrid, adapter) ==
                false)
            {
                return;
            }
            if (SelectedProductRow is { } row)
            {
                var item = row.Item;
                await OpenEditorAsync(item, false);
            }
        };
    }

    public void PresetSearch(string term)
    {
        // A null term becomes an empty string, so the search box never holds null.
        SearchBox.Text = term ?? string.Empty;
    }

    public ProductsView(AuthSession session)
    {
        InitializeComponent();
        // All three clients share the same base URL and access token.
        var options = AppSettings.Load().Api;
        _api = new ProductsApiClient(options.BaseUrl, session.AccessToken);
        _inventoryApi = new InventoryApiClient(options.BaseUrl, session.AccessToken);
        _suppliersApi = new SuppliersApiClient(options.BaseUrl, session.AccessToken);
        InitializeProductGrid();
        // The first load waits for Loaded, when the grid and search controls are ready.
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Only "serial" and "lot_serial" count as serial-tracked. Any other mode, including null, uses
    /// the plain label routines.
    /// </summary>
    private static bool IsSerialTracked(ProductListItem product)
    {
        var t = product.TrackingMode;
        return t == "serial" || t == "lot_serial";
    }

    private async Task LoadAsync()
    {
        // A second load requested while one is already running is deferred and runs once the
        // current one finishes. When the grid uses the paged read
        // binding, the new load still goes through, so the binding can take over from the older
        // query, and the older query then ends in OperationCanceledException.
        if (_isLoading && !GridReadBinding.IsActive(ProductsGrid))
        {
            _reloadPending = true;
            return;
        }

        _isLoading = true;
        try
        {
            // The search text and checkbox state are captured before any await, so the paged query
            // callback uses the values from when this load started.
            var search = SearchBox.Text;
            var includeInactive = IncludeInactiveBox.IsChecked ==
                true;
            // LoadAsync here returns true when the paged binding took over the load. Its callbacks
            // write the count text into both labels and report load errors. The remaining lines in
            // this branch then clear the pane when the grid is empty, or else select the first row
            // if nothing is selected.
            if (await GridReadBinding.LoadAsync<ProductRowView>(
                ProductsGrid,
                async (query, token) => (await _api.SearchPageAsync(
                    search,
                    includeInactive,
                    query,
                    token))
                        .Select(x => new ProductRowView(x)),
                (loaded, more) =>
                {
                    var text = GridReadBinding.CountText(
                        loaded,
                        more);
                    ProductsCountText.Text =
                        ProductsListCountText.Text = text;
                },
                error => FeedbackHost.Show(
                    Feedback,
                    AppMessageKind.Error,
                    DorleRa.Shared
                        .UserFeedback.ApiErrorMapper
                        .FromException(
                            error,
                            "Grid.LoadFailed"))))
            {
                FeedbackHost.Clear(Feedback);
                if (ProductsGrid.Items.Count == 0)
                {
                    ClearDetail();
                    return;
                }
                var grid = ReadOnlyGridFactory.Existing(
                    ProductsGrid);
                if (grid?.SelectedItem is null)
                {
                    grid?.SelectFirst();
                }
                return;
            }
            // Fallback path: the whole result set is fetched at once and wrapped in new
            // ProductRowView objects.
            var rows = (await _api.SearchAsync(
                    SearchBox.Text,
                    IncludeInactiveBox.IsChecked ==
                        true))
                .Select(x => new ProductRowView(x))
                .ToArray();
            // Builds a FRESH ProductRowView wrapper per
            // search result (ToArray above). Without
            // this remember + post-assign re-select, the
            // DataGrid replaces SelectedItem with the new
            // wrapper that is not ReferenceEquals to the
            // old one, silently clearing the user's
            // selection.
            var selectedId = SelectedProductRow?.Id;
            _productListGrid.ItemsSource = rows;
            // Re-selects by Id. If the old product is no longer in the results, or nothing was
            // selected, selectedId finds no match and the selection becomes null.
            _productListGrid.SelectedItem =
                rows.FirstOrDefault(x => x.Id == selectedId);
            // The row count fills the localized format string using the current culture. For
            // example, 12 rows put 12 into the format's placeholder.
            var count = string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Text("Products.CountFormat"),
                rows.Length);
            ProductsCountText.Text = count;
            ProductsListCountText.Text = count;
            FeedbackHost.Clear(Feedback);
            // With no rows, the pane is reset to placeholders instead of showing stale values.
            if (rows.Length == 0)
            {
                ClearDetail();
                return;
            }
            // When the earlier selection could not be restored, the first row is selected. The
            // pane is refreshed only when it is open.
            var selected = SelectedProductRow?.Item;
            if (selected is null)
            {
                _productListGrid.SelectFirst();
                selected = SelectedProductRow?.Item;
            }
            if (selected is not null
                && _isDetailPaneOpen)
            {
                ApplyDetail(selected);
            }
        }
        catch (OperationCanceledException)
        {
            // A newer load replaces this one (search
            // typing, refresh); the old search finishing
            // late must not be reported as an error.
            return;
        }
        catch
        {
            // Any other failure shows a generic load error and resets the pane.
            FeedbackHost.Show(
                Feedback,
                AppMessageKind.Error,
                Text("Products.LoadFailed"));
            ClearDetail();
        }
        finally
        {
            // The flag is cleared before the rerun so the recursive LoadAsync is not deferred
            // again. For example, three keystrokes during one load lead to a single rerun that
            // reads the latest text.
            _isLoading = false;
            if (_reloadPending)
            {
                _reloadPending = false;
                await LoadAsync();
            }
        }
    }

    private async void SearchBox_TextChanged(
        object sender,
        TextChangedEventArgs e)
    {
        // The IsLoaded guard ignores changes made before the control is loaded; the Loaded handler
        // performs the first load instead.
        if (IsLoaded)
        {
            await LoadAsync();
        }
    }

    private async void IncludeInactiveBox_Changed(
        object sender,
        RoutedEventArgs e)
    {
        // Same guard as the search box: before Loaded, the Loaded handler does the load.
        if (IsLoaded)
        {
            await LoadAsync();
        }
    }

    private async void NewButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        // Passing a null product opens the editor without an existing product.
        await OpenEditorAsync(null, false);
    }

    private void OnProductSelectionChanged()
    {
        // With the pane open, the fields refresh at once and the last-purchase fetch runs without
        // being awaited. With no selection, the pane is reset.
        if (SelectedProductRow is { } row)
        {
            var product = row.Item;
            if (_isDetailPaneOpen)
            {
                ApplyDetail(product);
                // Discarded task: the fetch reports its own errors, and its id check drops results
                // for a product that is no longer shown.
                _ = LoadLastPurchaseAsync(product.Id);
            }
            return;
        }

        ClearDetail();
    }

    private void OpenMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedProductRow is { } row)
        {
            var product = row.Item;
            // Opening the pane works even when it was closed, unlike a plain selection change.
            ShowDetail(product);
            _ = LoadLastPurchaseAsync(product.Id);
        }
    }

    private async void EditMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedProductRow is { } row)
        {
            var product = row.Item;
            await OpenEditorAsync(product, false);
        }
    }

    private async void ToggleActiveMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedProductRow is not { } row)
        {
            return;
        }
        var product = row.Item;

        try
        {
            // Sends the inverse of the row's loaded IsActive value, then reloads so the grid shows
            // the server state.
            await _api.SetActiveAsync(product.Id, !product.IsActive);
            FeedbackHost.Show(Feedback, AppMessageKind.Success, Text("Products.Updated"));
            await LoadAsync();
        }
        catch (ProductsApiException exception)
        {
            // API error codes are mapped to messages, with Products.SaveFailed used for unknown
            // codes.
            FeedbackHost.Show(
                Feedback,
                AppMessageKind.Error,
                FriendlyError(exception.Code));
        }
        catch
        {
            FeedbackHost.Show(
                Feedback,
                AppMessageKind.Error,
                Text("Products.SaveFailed"));
        }
    }

    private async void PrintLabelMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedProductRow is not { } row)
        {
            return;
        }
        var product = row.Item;
        try
        {
            ProductLabelFileActions.PrintResult result;
            // Serial-tracked products also need the inventory client to print labels.
            if (IsSerialTracked(product))
            {
                result = await ProductLabelFileActions.PrintForSerialAsync(
                    _api,
                    _inventoryApi,
                    product.Id,
                    Window.GetWindow(this));
            }
            else
            {
                result = await ProductLabelFileActions.PrintAsync(
                    _api,
                    product.Id,
                    Window.GetWindow(this));
            }
            // A cancelled print, such as a dismissed dialog, ends quietly with no message.
            if (result.Cancelled)
            {
                return;
            }
            FeedbackHost.Show(
                Feedback,
                AppMessageKind.Success,
                Text("Products.LabelPrintSent"));
        }
        catch (ProductsApiException exception)
        {
            FeedbackHost.Show(
                Feedback,
                AppMessageKind.Error,
                FriendlyError(exception.Code));
        }
        catch (HttpRequestException)
        {
            // Transport failures and task cancellations (for example, an HttpClient timeout) both
            // map to the HttpRequestError key, with LabelPrintFailed as the fallback.
            FeedbackHost.Show(
                Feedback,
                AppMessageKind.Error,
                ApiErrorMapper.ToMessage(
                    "HttpRequestError",
                    "Products.LabelPrintFailed"));
        }
        catch (TaskCanceledException)
        {
            FeedbackHost.Show(
                Feedback,
                AppMessageKind.Error,
                ApiErrorMapper.ToMessage(
                    "HttpRequestError",
                    "Products.LabelPrintFailed"));
        }
        catch
        {
            FeedbackHost.Show(
                Feedback,
                AppMessageKind.Error,
                Text("Products.LabelPrintFailed"));
        }
    }

    private async void PreviewLabelMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedProductRow is not { } row)
        {
            return;
        }
        var product = row.Item;
        try
        {
            if (IsSerialTracked(product))
            {
                await ProductLabelFileActions.PreviewForSerialAsync(
                    _api,
                    _inventoryApi,
                    product.Id,
                    Window.GetWindow(this));
            }
            else
            {
                await ProductLabelFileActions.PreviewAsync(
                    _api,
                    product.Id,
                    Window.GetWindow(this));
            }
            // Preview has no cancel result, so success is shown whenever the call returns.
            FeedbackHost.Show(
                Feedback,
                AppMessageKind.Success,
                Text("Products.LabelPreviewOpened"));
        }
        catch (ProductsApiException exception)
        {
            FeedbackHost.Show(
                Feedback,
                AppMessageKind.Error,
                FriendlyError(exception.Code));
        }
        catch (HttpRequestException)
        {
            FeedbackHost.Show(
                Feedback,
                AppMessageKind.Error,
                ApiErrorMapper.ToMessage(
                    "HttpRequestError",
                    "Products.LabelPrintFailed"));
        }
        catch (TaskCanceledException)
        {
            FeedbackHost.Show(
                Feedback,
                AppMessageKind.Error,
                ApiErrorMapper.ToMessage(
                    "HttpRequestError",
                    "Products.LabelPrintFailed"));
        }
        catch
        {
            FeedbackHost.Show(
                Feedback,
                AppMessageKind.Error,
                Text("Products.LabelPrintFailed"));
        }
    }

    private async Task OpenEditorAsync(ProductListItem? product, bool isReadOnly)
    {
        // The editor is modal and owned by this view's window. Every call in this view passes
        // isReadOnly as false.
        var editor = new ProductEditorWindow(
            _api,
            product,
            isReadOnly,
            _suppliersApi)
        {
            Owner = Window.GetWindow(this)
        };
        // The list reloads only when the dialog returns true. Cancelling or closing leaves the
        // grid as it was.
        if (editor.ShowDialog() == true)
        {
            await LoadAsync();
        }
    }

    private void CloseDetailButton_Click(object sender, RoutedEventArgs e)
    {
        HideDetail();
    }

    private static string FriendlyError(string code)
    {
        // The SaveFailed fallback is also used for label errors that carry an API code.
        return DorleRa.Shared.UserFeedback.ApiErrorMapper
            .ToMessage(code, "Products.SaveFailed");
    }

    private void ApplyDetail(ProductListItem product)
    {
        // Blank text fields show "-" and the tax rate gets a " %" suffix. The last-purchase tiles
        // are not touched here; LoadLastPurchaseAsync fills them.
        SkuText.Text = ValueOrDash(product.Sku);
        ActiveText.Text = product.IsActive ? Text("Products.Active") : Text("Products.InactiveLabel");
        NameText.Text = ValueOrDash(product.Name);
        DescriptionText.Text = ValueOrDash(product.Description);
        SalePriceText.Text = UiDisplayFormat.AmountWithCurrency(product.SalePrice);
        PurchasePriceText.Text = UiDisplayFormat.AmountWithCurrency(product.PurchasePrice);
        CategoryText.Text = ValueOrDash(product.Category);
        BrandText.Text = ValueOrDash(product.Brand);
        UnitText.Text = ValueOrDash(product.UnitCode);
        TaxRateText.Text = UiDisplayFormat.Quantity(product.TaxRate) + " %";
        OnHandText.Text = UiDisplayFormat.Quantity(product.QuantityOnHand);
        AvailableText.Text = UiDisplayFormat.Quantity(product.QuantityAvailable);
        SerialsText.Text = UiDisplayFormat.Quantity(product.AvailableSerialCount);
        TrackingText.Text = CatalogDisplayText.TrackingMode(product.TrackingMode);
        MinimumStockText.Text =
            UiDisplayFormat.Quantity(product.MinimumStock);
        ReorderPointText.Text =
            UiDisplayFormat.Quantity(product.ReorderPoint);
    }

    /// <summary>
    /// Applied only while the pane still shows that product, since the selection may have moved on.
    /// </summary>
    private async Task LoadLastPurchaseAsync(long productId)
    {
        // The id is recorded before the await. If the user selects product A and then B before A's
        // response arrives, _detailProductId is B's id, so A's late result is ignored. A failed
        // fetch still shows LoadFailed, whichever product is current.
        _detailProductId = productId;
        ProductDetailItem? detail;
        try
        {
            detail = await _api.GetAsync(productId);
        }
        catch
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, Text("Products.LoadFailed"));
            return;
        }
        if (_detailProductId == productId)
            _lastSupplierId = LastPurchaseDisplay.Show(detail, NoLastPurchaseText, LastPurchaseTilesPanel,
                LastSupplierText, LastPurchaseDateText, LastPurchaseCostText);
    }

    private void ShowDetail(ProductListItem product)
    {
        _isDetailPaneOpen = true;
        ProductDetailPane.Visibility = Visibility.Visible;
        // Opening the pane sizes the columns to a 16 px gap and a 420 px pane; HideDetail sets
        // both back to 0.
        ProductsDetailGapColumn.Width = new GridLength(
            16,
            GridUnitType.Pixel);
        ProductsDetailColumn.Width = new GridLength(420, GridUnitType.Pixel);
        ApplyDetail(product);
    }

    private async void LastSupplierText_MouseLeftButtonUp(
        object sender,
        MouseButtonEventArgs e)
    {
        // Does nothing until a last purchase has supplied a supplier id.
        if (_lastSupplierId is not { } sid)
        {
            return;
        }

        try
        {
            // The supplier detail is fetched fresh and shown modally. A failure in the fetch or
            // the window shows LoadFailed.
            var detail = await _suppliersApi.GetDetailAsync(sid);
            var window = new SupplierEditorWindow(_suppliersApi, detail)
            {
                Owner = Window.GetWindow(this)
            };
            window.ShowDialog();
        }
        catch
        {
            FeedbackHost.Show(
                Feedback,
                AppMessageKind.Error,
                Text("Products.LoadFailed"));
        }
    }

    private void HideDetail()
    {
        _isDetailPaneOpen = false;
        // Clearing the id makes any detail fetch still in flight drop its result.
        _detailProductId = null;
        ProductDetailPane.Visibility = Visibility.Collapsed;
        ProductsDetailGapColumn.Width = new GridLength(0, GridUnitType.Pixel);
        ProductsDetailColumn.Width = new GridLength(0, GridUnitType.Pixel);
    }

    private void ClearDetail()
    {
        // Resets every field to placeholders without changing pane visibility. The last-purchase
        // tiles stay visible showing dashes, and the no-purchase notice is hidden.
        SkuText.Text = "-";
        ActiveText.Text = "-";
        NameText.Text = "-";
        DescriptionText.Text = "-";
        SalePriceText.Text = UiDisplayFormat.AmountWithCurrency(0);
        PurchasePriceText.Text = UiDisplayFormat.AmountWithCurrency(0);
        CategoryText.Text = "-";
        BrandText.Text = "-";
        UnitText.Text = "-";
        TaxRateText.Text = "-";
        OnHandText.Text = UiDisplayFormat.Quantity(0);
        AvailableText.Text = UiDisplayFormat.Quantity(0);
        SerialsText.Text = "0";
        TrackingText.Text = "-";
        MinimumStockText.Text = UiDisplayFormat.Quantity(0);
        ReorderPointText.Text = UiDisplayFormat.Quantity(0);
        _lastSupplierId = null;
        NoLastPurchaseText.Visibility = Visibility.Collapsed;
        LastPurchaseTilesPanel.Visibility = Visibility.Visible;
        LastSupplierText.Text = "-";
        LastPurchaseDateText.Text = "-";
        LastPurchaseCostText.Text = "-";
    }

    private static string ValueOrDash(string? value)
    {
        // Null, empty and whitespace-only values all become "-".
        return string.IsNullOrWhiteSpace(value) ? "-" : value;
    }

    private static string Text(string key)
    {
        // Looks up localized text through ApiErrorMapper.Text, so every message key in this view
        // resolves there.
        return DorleRa.Shared.UserFeedback.ApiErrorMapper.Text(key);
    }

}
