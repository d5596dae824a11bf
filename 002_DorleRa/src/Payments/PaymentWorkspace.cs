/*
 * Wraps treasury accounts and open ledger entries as bound options and grid rows for a payment
 * screen. Each row keeps the allocation as typed text and parses and rounds it on every read. The
 * remaining amount is the open amount minus that allocation, floored at zero. Selecting a row
 * fills in the full open amount unless a positive allocation is already there, and deselecting
 * clears it. Each change raises change notices for the values that depend on it, so bound grids
 * refresh.
 */
using GarviLio.Pro.Core.Cash;
using GarviLio.Pro.Core.Lists;
using GarviLio.Pro.Core.Payments;
using GarviLio.Pro.Core.Shared;
using DorleRa.Shared.Grids;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace DorleRa.Payments;

public sealed class PaymentAccountOption
{
    public PaymentAccountOption(TreasuryAccountListItem account)
    {
        Id = account.Id;
        AccountType = account.AccountType;
        DisplayName = $"{account.Code} - {account.Name}";
    }

    public long Id { get; }
    public string AccountType { get; }
    public string DisplayName { get; }
}

public sealed class PaymentOpenEntryRow : INotifyPropertyChanged
{
    private bool _isSelected;
    private string _allocationText = "";

    public PaymentOpenEntryRow(OpenLedgerEntry item, bool isCustomer)
    {
        LedgerEntryId = item.LedgerEntryId;
        EntryDate = item.EntryDate;
        EntryType = item.EntryType;
        // A missing reference becomes an empty string, so the grid never shows null.
        ReferenceNumber = item.ReferenceNumber ?? "";
        OpenAmount = item.OpenAmount;
        Direction = item.Direction;
        IsCustomer = isCustomer;
    }

    public long LedgerEntryId { get; }
    public DateTime EntryDate { get; }
    public string EntryDateDisplay => UiDisplayFormat.Date(EntryDate);
    public string EntryType { get; }
    public string ReferenceNumber { get; }
    public decimal OpenAmount { get; }
    public string Direction { get; }
    public bool IsCustomer { get; }

    [GridReadField(null, null)]
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value)
            {
                return;
            }

            _isSelected = value;
            // A typed positive allocation is kept on reselect; only a zero or unreadable one is
            // replaced by the full open amount.
            if (_isSelected && AllocationAmount <= 0)
            {
                AllocationText = UiDisplayFormat.Amount(OpenAmount);
            }
            else if (!_isSelected)
            {
                AllocationText = "";
            }

            OnPropertyChanged(nameof(IsSelected));
            // Raised here as well because the allocation text may not change, and then its setter
            // sends no notices.
            OnPropertyChanged(nameof(RemainingAmount));
        }
    }

    [GridReadField(null, null)]
    public string AllocationText
    {
        get => _allocationText;
        set
        {
            if (_allocationText == value)
            {
                return;
            }

            _allocationText = value;
            OnPropertyChanged(nameof(AllocationText));
            OnPropertyChanged(nameof(AllocationAmount));
            OnPropertyChanged(nameof(RemainingAmount));
        }
    }

    public decimal AllocationAmount
        => UiNumberParser.TryReadNonNegativeDecimal(AllocationText, out var value) ? PaymentAmounts.Round(value) : 0m;

    [GridReadField(null, null)]
    public decimal RemainingAmount => Math.Max(0m, PaymentAmounts.Round(OpenAmount - AllocationAmount));

    [GridReadField("Direction", "Grid.Label.PaymentDirection.")]
    public string DirectionDisplay => GridReadLabelResources.Text("Grid.Label.PaymentDirection.", Direction, Text("Payments.Credit"));
    [GridReadField("EntryType", "Grid.Label.PaymentEntry.{scope}.")]
    public string EntryTypeDisplay => GridReadLabelResources.Text("Grid.Label.PaymentEntry." + (IsCustomer ? "customer." : "supplier."), EntryType, null);
    /// <summary>
    /// Falls back to the key itself when no string resource is found.
    /// </summary>
    private static string Text(string key) => Application.Current.TryFindResource(key) as string ?? key;
    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
