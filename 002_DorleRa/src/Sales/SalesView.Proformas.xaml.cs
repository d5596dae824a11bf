/*
 * Switches the sales entry form between the proforma layout and the settlement layout, and handles
 * the proforma workflow: adding catalog lines and free lines, creating a product in place, and
 * issuing the proforma. It also turns an issued proforma from the history window into an invoice
 * or delivery draft and maps its free lines onto catalog products one at a time. All of this works
 * on the shared `_lines` collection and on pending-request fields. `_pendingProformaRequest` is
 * saved to the recovery draft before it is submitted, and it lock the form until its outcome is
 * known. The same pending fields decide which conversion and issue actions are allowed. Customer
 * search results are applied only if the cart generation and the query are unchanged after the
 * await.
 */
using GarviLio.Pro.Core.Customers;
using GarviLio.Pro.Core.Proformas;
using GarviLio.Pro.Core.Products;
using GarviLio.Pro.Core.Sales;
using DorleRa.Audit;
using DorleRa.Customers;
using DorleRa.Documents;
using DorleRa.Products;
using DorleRa.Shared.UnsavedChanges;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace DorleRa.Sales;

public partial class SalesView
{
    /// <summary>
    /// Rebuilds the whole layout from `CurrentDocumentType`, so it can be called again after any
    /// type change without drifting.
    /// </summary>
    private void UpdateProformaUi()
    {
        var isProforma = CurrentDocumentType == SalesDocumentType.Proforma;
        // Caches the widths of columns 2 and later only on the first call, so the zero widths set
        // for a proforma are never cached. For example, a 5-column grid caches 3 widths, and
        // column 4 is later restored from `_settlementWidths[2]`.
        _settlementWidths ??= EntryTotalsGrid.ColumnDefinitions.Skip(2).Select(x => x.Width).ToArray();
        for (var i = 2; i < EntryTotalsGrid.ColumnDefinitions.Count; i++)
        {
            EntryTotalsGrid.ColumnDefinitions[i].Width = isProforma ? new GridLength(0) : _settlementWidths[i - 2];
        }

        EntryTotalsPanel.SetResourceReference(StyleProperty, isProforma ? "DocumentEntryCommercialTotalsPanel" : "DocumentEntryTotalsPanel");
        EntryFooterGrid.SetResourceReference(StyleProperty, isProforma ? "DocumentEntryCommercialFooterGrid" : "DocumentEntryFooterGrid");
        LinesHintText.Visibility = isProforma || _isPostedDocumentView ? Visibility.Collapsed : Visibility.Visible;
        var proformaControls = isProforma ? Visibility.Visible : Visibility.Collapsed;
        ProformaValidityField.Visibility = proformaControls;
        FreeProformaLineButton.Visibility = proformaControls;
        NewProformaProductButton.Visibility = isProforma && _canCreateProformaProduct ? Visibility.Visible : Visibility.Collapsed;
        // A proforma has no payment, so every payment control is hidden when the type is Proforma.
        foreach (FrameworkElement element in new FrameworkElement[]
        {
            PaymentStatusLabel, PaymentStatusBox, PaymentMethodLabel, PaymentMethodBox,
            PaidAmountLabel, PaidAmountBox, RemainingLabel, RemainingText
        })
        {
            if (isProforma) element.Visibility = Visibility.Collapsed;
        }

        // On return to a settlement type, only these six controls are shown again. The visibility
        // of `PaidAmountLabel` and `PaidAmountBox` is not restored here.
        if (!isProforma)
        {
            foreach (FrameworkElement element in new FrameworkElement[]
            {
                PaymentStatusLabel, PaymentStatusBox, PaymentMethodLabel, PaymentMethodBox,
                RemainingLabel, RemainingText
            })
            {
                element.Visibility = Visibility.Visible;
            }
        }

        PostButton.SetResourceReference(ContentControl.ContentProperty, isProforma ? "Proformas.Issue" : "Sales.Post");
        // Tax rate and unit can be edited only on proforma lines; settlement documents keep them
        // read-only.
        LineTaxRateColumn.IsReadOnly = !isProforma;
        ProductUnitColumn.IsReadOnly = !isProforma;
        ProformaTypeRadio.IsEnabled = !_isPostedDocumentView;
        // Conversion settings are applied last, so they override the column and menu states set
        // above.
        UpdateConversionUi();
    }

    /// <summary>
    /// Saving the draft whenever the validity date changes keeps the recovered draft in step with
    /// the picker.
    /// </summary>
    private void ProformaValidUntil_Changed(object sender, SelectionChangedEventArgs e)
    {
        AutoSaveDraft();
    }

