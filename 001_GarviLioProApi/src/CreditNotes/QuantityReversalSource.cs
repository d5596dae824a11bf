/*
 * Works out the credit-note reversal share for a returned quantity of a sales or purchase order
 * line. It sums what earlier credit lines linked to the same source line have already reversed. It
 * then recomputes the source line's own totals and passes both to
 * QuantityReversalAllocation.Allocate. The caller's connection and transaction carry all the
 * reads.
 */
using Dapper;
using GarviLio.Pro.Core.Calculations;
using Npgsql;

namespace GarviLio.Pro.Api.CreditNotes;

internal static class QuantityReversalSource
{
    /// <summary>
    /// Holds the summed amounts from earlier credit lines, plus a count of linked lines not tied to
    /// this source line.
    /// </summary>
    private sealed class PreviousAllocation { public decimal LineDiscount { get; set; } public decimal GlobalDiscount { get; set; } public decimal Net { get; set; } public decimal Tax { get; set; } public long LegacyCount { get; set; } }
    internal static async Task<QuantityReversalShare> AllocateAsync(NpgsqlConnection connection, NpgsqlTransaction transaction, bool purchase, long sourceLineId, decimal sourceQuantity, decimal returnedQuantity, decimal quantity, decimal unitPrice, decimal discount, decimal globalDiscount, decimal taxRate, bool taxable, decimal precision)
    {
        // domain can only be "purchase" or "sales", and it picks the table and column prefixes in
        // the SQL.
        var domain = purchase ? "purchase" : "sales";
        // COALESCE returns zeros when no credit lines exist yet. IS DISTINCT FROM counts NULL
        // source_quantity_line_id values as legacy as well.
        var previous = await connection.QuerySingleAsync<PreviousAllocation>(
            $"""
SELECT COALESCE(SUM(c.line_discount_amount),0) AS LineDiscount,
    COALESCE(SUM(c.line_global_discount_amount),0) AS GlobalDiscount,
    COALESCE(SUM(c.reversal_net_amount),0) AS Net, COALESCE(SUM(c.reversal_tax_amount),0) AS Tax,
    COUNT(*) FILTER (WHERE c.source_quantity_line_id IS DISTINCT FROM @sourceLineId) AS LegacyCount
FROM {domain}_credit_note_line_links l
JOIN {domain}_order_lines c ON c.id=l.credit_{domain}_order_line_id
WHERE l.source_{domain}_order_line_id=@sourceLineId
""", new { sourceLineId }, transaction);
        // If any linked credit line was not recorded against this source line, the work stops and
        // asks for review.
        if (previous.LegacyCount != 0) throw new InvalidOperationException("credit_note_allocation_requires_review");
        // Gross is the rounded quantity times price; for example, 3 × 9.99 gives 29.97 at 0.01
        // precision. It goes through SumStoredLines as a single line to get the subtotal and tax.
        var sourceTotals = LineMoneyMath.SumStoredLines([new(LineMoneyMath.Round(sourceQuantity * unitPrice, precision), discount, globalDiscount, taxRate, taxable)], precision);
        return QuantityReversalAllocation.Allocate(sourceQuantity, returnedQuantity, quantity,
            new QuantityReversalShare(discount, globalDiscount, sourceTotals.Subtotal, sourceTotals.Tax),
            new QuantityReversalShare(previous.LineDiscount, previous.GlobalDiscount, previous.Net, previous.Tax));
    }
}
