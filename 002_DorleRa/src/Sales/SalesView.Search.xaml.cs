/*
 * Drives the sales screen's product and customer lookup, its barcode-scanner handling and the
 * posting of a sale. Typing in a product search row restarts a debounce timer, and
 * LoadProductsAsync queries the products API and shows the sellable, active matches in a popup
 * list below the active editor. Characters typed while focus is outside the search row are either
 * moved into that row or, when another text field has focus, passed to a scan buffer that can undo
 * stray scanner characters. Async lookups capture _cartGeneration before awaiting and drop their
 * result if the cart changed or is being switched. PostSaleAsync commits grid edits, validates,
 * submits with a reusable client request id, and then offers printing or preview.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using GarviLio.Pro.Core.Auth;
using GarviLio.Pro.Core.Calculations;
using GarviLio.Pro.Core.Customers;
using GarviLio.Pro.Core.Documents;
using GarviLio.Pro.Core.Products;
using GarviLio.Pro.Core.Proformas;
using GarviLio.Pro.Core.Sales;
using GarviLio.Pro.Core.Shared;
using DorleRa.Customers;
using DorleRa.Documents;
using DorleRa.Shared;
using DorleRa.Shared.Forms;
using DorleRa.Shared.Grids;
using DorleRa.Shared.UnsavedChanges;
using DorleRa.Shared.UserFeedback;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace DorleRa.Sales;

public partial class SalesView : UserControl, IHasUnsavedChanges
{
    /// <summary>
    /// Searches using the active row editor's text, falling back to the search line's bound text
    /// when no editor has been tracked yet.
    /// </summary>
    private async Task LoadProductsAsync()
    {
        // While refresh is suspended or a cart switch is in progress, the current list is left
        // untouched.
        if (_suspendProductRefresh || _switchingCart)
        {
            return;
        }

        var searchText = _activeProductSearchBox?.Text ?? _searchLine.ProductSearchText;
        // Blank or whitespace text clears and hides the results without calling the API.
        if (string.IsNullOrWhiteSpace(searchText))
        {
            _products = [];
            ProductResultsList.ItemsSource = _products;
            ProductResultsBorder.Visibility = Visibility.Collapsed;
            return;
        }

        // The generation is compared after the await, so results for a cart that was replaced
        // while the request ran are dropped.
        var generation = _cartGeneration;
        ProductListItem[] results;
        try
        {
            results = (await _productsApi.SearchAsync(searchText, false))
                .Where(x => x.CanBeSold && x.IsActive)
                .ToArray();
        }
        catch
        {
            // A failure from a stale cart is silent; only the current cart shows the error.
            if (generation != _cartGeneration || _switchingCart)
            {
                return;
            }

            ShowFormError(Text("Products.LoadFailed"));
            return;
        }
        // Results are also dropped if the text changed during the request. For example, a slow
        // query for "ab" that returns after the user typed "abc" is ignored. Because the
        // comparison is ordinal, a change in letter case also counts.
        var currentText = _activeProductSearchBox?.Text ?? _searchLine.ProductSearchText;
        if (generation != _cartGeneration ||
            _switchingCart ||
            !string.Equals(currentText, searchText, StringComparison.Ordinal))
        {
            return;
        }
        _products = results;
        ProductResultsList.ItemsSource = _products;
        ProductResultsBorder.Visibility = _products.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        // The first result is preselected, so Enter or a click can add it without first moving
        // through the list.
        if (ProductResultsBorder.Visibility == Visibility.Visible && ProductResultsList.Items.Count > 0)
        {
            LookupResultsPlacement.PositionBelow(ProductResultsBorder, _activeProductSearchBox);
            ProductResultsList.SelectedIndex = 0;
            ScrollSelectionIntoView(ProductResultsList);
        }
    }

    /// <summary>
    /// The typed text no longer names the chosen customer, so the selection is cleared and the
    /// payment UI is refreshed before the new lookup runs.
    /// </summary>
    private async void CustomerBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suspendCustomerRefresh)
        {
            return;
        }

        _selectedCustomer = null;
        UpdatePaymentUi();
        await LoadCustomersAsync();
    }

    /// <summary>
    /// Stopping and then starting the timer restarts its interval, so a search runs only after a
    /// pause in typing. Clearing _selectedProduct stops Enter from adding a product that matched
    /// older text.
    /// </summary>
    private void ProductSearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suspendProductRefresh)
        {
            return;
        }

        _activeProductSearchBox = sender as TextBox;
        _selectedProduct = null;
        _productSearchDebounceTimer.Stop();
        _productSearchDebounceTimer.Start();
    }

    private void CustomerBox_KeyDown(object sender, KeyEventArgs e)
    {
        // With no results, the keys keep their normal text-box behaviour.
        if (CustomerResultsList.Items.Count == 0)
        {
            return;
        }

        if (e.Key == Key.Down)
        {
            MoveSelection(CustomerResultsList, 1);
            e.Handled = true;
        }
        else if (e.Key == Key.Up)
        {
            MoveSelection(CustomerResultsList, -1);
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            SelectCurrentCustomer();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            HideCustomerSearch();
            e.Handled = true;
        }
    }

    private void ProductSearchBox_GotFocus(object sender, RoutedEventArgs e)
    {
        _activeProductSearchBox = sender as TextBox;
    }

    /// <summary>
    /// Handles typed characters at view level. Nothing is done on a posted document or while the
    /// user is already typing in the product search editor.
    /// </summary>
    private void SalesView_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (_isPostedDocumentView ||
            (_activeProductSearchBox is not null &&
             ReferenceEquals(Keyboard.FocusedElement, _activeProductSearchBox)))
        {
            return;
        }

        // In other input fields the character still reaches the control unless the scan buffer
        // decides to swallow it.
        if (Keyboard.FocusedElement is TextBox or ComboBox or FormComboBox)
        {
            TrackScanBurst(e);
            return;
        }

        // FocusProductSearchRow queues its focus work on the dispatcher first. This lambda is
        // queued after it, so by the time it runs _activeProductSearchBox points at the row editor
        // and the first character is not lost.
        var initialText = e.Text;
        FocusProductSearchRow();
        Dispatcher.BeginInvoke(() =>
        {
            if (_activeProductSearchBox is not TextBox searchBox)
            {
                return;
            }

            searchBox.Text += initialText;
            searchBox.CaretIndex = searchBox.Text.Length;
        });
        // Marking the event handled keeps the character out of the element that had focus before
        // the redirect.
        e.Handled = true;
    }

    /// ورودی اسکنر در اولین نویسه شناسایی می شود؛ پس از اطمینان، فقط همان نویسه
    /// ابتدایی از متن اصلی حذف می شود تا متن انسانی کاربر در همان کنترل باقی بماند.
    private void TrackScanBurst(TextCompositionEventArgs e)
    {
        // Only single printable characters feed the scan buffer; multi-character compositions and
        // control characters are ignored.
        if (e.Text.Length != 1 || char.IsControl(e.Text[0]))
        {
            return;
        }

        // PassThrough saves the focused box's text and selection before the character is inserted,
        // because preview input fires first. If later characters show a scan, that snapshot is
        // restored. SwallowAndUndoStray restores it now. Any action other than PassThrough ends
        // with the character being swallowed.
        switch (_scanBuffer.Push(e.Text[0], DateTime.UtcNow))
        {
            case ScanCharAction.PassThrough:
                _scanStrayBox = Keyboard.FocusedElement as TextBox;
                _scanStrayText = _scanStrayBox?.Text;
                _scanStraySelectionStart = _scanStrayBox?.SelectionStart ?? 0;
                _scanStraySelectionLength = _scanStrayBox?.SelectionLength ?? 0;
                return;
            case ScanCharAction.SwallowAndUndoStray:
                RemoveStrayScanChar();
                break;
        }
        e.Handled = true;
    }

    /// <summary>
    /// Puts back the text and selection saved before the first scanned character. The snapshot is
    /// cleared so a second call cannot restore old text again.
    /// </summary>
    private void RemoveStrayScanChar()
    {
        if (_scanStrayBox is not null && _scanStrayText is not null)
        {
            _scanStrayBox.Text = _scanStrayText;
            _scanStrayBox.Select(_scanStraySelectionStart, _scanStraySelectionLength);
        }

        _scanStrayBox = null;
        _scanStrayText = null;
    }

    /// <summary>
    /// The snapshot is discarded because a taken code no longer needs undoing. Whether a code is
    /// ready is left to the buffer, judged against the current UTC time.
    /// </summary>
    private bool TryTakeScannedCode(out string code)
    {
        _scanStrayBox = null;
        _scanStrayText = null;
        return _scanBuffer.TryTake(DateTime.UtcNow, out code);
    }

    /// <summary>
    /// Writes the code into both the search line model and the visible editor, then resolves it the
    /// same way Enter does.
    /// </summary>
    private async Task AddScannedCodeAsync(string code)
    {
        _selectedProduct = null;
        _searchLine.ProductSearchText = code;
        if (_activeProductSearchBox is not null)
        {
            _activeProductSearchBox.Text = code;
            _activeProductSearchBox.CaretIndex = code.Length;
        }

        await AddBarcodeOrSelectedProductAsync();
    }

    private async void ProductSearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        _activeProductSearchBox = sender as TextBox;

        if (e.Key == Key.Escape)
        {
            HideProductSearch();
            e.Handled = true;
            return;
        }

        // Enter is handled even when the list is empty, because the text may be a barcode or
        // serial that resolves without search results.
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            await AddBarcodeOrSelectedProductAsync();
            return;
        }

        if (ProductResultsList.Items.Count == 0)
        {
            return;
        }

        if (e.Key == Key.Down)
        {
            MoveSelection(ProductResultsList, 1);
            e.Handled = true;
        }
        else if (e.Key == Key.Up)
        {
            MoveSelection(ProductResultsList, -1);
            e.Handled = true;
        }
    }

    /// <summary>
    /// First tries to resolve the trimmed text as a scan code. If the text is empty or nothing
    /// matches, it falls back to the product selected in the results list.
    /// </summary>
    private async Task AddBarcodeOrSelectedProductAsync()
    {
        var generation = _cartGeneration;
        var code = (_activeProductSearchBox?.Text ?? _searchLine.ProductSearchText).Trim();
        if (!string.IsNullOrWhiteSpace(code))
        {
            try
            {
                // For proforma documents forSale is passed as false; for other document types it
                // is true.
                var isQuotation = CurrentDocumentType == SalesDocumentType.Proforma;
                var match = await _productsApi.ResolveScanAsync(code, includeInactive: false,
                    forSale: !isQuotation);
                if (generation != _cartGeneration || _switchingCart)
                {
                    return;
                }
                if (match is not null)
                {
                    // The resolved product is checked again here, so a product that is inactive or
                    // not sellable is rejected with a message instead of being added.
                    if (!match.Product.CanBeSold || !match.Product.IsActive)
                    {
                        ShowFormError(Text("Sales.ProductNotSellable"));
                        return;
                    }

                    AddProductToLines(match.Product, match);
                    return;
                }
            }
            catch (ProductsApiException ex) when (ex.Code == "serial_not_available_for_sale")
            {
                // سریال یافت شده اما آماده فروش نیست؛ ثبت نمی گردد و پیام واضح نمایش می گردد.
                if (generation == _cartGeneration && !_switchingCart)
                {
                    ShowFormError(Text("Sales.SerialNotAvailableForSale"));
                }
                return;
            }
            catch
            {
                // Other failures show the generic load error, but only if the same cart is still
                // active.
                if (generation != _cartGeneration || _switchingCart)
                {
                    return;
                }

                ShowFormError(Text("Products.LoadFailed"));
                return;
            }
        }

        // Reached when the text is blank or the lookup returned no match.
        AddSelectedProductToLines();
    }

    private void CustomerResultsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A null or foreign selection does not clear _selectedCustomer; only a real customer item
        // replaces it.
        if (CustomerResultsList.SelectedItem is CustomerListItem customer)
        {
            _selectedCustomer = customer;
        }
    }

    private void ProductResultsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // As with customers, deselection keeps the previous _selectedProduct.
        if (ProductResultsList.SelectedItem is ProductListItem product)
        {
            _selectedProduct = product;
        }
    }

    private void CustomerResultsList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // A click outside any item still confirms the customer selected before.
        if (TryGetClickedListItem<CustomerListItem>(CustomerResultsList, e, out var customer))
        {
            _selectedCustomer = customer;
        }

        SelectCurrentCustomer();
        e.Handled = true;
    }

    private void ProductResultsList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (TryGetClickedListItem<ProductListItem>(ProductResultsList, e, out var product))
        {
            _selectedProduct = product;
        }

        AddSelectedProductToLines();
        e.Handled = true;
    }

    /// <summary>
    /// Handles keys while focus is inside the results list itself, mirroring the editor's arrow and
    /// Enter keys.
    /// </summary>
    private void ProductResultsList_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Down)
        {
            MoveSelection(ProductResultsList, 1);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Up)
        {
            MoveSelection(ProductResultsList, -1);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Enter)
        {
            AddSelectedProductToLines();
            e.Handled = true;
            return;
        }

        if (e.Key != Key.Escape)
        {
            return;
        }

        HideProductSearch();
        // Focus returns to the editor so typing can continue after the list closes.
        _activeProductSearchBox?.Focus();
        e.Handled = true;
    }

    private void SelectCurrentCustomer()
    {
        // Falls back to the list's highlighted item when no customer was chosen explicitly.
        if (_selectedCustomer is null &&
            CustomerResultsList.SelectedItem is CustomerListItem selectedCustomer)
        {
            _selectedCustomer = selectedCustomer;
        }
        if (_selectedCustomer is null)
        {
            return;
        }

        try
        {
            // Refresh is suspended while the name is written, so CustomerBox_TextChanged does not
            // clear the selection or start a new search. The finally block resets the flag even if
            // the assignment throws.
            _suspendCustomerRefresh = true;
            CustomerBox.Text = _selectedCustomer.Name;
        }
        finally
        {
            _suspendCustomerRefresh = false;
        }

        HideCustomerSearch();
        FocusProductSearchRow();
        UpdatePaymentUi();
    }

    private async void NewCustomerButton_Click(object sender, RoutedEventArgs e)
    {
        // The editor is modal, with this view's window as owner. Only a confirmed dialog that
        // returns a saved customer continues.
        var editor = new CustomerEditorWindow(_customersApi)
        {
            Owner = Window.GetWindow(this)
        };
        if (editor.ShowDialog() != true || editor.SavedCustomer is null)
        {
            return;
        }

        // The saved customer is converted to a list item so it can be used like a customer picked
        // from the search results.
        _selectedCustomer = new CustomerListItem(
            editor.SavedCustomer.Id,
            editor.SavedCustomer.Code,
            editor.SavedCustomer.Name,
            editor.SavedCustomer.Phone,
            editor.SavedCustomer.Email,
            editor.SavedCustomer.Balance,
            editor.SavedCustomer.IsActive,
            editor.SavedCustomer.UpdatedAt);
        try
        {
            _suspendCustomerRefresh = true;
            CustomerBox.Text = _selectedCustomer.Name;
        }
        finally
        {
            _suspendCustomerRefresh = false;
        }

        HideCustomerSearch();
        await LoadCustomersAsync();
        FocusProductSearchRow();
        UpdatePaymentUi();
    }

    private void ResetProductSearch(bool focusSearch)
    {
        // Suspension keeps clearing the text from restarting the debounce timer. The flag is reset
        // right after; it is not guarded by a finally block.
        _suspendProductRefresh = true;
        _searchLine.ProductSearchText = "";
        _activeProductSearchBox?.Clear();
        _suspendProductRefresh = false;
        HideProductSearch();

        if (focusSearch)
        {
            FocusProductSearchRow();
        }
    }

    private void HideProductSearch()
    {
        ProductResultsList.SelectedItem = null;
        ProductResultsBorder.Visibility = Visibility.Collapsed;
        _selectedProduct = null;
    }

    /// <summary>
    /// Deferred to the dispatcher so the grid can create its cells first. It gives up on a posted
    /// view, an unloaded view, a search line no longer in the lines, or a grid with fewer than two
    /// columns, because column index 1 holds the search editor.
    /// </summary>
    private void FocusProductSearchRow()
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (_isPostedDocumentView || !IsLoaded || !_lines.Contains(_searchLine) || LinesGrid.Columns.Count < 2)
            {
                return;
            }

            var content = GridEditing.FocusCell(LinesGrid, _searchLine, LinesGrid.Columns[1], false);
            var searchBox = FindSearchEditor(content);
            if (searchBox is not null)
            {
                _activeProductSearchBox = searchBox;
                searchBox.Focus();
                Keyboard.Focus(searchBox);
                searchBox.CaretIndex = searchBox.Text.Length;
            }
        });
    }

    /// <summary>
    /// Depth-first search of the visual tree that returns the first TextBox named SearchEditor, in
    /// child order.
    /// </summary>
    private static TextBox? FindSearchEditor(DependencyObject? content)
    {
        if (content is null)
        {
            return null;
        }

        if (content is TextBox { Name: "SearchEditor" } textBox)
        {
            return textBox;
        }

        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(content); index++)
        {
            var found = FindSearchEditor(VisualTreeHelper.GetChild(content, index));
            if (found is not null)
            {
                return found;
            }
        }

        return null;
    }

    private void HideCustomerSearch()
    {
        CustomerResultsList.SelectedItem = null;
        CustomerResultsBorder.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// With no selection, Down picks the first item and Up picks the last. Otherwise the index is
    /// clamped. For 5 items, index 4 plus 1 stays at 4, and index 0 minus 1 stays at 0. Callers
    /// check that the list has items first, because on an empty list this would select index 0 or
    /// -1.
    /// </summary>
    private static void MoveSelection(ListBox listBox, int step)
    {
        var index = listBox.SelectedIndex;
        index = index < 0
            ? step > 0 ? 0 : listBox.Items.Count - 1
            : Math.Max(0, Math.Min(listBox.Items.Count - 1, index + step));
        listBox.SelectedIndex = index;
        ScrollSelectionIntoView(listBox);
    }

    private static void ScrollSelectionIntoView(ListBox listBox)
    {
        if (listBox.SelectedItem is null)
        {
            return;
        }

        // Forcing layout first lets ScrollIntoView work on a list that has just been filled or
        // made visible.
        listBox.UpdateLayout();
        listBox.ScrollIntoView(listBox.SelectedItem);
    }

    /// <summary>
    /// Walks up from the clicked element to the nearest ListBoxItem and selects its data. The item
    /// is selected even when its data is not of type T, but false is returned in that case.
    /// </summary>
    private static bool TryGetClickedListItem<T>(ListBox listBox, MouseButtonEventArgs e, out T item)
    {
        var current = e.OriginalSource as DependencyObject;
        while (current is not null)
        {
            if (current is ListBoxItem listBoxItem)
            {
                listBox.SelectedItem = listBoxItem.DataContext;
                if (listBoxItem.DataContext is not T selectedItem)
                {
                    break;
                }

                item = selectedItem;
                return true;
            }

            current = VisualTreeHelper.GetParent(current);
        }

        item = default!;
        return false;
    }
    /// <summary>
    /// Async void is used only for the event handler; all the logic is in PostSaleAsync.
    /// </summary>
    private async void PostButton_Click(object sender, RoutedEventArgs e) =>
        await PostSaleAsync();

    private async Task PostSaleAsync(DocumentPostPrintAction? postPrintAction = null)
    {
        // _isPosting blocks a second post while one is still running, for example from a double
        // click.
        if (_isPostedDocumentView || _isPosting)
        {
            return;
        }

        // Pending cell and row edits are committed first so the grid's values reach the lines. A
        // failed commit stops the post.
        if (!GridEditing.Commit(LinesGrid, DataGridEditingUnit.Cell, exitEditingMode: true) ||
            !GridEditing.Commit(LinesGrid, DataGridEditingUnit.Row, exitEditingMode: true))
        {
            return;
        }

        if (CurrentDocumentType == SalesDocumentType.Proforma)
        {
            await IssueProformaAsync(postPrintAction);
            return;
        }

        ClearFormMessage();
        var validationCode = ValidateBeforePost();
        if (validationCode is not null)
        {
            ShowFormError(Text(validationCode));
            return;
        }

        try
        {
            _isPosting = true;
            LockCartIntent(true);
            // The request id is created only when none exists. It is cleared after success or
            // after a non-cart API error, so a retry after an unknown result sends the same id
            // again.
            _submitClientRequestId ??= Guid.NewGuid().ToString("N");
            PostButton.IsEnabled = false;
            // A stored conversion request is sent again unchanged instead of being rebuilt from
            // the current lines.
            var requestForSubmit = _pendingConversionRequest ?? CreateRequest(_submitClientRequestId);
            // For a conversion, the request is saved through autosave and read back from draft
            // recovery. If the stored id does not match, nothing is submitted, so a submission is
            // never sent without a recoverable copy.
            if (_conversionSourceDocumentId is not null)
            {
                _pendingConversionRequest = requestForSubmit;
                ExecuteAutoSave();

                var stored = DraftRecoveryService.LoadDraft<SalesDraftDto>(CurrentRecoveryKey);
                if (stored?.PendingConversionRequest?.ClientRequestId !=
                    requestForSubmit.ClientRequestId)
                {
                    _pendingConversionRequest = null;
                    ShowFormError(Text("Proformas.RecoverySaveFailed"));
                    return;
                }
                LockConversionIntent(true);
            }
            var result = await SubmitCartAsync(requestForSubmit, null);
            _pendingConversionRequest = null;
            if (_conversionSourceDocumentId is not null)
            {
                LockConversionIntent(false);
            }
            _submitClientRequestId = null;
            // FinishCartAsync reports whether the next cart could be prepared; the sale itself is
            // already posted at this point.
            var hasNext = await FinishCartAsync();
            // A cancelled status produces only a warning and skips the print prompt.
            if (string.Equals(result.Status, "cancelled", StringComparison.Ordinal))
            {
                ShowFormWarning(Text("Sales.Carts.CancelledResult"));
                return;
            }
            if (!hasNext)
            {
                ShowFormWarning(string.Format(Text("Sales.Posted"),
                    result.OfficialNumber) + " " + Text("Sales.Carts.NextFailed"));
            }
            else if (_pendingCartSubmission is not null)
            {
                ShowFormWarning(string.Format(Text("Sales.Posted"),
                    result.OfficialNumber) + " " + Text("Sales.Carts.ResultUnknown"));
            }
            else
            {
                ShowFormSuccess(string.Format(Text("Sales.Posted"), result.OfficialNumber));
            }

            await HandlePostPrintActionAsync(result.DocumentId, result.OfficialNumber, postPrintAction);
        }
        catch (SalesApiException ex)
        {
            // Cart errors keep the request id and the pending conversion request, so the next
            // attempt is the same request.
            if (ex.Code.StartsWith("sales_cart_", StringComparison.Ordinal))
            {
                ShowFormError(ApiErrorMapper.ToMessage(ex.Code, "Sales.Carts.SaveFailed"));
                return;
            }

            // Other API errors end this attempt. The id is cleared, and a conversion is unlocked
            // and autosaved so the draft no longer holds the failed request.
            _submitClientRequestId = null;
            _pendingConversionRequest = null;
            if (_conversionSourceDocumentId is not null)
            {
                LockConversionIntent(false);
                ExecuteAutoSave();
            }
            ShowFormError(ApiErrorMapper.ToMessage(ex.Code, "Sales.PostFailed"));
        }
        catch
        {
            // For unexpected failures the outcome may be unknown, so a pending submission produces
            // a warning rather than an error.
            if (_pendingCartSubmission is not null)
            {
                ShowFormWarning(Text("Sales.Carts.ResultUnknown"));
                return;
            }

            if (_pendingConversionRequest is not null)
            {
                ShowFormWarning(Text("Proformas.ConversionResultUnknown"));
                return;
            }

            ShowFormError(Text("Sales.PostFailed"));
        }
        finally
        {
            _isPosting = false;
            // The cart stays locked while any submission, proforma or conversion request is still
            // pending.
            if (_pendingCartSubmission is null &&
                _pendingProformaRequest is null &&
                _pendingConversionRequest is null)
            {
                LockCartIntent(false);
            }
            // The button is re-enabled according to the user's permission to post sales.
            PostButton.IsEnabled = _canPostSales;
        }
    }

    private async Task HandlePostPrintActionAsync(
        long documentId,
        string officialNumber,
        DocumentPostPrintAction? requestedAction)
    {
        // Without a requested action the user is asked. Actions other than Print and Preview do
        // nothing.
        var action = requestedAction ?? DocumentPostPrintPrompt.Ask(officialNumber);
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
                        ShowFormWarning(Text("Documents.PrintPreviewFallback"));
                    }
                    break;
                case DocumentPostPrintAction.Preview:
                    var previewResult = await DocumentPdfFileActions.PreviewAsync(_documentsApi, documentId);
                    if (previewResult.PreviewOpened)
                    {
                        ShowFormSuccess(Text("Documents.PdfOpened"));
                    }
                    else
                    {
                        ShowFormWarning(string.Format(
                            Text("Documents.PdfSavedPreviewFailed"), previewResult.Path));
                    }
                    break;
            }
        }
        catch (DocumentPdfApiException ex)
        {
            ShowFormError(ApiErrorMapper.ToMessage(ex.Code, "Documents.PrintFailed"));
        }
        catch
        {
            ShowFormError(Text("Documents.PrintFailed"));
        }
    }

    /// <summary>
    /// Returns a message key for the first rule that fails, or null when posting may continue.
    /// </summary>
    private string? ValidateBeforePost()
    {
        if (_pendingCartSubmission is not null)
        {
            // نتیجه نهایی POST قبلی نامشخص مانده است و داده را باید بدون تغییر بازیابی کرد.
            return null;
        }

        // The same applies to a stored conversion request, which must be sent as it was saved.
        if (_pendingConversionRequest is not null)
        {
            return null;
        }

        // In a conversion, every real line must map to a source proforma line and must not be a
        // free line.
        if (_conversionSourceDocumentId is not null &&
            _lines.Any(x => !x.IsSearchRow && (x.IsFreeLine || x.ProformaSourceLineNumber is null)))
        {
            return "Proformas.MappingRequired";
        }

        // A customer is required only for Sale documents.
        if (CurrentDocumentType == SalesDocumentType.Sale && _selectedCustomer is null)
        {
            return "Sales.CustomerRequired";
        }

        var lines = _lines.Where(x => !x.IsSearchRow).ToArray();
        if (lines.Length == 0)
        {
            return "Sales.LinesRequired";
        }
        if (!DocumentPrecision.IsCurrencyExact(EnteredGlobalDiscountValue))
        {
            return "Documents.InvalidLinePrecision";
        }
        // A partial payment must lie strictly between zero and the total. With a total of 100,
        // both 0 and 100 are rejected.
        if (CurrentPaymentStatus == "partial")
        {
            var total = SalesCalculationService.CalculateTotal(
                lines, CurrentDocumentType, _roundingPrecision, CurrentGlobalDiscountMode,
                EnteredGlobalDiscountValue);
            var paid = SalesCalculationService.NormalizePaidAmount(
                CurrentPaymentStatus, EnteredPaidAmount, total);
            if (paid <= 0 || paid >= total)
            {
                return "Sales.InvalidPayment";
            }
        }

        foreach (var line in lines)
        {
            // For serial-tracked lines the unit price is replaced by zero, so it is left out of
            // the precision check.
            var anchor = line.IsSerialTracked ? 0m : line.UnitPrice;
            if (!DocumentPrecision.IsLineExact(
                    line.Quantity, anchor, line.TaxRate, line.DiscountPercent, line.DiscountValue))
            {
                return "Documents.InvalidLinePrecision";
            }
            if (line.Quantity <= 0 || line.UnitPrice < 0)
            {
                return "Sales.InvalidLine";
            }
            if (line.DiscountPercent < 0 || line.DiscountPercent > 100)
            {
                return "Documents.InvalidLineDiscount";
            }
            if (line.TrackByLot && !line.LotId.HasValue)
            {
                return "Sales.LotRequired";
            }
            // A serial-tracked line needs a whole quantity equal to its serial count. A quantity
            // of 2.5 fails the integer rule; a quantity of 3 with 2 serials is a mismatch.
            if (line.IsSerialTracked)
            {
                if (line.Quantity != decimal.Truncate(line.Quantity))
                {
                    return "Sales.SerialQuantityIntegerRequired";
                }
                if (line.SerialUnits.Count != (int)line.Quantity)
                {
                    return "Sales.SerialQuantityMismatch";
                }
            }
        }

        // The same serial unit used on any two lines, or twice on one line, is rejected.
        return lines.SelectMany(x => x.SerialUnits)
            .GroupBy(x => x.SerialUnitId)
            .Any(x => x.Count() > 1)
                ? "Sales.SerialDuplicate"
                : null;
    }
}