    private void AddProformaProduct(ProductListItem product)
    {
        // The product search row is not counted toward the 200-line limit. When the limit is
        // reached, nothing is added.
        if (_lines.Count(x => !x.IsSearchRow) >= 200)
        {
            ShowFormError(Text("Proformas.LineLimit"));
            return;
        }

        // Adding a product that is already on a line increases that line's quantity instead of
        // adding a second line. For example, adding product 7 twice gives one line with quantity
        // 2.
        var existing = _lines.FirstOrDefault(x => !x.IsSearchRow && x.ProductId == product.Id);
        var line = existing ?? new SalesEditorLine
        {
            ProductId = product.Id,
            ProductSku = product.Sku,
            ProductName = product.Name,
            UnitCode = product.UnitCode,
            Quantity = 1,
            UnitPrice = product.SalePrice,
            TaxRate = CurrentTaxRate,
            PurchasePrice = product.PurchasePrice,
            CanViewPurchasePrice = _canViewPurchasePrice
        };
        if (existing != null)
        {
            existing.Quantity++;
        }
        else
        {
            // Only a brand-new line is subscribed and takes the search row's place. An existing
            // line stays where it is.
            SubscribeLine(line);
            ReplaceSearchRowWith(line);
        }

        ResetProductSearch(false);
        FocusLineForEditing(line);
        // Totals are recalculated in both branches, because a quantity increase also changes them.
        RecalculateDocument();
    }

    private void FreeProformaLine_Click(object sender, RoutedEventArgs e)
    {
        // Free lines can be added only to a proforma, and not while an issue request is waiting
        // for its outcome.
        if (CurrentDocumentType != SalesDocumentType.Proforma || _pendingProformaRequest != null)
        {
            return;
        }

        if (_lines.Count(x => !x.IsSearchRow) >= 200)
        {
            ShowFormError(Text("Proformas.LineLimit"));
            return;
        }

        // A free line has no product id, SKU or name. It starts with quantity 1 and the current
        // tax rate, and the user types the name in the cell that gets focus below.
        var line = new SalesEditorLine { Quantity = 1, TaxRate = CurrentTaxRate };
        SubscribeLine(line);
        ReplaceSearchRowWith(line);
        ResetProductSearch(false);
        // Clearing the active search box stops focus from moving back to product search.
        _activeProductSearchBox = null;
        Shared.Grids.GridEditing.FocusCell(LinesGrid, line, ProductNameColumn, true);
    }

    private void ProformaLines_BeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
    {
        // The edit is cancelled when `CanBeginLineEdit` rejects the column for this row.
        e.Cancel = !CanBeginLineEdit(e.Row.Item, e.Column);
    }

    private bool CanBeginLineEdit(object row, DataGridColumn column)
    {
        // Name and unit can be edited only on free lines of a proforma. Any other column is
        // allowed here, but the `IsReadOnly` flags set elsewhere still apply.
        if (ReferenceEquals(column, ProductNameColumn) || ReferenceEquals(column, ProductUnitColumn))
        {
            return CurrentDocumentType == SalesDocumentType.Proforma
                && row is SalesEditorLine { IsFreeLine: true };
        }

        return true;
    }

    /// <summary>
    /// This is an async void event handler, so a failed product load is caught and shown here, not
    /// thrown.
    /// </summary>
    private async void NewProformaProduct_Click(object sender, RoutedEventArgs e)
    {
        if (!_canCreateProformaProduct || CurrentDocumentType != SalesDocumentType.Proforma || _pendingProformaRequest != null)
        {
            return;
        }

        var editor = new ProductEditorWindow(_productsApi, null, false, null) { Owner = Window.GetWindow(this) };
        // Nothing happens if the editor is closed without saving or returns no saved product.
        if (editor.ShowDialog() != true || editor.SavedProduct is not { } saved)
        {
            return;
        }

        try
        {
            // The new product is looked up again by its SKU and matched by id to get a
            // `ProductListItem`. If the search does not return it, no line is added and no message
            // is shown.
            var product = (await _productsApi.SearchAsync(saved.Sku, false)).FirstOrDefault(x => x.Id == saved.Id);
            if (product != null)
            {
                AddProformaProduct(product);
            }
        }
        catch
        {
            ShowFormError(Text("Products.LoadFailed"));
        }
    }

