/*
 * Provides a bindable purchase editor line that raises PropertyChanged whenever a property's value
 * actually changes. Setting both carton fields derives Quantity, and editing Quantity directly
 * clears those fields; the _syncingCarton flag tells the two cases apart. The line amounts can
 * only be set through ApplyComputedAmounts, which the totals calculation calls. The SerialUnits
 * list raises no events, so callers must call RefreshSerialUnitCount, or ApplySerialPricing for
 * the prices, after they change it. PurchaseEditorSerialUnit is a plain data holder, and
 * PurchaseEditorTotals carries the document-level results.
 */
using GarviLio.Pro.Core.Calculations;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using GarviLio.Pro.Core.Localization;

namespace GarviLio.Pro.Core.Purchases;

public sealed class PurchaseEditorLine : INotifyPropertyChanged
{
    private string _productSearchText = "";
    private string _productSku = "";
    private string _productName = "";
    private string _unitCode = "pcs";
    private decimal _quantity = 1m;
    private decimal _unitCost;
    private decimal _salePrice;
    private decimal _discountPercent;
    private string _discountMode = "percent";
    private decimal _discountValue;
    private decimal _taxRate;
    private string _lotCode = "";
    private string _supplierLotCode = "";
    private DateTime? _expiresAt;
    private decimal _lineSubtotal;
    private decimal _lineTaxAmount;
    private decimal _lineTotal;
    private int _serialUnitCount;
    private decimal? _cartonsCount;
    private decimal? _unitsPerCarton;
    /// <summary>
    /// This is true only while RecomputeQuantityFromCarton assigns Quantity, so that the assignment
    /// does not clear the carton fields that produced it.
    /// </summary>
    private bool _syncingCarton;

    public bool IsSearchRow { get; init; }

    public long? ProductId { get; init; }
    public bool IsCatalogProduct => ProductId is not null;
    public string ProductSku { get => _productSku; set => SetField(ref _productSku, value); }
    public string ProductName { get => _productName; set => SetField(ref _productName, value); }
    public string UnitCode { get => _unitCode; set => SetField(ref _unitCode, value); }
    public string TrackingMode { get; init; } = "none";
    public bool TrackByLot { get; init; }

    /// <summary>
    /// A line is lot-locked whenever it is not tracked by lot, whatever its serial mode is.
    /// </summary>
    public bool IsLotLocked => !TrackByLot;

    /// <summary>
    /// Both "serial" and "lot_serial" count as serial tracking, so a lot_serial line is both
    /// serial-tracked and, if TrackByLot is set, lot-tracked.
    /// </summary>
    public bool IsSerialTracked => TrackingMode is "serial" or "lot_serial";

    public bool HasTracking => TrackByLot || IsSerialTracked;

    public string ProductSearchText
    {
        get => _productSearchText;
        set => SetField(ref _productSearchText, value);
    }

    /// <summary>
    /// Adding or removing units here raises no event and leaves SerialUnitCount stale until
    /// RefreshSerialUnitCount is called.
    /// </summary>
    public List<PurchaseEditorSerialUnit> SerialUnits { get; } = new();

    public int SerialUnitCount
    {
        get => _serialUnitCount;
        // Changing the count also raises TrackingDisplay, because serial lines show the count in
        // that text.
        private set
        {
            if (SetField(ref _serialUnitCount, value))
            {
                OnPropertyChanged(nameof(TrackingDisplay));
            }
        }
    }

    public decimal Quantity
    {
        get => _quantity;
        set
        {
            // Nothing more happens when the value is unchanged or when the carton math is setting
            // it; for example, 3 cartons of 12 set Quantity to 36 and keep both carton values.
            if (!SetField(ref _quantity, value) || _syncingCarton)
            {
                return;
            }

            // When a user types a quantity such as 40 directly, the carton values no longer
            // describe it, so both are cleared and their change events are raised.
            if (_cartonsCount is not null || _unitsPerCarton is not null)
            {
                _cartonsCount = null;
                _unitsPerCarton = null;
                OnPropertyChanged(nameof(CartonsCount));
                OnPropertyChanged(nameof(UnitsPerCarton));
            }
        }
    }

    public decimal? CartonsCount
    {
        get => _cartonsCount;
        set
        {
            if (SetField(ref _cartonsCount, value))
            {
                RecomputeQuantityFromCarton();
            }
        }
    }

    public decimal? UnitsPerCarton
    {
        get => _unitsPerCarton;
        set
        {
            if (SetField(ref _unitsPerCarton, value))
            {
                RecomputeQuantityFromCarton();
            }
        }
    }

