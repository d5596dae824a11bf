/*
 * Builds bindable rows for a sales credit note. Each line view copies one source order line and
 * holds how much of it will be returned, and its serial views let single units be picked. On
 * serial-tracked lines, picking or clearing a serial recounts the return quantity and re-averages
 * the unit price. Other lines take a typed quantity, capped at what remains.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using GarviLio.Pro.Core.CreditNotes;
using DorleRa.Shared;

namespace DorleRa.CreditNotes;

public sealed class SalesCreditNoteLineView : INotifyPropertyChanged
{
    /// <summary>
    /// Backing value for ReturnQuantity. The setter clamps it, but the serial handler and
    /// RestorePending write it directly.
    /// </summary>
    private decimal _returnQuantity;
    private readonly decimal _sourceUnitPrice;

    public SalesCreditNoteLineView(SalesCreditNoteSourceLineItem source, bool includeReturned = false)
    {
        SalesOrderLineId = source.SalesOrderLineId;
        ProductSku = source.ProductSku;
        ProductName = source.ProductName;
        UnitCode = source.UnitCode;
        Quantity = source.Quantity;
        ReturnedQuantity = source.ReturnedQuantity;
        RemainingQuantity = source.RemainingQuantity;
        _sourceUnitPrice = source.UnitPrice;
        DiscountPercent = source.DiscountPercent;
        TaxRate = source.TaxRate;
        TrackingMode = source.TrackingMode;
        TrackingDisplay = string.IsNullOrWhiteSpace(source.LotCode)
            ? CatalogDisplayText.TrackingMode(source.TrackingMode)
            : $"{CatalogDisplayText.TrackingMode(source.TrackingMode)} / {source.LotCode}";
        // Serial-tracked lines start at zero because their quantity comes from the selected
        // serials. Other lines default to all that remains, passed through the clamping setter.
        ReturnQuantity = source.TrackingMode is "serial" or "lot_serial" ? 0 : source.RemainingQuantity;
        Serials = new ObservableCollection<SalesCreditNoteSerialView>(
            source.SerialUnits.Where(x => includeReturned || x.IsReturnable).Select(x => new SalesCreditNoteSerialView(x)));
        // This subscription keeps ReturnQuantity and UnitPrice in step with serial selection.
        foreach (var serial in Serials)
            serial.PropertyChanged += Serial_PropertyChanged;
    }

    public long SalesOrderLineId { get; }
    public string ProductSku { get; }
    public string ProductName { get; }
    public string UnitCode { get; }
    public decimal Quantity { get; }
    public decimal ReturnedQuantity { get; }
    public decimal RemainingQuantity { get; }
    public decimal UnitPrice
    {
        get
        {
            if (!IsSerialTracked)
                return _sourceUnitPrice;
            // Averages the sale prices of the selected units, so picking units sold at 100 and 120
            // gives 110. With none picked, the source price is used.
            var selected = Serials.Where(x => x.IsSelected).ToArray();
            return selected.Length == 0 ? _sourceUnitPrice : selected.Sum(x => x.SalePrice) / selected.Length;
        }
    }
    public decimal DiscountPercent { get; }
    public decimal TaxRate { get; }
    public string TrackingMode { get; }
    public string TrackingDisplay { get; }
    public bool IsSerialTracked => TrackingMode is "serial" or "lot_serial";
    public ObservableCollection<SalesCreditNoteSerialView> Serials { get; }

    public decimal ReturnQuantity
    {
        get => _returnQuantity;
        set
        {
            // Clamps the value between zero and RemainingQuantity: with 3 remaining, -1 becomes 0
            // and 5 becomes 3.
            var normalized = value < 0 ? 0 : value;
            if (normalized > RemainingQuantity)
                normalized = RemainingQuantity;
            SetField(ref _returnQuantity, normalized);
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public void RestorePending(decimal quantity, IReadOnlyCollection<long>? serialIds)
    {
        // Each IsSelected change fires Serial_PropertyChanged, which may recount _returnQuantity.
        // The assignment below runs afterwards, so the passed quantity stands as given, unclamped.
        foreach (var serial in Serials)
            serial.IsSelected = serialIds?.Contains(serial.SerialUnitId) == true;
        _returnQuantity = quantity;
        OnPropertyChanged(nameof(ReturnQuantity));
    }

    private void Serial_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(SalesCreditNoteSerialView.IsSelected))
            return;
        if (IsSerialTracked)
            SetField(ref _returnQuantity, Serials.Count(x => x.IsSelected), nameof(ReturnQuantity));
        // Raised for every selection change, even on lines that are not serial-tracked.
        OnPropertyChanged(nameof(UnitPrice));
    }

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // An unchanged value returns false and raises no event.
        if (Equals(field, value))
            return false;

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
