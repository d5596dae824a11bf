/*
 * Defines the customer request and response shapes, and maps a `/customers` route group in which
 * each handler checks a "permission" claim and then calls `CustomersService`. Reads cover search,
 * detail, ledger, situation and overview; writes cover create and update. The two paged grid
 * routes parse the optional grid request into a query and pass the service call to
 * `GridReadResult.ExecuteAsync`. Every other handler except the plain list catches
 * `InvalidOperationException` and turns its message into an HTTP status through `ToError`, so the
 * service reports failures through the message text.
 */
using System.Security.Claims;
using System.Text.Json.Serialization;
using GarviLio.Pro.Api.Data;
using GarviLio.Pro.Core.Lists;
using Microsoft.AspNetCore.Http.Extensions;

namespace GarviLio.Pro.Api.Customers;

/// <summary>
/// The body for both creating (POST) and updating (PUT) a customer. The last four parameters
/// default to null, so a body without them still builds a request with those fields empty.
/// </summary>
public sealed record CustomerSaveRequest(
    string Name,
    string? Phone,
    string? Email,
    string? Address,
    string? Rc,
    string? Nif,
    string? Nis,
    bool IsActive,
    string? Fax = null,
    string? LegalForm = null,
    string? ActivityNature = null,
    string? Ai = null);

/// <summary>
/// One ledger entry for a customer: a dated debit or credit that may link to a document or a
/// payment.
/// </summary>
public sealed class CustomerLedgerItem
{
    public long Id { get; set; }
    public DateTime EntryDate { get; set; }
    public string EntryType { get; set; } = "";
    public long? DocumentId { get; set; }
    public long? PaymentId { get; set; }
    public string? ReferenceNumber { get; set; }
    public decimal DebitAmount { get; set; }
    public decimal CreditAmount { get; set; }
    public string? Notes { get; set; }
}

/// <summary>
/// One row of a customer situation. `ReferenceNumber` is excluded from JSON output, so clients only
/// see the internal and external references and the running balance.
/// </summary>
public sealed class CustomerSituationItem
{
    [JsonIgnore]
    public string? ReferenceNumber { get; set; }
    public int SortRank { get; set; }
    public long Id { get; set; }
    public DateTime EntryDate { get; set; }
    public string EntryType { get; set; } = "";
    public long? DocumentId { get; set; }
    public long? PaymentId { get; set; }
    public string? InternalReference { get; set; }
    public string? ExternalReference { get; set; }
    public decimal DebitAmount { get; set; }
    public decimal CreditAmount { get; set; }
    public decimal RunningBalance { get; set; }
    public string? Notes { get; set; }
}

/// <summary>
/// Totals for a customer situation together with its rows. `Items` starts as an empty array rather
/// than null, so serializing an unfilled response still gives an empty list.
/// </summary>
public sealed class CustomerSituationResponse
{
    public long CustomerId { get; set; }
    public string CustomerCode { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public decimal CurrentBalance { get; set; }
    public decimal TotalDebit { get; set; }
    public decimal TotalCredit { get; set; }
    public decimal NetDocumentAmount { get; set; }
    public decimal NetPaymentAmount { get; set; }
    public decimal CreditNoteAmount { get; set; }
    public decimal OtherBalanceAmount { get; set; }
    public int EntryCount { get; set; }
    public IReadOnlyCollection<CustomerSituationItem> Items { get; set; } = Array.Empty<CustomerSituationItem>();
}

/// <summary>
/// Adds no members; it gives the shared party list shape a customer-specific type.
/// </summary>
public sealed class CustomerListItem : PartyListItem;

/// <summary>
/// Adds no members; it gives the shared party detail shape a customer-specific type.
/// </summary>
public sealed class CustomerDetailItem : PartyDetailItem;

/// <summary>
/// Combines a customer's detail and situation into one payload. Both properties start as new
/// instances, so neither is null when unset.
/// </summary>
public sealed class CustomerOverviewResponse
{
    public CustomerDetailItem Customer { get; set; } = new();
    public CustomerSituationResponse Situation { get; set; } = new();
}

public static class CustomersEndpoints
{
    public static IEndpointRouteBuilder MapCustomersEndpoints(this IEndpointRouteBuilder app)
    {
        // `RequireAuthorization` applies to every route in the group, so anonymous callers are
        // rejected before any permission check below runs.
        var group = app.MapGroup("/customers")
            .RequireAuthorization()
            .WithTags("Customers");

        // The lambda is not async, so the forbidden branch wraps its result in `Task.FromResult`
        // to give both branches the same task-returning shape.
        group.MapMethods("/page", new[] { "GET", "POST" }, (
            string? search,
            bool? includeInactive,
            GridReadRequest? gridQuery,
            CustomersService service,
            ClaimsPrincipal principal,
            CancellationToken cancellationToken) =>
        {
            if (!Has(principal, "customers.view"))
            {
                return Task.FromResult(Results.Forbid());
            }
            // A missing `includeInactive` counts as false. If `GridPageSql.Parse` returns null, a
            // default `GridReadQuery` is used, so the service always receives a query object.
            return GridReadResult.ExecuteAsync(
                () => service.SearchPageAsync(
                    search,
                    includeInactive ?? false,
                    GridPageSql.Parse(gridQuery) ?? new GridReadQuery(),
                    cancellationToken));
        });

        group.MapGet("/", async (
            string? search,
            bool? includeInactive,
            CustomersService customers,
            ClaimsPrincipal principal) =>
        {
            // This list route accepts any one of three permissions, unlike the other routes, which
            // each need one specific permission.
            if (!HasAny(principal, "customers.view", "sales.create", "sales.view"))
            {
                return Results.Forbid();
            }
            var data = await customers.SearchAsync(search, includeInactive ?? false);
            return Results.Ok(data);
        });

        // The `long` route constraint means a non-numeric id does not match this route at all, so
        // the handler only ever sees a parsed number.
        group.MapGet("/{id:long}", async (long id, CustomersService customers, ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "customers.view"))
            {
                return Results.Forbid();
            }
            try
            {
                var data = await customers.GetDetailAsync(id);
                return Results.Ok(data);
            }
            catch (InvalidOperationException ex)
            {
                return ToError(ex);
            }
        });

