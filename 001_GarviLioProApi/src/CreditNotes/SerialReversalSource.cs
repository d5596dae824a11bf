/*
 * Loads per-serial reversal shares for a sales or purchase order line whose units are tracked by
 * serial entries. It rejects the line unless each unit has a serial row and every earlier credit
 * was made per serial. It also checks that every earlier per-serial credit still equals the share
 * recomputed now. The returned dictionary is keyed by serial entry id.
 */
using Dapper;
using GarviLio.Pro.Core.Calculations;
using Npgsql;
namespace GarviLio.Pro.Api.CreditNotes;
internal static class SerialReversalSource
{
    internal static async Task<IReadOnlyDictionary<long, SerialReversalShare>> LoadAsync(NpgsqlConnection connection, NpgsqlTransaction transaction, bool purchase, long lineId, decimal quantity, decimal gross, decimal discount, decimal globalDiscount, decimal rate, bool taxable, decimal precision)
    {
        // The price column follows the domain: purchase_price for purchases, sale_price for sales.
        var domain = purchase ? "purchase" : "sales"; var price = purchase ? "purchase_price" : "sale_price";
        // Ordering by id gives Build the serials in a fixed order.
        var rows = (await connection.QueryAsync<SerialReversalEntry>($"SELECT id AS Id, {price} AS Price FROM {domain}_order_line_serials WHERE {domain}_order_line_id = @lineId ORDER BY id", new { lineId }, transaction)).AsList();
        // Checks whether any linked credit line has no source_serial_entry_id, meaning it was
        // credited without a serial.
        var replacement = await connection.ExecuteScalarAsync<bool>($"SELECT EXISTS (SELECT 1 FROM {domain}_credit_note_line_links link\n    JOIN {domain}_order_lines credit ON credit.id = link.credit_{domain}_order_line_id\n    WHERE link.source_{domain}_order_line_id = @lineId AND credit.source_serial_entry_id IS NULL)", new { lineId }, transaction);
        // The row count is compared to the decimal quantity, so a fractional quantity such as 2.5
        // never matches and is rejected.
        if (replacement || rows.Count != quantity)
            throw new InvalidOperationException("unsupported_credit_note_source");
        var shares = SerialReversalAllocation.Build(rows, gross, discount, globalDiscount, rate, taxable, precision);
        // Reads the amounts already reversed for each serial, using the same field names as the
        // shares.
        var existing = await connection.QueryAsync<SerialReversalShare>($"SELECT credit.source_serial_entry_id AS Id, credit.line_discount_amount AS LineDiscount,\n    credit.line_global_discount_amount AS GlobalDiscount, credit.reversal_net_amount AS Net, credit.reversal_tax_amount AS Tax\nFROM {domain}_credit_note_line_links link JOIN {domain}_order_lines credit ON credit.id = link.credit_{domain}_order_line_id\nWHERE link.source_{domain}_order_line_id = @lineId AND credit.source_serial_entry_id IS NOT NULL", new { lineId }, transaction);
        // Each stored share must exist in the rebuilt dictionary and compare equal to it;
        // otherwise the line is rejected.
        if (existing.Any(p => !shares.TryGetValue(p.Id, out var current) || current != p))
            throw new InvalidOperationException("unsupported_credit_note_source");
        return shares;
    }
}
