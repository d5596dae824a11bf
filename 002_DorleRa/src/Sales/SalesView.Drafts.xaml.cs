/*
 * Turns the sales editor's state into a create request, resets the editor, detects unsaved edits
 * and keeps a recoverable local draft. Dirty tracking compares text signatures: CurrentSignature
 * flattens header fields and every real line into one string, and HasUnsavedChanges compares it
 * with _cleanSignature, which ResetEditor and MarkClean capture. When a cart is active, it
 * compares CartSignature with _serverCartSignature instead. AutoSaveDraft only restarts
 * _draftAutoSaveTimer, while ExecuteAutoSave writes or deletes the draft under CurrentRecoveryKey.
 * CaptureDraft and ApplyDraft mirror each other, and ApplyDraft leaves the editor dirty.
 */
using GarviLio.Pro.Core.Customers;
using GarviLio.Pro.Core.Inventory;
using GarviLio.Pro.Core.Products;
using GarviLio.Pro.Core.Proformas;
using GarviLio.Pro.Core.Sales;
using DorleRa.Shared;
using DorleRa.Shared.UnsavedChanges;
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace DorleRa.Sales;

public partial class SalesView : System.Windows.Controls.UserControl, IHasUnsavedChanges
{
    /// <summary>
    /// Builds the request from current controls and fields, skipping the search row. Without a
    /// chosen customer, the typed or walk-in name is sent with a null id. The picked day becomes
    /// midnight: for a conversion it has offset zero, otherwise it takes the local offset for that
    /// day. So in a +02:00 zone, the same pick gives 00:00+02:00 normally but 00:00+00:00 for a
    /// conversion. With no date picked, the current time is used.
    /// </summary>
    private SalesOrderCreateRequest CreateRequest(string clientRequestId)
    {
        return new SalesOrderCreateRequest(
            clientRequestId,
            CurrentDocumentTypeCode,
            _selectedCustomer?.Id,
            _selectedCustomer?.Name ?? NormalizeWalkInCustomerName(),
            DocumentDatePicker.SelectedDate is { } selectedDate
                ? _conversionSourceDocumentId is not null
                    ? new DateTimeOffset(DateTime.SpecifyKind(selectedDate.Date, DateTimeKind.Utc))
                    : new DateTimeOffset(selectedDate.Date, TimeZoneInfo.Local.GetUtcOffset(selectedDate.Date))
                : DateTimeOffset.Now,
            CurrentPaymentStatus,
            CurrentPaymentMethod,
            CurrentPaidAmount,
            string.IsNullOrWhiteSpace(NotesBox.Text) ? null : NotesBox.Text.Trim(),
            _lines
                .Where(x => !x.IsSearchRow)
                .Select(x => new SalesOrderLineCreateRequest(
                    x.ProductId,
                    x.Quantity,
                    x.UnitPrice,
                    x.DiscountPercent,
                    CurrentDocumentType == SalesDocumentType.Sale ? x.TaxRate : 0m,
                    x.LotId,
                    null,
                    x.SerialUnits.Select(s => new SalesLineSerialCreateRequest(s.SerialUnitId, s.ActualSalePrice, s.Notes)).ToArray(),
                    x.DiscountMode,
                    x.DiscountValue,
                    x.HasCarton ? x.CartonsCount : null,
                    x.HasCarton ? x.UnitsPerCarton : null,
                    x.ProformaSourceLineNumber))
                .ToArray(),
            _correctionSourceDocumentId,
            CurrentGlobalDiscountMode,
            EnteredGlobalDiscountValue,
            _conversionSourceDocumentId,
            _conversionSourceIdentity);
    }

    /// <summary>
    /// Blank or whitespace-only text yields the localized walk-in label; anything else is trimmed,
    /// so " Ana " becomes "Ana".
    /// </summary>
    private string NormalizeWalkInCustomerName()
    {
        return string.IsNullOrWhiteSpace(CustomerBox.Text) ? Text("Sales.WalkInCustomer") : CustomerBox.Text.Trim();
    }

    /// <summary>
    /// MarkClean runs after ResetEditor so the fresh state counts as clean, and it removes the
    /// recovery draft when a cart is active.
    /// </summary>
    private void ResetAfterPost()
    {
        ResetEditor();
        MarkClean();
    }

