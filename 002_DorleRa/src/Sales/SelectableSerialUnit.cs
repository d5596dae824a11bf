/*
 * Represents one serial-numbered unit offered for sale. Its identity, lot, IMEI and condition are
 * fixed at creation. The selection flag and the actual sale price can be edited, and changing
 * either raises PropertyChanged so bound views refresh.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using GarviLio.Pro.Core.Lists;
using DorleRa.Shared;

namespace DorleRa.Sales;

public sealed class SelectableSerialUnit : INotifyPropertyChanged
{
    private bool _isSelected;
    private decimal _actualSalePrice;

    public long Id { get; init; }
    public string SerialNumber { get; init; }

    /// <summary>
    /// The attribute links this text to ConditionCode under a catalog key prefix. No change event
    /// is raised for it because ConditionCode is init-only.
    /// </summary>
    [GridReadField(nameof(ConditionCode), "Catalog.SerialCondition.")]
    public string ConditionDisplay => CatalogDisplayText.SerialCondition(ConditionCode);

    public long? LotId { get; init; }
    public string LotCode { get; init; } = "";
    public decimal PlannedSalePrice { get; init; }
    internal decimal OriginalSalePrice { get; init; }
    public string Imei { get; init; } = "";
    public string ConditionCode { get; init; } = "";

    /// <summary>محدد الاختيار في البطاقة.</summary>
    [GridReadField(null, null)]
    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }

    /// <summary>سعر البيع الفعلي القابل للتحرير.</summary>
    [GridReadField(null, null)]
    public decimal ActualSalePrice
    {
        get => _actualSalePrice;
        set => SetField(ref _actualSalePrice, value);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Assigning an equal value returns false and notifies no listeners, so re-entering the
        // same price is silent.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        // The compiler fills in propertyName with the calling property's name, for example
        // "ActualSalePrice".
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }
}
