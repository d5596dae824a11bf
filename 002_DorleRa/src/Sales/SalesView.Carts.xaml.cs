using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using GarviLio.Pro.Core.Customers;
using GarviLio.Pro.Core.Documents;
using GarviLio.Pro.Core.Inventory;
using GarviLio.Pro.Core.Products;
using GarviLio.Pro.Core.Proformas;
using GarviLio.Pro.Core.Sales;
using GarviLio.Pro.Core.Shared;
using GarviLio.Pro.Core.Settings;
using DorleRa.Shared.UnsavedChanges;
using Microsoft.Win32;
using DorleRa.Shared.Forms;
using DorleRa.Shared.Grids;
using DorleRa.Shared.Printing;
using DorleRa.Shared.UserFeedback;
using DorleRa.Shell;
using Velopack;

namespace DorleRa.Sales;

public partial class SalesView : UserControl, IHasUnsavedChanges
{
    private readonly SalesCartApiClient _cartsApi;
#if false // broken repeats; the other SalesView pieces hold these members
    private readonly ObservableCollection<SalesCartSummary> _carts = [];
    private readonly Dictionary<Guid, int> _cartDisplayNumbers = [];
    private readonly SemaphoreSlim _cartGate = new(1, 1);
#endif
    private int _nextCartDisplayNumber;
    private Guid? _activeCart;
    private long _cartVersion;
#if false // broken repeats; the other SalesView pieces hold these members
    private string? _serverCartSignature;
#endif
    private bool _switchingCart;
    private bool _selectingCart;
    private SalesCartSubmission? _pendingCartSubmission;
    private bool _recoveredLegacyCart;
    private int _cartGeneration;
    private SalesDocumentType _lastEntryType = SalesDocumentType.Delivery;
    private bool _restoringEntryType;
    private ProformaIssueRequest? _pendingProformaRequest;
    private GridLength[]? _settlementWidths;
    private long? _conversionSourceDocumentId;
    private string _conversionSourceNumber = "";
    private string _conversionSourceIdentity = "";
    private SalesEditorLine? _proformaMappingLine;
    private SalesOrderCreateRequest? _pendingConversionRequest;
#if false // broken repeats; the other SalesView pieces hold these members
    private readonly BarcodeScanBuffer _scanBuffer;
    private string _cleanSignature = "";
    private decimal CurrentTaxRate => GarviLio.Pro.Shared.Tax.TaxRate.Parse(TaxRateBox.Text);

    /// <summary>
    /// The unit separator between fields keeps adjacent values from running together, so "ab"+"c"
    /// and "a"+"bc" give different signatures.
    /// </summary>
    public bool HasUnsavedChanges => !_isPostedDocumentView
        && string.Concat(
            _selectedCustomer?.Id.ToString() ?? "",
            "\u001f",
            CustomerBox.Text,
            "\u001f",
            NotesBox.Text,
            "\u001f",
            PaidAmountBox.Text,
            "\u001f",
            DocumentDatePicker.Text,
            "\u001f",
            System.Text.Json.JsonSerializer.Serialize(Collect()))
        != _cleanSignature;
#endif
    private readonly SalesApiClient _salesApi;
    private readonly CustomersApiClient _customersApi;
    private readonly ProductsApiClient _productsApi;
    private readonly InventoryApiClient _inventoryApi;
    private readonly SettingsApiClient _settingsApi;
    private readonly DocumentPdfApiClient _documentsApi;
    private CustomerListItem? _selectedCustomer;
    private ProductListItem? _selectedProduct;
#if false // broken repeats; the other SalesView pieces hold these members
    private string CurrentDocumentTypeCode =>
        DeliveryTypeRadio.IsChecked == true ? SalesDocumentType.DeliveryCode :
        ProformaTypeRadio.IsChecked == true ? SalesDocumentType.ProformaCode :
        SalesDocumentType.InvoiceCode;
#endif
    private TextBox? _activeProductSearchBox;
    private TextBox? _scanStrayBox;
    private string _scanStrayText = "";
    private int _scanStraySelectionStart;
    private int _scanStraySelectionLength;
    private readonly DispatcherTimer _productSearchDebounceTimer;
    private readonly DispatcherTimer _draftAutoSaveTimer;
    private bool _suspendCustomerRefresh;
    private bool _suspendProductRefresh;
    private bool _suspendPaidAmountTextChanged;
    private bool _initialLoadCompleted;
    private bool _isPostedDocumentView;
    private long? _pendingPostedDocumentId;
    private SalesDocumentCorrectionResult? _pendingCorrectionDraft;
    private long? _correctionSourceDocumentId;
    private string? _submitClientRequestId;
    private bool _isPosting;

