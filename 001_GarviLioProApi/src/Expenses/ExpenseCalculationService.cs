/*
 * Computes net, tax and gross amounts for each expense line, plus document totals. It reuses the
 * shared document money math and the document rounding precision read through the caller's
 * connection and transaction.
 */
using System.Data;
using GarviLio.Pro.Api.Documents;
using GarviLio.Pro.Core.Calculations;
using GarviLio.Pro.Core.Expenses;

namespace GarviLio.Pro.Api.Expenses;

public sealed class ExpenseCalculationService
{
    public async Task<(IReadOnlyCollection<ExpenseLineCalculation> Lines, ExpenseTotals Totals)> CalculateAsync(
        IDbConnection connection,
        IDbTransaction transaction,
        IReadOnlyCollection<CreateExpenseLineRequest> lines)
    {
        if (lines.Count == 0) throw new InvalidOperationException("expense_lines_required");
        var roundingPrecision = await DocumentRoundingPolicy.LoadCurrentAsync(connection, transaction);
        var fiscalPolicy = new FiscalCalculationPolicy(roundingPrecision);
        foreach (var line in lines)
        {
            // Each line needs a positive category and amount, a non-blank description and a tax
            // rate from 0 to 100 inclusive. One bad line rejects the whole set.
            if (line.CategoryId <= 0 || string.IsNullOrWhiteSpace(line.Description) || line.AmountExcludingTax <= 0
                || line.TaxRate < 0 || line.TaxRate > 100) throw new InvalidOperationException("invalid_expense_line");
        }
        var sourceLines = lines.ToArray();
        // Each expense goes in as quantity 1 with no line or document discount, so its net starts
        // from AmountExcludingTax.
        var documentResult = LineMoneyMath.ComputeDocument(
            sourceLines.Select(line => new DocumentLineInput(1m, line.AmountExcludingTax, "none", 0m, line.TaxRate, true)).ToArray(),
            "none",
            0m,
            fiscalPolicy.RoundingPrecision);
        var calculated = sourceLines.Select((line, index) =>
        {
            // Takes each result by position, so it relies on ComputeDocument returning lines in
            // input order.
            var result = documentResult.Lines[index];
            return new ExpenseLineCalculation(
                line,
                result.Net,
                result.Tax,
                LineMoneyMath.Round(result.Net + result.Tax, fiscalPolicy.RoundingPrecision));
        }).ToArray();
        var totals = new ExpenseTotals(documentResult.Subtotal, documentResult.TaxAmount, documentResult.Total);
        return (calculated, totals);
    }
}
