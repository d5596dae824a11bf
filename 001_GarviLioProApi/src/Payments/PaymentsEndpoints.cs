/*
 * Maps payment routes onto two services: open-entry reads go to PaymentQueryService, and each
 * posted receipt, refund, payment or settlement goes to PaymentCommandService with the caller's
 * user id. The two read routes are registered once for customers and once for suppliers, and a
 * flag tells the service which side to query. Each handler replies 200 OK with the service result.
 */
using System.Security.Claims;
using GarviLio.Pro.Api.Data;
using GarviLio.Pro.Core.Lists;

namespace GarviLio.Pro.Api.Payments;

/// <summary>
/// Customer and supplier open ledger entries, receipts, refunds, payments and manual settlements.
/// Every route needs payments.view; service error codes become JSON replies through
/// DomainExceptionMiddleware.
/// </summary>
public static class PaymentsEndpoints
{
    public static IEndpointRouteBuilder MapPaymentsEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/payments")
            .RequireAuthorization(policy => policy.RequireClaim("permission", "payments.view"))
            .WithTags("Payments");

        // Each pair gives the path segment and the flag; for example ("suppliers", false) maps
        // /payments/suppliers/{id}/open-entries to GetSupplierOpenEntriesAsync.
        foreach (var (side, customer) in new[] { ("customers", true), ("suppliers", false) })
        {
            // The long constraint means a non-numeric id does not match this route at all, and
            // limit is an optional query value passed on as is, null included.
            group.MapGet($"/{side}/{{id:long}}/open-entries", async (long id, int? limit, PaymentQueryService payments) =>
                Results.Ok(customer
                    ? await payments.GetCustomerOpenEntriesAsync(id, limit)
                    : await payments.GetSupplierOpenEntriesAsync(id, limit)));
            // GET and POST, so a grid query too large for a query string can come in the body.
            group.MapMethods($"/{side}/{{id:long}}/open-entries/page", ["GET", "POST"], async (
                long id, GridReadRequest? gridQuery, PaymentQueryService payments, CancellationToken ct) =>
                await GridReadResult.ExecuteAsync(() => payments.GetOpenEntriesPageAsync(
                    customer, id, GridPageSql.Parse((string?)gridQuery) ?? new GridReadQuery(), ct)));
        }

        // The command routes bind the request from the JSON body, and the user id comes from the
        // token, not from the body.
        group.MapPost("/customers/receipts", async (RegisterCustomerPaymentRequest request, PaymentCommandService payments, ClaimsPrincipal principal) =>
            Results.Ok(await payments.RegisterCustomerReceiptAsync(request, UserId(principal))));
        group.MapPost("/customers/refunds", async (RegisterCustomerRefundRequest request, PaymentCommandService payments, ClaimsPrincipal principal) =>
            Results.Ok(await payments.RegisterCustomerRefundAsync(request, UserId(principal))));
        group.MapPost("/customers/settlements", async (RegisterCustomerSettlementRequest request, PaymentCommandService payments, ClaimsPrincipal principal) =>
            Results.Ok(await payments.RegisterCustomerSettlementAsync(request, UserId(principal))));
        group.MapPost("/suppliers/payments", async (RegisterSupplierPaymentRequest request, PaymentCommandService payments, ClaimsPrincipal principal) =>
            Results.Ok(await payments.RegisterSupplierPaymentAsync(request, UserId(principal))));
        group.MapPost("/suppliers/refunds", async (RegisterSupplierRefundRequest request, PaymentCommandService payments, ClaimsPrincipal principal) =>
            Results.Ok(await payments.RegisterSupplierRefundReceivedAsync(request, UserId(principal))));
        group.MapPost("/suppliers/settlements", async (RegisterSupplierSettlementRequest request, PaymentCommandService payments, ClaimsPrincipal principal) =>
            Results.Ok(await payments.RegisterSupplierSettlementAsync(request, UserId(principal))));
        // Returns the original builder rather than the group, so further Map calls on it are not
        // under /payments or its permission rule.
        return app;
    }

    /// <summary>
    /// The NameIdentifier claim is parsed as a number; "42" gives 42, while a missing or
    /// non-numeric value gives null instead of failing the request.
    /// </summary>
    private static long? UserId(ClaimsPrincipal principal) =>
        long.TryParse(principal.FindFirstValue(ClaimTypes.NameIdentifier), out var id) ? id : null;
}