        group.MapGet("/{id:long}/ledger", async (long id, CustomersService customers, ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "customers.view"))
            {
                return Results.Forbid();
            }
            try
            {
                var data = await customers.GetLedgerAsync(id);
                return Results.Ok(data);
            }
            catch (InvalidOperationException ex)
            {
                return ToError(ex);
            }
        });

        // Same GET/POST and null-query fallback pattern as `/page`, scoped to one customer's
        // situation rows.
        group.MapMethods("/{id:long}/situation/page", new[] { "GET", "POST" }, (
            long id,
            GridReadRequest? gridQuery,
            CustomersService service,
            ClaimsPrincipal principal,
            CancellationToken cancellationToken) =>
        {
            if (!Has(principal, "customers.view"))
            {
                return Task.FromResult(Results.Forbid());
            }
            return GridReadResult.ExecuteAsync(
                () => service.GetSituationPageAsync(
                    id,
                    GridPageSql.Parse(gridQuery) ?? new GridReadQuery(),
                    cancellationToken));
        });

        group.MapGet("/{id:long}/situation", async (
            long id,
            bool? includeItems,
            CustomersService customers,
            ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "customers.view"))
            {
                return Results.Forbid();
            }
            try
            {
                // A missing `includeItems` defaults to true, so rows are returned unless the
                // caller sends `includeItems=false`.
                var data = await customers.GetSituationAsync(id, includeItems ?? true);
                return Results.Ok(data);
            }
            catch (InvalidOperationException ex)
            {
                return ToError(ex);
            }
        });

        group.MapGet("/{id:long}/overview", async (long id, CustomersService customers, ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "customers.view"))
            {
                return Results.Forbid();
            }
            try
            {
                var data = await customers.GetOverviewAsync(id);
                return Results.Ok(data);
            }
            catch (InvalidOperationException ex)
            {
                return ToError(ex);
            }
        });

        group.MapPost("/", async (CustomerSaveRequest request, CustomersService customers, ClaimsPrincipal principal) =>
        {
            // Creating needs `customers.create`, while updating below needs `customers.edit`; a
            // user holding only one of them can do only that action.
            if (!Has(principal, "customers.create"))
            {
                return Results.Forbid();
            }
            try
            {
                var data = await customers.CreateAsync(request);
                return Results.Ok(data);
            }
            catch (InvalidOperationException ex)
            {
                return ToError(ex);
            }
        });

        group.MapPut("/{id:long}", async (long id, CustomerSaveRequest request, CustomersService customers, ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "customers.edit"))
            {
                return Results.Forbid();
            }
            try
            {
                var data = await customers.UpdateAsync(id, request);
                return Results.Ok(data);
            }
            catch (InvalidOperationException ex)
            {
                return ToError(ex);
            }
        });

        return app;
    }

    /// <summary>
    /// Passes when any claim of type "permission" has exactly this value. The string comparison is
    /// ordinal and case-sensitive, and a user may carry many permission claims.
    /// </summary>
    private static bool Has(ClaimsPrincipal principal, string permission) =>
        principal.FindAll("permission").Any(c => c.Value == permission);

    /// <summary>
    /// Passes if any permission claim's value appears in the given list. An empty list always
    /// fails.
    /// </summary>
    private static bool HasAny(ClaimsPrincipal principal, params string[] permissions) =>
        principal.FindAll("permission").Any(c => permissions.Contains(c.Value));

    /// <summary>
    /// Maps known service error messages to statuses and echoes the message as `{ error }`. For
    /// example, "duplicate_customer" gives 409 and "customer_not_found" gives 404.
    /// "customer_name_required" and any unlisted message both give 400.
    /// </summary>
    private static IResult ToError(InvalidOperationException ex)
    {
        return ex.Message switch
        {
            "customer_not_found" => Results.NotFound(new { error = ex.Message }),
            "customer_name_required" => Results.BadRequest(new { error = ex.Message }),
            "duplicate_customer" => Results.Conflict(new { error = ex.Message }),
            _ => Results.BadRequest(new { error = ex.Message })
        };
    }
}