    private void RecomputeQuantityFromCarton()
    {
        // Quantity is derived only when both values are present; if either is null, Quantity keeps
        // its current value.
        if (_cartonsCount is not { } cartons || _unitsPerCarton is not { } itemsPerCarton)
        {
            return;
        }

        _syncingCarton = true;
        Quantity = cartons * itemsPerCarton;
        _syncingCarton = false;
    }

    public decimal UnitCost { get => _unitCost; set => SetField(ref _unitCost, value); }
    public decimal SalePrice { get => _salePrice; set => SetField(ref _salePrice, value); }
    public decimal DiscountPercent { get => _discountPercent; set => SetField(ref _discountPercent, value); }
    public string DiscountMode { get => _discountMode; set => SetField(ref _discountMode, value); }
    public decimal DiscountValue { get => _discountValue; set => SetField(ref _discountValue, value); }
    public decimal TaxRate { get => _taxRate; set => SetField(ref _taxRate, value); }
    public string LotCode
    {
        get => _lotCode;
        set
        {
            // The tracking text shows the lot code, so a change to it also refreshes
            // TrackingDisplay.
            if (SetField(ref _lotCode, value))
            {
                OnPropertyChanged(nameof(TrackingDisplay));
            }
        }
    }

    public string SupplierLotCode { get => _supplierLotCode; set => SetField(ref _supplierLotCode, value); }
    public DateTime? ExpiresAt { get => _expiresAt; set => SetField(ref _expiresAt, value); }
    /// <summary>
    /// These three amounts have private setters, so they change only through ApplyComputedAmounts.
    /// </summary>
    public decimal LineSubtotal { get => _lineSubtotal; private set => SetField(ref _lineSubtotal, value); }
    public decimal LineTaxAmount { get => _lineTaxAmount; private set => SetField(ref _lineTaxAmount, value); }
    public decimal LineTotal { get => _lineTotal; private set => SetField(ref _lineTotal, value); }

    public void ApplyComputedAmounts(decimal subtotal, decimal taxAmount, decimal total)
    {
        LineSubtotal = subtotal;
        LineTaxAmount = taxAmount;
        LineTotal = total;
    }

    public void RefreshSerialUnitCount() => SerialUnitCount = SerialUnits.Count;

    public void ApplySerialPricing()
    {
        // This does nothing for non-serial lines or for serial lines with no units, so those lines
        // keep their typed quantity and prices.
        if (!IsSerialTracked || SerialUnits.Count == 0)
        {
            return;
        }

        // Because this assignment does not go through the carton sync, it also clears any carton
        // values on the line.
        Quantity = SerialUnits.Count;
        UnitCost = SerialLineAmounts.AveragePrices(SerialUnits.Select(x => x.PurchasePrice));
        SalePrice = SerialLineAmounts.AveragePrices(SerialUnits.Select(x => x.PlannedSalePrice));
    }

    public string TrackingDisplay
    {
        get
        {
            // Serial tracking takes precedence over lot tracking; a lot-tracked line with no lot
            // code shows a short placeholder instead of the lot text.
            if (IsSerialTracked)
            {
                return $"{Text("Products.Imei")}: {SerialUnitCount}";
            }

            if (!TrackByLot)
            {
                return "";
            }

            return string.IsNullOrWhiteSpace(LotCode)
                ? Text("Sales.TrackingShort")
                : $"{Text("Products.TrackingLot")}: {LotCode}";
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Returns true only when the value changed under the default equality comparer; decimals
    /// compare by value, so replacing 1.0 with 1.00 raises no event.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    private static string Text(string key) => CoreLocalizer.GetText(key);
}

/// <summary>
/// The prices here are plain properties with no notification; the line and the totals pick them up
/// only when ApplySerialPricing or a recalculation reads them again.
/// </summary>
public sealed class PurchaseEditorSerialUnit
{
    public string Imei { get; set; } = "";
    public string ConditionCode { get; set; } = "good";
    public decimal PurchasePrice { get; set; }
    public decimal PlannedSalePrice { get; set; }
    public string? SerialNumber { get; set; }
    public string? ConditionNotes { get; set; }
    public string? Notes { get; set; }
}

/// <summary>
/// As built by the totals calculation, PaidAmount never exceeds Total, RemainingAmount is never
/// negative, and LineCount excludes search rows.
/// </summary>
public sealed record PurchaseEditorTotals(
    decimal Subtotal,
    decimal TaxAmount,
    decimal Total,
    decimal PaidAmount,
    decimal RemainingAmount,
    int LineCount,
    decimal GlobalDiscountAmount = 0m);
