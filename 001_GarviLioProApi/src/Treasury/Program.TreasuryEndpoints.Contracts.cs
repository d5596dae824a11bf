/*
 * Maps the authenticated `/treasury` route group and defines the request and response shapes it
 * exchanges. Each handler takes a service from the request, hands the work to it and returns the
 * result as 200 OK. Most handlers catch InvalidOperationException and pass it to one shared mapper
 * that turns its message into an HTTP error. Most routes are gated by RequireCashAdmin with a
 * single permission. The account list instead checks its permissions inline, and transfers record
 * the caller's numeric user id.
 */
using System.Collections.Generic;
using System.Security.Claims;
using System.Text.Json.Serialization;
using GarviLio.Pro.Api.Cash;
using GarviLio.Pro.Api.Data;
using GarviLio.Pro.Core.Lists;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
namespace GarviLio.Pro.Api.Treasury
{
    public static class TreasuryEndpoints
    {
        public static IEndpointRouteBuilder MapTreasuryEndpoints(this IEndpointRouteBuilder app)
        {
            // Authorization on the group applies to every route below; the per-route
            // RequireCashAdmin calls add a specific permission on top of it.
            var group = app.MapGroup("/treasury")
                .RequireAuthorization()
                .WithTags("Treasury");

            // Accepts both GET and POST for the same grid read. When GridPageSql.Parse returns
            // null, an empty GridReadQuery is used, so the service always receives a query object.
            group.MapMethods("/balances/page", new[] { "GET", "POST" },
                    async (GridReadRequest gridQuery, TreasuryAccountService accounts, CancellationToken ct) =>
                        await GridReadResult.ExecuteAsync(() =>
                            accounts.ListBalancesPageAsync(GridPageSql.Parse(gridQuery) ?? new GridReadQuery(), ct)))
                .RequireCashAdmin("treasury.history.view");

            group.MapGet("/accounts", async (
                    [FromQuery] string? type,
                    TreasuryAccountService accounts,
                    System.Security.Claims.ClaimsPrincipal principal) =>
                {
                    // This check is done inline rather than through RequireCashAdmin so that a
                    // caller holding any one of the four permissions may list accounts. For
                    // example, a user with only cash.session.open gets through. A caller with none
                    // of them receives 403 Forbidden.
                    if (!HasAny(principal, "treasury.history.view", "treasury.accounts.manage", "cash.session.open", "payments.view"))
                        return Results.Forbid();
                    try
                    {
                        // Only active accounts are listed; the optional type filter is passed
                        // through unchanged, including when it is null.
                        var list = await accounts.ListAsync(type, activeOnly: true);
                        return Results.Ok(list);
                    }
                    catch (InvalidOperationException ex)
                    {
                        return ToTreasuryError(ex);
                    }
                });

            group.MapGet("/balances", async (
                    TreasuryAccountService accounts,
                    System.Security.Claims.ClaimsPrincipal principal) =>
                {
                    // This handler has no try/catch, so an InvalidOperationException from the
                    // service is not translated by ToTreasuryError.
                    var balances = await accounts.ListBalancesAsync();
                    return Results.Ok(balances);
                }).RequireCashAdmin("treasury.history.view");

            group.MapGet("/movements", async (
                    [FromQuery] long? accountId,
                    [FromQuery] DateTimeOffset? from,
                    [FromQuery] DateTimeOffset? to,
                    [FromQuery] string? kind,
                    [FromQuery] int? limit,
                    TreasuryMovementService movements,
                    System.Security.Claims.ClaimsPrincipal principal) =>
                {
                    try
                    {
                        // Every filter is optional. Omitted query values reach the service as
                        // null, and any defaults for them are applied by the service.
                        var entries = await movements.ListAsync(accountId, from, to, kind, limit);
                        return Results.Ok(entries);
                    }
                    catch (InvalidOperationException ex)
                    {
                        return ToTreasuryError(ex);
                    }
                }).RequireCashAdmin("treasury.history.view");

            group.MapGet("/report", async (
                    [FromQuery] DateTimeOffset? from,
                    [FromQuery] DateTimeOffset? to,
                    [FromQuery] bool? includeBalances,
                    TreasuryReportService report,
                    System.Security.Claims.ClaimsPrincipal principal,
                    CancellationToken ct) =>
                {
                    try
                    {
                        // When includeBalances is omitted from the query string it is treated as
                        // true, so balances are included by default.
                        var summary = await report.GetSummaryAsync(from, to, includeBalances ?? true, ct);
                        return Results.Ok(summary);
                    }
                    catch (InvalidOperationException ex)
                    {
                        return ToTreasuryError(ex);
                    }
                }).RequireCashAdmin("treasury.history.view");

            group.MapPost("/transfers", async (
                    TreasuryTransferRequest request,
                    TreasuryMovementService movements,
                    System.Security.Claims.ClaimsPrincipal principal) =>
                {
                    try
                    {
                        // The transfer is recorded as already approved, because only holders of
                        // treasury.transfer.approve reach this line. The creator id is null when
                        // the user has no usable id claim.
                        var movement = await movements.TransferAsync(request, UserId(principal), approved: true);
                        return Results.Ok(movement);
                    }
                    catch (InvalidOperationException ex)
                    {
                        return ToTreasuryError(ex);
                    }
                }).RequireCashAdmin("treasury.transfer.approve");

            return app;
        }