    private readonly bool _canViewPurchasePrice;
    private readonly bool _canPostSales;
    private readonly bool _canCreateProformaProduct;
    private readonly bool _canConvertProforma;

    /// <summary>
    /// Reset is blocked while any submission, proforma issue or conversion is pending, since those
    /// carry an outcome that must not be overwritten.
    /// </summary>
    private bool CanResetCart => _canPostSales && !_isPostedDocumentView && _activeCart.HasValue && _pendingCartSubmission is null
        && _pendingProformaRequest is null && _pendingConversionRequest is null;
    private void UpdateResetCartState() => ResetCartButton.IsEnabled = CanResetCart && !_isPosting;
    private async void ResetCart_Click(object sender, RoutedEventArgs e) =>
        await ResetCurrentCartAsync(() => UnsavedChangesGuard.ConfirmDiscard(Window.GetWindow(this), "Sales.Carts.ResetConfirm", "Sales.Carts.Reset"));

    private async Task ResetCurrentCartAsync(Func<bool> confirm)
    {
        // Checked once before the confirmation dialog and again inside the gate, because posting
        // or a switch may start while the dialog is open.
        if (!_initialLoadCompleted || _switchingCart || _isPosting || !CanResetCart || !confirm())
            return;
        await ChangeCartAsync(async () =>
        {
            if (_isPosting || !CanResetCart || _activeCart is not { } id)
                return;
            var version = _cartVersion;
            var empty = new SalesDraftDto
            {
                DocumentTypeCode = CurrentDocumentTypeCode,
                DocumentDate = DateTime.Today,
                ProformaValidUntil = DateTime.Today.AddDays(30),
                PaymentStatus = "paid",
                PaymentMethod = "cash",
                TaxRate = CurrentTaxRate
            };
            SalesCartSnapshot saved;
            try
            {
                saved = await _cartsApi.SaveAsync(id, new SalesCartSave(version, empty));
            }
            catch (SalesApiException error) when (error.Code == "sales_cart_conflict")
            {
                saved = await _cartsApi.GetAsync(id);
                // A conflict here may mean the reset was actually stored and only the reply was
                // lost; accept it only when the server sits exactly one version ahead, holds no
                // pending submission and carries the same empty payload, otherwise rethrow the
                // conflict.
                if (saved.Version != version + 1 || saved.PendingSubmission is not null
                    || JsonSerializer.Serialize(saved.Payload) != JsonSerializer.Serialize(empty))
                    throw;
            }
            _cartVersion = saved.Version;
            ApplyDraft(saved.Payload);
            _serverCartSignature = CartSignature();
            MarkClean();
            DraftRecoveryService.DeleteDraft(CurrentRecoveryKey);
            _selectingCart = true;
            try { var index = _carts.IndexOf(_carts.First(x => x.Id == id)); _carts[index] = CartLabel(new SalesCartSummary(id, saved.Version, "")); }
            finally { _selectingCart = false; }
            SelectActiveCart();
            FocusProductSearchRow();
            ShowFormSuccess(Text("Sales.Carts.ResetDone"));
        });
    }
    /// <summary>
    /// Each cart has its own recovery key built from its id; "sales_order" is used only when no
    /// cart is active.
    /// </summary>
    private string CurrentRecoveryKey => _activeCart is { } id ? "sales_cart_" + id.ToString("N") : "sales_order";
    private string CartSignature() => JsonSerializer.Serialize(CaptureDraft());
    private void UpdateCartDiscardState()
    {
        UpdateResetCartState();
        DiscardCartButton.IsEnabled = _carts.Count > 1;
        DiscardCartButton.SetResourceReference(System.Windows.FrameworkElement.ToolTipProperty, _carts.Count > 1 ? "Sales.Carts.Discard" : "Sales.Carts.LastRequired");
    }
    private async Task InitializeCartsAsync(DraftRecoveryDecision recovery, Func<bool>? confirmRecovery = null)
    {
        CartTabs.ItemsSource = _carts;
        var loaded = await _cartsApi.ListAsync();
        _cartDisplayNumbers.Clear();
        _nextCartDisplayNumber = 0;
        _carts.Clear(); foreach (var row in loaded) _carts.Add(CartLabel(row));
        // The local editor wins over the server list when recovery was declined, a legacy single
        // draft was recovered, the editor is dirty, or no cart exists yet; in the legacy case the
        // old "sales_order" draft is removed once saved.
        if (recovery == DraftRecoveryDecision.Declined || _recoveredLegacyCart || CurrentSignature() != _cleanSignature || _carts.Count == 0)
        { await SaveCartCoreAsync(); if (_recoveredLegacyCart) DraftRecoveryService.DeleteDraft("sales_order"); _recoveredLegacyCart = false; }
        else
        {
            var snapshot = await _cartsApi.GetAsync(_carts[0].Id);
            // A cart with any pending request, or whose payload already matches the editor, is
            // applied directly; only a genuinely diverging draft goes through the recovery prompt.
            if (snapshot.PendingSubmission is not null || snapshot.Payload.PendingCartSubmission is not null
                || snapshot.Payload.PendingProformaRequest is not null || snapshot.Payload.PendingConversionRequest is not null
                || JsonSerializer.Serialize(snapshot.Payload) == CartSignature())
                ApplyCartSnapshot(snapshot);
            else if (DraftRecoveryService.Resolve(Window.GetWindow(this), snapshot, ApplyCartSnapshot, () =>
                     {
                         ResetEditor();
                         _activeCart = snapshot.Id; _cartVersion = snapshot.Version;
                         _pendingCartSubmission = null;
                         _serverCartSignature = "";
                     }, confirm: confirmRecovery) == DraftRecoveryDecision.Declined)
                await SaveCartCoreAsync(force: true);
        }
        SelectActiveCart();
    }

