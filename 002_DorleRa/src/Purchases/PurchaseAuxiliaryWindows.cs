/*
 * Two modal dialogs edit the tracking data of one purchase line: the first collects a lot code,
 * supplier lot code and expiry date, and the second collects serial/IMEI units whose count must
 * match the line quantity. Each dialog copies the line's values into its controls and then stores
 * a JSON signature of that state as the clean baseline. HasUnsavedChanges compares a fresh
 * signature with that baseline, and OnClosing passes the result to UnsavedChangesGuard. Save
 * validates the input, publishes the cleaned values through public properties, sets _accepted and
 * closes with DialogResult true. In read-only mode the editors are locked or hidden and Save
 * returns at once.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using GarviLio.Pro.Core.Purchases;
using DorleRa.Shared;
using DorleRa.Shared.Grids;
using DorleRa.Shared.UnsavedChanges;
using DorleRa.Shared.UserFeedback;
using DorleRa.Shared.Windowing;

namespace DorleRa.Purchases;

/// <summary>
/// Lot and expiry date dialog for a purchase line.
/// </summary>
public partial class PurchaseLotTrackingWindow : Window, IHasUnsavedChanges
{
    /// <summary>
    /// These results are assigned only by SaveButton_Click after validation passes, so until then
    /// they keep their initial defaults.
    /// </summary>
    public string LotCode { get; private set; } = "";
    public string? SupplierLotCode { get; private set; }
    public DateTime? ExpiresAt { get; private set; }

    private readonly bool _isReadOnly;
    private readonly string _cleanSignature;
    /// <summary>
    /// Set just before Close on a successful save, so HasUnsavedChanges turns false and the close
    /// guard does not prompt.
    /// </summary>
    private bool _accepted;

    public PurchaseLotTrackingWindow(PurchaseEditorLine line, bool isReadOnly = false)
    {
        InitializeComponent();
        _isReadOnly = isReadOnly;

        TitleText.Text = Text("Purchases.LotTitle");
        SubtitleText.Text = string.Format(Text("Purchases.LotSubtitle"), line.ProductName);
        // A blank lot code is prefilled with a suggestion, so a line with SKU "ABC" opens showing
        // "ABC-" followed by the current yyyyMMddHHmm stamp.
        LotCodeBox.Text = string.IsNullOrWhiteSpace(line.LotCode)
            ? SuggestLotCode(line.ProductSku)
            : line.LotCode;
        SupplierLotCodeBox.Text = line.SupplierLotCode ?? "";
        ExpiresAtPicker.SelectedDate = line.ExpiresAt;

        if (isReadOnly)
        {
            LotCodeBox.IsReadOnly = true;
            SupplierLotCodeBox.IsReadOnly = true;
            ExpiresAtPicker.IsEnabled = false;
            SaveButton.Visibility = Visibility.Collapsed;
            // The cancel button keeps closing the window but takes its caption from the
            // "App.Close" resource.
            CancelButton.SetResourceReference(ContentControl.ContentProperty, "App.Close");
        }

        // The baseline is taken after every control is filled, so prefilled values, including a
        // suggested lot code, count as unchanged.
        _cleanSignature = CurrentSignature();
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isReadOnly)
            return;

        // Earlier messages are cleared first, so a retried save shows only the errors of this
        // attempt.
        FeedbackHost.Clear(Feedback);
        FeedbackHost.ClearField(LotCodeBox, LotErrorText);
        var lotCode = LotCodeBox.Text?.Trim();
        if (string.IsNullOrWhiteSpace(lotCode))
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, Text("Purchases.LotRequired"));
            FeedbackHost.ShowField(LotCodeBox, LotErrorText, Text("Purchases.LotRequired"), true);
            return;
        }

        LotCode = lotCode;
        // A whitespace-only supplier code is stored as null rather than as an empty string.
        SupplierLotCode = string.IsNullOrWhiteSpace(SupplierLotCodeBox.Text) ? null : SupplierLotCodeBox.Text.Trim();
        ExpiresAt = ExpiresAtPicker.SelectedDate;
        _accepted = true;
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) => Close();
    public bool HasUnsavedChanges => !_isReadOnly && !_accepted && CurrentSignature() != _cleanSignature;
    /// <summary>
    /// The picker's raw Text is included beside SelectedDate, so typed text that does not parse to
    /// a date still counts as a change.
    /// </summary>
    private string CurrentSignature() => JsonSerializer.Serialize(new
    {
        lot = LotCodeBox.Text,
        supplier = SupplierLotCodeBox.Text,
        expires = ExpiresAtPicker.SelectedDate,
        expiresText = ExpiresAtPicker.Text ?? ""
    });
    protected override void OnClosing(CancelEventArgs e)
    {
        UnsavedChangesGuard.ConfirmWindowClose(this, e, HasUnsavedChanges);
        base.OnClosing(e);
    }
    /// <summary>
    /// A blank SKU falls back to "LOT", and the stamp is local time to the minute, so two
    /// suggestions for one SKU within the same minute are identical.
    /// </summary>
    private static string SuggestLotCode(string? sku) =>
        (string.IsNullOrWhiteSpace(sku) ? "LOT" : sku.Trim()) + "-" + DateTime.Now.ToString("yyyyMMddHHmm");
    private static string Text(string key) =>
        Application.Current.TryFindResource(key) as string ?? key;
}

/// <summary>
/// Serial / IMEI units dialog for a purchase line.
/// </summary>
public partial class PurchaseSerialUnitsWindow : Window, IHasUnsavedChanges
{
    public IReadOnlyCollection<PurchaseEditorSerialUnit> Result { get; private set; } = [];

    private readonly bool _isReadOnly;
    private readonly string _cleanSignature;
    private bool _accepted;
    /// <summary>
    /// The explicit int cast drops any fraction, so a quantity of 3.7 expects 3 units.
    /// </summary>
    private readonly int _expectedQuantity;
    private readonly decimal _defaultPurchasePrice;
    private readonly decimal _defaultSalePrice;
    private readonly ObservableCollection<PurchaseEditorSerialUnit> _units;

    public PurchaseSerialUnitsWindow(PurchaseEditorLine line, bool isReadOnly = false)
    {
        InitializeComponent();
        _isReadOnly = isReadOnly;
        // The window's placement is tracked under a fixed key.
        WindowPlacementStore.Track(this, "PurchaseSerialUnitsWindow");
        _expectedQuantity = (int)line.Quantity;
        _defaultPurchasePrice = line.UnitCost;
        _defaultSalePrice = line.SalePrice;
        // Each unit is copied into a new object, so grid edits leave the line's own units
        // untouched until the caller takes Result; a blank condition becomes "good".
        _units = new ObservableCollection<PurchaseEditorSerialUnit>(line.SerialUnits.Select(x => new PurchaseEditorSerialUnit
        {
            Imei = x.Imei,
            SerialNumber = x.SerialNumber,
            ConditionCode = string.IsNullOrWhiteSpace(x.ConditionCode) ? "good" : x.ConditionCode,
            ConditionNotes = x.ConditionNotes,
            PurchasePrice = x.PurchasePrice,
            PlannedSalePrice = x.PlannedSalePrice,
            Notes = x.Notes
        }));

        TitleText.Text = Text("Purchases.SerialTitle");
        SubtitleText.Text = string.Format(Text("Purchases.SerialSubtitle"), line.ProductName, _expectedQuantity);
        SerialGrid.ItemsSource = _units;
        ConfigureConditionColumn();
        // Blank rows are added up to the expected quantity only when the dialog is editable; rows
        // beyond that quantity are kept.
        if (!isReadOnly)
            EnsureRowCount();
        RefreshStatus();

        if (isReadOnly)
        {
            SerialGrid.IsReadOnly = true;
            AddRowsButton.Visibility = Visibility.Collapsed;
            SaveButton.Visibility = Visibility.Collapsed;
            CancelButton.SetResourceReference(ContentControl.ContentProperty, "App.Close");
            SerialGrid.ContextMenu = null;
            SerialGrid.RowStyle = null;
        }
        // The baseline is taken after padding, so the added blank rows do not count as a change.
        _cleanSignature = CurrentSignature();
    }

    private void ConfigureConditionColumn()
    {
        // The first combo box column gets condition options that show Label but store Code in the
        // unit; without such a column nothing is set.
        var column = SerialGrid.Columns.OfType<DataGridComboBoxColumn>().FirstOrDefault();
        if (column is null)
            return;

        column.ItemsSource = CatalogDisplayText.SerialConditionOptions();
        column.DisplayMemberPath = "Label";
        column.SelectedValuePath = "Code";
    }

    private void AddRowsButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isReadOnly)
        {
            return;
        }
        // Removed rows can be restored as blanks up to the quantity; this never removes rows.
        EnsureRowCount();
        RefreshStatus();
    }

    private void RemoveSelectedSerial_Click(object sender, RoutedEventArgs e)
    {
        if (_isReadOnly)
        {
            return;
        }
        // Only the single SelectedItem is removed, even if several rows are selected.
        if (SerialGrid.SelectedItem is PurchaseEditorSerialUnit unit)
        {
            _units.Remove(unit);
        }
        RefreshStatus();
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isReadOnly)
            return;

        FeedbackHost.Clear(Feedback);
        // Pending cell and then row edits are committed so typed values reach _units before they
        // are read; if either commit fails, the save stops.
        if (!GridEditing.Commit(SerialGrid, DataGridEditingUnit.Cell, exitEditingMode: true) ||
            !GridEditing.Commit(SerialGrid, DataGridEditingUnit.Row, exitEditingMode: true))
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, Text("Purchases.InvalidLine"));
            return;
        }

        // Rows with a blank IMEI are dropped, so untouched padding rows do not count; a price of
        // zero or less falls back to the line default, so a purchase price of 0 becomes
        // line.UnitCost.
        var rows = _units
            .Where(x => !string.IsNullOrWhiteSpace(x.Imei))
            .Select(x => new PurchaseEditorSerialUnit
            {
                Imei = x.Imei.Trim(),
                SerialNumber = string.IsNullOrWhiteSpace(x.SerialNumber) ? null : x.SerialNumber.Trim(),
                ConditionCode = string.IsNullOrWhiteSpace(x.ConditionCode) ? "good" : x.ConditionCode.Trim().ToLowerInvariant(),
                ConditionNotes = string.IsNullOrWhiteSpace(x.ConditionNotes) ? null : x.ConditionNotes.Trim(),
                PurchasePrice = x.PurchasePrice <= 0 ? _defaultPurchasePrice : x.PurchasePrice,
                PlannedSalePrice = x.PlannedSalePrice <= 0 ? _defaultSalePrice : x.PlannedSalePrice,
                Notes = string.IsNullOrWhiteSpace(x.Notes) ? null : x.Notes.Trim()
            })
            .ToArray();

        // The filtered count must match exactly, so a quantity of 3 with only 2 filled IMEIs is
        // rejected, and so are 4 filled IMEIs.
        if (rows.Length != _expectedQuantity)
        {
            FeedbackHost.Show(
                Feedback,
                AppMessageKind.Error,
                Text("Purchases.SerialQuantityMismatch"));
            return;
        }

        // IMEIs are compared after trimming and ignoring case, so "ab1" and " AB1 " count as
        // duplicates.
        if (rows.Select(x => x.Imei).Distinct(StringComparer.OrdinalIgnoreCase).Count() != rows.Length)
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, Text("Purchases.SerialDuplicate"));
            return;
        }

        // Prices of zero or less were already replaced by defaults, so this check fails only when
        // a line default is itself negative.
        if (rows.Any(x => x.PurchasePrice < 0 || x.PlannedSalePrice < 0))
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, Text("Purchases.InvalidLine"));
            return;
        }

        Result = rows;
        _accepted = true;
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) => Close();
    public bool HasUnsavedChanges => !_isReadOnly && !_accepted && CurrentSignature() != _cleanSignature;
    /// <summary>
    /// The signature covers every row in order, including blank ones, so adding, removing or
    /// reordering rows counts as a change.
    /// </summary>
    private string CurrentSignature() => JsonSerializer.Serialize(_units.Select(x => new
    {
        x.Imei,
        x.SerialNumber,
        x.ConditionCode,
        x.ConditionNotes,
        x.PurchasePrice,
        x.PlannedSalePrice,
        x.Notes
    }));
    protected override void OnClosing(CancelEventArgs e)
    {
        // In editable mode any in-progress edit is committed first and dirtiness is worked out
        // again; a failed commit counts as dirty, so the user is asked before that edit is lost.
        var dirty = HasUnsavedChanges;
        if (!_isReadOnly && !_accepted)
        {
            var cellCommitted = GridEditing.Commit(SerialGrid, DataGridEditingUnit.Cell, exitEditingMode: true);
            var rowCommitted = GridEditing.Commit(SerialGrid, DataGridEditingUnit.Row, exitEditingMode: true);
            dirty = !cellCommitted || !rowCommitted || HasUnsavedChanges;
        }
        UnsavedChangesGuard.ConfirmWindowClose(this, e, dirty);
        base.OnClosing(e);
    }

    private void EnsureRowCount()
    {
        while (_units.Count < _expectedQuantity)
        {
            _units.Add(new PurchaseEditorSerialUnit
            {
                ConditionCode = "good",
                PurchasePrice = _defaultPurchasePrice,
                PlannedSalePrice = _defaultSalePrice
            });
        }
    }

    private void RefreshStatus()
    {
        // Only rows with a non-blank IMEI count as filled, the same rule Save uses, shown against
        // the expected quantity.
        var filled = _units.Count(x => !string.IsNullOrWhiteSpace(x.Imei));
        StatusText.Text = string.Format(Text("Purchases.SerialCount"), filled, _expectedQuantity);
    }

    private static string Text(string key) =>
        Application.Current.TryFindResource(key) as string ?? key;
}
