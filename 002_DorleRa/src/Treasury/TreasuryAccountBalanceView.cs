/*
 * Wraps an account balance for a grid: it keeps the raw type and amount and adds text columns,
 * with code and name joined by " - ", a resource label for the type, and the amount as money.
 */
using GarviLio.Pro.Core.Cash;
using GarviLio.Pro.Core.Lists;

namespace DorleRa.Treasury;

public sealed class TreasuryAccountBalanceView
{
    public TreasuryAccountBalanceView(TreasuryAccountBalance balance)
    {
        AccountType = balance.AccountType;
        Balance = balance.Balance;
        AccountDisplay = balance.Code + " - " + balance.Name;
        AccountTypeDisplay = TreasuryFormat.AccountType(balance.AccountType);
        BalanceText = TreasuryFormat.Money(balance.Balance);
    }

    public string AccountDisplay { get; }
    public string AccountType { get; }
    public decimal Balance { get; }

    /// <summary>
    /// The label key prefix is the same one TreasuryFormat.AccountType uses.
    /// </summary>
    [GridReadField("AccountType", "Grid.Label.TreasuryAccount.")]
    public string AccountTypeDisplay { get; }

    [GridReadField("Balance")]
    public string BalanceText { get; }
}