    /// <summary>
    /// Returns the editor to an empty document and records that state as clean. Passing newDocument
    /// also clears the form message, selects delivery and sets proforma validity to 30 days ahead.
    /// </summary>
    private void ResetEditor(bool newDocument = false)
    {
        ClearConversion(true);

        // Real lines are detached before the collection is cleared; the search row is skipped.
        foreach (var line in _lines.Where(x => !x.IsSearchRow).ToArray())
            UnsubscribeLine(line);

        _lines.Clear();
        // A new search row becomes the only row, so later lines are inserted ahead of it.
        _searchLine = CreateSearchLine();
        _lines.Add(_searchLine);
        _selectedCustomer = null;
        CustomerBox.Clear();
        ResetProductSearch(false);
        NotesBox.Clear();
        GlobalDiscountValueBox.Clear();
        _globalDiscountMode = "percent";
        GlobalDiscountModeButton.Content = "%";
        DocumentDatePicker.SelectedDate = DateTime.Today;

        if (newDocument)
        {
            ClearFormMessage();
            DeliveryTypeRadio.IsChecked = true;
            ProformaValidUntilPicker.SelectedDate = DateTime.Today.AddDays(30);
        }

        // Payment always falls back to paid, cash, amount 0, whether or not newDocument is set.
        SelectPaymentStatus("paid");
        SelectPaymentMethod("cash");
        SetPaidAmountText(0);
        _correctionSourceDocumentId = null;
        RecalculateDocument();

        // Stopping both timers keeps a pending auto-save or product search from acting on the
        // cleared editor.
        _draftAutoSaveTimer.Stop();
        _productSearchDebounceTimer.Stop();
        // Taken after RecalculateDocument and the timer stops, so the reset values themselves are
        // the clean baseline.
        _cleanSignature = CurrentSignature();
        UpdateResetCartState();
    }

    /// <summary>
    /// Always false before the initial load and for posted documents. With an active cart the
    /// server's cart signature is the baseline; otherwise the locally captured one is.
    /// </summary>
    public bool HasUnsavedChanges =>
        _initialLoadCompleted &&
        !_isPostedDocumentView &&
        (_activeCart.HasValue
            ? CartSignature() != _serverCartSignature
            : CurrentSignature() != _cleanSignature);

    private void MarkClean()
    {
        _cleanSignature = CurrentSignature();

        // The draft is kept while a cart switch is in progress.
        if (_activeCart is not null && !_switchingCart)
        {
            DraftRecoveryService.DeleteDraft(CurrentRecoveryKey);
        }
    }

    /// <summary>
    /// Stop then Start restarts the interval, so a burst of edits ends in a single save once typing
    /// pauses. Nothing is scheduled before the first load, on posted views or during a cart switch.
    /// </summary>
    private void AutoSaveDraft()
    {
        if (!_initialLoadCompleted || _isPostedDocumentView || _switchingCart)
        {
            return;
        }

        _draftAutoSaveTimer.Stop();
        _draftAutoSaveTimer.Start();
    }

    private void ExecuteAutoSave()
    {
        // The guards are checked again because state can change between scheduling and running.
        if (!_initialLoadCompleted || _isPostedDocumentView || _switchingCart)
        {
            return;
        }

        try
        {
            // A draft is written only while edits are pending. Once the editor matches its
            // baseline, any stored draft is deleted, so a stale one cannot be offered later.
            if (HasUnsavedChanges)
            {
                var draft = CaptureDraft();
                DraftRecoveryService.SaveDraft(CurrentRecoveryKey, draft);
            }
            else
            {
                DraftRecoveryService.DeleteDraft(CurrentRecoveryKey);
            }
        }
        catch
        {
            // Never interrupt the sale or navigation because recovery storage is unavailable.
        }
    }

