/*
 * Holds the editable state of one sales document line, plus the records that carry a sales order
 * to the API and its result back. SalesEditorLine raises PropertyChanged through SetField whenever
 * a stored value actually changes, so bound views refresh. Line amounts are never computed here;
 * they arrive only through ApplyComputedAmounts. Carton count and units per carton drive Quantity,
 * while a direct Quantity edit clears both. Serial-tracked lines take their quantity and price
 * from the attached SalesEditorSerialUnit rows via ApplySerialPricing.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using GarviLio.Pro.Core.Calculations;
using GarviLio.Pro.Core.Localization;

namespace GarviLio.Pro.Core.Sales;

/// <summary>
/// Cross-platform sales line model. Amounts are computed elsewhere and applied via ApplyComputedAmounts.
/// </summary>
public sealed class SalesEditorLine : INotifyPropertyChanged
{
    /// <summary>
    /// Marks the product search row. It is excluded from IsFreeLine and never gets a purchase-price
    /// tooltip.
    /// </summary>
    public bool IsSearchRow { get; init; }
    public long ProductId { get; init; }

    /// <summary>Preserved source proforma line number for to-sale conversion.</summary>
    public int? ProformaSourceLineNumber { get; init; }

    /// <summary>Original proforma line VAT rate.</summary>
    public decimal? ProformaTaxRate { get; set; }
    public string ProductSku { get; init; } = "";

    private string _productSearchText = "";
    public string ProductSearchText { get => _productSearchText; set => SetField(ref _productSearchText, value); }

    private string _productName = "";
    public string ProductName { get => _productName; set => SetField(ref _productName, value); }

    private decimal _quantity = 1m;
    public decimal Quantity
    {
        get => _quantity;
        set
        {
            // SetField returns false for an equal value, so reassigning the same quantity raises
            // no event and keeps the carton data.
            if (!SetField(ref _quantity, value))
                return;
            // While RecomputeQuantityFromCarton is running, _syncingCarton is true and the carton
            // fields stay. Any other edit means the quantity no longer follows cartons, so both
            // fields are cleared. Their events are raised by hand because the fields are written
            // without SetField.
            if (!_syncingCarton && (_cartonsCount.HasValue || _unitsPerCarton.HasValue))
            {
                _cartonsCount = null;
                _unitsPerCarton = null;
                OnPropertyChanged(nameof(CartonsCount));
                OnPropertyChanged(nameof(UnitsPerCarton));
            }
        }
    }

    private string _unitCode = "pcs";
    public string UnitCode { get => _unitCode; set => SetField(ref _unitCode, value); }

    private decimal? _cartonsCount;
    public decimal? CartonsCount
    {
        get => _cartonsCount;
        set
        {
            if (SetField(ref _cartonsCount, value))
                RecomputeQuantityFromCarton();
        }
    }

    private decimal? _unitsPerCarton;
    public decimal? UnitsPerCarton
    {
        get => _unitsPerCarton;
        set
        {
            if (SetField(ref _unitsPerCarton, value))
                RecomputeQuantityFromCarton();
        }
    }

    private void RecomputeQuantityFromCarton()
    {
        // Both values must be present, e.g. 3 cartons of 12 units give Quantity 36. If either is
        // null, Quantity is left as it was.
        if (_cartonsCount is not { } cartons || _unitsPerCarton is not { } upc)
            return;
        // The flag stops the Quantity setter from clearing the carton fields that just produced
        // the new quantity.
        _syncingCarton = true;
        Quantity = cartons * upc;
        _syncingCarton = false;
    }

    private bool _syncingCarton;

    /// <summary>True for the temporary ad-hoc row (product_id = 0).</summary>
    public bool IsFreeLine => ProductId == 0 && !IsSearchRow;

    public decimal PurchasePrice { get; init; }
    public bool CanViewPurchasePrice { get; init; }

    /// <summary>
    /// Returns null, so no tooltip shows, when the user may not view purchase prices or on the
    /// search row. Otherwise the price is formatted with two decimals.
    /// </summary>
    public string? PurchasePriceTooltipText =>
        CanViewPurchasePrice && !IsSearchRow ? $"{Text("Products.PurchasePrice")}: {PurchasePrice:0.00}" : null;

    public bool TrackInventory { get; init; }

    public string TrackingMode { get; init; } = "none";

    public bool TrackByLot { get; init; }

    /// <summary>
    /// Serial tracking covers the modes "serial" and "lot_serial". HasTracking also counts lines
    /// tracked by lot only.
    /// </summary>
    public bool IsSerialTracked => TrackingMode is "serial" or "lot_serial";

    /// <summary>IMEI / serial rows selected for this line.</summary>
    public List<SalesEditorSerialUnit> SerialUnits { get; } = [];

    public bool HasTracking => TrackByLot || IsSerialTracked;

    private decimal _unitPrice;
    public decimal UnitPrice { get => _unitPrice; set => SetField(ref _unitPrice, value); }

    private decimal _discountPercent;
    public decimal DiscountPercent { get => _discountPercent; set => SetField(ref _discountPercent, value); }

    private string _discountMode = "percent";
    public string DiscountMode
    {
        get => _discountMode;
        // DiscountModeSymbol derives from the mode, so its change is announced alongside.
        set { if (SetField(ref _discountMode, value)) OnPropertyChanged(nameof(DiscountModeSymbol)); }
    }

    private decimal _discountValue;
    public decimal DiscountValue { get => _discountValue; set => SetField(ref _discountValue, value); }

    /// <summary>
    /// Only the mode "amount" gives "DA". Any other mode string shows "%".
    /// </summary>
    public string DiscountModeSymbol => _discountMode == "amount" ? "DA" : "%";

    private decimal _taxRate;
    public decimal TaxRate { get => _taxRate; set => SetField(ref _taxRate, value); }

    private long? _lotId;
    public long? LotId { get => _lotId; set => SetField(ref _lotId, value); }

    private string? _lotCode;
    public string? LotCode { get => _lotCode; set { if (SetField(ref _lotCode, value)) OnPropertyChanged(nameof(TrackingDisplay)); } }

    private int _serialUnitCount;

    public int SerialUnitCount
    {
        get => _serialUnitCount;
        // The private setter is reached through RefreshSerialUnitCount. TrackingDisplay is
        // notified because its text includes the count.
        private set { if (SetField(ref _serialUnitCount, value)) OnPropertyChanged(nameof(TrackingDisplay)); }
    }

    private decimal _lineSubtotal;
    public decimal LineSubtotal { get => _lineSubtotal; private set => SetField(ref _lineSubtotal, value); }

    private decimal _lineTaxAmount;
    public decimal LineTaxAmount { get => _lineTaxAmount; private set => SetField(ref _lineTaxAmount, value); }

    private decimal _lineTotal;
    public decimal LineTotal { get => _lineTotal; private set => SetField(ref _lineTotal, value); }

    public string TrackingDisplay
    {
        get
        {
            // Serial tracking takes precedence over lot display. A lot-tracked line without a code
            // shows a short localized label instead.
            if (IsSerialTracked)
                return $"{Text("Products.Imei")}: {ImeiDisplayCount()}";

            if (!TrackByLot)
                return "";

            return string.IsNullOrWhiteSpace(LotCode)
                ? Text("Sales.TrackingShort")
                : Text("Products.TrackingLot") + ": " + LotCode;
        }
    }

    /// <summary>
    /// Falls back to the list size while the stored count is zero, for example before
    /// RefreshSerialUnitCount has run.
    /// </summary>
    private int ImeiDisplayCount() =>
        SerialUnitCount > 0 ? SerialUnitCount : SerialUnits.Count;

    /// <summary>
    /// The three setters are private, so this is the only way to set the amounts. Each differing
    /// value raises its own PropertyChanged.
    /// </summary>
    public void ApplyComputedAmounts(decimal subtotal, decimal taxAmount, decimal total)
    {
        LineSubtotal = subtotal;
        LineTaxAmount = taxAmount;
        LineTotal = total;
    }

    /// <summary>
    /// Adding to or removing from SerialUnits raises no event, so this must be called after such
    /// edits for SerialUnitCount and TrackingDisplay to update.
    /// </summary>
    public void RefreshSerialUnitCount() => SerialUnitCount = SerialUnits.Count;

    /// <summary>One quantity per unit; price snapped to average of IMEI sale prices.</summary>
    public void ApplySerialPricing()
    {
        // Lines that are not serial-tracked, or that have no units yet, keep their quantity and
        // price unchanged.
        if (!IsSerialTracked || SerialUnits.Count == 0)
            return;

        // The quantity becomes one per attached unit. Because _syncingCarton is false here, this
        // also clears any carton values. UnitPrice then comes from SerialLineAmounts.AveragePrices
        // over the units' ActualSalePrice values.
        Quantity = SerialUnits.Count;
        UnitPrice = SerialLineAmounts.AveragePrices(SerialUnits.Select(x => x.ActualSalePrice));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Compares with the default equality comparer for T. CallerMemberName supplies the calling
    /// property's name, so setters need not pass it.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Resolves a localization key through CoreLocalizer for the tooltip and tracking labels.
    /// </summary>
    private static string Text(string key) => CoreLocalizer.GetText(key);
}

/// <summary>One serial/IMEI attached to a sales line.</summary>
public sealed class SalesEditorSerialUnit
{
    public long SerialUnitId { get; set; }
    /// <summary>Physical identifier entered by the operator (IMEI, serial code, …).</summary>
    public string Imei { get; set; } = "";
    public string SerialNumber { get; set; } = null!;
    public string ConditionCode { get; set; } = "";
    public long? LotId { get; set; }
    public decimal PlannedSalePrice { get; set; }
    public decimal ActualSalePrice { get; set; }
    public string? Notes { get; set; }
}

/// <summary>
/// Document-level figures for the editor. GlobalDiscountAmount defaults to zero when not supplied.
/// </summary>
public sealed record SalesEditorTotals(
    decimal Subtotal,
    decimal TaxAmount,
    decimal Total,
    decimal PaidAmount,
    decimal RemainingAmount,
    int LineCount,
    decimal GlobalDiscountAmount = 0m);

/// <summary>Payload for creating a sales order.</summary>
public sealed record SalesOrderCreateRequest(
    string ClientRequestId,
    string DocumentTypeCode,
    long? CustomerId,
    string CustomerName,
    DateTimeOffset? DocumentDate,
    string PaymentStatus,
    string PaymentMethod,
    decimal PaidAmount,
    string? Notes,
    IReadOnlyCollection<SalesOrderLineCreateRequest> Lines,
    long? CorrectionSourceDocumentId = null,
    string GlobalDiscountMode = "none",
    decimal GlobalDiscountValue = 0m,
    long? ProformaSourceDocumentId = null,
    string? ProformaSourceIdentity = null);

/// <summary>
/// Client copies of the API's sales line request and post result.
/// </summary>
public sealed record SalesOrderLineCreateRequest(long ProductId, decimal Quantity, decimal UnitPrice, decimal DiscountPercent, decimal TaxRate, long? LotId, string? Notes, IReadOnlyCollection<SalesLineSerialCreateRequest>? SerialUnits = null, string DiscountMode = "percent", decimal DiscountValue = 0m, decimal? CartonsCount = null, decimal? UnitsPerCarton = null, int? ProformaSourceLineNumber = null);
/// <summary>
/// Each serial entry sent with a line carries only the unit id, its actual sale price and notes.
/// The other SalesEditorSerialUnit fields stay on the client.
/// </summary>
public sealed record SalesLineSerialCreateRequest(long SerialUnitId, decimal ActualSalePrice, string? Notes);
/// <summary>
/// Identifiers, official number and status returned after posting a sales document.
/// </summary>
public sealed record SalesPostResult(long DocumentId, long SalesOrderId, string OfficialNumber, string Status);
