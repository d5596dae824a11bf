/*
 * A Syncfusion DateTimeEdit with a DatePicker-style surface: SelectedDate reads and writes
 * DateTime, and SelectedDateChanged is raised from DateTimeChanged. Empty dates are allowed and
 * shown blank, in the short date pattern of the current UI culture. Blanking the text clears the
 * date, and the style comes from Appearance or the DatePicker type key.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Syncfusion.Windows.Shared;

namespace DorleRa.Shared.Forms;

public sealed class FormDatePicker : DateTimeEdit
{
    static FormDatePicker() => FormControlPresentation.InitializeLicense();

    public DateTime? SelectedDate
    {
        get => DateTime;
        set => DateTime = value;
    }

    public event SelectionChangedEventHandler? SelectedDateChanged;

    public FormDatePicker()
    {
        DefaultStyleKey = typeof(DateTimeEdit);
        IsEmptyDateEnabled = true;
        NoneDateText = "";
        ShowMaskOnNullValue = false;
        NullValue = null;
        DateTime = null;
        CultureInfo = System.Globalization.CultureInfo.CurrentUICulture;
        Pattern = DateTimePattern.ShortDate;
        // Null values become empty arrays; clearing a set date reports the old date as removed and
        // nothing as added.
        DateTimeChanged += (_, e) =>
            SelectedDateChanged?.Invoke(this, new SelectionChangedEventArgs(
                Selector.SelectionChangedEvent,
                e.OldValue == null ? Array.Empty<object>() : new[] { e.OldValue },
                e.NewValue == null ? Array.Empty<object>() : new[] { e.NewValue }));
    }

    protected override void OnTextChanged(TextChangedEventArgs e)
    {
        base.OnTextChanged(e);
        // SetCurrentValue clears the date while keeping any binding on DateTime in place.
        if (string.IsNullOrWhiteSpace(Text) && DateTime.HasValue)
            SetCurrentValue(DateTimeProperty, null);
    }
    /// <summary>
    /// Read only in OnInitialized, so setting it later has no effect.
    /// </summary>
    public string? Appearance { get; set; }
    protected override void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);
        FormControlPresentation.Apply(this, (object?)Appearance ?? typeof(DatePicker));
    }
}