    private SalesCartSummary CartLabel(SalesCartSummary row)
    {
        // Display numbers are handed out once per id and never reused within a load, so a tab
        // keeps its number when relabelled; only a full reload or list init restarts them at 1.
        if (!_cartDisplayNumbers.TryGetValue(row.Id, out var number))
            _cartDisplayNumbers[row.Id] = number = ++_nextCartDisplayNumber;
        return row with
        {
            Label = string.IsNullOrWhiteSpace(row.Label)
                ? string.Format(Text("Sales.Carts.Unnamed"), number)
                : row.Label
        };
    }

    private void SelectActiveCart()
    {
        // _selectingCart suppresses CartTabs_SelectionChanged while the selection is set from
        // code, so it is not mistaken for a user switch.
        _selectingCart = true;
        try
        {
            CartTabs.SelectedItem = _carts.FirstOrDefault(x => x.Id == _activeCart);
            if (CartTabs.SelectedItem is not null)
                CartTabs.ScrollIntoView(CartTabs.SelectedItem);
        }
        finally { _selectingCart = false; }
    }
    private async Task SaveCartCoreAsync(bool force = false)
    {
        if (_isPostedDocumentView) return;
        // Pending grid cell and row edits must be committed first, or the captured draft would
        // miss the row being typed.
        if (!GridEditing.Commit(LinesGrid) || !GridEditing.Commit(LinesGrid, DataGridEditingUnit.Row))
            throw new SalesApiException("sales_cart_invalid");
        var signature = CartSignature();
        // Skips the round trip when the cart already exists on the server and nothing changed
        // since the last save or load.
        if (_activeCart.HasValue && _cartVersion > 0 && !force && signature == _serverCartSignature)
            return;
        if (_activeCart is null) _activeCart = Guid.NewGuid();
        var id = _activeCart.Value;
        var payload = CaptureDraft();
        SalesCartSnapshot saved;
        try { saved = await _cartsApi.SaveAsync(id, new SalesCartSave(_cartVersion, payload)); }
        catch (SalesApiException error) when (error.Code == "sales_cart_conflict")
        {
            saved = await _cartsApi.GetAsync(id);
            // On a version conflict the save is treated as already applied only when the server
            // payload serializes identically to what was sent; any difference means another writer
            // changed the cart, so the conflict propagates.
            if (JsonSerializer.Serialize(saved.Payload) != JsonSerializer.Serialize(payload)) throw;
        }
        _cartVersion = saved.Version;
        _serverCartSignature = signature;
        var existing = _carts.FirstOrDefault(x => x.Id == id);
        _selectingCart = true;
        try
        {
            if (existing is not null)
                _carts[_carts.IndexOf(existing)] = CartLabel(new SalesCartSummary(id, saved.Version, payload.CustomerName));
            else _carts.Add(CartLabel(new SalesCartSummary(id, saved.Version, payload.CustomerName)));
        }
        finally { _selectingCart = false; }
        SelectActiveCart();
    }

    private async Task<bool> SaveCurrentCartAsync()
    {
        if (!_initialLoadCompleted || _switchingCart || _isPosting || _isPostedDocumentView || _pendingCartSubmission is not null)
            return false;
        await _cartGate.WaitAsync();
        try { await SaveCartCoreAsync(); return true; }
        catch (Exception error) { ShowCartError(error); return false; }
        finally { _cartGate.Release(); }
    }

