/*
 * Builds bindable rows for picking what goes back on a purchase credit note: one row per source
 * order line, each holding its selectable serial units. For most lines the typed return quantity
 * is clamped between zero and what remains. For serial or lot_serial tracking, the quantity
 * follows the count of selected serials and unit cost becomes their average purchase price. Each
 * row subscribes to its serials' change events in the constructor, so a selection change raises
 * ReturnQuantity and UnitCost on the row. RestorePending reapplies saved selections and a saved
 * quantity.
 */
using GarviLio.Pro.Core.CreditNotes;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using DorleRa.Shared;

namespace DorleRa.CreditNotes;

public sealed class PurchaseCreditNoteLineView : INotifyPropertyChanged
{
    private decimal _returnQuantity;

    public PurchaseCreditNoteLineView(
        PurchaseCreditNoteSourceLineItem source,
        bool includeReturned = false)
    {
        PurchaseOrderLineId = source.PurchaseOrderLineId;
        ProductSku = source.ProductSku;
        ProductName = source.ProductName;
        UnitCode = source.UnitCode;
        Quantity = source.Quantity;
        ReturnedQuantity = source.ReturnedQuantity;
        RemainingQuantity = source.RemainingQuantity;
        _sourceUnitCost = source.UnitCost;
        DiscountPercent = source.DiscountPercent;
        TaxRate = source.TaxRate;
        TrackingMode = source.TrackingMode;
        TrackingDisplay = string.IsNullOrWhiteSpace(source.LotCode)
            ? CatalogDisplayText.TrackingMode(source.TrackingMode)
            : $"{CatalogDisplayText.TrackingMode(source.TrackingMode)} / {source.LotCode}";
        // Serial-tracked rows start at zero because their quantity comes from selected serials;
        // other rows default to the full remaining quantity, e.g. remaining 5 gives 5.
        ReturnQuantity = source.TrackingMode is "serial" or "lot_serial"
            ? 0m
            : source.RemainingQuantity;
        // Unless includeReturned is set, serials that are not returnable are left out, so they can
        // never be selected.
        Serials = new ObservableCollection<PurchaseCreditNoteSerialView>(source.SerialUnits
            .Where(x => includeReturned || x.IsReturnable)
            .Select(x => new PurchaseCreditNoteSerialView(x)));
        foreach (var serial in Serials)
        {
            serial.PropertyChanged += Serial_PropertyChanged;
        }
    }

    public long PurchaseOrderLineId { get; }
    public string ProductSku { get; }
    public string ProductName { get; }
    public string UnitCode { get; }
    public decimal Quantity { get; }
    public decimal ReturnedQuantity { get; }
    public decimal RemainingQuantity { get; }
    private readonly decimal _sourceUnitCost;
    /// <summary>
    /// Only selected serials count; with none selected, Average over nullable decimals gives null
    /// and the source cost is used. Selected prices of 100 and 120 give 110.
    /// </summary>
    public decimal UnitCost =>
        IsSerialTracked
            ? Serials.Where(x => x.IsSelected).Select(x => (decimal?)x.PurchasePrice).Average() ?? _sourceUnitCost
            : _sourceUnitCost;
    public decimal DiscountPercent { get; }
    public decimal TaxRate { get; }
    public string TrackingMode { get; }
    public string TrackingDisplay { get; }
    public bool IsSerialTracked => TrackingMode is "serial" or "lot_serial";
    public ObservableCollection<PurchaseCreditNoteSerialView> Serials { get; }
    public decimal ReturnQuantity
    {
        get => _returnQuantity;
        set
        {
            // Clamps typed input: -2 becomes 0, and 7 with 3 remaining becomes 3. SetField
            // notifies only when the stored value actually changes.
            var normalized = value < 0 ? 0 : value;
            if (normalized > RemainingQuantity)
            {
                normalized = RemainingQuantity;
            }

            SetField(ref _returnQuantity, normalized);
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// A null serialIds deselects every serial. Each selection change runs Serial_PropertyChanged,
    /// which may rewrite the quantity, so the saved quantity is written afterwards, straight to the
    /// field without clamping, and notified unconditionally.
    /// </summary>
    public void RestorePending(
        decimal quantity,
        IReadOnlyCollection<long> serialIds)
    {
        foreach (var serial in Serials)
        {
            serial.IsSelected = serialIds?.Contains(serial.SerialUnitId) == true;
        }

        _returnQuantity = quantity;
        OnPropertyChanged(nameof(ReturnQuantity));
    }

    private void Serial_PropertyChanged(
        object? sender,
        PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(PurchaseCreditNoteSerialView.IsSelected))
        {
            return;
        }

        if (IsSerialTracked)
        {
            // The property name is passed explicitly because CallerMemberName would otherwise
            // supply this handler's name.
            SetField(ref _returnQuantity, Serials.Count(x => x.IsSelected), nameof(ReturnQuantity));
        }

        // Raised for every tracking mode, though UnitCost only varies for serial-tracked rows.
        OnPropertyChanged(nameof(UnitCost));
    }

    private bool SetField<T>(
        ref T field,
        T value,
        [CallerMemberName] string? propertyName = null)
    {
        // Equal values return false without raising, so setting the same value fires no event.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

/// <summary>
/// Represents one serial unit; IsSelected is its only mutable, notifying property.
/// </summary>
public sealed class PurchaseCreditNoteSerialView : INotifyPropertyChanged
{
    private bool _isSelected;

    public PurchaseCreditNoteSerialView(
        PurchaseCreditNoteSourceSerialItem source)
    {
        SerialUnitId = source.SerialUnitId;
        Imei = source.Imei;
        ConditionCode = source.ConditionCode;
        Status = source.Status;
        PurchasePrice = source.PurchasePrice;
    }

    public long SerialUnitId { get; }
    public string Imei { get; }
    public string ConditionCode { get; }
    public string Status { get; }
    public string ConditionDisplay => CatalogDisplayText.SerialCondition(ConditionCode);
    public string StatusDisplay => CatalogDisplayText.SerialStatus(Status);
    public decimal PurchasePrice { get; }
    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Same equality check as the line row's SetField, but raises the event inline.
    /// </summary>
    private bool SetField<T>(
        ref T field,
        T value,
        [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }
}