    private void ProformaHistory_Click(object sender, RoutedEventArgs e)
    {
        var window = new ProformaHistoryWindow(_salesApi, _documentsApi, _canConvertProforma)
        {
            Owner = Window.GetWindow(this)
        };
        if (window.ShowDialog() != true || window.ConversionDraft is null)
        {
            return;
        }

        // A conversion cannot start while an issue or conversion request still has an unknown
        // outcome, because the draft would replace it.
        if (_pendingProformaRequest != null || _pendingConversionRequest != null)
        {
            ShowFormWarning(Text("Proformas.ResultUnknown"));
            return;
        }

        // Confirmation is asked only when there are unsaved changes. If the view has no owner
        // window, the conversion goes ahead without asking.
        if (HasUnsavedChanges
            && Window.GetWindow(this) is { } owner
            && !UnsavedChangesGuard.ConfirmDiscard(owner))
        {
            return;
        }

        ApplyProformaConversion(window.ConversionDraft, window.ConversionType);
    }

    private void LockPendingProforma(bool locked)
    {
        // The reset-cart state is worked out first, and then forced off while locked, so the lock
        // always wins.
        UpdateResetCartState();
        if (locked)
        {
            ResetCartButton.IsEnabled = false;
        }
        EntryToolbar.IsEnabled = !locked;
        ProductResultsList.IsEnabled = CustomerResultsList.IsEnabled = !locked;
        if (locked)
        {
            // Stopping the debounce timer keeps a queued search from reopening the results list
            // while the form is locked.
            _productSearchDebounceTimer.Stop();
            HideProductSearch();
            HideCustomerSearch();
        }
        LinesGrid.IsEnabled = !locked;
        GlobalDiscountValueBox.IsEnabled = GlobalDiscountModeButton.IsEnabled = !locked;
        // Even after unlocking, line removal stays disabled during a conversion and in the
        // posted-document view.
        RemoveLineMenuItem.IsEnabled = !locked && _conversionSourceDocumentId is null && !_isPostedDocumentView;
    }

    private void ApplyProformaConversion(
        ProformaConversionDraft prepared,
        SalesDocumentType type)
    {
        var detail = prepared.Proforma;
        // Every `ProductId` on the proforma lines must appear in `prepared.Products`, and product
        // ids there must be unique. Otherwise `ToDictionary` or the `products[id]` lookup throws.
        var products = prepared.Products.ToDictionary(x => x.Id);
        ApplyDraft(new SalesDraftDto
        {
            DocumentTypeCode = type == SalesDocumentType.Invoice ? "sales_invoice" : "sales_delivery",
            ConversionSourceDocumentId = detail.Header.DocumentId,
            ConversionSourceNumber = detail.Header.OfficialNumber,
            ConversionSourceIdentity = prepared.SourceIdentity,
            CustomerId = detail.Header.CustomerId,
            CustomerName = detail.Header.CustomerName,
            DocumentDate = DateTime.Today,
            Notes = detail.Notes ?? "",
            PaymentStatus = "pending",
            GlobalDiscountMode = detail.GlobalDiscountMode,
            GlobalDiscountValue = detail.GlobalDiscountValue,
            Lines = detail.Lines.Select(line =>
            {
                // A proforma line without a product becomes a free line, with product id 0, an
                // empty SKU, and the proforma's own name and unit.
                var product = line.ProductId is { } id ? products[id] : null;
                return new SalesDraftLineDto
                {
                    ProductId = product?.Id ?? 0,
                    ProductSku = product?.Sku ?? "",
                    ProductName = product?.Name ?? line.ProductName,
                    UnitCode = product?.UnitCode ?? line.UnitCode,
                    Quantity = line.Quantity,
                    UnitPrice = line.UnitPrice,
                    DiscountPercent = line.DiscountPercent,
                    DiscountMode = line.DiscountMode,
                    DiscountValue = line.DiscountValue,
                    TaxRate = type == SalesDocumentType.Invoice ? line.TaxRate : 0,
                    ProformaTaxRate = line.TaxRate,
                    ProformaSourceLineNumber = line.LineNumber,
                    TrackInventory = product?.TrackInventory ?? false,
                    TrackByLot = product?.TrackByLot ?? false,
                    TrackingMode = product?.TrackingMode ?? "none"
                };
            }).ToList()
        });
        // The first free line becomes the target for product mapping. The search row gets focus so
        // that the next product chosen resolves that line.
        _proformaMappingLine = _lines.FirstOrDefault(x => x.IsFreeLine);
        ShowFormSuccess(string.Format(Text("Proformas.ConversionReady"), detail.Header.OfficialNumber));
        if (_proformaMappingLine != null)
        {
            FocusProductSearchRow();
        }
    }

