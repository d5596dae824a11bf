/*
 * Holds the display strings for the open cash session card and raises PropertyChanged whenever one
 * of them changes, so a bound view refreshes. Apply fills every field from a DashboardCashSession.
 * It formats the opening time in local time and the amounts through UiDisplayFormat. ApplyEmpty
 * resets each field to "-" under a given status. Both paths go through setters that notify only on
 * an actual change, so applying the same session twice raises no events the second time.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using GarviLio.Pro.Core.Dashboard;
using GarviLio.Pro.Core.Shared;

namespace DorleRa;

/// <summary>
/// Carte <c>ux-caisse-ouverte</c> : affiche la session de caisse en cours.
/// </summary>
public sealed class DashboardCashSessionCard : System.ComponentModel.INotifyPropertyChanged
{
    private string _statusText = "";
    /// <summary>
    /// "-" is the placeholder shown before any Apply and after ApplyEmpty, while StatusText starts
    /// as an empty string instead.
    /// </summary>
    private string _sessionNumber = "-";
    private string _registerName = "-";
    private string _openedAtText = "-";
    private string _openingAmountText = "-";
    private string _totalInText = "-";
    private string _totalOutText = "-";
    private string _theoreticalAmountText = "-";
    private string _assignedUserText = "-";
    private bool _isTheoreticalNegative;

    public string StatusText
    {
        get => _statusText;
        private set => SetField(ref _statusText, value);
    }

    public string SessionNumber
    {
        get => _sessionNumber;
        private set => SetField(ref _sessionNumber, value);
    }

    public string RegisterName
    {
        get => _registerName;
        private set => SetField(ref _registerName, value);
    }

    public string OpenedAtText
    {
        get => _openedAtText;
        private set => SetField(ref _openedAtText, value);
    }

    public string OpeningAmountText
    {
        get => _openingAmountText;
        private set => SetField(ref _openingAmountText, value);
    }

    public string TotalInText
    {
        get => _totalInText;
        private set => SetField(ref _totalInText, value);
    }

    public string TotalOutText
    {
        get => _totalOutText;
        private set => SetField(ref _totalOutText, value);
    }

    public string TheoreticalAmountText
    {
        get => _theoreticalAmountText;
        private set => SetField(ref _theoreticalAmountText, value);
    }

    public string AssignedUserText
    {
        get => _assignedUserText;
        private set => SetField(ref _assignedUserText, value);
    }

    public bool IsTheoreticalNegative
    {
        get => _isTheoreticalNegative;
        private set
        {
            // This is the same no-change guard as SetField, written out here because SetField only
            // accepts strings.
            if (_isTheoreticalNegative == value)
            {
                return;
            }

            _isTheoreticalNegative = value;
            PropertyChanged?.Invoke(this,
                new System.ComponentModel.PropertyChangedEventArgs(nameof(IsTheoreticalNegative)));
        }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public void ApplyEmpty(string statusText)
    {
        StatusText = statusText;
        SessionNumber = "-";
        RegisterName = "-";
        OpenedAtText = "-";
        OpeningAmountText = "-";
        TotalInText = "-";
        TotalOutText = "-";
        TheoreticalAmountText = "-";
        AssignedUserText = "-";
        IsTheoreticalNegative = false;
    }

    public void Apply(DashboardCashSession session, string statusText)
    {
        StatusText = statusText;
        SessionNumber = session.SessionNumber;
        RegisterName = session.TreasuryAccountName;
        // The timestamp is shifted to the machine's local time before formatting. The fixed
        // pattern keeps day, month, year order, and CurrentCulture only supplies the date and time
        // separators.
        OpenedAtText = session.OpenedAt.LocalDateTime
            .ToString("dd/MM/yyyy HH:mm", CultureInfo.CurrentCulture);
        OpeningAmountText = UiDisplayFormat.AmountWithCurrency(session.OpeningAmount);
        TotalInText = UiDisplayFormat.AmountWithCurrency(session.TotalIn);
        TotalOutText = UiDisplayFormat.AmountWithCurrency(session.TotalOut);
        TheoreticalAmountText = UiDisplayFormat.AmountWithCurrency(session.TheoreticalAmount);
        // Blank or whitespace-only usernames fall back to "-", so this field reads the same as on
        // an empty card.
        AssignedUserText = string.IsNullOrWhiteSpace(session.AssignedUsername)
            ? "-"
            : session.AssignedUsername;
        // Only a strictly negative amount sets the flag, so a theoretical amount of zero is not
        // flagged.
        IsTheoreticalNegative = session.TheoreticalAmount < 0;
    }

    /// <summary>
    /// CallerMemberName fills propertyName with the calling property, so a change made in the
    /// SessionNumber setter raises "SessionNumber".
    /// </summary>
    private void SetField(ref string field, string value,
        [CallerMemberName] string? propertyName = null)
    {
        // Ordinal string equality: an unchanged value returns before assignment and raises no
        // notification.
        if (field == value)
        {
            return;
        }

        field = value;
        PropertyChanged?.Invoke(this,
            new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }
}
