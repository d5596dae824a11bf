/*
 * Read-only display wrappers around core treasury list items, used for binding. The option classes
 * copy an id and compose a label. The row views copy raw values and build money and local date
 * strings once in the constructor, so a changed item needs a new wrapper.
 */
using GarviLio.Pro.Core.Cash;
using GarviLio.Pro.Core.Lists;
using GarviLio.Pro.Core.Users;
using System.Globalization;

namespace DorleRa.Treasury;

public sealed class TreasuryAccountOption(TreasuryAccountListItem account)
{
    public long Id { get; } = account.Id;
    public string Code { get; } = account.Code;
    public string AccountType { get; } = account.AccountType;
    /// <summary>
    /// Code "C01" with name "Main" gives "C01 - Main".
    /// </summary>
    public string DisplayName { get; } = $"{account.Code} - {account.Name}";
}

public sealed class TreasuryUserOption(UserListItem user)
{
    public long Id { get; } = user.Id;
    /// <summary>
    /// Shows the full name followed by the username in parentheses.
    /// </summary>
    public string DisplayName { get; } = $"{user.FullName} ({user.Username})";
}

public sealed class CashSessionRowView
{
    public CashSessionRowView(CashSessionListItem item)
    {
        SessionId = item.SessionId;
        SessionNumber = item.SessionNumber;
        Status = item.Status;
        TreasuryAccountId = item.TreasuryAccountId;
        TreasuryAccountCode = item.TreasuryAccountCode;
        // A null username becomes an empty string.
        AssignedUsername = item.AssignedUsername ?? string.Empty;

        OpeningAmount = item.OpeningAmount;
        TheoreticalAmount = item.TheoreticalAmount;
        CountedAmount = item.CountedAmount;
        DifferenceAmount = item.DifferenceAmount;

        OpenedAt = item.OpenedAt;
        CountedAt = item.CountedAt;
        ClosedAt = item.ClosedAt;

        // Money turns a null amount into an empty string, so missing theoretical, counted or
        // difference amounts show blank. The opening amount always has a value.
        OpeningAmountText = Money(item.OpeningAmount);
        TheoreticalAmountText = Money(item.TheoreticalAmount);
        CountedAmountText = Money(item.CountedAmount);
        DifferenceAmountText = Money(item.DifferenceAmount);

        // Times are converted to local time and formatted with the current culture's short date
        // and time pattern. A missing counted or closed time gives an empty string.
        OpenedAtDisplay = item.OpenedAt.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
        CountedAtDisplay = item.CountedAt?.ToLocalTime().ToString("g", CultureInfo.CurrentCulture) ?? string.Empty;
        ClosedAtDisplay = item.ClosedAt?.ToLocalTime().ToString("g", CultureInfo.CurrentCulture) ?? string.Empty;
        NotesDisplay = string.Empty;
    }

    public long SessionId { get; }
    public string SessionNumber { get; }
    public string Status { get; }
    public long TreasuryAccountId { get; }
    public string TreasuryAccountCode { get; }
    public string AssignedUsername { get; }

    public decimal OpeningAmount { get; }
    public decimal? TheoreticalAmount { get; }
    public decimal? CountedAmount { get; }
    public decimal? DifferenceAmount { get; }

    public DateTimeOffset OpenedAt { get; }
    public DateTimeOffset? CountedAt { get; }
    public DateTimeOffset? ClosedAt { get; }

    public string OpeningAmountText { get; }
    public string TheoreticalAmountText { get; }
    public string CountedAmountText { get; }
    public string DifferenceAmountText { get; }
    public string OpenedAtDisplay { get; }
    public string CountedAtDisplay { get; }
    public string ClosedAtDisplay { get; }

    [GridReadField(null, null)]
    public string NotesDisplay { get; }

    /// <summary>
    /// Unlike the other text properties, this label is looked up again on each read from the status
    /// prefix and the raw Status.
    /// </summary>
    [GridReadField("Status", "Grid.Label.CashStatus.")]
    public string StatusDisplay =>
        DorleRa.Shared.Grids.GridReadLabelResources.Text("Grid.Label.CashStatus.", Status, null);

    private static string Money(decimal? amount) =>
        amount is null ? string.Empty : TreasuryFormat.Money(amount.Value);

    private static string Text(string key) =>
        System.Windows.Application.Current.TryFindResource(key) as string ?? key;
}

public sealed class CashJournalEntryRowView
{
    /// <summary>
    /// Each column text is computed once through the TreasuryFormat and CashDisplayText helpers,
    /// and a null document number becomes empty.
    /// </summary>
    public CashJournalEntryRowView(CashJournalEntryListItem item)
    {
        EntryDateDisplay = item.EntryDate.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
        EntryTypeDisplay = TreasuryFormat.EntryType(item.EntryType);
        AccountDisplay = DorleRa.Cash.CashDisplayText.Account(item.SourceAccountCode, item.DestinationAccountCode);
        DocumentNumber = item.DocumentNumber ?? string.Empty;
        CounterpartyName = DorleRa.Cash.CashDisplayText.Counterparty(item.CounterpartyName);
        PaymentMethodDisplay = DorleRa.Cash.CashDisplayText.PaymentMethod(item.PaymentMethod);
        AmountText = TreasuryFormat.Money(item.Amount);
        NotesDisplay = DorleRa.Cash.CashDisplayText.Notes(item.Notes);
    }

    public string EntryDateDisplay { get; }
    public string EntryTypeDisplay { get; }
    public string AccountDisplay { get; }
    public string DocumentNumber { get; }
    public string CounterpartyName { get; }
    public string PaymentMethodDisplay { get; }
    public string AmountText { get; }
    public string NotesDisplay { get; }
}
