/*
 * Drives a WPF sales editor that builds delivery notes, invoices and proformas from a grid of
 * lines, and can also show a posted document read-only. The constructor turns the session's
 * permissions into flags and control visibility, builds the API clients, and wires a
 * product-search debounce timer and a draft auto-save timer. The control stays disabled until the
 * first Loaded run finishes. That run sets defaults, loads tax defaults, customers and products,
 * and then opens one of four things: a pending posted document, a pending correction draft, a
 * legacy draft with an unresolved proforma request, or the draft-recovery prompt, before it sets
 * up the carts. LoadPostedDocumentAsync and LoadCorrectionDraftAsync only record their request
 * when called before that first load, so Loaded can replay it. ApplyPostedDocument and
 * ApplyReplacementDraft rebuild the lines, then lock or unlock the editor through
 * ApplyPostedDocumentReadOnlyState or ApplyEditableState.
 */
using System.Globalization;
using System.Collections.ObjectModel;
using System.Printing;
using GarviLio.Pro.Core;
using GarviLio.Pro.Core.Auth;
using GarviLio.Pro.Core.Customers;
using GarviLio.Pro.Core.Documents;
using GarviLio.Pro.Core.Inventory;
using GarviLio.Pro.Core.Products;
using GarviLio.Pro.Core.Sales;
using GarviLio.Pro.Core.Settings;
using DorleRa.Documents;
using GarviLio.Pro.Core.Shared;
using DorleRa.Shared.Grids;
using DorleRa.Shared.UnsavedChanges;
using DorleRa.Shared.UserFeedback;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

namespace DorleRa.Sales;

public partial class SalesView : UserControl, IHasUnsavedChanges
{
    /// <summary>
    /// Whenever this collection changes, UpdateCartDiscardState runs; the constructor subscribes to
    /// it for that reason.
    /// </summary>
    private readonly ObservableCollection<SalesCartSummary> _carts = [];
    private readonly Dictionary<Guid, int> _cartDisplayNumbers = [];
    /// <summary>
    /// Initial and maximum count are both 1, so only one caller can hold the gate at a time.
    /// </summary>
    private readonly SemaphoreSlim _cartGate = new(1, 1);
    private string _serverCartSignature = "";
    /// <summary>
    /// Starts as "percent", the same fallback used for a line's DiscountMode when the server sends
    /// a blank mode.
    /// </summary>
    private string _globalDiscountMode = "percent";
    /// <summary>
    /// The predicate tells the row collection which entry is the search row.
    /// </summary>
    private readonly DocumentEntryRows<SalesEditorLine> _lines = new(x => x.IsSearchRow);
    /// <summary>
    /// ApplyReplacementDraft replaces this row with a fresh one, because clearing _lines also
    /// removes the old one.
    /// </summary>
    private SalesEditorLine _searchLine = CreateSearchLine();
    private IReadOnlyCollection<CustomerListItem> _customers = Array.Empty<CustomerListItem>();
    private IReadOnlyCollection<ProductListItem> _products = Array.Empty<ProductListItem>();
    private readonly BarcodeScanBuffer _scanBuffer = new();
    /// <summary>
    /// LoadTaxDefaultsAsync overwrites this value; a server value of zero or below falls back to
    /// 0.01.
    /// </summary>
    private decimal _roundingPrecision = 0.01m;
    /// <summary>
    /// Snapshot of CurrentSignature, taken after the initial defaults and after a posted document
    /// is loaded.
    /// </summary>
    private string _cleanSignature = "";