    /// <summary>
    /// Snapshots the editor into a DTO, leaving out the search row. The customer name falls back to
    /// the raw box text, not the walk-in label, and a missing date becomes today. Pending cart,
    /// proforma and conversion requests are stored too, so ApplyDraft can bring back their client
    /// request ids.
    /// </summary>
    private SalesDraftDto CaptureDraft()
    {
        var ldraft = new SalesDraftDto
        {
            PendingCartSubmission = _pendingCartSubmission,
            DocumentTypeCode = CurrentDocumentTypeCode,
            CustomerId = _selectedCustomer?.Id,
            CustomerName = _selectedCustomer?.Name ?? CustomerBox.Text,
            DocumentDate = DocumentDatePicker.SelectedDate ?? DateTime.Today,
            ProformaValidUntil = ProformaValidUntilPicker.SelectedDate,
            PendingProformaRequest = _pendingProformaRequest,
            ConversionSourceDocumentId = _conversionSourceDocumentId,
            ConversionSourceNumber = _conversionSourceNumber,
            ConversionSourceIdentity = _conversionSourceIdentity,
            PendingConversionRequest = _pendingConversionRequest,
            Notes = NotesBox.Text,
            PaymentStatus = CurrentPaymentStatus,
            PaymentMethod = CurrentPaymentMethod,
            PaidAmount = CurrentPaidAmount,
            TaxRate = CurrentTaxRate,
            CorrectionSourceDocumentId = _correctionSourceDocumentId,
            GlobalDiscountMode = CurrentGlobalDiscountMode,
            GlobalDiscountValue = EnteredGlobalDiscountValue,
            Lines = _lines
                .Where(x => !x.IsSearchRow)
                .Select(x => new SalesDraftLineDto
                {
                    ProductId = x.ProductId,
                    ProformaSourceLineNumber = x.ProformaSourceLineNumber,
                    ProformaTaxRate = x.ProformaTaxRate,
                    ProductSku = x.ProductSku,
                    ProductName = x.ProductName,
                    UnitCode = x.UnitCode,
                    TrackInventory = x.TrackInventory,
                    TrackByLot = x.TrackByLot,
                    TrackingMode = x.TrackingMode,
                    Quantity = x.Quantity,
                    UnitPrice = x.UnitPrice,
                    DiscountPercent = x.DiscountPercent,
                    DiscountMode = x.DiscountMode,
                    DiscountValue = x.DiscountValue,
                    TaxRate = x.TaxRate,
                    LotId = x.LotId,
                    LotCode = x.LotCode,
                    CartonsCount = x.CartonsCount,
                    UnitsPerCarton = x.UnitsPerCarton,
                    PurchasePrice = x.PurchasePrice,
                    SerialUnits = x.SerialUnits.Select(s =>
                        new SalesDraftSerialUnitDto
                        {
                            SerialUnitId = s.SerialUnitId,
                            Imei = s.Imei,
                            SerialNumber = s.SerialNumber,
                            ConditionCode = s.ConditionCode,
                            LotId = s.LotId,
                            PlannedSalePrice = s.PlannedSalePrice,
                            ActualSalePrice = s.ActualSalePrice,
                            Notes = s.Notes
                        }).ToList()
                }).ToList()
        };

        return ldraft;
    }

