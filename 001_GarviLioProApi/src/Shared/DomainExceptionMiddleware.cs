/*
 * Wraps the rest of the request pipeline and turns InvalidOperationException messages that look
 * like error codes into JSON error responses. A message counts as a code when it contains only
 * letters, digits, '_', ':', '-' or '.'. Any other exception, including one with ordinary prose as
 * its message, propagates unchanged. The code picks the HTTP status from an explicit table first
 * and then from substring rules. The body carries the code, the status and the request's trace
 * identifier.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace GarviLio.Pro.Api.Shared;

internal sealed class DomainExceptionMiddleware
{
    /// <summary>
    /// Web defaults give camelCase property names, so the body reads
    /// {"error":…,"status":…,"traceId":…}.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly RequestDelegate _next;
    private readonly ILogger<DomainExceptionMiddleware> _logger;

    public DomainExceptionMiddleware(RequestDelegate next, ILogger<DomainExceptionMiddleware> logger)
    {
        _next = next;
        _logger = logger;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        try
        {
            await _next(context);
        }
        catch (InvalidOperationException ex) when (IsDomainError(ex.Message))
        {
            await WriteDomainErrorAsync(context, ex);
        }
    }

    /// <summary>
    /// Empty or whitespace messages are rejected, and a single space disqualifies a message:
    /// "product_not_found" passes, while "Sequence contains no elements" does not.
    /// char.IsLetterOrDigit also accepts non-ASCII letters.
    /// </summary>
    private static bool IsDomainError(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return false;
        }

        foreach (var ch in message)
        {
            if (!char.IsLetterOrDigit(ch) && ch != '_' && ch != ':' && ch != '-' && ch != '.')
            {
                return false;
            }
        }

        return true;
    }

    private async Task WriteDomainErrorAsync(HttpContext context, InvalidOperationException ex)
    {
        // Once headers are sent, the status and body can no longer be replaced, so the error is
        // only logged and the partly written response is left as is.
        if (context.Response.HasStarted)
        {
            _logger.LogWarning(ex, "Domain error after response started: {Code}", ex.Message);
            return;
        }

        var status = MapStatus(ex.Message);
        // Clearing drops headers and buffered body written before the throw, so the error JSON is
        // the only content.
        context.Response.Clear();
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        var json = JsonSerializer.Serialize(new
        {
            error = ex.Message,
            status,
            traceId = context.TraceIdentifier
        }, JsonOptions);
        await context.Response.WriteAsync(json);
    }

    /// <summary>
    /// Explicit codes win over the fallbacks, so "proforma_customer_mismatch" is 400 even though
    /// "mismatch" alone maps to 403. Fallbacks are tried in order: "not_found" gives 404;
    /// "already", "duplicate" or "conflict" gives 409; "forbidden", "blocked" or "mismatch" gives
    /// 403; anything else gives 400. For example, "invoice_already_paid" gives 409.
    /// </summary>
    private static int MapStatus(string code) =>
        code switch
        {
            "session_database_changed" => StatusCodes.Status401Unauthorized,
            "backup_restore_busy" or "backup_restore_recovery_required" => StatusCodes.Status503ServiceUnavailable,
            "ledger_entry_not_found" or "settlement_entry_not_found" or "money_movement_not_found" or "document_not_found" or "supplier_not_found" or "customer_not_found" or "product_not_found" or "serial_unit_not_found" or "source_sales_document_not_found" or "source_purchase_document_not_found" or "source_sales_line_not_found" or "network_node_not_registered" => StatusCodes.Status404NotFound,
            "duplicate_supplier_invoice" or "document_already_corrected" or "proforma_request_mismatch" or "proforma_conversion_request_mismatch" => StatusCodes.Status409Conflict,
            "proforma_unit_mismatch" or "proforma_customer_mismatch" => StatusCodes.Status400BadRequest,
            "backup_restore_forbidden" or "settlement_counterparty_mismatch" or "network_client_blocked" => StatusCodes.Status403Forbidden,
            _ => code.Contains("not_found", StringComparison.Ordinal) ? StatusCodes.Status404NotFound :
                 code.Contains("already", StringComparison.Ordinal) || code.Contains("duplicate", StringComparison.Ordinal) || code.Contains("conflict", StringComparison.Ordinal) ? StatusCodes.Status409Conflict :
                 code.Contains("forbidden", StringComparison.Ordinal) || code.Contains("blocked", StringComparison.Ordinal) || code.Contains("mismatch", StringComparison.Ordinal) ? StatusCodes.Status403Forbidden :
                 StatusCodes.Status400BadRequest
        };
}
