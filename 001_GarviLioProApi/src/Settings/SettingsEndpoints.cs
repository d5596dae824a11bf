/*
 * Maps the authenticated "/settings" route group with three endpoints: a tax-defaults read, a full
 * settings read and a settings save. Permissions are checked against the principal's "permission"
 * claims: "settings.view" for the full read and "settings.edit" for the save. The save passes the
 * caller's numeric NameIdentifier, or null, to SettingsService.SaveAsync. An
 * InvalidOperationException from saving becomes a 400 response carrying its message as the error
 * code.
 */
using System.Security.Claims;

namespace GarviLio.Pro.Api.Settings;

public static class SettingsEndpoints
{
    public static IEndpointRouteBuilder MapSettingsEndpoints(this IEndpointRouteBuilder app)
    {
        var g = app.MapGroup("/settings").RequireAuthorization().WithTags("Settings");

        // Only the group's RequireAuthorization applies here; no permission claim is checked, so
        // any signed-in caller gets the Tax part.
        g.MapGet("/tax-defaults", async (SettingsService settings) => Results.Ok((await settings.GetAsync()).Tax));

        g.MapGet("/", async (SettingsService settings, ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "settings.view"))
            {
                return Results.Forbid();
            }

            return Results.Ok(await settings.GetAsync());
        });

        g.MapPut("/", async (SaveAppSettingsRequest request, SettingsService settings, ClaimsPrincipal principal) =>
        {
            if (!Has(principal, "settings.edit")) return Results.Forbid();
            try { return Results.Ok(await settings.SaveAsync(request, UserId(principal))); }
            catch (InvalidOperationException ex) { return ToSettingsError(ex); }
        });

        return app;
    }

    private static bool Has(ClaimsPrincipal principal, string permission) => principal.FindAll("permission").Any(c => c.Value == permission);
    /// <summary>
    /// A missing or non-numeric NameIdentifier yields null rather than failing, e.g. "42" gives 42
    /// and "abc" gives null.
    /// </summary>
    private static long? UserId(ClaimsPrincipal principal) => long.TryParse(principal.FindFirstValue(ClaimTypes.NameIdentifier), out var id) ? id : null;

    /// <summary>
    /// Every message, listed or not, ends in a 400 with body { error = message }.
    /// </summary>
    private static IResult ToSettingsError(InvalidOperationException ex) => ex.Message switch
    {
        "company_legal_profile_incomplete" or "invalid_tax_settings" or "invalid_branding_settings"
            or "invalid_print_profile" or "invalid_product_label_settings" or "invalid_document_series" => Results.BadRequest(new { error = ex.Message }),
        _ => Results.BadRequest(new { error = ex.Message })
    };
}