    /// <summary>
    /// Restores a captured draft into the editor. The editable state is applied first, then the
    /// conversion fields, and only after that the document type.
    /// </summary>
    private void ApplyDraft(SalesDraftDto draft)
    {
        _isPostedDocumentView = false;
        ApplyEditableState();
        _conversionSourceDocumentId = draft.ConversionSourceDocumentId;
        _conversionSourceNumber = draft.ConversionSourceNumber;
        _conversionSourceIdentity = draft.ConversionSourceIdentity;
        _pendingConversionRequest = draft.PendingConversionRequest;
        // A restored pending conversion keeps its client request id for the next submit; without
        // one the id is null.
        _submitClientRequestId = _pendingConversionRequest?.ClientRequestId;
        _proformaMappingLine = null;
        // Set only while the type radio is changed. Codes other than "sales_proforma" and
        // "sales_invoice", including null, select delivery.
        _restoringEntryType = true;
        if (draft.DocumentTypeCode == "sales_proforma")
            ProformaTypeRadio.IsChecked = true;
        else if (draft.DocumentTypeCode == "sales_invoice")
            InvoiceTypeRadio.IsChecked = true;
        else
            DeliveryTypeRadio.IsChecked = true;

        _restoringEntryType = false;
        _lastEntryType = CurrentDocumentType;
        // An absent validity date falls back to the draft's document date plus 30 days.
        ProformaValidUntilPicker.SelectedDate = draft.ProformaValidUntil ?? draft.DocumentDate.AddDays(30);
        _pendingProformaRequest = draft.PendingProformaRequest;
        DocumentDatePicker.SelectedDate = draft.DocumentDate;
        NotesBox.Text = draft.Notes;

        // Only the id and name are known here, so the rest of the customer item is filled with
        // placeholder values.
        _selectedCustomer = draft.CustomerId is null
            ? null
            : new CustomerListItem(draft.CustomerId.Value, "", draft.CustomerName, null, null, 0, true, DateTimeOffset.Now);

        try
        {
            // Set while the box text is assigned, and reset in finally even if the assignment
            // throws.
            _suspendCustomerRefresh = true;
            CustomerBox.Text = draft.CustomerName;
        }
        finally
        {
            _suspendCustomerRefresh = false;
        }

        SelectPaymentStatus(draft.PaymentStatus);
        // A blank stored method leaves the current payment method selection unchanged.
        if (!string.IsNullOrWhiteSpace(draft.PaymentMethod)) SelectPaymentMethod(draft.PaymentMethod!);
        SetPaidAmountText(draft.PaidAmount);
        // Shows at most two decimals in the current culture, so 15 shows "15" and 15.5 shows
        // "15.5".
        TaxRateBox.Text = draft.TaxRate.ToString("0.##", CultureInfo.CurrentCulture);

        foreach (var line in _lines.Where(x => !x.IsSearchRow).ToArray())
            UnsubscribeLine(line);

        _lines.Clear();

        // Lines are rebuilt in draft order. A blank discount mode becomes "percent", and purchase
        // price visibility comes from the current editor, not from the draft.
        foreach (var draftLine in draft.Lines)
        {
            var line = new SalesEditorLine
            {
                ProductId = draftLine.ProductId,
                ProformaSourceLineNumber = draftLine.ProformaSourceLineNumber,
                ProformaTaxRate = draftLine.ProformaTaxRate,
                ProductSku = draftLine.ProductSku,
                ProductName = draftLine.ProductName,
                UnitCode = draftLine.UnitCode,
                TrackInventory = draftLine.TrackInventory,
                TrackByLot = draftLine.TrackByLot,
                TrackingMode = draftLine.TrackingMode,
                Quantity = draftLine.Quantity,
                UnitPrice = draftLine.UnitPrice,
                DiscountPercent = draftLine.DiscountPercent,
                DiscountMode = string.IsNullOrWhiteSpace(draftLine.DiscountMode) ? "percent" : draftLine.DiscountMode,
                DiscountValue = draftLine.DiscountValue,
                TaxRate = draftLine.TaxRate,
                LotId = draftLine.LotId,
                LotCode = draftLine.LotCode,
                PurchasePrice = draftLine.PurchasePrice,
                CanViewPurchasePrice = _canViewPurchasePrice,
                CartonsCount = draftLine.CartonsCount,
                UnitsPerCarton = draftLine.UnitsPerCarton
            };

            foreach (var draftSerial in draftLine.SerialUnits)
            {
                line.SerialUnits.Add(new SalesEditorSerialUnit
                {
                    SerialUnitId = draftSerial.SerialUnitId,
                    Imei = draftSerial.Imei,
                    SerialNumber = draftSerial.SerialNumber,
                    ConditionCode = draftSerial.ConditionCode,
                    LotId = draftSerial.LotId,
                    PlannedSalePrice = draftSerial.PlannedSalePrice,
                    ActualSalePrice = draftSerial.ActualSalePrice,
                    Notes = draftSerial.Notes
                });
            }

            // Runs after all serial units are added so the line's count matches them.
            line.RefreshSerialUnitCount();
            SubscribeLine(line);
            _lines.Add(line);
        }

        // Applied after the lines are rebuilt, then the search row is appended last again.
        ApplyGlobalDiscount(draft.GlobalDiscountMode, draft.GlobalDiscountValue);
        _searchLine = CreateSearchLine();
        _lines.Add(_searchLine);
        _correctionSourceDocumentId = draft.CorrectionSourceDocumentId;

        HideCustomerSearch();
        HideProductSearch();
        UpdateDocumentTypeUi();
        RecalculateDocument();
        // An empty baseline can never match, because CurrentSignature always contains at least 16
        // separators; this applies only when no cart is active.
        _cleanSignature = ""; // Force dirty on apply
        // A pending proforma or conversion keeps its intent locked after restore.
        LockPendingProforma(_pendingProformaRequest is not null);
        if (_pendingConversionRequest is not null) LockConversionIntent(true);
    }

