/*
 * Dialog that collects a quantity, reason and optional notes for writing off the stock described
 * by an InventoryLossSeed. On a valid save it exposes a RegisterInventoryLossRequest through
 * Request and closes with DialogResult true. The constructor fills the form from the seed and
 * snapshots the editable fields as JSON. HasUnsavedChanges compares against that snapshot, so
 * closing asks for confirmation unless the dialog was accepted. Save checks the quantity first and
 * then the reason, stopping at the first failure.
 */
using GarviLio.Pro.Core.Inventory;
using GarviLio.Pro.Core.Shared;
using DorleRa.Shared.UnsavedChanges;
using DorleRa.Shared.UserFeedback;
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using System.Windows;
using Application = System.Windows.Application;

namespace DorleRa.Inventory;

public partial class InventoryLossWindow : Window, IHasUnsavedChanges
{
    private readonly InventoryLossSeed _seed;
    private readonly string _initialState;
    private bool _accepted;

    public InventoryLossWindow(InventoryLossSeed seed)
    {
        InitializeComponent();
        _seed = seed;
        ProductText.Text = $"{seed.ProductSku} - {seed.ProductName}";
        TrackingText.Text = BuildTrackingText(seed);
        // A serial unit is always a single item, so quantity is fixed at 1 and the box is locked;
        // otherwise the maximum is shown, e.g. 2.5 as "2.5" and 3 as "3".
        QuantityBox.Text = seed.SerialUnitId.HasValue
            ? "1"
            : seed.MaxQuantity.ToString("0.###", CultureInfo.CurrentCulture);
        QuantityBox.IsEnabled = !seed.SerialUnitId.HasValue;
        // Taken after prefilling, so the seeded defaults do not count as user changes.
        _initialState = CaptureState();
        ReasonBox.Focus();
    }

    public RegisterInventoryLossRequest? Request { get; private set; }

    public bool HasUnsavedChanges => !_accepted && CaptureState() != _initialState;

    private string CaptureState() => JsonSerializer.Serialize(new
    {
        Quantity = QuantityBox.Text, Reason = ReasonBox.Text, Notes = NotesBox.Text
    });

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        UnsavedChangesGuard.ConfirmWindowClose(this, e, HasUnsavedChanges);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        FeedbackHost.Clear(Feedback);
        FeedbackHost.ClearField(QuantityBox, QuantityErrorText);
        FeedbackHost.ClearField(ReasonBox, ReasonErrorText);
        if (!UiNumberParser.TryReadNonNegativeDecimal(QuantityBox.Text, out var quantity) || quantity <= 0)
        {
            ShowQuantityError("Inventory.InvalidLossQuantity");
            return;
        }

        // A MaxQuantity of zero or less skips the upper bound; with a maximum of 5, a quantity of
        // 6 is rejected.
        if (_seed.MaxQuantity > 0 && quantity > _seed.MaxQuantity)
        {
            ShowQuantityError("Inventory.LossQuantityTooHigh");
            return;
        }

        if (string.IsNullOrWhiteSpace(ReasonBox.Text))
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Warning, Text("Inventory.ReasonRequired"));
            FeedbackHost.ShowField(ReasonBox, ReasonErrorText, Text("Inventory.ReasonRequired"), true);
            return;
        }

        // Each save builds a fresh "wpf-stock-loss-" string from a new Guid written as 32 hex
        // digits without hyphens.
        Request = new RegisterInventoryLossRequest(
            _seed.ProductId,
            quantity,
            _seed.LotId,
            _seed.SerialUnitId,
            ReasonBox.Text.Trim(),
            string.IsNullOrWhiteSpace(NotesBox.Text) ? null : NotesBox.Text.Trim(),
            $"wpf-stock-loss-{Guid.NewGuid():N}");
        // Must come before DialogResult, because setting it closes the window and runs OnClosing,
        // which would otherwise prompt about unsaved changes.
        _accepted = true;
        DialogResult = true;
    }

    private void ShowQuantityError(string key)
    {
        FeedbackHost.Show(Feedback, AppMessageKind.Warning, Text(key));
        FeedbackHost.ShowField(QuantityBox, QuantityErrorText, Text(key), true);
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// An IMEI takes precedence over a lot code; with neither, the available maximum is shown.
    /// </summary>
    private static string BuildTrackingText(InventoryLossSeed seed)
    {
        if (!string.IsNullOrWhiteSpace(seed.Imei))
        {
            return string.Format(CultureInfo.CurrentCulture, Text("Inventory.LossSeedImei"), seed.Imei);
        }

        if (!string.IsNullOrWhiteSpace(seed.LotCode))
        {
            return string.Format(CultureInfo.CurrentCulture, Text("Inventory.LossSeedLot"), seed.LotCode);
        }

        return string.Format(CultureInfo.CurrentCulture, Text("Inventory.LossSeedAvailable"), seed.MaxQuantity);
    }

    /// <summary>
    /// A missing resource falls back to the key itself.
    /// </summary>
    private static string Text(string key) => Application.Current.TryFindResource(key) as string ?? key;
}
