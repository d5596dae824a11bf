/*
 * Wraps inventory count data into row objects for grids: one for count sessions, one for count
 * lines and one for expected or scanned IMEIs. Each constructor copies the values from a core list
 * item, and computed properties turn them into display strings in the current culture. Localized
 * labels come from application resources, and the resource key itself is shown when no string
 * resource is found. Only CountLineRowView can be refreshed in place: Apply overwrites every field
 * and then raises one change notification.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using GarviLio.Pro.Core.Inventory;
using GarviLio.Pro.Core.Lists;

namespace DorleRa.Inventory;

/// <summary>
/// Vue d'une ligne de la liste des seances. Les libelles dependant de la
/// culture ou de la langue sont exposes comme proprietes calculees.
/// </summary>
public sealed class CountSessionRowView
{
    public CountSessionRowView(CountSessionListItem item)
    {
        Id = item.Id;
        Status = item.Status;
        CreatedAt = item.CreatedAt;
    }

    public long Id { get; }
    public string Status { get; }
    public DateTimeOffset CreatedAt { get; }

    [GridReadField("Status", "InventoryCount.Status.")]
    public string StatusDisplay => InventoryCountView.StatusDisplay(Status);

    /// <summary>
    /// The offset is converted to the machine's local time and shown as day/month and hour:minute,
    /// with no year.
    /// </summary>
    public string CreatedAtDisplay => CreatedAt.LocalDateTime.ToString("dd/MM HH:mm", CultureInfo.CurrentCulture);
}

/// <summary>
/// Vue d'une ligne de comptage. Apply recopie la ligne recue et notifie
/// le changement de toutes les proprietes.
/// </summary>
public sealed class CountLineRowView : INotifyPropertyChanged
{
    public string ProductName { get; private set; } = "";
    public string ProductSku { get; private set; } = "";

    [GridReadField(null, null)]
    public string CountedInput { get; set; } = "";

    public CountLineRowView(CountLineItem item)
    {
        // The constructor reuses Apply so the first fill and later refreshes set the same fields;
        // no handler can be attached yet, so no event fires here.
        Apply(item);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public void Apply(CountLineItem item)
    {
        LineId = item.LineId;
        ProductName = item.ProductName;
        ProductSku = item.ProductSku;
        LotCode = item.LotCode;
        SystemQuantity = item.SystemQuantity;
        CountedQuantity = item.CountedQuantity;
        Variance = item.Variance;
        RecountRequired = item.RecountRequired;
        // Resets the editable text to the server's counted quantity, replacing anything typed into
        // it; a null count gives an empty box, and 12.5000 shows as "12.5".
        CountedInput = item.CountedQuantity?.ToString("0.###", CultureInfo.CurrentCulture) ?? "";
        // A null property name tells WPF bindings that every property changed, so the computed
        // display properties are read again as well.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
    }

    public long LineId { get; private set; }
    public string LotCode { get; private set; }
    public decimal? SystemQuantity { get; private set; }
    public decimal? CountedQuantity { get; private set; }
    public decimal? Variance { get; private set; }
    public bool RecountRequired { get; private set; }

    [GridReadField("SystemQuantity")]
    public string SystemDisplay => SystemQuantity?.ToString("0.###", CultureInfo.CurrentCulture) ?? "•";

    /// <summary>
    /// The three format sections are positive;negative;zero, so 2.5 gives "+2.5", -1 gives "-1" and
    /// 0 gives "0"; a null variance gives an empty string.
    /// </summary>
    public string VarianceDisplay =>
        Variance is { } value
            ? value.ToString("+0.###;-0.###;0", CultureInfo.CurrentCulture)
            : "";

    [GridReadField("RecountRequired")]
    public string RecountFlagDisplay => RecountRequired ? Text("InventoryCount.RecountYes") : "";

    /// <summary>
    /// TryFindResource yields null for a missing key, and a non-string resource also fails the
    /// cast, so the key itself is returned in both cases.
    /// </summary>
    private static string Text(string key) => Application.Current.TryFindResource(key) as string ?? key;
}

/// <summary>
/// Vue d'une IMEI attendue/scannee d'un comptage en cours.
/// </summary>
public sealed class CountSerialRowView
{
    public CountSerialRowView(CountSerialItem item)
    {
        Id = item.Id;
        ProductName = item.ProductName ?? "";
        Imei = item.Imei;
        LotCode = item.LotCode;
        Expected = item.Expected;
        Scanned = item.Scanned;
        Anomaly = item.Anomaly;
    }

    public string ProductName { get; }
    public long Id { get; }
    public string Imei { get; }
    public string LotCode { get; }
    public bool Expected { get; }
    public bool Scanned { get; }
    public string? Anomaly { get; }

    [GridReadField("Anomaly", "InventoryCount.Anomaly.")]
    public string AnomalyDisplay => Anomaly switch
    {
        "missing" => Text("InventoryCount.Anomaly.missing"),
        "unexpected" => Text("InventoryCount.Anomaly.unexpected"),
        "sold" => Text("InventoryCount.Anomaly.sold"),
        "foreign_product" => Text("InventoryCount.Anomaly.foreign_product"),
        _ => ""
    };

    private static string Text(string key) => Application.Current.TryFindResource(key) as string ?? key;
}