    public SalesView(AuthSession session)
    {
        InitializeComponent();
        // Hands the grid's edit-start check and edit-end handler to the shared grid editing
        // helper.
        GridEditing.Register(LinesGrid, CanBeginLineEdit, EndLineEdit);
        // All permission checks ignore case, so "Products.Create" also matches.
        _canCreateProformaProduct = session.User.Permissions.Contains("products.create", StringComparer.OrdinalIgnoreCase);
        // Converting a proforma needs both sales.create and sales.view, while posting needs only
        // one of sales.create or sales.edit.
        _canConvertProforma = session.User.Permissions.Contains("sales.create", StringComparer.OrdinalIgnoreCase)
            && session.User.Permissions.Contains("sales.view", StringComparer.OrdinalIgnoreCase);
        _canViewPurchasePrice = session.User.Permissions.Contains("products.cost.view", StringComparer.OrdinalIgnoreCase);
        _canPostSales = session.User.Permissions.Contains("sales.create", StringComparer.OrdinalIgnoreCase)
            || session.User.Permissions.Contains("sales.edit", StringComparer.OrdinalIgnoreCase);
        // The cart bar is shown only with sales.create; Loaded later uses this visibility to
        // decide whether to set up carts.
        CartBar.Visibility = session.User.Permissions.Contains("sales.create", StringComparer.OrdinalIgnoreCase)
            ? Visibility.Visible : Visibility.Collapsed;
        // The Tag stores a bool that says whether product stock may be shown in the results list.
        ProductResultsList.Tag = session.User.Permissions.Contains("sales.product_stock.view", StringComparer.OrdinalIgnoreCase);
        // Settings are read once here, and every API client shares the same base URL and access
        // token.
        var settings = AppSettings.Load();
        _salesApi = new SalesApiClient(settings.Api.BaseUrl, session.AccessToken);
        _customersApi = new CustomersApiClient(settings.Api.BaseUrl, session.AccessToken);
        _productsApi = new ProductsApiClient(settings.Api.BaseUrl, session.AccessToken);
        _inventoryApi = new InventoryApiClient(settings.Api.BaseUrl, session.AccessToken);
        _settingsApi = new SettingsApiClient(settings.Api.BaseUrl, session.AccessToken);
        _documentsApi = new DocumentPdfApiClient(settings.Api.BaseUrl, session.AccessToken);
        _cartsApi = new SalesCartApiClient(settings.Api.BaseUrl, session.AccessToken);
        _carts.CollectionChanged += (_, _) => UpdateCartDiscardState();
        // Called once directly, because the handler above fires only on later changes.
        UpdateCartDiscardState();
        // Default proforma validity is 30 days from today; for example, today plus 30 days.
        ProformaValidUntilPicker.SelectedDate = DateTime.Today.AddDays(30);
        _productSearchDebounceTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        // The timer is stopped before loading, so each 250 ms pause leads to at most one product
        // load.
        _productSearchDebounceTimer.Tick += async (_, _) => { _productSearchDebounceTimer.Stop(); await LoadProductsAsync(); };
        _draftAutoSaveTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _draftAutoSaveTimer.Tick += async (_, _) =>
        {
            // Stopping first makes the save run once per tick. The local draft is written before
            // the awaited server cart save.
            _draftAutoSaveTimer.Stop();
            ExecuteAutoSave();
            await SaveCurrentCartAsync();
        };

        // The search row is added before ItemsSource is set and before the CollectionChanged
        // subscription, so this first add does not trigger a recalculation.
        _lines.Add(_searchLine);
        LinesGrid.ItemsSource = _lines;
        _lines.CollectionChanged += (_, _) => RecalculateDocument();
        PreviewKeyDown += SalesView_PreviewKeyDown;
        Loaded += SalesView_Loaded;
        NotesBox.TextChanged += (_, _) => AutoSaveDraft();
        DocumentDatePicker.SelectedDateChanged += (_, _) => AutoSaveDraft();
        // Only the finally block in SalesView_Loaded enables the control again.
        IsEnabled = false;
    }

    private async void SalesView_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Shortcuts must never fire while a posted document is showing — it is strictly read-only.
        if (_isPostedDocumentView) return;
        // An Enter that ends a buffered barcode scan is treated as a scan, not as grid input.
        if (e.Key == Key.Enter && TryTakeScannedCode(out var scannedCode))
        {
            e.Handled = true;
            await AddScannedCodeAsync(scannedCode);
            return;
        }