    private void UpdateConversionUi()
    {
        // During a conversion, quantity and carton columns are locked so that the quantities stay
        // as they were on the proforma.
        var converting = _conversionSourceDocumentId.HasValue;
        LineCartonsColumn.IsReadOnly = LineUnitsPerCartonColumn.IsReadOnly
            = LineQuantityColumn.IsReadOnly = converting;
        if (converting)
        {
            // The tax panel is only collapsed here. Showing it again outside a conversion is left
            // to other code.
            TaxRatePanel.Visibility = Visibility.Collapsed;
        }
        ConversionSourceText.Visibility = CancelConversionButton.Visibility
            = ResolveProformaLineMenuItem.Visibility
            = converting ? Visibility.Visible : Visibility.Collapsed;
        ConversionSourceText.Text = converting
            ? string.Format(Text("Proformas.SourceReference"), _conversionSourceNumber)
            : "";
        RemoveLineMenuItem.IsEnabled = !converting
            && !_isPostedDocumentView
            && _pendingProformaRequest is null;
    }

    private void ResolveProformaLine_Click(object sender, RoutedEventArgs e)
    {
        // Only a selected free line can be resolved, only during a conversion, and only while no
        // conversion request is pending.
        if (!_conversionSourceDocumentId.HasValue || _pendingConversionRequest is not null
            || LinesGrid.SelectedItem is not SalesEditorLine line || !line.IsFreeLine)
        {
            return;
        }

        _proformaMappingLine = line;
        FocusProductSearchRow();
    }

