/*
 * Implements the purchase document editor as a WPF user control, covering receipts, supplier
 * invoices and purchase orders. Products are found by typing or scanning into a placeholder search
 * row in the lines grid, and suppliers through a lookup box; serial or lot details are captured in
 * dialogs. Every field or line change flows into RecalculateDocument, which refreshes totals and
 * re-arms a one-second auto-save timer that writes a recoverable draft whenever the form differs
 * from its last clean signature. Submitting validates the form, posts it through
 * PurchasesApiClient, resets the editor and offers printing. The same control also shows a posted
 * document read-only or loads a correction draft for reposting.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GarviLio.Pro.Core.Auth;
using GarviLio.Pro.Core;
using GarviLio.Pro.Core.Documents;
using GarviLio.Pro.Core.Products;
using GarviLio.Pro.Core.Purchases;
using GarviLio.Pro.Core.Settings;
using GarviLio.Pro.Core.Shared;
using GarviLio.Pro.Core.Suppliers;
using DorleRa.Documents;
using DorleRa.Shared.Grids;
using DorleRa.Shared.UserFeedback;
using DorleRa.Suppliers;
using System.Windows.Threading;
using DorleRa.Products;

namespace DorleRa.Purchases;

public partial class PurchasesView : UserControl, Shared.UnsavedChanges.IHasUnsavedChanges
{
    /// <summary>
    /// Holds the real lines plus one placeholder search row where typing starts a product search;
    /// the predicate tells DocumentEntryRows which entry is that search row.
    /// </summary>
    private readonly DocumentEntryRows<PurchaseEditorLine> _lines = new(line => line.IsSearchRow);
    private readonly PurchasesApiClient _purchasesApi;
    private readonly ProductsApiClient _productsApi;
    private readonly SettingsApiClient _settingsApi;
    private readonly SuppliersApiClient _suppliersApi;
    private readonly DocumentPdfApiClient _documentsApi;
    /// <summary>
    /// The current search row instance. It is replaced each time a product line takes its place, so
    /// code must reach it through this field rather than keep its own reference.
    /// </summary>
    private PurchaseEditorLine _searchLine = CreateSearchLine();
    /// <summary>
    /// Last product search results, already filtered to purchasable, active products; empty when
    /// the search text is blank.
    /// </summary>
    private IReadOnlyCollection<ProductListItem> _products = Array.Empty<ProductListItem>();
    /// <summary>
    /// Product picked in the results list or by scan, consumed and cleared by
    /// AddSelectedProductToLines; it falls back to the list selection when null.
    /// </summary>
    private ProductListItem? _selectedProduct;
    /// <summary>
    /// The text box that last raised a product search event, read in place of the search row text
    /// when set, so the search uses what is currently typed in the grid cell.
    /// </summary>
    private TextBox? _activeProductSearchBox;
    private readonly DispatcherTimer _productSearchDebounceTimer;
    private IReadOnlyCollection<SupplierListItem> _suppliers = Array.Empty<SupplierListItem>();
    private SupplierListItem? _selectedSupplier;
    /// <summary>
    /// These three flags are raised while the code itself writes a text box, so the matching
    /// TextChanged handlers skip the search, supplier refresh or recalculation that typing would
    /// trigger.
    /// </summary>
    private bool _suspendSearchRefresh;
    private bool _suspendSupplierRefresh;
    private bool _suspendPaidAmountTextChanged;
    /// <summary>
    /// Set once the Loaded handler finishes setting defaults; until then auto-save,
    /// HasUnsavedChanges and the public load methods stay inactive or defer their work.
    /// </summary>
    private bool _initialLoadCompleted;
    /// <summary>
    /// Requests made through the public load methods before the first Loaded pass are stored here
    /// and replayed by the Loaded handler once the defaults are in place.
    /// </summary>
    private long? _pendingPostedDocumentId;
    private PurchaseDocumentCorrectionResult? _pendingCorrectionDraft;
    /// <summary>
    /// Id of the document being corrected; sent with the receive request, saved in drafts and
    /// cleared by ResetEditor.
    /// </summary>
    private long? _correctionSourceDocumentId;
    /// <summary>
    /// Created on the first submit attempt and kept until a success or an API error clears it, so a
    /// retry after any other failure sends the same request id.
    /// </summary>
    private string? _submitClientRequestId;
    /// <summary>
    /// Rounding step passed to the calculation and validation services; replaced by the server tax
    /// defaults when those load with a positive value.
    /// </summary>
    private decimal _roundingPrecision = 0.01m;
    /// <summary>
    /// Snapshot of CurrentSignature at the last clean point. CurrentSignature always joins eleven
    /// fields with separators, so it is never empty; assigning an empty string therefore makes the
    /// form count as unsaved until the next snapshot.
    /// </summary>
    private string _cleanSignature = "";

    public PurchasesView(AuthSession session)
    {
        // The remaining setup needs the named controls, so the generated InitializeComponent call
        // must come first.
        InitializeComponent();
        GridEditing.Register(LinesGrid, null, EndLineEdit);
        var settings = AppSettings.Load();
        // Every API client is built from the same configured base URL and the session's access
        // token.
        _purchasesApi = new PurchasesApiClient(settings.Api.BaseUrl, session.AccessToken);
        _productsApi = new ProductsApiClient(settings.Api.BaseUrl, session.AccessToken);
        _settingsApi = new SettingsApiClient(settings.Api.BaseUrl, session.AccessToken);
        _suppliersApi = new SuppliersApiClient(settings.Api.BaseUrl, session.AccessToken);
        _documentsApi = new DocumentPdfApiClient(settings.Api.BaseUrl, session.AccessToken);
        _productSearchDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        // The tick stops the timer before searching, so one pause in typing produces exactly one
        // search.
        _productSearchDebounceTimer.Tick += async (_, _) => { _productSearchDebounceTimer.Stop(); await LoadProductsAsync(); };
        _draftAutoSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // Same pattern for drafts: AutoSaveDraft restarts this timer on each change, and the save
        // runs once after a full second without changes.
        _draftAutoSaveTimer.Tick += (_, _) => { _draftAutoSaveTimer.Stop(); ExecuteAutoSave(); };
        // The grid starts with only the search row, so the user can begin typing a product at
        // once.
        _lines.Add(_searchLine);
        LinesGrid.ItemsSource = _lines;
        // Any add, remove or replace in the line collection recomputes totals, and through
        // RecalculateDocument also schedules a draft save.
        _lines.CollectionChanged += (_, _) => RecalculateDocument();
        Loaded += PurchasesView_Loaded;
        // Auto-save on field changes
        NotesBox.TextChanged += (_, _) => AutoSaveDraft();
        InvoiceNumberBox.TextChanged += (_, _) => AutoSaveDraft();
        OrderDatePicker.SelectedDateChanged += (_, _) => AutoSaveDraft();
        // The control stays disabled until the Loaded handler finishes its asynchronous setup and
        // enables it again.
        IsEnabled = false;
    }

    /// <summary>
    /// Runs the one-time setup when the control first appears, then decides what content to show: a
    /// posted document, a correction draft or a recovered draft.
    /// </summary>
    private async void PurchasesView_Loaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire again when the control is re-added to the visual tree; this flag makes
        // the setup run only once.
        if (_initialLoadCompleted)
        {
            return;
        }

        // Defaults are set before anything loads: receipt type, today's date, paid status and cash
        // method.
        ReceiptTypeRadio.IsChecked = true;
        OrderDatePicker.SelectedDate = DateTime.Today;
        SelectPaymentStatus("paid");
        SelectPaymentMethod("cash");
        // Tax defaults load first so the rounding step and the invoice tax rate are known before
        // any lines are totalled.
        await LoadTaxDefaultsAsync();
        await LoadProductsAsync();
        await LoadSuppliersAsync();
        UpdateDocumentTypeUi();
        RecalculateDocument();
        // The snapshot is taken after the defaults are applied, so an untouched new form does not
        // count as having unsaved changes.
        _cleanSignature = CurrentSignature();
        // Raised only after the snapshot, so the AutoSaveDraft calls caused by the default
        // assignments above are all ignored.
        _initialLoadCompleted = true;
        // A pending posted document takes priority over a pending correction draft, and only when
        // neither exists is the user offered to recover a saved draft.
        if (_pendingPostedDocumentId is { } documentId)
        {
            await LoadPostedDocumentAsync(documentId);
        }
        else if (_pendingCorrectionDraft is not null)
        {
            await LoadCorrectionDraftAsync(_pendingCorrectionDraft);
        }
        else
        {
            // Load draft if exists — new document editor
            Shared.UnsavedChanges.DraftRecoveryService.PromptAndLoadDraft<PurchaseDraftDto>(
                Window.GetWindow(this), "purchase_order",
                ApplyDraft,
                () => ResetEditor(newDocument: true));
        }

        // Re-enables the control that the constructor disabled, whichever load path ran above.
        IsEnabled = true;
    }

    /// <summary>
    /// Reads the rounding step and default purchase VAT rate from settings; any failure falls back
    /// to a 0.01 step and a zero rate so the editor stays usable.
    /// </summary>
    private async Task LoadTaxDefaultsAsync()
    {
        try
        {
            var defaults = await _settingsApi.GetTaxDefaultsAsync();
            // A zero or negative precision from the server is replaced by 0.01. The "0.##" format
            // drops trailing zeros, so 20.00 shows as "20" and 7.50 as "7.5".
            _roundingPrecision = defaults.RoundingPrecision <= 0 ? 0.01m : defaults.RoundingPrecision;
            TaxRateBox.Text = defaults.DefaultPurchaseVatRate.ToString("0.##", CultureInfo.CurrentCulture);
        }
        catch
        {
            _roundingPrecision = 0.01m;
            TaxRateBox.Text = "0";
        }
    }

    /// <summary>
    /// Used only for posted documents; callers set _isReadOnly themselves, since ApplyEditability
    /// only changes the controls.
    /// </summary>
    private void ApplyPostedDocumentReadOnlyState() => ApplyEditability(false);

    private void ApplyEditableState() => ApplyEditability(true);

    /// <summary>
    /// Switches every input, the grid, its context menu items and the action buttons between
    /// editable and locked. The free line button is shown only when the form is editable and the
    /// type is Order.
    /// </summary>
    private void ApplyEditability(bool isEditable)
    {
        ReceiptTypeRadio.IsEnabled = isEditable;
        InvoiceTypeRadio.IsEnabled = isEditable;
        OrderTypeRadio.IsEnabled = isEditable;
        SupplierBox.IsReadOnly = !isEditable;
        InvoiceNumberBox.IsReadOnly = !isEditable;
        TaxRateBox.IsReadOnly = !isEditable;
        OrderDatePicker.IsEnabled = isEditable;
        NotesBox.IsReadOnly = !isEditable;
        LinesGrid.IsReadOnly = !isEditable;
        // The row context menu lives in the grid's resources, so its items are reached by key and
        // switched off along with the grid.
        foreach (var item in  ((ContextMenu)LinesGrid.Resources["PurchaseLineContextMenu"]).Items.OfType<MenuItem>())
        {
            item.IsEnabled = isEditable;
        }

        LinesHintText.Visibility = isEditable ? Visibility.Visible : Visibility.Collapsed;
        PaymentStatusBox.IsEnabled = isEditable;
        PaymentMethodBox.IsEnabled = isEditable;
        PaidAmountBox.IsReadOnly = !isEditable;
        NewSupplierButton.Visibility = isEditable ? Visibility.Visible : Visibility.Collapsed;
        NewProductButton.Visibility = isEditable ? Visibility.Visible : Visibility.Collapsed;
        FreeLineButton.Visibility = isEditable && CurrentDocumentType == PurchaseDocumentType.Order
            ? Visibility.Visible : Visibility.Collapsed;
        SubmitButton.Visibility = isEditable ? Visibility.Visible : Visibility.Collapsed;
        SubmitButton.IsEnabled = isEditable;
    }

    /// <summary>
    /// True while a posted document is displayed. Most handlers that change lines, suppliers or
    /// drafts check it first and return early.
    /// </summary>
    private bool _isReadOnly;

    /// <summary>
    /// Opens the product editor for a new product; after a successful save it reruns the current
    /// product search so the new product can be picked, then returns focus to the search row.
    /// </summary>
    private async void NewProductButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isReadOnly)
        {
            return;
        }

        var window = new ProductEditorWindow(_productsApi, null, false)
        {
            Owner = Window.GetWindow(this)
        };
        if (window.ShowDialog() == true)
        {
            await LoadProductsAsync();
            FocusProductSearchRow();
        }
    }

    /// <summary>
    /// Opens the supplier editor; after a save it refreshes the supplier list and selects the saved
    /// supplier by building a list item from the returned data.
    /// </summary>
    private async void NewSupplierButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isReadOnly)
        {
            return;
        }

        var window = new SupplierEditorWindow(_suppliersApi)
        {
            Owner = Window.GetWindow(this)
        };
        if (window.ShowDialog() != true || window.SavedSupplier is null)
        {
            return;
        }

        await LoadSuppliersAsync();
        SetSelectedSupplier(new SupplierListItem(
            window.SavedSupplier.Id,
            window.SavedSupplier.Code,
            window.SavedSupplier.Name,
            window.SavedSupplier.Phone,
            window.SavedSupplier.Email,
            window.SavedSupplier.Balance,
            window.SavedSupplier.IsActive,
            window.SavedSupplier.UpdatedAt));
    }

    /// <summary>
    /// Cancels the grid edit whenever EndLineEdit returns false, which with the current body never
    /// happens.
    /// </summary>
    private void LinesGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
        => e.Cancel = !EndLineEdit(GridEditContext.From(e));

    private bool EndLineEdit(GridEditContext context)
    {
        // Queued on the dispatcher so the totals are recomputed after the grid has written the
        // edited value back into the line.
        Dispatcher.BeginInvoke(new Action(RecalculateDocument));
        return true;
    }

    /// <summary>
    /// Context menu handler; the search row cannot be removed, so a selection on it does nothing.
    /// </summary>
    private void RemoveSelectedLineMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (LinesGrid.SelectedItem is PurchaseEditorLine line)
        {
            if (line.IsSearchRow)
            {
                return;
            }

            RemoveLine(line);
        }
    }

    /// <summary>
    /// A right click selects and focuses the row under the mouse first, so the context menu's
    /// remove command acts on that row rather than the previous selection.
    /// </summary>
    private void LinesGridRow_PreviewMouseRightButtonDown(object? sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is DataGridRow row)
        {
            row.IsSelected = true;
            LinesGrid.SelectedItem = row.Item;
            row.Focus();
        }
    }

    /// <summary>
    /// Removes a real line. Unsubscribing first stops the removed line from triggering further
    /// recalculations, and the removal itself recalculates through CollectionChanged.
    /// </summary>
    private void RemoveLine(PurchaseEditorLine line)
    {
        if (_isReadOnly || line.IsSearchRow)
        {
            return;
        }

        UnsubscribeLine(line);
        _lines.Remove(line);
        ClearFormMessage();
    }

    /// <summary>
    /// Turns the chosen product into a line. A product already on the document raises that line's
    /// quantity by one, for example from 2 to 3, instead of adding a second line.
    /// </summary>
    private void AddSelectedProductToLines()
    {
        if (_isReadOnly)
        {
            return;
        }

        // When nothing was chosen explicitly, the highlighted search result is used.
        _selectedProduct ??= ProductResultsList.SelectedItem as ProductListItem;
        if (_selectedProduct is null)
        {
            ShowFormError(Text("Purchases.SelectProduct"));
            return;
        }

        var existing = _lines.FirstOrDefault(x => !x.IsSearchRow && x.ProductId == _selectedProduct.Id);
        if (existing is not null)
        {
            // The quantity change goes through Line_PropertyChanged, which recalculates and, for
            // serial-tracked lines, clears the captured serials so they must be entered again.
            existing.Quantity += 1;
            ClearFormMessage();
            ResetProductSearch(focusSearch: false);
            FocusLineForEditing(existing, preferredColumnIndex: 3);

            // Serial-tracked products open the serial entry dialog; it is deferred
            // so it opens after the line has been focused.
            if (existing.IsSerialTracked)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    OpenTrackingEditor(existing);
                }));
            }

            return;
        }

        // Tax is applied only on invoices, and lot-tracked products get a suggested lot code that
        // the user can change in the lot dialog.
        var line = new PurchaseEditorLine
        {
            ProductId = _selectedProduct.Id,
            ProductSku = _selectedProduct.Sku,
            ProductName = _selectedProduct.Name,
            UnitCode = _selectedProduct.UnitCode,
            TrackByLot = _selectedProduct.TrackByLot,
            // Default to "none" when the product has no tracking mode configured.
            TrackingMode = string.IsNullOrWhiteSpace(_selectedProduct.TrackingMode) ? "none" : _selectedProduct.TrackingMode,
            Quantity = 1,
            UnitCost = _selectedProduct.PurchasePrice,
            SalePrice = _selectedProduct.SalePrice,
            TaxRate = CurrentDocumentType == PurchaseDocumentType.Invoice ? CurrentTaxRate : 0,
            LotCode = _selectedProduct.TrackByLot ? SuggestLotCode(_selectedProduct.Sku) : null,
            UnitsPerCarton = _selectedProduct.LastUnitsPerCarton
        };
        // Subscribing before the line enters the collection lets later edits to it recalculate
        // totals.
        SubscribeLine(line);
        // The new line takes the search row's place, and a fresh empty search row is created, so
        // the user can keep searching right away.
        ReplaceSearchRowWith(line);
        ClearFormMessage();
        HideProductSearch();
        _selectedProduct = null;
        _activeProductSearchBox = null;
        // Column 3 is the default editing target; FocusLineForEditing clamps it when the grid has
        // fewer columns.
        FocusLineForEditing(line, preferredColumnIndex: 3);

        // Serial-tracked products open the serial entry dialog right after the line is added.
        if (line.IsSerialTracked)
        {
            // Deferred like the existing-line case, so the serial dialog opens only after the new
            // line has been focused.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                OpenTrackingEditor(line);
            }));
        }
    }

    /// <summary>
    /// ReplaceEntry swaps the current search row for the new line and adds the next search row; the
    /// field is updated afterwards so it names the row that now exists.
    /// </summary>
    private void ReplaceSearchRowWith(PurchaseEditorLine line)
    {
        var nextSearch = CreateSearchLine();
        _lines.ReplaceEntry(_searchLine, line, nextSearch);
        _searchLine = nextSearch;
    }

    /// <summary>
    /// Adds a line with no product for manual entry, allowed only on purchase orders. It is
    /// appended with Add rather than placed where the search row stands, and editing starts in the
    /// first column.
    /// </summary>
    private void AddFreeLineButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_isReadOnly)
        {
            return;
        }

        if (CurrentDocumentType != PurchaseDocumentType.Order)
        {
            ShowFormError(Text("Purchases.FreeLineNotAllowed"));
            return;
        }

        var line = new PurchaseEditorLine
        {
            ProductId = null,
            ProductSku = "",
            ProductName = "",
            UnitCode = "pcs",
            TrackByLot = false,
            TrackingMode = "none",
            Quantity = 1,
            UnitCost = 0,
            SalePrice = 0,
            TaxRate = 0,
        };
        SubscribeLine(line);
        _lines.Add(line);
        FocusLineForEditing(line, 0);
        ClearFormMessage();
    }

    /// <summary>
    /// Each real line is subscribed exactly once when it is added and unsubscribed before removal;
    /// search rows are never subscribed.
    /// </summary>
    private void SubscribeLine(PurchaseEditorLine line) =>
        line.PropertyChanged += Line_PropertyChanged;

    private void UnsubscribeLine(PurchaseEditorLine line) =>
        line.PropertyChanged -= Line_PropertyChanged;

    /// <summary>
    /// Any property change on a subscribed line recomputes the document totals.
    /// </summary>
    private void Line_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Changing the quantity of a serial-tracked line discards the captured serials,
        // so they have to be entered again.
        if (sender is PurchaseEditorLine line
            && e.PropertyName == nameof(PurchaseEditorLine.Quantity)
            && line.IsSerialTracked)
        {
            // A new quantity no longer matches the captured serial count, so the serials are
            // discarded and the count is refreshed.
            line.SerialUnits.Clear();
            line.RefreshSerialUnitCount();
        }

        RecalculateDocument();
    }

    private void EditTrackingButton_Click(object? sender, RoutedEventArgs e)
    {
        // The button sits inside a grid row, so the line comes from its DataContext. Search rows
        // and lines without tracking are ignored.
        if (((FrameworkElement?)sender)?.DataContext is not PurchaseEditorLine line || !line.HasTracking || line.IsSearchRow)
        {
            return;
        }

        OpenTrackingEditor(line);
    }

    /// <summary>
    /// Opens the lot dialog for lot-tracked lines and then the serial dialog for serial-tracked
    /// lines. In read-only mode both dialogs open for viewing, and their results are never copied
    /// back.
    /// </summary>
    private void OpenTrackingEditor(PurchaseEditorLine line)
    {
        if (line.TrackByLot)
        {
            var lotWindow = new PurchaseLotTrackingWindow(line, _isReadOnly)
            {
                Owner = Window.GetWindow(this)
            };
            var lotResult = lotWindow.ShowDialog();
            // Cancelling the lot dialog also skips the serial dialog for this line.
            if (_isReadOnly || lotResult != true)
            {
                return;
            }

            line.LotCode = lotWindow.LotCode;
            line.SupplierLotCode = lotWindow.SupplierLotCode;
            line.ExpiresAt = lotWindow.ExpiresAt;
        }

        if (!line.IsSerialTracked)
        {
            ClearFormMessage();
            return;
        }

        // Serials are entered one per unit, so the quantity must be a positive whole number: 3
        // passes, while 2.5 or 0 shows an error. A posted document skips this check because it is
        // only viewed.
        if (!_isReadOnly && (line.Quantity <= 0 || line.Quantity != decimal.Truncate(line.Quantity)))
        {
            ShowFormError(Text("Purchases.SerialQuantityIntegerRequired"));
            return;
        }

        var window = new PurchaseSerialUnitsWindow(line, _isReadOnly)
        {
            Owner = Window.GetWindow(this)
        };
        var serialResult = window.ShowDialog();
        if (_isReadOnly || serialResult != true)
        {
            return;
        }

        // The dialog result replaces the old serials entirely; the count and serial-based pricing
        // are refreshed before totals are recomputed.
        line.SerialUnits.Clear();
        line.SerialUnits.AddRange(window.Result);
        line.RefreshSerialUnitCount();
        line.ApplySerialPricing();
        RecalculateDocument();
        ClearFormMessage();
    }

    /// <summary>
    /// Builds the lot suggestion from the SKU, a hyphen and the local time as year, month, day,
    /// hour and minute digits.
    /// </summary>
    private static string SuggestLotCode(string sku)
        => $"{sku}-{DateTime.Now:yyyyMMddHHmm}";

    /// <summary>
    /// Focus is deferred until the grid has generated the row. Nothing happens if the line has been
    /// removed in the meantime, and the column index is clamped, so a preferred column 3 in a
    /// three-column grid becomes 2.
    /// </summary>
    private void FocusLineForEditing(PurchaseEditorLine line, int preferredColumnIndex = 3)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!_lines.Contains(line) || LinesGrid.Columns.Count == 0)
            {
                return;
            }

            var columnIndex = Math.Max(0, Math.Min(preferredColumnIndex, LinesGrid.Columns.Count - 1));
            GridEditing.FocusCell(LinesGrid, line, LinesGrid.Columns[columnIndex]);
        }));
    }

    private void DocumentTypeRadio_Checked(object sender, RoutedEventArgs e)
    {
        UpdateDocumentTypeUi();
        RecalculateDocument();
    }

    /// <summary>
    /// Central refresh point, called by almost every edit. It computes totals through
    /// PurchaseCalculationService, writes them to the summary texts and schedules a draft save.
    /// </summary>
    private void RecalculateDocument()
    {
        var totals = PurchaseCalculationService.Recalculate(_lines, CurrentDocumentType, CurrentPaymentStatus, EnteredPaidAmount, _roundingPrecision);

        LineCountText.Text = totals.LineCount.ToString(CultureInfo.CurrentCulture);
        SubtotalText.Text = UiDisplayFormat.Amount(totals.Subtotal);
        TaxText.Text = UiDisplayFormat.Amount(totals.TaxAmount);
        TotalText.Text = UiDisplayFormat.Amount(totals.Total);
        RemainingText.Text = UiDisplayFormat.Amount(totals.RemainingAmount);
        // While the user is typing a partial payment, the box is not overwritten with the
        // normalized value; that happens when focus leaves it.
        if (!(CurrentPaymentStatus == "partial" && PaidAmountBox.IsKeyboardFocusWithin))
        {
            SetPaidAmountText(totals.PaidAmount);
        }

        LinesHintText.Text = totals.LineCount == 0 ? Text("Purchases.ProductSearchHelp") : Text("Purchases.EditLinesHelp");
        // Because nearly every change reaches here, this call is what keeps the draft timer
        // re-armed during editing.
        AutoSaveDraft();
    }

    /// <summary>
    /// Pushes the typed rate onto every entry, the search row included, but only for invoices;
    /// other types keep a zero rate.
    /// </summary>
    private void TaxRateBox_TextChanged(object? sender, TextChangedEventArgs e)
    {
        if (CurrentDocumentType != PurchaseDocumentType.Invoice)
        {
            return;
        }

        var taxRate = CurrentTaxRate;
        foreach (var line in _lines)
        {
            line.TaxRate = taxRate;
        }

        RecalculateDocument();
    }

    /// <summary>
    /// Adapts the form to the selected type. Invoices show the supplier reference and tax fields
    /// and apply the current rate; other types clear the reference and zero all line taxes. Orders
    /// force a pending status with nothing paid.
    /// </summary>
    private void UpdateDocumentTypeUi()
    {
        var isInvoice = CurrentDocumentType == PurchaseDocumentType.Invoice;
        var isOrder = CurrentDocumentType == PurchaseDocumentType.Order;
        SupplierReferenceLabel.Visibility = isInvoice ? Visibility.Visible : Visibility.Collapsed;
        InvoiceNumberBox.Visibility = isInvoice ? Visibility.Visible : Visibility.Collapsed;
        SupplierReferencePanel.Visibility = isInvoice ? Visibility.Visible : Visibility.Collapsed;
        TaxRatePanel.Visibility = isInvoice ? Visibility.Visible : Visibility.Collapsed;
        LineTaxRateColumn.Visibility = isInvoice ? Visibility.Visible : Visibility.Collapsed;
        FreeLineButton.Visibility = isOrder ? Visibility.Visible : Visibility.Collapsed;
        if (!isInvoice)
        {
            InvoiceNumberBox.Clear();
            foreach (var line in _lines)
            {
                line.TaxRate = 0;
            }
        }
        else
        {
            var taxRate = CurrentTaxRate;
            foreach (var line in _lines)
            {
                line.TaxRate = taxRate;
            }
        }

        if (isOrder)
        {
            SelectPaymentStatus("pending");
            SetPaidAmountText(0);
        }

        // Orders cannot change payment status; ApplyEditability may switch this again for a posted
        // document.
        PaymentStatusBox.IsEnabled = !isOrder;

        // UpdatePaymentUi ends by recalculating, so callers get fresh totals after a type change.
        UpdatePaymentUi();
    }

    /// <summary>
    /// Clamps the typed rate to 0 through 100, so "150" gives 100 and "-5" gives 0; unreadable text
    /// gives 0.
    /// </summary>
    private decimal CurrentTaxRate
        => UiNumberParser.TryReadDecimal(TaxRateBox.Text, out var taxRate)
            ? Math.Max(0, Math.Min(100, taxRate))
            : 0;

    private void PaymentSelection_Changed(object? sender, SelectionChangedEventArgs e)
    {
        PaymentFields_Changed(sender, e);
    }

    private void PaymentFields_Changed(object? sender, RoutedEventArgs e)
    {
        UpdatePaymentUi();
    }

    private void PaidAmountBox_TextChanged(object? sender, TextChangedEventArgs e)
    {
        if (_suspendPaidAmountTextChanged)
        {
            return;
        }

        RecalculateDocument();
    }

    /// <summary>
    /// Shows or hides the payment controls for the current status and type; only a partial payment
    /// on a non-order shows the paid amount box. A pending non-order is reset to cash, so the
    /// method is already set when status moves on.
    /// </summary>
    private void UpdatePaymentUi()
    {
        var isPending = CurrentPaymentStatus == "pending" || CurrentDocumentType == PurchaseDocumentType.Order;
        var isPartial = CurrentPaymentStatus == "partial" && CurrentDocumentType != PurchaseDocumentType.Order;
        PaymentMethodBox.IsEnabled = !isPending && CurrentDocumentType != PurchaseDocumentType.Order;
        PaidAmountBox.IsEnabled = isPartial;
        PaidAmountLabel.Visibility = isPartial ? Visibility.Visible : Visibility.Collapsed;
        PaidAmountBox.Visibility = isPartial ? Visibility.Visible : Visibility.Collapsed;
        if (isPending && CurrentDocumentType != PurchaseDocumentType.Order)
        {
            SelectPaymentMethod("cash");
        }

        RecalculateDocument();
    }

    /// <summary>
    /// Reads the status from the selected item's Tag, falling back to "pending" when nothing is
    /// selected.
    /// </summary>
    private string CurrentPaymentStatus => (PaymentStatusBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "pending";

    /// <summary>
    /// No method is sent for pending payments or orders; otherwise the selected tag is used,
    /// defaulting to "cash".
    /// </summary>
    private string? CurrentPaymentMethod
        => CurrentPaymentStatus == "pending" || CurrentDocumentType == PurchaseDocumentType.Order
            ? null
            : (PaymentMethodBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "cash";

    /// <summary>
    /// The amount actually submitted: the entered amount normalized by the calculation service
    /// against the current total for the status and type.
    /// </summary>
    private decimal CurrentPaidAmount
    {
        get
        {
            var total = PurchaseCalculationService.CalculateTotal(_lines, CurrentDocumentType, _roundingPrecision);
            return PurchaseCalculationService.NormalizePaidAmount(CurrentDocumentType, CurrentPaymentStatus, EnteredPaidAmount, total);
        }
    }

    /// <summary>
    /// Raw amount from the box: zero for orders, pending status, blank or unreadable text, with
    /// negative input raised to zero.
    /// </summary>
    private decimal EnteredPaidAmount
    {
        get
        {
            if (CurrentDocumentType == PurchaseDocumentType.Order || CurrentPaymentStatus == "pending")
            {
                return 0;
            }

            var text = PaidAmountBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(text))
            {
                return 0;
            }

            return UiNumberParser.TryReadDecimal(text, out var amount)
                ? Math.Max(0, amount)
                : 0;
        }
    }

    /// <summary>
    /// When focus leaves a partial payment, the box is rewritten with the normalized amount that
    /// will be submitted.
    /// </summary>
    private void PaidAmountBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (CurrentPaymentStatus == "partial")
        {
            SetPaidAmountText(CurrentPaidAmount);
        }
    }

    /// <summary>
    /// Writes only when the formatted text differs and suppresses the TextChanged handler
    /// meanwhile, because that handler calls RecalculateDocument, which calls this method again.
    /// </summary>
    private void SetPaidAmountText(decimal amount)
    {
        var formatted = UiDisplayFormat.Amount(amount);
        if (!string.Equals(PaidAmountBox.Text, formatted, StringComparison.Ordinal))
        {
            try
            {
                _suspendPaidAmountTextChanged = true;
                PaidAmountBox.Text = formatted;
            }
            finally
            {
                _suspendPaidAmountTextChanged = false;
            }
        }
    }

    /// <summary>
    /// Matches the item Tag case-insensitively; an unknown status leaves the current selection
    /// unchanged.
    /// </summary>
    private void SelectPaymentStatus(string status)
    {
        foreach (ComboBoxItem item in PaymentStatusBox.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(item.Tag?.ToString(), status, StringComparison.OrdinalIgnoreCase))
            {
                PaymentStatusBox.SelectedItem = item;
                return;
            }
        }
    }

    private void SelectPaymentMethod(string method)
    {
        foreach (ComboBoxItem item in PaymentMethodBox.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(item.Tag?.ToString(), method, StringComparison.OrdinalIgnoreCase))
            {
                PaymentMethodBox.SelectedItem = item;
                return;
            }
        }
    }

    /// <summary>
    /// Searches products for the text in the active cell, or the search row text when no cell is
    /// active. Blank text clears and hides the results; otherwise only purchasable, active products
    /// are listed, and the first one is selected.
    /// </summary>
    private async Task LoadProductsAsync()
    {
        if (_isReadOnly || _suspendSearchRefresh)
        {
            return;
        }

        var searchText = _activeProductSearchBox?.Text ?? _searchLine.ProductSearchText;
        if (string.IsNullOrWhiteSpace(searchText))
        {
            _products = Array.Empty<ProductListItem>();
            ProductResultsList.ItemsSource = _products;
            ProductSearchResultsBorder.Visibility = Visibility.Collapsed;
            return;
        }

        var products = await _productsApi.SearchAsync(searchText, includeInactive: false);
        _products = products.Where(x => x.CanBePurchased && x.IsActive).ToArray();
        ProductResultsList.ItemsSource = _products;
        ProductSearchResultsBorder.Visibility = _products.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        if (ProductSearchResultsBorder.Visibility == Visibility.Visible && ProductResultsList.Items.Count > 0)
        {
            // The results popup is positioned under the cell being typed in, which is why the
            // active text box is tracked.
            Shared.LookupResultsPlacement.PositionBelow(ProductSearchResultsBorder, _activeProductSearchBox);
            ProductResultsList.SelectedIndex = 0;
            ScrollSelectionIntoView(ProductResultsList);
        }
    }

    /// <summary>
    /// Loads suppliers matching the box text; the list is shown only for non-blank text with at
    /// least one match, and its first entry is preselected.
    /// </summary>
    private async Task LoadSuppliersAsync()
    {
        if (_isReadOnly || _suspendSupplierRefresh)
        {
            return;
        }

        _suppliers = await _suppliersApi.SearchAsync(SupplierBox.Text);
        SupplierResultsList.ItemsSource = _suppliers;
        SupplierResultsBorder.Visibility = string.IsNullOrWhiteSpace(SupplierBox.Text) || _suppliers.Count == 0
            ? Visibility.Collapsed
            : Visibility.Visible;
        if (SupplierResultsBorder.Visibility == Visibility.Visible && SupplierResultsList.Items.Count > 0)
        {
            SupplierResultsList.SelectedIndex = 0;
            ScrollSelectionIntoView(SupplierResultsList);
        }
    }

    /// <summary>
    /// Remembers which cell is being typed in and drops any previous pick, since the results are
    /// about to change.
    /// </summary>
    private void ProductSearchBox_TextChanged(object? sender, TextChangedEventArgs e)
    {
        if (_suspendSearchRefresh)
        {
            return;
        }

        _activeProductSearchBox = sender as TextBox;
        _selectedProduct = null;
        // Debounce: wait 250ms of idle typing before running the search. Re-arm the
        // timer on every keystroke so a continuous stream of input never fires a search
        // mid-typing — the search runs once, after the user pauses.
        _productSearchDebounceTimer.Stop();
        _productSearchDebounceTimer.Start();
    }

    /// <summary>
    /// Editing the supplier text invalidates the chosen supplier until one is picked again from the
    /// list.
    /// </summary>
    private async void SupplierBox_TextChanged(object? sender, TextChangedEventArgs e)
    {
        if (_suspendSupplierRefresh)
        {
            return;
        }

        _selectedSupplier = null;
        await LoadSuppliersAsync();
    }

    /// <summary>
    /// Keyboard handling inside the search cell: Enter closes the results, F4 adds a scanned or
    /// selected product, and Up or Down move through the results.
    /// </summary>
    private async void ProductSearchBox_KeyDown(object? sender, KeyEventArgs e)
    {
        _activeProductSearchBox = sender as TextBox;
        if (e.Key == Key.Enter)
        {
            // Close the result list; the line stays in edit.
            HideProductSearch();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.F4)
        {
            await AddBarcodeOrSelectedProductAsync();
            e.Handled = true;
            return;
        }

        // Arrow keys have no effect without results, so they keep their normal behaviour in the
        // cell.
        if (ProductResultsList.Items.Count == 0)
        {
            return;
        }

        if (e.Key == Key.Down)
        {
            MoveProductSelection(1);
            e.Handled = true;
        }
        else if (e.Key == Key.Up)
        {
            MoveProductSelection(-1);
            e.Handled = true;
        }
    }

    /// <summary>
    /// F4 path: the typed text is first resolved as a scan code, and only when nothing matches does
    /// the highlighted search result get added.
    /// </summary>
    private async Task AddBarcodeOrSelectedProductAsync()
    {
        if (_isReadOnly)
        {
            return;
        }

        var searchText = (_activeProductSearchBox?.Text ?? _searchLine.ProductSearchText).Trim();
        if (!string.IsNullOrWhiteSpace(searchText))
        {
            // Inactive products are included in the lookup so a scanned inactive product produces
            // a clear error instead of falling through to the list selection.
            var match = await _productsApi.ResolveScanAsync(searchText, includeInactive: true);
            if (match is not null)
            {
                if (!match.Product.CanBePurchased || !match.Product.IsActive)
                {
                    ShowFormError(Text("Purchases.ProductNotPurchasable"));
                    return;
                }

                _selectedProduct = match.Product;
                AddSelectedProductToLines();
                return;
            }
        }

        _selectedProduct ??= ProductResultsList.SelectedItem as ProductListItem;
        AddSelectedProductToLines();
    }

    /// <summary>
    /// Same keys as the product cell, except F4 picks the highlighted supplier instead of adding a
    /// product.
    /// </summary>
    private void SupplierBox_KeyDown(object? sender, KeyEventArgs e)
    {
        if (SupplierResultsList.Items.Count == 0)
        {
            return;
        }

        if (e.Key == Key.Down)
        {
            MoveSupplierSelection(1);
            e.Handled = true;
        }
        else if (e.Key == Key.Up)
        {
            MoveSupplierSelection(-1);
            e.Handled = true;
        }
        else if (e.Key == Key.F4)
        {
            SelectCurrentSupplier();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            HideSupplierSearch();
            e.Handled = true;
        }
    }

    private void ProductResultsList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (ProductResultsList.SelectedItem is ProductListItem product)
        {
            _selectedProduct = product;
        }
    }

    private void SupplierResultsList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (SupplierResultsList.SelectedItem is SupplierListItem supplier)
        {
            _selectedSupplier = supplier;
        }
    }

    /// <summary>
    /// A click on a result adds that product immediately.
    /// </summary>
    private void ProductResultsList_PreviewMouseLeftButtonUp(object? sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (TryGetClickedListItem<ProductListItem>(ProductResultsList, e, out var product))
        {
            _selectedProduct = product;
            AddSelectedProductToLines();
            e.Handled = true;
        }
    }

    private void SupplierResultsList_PreviewMouseLeftButtonUp(object? sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (TryGetClickedListItem<SupplierListItem>(SupplierResultsList, e, out var supplier))
        {
            _selectedSupplier = supplier;
        }

        // Runs even when the click was not on an item, in which case the current pick or the
        // highlighted supplier is used.
        SelectCurrentSupplier();
        e.Handled = true;
    }

    /// <summary>
    /// Keys pressed while the results list has focus; Enter closes the list and returns focus to
    /// the cell being edited.
    /// </summary>
    private void ProductResultsList_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Down)
        {
            MoveProductSelection(1);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Up)
        {
            MoveProductSelection(-1);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.F4)
        {
            AddSelectedProductToLines();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Enter)
        {
            HideProductSearch();
            _activeProductSearchBox?.Focus();
            e.Handled = true;
        }
    }

    private void SupplierResultsList_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Down)
        {
            MoveSupplierSelection(1);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Up)
        {
            MoveSupplierSelection(-1);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.F4)
        {
            SelectCurrentSupplier();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Enter)
        {
            HideSupplierSearch();
            SupplierBox.Focus();
            e.Handled = true;
        }
    }

    /// <summary>
    /// With no selection, Down goes to the first result and Up to the last. Otherwise the index is
    /// clamped without wrapping, so with five results at index 4, Down stays at 4.
    /// </summary>
    private void MoveProductSelection(int step)
    {
        if (ProductResultsList.Items.Count == 0)
        {
            return;
        }

        var index = ProductResultsList.SelectedIndex;
        index = index < 0
            ? step > 0 ? 0 : ProductResultsList.Items.Count - 1
            : Math.Max(0, Math.Min(ProductResultsList.Items.Count - 1, index + step));
        ProductResultsList.SelectedIndex = index;
        ScrollSelectionIntoView(ProductResultsList);
    }

    private void MoveSupplierSelection(int step)
    {
        if (SupplierResultsList.Items.Count == 0)
        {
            return;
        }

        var index = SupplierResultsList.SelectedIndex;
        index = index < 0
            ? step > 0 ? 0 : SupplierResultsList.Items.Count - 1
            : Math.Max(0, Math.Min(SupplierResultsList.Items.Count - 1, index + step));
        SupplierResultsList.SelectedIndex = index;
        ScrollSelectionIntoView(SupplierResultsList);
    }

    /// <summary>
    /// Layout is updated first so the item containers exist before scrolling to the selection.
    /// </summary>
    private static void ScrollSelectionIntoView(ListBox listBox)
    {
        if (listBox.SelectedItem is null)
        {
            return;
        }

        listBox.UpdateLayout();
        listBox.ScrollIntoView(listBox.SelectedItem);
    }

    private void ResetProductSearch()
    {
        ResetProductSearch(focusSearch: true);
    }

    /// <summary>
    /// Clears the search text with refresh suppressed, so clearing does not start the debounced
    /// search, then hides the results and optionally refocuses the search row.
    /// </summary>
    private void ResetProductSearch(bool focusSearch)
    {
        _suspendSearchRefresh = true;
        _searchLine.ProductSearchText = "";
        _activeProductSearchBox?.Clear();
        _suspendSearchRefresh = false;
        HideProductSearch();
        if (focusSearch)
        {
            FocusProductSearchRow();
        }
    }

    /// <summary>
    /// Clears both the list selection and the picked product, so a later F4 cannot add a stale
    /// result.
    /// </summary>
    private void HideProductSearch()
    {
        ProductResultsList.SelectedItem = null;
        ProductSearchResultsBorder.Visibility = Visibility.Collapsed;
        _selectedProduct = null;
    }

    /// <summary>
    /// Column 1 is the search cell of the search row, so the grid needs at least two columns. The
    /// call is deferred until the grid has updated.
    /// </summary>
    private void FocusProductSearchRow()
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_isReadOnly || !_lines.Contains(_searchLine) || LinesGrid.Columns.Count < 2)
            {
                return;
            }

            GridEditing.FocusCell(LinesGrid, _searchLine, LinesGrid.Columns[1]);
        }));
    }

    private void HideSupplierSearch()
    {
        SupplierResultsList.SelectedItem = null;
        SupplierResultsBorder.Visibility = Visibility.Collapsed;
    }

    private void SelectCurrentSupplier()
    {
        if (_isReadOnly)
        {
            return;
        }

        // Keeps an explicit pick and otherwise takes the highlighted supplier; with neither,
        // nothing changes.
        _selectedSupplier ??= SupplierResultsList.SelectedItem as SupplierListItem;
        if (_selectedSupplier is not null)
        {
            SetSelectedSupplier(_selectedSupplier);
        }
    }

    /// <summary>
    /// Writes the supplier's name with refresh suppressed, so SupplierBox_TextChanged neither
    /// clears the pick nor reruns the search.
    /// </summary>
    private void SetSelectedSupplier(SupplierListItem supplier)
    {
        _selectedSupplier = supplier;
        try
        {
            _suspendSupplierRefresh = true;
            SupplierBox.Text = supplier.Name;
        }
        finally
        {
            _suspendSupplierRefresh = false;
        }
        HideSupplierSearch();
        ClearFormMessage();
        FocusAfterSupplierSelection();
    }

    /// <summary>
    /// After a supplier is chosen, an invoice without a supplier reference moves focus to that box;
    /// every other case moves on to the product search row.
    /// </summary>
    private void FocusAfterSupplierSelection()
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (CurrentDocumentType == PurchaseDocumentType.Invoice && string.IsNullOrWhiteSpace(InvoiceNumberBox.Text))
            {
                InvoiceNumberBox.Focus();
                return;
            }

            FocusProductSearchRow();
        }));
    }

    /// <summary>
    /// Walks up the visual tree from the clicked element to the nearest ListBoxItem and selects its
    /// data. It stops at the first item found, and returns false for clicks on empty space or on
    /// data of another type.
    /// </summary>
    private static bool TryGetClickedListItem<T>(ListBox listBox, MouseButtonEventArgs e, out T? item)
    {
        for (System.Windows.DependencyObject? source = e.OriginalSource as System.Windows.DependencyObject;
             source is not null;
             source = System.Windows.Media.VisualTreeHelper.GetParent(source))
        {
            if (source is ListBoxItem listBoxItem)
            {
                listBox.SelectedItem = listBoxItem.DataContext;
                if (listBoxItem.DataContext is T found)
                {
                    item = found;
                    return true;
                }

                break;
            }
        }

        item = default;
        return false;
    }

    /// <summary>
    /// Submits the document. Pending grid edits are committed first, then the form is validated; on
    /// success the editor resets and printing is offered.
    /// </summary>
    private async void ReceiveButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isReadOnly)
        {
            return;
        }

        // Both the cell edit and the row edit must commit; if either fails, nothing is submitted
        // and the grid keeps its edit state.
        if (!GridEditing.Commit(LinesGrid, DataGridEditingUnit.Cell, exitEditingMode: true)
            || !GridEditing.Commit(LinesGrid, DataGridEditingUnit.Row, exitEditingMode: true))
        {
            return;
        }

        ClearFormMessage();
        var submitButton = sender as UIElement;
        // Validation sees only real lines and returns a text key, which is shown through Text when
        // it is not null.
        var validationError = PurchaseValidationService.ValidateDocument(
            CurrentDocumentType,
            _selectedSupplier?.Id,
            SupplierBox.Text,
            InvoiceNumberBox.Text,
            CurrentPaymentStatus,
            CurrentPaymentMethod,
            CurrentPaidAmount,
            _lines.Where(x => !x.IsSearchRow).ToArray(),
            _roundingPrecision);
        if (validationError is not null)
        {
            ShowFormError(Text(validationError));
            return;
        }

        try
        {
            _submitClientRequestId ??= Guid.NewGuid().ToString("N");
            if (submitButton is not null)
            {
                // The button is disabled while the request runs to block a second submit, and the
                // finally block re-enables it on every path.
                submitButton.IsEnabled = false;
            }

            var result = await _purchasesApi.ReceiveAsync(CreateRequest(_submitClientRequestId));
            _submitClientRequestId = null;
            ResetAfterSubmit();
            await HandlePostPrintActionAsync(result.DocumentId, result.OfficialNumber);
        }
        catch (PurchasesApiException exception)
        {
            // An API error clears the request id, so the next attempt is a new request; other
            // failures keep it for a retry.
            _submitClientRequestId = null;
            ShowFormError(ApiErrorMapper.ToMessage(exception.Code, "Purchases.ReceiveFailed"));
        }
        catch
        {
            ShowFormError(Text("Purchases.ReceiveFailed"));
        }
        finally
        {
            if (submitButton is not null)
            {
                submitButton.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Asks whether to print or preview the posted document and reports the outcome. Any other
    /// answer does nothing, and print or preview failures show an error without undoing the post.
    /// </summary>
    private async Task HandlePostPrintActionAsync(long documentId, string? officialNumber)
    {
        var action = DocumentPostPrintPrompt.Ask(officialNumber);
        try
        {
            switch (action)
            {
                case DocumentPostPrintAction.Print:
                    var printResult = await DocumentPdfFileActions.PrintAsync(_documentsApi, documentId);
                    if (printResult.SentToPrinter)
                    {
                        ShowFormSuccess(Text("Documents.PrintSent"));
                    }
                    else
                    {
                        // A print that did not reach the printer is reported as a warning, not an
                        // error.
                        ShowFormWarning(Text("Documents.PrintPreviewFallback"));
                    }
                    break;
                case DocumentPostPrintAction.Preview:
                    var preview = await DocumentPdfFileActions.PreviewAsync(_documentsApi, documentId);
                    if (preview.PreviewOpened)
                    {
                        ShowFormSuccess(Text("Documents.PdfOpened"));
                    }
                    else
                    {
                        ShowFormWarning(string.Format(Text("Documents.PdfSavedPreviewFailed"), preview.Path));
                    }
                    break;
            }
        }
        catch (DocumentPdfApiException exception)
        {
            ShowFormError(ApiErrorMapper.ToMessage(exception.Code, "Documents.PrintFailed"));
        }
        catch
        {
            ShowFormError(Text("Documents.PrintFailed"));
        }
    }

    /// <summary>
    /// Builds the receive request from the current form, leaving out the search row. Blank texts
    /// become null, dates are sent as local midnight with that date's UTC offset, and carton values
    /// are sent only for lines with cartons.
    /// </summary>
    private PurchaseOrderCreateRequest CreateRequest(string clientRequestId) =>
        new(
            clientRequestId,
            CurrentDocumentTypeCode,
            _selectedSupplier?.Id,
            SupplierBox.Text.Trim(),
            string.IsNullOrWhiteSpace(InvoiceNumberBox.Text) ? null : InvoiceNumberBox.Text.Trim(),
            OrderDatePicker.SelectedDate is { } orderDate
                ? new DateTimeOffset(orderDate.Date, TimeZoneInfo.Local.GetUtcOffset(orderDate.Date))
                : DateTimeOffset.Now,
            CurrentPaymentStatus,
            CurrentPaymentMethod,
            CurrentPaidAmount,
            string.IsNullOrWhiteSpace(NotesBox.Text) ? null : NotesBox.Text.Trim(),
            _lines.Where(x => !x.IsSearchRow).Select(x => new PurchaseOrderLineCreateRequest(
                x.ProductId,
                x.ProductSku.Trim(),
                x.ProductName.Trim(),
                x.UnitCode.Trim(),
                x.Quantity,
                x.UnitCost,
                x.SalePrice,
                x.DiscountPercent,
                x.TaxRate,
                null,
                string.IsNullOrWhiteSpace(x.LotCode) ? null : x.LotCode.Trim(),
                string.IsNullOrWhiteSpace(x.SupplierLotCode) ? null : x.SupplierLotCode.Trim(),
                x.ExpiresAt is { } lotExpiresAt ? new DateTimeOffset(lotExpiresAt.Date, TimeZoneInfo.Local.GetUtcOffset(lotExpiresAt.Date)) : null,
                null,
                x.SerialUnits.Select(s => new PurchaseLineSerialCreateRequest(s.Imei, s.SerialNumber, s.ConditionCode, s.ConditionNotes, s.PurchasePrice, s.PlannedSalePrice, s.Notes)).ToArray(),
                x.DiscountMode, x.DiscountValue,
                x.HasCarton ? x.CartonsCount : null,
                x.HasCarton ? x.UnitsPerCarton : null)).ToArray(),
            _correctionSourceDocumentId);

    /// <summary>
    /// Resets the editor after a successful submit and marks it clean, which also deletes the saved
    /// draft.
    /// </summary>
    private void ResetAfterSubmit()
    {
        ResetEditor();
        ShowFormSuccess(Text("Purchases.Received"));
        MarkClean();
    }

    /// <summary>
    /// Clears all lines and fields back to defaults. The document type changes back to receipt only
    /// when newDocument is true, and payment goes back to paid by cash.
    /// </summary>
    private void ResetEditor(bool newDocument = false)
    {
        // Search rows were never subscribed, so only real lines are unsubscribed before clearing.
        foreach (var line in _lines.Where(x => !x.IsSearchRow).ToArray())
        {
            UnsubscribeLine(line);
        }

        _lines.Clear();
        _searchLine = CreateSearchLine();
        _lines.Add(_searchLine);
        _selectedSupplier = null;
        SupplierBox.Clear();
        InvoiceNumberBox.Clear();
        NotesBox.Clear();
        OrderDatePicker.SelectedDate = DateTime.Today;
        if (newDocument)
        {
            ReceiptTypeRadio.IsChecked = true;
        }
        SelectPaymentStatus("paid");
        SelectPaymentMethod("cash");
        SetPaidAmountText(0);
        _correctionSourceDocumentId = null;
        ClearFormMessage();
        ResetProductSearch();
        RecalculateDocument();
        // RecalculateDocument just re-armed the draft timer, so both timers are stopped afterwards
        // to keep the reset form from being saved as a draft.
        _draftAutoSaveTimer.Stop();
        _productSearchDebounceTimer.Stop();
        // IMPORTANT: reset the snapshot AFTER all programmatic field changes to avoid stale signature.
        _cleanSignature = CurrentSignature();
    }

    // ---------------------------------------------------------------- Unsaved changes

    public bool HasUnsavedChanges => _initialLoadCompleted && !_isReadOnly && CurrentSignature() != _cleanSignature;

    /// <summary>
    /// Makes the current form the clean baseline and removes any stored draft.
    /// </summary>
    private void MarkClean()
    {
        _cleanSignature = CurrentSignature();
        Shared.UnsavedChanges.DraftRecoveryService.DeleteDraft("purchase_order");
    }

    /// <summary>
    /// Re-armed by AutoSaveDraft, and its tick calls ExecuteAutoSave.
    /// </summary>
    private readonly DispatcherTimer _draftAutoSaveTimer;

    /// <summary>
    /// Restarts the one-second timer, so the draft is written only after changes stop; it is
    /// ignored before the first load completes and for posted documents.
    /// </summary>
    private void AutoSaveDraft()
    {
        if (!_initialLoadCompleted || _isReadOnly)
            return;

        _draftAutoSaveTimer.Stop();
        _draftAutoSaveTimer.Start();
    }

    /// <summary>
    /// Writes the full form, including serials, as a draft when it has unsaved changes, and deletes
    /// the draft otherwise. Exceptions from saving are swallowed, so auto-save never interrupts
    /// editing.
    /// </summary>
    private void ExecuteAutoSave()
    {
        if (!_initialLoadCompleted || _isReadOnly)
            return;

        try
        {
            if (HasUnsavedChanges)
            {
                Shared.UnsavedChanges.DraftRecoveryService.SaveDraft("purchase_order", new PurchaseDraftDto
                {
                    DocumentTypeCode = CurrentDocumentTypeCode,
                    SupplierId = _selectedSupplier?.Id,
                    SupplierName = _selectedSupplier?.Name ?? SupplierBox.Text,
                    SupplierInvoiceReference = InvoiceNumberBox.Text,
                    OrderDate = OrderDatePicker.SelectedDate ?? DateTime.Today,
                    Notes = NotesBox.Text,
                    PaymentStatus = CurrentPaymentStatus,
                    PaymentMethod = CurrentPaymentMethod,
                    PaidAmount = CurrentPaidAmount,
                    TaxRate = CurrentTaxRate,
                    CorrectionSourceDocumentId = _correctionSourceDocumentId,
                    Lines = _lines.Where(x => !x.IsSearchRow).Select(x => new PurchaseDraftLineDto
                    {
                        ProductId = x.ProductId,
                        ProductSku = x.ProductSku,
                        ProductName = x.ProductName,
                        UnitCode = x.UnitCode,
                        TrackByLot = x.TrackByLot,
                        TrackingMode = x.TrackingMode,
                        Quantity = x.Quantity,
                        UnitCost = x.UnitCost,
                        SalePrice = x.SalePrice,
                        DiscountPercent = x.DiscountPercent,
                        TaxRate = x.TaxRate,
                        LotCode = x.LotCode,
                        SupplierLotCode = x.SupplierLotCode,
                        ExpiresAt = x.ExpiresAt,
                        CartonsCount = x.CartonsCount,
                        UnitsPerCarton = x.UnitsPerCarton,
                        SerialUnits = x.SerialUnits.Select(s => new PurchaseDraftSerialUnitDto
                        {
                            Imei = s.Imei,
                            SerialNumber = s.SerialNumber,
                            ConditionCode = s.ConditionCode,
                            ConditionNotes = s.ConditionNotes,
                            PurchasePrice = s.PurchasePrice,
                            PlannedSalePrice = s.PlannedSalePrice,
                            Notes = s.Notes,
                        }).ToList(),
                    }).ToList(),
                });
            }
            else
            {
                Shared.UnsavedChanges.DraftRecoveryService.DeleteDraft("purchase_order");
            }
        }
        catch { }
    }

    /// <summary>
    /// Restores a recovered draft. The supplier is rebuilt from its id and name alone, lines and
    /// serials are recreated and subscribed, and a fresh search row is appended last. The empty
    /// clean signature keeps the recovered form counted as unsaved.
    /// </summary>
    private void ApplyDraft(PurchaseDraftDto draft)
    {
        // Document type
        if (draft.DocumentTypeCode == "purchase_invoice")
            InvoiceTypeRadio.IsChecked = true;
        else if (draft.DocumentTypeCode == "purchase_order")
            OrderTypeRadio.IsChecked = true;
        else
            ReceiptTypeRadio.IsChecked = true;

        // The placeholder supplier carries only the id and name from the draft; the other fields
        // are filled with fixed values.
        _selectedSupplier = draft.SupplierId != null
            ? new SupplierListItem((long)draft.SupplierId, "", draft.SupplierName, null, null, 0, true, DateTimeOffset.Now)
            : null;
        // Suppression keeps the supplier text change from clearing the restored supplier or
        // starting a search.
        try { _suspendSupplierRefresh = true; SupplierBox.Text = draft.SupplierName; }
        finally { _suspendSupplierRefresh = false; }
        InvoiceNumberBox.Text = draft.SupplierInvoiceReference;
        NotesBox.Text = draft.Notes;
        OrderDatePicker.SelectedDate = draft.OrderDate;
        SelectPaymentStatus(draft.PaymentStatus);
        if (!string.IsNullOrWhiteSpace(draft.PaymentMethod)) SelectPaymentMethod(draft.PaymentMethod);
        SetPaidAmountText(draft.PaidAmount);
        TaxRateBox.Text = draft.TaxRate.ToString("0.##", CultureInfo.CurrentCulture);

        // Lines
        foreach (var existing in _lines.Where(x => !x.IsSearchRow).ToArray()) UnsubscribeLine(existing);
        _lines.Clear();
        foreach (var draftLine in draft.Lines)
        {
            var line = new PurchaseEditorLine
            {
                ProductId = draftLine.ProductId,
                ProductSku = draftLine.ProductSku,
                ProductName = draftLine.ProductName,
                UnitCode = draftLine.UnitCode,
                TrackByLot = draftLine.TrackByLot,
                TrackingMode = draftLine.TrackingMode,
                Quantity = draftLine.Quantity,
                UnitCost = draftLine.UnitCost,
                SalePrice = draftLine.SalePrice,
                DiscountPercent = draftLine.DiscountPercent,
                TaxRate = draftLine.TaxRate,
                LotCode = draftLine.LotCode,
                SupplierLotCode = draftLine.SupplierLotCode,
                ExpiresAt = draftLine.ExpiresAt,
                CartonsCount = draftLine.CartonsCount,
                UnitsPerCarton = draftLine.UnitsPerCarton,
            };
            foreach (var ds in draftLine.SerialUnits)
            {
                line.SerialUnits.Add(new PurchaseEditorSerialUnit
                {
                    Imei = ds.Imei, SerialNumber = ds.SerialNumber, ConditionCode = ds.ConditionCode,
                    ConditionNotes = ds.ConditionNotes, PurchasePrice = ds.PurchasePrice,
                    PlannedSalePrice = ds.PlannedSalePrice, Notes = ds.Notes,
                });
            }
            line.RefreshSerialUnitCount();
            SubscribeLine(line);
            _lines.Add(line);
        }
        // The clear above also removed the search row, so a new one is appended after the restored
        // lines.
        _searchLine = CreateSearchLine();
        _lines.Add(_searchLine);

        _correctionSourceDocumentId = draft.CorrectionSourceDocumentId;
        // The type-dependent UI is re-applied after the lines exist, so invoice or non-invoice tax
        // rules reach the restored lines.
        UpdateDocumentTypeUi();
        RecalculateDocument();
        _cleanSignature = "";
    }

    /// <summary>
    /// Builds a comparable text snapshot of every submitted field and line. Control characters
    /// separate fields, so typed text cannot blur their boundaries, and texts are trimmed, so "
    /// ABC " and "ABC" count as equal.
    /// </summary>
    private string CurrentSignature()
    {
        const char f = '\u001F', l = '\u001E';
        // Numbers and dates use the invariant culture, so the same values always give the same
        // text.
        return string.Join(f,
            CurrentDocumentTypeCode,
            _selectedSupplier?.Id.ToString(CultureInfo.InvariantCulture) ?? "",
            Normalize(SupplierBox.Text),
            Normalize(InvoiceNumberBox.Text),
            OrderDatePicker.SelectedDate?.Date.ToString("O", CultureInfo.InvariantCulture) ?? "",
            CurrentPaymentStatus,
            CurrentPaymentMethod ?? "",
            CurrentPaidAmount.ToString(CultureInfo.InvariantCulture),
            Normalize(NotesBox.Text),
            Normalize(TaxRateBox.Text),
            string.Join(l, _lines.Where(x => !x.IsSearchRow).Select(LineSignature)));
    }

    /// <summary>
    /// Per-line part of the signature, joined with its own separator and including the line's
    /// serials.
    /// </summary>
    private static string LineSignature(PurchaseEditorLine line)
    {
        const char f = '\u001D', sep = '\u001C';
        return string.Join(f,
            line.ProductId?.ToString(CultureInfo.InvariantCulture) ?? "",
            line.ProductSku,
            line.ProductName,
            line.UnitCode,
            line.Quantity.ToString(CultureInfo.InvariantCulture),
            line.UnitCost.ToString(CultureInfo.InvariantCulture),
            line.SalePrice.ToString(CultureInfo.InvariantCulture),
            line.DiscountPercent.ToString(CultureInfo.InvariantCulture),
            line.TaxRate.ToString(CultureInfo.InvariantCulture),
            line.SupplierLotCode ?? "",
            line.LotCode ?? "",
            line.ExpiresAt?.Date.ToString("O", CultureInfo.InvariantCulture) ?? "",
            string.Join(sep, line.SerialUnits.Select(SerialSignature)));
    }

    /// <summary>
    /// Per-serial part, with null texts written as empty so missing and blank values match.
    /// </summary>
    private static string SerialSignature(PurchaseEditorSerialUnit serial)
    {
        const char f = '\u001B';
        return string.Join(f,
            serial.Imei,
            serial.SerialNumber ?? "",
            serial.ConditionCode,
            serial.ConditionNotes ?? "",
            serial.PurchasePrice.ToString(CultureInfo.InvariantCulture),
            serial.PlannedSalePrice.ToString(CultureInfo.InvariantCulture),
            serial.Notes ?? "");
    }

    /// <summary>
    /// Maps null, empty and whitespace-only text to an empty string and trims everything else.
    /// </summary>
    private static string Normalize(string? value)
        => string.IsNullOrWhiteSpace(value) ? "" : value.Trim();

    // ---------------------------------------------------------------- Helpers

    private PurchaseDocumentType CurrentDocumentType => InvoiceTypeRadio.IsChecked == true
        ? PurchaseDocumentType.Invoice
        : OrderTypeRadio.IsChecked == true
            ? PurchaseDocumentType.Order
            : PurchaseDocumentType.Receipt;

    /// <summary>
    /// Wire code for each type; anything not invoice or order is sent as a receipt.
    /// </summary>
    private string CurrentDocumentTypeCode => CurrentDocumentType switch
    {
        PurchaseDocumentType.Invoice => "purchase_invoice",
        PurchaseDocumentType.Order => "purchase_order",
        _ => "purchase_receipt"
    };

    /// <summary>
    /// All user-facing texts come from ApiErrorMapper by key.
    /// </summary>
    private static string Text(string key) => ApiErrorMapper.Text(key);

    private void ShowFormError(string message)
        => FeedbackHost.Show(Feedback, AppMessageKind.Error, message);

    private void ShowFormSuccess(string message)
        => FeedbackHost.Show(Feedback, AppMessageKind.Success, message);

    private void ShowFormWarning(string message)
        => FeedbackHost.Show(Feedback, AppMessageKind.Warning, message);

    private void ClearFormMessage()
        => FeedbackHost.Clear(Feedback);

    /// <summary>
    /// The search row has no product, an empty unit and zero quantity; it is never subscribed.
    /// </summary>
    private static PurchaseEditorLine CreateSearchLine() => new()
    {
        IsSearchRow = true,
        UnitCode = "",
        Quantity = 0,
    };

    /// <summary>
    /// Loads a correction draft returned by the correction preview into the form so the
    /// replacement document can be reviewed and posted. The view becomes editable and the
    /// source document id is kept so the replacement is linked to the original receipt.
    /// </summary>
    public Task LoadCorrectionDraftAsync(PurchaseDocumentCorrectionResult correction)
    {
        // The correction and its source id are stored first; if the form has not finished loading,
        // the Loaded handler applies the draft later.
        _pendingCorrectionDraft = correction;
        _correctionSourceDocumentId = correction.SourceDocumentId;
        _pendingPostedDocumentId = null;
        if (!_initialLoadCompleted)
        {
            return Task.CompletedTask;
        }

        ClearFormMessage();
        ApplyCorrectionDraft(correction.ReplacementDraft);
        ShowFormSuccess(string.Format(Text("Purchases.CorrectionDraftReady"), correction.CreditNoteOfficialNumber));
        // Cleared after applying, so a later Loaded pass cannot load the same correction twice.
        _pendingCorrectionDraft = null;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Fills the editable form from a correction's replacement draft. The date resets to today, the
    /// tax box takes the first line's rate, and the empty clean signature makes the form count as
    /// unsaved.
    /// </summary>
    private void ApplyCorrectionDraft(PurchaseCorrectionDraft draft)
    {
        // Leaves read-only mode explicitly, since a posted document may have been shown before.
        _isReadOnly = false;
        ApplyEditableState();
        if (draft.DocumentTypeCode == "purchase_invoice")
        {
            InvoiceTypeRadio.IsChecked = true;
        }
        else if (draft.DocumentTypeCode == "purchase_order")
        {
            OrderTypeRadio.IsChecked = true;
        }
        else
        {
            ReceiptTypeRadio.IsChecked = true;
        }

        _selectedSupplier = draft.SupplierId is { } supplierId
            ? new SupplierListItem(supplierId, "", draft.SupplierName ?? "", null, null, 0, true, DateTimeOffset.Now)
            : null;
        try
        {
            _suspendSupplierRefresh = true;
            SupplierBox.Text = draft.SupplierName ?? "";
        }
        finally
        {
            _suspendSupplierRefresh = false;
        }

        InvoiceNumberBox.Text = draft.SupplierInvoiceReference ?? "";
        NotesBox.Text = draft.Notes ?? "";
        OrderDatePicker.SelectedDate = DateTime.Today;
        SelectPaymentStatus(draft.PaymentStatus);
        if (!string.IsNullOrWhiteSpace(draft.PaymentMethod))
        {
            SelectPaymentMethod(draft.PaymentMethod);
        }

        SetPaidAmountText(draft.PaidAmount);
        if (draft.Lines.Count > 0)
        {
            TaxRateBox.Text = draft.Lines.First().TaxRate.ToString("0.##", CultureInfo.CurrentCulture);
        }

        foreach (var existing in _lines.Where(x => !x.IsSearchRow).ToArray())
        {
            UnsubscribeLine(existing);
        }

        _lines.Clear();
        foreach (var correctionLine in draft.Lines)
        {
            var line = new PurchaseEditorLine
            {
                ProductId = correctionLine.ProductId,
                ProductSku = correctionLine.ProductSku,
                ProductName = correctionLine.ProductName,
                UnitCode = correctionLine.UnitCode,
                TrackByLot = correctionLine.TrackByLot,
                TrackingMode = string.IsNullOrWhiteSpace(correctionLine.TrackingMode) ? "none" : correctionLine.TrackingMode,
                Quantity = correctionLine.Quantity,
                UnitCost = correctionLine.UnitCost,
                SalePrice = correctionLine.SalePrice,
                DiscountPercent = correctionLine.DiscountPercent,
                TaxRate = correctionLine.TaxRate,
                LotCode = correctionLine.LotCode,
                SupplierLotCode = correctionLine.SupplierLotCode,
                ExpiresAt = correctionLine.ExpiresAt?.LocalDateTime.Date,
            };
            SubscribeLine(line);
            _lines.Add(line);
        }

        _searchLine = CreateSearchLine();
        _lines.Add(_searchLine);
        UpdateDocumentTypeUi();
        RecalculateDocument();
        _cleanSignature = "";
    }

    /// <summary>
    /// Loads a posted document so it can be reviewed read-only.
    /// </summary>
    public async Task LoadPostedDocumentAsync(long documentId)
    {
        _pendingPostedDocumentId = documentId;
        if (!_initialLoadCompleted)
        {
            return;
        }

        ClearFormMessage();
        try
        {
            var detail = await _purchasesApi.GetDocumentAsync(documentId);
            ApplyPostedDocument(detail);
        }
        catch (PurchasesApiException exception)
        {
            ShowFormError(ApiErrorMapper.ToMessage(exception.Code, "Transactions.PurchasesLoadFailed"));
        }
        catch
        {
            ShowFormError(Text("Transactions.PurchasesLoadFailed"));
        }
    }

    /// <summary>
    /// Shows a posted document for viewing only; every field and line is filled from the server
    /// detail, and the inputs are then locked.
    /// </summary>
    private void ApplyPostedDocument(PurchaseDocumentDetail document)
    {
        // Read-only is set first, so the searches and auto-saves triggered by the field
        // assignments below return early.
        _isReadOnly = true;
        if (document.DocumentTypeCode == "purchase_invoice")
        {
            InvoiceTypeRadio.IsChecked = true;
        }
        else if (document.DocumentTypeCode == "purchase_order")
        {
            OrderTypeRadio.IsChecked = true;
        }
        else
        {
            ReceiptTypeRadio.IsChecked = true;
        }

        _selectedSupplier = document.SupplierId is { } supplierId
            ? new SupplierListItem(supplierId, "", document.SupplierName, null, null, 0, true, DateTimeOffset.Now)
            : null;
        try
        {
            _suspendSupplierRefresh = true;
            SupplierBox.Text = document.SupplierName;
        }
        finally
        {
            _suspendSupplierRefresh = false;
        }

        InvoiceNumberBox.Text = document.SupplierInvoiceReference ?? "";
        NotesBox.Text = document.Notes ?? "";
        // The server date is converted to local time before the picker shows it.
        OrderDatePicker.SelectedDate = document.DocumentDate.LocalDateTime;
        SelectPaymentStatus(document.PaymentStatus);
        if (!string.IsNullOrWhiteSpace(document.PaymentMethod))
        {
            SelectPaymentMethod(document.PaymentMethod);
        }

        SetPaidAmountText(document.PaidAmount);
        // The tax rate field is taken from the first line.
        if (document.Lines.Count > 0)
        {
            TaxRateBox.Text = document.Lines.First().TaxRate.ToString("0.##", CultureInfo.CurrentCulture);
        }

        foreach (var existing in _lines.Where(x => !x.IsSearchRow).ToArray())
        {
            UnsubscribeLine(existing);
        }

        _lines.Clear();
        foreach (var documentLine in document.Lines)
        {
            var line = new PurchaseEditorLine
            {
                ProductId = documentLine.ProductId,
                ProductSku = documentLine.ProductSku,
                ProductName = documentLine.ProductName,
                UnitCode = documentLine.UnitCode,
                TrackByLot = documentLine.TrackByLot,
                TrackingMode = string.IsNullOrWhiteSpace(documentLine.TrackingMode) ? "none" : documentLine.TrackingMode,
                Quantity = documentLine.Quantity,
                UnitCost = documentLine.UnitCost,
                SalePrice = documentLine.SalePrice,
                DiscountPercent = documentLine.DiscountPercent,
                TaxRate = documentLine.TaxRate,
                LotCode = documentLine.LotCode,
                SupplierLotCode = documentLine.SupplierLotCode,
                ExpiresAt = documentLine.ExpiresAt?.LocalDateTime.Date,
            };
            if (documentLine.SerialUnits is not null)
            {
                foreach (var serial in documentLine.SerialUnits)
                {
                    line.SerialUnits.Add(new PurchaseEditorSerialUnit
                    {
                        Imei = serial.Imei,
                        SerialNumber = serial.SerialNumber,
                        ConditionCode = serial.ConditionCode,
                        PurchasePrice = serial.PurchasePrice,
                        PlannedSalePrice = serial.PlannedSalePrice,
                        Notes = serial.Notes,
                    });
                }

                line.RefreshSerialUnitCount();
            }

            SubscribeLine(line);
            _lines.Add(line);
        }

        // Rebind the grid so it fully refreshes with the loaded lines.
        LinesGrid.ItemsSource = null;
        LinesGrid.ItemsSource = _lines;
        UpdateDocumentTypeUi();
        RecalculateDocument();
        // Applied last because UpdateDocumentTypeUi above re-enables some payment controls and the
        // free line button, which this call locks again.
        ApplyPostedDocumentReadOnlyState();
        // The snapshot is taken from the loaded state, though HasUnsavedChanges is false anyway
        // while _isReadOnly is set.
        _cleanSignature = CurrentSignature();
    }
}
