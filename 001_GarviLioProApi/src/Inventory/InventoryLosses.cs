/*
 * Holds the inputs for registering and cancelling an inventory loss, the row shape for listing
 * loss adjustments, and an idempotency check for registration. FindAsync takes a transaction-level
 * advisory lock keyed on the hashed client request id, so concurrent registrations with the same
 * id wait for each other. It then looks for an adjustment already stored under that id. The lock
 * ends with the transaction, so the caller must run this check and its own insert in one
 * transaction for the wait to cover the insert.
 */
using Dapper;
using Npgsql;

namespace GarviLio.Pro.Api.Inventory;

public sealed record RegisterInventoryLossRequest(
    long ProductId,
    decimal Quantity,
    long? LotId,
    long? SerialUnitId,
    string Reason,
    string? Notes,
    string ClientRequestId);

public sealed record CancelInventoryLossRequest(string? Notes);

public sealed class InventoryLossListItem
{
    public long AdjustmentId { get; set; }
    public string AdjustmentKind { get; set; } = "";
    public long ProductId { get; set; }
    public string ProductSku { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string UnitCode { get; set; } = "pcs";
    public decimal Quantity { get; set; }
    public long? LotId { get; set; }
    public string? LotCode { get; set; }
    public long? SerialUnitId { get; set; }
    public string? Imei { get; set; }
    public string Reason { get; set; } = "";
    public string? Notes { get; set; }
    public string Status { get; set; } = "";
    public string ClientRequestId { get; set; } = "";
    public DateTimeOffset PostedAt { get; set; }
    public string PostedByUsername { get; set; } = "";
    public DateTimeOffset? CancelledAt { get; set; }
    public string? CancelledByUsername { get; set; }
    public long? PostedMovementId { get; set; }
    public long? CancellationMovementId { get; set; }
    public decimal? UnitCost { get; set; }
    public decimal? LossValue { get; set; }
    public string? CostMethod { get; set; }
}

internal static class InventoryLossReplay
{
    /// <summary>
    /// Returns null when no adjustment has this client request id, the stored id when that row
    /// agrees with the request, and throws on a mismatch.
    /// </summary>
    internal static async Task<long?> FindAsync(
        NpgsqlConnection connection, NpgsqlTransaction transaction, RegisterInventoryLossRequest request)
    {
        await connection.ExecuteAsync(
            "SELECT pg_advisory_xact_lock(73421, hashtext(@ClientRequestId))", request, transaction);
        // A request with no lot matches any stored lot. With a serial unit, the stored quantity
        // must be 1 whatever Quantity says. For example, LotId null and SerialUnitId 9 match a row
        // with lot 5 and quantity 1.
        var replay = await connection.QuerySingleOrDefaultAsync<Replay>(
            @"SELECT id AS Id,
       product_id = @ProductId
       AND serial_unit_id IS NOT DISTINCT FROM @SerialUnitId
       AND (@LotId::bigint IS NULL OR lot_id IS NOT DISTINCT FROM @LotId)
       AND quantity = CASE WHEN @SerialUnitId::bigint IS NOT NULL THEN 1 ELSE @Quantity END
       AND reason = @Reason AND notes IS NOT DISTINCT FROM @Notes AS Matches
FROM inventory_adjustments WHERE client_request_id = @ClientRequestId", request, transaction);
        if (replay is not null && !replay.Matches)
            throw new InvalidOperationException("inventory_loss_request_conflict");
        return replay?.Id;
    }

    private sealed record Replay(long Id, bool Matches);
}