    private void MapProformaProduct(ProductListItem product)
    {
        // Without an explicit target, the first free line is used.
        _proformaMappingLine ??= _lines.FirstOrDefault(x => x.IsFreeLine);
        var source = _proformaMappingLine;
        // The target must still be in `_lines`. A line that was already replaced or removed leaves
        // a stale reference behind.
        if (source is null || !_lines.Contains(source))
        {
            ShowFormError(Text("Proformas.NoExtraLines"));
            return;
        }

        // Units must match, ignoring case and surrounding whitespace. For example, " kg" matches
        // "KG". On a mismatch, the line is left unchanged.
        if (!string.Equals(source.UnitCode.Trim(), product.UnitCode.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            ShowFormError(Text("Proformas.UnitMismatch"));
            return;
        }

        // Prices, quantity, discounts, tax and the link to the proforma line come from the free
        // line. Identity, tracking and purchase price come from the chosen product.
        var target = new SalesEditorLine
        {
            ProductId = product.Id,
            ProductSku = product.Sku,
            ProductName = product.Name,
            UnitCode = product.UnitCode,
            ProformaSourceLineNumber = source.ProformaSourceLineNumber,
            ProformaTaxRate = source.ProformaTaxRate,
            Quantity = source.Quantity,
            UnitPrice = source.UnitPrice,
            DiscountPercent = source.DiscountPercent,
            DiscountMode = source.DiscountMode,
            DiscountValue = source.DiscountValue,
            TaxRate = source.TaxRate,
            TrackInventory = product.TrackInventory,
            TrackByLot = product.TrackByLot,
            TrackingMode = product.TrackingMode,
            PurchasePrice = product.PurchasePrice,
            CanViewPurchasePrice = _canViewPurchasePrice
        };

        // The new line replaces the old one at the same index, so line order and proforma
        // numbering stay aligned. The old line is unsubscribed before the swap.
        var index = _lines.IndexOf(source);
        UnsubscribeLine(source);
        SubscribeLine(target);
        _lines[index] = target;
        // The next free line becomes the mapping target. It is null once every free line has been
        // resolved.
        _proformaMappingLine = _lines.FirstOrDefault(x => x.IsFreeLine);
        ResetProductSearch(true);
        RecalculateDocument();
        ClearFormMessage();
        if (target.HasTracking)
        {
            // The tracking editor is queued on the dispatcher, so it opens after this handler and
            // the recalculation have finished.
            _ = Dispatcher.BeginInvoke(() => OpenTrackingEditor(target));
        }
    }

    private void CancelConversion_Click(object sender, RoutedEventArgs e)
    {
        if (!_conversionSourceDocumentId.HasValue || _pendingConversionRequest is not null)
        {
            return;
        }

        // Unlike the history path, cancelling always asks for confirmation when an owner window
        // exists, even if nothing has changed.
        if (Window.GetWindow(this) is { } owner && !UnsavedChangesGuard.ConfirmDiscard(owner))
        {
            return;
        }

        ResetAfterPost();
        ClearFormMessage();
    }

    private void ClearConversion(bool refresh = true)
    {
        // All conversion state is cleared together, including the pending conversion request and
        // the submit client request id.
        _conversionSourceDocumentId = null;
        _conversionSourceNumber = null;
        _conversionSourceIdentity = null;
        _proformaMappingLine = null;
        _pendingConversionRequest = null;
        _submitClientRequestId = null;
        // `refresh` chooses between a full document-type refresh and an update of the conversion
        // controls only.
        if (refresh)
        {
            UpdateDocumentTypeUi();
        }
        else
        {
            UpdateConversionUi();
        }
    }

    private void LockConversionIntent(bool locked)
    {
        LockPendingProforma(locked);
        // Payment controls are locked on top of the lines, search and toolbar locked by
        // `LockPendingProforma`.
        PaymentStatusBox.IsEnabled = PaymentMethodBox.IsEnabled
            = PaidAmountBox.IsEnabled = !locked;
        if (!locked)
        {
            // Unlocking enables every payment control, so payment rules and conversion
            // restrictions are applied again afterwards.
            UpdatePaymentUi();
            UpdateConversionUi();
        }
    }

    private async Task IssueProformaAsync(DocumentPostPrintAction? action)
    {
        if (!_canPostSales)
        {
            ShowFormError(Text("Feedback.Forbidden"));
            return;
        }

        // Pending cell edits and then row edits are committed first. If either commit fails, the
        // issue stops so that no half-edited values are sent.
        if (!Shared.Grids.GridEditing.Commit(LinesGrid, DataGridEditingUnit.Cell, true)
            || !Shared.Grids.GridEditing.Commit(LinesGrid, DataGridEditingUnit.Row, true))
        {
            return;
        }

        // Validation and request building happen only for a new request. A request that is still
        // pending is resubmitted unchanged, with the same `ClientRequestId`.
        if (_pendingProformaRequest is null)
        {
            var lines = _lines.Where(x => !x.IsSearchRow).ToArray();
            // There must be between 1 and 200 lines.
            if (lines.Length is < 1 or > 200)
            {
                ShowFormError(Text("Proformas.LineLimit"));
                return;
            }
            if (string.IsNullOrWhiteSpace(CustomerBox.Text))
            {
                ShowFormError(Text("Proformas.CustomerRequired"));
                CustomerBox.Focus();
                return;
            }
            // Both dates are required, and the valid-until date must not be earlier than the issue
            // date; the same day is allowed.
            if (DocumentDatePicker.SelectedDate is not { } issuedAt
                || ProformaValidUntilPicker.SelectedDate is not { } validUntil
                || validUntil.Date < issuedAt.Date)
            {
                ShowFormError(Text("Proformas.InvalidValidity"));
                ProformaValidUntilPicker.Focus();
                return;
            }
            // Free lines must also have a name and a unit. Quantity must be positive, and a unit
            // price of zero is accepted.
            if (lines.Any(x => string.IsNullOrWhiteSpace(x.ProductName)
                || string.IsNullOrWhiteSpace(x.UnitCode)
                || x.Quantity <= 0
                || x.UnitPrice < 0))
            {
                ShowFormError(Text("Sales.InvalidLine"));
                LinesGrid.Focus();
                return;
            }

            // A new GUID in "N" format identifies this request. Only the date part of each picked
            // date is kept, marked as UTC midnight with no local offset.
            _pendingProformaRequest = new ProformaIssueRequest(
                Guid.NewGuid().ToString("N"),
                new DateTimeOffset(DateTime.SpecifyKind(issuedAt.Date, DateTimeKind.Utc)),
                new DateTimeOffset(DateTime.SpecifyKind(validUntil.Date, DateTimeKind.Utc)),
                _selectedCustomer?.Id,
                CustomerBox.Text.Trim(),
                NotesBox.Text,
                lines.Select(x => new ProformaLineRequest(
                    x.ProductId == 0 ? null : x.ProductId,
                    x.ProductName,
                    x.UnitCode,
                    x.Quantity,
                    x.UnitPrice,
                    x.DiscountPercent,
                    x.TaxRate,
                    x.DiscountMode,
                    x.DiscountValue)).ToArray(),
                CurrentGlobalDiscountMode,
                EnteredGlobalDiscountValue);
            // The request must be in the recovery draft before it is submitted. If reloading does
            // not show the same `ClientRequestId`, the request is dropped and nothing is sent.
            ExecuteAutoSave();
            var persisted = DraftRecoveryService.LoadDraft<SalesDraftDto>(CurrentRecoveryKey)?.PendingProformaRequest;
            if (persisted?.ClientRequestId != _pendingProformaRequest.ClientRequestId)
            {
                _pendingProformaRequest = null;
                ShowFormError(Text("Proformas.RecoverySaveFailed"));
                return;
            }
        }

        _isPosting = true;
        PostButton.IsEnabled = false;
        LockCartIntent(true);
        ClearFormMessage();
        try
        {
            var result = await SubmitCartAsync(null, _pendingProformaRequest);
            // On success the pending request is cleared and the form unlocked, before the cart is
            // finished.
            _pendingProformaRequest = null;
            LockPendingProforma(false);
            // A failed cart finish, or a cart submission that is still pending, turns the success
            // into a warning that still shows the issued number.
            if (!await FinishCartAsync())
            {
                ShowFormWarning(string.Format(Text("Proformas.Issued"), result.OfficialNumber)
                    + " " + Text("Sales.Carts.NextFailed"));
            }
            else if (_pendingCartSubmission != null)
            {
                ShowFormWarning(string.Format(Text("Proformas.Issued"), result.OfficialNumber)
                    + " " + Text("Sales.Carts.ResultUnknown"));
            }
            else
            {
                ShowFormSuccess(string.Format(Text("Proformas.Issued"), result.OfficialNumber));
            }
            await HandlePostPrintActionAsync(result.DocumentId, result.OfficialNumber, action);
        }
        catch (SalesApiException ex)
        {
            // Cart errors keep the pending request, so a retry resubmits the same client request
            // id.
            if (ex.Code.StartsWith("sales_cart_", StringComparison.Ordinal))
            {
                ShowFormError(Shared.UserFeedback.ApiErrorMapper.ToMessage(
                    ex.Code,
                    "Sales.Carts.SaveFailed"));
                return;
            }
            // Any other API error means the issue was rejected. The request is dropped, the form
            // unlocked, and the autosave removes the persisted request.
            _pendingProformaRequest = null;
            LockPendingProforma(false);
            ExecuteAutoSave();
            ShowFormError(Shared.UserFeedback.ApiErrorMapper.ToMessage(ex.Code, "Proformas.Failed"));
        }
        catch
        {
            // For any other failure the outcome is unknown, so the pending request and the lock
            // are kept for a retry.
            ShowFormWarning(Text("Proformas.ResultUnknown"));
        }
        finally
        {
            _isPosting = false;
            // The cart is unlocked only when nothing at all is still pending.
            if (_pendingCartSubmission is null
                && _pendingProformaRequest is null
                && _pendingConversionRequest is null)
            {
                LockCartIntent(false);
            }
            PostButton.IsEnabled = _canPostSales;
        }
    }

    private async Task LoadCustomersAsync()
    {
        // No customer search runs while refresh is suspended or a cart is being switched.
        if (_suspendCustomerRefresh
            || _switchingCart)
        {
            return;
        }

        // The cart generation and the query are captured before the await, so late results can be
        // recognised and ignored.
        var generation = _cartGeneration;
        var query = CustomerBox.Text;
        IReadOnlyCollection<CustomerListItem> customers;
        try
        {
            customers = await _customersApi.SearchAsync(query, false);
        }
        catch
        {
            // A load error is shown only if the user is still on the same cart.
            if (generation == _cartGeneration
                && !_switchingCart)
            {
                ShowFormError(Text("Customers.LoadFailed"));
            }
            return;
        }
        // Results are dropped if the cart changed, a switch began, or the text was edited while
        // the search was running.
        if (generation != _cartGeneration
            || _switchingCart
            || CustomerBox.Text != query)
        {
            return;
        }

        _customers = customers;
        CustomerResultsList.ItemsSource = _customers;
        // The list is shown only for non-blank text that has results, and the first item is
        // preselected.
        CustomerResultsBorder.Visibility = string.IsNullOrWhiteSpace(CustomerBox.Text) || _customers.Count == 0
            ? Visibility.Collapsed : Visibility.Visible;
        if (CustomerResultsBorder.Visibility == Visibility.Visible && CustomerResultsList.Items.Count > 0)
        {
            CustomerResultsList.SelectedIndex = 0;
            ScrollSelectionIntoView(CustomerResultsList);
        }
    }
}
