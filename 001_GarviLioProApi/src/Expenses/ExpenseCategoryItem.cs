/*
 * Record shape for an expense category: id, code, name, active flag.
 */
namespace GarviLio.Pro.Api.Expenses;

public sealed record ExpenseCategoryItem(long Id, string Code, string Name, bool IsActive);