    /// <summary>
    /// Unit separator U+001F splits fields and U+001E splits lines, so typed text rarely collides
    /// with a boundary. Dates use round-trip format and numbers use the invariant culture, so the
    /// result does not depend on the user's culture. Tax rate is compared as typed text, so "15"
    /// and "15.0" differ.
    /// </summary>
    private string CurrentSignature()
    {
        const char lineSeparator = '\u001E';
        return string.Join('\u001F',
            CurrentDocumentTypeCode,
            ProformaValidUntilPicker.SelectedDate?.Date.ToString("O", CultureInfo.InvariantCulture) ?? "",
            _pendingProformaRequest?.ClientRequestId ?? "",
            _conversionSourceDocumentId?.ToString(CultureInfo.InvariantCulture) ?? "",
            _conversionSourceIdentity ?? "",
            _pendingConversionRequest?.ClientRequestId ?? "",
            _selectedCustomer?.Id.ToString(CultureInfo.InvariantCulture) ?? "",
            Normalize(CustomerBox.Text),
            DocumentDatePicker.SelectedDate?.Date.ToString("O", CultureInfo.InvariantCulture) ?? "",
            CurrentPaymentStatus,
            CurrentPaymentMethod ?? "",
            CurrentPaidAmount.ToString(CultureInfo.InvariantCulture),
            Normalize(NotesBox.Text),
            Normalize(TaxRateBox.Text),
            CurrentGlobalDiscountMode,
            EnteredGlobalDiscountValue.ToString(CultureInfo.InvariantCulture),
            string.Join(lineSeparator, _lines.Where(x => !x.IsSearchRow).Select(LineSignature)));
    }

    /// <summary>
    /// Nested fields use U+001D, serials use U+001C and serial fields use U+001B. Each level has
    /// its own separator, so a serial's fields cannot run into the line's fields.
    /// </summary>
    private static string LineSignature(SalesEditorLine line)
    {
        const char itemSeparator = '\u001D';
        const char serialSeparator = '\u001C';
        return string.Join(itemSeparator,
            line.ProductId.ToString(CultureInfo.InvariantCulture),
            line.ProformaSourceLineNumber?.ToString(CultureInfo.InvariantCulture) ?? "",
            line.ProformaTaxRate?.ToString(CultureInfo.InvariantCulture) ?? "",
            line.ProductName,
            line.UnitCode,
            line.Quantity.ToString(CultureInfo.InvariantCulture),
            line.UnitPrice.ToString(CultureInfo.InvariantCulture),
            line.DiscountPercent.ToString(CultureInfo.InvariantCulture),
            line.DiscountMode,
            line.DiscountValue.ToString(CultureInfo.InvariantCulture),
            line.TaxRate.ToString(CultureInfo.InvariantCulture),
            line.LotId?.ToString(CultureInfo.InvariantCulture) ?? "",
            line.LotCode ?? "",
            string.Join(serialSeparator, line.SerialUnits.Select(SerialSignature)));
    }

    /// <summary>
    /// A serial unit counts as changed only through its id, actual sale price or notes.
    /// </summary>
    private static string SerialSignature(SalesEditorSerialUnit serial)
    {
        const char itemSeparator = '\u001B';
        return string.Join(itemSeparator,
            serial.SerialUnitId.ToString(CultureInfo.InvariantCulture),
            serial.ActualSalePrice.ToString(CultureInfo.InvariantCulture),
            serial.Notes ?? "");
    }

    /// <summary>
    /// Null, empty and whitespace all map to "", and other text is trimmed, so "  note " and "note"
    /// sign the same.
    /// </summary>
    private static string Normalize(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? "" : value.Trim();
    }
}