        /// <summary>
        /// Parses the name-identifier claim as a long, so "42" yields 42. A missing or non-numeric
        /// claim such as "abc" yields null rather than throwing.
        /// </summary>
        private static long? UserId(System.Security.Claims.ClaimsPrincipal principal)
            => long.TryParse(principal.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier), out var id) ? id : null;

        private static bool HasAny(System.Security.Claims.ClaimsPrincipal principal, params string[] permissions)
        {
            // Collects the user's permission claim values into a case-insensitive set, so
            // "Treasury.History.View" still matches "treasury.history.view".
            var set = principal.FindAll("permission").Select(c => c.Value)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            return permissions.Any(set.Contains);
        }

        /// <summary>
        /// Only treasury_account_not_found produces 404. Every other message, whether listed here
        /// or not, produces 400. Each error body carries the exception message in an `error` field.
        /// </summary>
        private static IResult ToTreasuryError(InvalidOperationException ex) => ex.Message switch
        {
            "treasury_account_not_found" => Results.NotFound(new { error = ex.Message }),
            "treasury_register_account_required" or
            "treasury_account_required" or
            "treasury_accounts_same" or
            "invalid_treasury_amount" or
            "treasury_movement_kind_invalid" => Results.BadRequest(new { error = ex.Message }),
            _ => Results.BadRequest(new { error = ex.Message })
        };

    }

    public sealed class TreasuryAccountListItem
    {
        public long Id { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string AccountType { get; set; } = "";
        public string? RegisterCode { get; set; }
        public bool IsActive { get; set; }
    }

    /// <summary>Row shape for account balance grids/APIs.</summary>
    public sealed class TreasuryAccountBalance
    {
        public long AccountId { get; set; }

        public string Code { get; set; } = "";

        public string Name { get; set; } = "";

        public string AccountType { get; set; } = "";

        /// <summary>
        /// AccountDisplay is excluded from JSON serialization, so API clients never receive it.
        /// </summary>
        [JsonIgnore]
        public string AccountDisplay { get; set; } = "";

        public decimal Balance { get; set; }
    }

    public sealed class TreasuryMovementListItem
    {
        public long Id { get; set; }
        public DateTimeOffset MovementDate { get; set; }
        public string? SourceAccountCode { get; set; }
        public string? DestinationAccountCode { get; set; }
        public string MovementKind { get; set; } = "";
        public decimal Amount { get; set; }
        public long? CashSessionId { get; set; }
        public string? CashSessionNumber { get; set; }
        public string? DocumentNumber { get; set; }
        public string? Notes { get; set; }
        public string? CreatedByUsername { get; set; }
        public string? ApprovedByUsername { get; set; }
    }

    /// <summary>
    /// Only the two account ids and the amount are required. The movement kind, notes and
    /// idempotency key default to null when omitted.
    /// </summary>
    public sealed record TreasuryTransferRequest(
        long SourceAccountId,
        long DestinationAccountId,
        decimal Amount,
        string? MovementKind = null,
        string? Notes = null,
        string? IdempotencyKey = null);

    /// <summary>
    /// Report result for the from-to period, holding the computed metrics together with account
    /// balances.
    /// </summary>
    public sealed record TreasuryReportSummary(
        DateTimeOffset From,
        DateTimeOffset To,
        IReadOnlyCollection<TreasuryReportMetric> Metrics,
        IReadOnlyCollection<TreasuryAccountBalance> Balances);

    /// <summary>
    /// One named figure in the report: its key, its amount and its kind.
    /// </summary>
    public sealed record TreasuryReportMetric(string Key, decimal Amount, string Kind);
}
