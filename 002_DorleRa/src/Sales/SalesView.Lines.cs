/*
 * Manages the editable lines of a sales document and the header inputs that feed its totals:
 * products from search or scan become lines, serial-tracked lines get their units from a scan or
 * the tracking dialog, and compatible serial lines are merged. The lines share one collection with
 * a temporary search row, which most operations skip. Each line is subscribed to
 * Line_PropertyChanged when added and unsubscribed when removed, so edits to a line flow into
 * RecalculateDocument. RecalculateDocument passes the lines and the parsed tax, discount and
 * payment inputs to SalesCalculationService, writes the totals to the screen and saves the draft
 * automatically. Switches between document types go through AllowProformaModeChange before the UI
 * and line tax rates are updated.
 */
using GarviLio.Pro.Core.Proformas;
using GarviLio.Pro.Core.Customers;
using GarviLio.Pro.Core.Inventory;
using GarviLio.Pro.Core.Products;
using GarviLio.Pro.Core.Sales;
using GarviLio.Pro.Core.Shared;
using DorleRa.Shared.Forms;
using DorleRa.Shared.Printing;
using DorleRa.Shared.Grids;
using DorleRa.Shared.UnsavedChanges;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Buffers;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace DorleRa.Sales
{
    public partial class SalesView : System.Windows.Controls.UserControl, IHasUnsavedChanges
    {
        /// <summary>
        /// The order of checks decides the path: pending requests or posting block input,
        /// conversion mode maps the product onto source lines, proforma mode has its own add path,
        /// and only then are stock, merging and new lines handled.
        /// </summary>
        private void AddProductToLines(ProductListItem product, ProductScanMatch? scan = null)
        {
            // While a proforma request, a conversion request or a posting is in progress, the
            // product is dropped, so the lines stay unchanged during that operation.
            if (_pendingProformaRequest is not null || _pendingConversionRequest is not null || _isPosting)
            {
                return;
            }

            // This check runs before the proforma check, so conversion mode wins even when the
            // document type is Proforma.
            if (_conversionSourceDocumentId is not null)
            {
                MapProformaProduct(product);
                return;
            }

            if (CurrentDocumentType == SalesDocumentType.Proforma)
            {
                AddProformaProduct(product);
                return;
            }

            // The stock check only runs for non-proforma, non-conversion documents, because those
            // paths have already returned.
            if (product.IsOutOfStock)
            {
                ShowFormError(Text("Sales.InsufficientStock"));
                return;
            }

            // Empty or whitespace tracking modes become "none", so comparisons with existing lines
            // use a single spelling.
            var trackingMode = string.IsNullOrWhiteSpace(product.TrackingMode) ? "none" : product.TrackingMode;
            var isSerialTracked = trackingMode is "serial" or "lot_serial";

            // Only products that are not serial tracked can match here, because the predicate
            // starts with !isSerialTracked; the first line with the same product id and tracking
            // mode absorbs the scan. Scanning an untracked product three times gives one line with
            // quantity 3.
            var existing = _lines.FirstOrDefault(x =>
                !isSerialTracked &&
                x.ProductId == product.Id &&
                string.Equals(x.TrackingMode, trackingMode, StringComparison.Ordinal) &&
                (trackingMode != "lot_serial" || x.LotId is null));
            if (existing is not null)
            {
                existing.Quantity += 1;
                ResetProductSearch(true);
                return;
            }

            // A serial-tracked product reuses any existing serial line of the same product,
            // whatever its lot. Quantity grows by one, but no serial unit is attached on this
            // path.
            var existingSerialLine = isSerialTracked
                ? _lines.FirstOrDefault(x => x.ProductId == product.Id && x.IsSerialTracked)
                : null;
            if (existingSerialLine is not null)
            {
                existingSerialLine.Quantity += 1;
                ResetProductSearch(true);

                // Keep the operator in the POS flow after matching an existing
                // serial row; opening the serial picker on every repeated scan
                // would interrupt high-volume scanner/keyboard entry.
                Dispatcher.BeginInvoke(FocusProductSearchRow);
                return;
            }

            // A new line starts with quantity 1 at the sale price. Only invoices take the header
            // tax rate; any other type starts at 0.
            var line = new SalesEditorLine
            {
                ProductId = product.Id,
                ProductSku = product.Sku,
                ProductName = product.Name,
                UnitCode = product.UnitCode,
                TrackInventory = product.TrackInventory,
                TrackByLot = product.TrackByLot,
                TrackingMode = trackingMode,
                Quantity = 1m,
                UnitPrice = product.SalePrice,
                TaxRate = CurrentDocumentType == SalesDocumentType.Invoice ? CurrentTaxRate : 0,
                PurchasePrice = product.PurchasePrice,
                CanViewPurchasePrice = _canViewPurchasePrice,
                UnitsPerCarton = product.LastUnitsPerCarton
            };
            // The line is subscribed before it is inserted, so its later edits trigger
            // recalculation.
            SubscribeLine(line);
            // The product line takes the search row's place, and a fresh search row follows it.
            ReplaceSearchRowWith(line);
            HideProductSearch();
            _selectedProduct = null;
            _activeProductSearchBox = null;

            // A scan that already resolved a serial unit skips the tracking dialog. If that serial
            // is already on another line, TryApplyResolvedSerial has removed the new line, and
            // this method must stop using it.
            if (scan?.Serial is not null)
            {
                if (!TryApplyResolvedSerial(line, scan.Serial))
                {
                    return;
                }

                // Once the serial is attached, the new line can fold into an existing serial line
                // of the same product, lot, tax and discount.
                MergeCompatibleSerialLines(line);
                RecalculateDocument();
                ClearFormMessage();
                FocusProductSearchRow();
                return;
            }

            if (!line.HasTracking)
            {
                FocusProductSearchRow();
            }

            // The tracking dialog is queued on the dispatcher, so it opens after this handler and
            // the grid update have finished.
            if (line.HasTracking)
            {
                _ = Dispatcher.BeginInvoke(() => OpenTrackingEditor(line));
            }
        }

        /// <summary>
        /// Compares the scanned serial with every serial on non-search lines. The new line has no
        /// units yet, so it cannot match itself. On a duplicate, the line is unsubscribed, removed
        /// and false is returned. Otherwise the line takes the serial's lot and the unit is added.
        /// </summary>
        private bool TryApplyResolvedSerial(SalesEditorLine line, ProductScanSerialInfo serial)
        {
            var alreadyUsed = _lines
                .Where(x => !x.IsSearchRow)
                .SelectMany(x => x.SerialUnits)
                .Select(x => x.SerialUnitId)
                .ToHashSet();
            if (alreadyUsed.Contains(serial.SerialUnitId))
            {
                ShowFormError(Text("Sales.ScanSerialAlreadyUsed"));
                UnsubscribeLine(line);
                _lines.Remove(line);
                return false;
            }

            line.LotId = serial.LotId;
            line.LotCode = serial.LotCode;
            // A planned price of zero or less falls back to the line price. For example, planned 0
            // with a unit price of 15000 gives an actual price of 15000.
            line.SerialUnits.Add(new SalesEditorSerialUnit
            {
                SerialUnitId = serial.SerialUnitId,
                Imei = serial.Imei,
                SerialNumber = serial.SerialNumber,
                ConditionCode = serial.ConditionCode,
                LotId = serial.LotId,
                PlannedSalePrice = serial.PlannedSalePrice,
                ActualSalePrice = serial.PlannedSalePrice > 0 ? serial.PlannedSalePrice : line.UnitPrice
            });
            line.RefreshSerialUnitCount();
            line.ApplySerialPricing();
            return true;
        }

        private void ReplaceSearchRowWith(SalesEditorLine line)
        {
            // The fresh search row is built before the swap and then stored in _searchLine, so the
            // field points at the row that is in the collection.
            var replacement = CreateSearchLine();
            // Insert the resolved product first so the temporary search row
            // does not become the final line after its own removal.
            _lines.ReplaceEntry(_searchLine, line, replacement);
            _searchLine = replacement;
        }

        private void EditTrackingButton_Click(object sender, RoutedEventArgs e)
        {
            // Tracking edits are ignored on posted documents, on lines without tracking and on the
            // search row.
            if (_isPostedDocumentView)
            {
                return;
            }
            if (sender is not FrameworkElement { DataContext: SalesEditorLine line } || !line.HasTracking)
            {
                return;
            }
            if (line.IsSearchRow)
            {
                return;
            }
            OpenTrackingEditor(line);
        }

        /// <summary>
        /// Serial ids used on every other line are passed to the dialog as alreadySelected. This
        /// line's own units are left out of that set, so they stay selectable. A cancelled dialog
        /// leaves the line untouched. On OK, the line's lot and units are replaced entirely by the
        /// dialog's selection.
        /// </summary>
        private void OpenTrackingEditor(SalesEditorLine line)
        {
            var alreadySelected = _lines
                .Where(x => !x.IsSearchRow && x != line)
                .SelectMany(x => x.SerialUnits)
                .Select(x => x.SerialUnitId)
                .ToHashSet();
            var window = new SalesTrackingWindow(_inventoryApi, line, alreadySelected)
            {
                Owner = Window.GetWindow(this)
            };

            if (window.ShowDialog() != true)
            {
                return;
            }

            line.LotId = window.LotId;
            line.LotCode = window.LotCode;
            line.SerialUnits.Clear();
            line.SerialUnits.AddRange(window.SerialUnits);
            line.RefreshSerialUnitCount();
            line.ApplySerialPricing();
            MergeCompatibleSerialLines(line);
            RecalculateDocument();
            ClearFormMessage();
            FocusProductSearchRow();
        }

        private void MergeCompatibleSerialLines(SalesEditorLine targetLine)
        {
            // Merging is skipped in conversion mode and for lines that are not serial tracked.
            if (_conversionSourceDocumentId is not null || !targetLine.IsSerialTracked)
            {
                return;
            }

            // ToArray takes a snapshot of the matching lines, because _lines is changed inside the
            // loop. For example, a target with units A and B plus a source with B and C leaves the
            // target with A, B and C, quantity 3, and removes the source.
            foreach (var source in _lines.Where(x => x != targetLine && CanMergeSerialLine(targetLine, x)).ToArray())
            {
                // The id set is rebuilt for each source, so it also includes units merged from
                // earlier sources.
                var existingIds = targetLine.SerialUnits.Select(x => x.SerialUnitId).ToHashSet();
                foreach (var unit in source.SerialUnits)
                {
                    if (existingIds.Add(unit.SerialUnitId))
                    {
                        targetLine.SerialUnits.Add(unit);
                    }
                }
                // After a merge, quantity follows the number of distinct units rather than the sum
                // of the two quantities.
                targetLine.Quantity = targetLine.SerialUnits.Count;
                targetLine.RefreshSerialUnitCount();
                targetLine.ApplySerialPricing();
                UnsubscribeLine(source);
                _lines.Remove(source);
            }
        }

        /// <summary>
        /// Serial lines of the same product and lot with the same discount and tax merge into one;
        /// the merged line's price is then the average of its units' prices.
        /// </summary>
        private static bool CanMergeSerialLine(SalesEditorLine target, SalesEditorLine source) =>
            !source.IsSearchRow && source.IsSerialTracked && source.ProductId == target.ProductId
            && source.LotId == target.LotId && source.TaxRate == target.TaxRate
            && source.DiscountMode == target.DiscountMode && source.DiscountValue == target.DiscountValue
            && source.DiscountPercent == target.DiscountPercent;

        private void LinesGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
        {
            // The edit is cancelled only when EndLineEdit returns false.
            e.Cancel = !EndLineEdit(GridEditContext.From(e));
        }

        private bool EndLineEdit(GridEditContext context)
        {
            // Recalculation is queued, so it runs after this handler returns and the grid has
            // committed the edited value into the line.
            _ = Dispatcher.BeginInvoke(RecalculateDocument);
            return true;
        }

        private void LinesGrid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Walks up from the clicked element to its DataGridRow. A right-click outside any row
            // leaves the selection as it is.
            for (var parent = e.OriginalSource as DependencyObject; parent is not null; parent = VisualTreeHelper.GetParent(parent))
            {
                if (parent is DataGridRow row)
                {
                    // Mirror Excel/ERP: right-click must also change the active row.
                    row.IsSelected = true;
                    // The remove menu item acts on SelectedItem, so the row under the cursor must
                    // become selected here.
                    LinesGrid.SelectedItem = row.Item;
                    row.Focus();
                    break;
                }
            }
        }

        private void RemoveSelectedLineMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Lines cannot be removed on posted documents or in conversion mode, and the search
            // row is never removed.
            if (_isPostedDocumentView)
            {
                return;
            }

            if (_conversionSourceDocumentId is not null)
            {
                return;
            }

            if (LinesGrid.SelectedItem is SalesEditorLine line)
            {
                if (line.IsSearchRow)
                {
                    return;
                }
                UnsubscribeLine(line);
                _lines.Remove(line);
                RecalculateDocument();
            }
        }

        private void SubscribeLine(SalesEditorLine line)
        {
            line.PropertyChanged += Line_PropertyChanged;
        }

        private void UnsubscribeLine(SalesEditorLine line)
        {
            line.PropertyChanged -= Line_PropertyChanged;
        }

        /// <summary>
        /// Any property change on a subscribed line triggers a full recalculation, including the
        /// draft autosave.
        /// </summary>
        private void Line_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            RecalculateDocument();
        }

        private void LineDiscountModeToggle_Click(object sender, RoutedEventArgs e)
        {
            if (_isPostedDocumentView)
            {
                return;
            }
            if (sender is FrameworkElement { DataContext: SalesEditorLine line } && !line.IsSearchRow)
            {
                // "amount" flips to "percent"; any other value, including "percent", becomes
                // "amount".
                line.DiscountMode = line.DiscountMode == "amount" ? "percent" : "amount";
            }
        }

        private void FocusLineForEditing(SalesEditorLine line)
        {
            // The focus request runs later, so the line and the grid state are checked again when
            // it runs: the line may have been removed or the grid locked in the meantime.
            _ = Dispatcher.BeginInvoke(() =>
            {
                if (!_lines.Contains(line) || LinesGrid.IsReadOnly || !LinesGrid.IsEnabled || LineQuantityColumn.IsReadOnly)
                {
                    return;
                }
                GridEditing.FocusCell(LinesGrid, line, LineQuantityColumn, true);
            });
        }

        private void DocumentTypeRadio_Checked(object sender, RoutedEventArgs e)
        {
            // When the change is refused, the previous radio has already been checked again, so no
            // UI update or recalculation is done.
            if (!AllowProformaModeChange())
            {
                return;
            }

            UpdateDocumentTypeUi();
            RecalculateDocument();
        }

        private void TaxRateBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Delivery documents have no tax, so edits to the tax box are ignored for them.
            if (CurrentDocumentType == SalesDocumentType.Delivery)
            {
                return;
            }

            // Every line in the collection, including the search row, takes the header rate. In
            // conversion mode ProformaTaxRate is overwritten too, so UpdateDocumentTypeUi later
            // restores this rate instead of the proforma's rate.
            foreach (var line in _lines)
            {
                line.TaxRate = CurrentTaxRate;
                if (_conversionSourceDocumentId is not null)
                {
                    line.ProformaTaxRate = CurrentTaxRate;
                }
            }
            RecalculateDocument();
        }

        private void PaymentSelection_Changed(object sender, SelectionChangedEventArgs e)
        {
            PaymentFields_Changed(sender, e);
        }

        private void PaymentFields_Changed(object sender, RoutedEventArgs e)
        {
            UpdatePaymentUi();
        }

        private void PaidAmountBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The flag is set while SetPaidAmountText writes the box, so its own write does not
            // start RecalculateDocument again.
            if (!_suspendPaidAmountTextChanged)
            {
                RecalculateDocument();
            }
        }

        private void PaidAmountBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // While the box has focus during a partial payment, RecalculateDocument leaves the
            // typed text alone. On leaving the box, the text becomes the normalized paid amount.
            if (CurrentPaymentStatus == "partial")
            {
                SetPaidAmountText(CurrentPaidAmount);
            }
        }

        private void UpdateDocumentTypeUi()
        {
            // Every type other than Delivery counts as taxable here, Proforma included.
            var isInvoice = CurrentDocumentType != SalesDocumentType.Delivery;
            TaxRatePanel.Visibility = isInvoice ? Visibility.Visible : Visibility.Collapsed;
            LineTaxRateColumn.Visibility = isInvoice ? Visibility.Visible : Visibility.Collapsed;
            if (!_isPostedDocumentView && CurrentDocumentType != SalesDocumentType.Proforma)
            {
                foreach (var line in _lines)
                {
                    // Outside conversion mode, lines take the header rate. During conversion they
                    // keep the proforma's stored rate, or the header rate when none is stored.
                    // Delivery sets the rate to 0.
                    line.TaxRate = isInvoice
                        ? _conversionSourceDocumentId is null ? CurrentTaxRate : line.ProformaTaxRate ?? CurrentTaxRate
                        : 0;
                }
            }
            // A delivery with no customer is a cash sale, so payment is forced to paid and cash.
            if (!_isPostedDocumentView && !isInvoice && _selectedCustomer is null)
            {
                SelectPaymentStatus("paid");
                SelectPaymentMethod("cash");
            }
            UpdatePaymentUi();
            UpdateProformaUi();
        }

        private void UpdatePaymentUi()
        {
            // For a cash sale the status box is also disabled. A pending status disables the
            // method box, and only a partial status shows the paid amount box.
            var cashSale = CurrentDocumentType == SalesDocumentType.Delivery && _selectedCustomer is null;
            if (!_isPostedDocumentView && cashSale && CurrentPaymentStatus != "paid")
            {
                SelectPaymentStatus("paid");
                SelectPaymentMethod("cash");
            }
            var pending = CurrentPaymentStatus == "pending";
            var partial = CurrentPaymentStatus == "partial";
            PaymentStatusBox.IsEnabled = !cashSale;
            PaymentMethodBox.IsEnabled = !pending;
            PaidAmountLabel.Visibility = partial ? Visibility.Visible : Visibility.Collapsed;
            PaidAmountBox.Visibility = partial ? Visibility.Visible : Visibility.Collapsed;
            PaidAmountBox.IsEnabled = partial;
            RecalculateDocument();
        }

        private decimal EnteredGlobalDiscountValue
        {
            get
            {
                // Text that cannot be parsed, and negative values, read as 0.
                return UiNumberParser.TryReadDecimal(GlobalDiscountValueBox.Text, out var parsed)
                    ? Math.Max(0, parsed) : 0;
            }
        }

        /// <summary>
        /// An empty or zero discount reports "none", whatever the toggle shows, so the calculation
        /// applies no discount.
        /// </summary>
        private string CurrentGlobalDiscountMode => EnteredGlobalDiscountValue <= 0 ? "none" : _globalDiscountMode;

        private void ApplyGlobalDiscount(string mode, decimal value)
        {
            // Any mode other than "amount" becomes "percent". A value of 0 or less clears the box;
            // other values are shown with up to two decimals in the current culture, for example
            // 12.5 as "12.5" and 3 as "3".
            _globalDiscountMode = mode == "amount" ? "amount" : "percent";
            GlobalDiscountModeButton.Content = _globalDiscountMode == "amount" ? "DA" : "%";
            GlobalDiscountValueBox.Text = value <= 0 ? "" : value.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        }

        private void GlobalDiscount_Changed(object sender, TextChangedEventArgs e) => RecalculateDocument();
        private void GlobalDiscount_LostFocus(object sender, RoutedEventArgs e) => RecalculateDocument();

        private void GlobalDiscountModeToggle_Click(object sender, RoutedEventArgs e)
        {
            if (_isPostedDocumentView)
            {
                return;
            }
            _globalDiscountMode = _globalDiscountMode == "amount" ? "percent" : "amount";
            GlobalDiscountModeButton.Content = _globalDiscountMode == "amount" ? "DA" : "%";
            RecalculateDocument();
        }
        private void RecalculateDocument()
        {
            // All totals come from SalesCalculationService; this method only parses the inputs and
            // displays the results.
            var totals = SalesCalculationService.Recalculate(
                _lines, CurrentDocumentType, CurrentPaymentStatus, EnteredPaidAmount,
                _roundingPrecision, CurrentGlobalDiscountMode, EnteredGlobalDiscountValue);
            LineCountText.Text = totals.LineCount.ToString(System.Globalization.CultureInfo.CurrentCulture);
            SubtotalText.Text = UiDisplayFormat.Amount(totals.Subtotal);
            TaxText.Text = UiDisplayFormat.Amount(totals.TaxAmount);
            TotalText.Text = UiDisplayFormat.Amount(totals.Total);
            RemainingText.Text = UiDisplayFormat.Amount(totals.RemainingAmount);
            // The paid amount is written back unless the user is typing a partial amount, so the
            // caret is not disturbed while typing.
            if (CurrentPaymentStatus != "partial" || !PaidAmountBox.IsKeyboardFocusWithin)
            {
                SetPaidAmountText(totals.PaidAmount);
            }
            LinesHintText.Text = totals.LineCount == 0
                ? Text("Sales.ProductSearchHelp")
                : Text("Sales.EditLinesHelp");
            // Every recalculation saves the draft, so any line or header edit reaches the draft.
            AutoSaveDraft();
        }

        private decimal CurrentTaxRate
        {
            get
            {
                // The rate is clamped to 0–100: "120" gives 100, "-5" gives 0, and text that
                // cannot be parsed gives 0.
                return UiNumberParser.TryReadDecimal(TaxRateBox.Text, out var parsed)
                    ? Math.Max(0m, Math.Min(100m, parsed))
                    : 0;
            }
        }

        private string CurrentPaymentStatus
        {
            // With no selection or no tag, the status defaults to "paid".
            get => ((PaymentStatusBox.SelectedItem as ComboBoxItem)?.Tag?.ToString()) ?? "paid";
        }

        private string CurrentPaymentMethod
        {
            get
            {
                // A pending payment has no method.
                if (CurrentPaymentStatus == "pending")
                {
                    return null!;
                }
                return ((PaymentMethodBox.SelectedItem as ComboBoxItem)?.Tag?.ToString()) ?? "cash";
            }
        }

        private decimal CurrentPaidAmount
        {
            // The total is computed again with the same inputs RecalculateDocument uses, and
            // NormalizePaidAmount derives the paid amount from the status, the entered amount and
            // that total.
            get => SalesCalculationService.NormalizePaidAmount(
                CurrentPaymentStatus,
                EnteredPaidAmount,
                SalesCalculationService.CalculateTotal(
                    _lines,
                    CurrentDocumentType,
                    _roundingPrecision,
                    CurrentGlobalDiscountMode,
                    EnteredGlobalDiscountValue));
        }

        private decimal EnteredPaidAmount
        {
            get
            {
                // Negative entries read as 0.
                return UiNumberParser.TryReadDecimal(PaidAmountBox.Text, out var parsed)
                    ? Math.Max(0m, parsed)
                    : 0;
            }
        }

        private void SetPaidAmountText(decimal amount)
        {
            var display = UiDisplayFormat.Amount(amount);
            // Matching text is left alone, which avoids a needless write and TextChanged event.
            if (string.Equals(PaidAmountBox.Text, display, StringComparison.Ordinal))
            {
                return;
            }

            _suspendPaidAmountTextChanged = true;
            try
            {
                PaidAmountBox.Text = display;
            }
            finally
            {
                // The flag is reset in finally, so a failing write cannot leave later user edits
                // ignored.
                _suspendPaidAmountTextChanged = false;
            }
        }

        private void SelectPaymentStatus(string status)
        {
            foreach (var item in PaymentStatusBox.Items.OfType<ComboBoxItem>())
            {
                // Tags are matched without regard to case. An unknown status leaves the current
                // selection unchanged.
                if (string.Equals(item.Tag?.ToString(), status, StringComparison.OrdinalIgnoreCase))
                {
                    PaymentStatusBox.SelectedItem = item;
                    return;
                }
            }
        }

        private void SelectPaymentMethod(string method)
        {
            foreach (var item in PaymentMethodBox.Items.OfType<ComboBoxItem>())
            {
                if (string.Equals(item.Tag?.ToString(), method, StringComparison.OrdinalIgnoreCase))
                {
                    PaymentMethodBox.SelectedItem = item;
                    return;
                }
            }
        }

        private bool AllowProformaModeChange()
        {
            // Setting IsChecked below raises Checked again. This flag makes that nested call
            // return false at once.
            if (_restoringEntryType)
            {
                return false;
            }

            var current = CurrentDocumentType;
            // Only switches into or out of Proforma are blocked, and only after the initial load,
            // outside posted view, when at least one line other than the search row exists. For
            // example, an invoice with two lines refuses a switch to Proforma but allows one to
            // Delivery.
            if (_initialLoadCompleted && !_isPostedDocumentView && current != _lastEntryType &&
                (current == SalesDocumentType.Proforma || _lastEntryType == SalesDocumentType.Proforma) &&
                _lines.Any(x => !x.IsSearchRow))
            {
                // Switching into or out of proforma mode is blocked once lines exist.
                _restoringEntryType = true;
                try
                {
                    if (_lastEntryType == SalesDocumentType.Proforma)
                    {
                        ProformaTypeRadio.IsChecked = true;
                    }
                    else if (_lastEntryType == SalesDocumentType.Invoice)
                    {
                        InvoiceTypeRadio.IsChecked = true;
                    }
                    else
                    {
                        DeliveryTypeRadio.IsChecked = true;
                    }
                }
                finally
                {
                    _restoringEntryType = false;
                }

                ShowFormWarning(Text("Proformas.ModeChangeBlocked"));
                return false;
            }

            // Only accepted changes update _lastEntryType, so a blocked switch restores the type
            // that was last accepted.
            _lastEntryType = current;
            return true;
        }

    }
}
