/*
 * Wraps one serialised unit from a credit-note source as a selectable row. It copies the unit's
 * id, IMEI, condition, status and sale price once, and maps condition and status to display text
 * on each read. Only IsSelected changes afterwards, and its change notification is what
 * SalesCreditNoteLineView listens to when it recounts the return quantity and unit price.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using GarviLio.Pro.Core.CreditNotes;
using DorleRa.Shared;

namespace DorleRa.CreditNotes;

public sealed class SalesCreditNoteSerialView : INotifyPropertyChanged
{
    private bool _isSelected;

    public SalesCreditNoteSerialView(SalesCreditNoteSourceSerialItem source)
    {
        SerialUnitId = source.SerialUnitId;
        Imei = source.Imei;
        ConditionCode = source.ConditionCode;
        Status = source.Status;
        SalePrice = source.SalePrice;
    }

    public long SerialUnitId { get; }
    public string Imei { get; }
    public string ConditionCode { get; }
    public string Status { get; }
    public string ConditionDisplay => CatalogDisplayText.SerialCondition(ConditionCode);
    public string StatusDisplay => CatalogDisplayText.SerialStatus(Status);
    public decimal SalePrice { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Setting the same value raises no event, so the owning line does not recount for nothing.
        if (Equals(field, value))
            return false;

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }
}