        if (e.Key == Key.F1)
        {
            FocusProductSearchRow();
            e.Handled = true;
            return;
        }

        // WPF reports F10 as Key.System with SystemKey F10, so both forms are checked.
        if (e.Key == Key.F10 || (e.Key == Key.System && e.SystemKey == Key.F10))
        {
            // F10 posts and closes, while F11 posts and prints.
            await PostSaleAsync(DocumentPostPrintAction.Close);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.F11)
        {
            await PostSaleAsync(DocumentPostPrintAction.Print);
            e.Handled = true;
        }
    }

    private async void SalesView_Loaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire again when the control re-enters the visual tree; this guard keeps the
        // setup and draft flow to one run.
        if (_initialLoadCompleted) return;

        DeliveryTypeRadio.IsChecked = true;
        DocumentDatePicker.SelectedDate = DateTime.Today;
        SelectPaymentStatus("paid");
        SelectPaymentMethod("cash");
        // The loads run one after another, so customers and products are requested only after the
        // tax defaults are settled.
        await LoadTaxDefaultsAsync();
        await LoadCustomersAsync();
        await LoadProductsAsync();
        UpdateDocumentTypeUi();
        RecalculateDocument();
        // The snapshot is taken after the defaults and the first recalculation, so an untouched
        // editor does not count as changed.
        _cleanSignature = CurrentSignature();

        // This flag is set before the branches below, so the posted-document and correction
        // loaders apply their data instead of only recording it as pending.
        _initialLoadCompleted = true;
        // Only the prompt branch changes this value; it is then passed to InitializeCartsAsync.
        DraftRecoveryDecision recovery = DraftRecoveryDecision.Missing;
        // Held true for the whole document selection and cart setup, and cleared in finally even
        // if something throws.
        _switchingCart = true;
        try
        {
            // A posted-document open from the register wins over the draft flow.
            if (_pendingPostedDocumentId is { } pendingId)
            {
                await LoadPostedDocumentAsync(pendingId);
            }
            else if (_pendingCorrectionDraft is not null)
            {
                await LoadCorrectionDraftAsync(_pendingCorrectionDraft);
            }
            else if (DraftRecoveryService.LoadDraft<SalesDraftDto>("sales_order") is { } existingDraft
                && (existingDraft.PendingProformaRequest is not null || existingDraft.PendingConversionRequest is not null))
            {
                ApplyDraft(existingDraft);
                _recoveredLegacyCart = true;
                ShowFormWarning(Text(existingDraft.PendingConversionRequest is not null
                    ? "Proformas.ConversionResultUnknown"
                    : "Proformas.ResultUnknown"));
            }
            else
            {
                // The prompt either applies the chosen draft or resets the editor to a new
                // document.
                recovery = DraftRecoveryService.PromptAndLoadDraft<SalesDraftDto>(
                    Window.GetWindow(this), "sales_order",
                    draft =>
                    {
                        ApplyDraft(draft);
                        _recoveredLegacyCart = true;
                    },
                    () => ResetEditor(newDocument: true));
            }

            // Carts are set up only when the cart bar is shown and no posted document is open.
            if (CartBar.Visibility == Visibility.Visible && !_isPostedDocumentView)
            {
                // Cart errors are shown instead of thrown, so the finally block still enables the
                // view.
                try { await InitializeCartsAsync(recovery); }
                catch (Exception ex) { ShowCartError(ex); }
            }
        }
        finally
        {
            _switchingCart = false;
            IsEnabled = true;
        }
    }

    private async Task LoadTaxDefaultsAsync()
    {
        try
        {
            TaxSettingsItem settings = await _settingsApi.GetTaxDefaultsAsync();
            // For example, a server precision of 0 or -0.05 becomes 0.01, while 0.05 is kept.
            _roundingPrecision = settings.RoundingPrecision <= 0m ? 0.01m : settings.RoundingPrecision;
            // With "0.##", a rate of 20 shows as "20" and 7.5 shows as "7.5", using the current
            // culture's decimal separator.
            TaxRateBox.Text = settings.DefaultSalesVatRate.ToString("0.##", CultureInfo.CurrentCulture);
        }
        catch
        {
            // If the endpoint is unavailable, keep the cashier form usable with no VAT
            // rather than inventing a rate locally.
            _roundingPrecision = 0.01m;
            // Both values are reset here, because the try block may have set the precision before
            // the call failed.
            TaxRateBox.Text = "0";
        }
    }

    /// <summary>Document type picked by the Delivery Note / Invoice / Proforma radios.</summary>
    private SalesDocumentType CurrentDocumentType => ProformaTypeRadio.IsChecked == true
        ? SalesDocumentType.Proforma
        : InvoiceTypeRadio.IsChecked == true
            ? SalesDocumentType.Invoice
            : SalesDocumentType.Delivery;

    /// <summary>Document type code for the current document type; an empty selection draws a Delivery Note.</summary>
    private string CurrentDocumentTypeCode => CurrentDocumentType switch
    {
        SalesDocumentType.Proforma => "sales_proforma",
        SalesDocumentType.Invoice => "sales_invoice",
        _ => "sales_delivery"
    };

    private static string Text(string key) => ApiErrorMapper.Text(key);

    private void ShowFormError(string message) => FeedbackHost.Show(Feedback, AppMessageKind.Error, message);

    private void ShowFormSuccess(string message) => FeedbackHost.Show(Feedback, AppMessageKind.Success, message);

    private void ShowFormWarning(string message) => FeedbackHost.Show(Feedback, AppMessageKind.Warning, message);

    private void ClearFormMessage() => FeedbackHost.Clear(Feedback);

    /// <summary>
    /// The search row has no unit and zero quantity, so it stays apart from real lines.
    /// </summary>
    private static SalesEditorLine CreateSearchLine() => new()
    {
        IsSearchRow = true,
        UnitCode = "",
        Quantity = 0m
    };

    /// <summary>
    /// Opens a posted invoice/delivery note read-only. The current cart is
    /// detached first.
    /// </summary>
    public async Task LoadPostedDocumentAsync(long documentId)
    {
        // The id is stored first; before the initial load the method returns, and SalesView_Loaded
        // later opens this id.
        _pendingPostedDocumentId = documentId;
        if (!_initialLoadCompleted) return;

        ClearFormMessage();
        try
        {
            // The document is fetched before the cart is detached, so a failed fetch leaves the
            // current cart in place.
            SalesDocumentDetail document = await _salesApi.GetDocumentAsync(documentId);
            await DetachCurrentCartAsync();
            ApplyPostedDocument(document);
            // The warning names the official number, or the numeric document id when there is
            // none.
            ShowFormWarning(string.Format(Text("Sales.PostedDocumentReadOnly"),
                document.OfficialNumber ?? document.DocumentId.ToString(CultureInfo.CurrentCulture)));
        }
        catch (SalesApiException ex)
        {
            // API errors are mapped through their code with a fallback key, and any other failure
            // gets the generic load message.
            ShowFormError(ApiErrorMapper.ToMessage(ex.Code, "SalesDocuments.LoadFailed"));
        }
        catch
        {
            ShowFormError(Text("SalesDocuments.LoadFailed"));
        }
    }

    /// <summary>Loads the physical replacement document produced after a credit note.</summary>
    public async Task LoadCorrectionDraftAsync(SalesDocumentCorrectionResult correction)
    {
        // Clearing the pending posted id stops SalesView_Loaded from choosing the posted-document
        // branch over this correction.
        _pendingCorrectionDraft = correction;
        _pendingPostedDocumentId = null;
        if (!_initialLoadCompleted) return;

        ClearFormMessage();
        await DetachCurrentCartAsync();
        // The source document id is kept alongside the editable replacement.
        _correctionSourceDocumentId = correction.SourceDocumentId;
        ApplyReplacementDraft(correction.ReplacementDraft);
        ShowFormSuccess(string.Format(Text("Sales.CorrectionDraftReady"), correction.CreditNoteOfficialNumber));
        // The pending value is cleared only after the replacement has been applied.
        _pendingCorrectionDraft = null;
    }

    // ----------------------------------------------------- posted document
    private void ApplyPostedDocument(SalesDocumentDetail document)
    {
        // This flag makes SalesView_PreviewKeyDown ignore every shortcut.
        _isPostedDocumentView = true;
        ClearConversion(refresh: false);
        _pendingPostedDocumentId = document.DocumentId;

        // Document type follows the posted document.
        if (document.DocumentTypeCode is "sales_invoice" or "sales_credit_note")
        {
            InvoiceTypeRadio.IsChecked = true;
        }
        else
        {
            DeliveryTypeRadio.IsChecked = true;
        }

        DocumentDatePicker.SelectedDate = document.DocumentDate.LocalDateTime.Date;
        NotesBox.Text = document.Notes ?? "";
        // Only the id and name come from the document; the other customer fields are placeholders.
        _selectedCustomer = document.CustomerId is { } customerId
            ? new CustomerListItem(customerId, "", document.CustomerName, null, null, 0m, true, DateTimeOffset.Now)
            : null;
        try
        {
            // The suspend flag stops this programmatic text change from starting a customer
            // search. Finally resets it even if the assignment throws.
            _suspendCustomerRefresh = true;
            // A walk-in sale with a blank name shows the localized walk-in label.
            CustomerBox.Text = document.CounterpartyKind == "walk_in_customer"
                && string.IsNullOrWhiteSpace(document.CustomerName)
                ? Text("Sales.WalkInCustomer")
                : document.CustomerName;
        }
        finally
        {
            _suspendCustomerRefresh = false;
        }

        SelectPaymentStatus(document.PaymentStatus);
        // When no payment method is sent, the previous selection stays.
        if (!string.IsNullOrWhiteSpace(document.PaymentMethod)) SelectPaymentMethod(document.PaymentMethod);
        SetPaidAmountText(document.PaidAmount);

        // Show the VAT rate of the document's lines.
        if (document.Lines.Count > 0)
            TaxRateBox.Text = document.Lines.First().TaxRate.ToString("0.##", CultureInfo.CurrentCulture);

        // Real lines are unsubscribed before the clear; the search row is skipped.
        foreach (var old in _lines.Where(x => !x.IsSearchRow).ToArray()) UnsubscribeLine(old);
        // Clear also removes the search row, and this method does not add it back, so the posted
        // view has no entry row.
        _lines.Clear();
        foreach (var lineDto in document.Lines)
        {
            // A blank tracking mode becomes "none" and a blank discount mode becomes "percent".
            // DiscountValue falls back to the percent when it is not positive: a value of 0 with a
            // percent of 10 gives 10.
            var line = new SalesEditorLine
            {
                ProductId = lineDto.ProductId,
                ProductSku = lineDto.ProductSku,
                ProductName = lineDto.ProductName,
                UnitCode = lineDto.UnitCode,
                TrackInventory = lineDto.TrackInventory,
                TrackByLot = lineDto.TrackByLot,
                TrackingMode = string.IsNullOrWhiteSpace(lineDto.TrackingMode) ? "none" : lineDto.TrackingMode,
                Quantity = lineDto.Quantity,
                CartonsCount = lineDto.CartonsCount,
                UnitsPerCarton = lineDto.UnitsPerCarton,
                UnitPrice = lineDto.UnitPrice,
                DiscountPercent = lineDto.DiscountPercent,
                DiscountMode = string.IsNullOrWhiteSpace(lineDto.DiscountMode) ? "percent" : lineDto.DiscountMode,
                DiscountValue = lineDto.DiscountValue > 0m ? lineDto.DiscountValue : lineDto.DiscountPercent,
                TaxRate = lineDto.TaxRate,
                LotId = lineDto.LotId,
                LotCode = lineDto.LotCode
            };
            foreach (var serial in lineDto.SerialUnits)
            {
                line.SerialUnits.Add(new SalesEditorSerialUnit
                {
                    SerialUnitId = serial.SerialUnitId,
                    Imei = serial.Imei,
                    SerialNumber = serial.SerialNumber,
                    ConditionCode = serial.ConditionCode,
                    LotId = serial.LotId,
                    PlannedSalePrice = serial.PlannedSalePrice,
                    ActualSalePrice = serial.ActualSalePrice,
                    Notes = serial.Notes
                });
            }
            // The count is refreshed after all serial units have been added.
            line.RefreshSerialUnitCount();
            // Each line is subscribed before it is added to the grid.
            SubscribeLine(line);
            _lines.Add(line);
        }

        // The global discount is applied after the lines exist, and the read-only lock comes
        // before the final recalculation and the clean snapshot.
        ApplyGlobalDiscount(document.GlobalDiscountMode, document.GlobalDiscountValue);
        HideCustomerSearch();
        HideProductSearch();
        UpdateDocumentTypeUi();
        ApplyPostedDocumentReadOnlyState();
        RecalculateDocument();
        _cleanSignature = CurrentSignature();
    }

    /// <summary>Locks the whole editor for a posted invoice/delivery note.</summary>
    private void ApplyPostedDocumentReadOnlyState()
    {
        DeliveryTypeRadio.IsEnabled = false;
        InvoiceTypeRadio.IsEnabled = false;
        CustomerBox.IsReadOnly = true;
        NewCustomerButton.IsEnabled = false;
        TaxRateBox.IsReadOnly = true;
        DocumentDatePicker.IsEnabled = false;
        NotesBox.IsReadOnly = true;
        LinesGrid.IsReadOnly = true;
        GlobalDiscountValueBox.IsReadOnly = true;
        GlobalDiscountModeButton.IsEnabled = false;
        LinesHintText.Visibility = Visibility.Collapsed;
        RemoveLineMenuItem.IsEnabled = false;
        PaymentStatusBox.IsEnabled = false;
        PaymentMethodBox.IsEnabled = false;
        PaidAmountBox.IsReadOnly = true;
        // The post and reset-cart buttons are both disabled and collapsed.
        PostButton.IsEnabled = false;
        PostButton.Visibility = Visibility.Collapsed;
        ResetCartButton.IsEnabled = false;
        ResetCartButton.Visibility = Visibility.Collapsed;
    }

    private void ApplyReplacementDraft(SalesDocumentDetail document)
    {
        // Clears the posted-view flag and undoes the read-only lock before the replacement is
        // loaded.
        _isPostedDocumentView = false;
        ClearConversion(refresh: false);
        ApplyEditableState();
        // Only "sales_invoice" selects the invoice radio here; every other code, credit notes
        // included, selects delivery.
        if (document.DocumentTypeCode == "sales_invoice")
        {
            InvoiceTypeRadio.IsChecked = true;
        }
        else
        {
            DeliveryTypeRadio.IsChecked = true;
        }
        // The replacement is dated today, not on the source document's date.
        DocumentDatePicker.SelectedDate = DateTime.Today;
        NotesBox.Text = document.Notes ?? "";
        _selectedCustomer = document.CustomerId is { } customerId
            ? new GarviLio.Pro.Core.Customers.CustomerListItem(customerId, "", document.CustomerName, null, null, 0m, true, DateTimeOffset.Now)
            : null;
        try
        {
            _suspendCustomerRefresh = true;
            CustomerBox.Text = document.CustomerName;
        }
        finally
        {
            _suspendCustomerRefresh = false;
        }
        SelectPaymentStatus(document.PaymentStatus);
        if (!string.IsNullOrWhiteSpace(document.PaymentMethod))
        {
            SelectPaymentMethod(document.PaymentMethod);
        }

        SetPaidAmountText(document.PaidAmount);
        if (document.Lines.Count > 0) TaxRateBox.Text = document.Lines.First().TaxRate.ToString("0.##", CultureInfo.CurrentCulture);
        // Same line rebuild as in the posted view, including the fallbacks for tracking and
        // discount.
        foreach (var old in _lines.Where(x => !x.IsSearchRow).ToArray()) UnsubscribeLine(old);
        _lines.Clear();
        foreach (var lineDto in document.Lines)
        {
            var line = new SalesEditorLine
            {
                ProductId = lineDto.ProductId,
                ProductSku = lineDto.ProductSku,
                ProductName = lineDto.ProductName,
                UnitCode = lineDto.UnitCode,
                TrackInventory = lineDto.TrackInventory,
                TrackByLot = lineDto.TrackByLot,
                TrackingMode = string.IsNullOrWhiteSpace(lineDto.TrackingMode) ? "none" : lineDto.TrackingMode,
                Quantity = lineDto.Quantity,
                CartonsCount = lineDto.CartonsCount,
                UnitsPerCarton = lineDto.UnitsPerCarton,
                UnitPrice = lineDto.UnitPrice,
                DiscountPercent = lineDto.DiscountPercent,
                DiscountMode = string.IsNullOrWhiteSpace(lineDto.DiscountMode) ? "percent" : lineDto.DiscountMode,
                DiscountValue = lineDto.DiscountValue > 0m ? lineDto.DiscountValue : lineDto.DiscountPercent,
                TaxRate = lineDto.TaxRate,
                LotId = lineDto.LotId,
                LotCode = lineDto.LotCode
            };
            foreach (var serial in lineDto.SerialUnits)
            {
                line.SerialUnits.Add(new SalesEditorSerialUnit
                {
                    SerialUnitId = serial.SerialUnitId,
                    Imei = serial.Imei,
                    SerialNumber = serial.SerialNumber,
                    ConditionCode = serial.ConditionCode,
                    LotId = serial.LotId,
                    PlannedSalePrice = serial.PlannedSalePrice,
                    ActualSalePrice = serial.ActualSalePrice,
                    Notes = serial.Notes
                });
            }
            line.RefreshSerialUnitCount();
            SubscribeLine(line);
            _lines.Add(line);
        }

        ApplyGlobalDiscount(document.GlobalDiscountMode, document.GlobalDiscountValue);
        // A fresh search row is appended after the copied lines, so it ends up as the last row.
        _searchLine = CreateSearchLine();
        _lines.Add(_searchLine);
        HideCustomerSearch();
        HideProductSearch();
        UpdateDocumentTypeUi();
        RecalculateDocument();
        // The clean snapshot is reset here instead of being taken from CurrentSignature, unlike in
        // the posted view.
        _cleanSignature = "";
    }

    private void ApplyEditableState()
    {
        DeliveryTypeRadio.IsEnabled = true;
        InvoiceTypeRadio.IsEnabled = true;
        CustomerBox.IsReadOnly = false;
        NewCustomerButton.IsEnabled = true;
        TaxRateBox.IsReadOnly = false;
        DocumentDatePicker.IsEnabled = true;
        NotesBox.IsReadOnly = false;
        LinesGrid.IsReadOnly = false;
        GlobalDiscountValueBox.IsReadOnly = false;
        GlobalDiscountModeButton.IsEnabled = true;
        LinesHintText.Visibility = Visibility.Visible;
        RemoveLineMenuItem.IsEnabled = true;
        PaymentStatusBox.IsEnabled = true;
        PaymentMethodBox.IsEnabled = true;
        PaidAmountBox.IsReadOnly = false;
        // Post-button visibility follows _canPostSales, and the reset-cart button copies the post
        // button's visibility.
        PostButton.IsEnabled = _canPostSales;
        PostButton.Visibility = _canPostSales ? Visibility.Visible : Visibility.Collapsed;
        ResetCartButton.Visibility = PostButton.Visibility;
        // Whether reset-cart is enabled is left to UpdateResetCartState.
        UpdateResetCartState();
    }
}
