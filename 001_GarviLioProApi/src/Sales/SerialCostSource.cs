using Dapper;
using GarviLio.Pro.Api.Inventory;
using Npgsql;

namespace GarviLio.Pro.Api.Sales;

/// <summary>
/// The purchase cost of each serial unit sold, read through SerialAcquisitionSource: the posted
/// purchase serial entry it came from and that entry's price.
/// </summary>
internal static class SerialCostSource
{
    internal sealed record Entry(long SerialUnitId, long PurchaseSerialEntryId, decimal UnitCost);

    /// <summary>Every unit asked for must have a posted purchase source.</summary>
    internal static async Task<IReadOnlyDictionary<long, Entry>> LoadAsync(NpgsqlConnection connection, NpgsqlTransaction transaction, long[] serialUnitIds)
    {
        if (serialUnitIds.Length == 0)
            return new Dictionary<long, Entry>();
        var rows = (await connection.QueryAsync<Entry>(SerialAcquisitionSource.SelectSql + "WHERE u.id = ANY(@Ids)", new { Ids = serialUnitIds }, transaction))
            .ToDictionary(x => x.SerialUnitId);
        if (serialUnitIds.Any(id => !rows.ContainsKey(id)))
            throw new InvalidOperationException("serial_purchase_source_required");
        return rows;
    }
}