    private async Task OpenCartAsync(Guid id)
    {
        _cartGeneration++;
        ApplyCartSnapshot(await _cartsApi.GetAsync(id));
    }

    private void ApplyCartSnapshot(SalesCartSnapshot snapshot)
    {
        _activeCart = snapshot.Id;
        _cartVersion = snapshot.Version;
        // A pending submission may come either from the server record or from the saved payload;
        // either one means the outcome of an earlier submit is unknown, so the cart stays locked.
        _pendingCartSubmission = snapshot.PendingSubmission ?? snapshot.Payload.PendingCartSubmission;
        ApplyDraft(snapshot.Payload);
        LockCartIntent(_pendingCartSubmission is not null || _pendingProformaRequest is not null || _pendingConversionRequest is not null);
        if (_pendingCartSubmission is not null)
        {
            LockCartIntent(true);
            ShowFormWarning(Text("Sales.Carts.ResultUnknown"));
        }
        _serverCartSignature = CartSignature();
        SelectActiveCart();
        if (_pendingCartSubmission is null) FocusProductSearchRow();
    }

    private async void CartTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_selectingCart || CartTabs.SelectedItem is not SalesCartSummary target || target.Id == _activeCart) return;
        // The tab selection is restored to the active cart at once; it moves to the target only
        // after the switch succeeds and SelectActiveCart runs again.
        SelectActiveCart();
        if (_switchingCart || _isPosting) { return; }
        await ChangeCartAsync(async () => { if (_pendingCartSubmission is null) await SaveCartCoreAsync(); await OpenCartAsync(target.Id); });
    }

    private async Task ChangeCartAsync(Func<Task> change)
    {
        _switchingCart = true;
        IsEnabled = false;
        // Bumping the generation lets work started for the previous cart tell that it is stale.
        _cartGeneration++;
        _draftAutoSaveTimer.Stop();
        _productSearchDebounceTimer.Stop();
        HideCustomerSearch();
        HideProductSearch();
        // Drains any partially buffered scan so keystrokes meant for the old cart are not applied
        // to the new one.
        _scanBuffer.TryTake(DateTime.MaxValue, out _);
        await _cartGate.WaitAsync();
        try { ClearFormMessage(); await change(); }
        catch (Exception error) { ShowCartError(error); }
        finally { SelectActiveCart(); _cartGate.Release(); _switchingCart = false; IsEnabled = true; }
    }

    private async void NewCart_Click(object sender, RoutedEventArgs e)
    {
        if (_switchingCart || _isPosting || !_canPostSales) return;
        await ChangeCartAsync(async () =>
        {
            // An unsaved blank editor with no cart yet is simply saved as the new cart rather than
            // creating a second one.
            if (_activeCart is null && !_isPostedDocumentView && CurrentSignature() == _cleanSignature)
            {
                await SaveCartCoreAsync();
                return;
            }
            if (_pendingCartSubmission is null) await SaveCartCoreAsync();
            // At most 20 carts; the current cart is saved before the limit is checked so its edits
            // are not lost when the limit is hit.
            if (_carts.Count >= 20) throw new SalesApiException("sales_cart_limit");
            _activeCart = null; _cartVersion = 0; _pendingCartSubmission = null; _pendingProformaRequest = null; _serverCartSignature = ""; LockCartIntent(false);
            _isPostedDocumentView = false;
            ApplyEditableState();
            ResetAfterPost();
            await SaveCartCoreAsync();
        });
    }

    private async void ReloadCarts_Click(object sender, RoutedEventArgs e)
    {
        if (_switchingCart || _isPosting) return;
        if (HasUnsavedChanges && !UnsavedChangesGuard.ConfirmDiscard(Window.GetWindow(this))) return;
        await ChangeCartAsync(async () =>
        {
            _activeCart = null;
            _cartVersion = 0;
            _pendingCartSubmission = null;
            _pendingProformaRequest = null;
            _serverCartSignature = "";
            _carts.Clear();
            _cartDisplayNumbers.Clear();
            _nextCartDisplayNumber = 0;
            foreach (var row in await _cartsApi.ListAsync()) _carts.Add(CartLabel(row));
            if (_carts.Count > 0)
                await OpenCartAsync(_carts[0].Id);
            else
            {
                LockCartIntent(false);
                ResetAfterPost();
                await SaveCartCoreAsync();
            }
        });
    }

    private async void DiscardCart_Click(object sender, RoutedEventArgs e)
    {
        if (_switchingCart || _isPosting || _activeCart is not { } id || _carts.Count <= 1 || _isPostedDocumentView) return;
        // A cart with an unresolved submission or request cannot be discarded, because its server
        // outcome is still unknown.
        if (_pendingCartSubmission is not null || _pendingProformaRequest is not null || _pendingConversionRequest is not null)
        { ShowFormWarning(Text("Sales.Carts.ResultUnknown")); return; }
        if (!UnsavedChangesGuard.ConfirmDiscard(Window.GetWindow(this))) return;
        await ChangeCartAsync(async () =>
        {
            await _cartsApi.DiscardAsync(id, _cartVersion);
            await FinishCartAsync();
        });
    }

    private async Task<SalesCartResult> SubmitCartAsync(
        SalesOrderCreateRequest sale, ProformaIssueRequest? proforma = null)
    {
        await _cartGate.WaitAsync();
        try
        {
            if (_pendingCartSubmission is null)
            {
                await SaveCartCoreAsync();
                // The submission records the version the cart will have after the next save
                // (current plus one), so it travels inside the cart itself and can be replayed or
                // recognised after a crash or lost reply.
                _pendingCartSubmission = new SalesCartSubmission(_cartVersion + 1, sale, proforma);
                ExecuteAutoSave();
                // force is needed because the signature may not change when only the pending
                // submission is set, and the unforced save would skip the write.
                await SaveCartCoreAsync(force: true);
            }

            LockCartIntent(true);
            try { return await _cartsApi.SubmitAsync(_activeCart!.Value, _pendingCartSubmission); }
            catch (SalesApiException error) when (!error.Code.StartsWith("sales_cart_", StringComparison.Ordinal))
            {
                _pendingCartSubmission = null;
                LockCartIntent(false);
                throw;
            }
        }
        finally { _cartGate.Release(); }
    }

    private async Task<bool> FinishCartAsync()
    {
        // FinishCartAsync may run inside ChangeCartAsync, so the earlier switching flag is
        // restored rather than cleared.
        var wasSwitching = _switchingCart;
        _switchingCart = true;
        try
        {
            if (_activeCart is { } id)
                _cartDisplayNumbers.Remove(id);
            var row = _carts.FirstOrDefault(x => x.Id == _activeCart);
            if (row is not null) _carts.Remove(row);
            // Must run before _activeCart is cleared, since the recovery key is derived from it.
            DraftRecoveryService.DeleteDraft(CurrentRecoveryKey);
            _activeCart = null; _cartVersion = 0; _serverCartSignature = "";
            _pendingCartSubmission = null;
            _pendingProformaRequest = null;
            LockCartIntent(false);
            ResetAfterPost();
            var loaded = true;
            if (_carts.Count > 0)
            {
                // Failing to open the next cart is reported but not thrown, so the finished cart
                // stays removed; the return value tells the caller whether an editor is loaded.
                try
                {
                    await OpenCartAsync(_carts[0].Id);
                }
                catch (Exception error)
                {
                    ShowCartError(error);
                    loaded = false;
                }
            }

            SelectActiveCart();
            return loaded;
        }
        finally { _switchingCart = wasSwitching; }
    }
    private void ShowCartError(Exception error) =>
        ShowFormError(error is SalesApiException sale
            ? ApiErrorMapper.ToMessage(sale.Code, "Sales.Carts.SaveFailed")
            : Text("Sales.Carts.SaveFailed"));

    private void LockCartIntent(bool locked)
    {
        LockPendingProforma(locked);
        PaymentStatusBox.IsEnabled = PaymentMethodBox.IsEnabled =
            PaidAmountBox.IsEnabled = TaxRateBox.IsEnabled = !locked;
        if (!locked)
            UpdatePaymentUi();
    }

    private async Task DetachCurrentCartAsync()
    {
        _cartGeneration++;
        // The current cart is saved before detaching unless a submission is pending; a failed save
        // aborts so unsaved work is not silently dropped.
        if (_activeCart is not null && !_isPostedDocumentView
            && _pendingCartSubmission is null
            && !await SaveCurrentCartAsync())
            throw new SalesApiException("sales_cart_save_failed");
        _activeCart = null;
        _cartVersion = 0;
        _pendingCartSubmission = null;
        _serverCartSignature = "";
        SelectActiveCart();
    }
    private void AddSelectedProductToLines()
    {
        _selectedProduct ??= ProductResultsList.SelectedItem as ProductListItem;
        if (_selectedProduct is null) { ShowFormError(Text("Sales.SelectProduct")); return; }
        AddProductToLines(_selectedProduct);
    }
}
