/*
 * Immutable expense category record with a combined code-and-name label.
 */
namespace GarviLio.Pro.Core.Expenses;

public sealed record ExpenseCategoryItem(long Id, string Code, string Name, bool IsActive)
{
    public string DisplayName => $"{Code} - {Name}";
}
