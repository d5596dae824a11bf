/*
 * Runs a read and returns 200 with its result, turning known error messages into 400 or 409 JSON
 * error bodies. Any other exception is not caught here.
 */
namespace GarviLio.Pro.Api.Data;

public static class GridReadResult
{
    public static async Task<IResult> ExecuteAsync<T>(Func<Task<T>> read)
    {
        try { return Results.Ok(await read()); }
        catch (ArgumentException ex) when (ex.Message.StartsWith("grid_query_invalid", StringComparison.Ordinal)) { return Results.BadRequest(new { error = "grid_query_invalid" }); }
        catch (InvalidOperationException ex) when (ex.Message == "inventory_cost_source_missing") { return Results.Conflict(new { error = ex.Message }); }
        catch (InvalidOperationException ex) when ((ex.Message is "invalid_serial_status" or "cash_session_status_invalid")) { return Results.BadRequest(new { error = ex.Message }); }
    }
}
