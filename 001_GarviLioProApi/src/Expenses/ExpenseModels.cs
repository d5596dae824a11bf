/*
 * Response shapes for expense vouchers. ExpenseDetail adds its lines to the listed header,
 * ExpenseLineItem is one settable line row, and two records carry the computed amounts for a
 * single request line and for the voucher totals.
 */
using GarviLio.Pro.Core.Expenses;

namespace GarviLio.Pro.Api.Expenses;

/// <summary>
/// The voucher header as listed, with its lines; Core reads the same reply as ExpenseListItem.
/// </summary>
public sealed class ExpenseDetail : ExpenseListItem
{
    public IReadOnlyList<ExpenseLineItem> Lines { get; set; } = [];
}

public sealed class ExpenseLineItem
{
    public long Id { get; set; }
    public long CategoryId { get; set; }
    public string CategoryCode { get; set; } = "";
    public string CategoryName { get; set; } = "";
    public string Description { get; set; } = "";
    public decimal AmountExcludingTax { get; set; }
    public decimal TaxRate { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal TotalAmount { get; set; }
    public string? Notes { get; set; }
}

/// <summary>
/// Pairs a request line with its computed amounts, excluding tax, tax and total.
/// </summary>
public sealed record ExpenseLineCalculation(CreateExpenseLineRequest Source, decimal AmountExcludingTax, decimal TaxAmount, decimal TotalAmount);
public sealed record ExpenseTotals(decimal Subtotal, decimal TaxAmount, decimal Total);
