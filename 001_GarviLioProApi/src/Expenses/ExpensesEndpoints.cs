/*
 * Registers the authenticated /expenses HTTP routes that page, list, read, create and cancel
 * expenses through ExpensesService. Each handler checks the caller's permission claims with HasAny
 * and returns 403 before it calls the service. The list, read, create and cancel handlers turn an
 * InvalidOperationException from the service into a JSON error through ToExpenseError, which goes
 * by the exception message; the paged and category routes have no such catch. Create and cancel
 * also pass the caller's numeric id from UserId, which may be null.
 */
using System.Security.Claims;
using GarviLio.Pro.Api.Data;
using GarviLio.Pro.Core.Expenses;

namespace GarviLio.Pro.Api.Expenses;

public static class ExpensesEndpoints
{
    public static IEndpointRouteBuilder MapExpensesEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/expenses")
            .RequireAuthorization()
            .WithTags("Expenses");

        // The same handler answers GET and POST, so grid options can arrive either way; when
        // GridPageSql.Parse yields null, the service gets a default-constructed page request
        // instead.
        group.MapMethods("/page", ["GET", "POST"], (
            DateTimeOffset? from,
            DateTimeOffset? to,
            string? status,
            long? categoryId,
            string? text,
            GridReadRequest? gridQuery,
            ExpensesService service,
            ClaimsPrincipal principal,
            CancellationToken cancellationToken) =>
        {
            // The lambda is not async, so the 403 is wrapped in a completed task to match the task
            // returned by GridReadResult.ExecuteAsync on the other branch.
            if (!HasAny(principal, "expenses.view"))
                return Task.FromResult<IResult>(Results.Forbid());

            return GridReadResult.ExecuteAsync(() => service.ListPageAsync(from, to, status, categoryId, text, GridPageSql.Parse(gridQuery) ?? new(), cancellationToken));
        });

        group.MapGet("/categories", async (
            ExpensesService expenses,
            ClaimsPrincipal principal) =>
        {
            // Either permission is enough for the category list.
            if (!HasAny(principal, "expenses.view", "expenses.create"))
                return Results.Forbid();
            var result = await expenses.ListCategoriesAsync();
            return Results.Ok(result);
        });

        group.MapGet("/", async (
            DateTimeOffset? from,
            DateTimeOffset? to,
            string? status,
            long? categoryId,
            string? text,
            int? limit,
            ExpensesService expenses,
            ClaimsPrincipal principal) =>
        {
            if (!HasAny(principal, "expenses.view"))
                return Results.Forbid();
            try
            {
                var result = await expenses.ListAsync(from, to, status, categoryId, text, limit);
                return Results.Ok(result);
            }
            catch (InvalidOperationException ex)
            {
                return ToExpenseError(ex);
            }
        });

        // The long route constraint stops non-numeric ids from matching this route at all.
        group.MapGet("/{id:long}", async (
            long id,
            ExpensesService expenses,
            ClaimsPrincipal principal) =>
        {
            if (!HasAny(principal, "expenses.view"))
                return Results.Forbid();
            try
            {
                var result = await expenses.GetAsync(id);
                return Results.Ok(result);
            }
            catch (InvalidOperationException ex)
            {
                return ToExpenseError(ex);
            }
        });

        group.MapPost("/", async (
            CreateExpenseRequest request,
            ExpensesService expenses,
            ClaimsPrincipal principal) =>
        {
            if (!HasAny(principal, "expenses.create"))
                return Results.Forbid();
            try
            {
                var result = await expenses.CreateAsync(request, UserId(principal));
                return Results.Ok(result);
            }
            catch (InvalidOperationException ex)
            {
                return ToExpenseError(ex);
            }
        });

        // Cancelling is guarded by the create permission; no separate cancel permission is
        // checked.
        group.MapPost("/{id:long}/cancel", async (
            long id,
            ExpensesService expenses,
            ClaimsPrincipal principal) =>
        {
            if (!HasAny(principal, "expenses.create"))
                return Results.Forbid();
            try
            {
                var result = await expenses.CancelAsync(id, UserId(principal));
                return Results.Ok(result);
            }
            catch (InvalidOperationException ex)
            {
                return ToExpenseError(ex);
            }
        });

        return app;
    }

    /// <summary>
    /// Yields null when the NameIdentifier claim is absent or not a valid long, for example "42"
    /// gives 42 and "abc" gives null.
    /// </summary>
    private static long? UserId(ClaimsPrincipal principal) =>
        long.TryParse(principal.FindFirstValue(ClaimTypes.NameIdentifier), out var userId) ? userId : null;

    private static bool HasAny(ClaimsPrincipal principal, params string[] permissions)
    {
        // Claims of type "permission" are compared case-insensitively, so a claim "Expenses.View"
        // grants "expenses.view"; a match on any one of the requested names is enough.
        var owned = principal.FindAll("permission").Select(c => c.Value).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return permissions.Any(owned.Contains);
    }

    /// <summary>
    /// Only the message text decides the status: the two not-found codes give 404, and every other
    /// message, listed or not, gives 400, each with the message as the error field.
    /// </summary>
    private static IResult ToExpenseError(InvalidOperationException ex) => ex.Message switch
    {
        "expense_not_found" => Results.NotFound(new { error = ex.Message }),
        "expense_category_not_found" => Results.NotFound(new { error = ex.Message }),
        "document_series_not_found" => Results.BadRequest(new { error = ex.Message }),
        "expense_lines_required" => Results.BadRequest(new { error = ex.Message }),
        "invalid_expense_line" => Results.BadRequest(new { error = ex.Message }),
        "invalid_expense_request" => Results.BadRequest(new { error = ex.Message }),
        "invalid_expense_payment_method" => Results.BadRequest(new { error = ex.Message }),
        "invalid_expense_status" => Results.BadRequest(new { error = ex.Message }),
        "invalid_cash_amount" => Results.BadRequest(new { error = ex.Message }),
        _ => Results.BadRequest(new { error = ex.Message })
    };
}
