namespace GarviLio.Pro.Api.Auth;

public static class AuthEndpoints
{
    public static IEndpointRouteBuilder MapAuthEndpoints(this IEndpointRouteBuilder app)
    {
        // Wrong credentials answer 401, which the desktop client reads as "no session".
        app.MapPost("/auth/login", async (LoginRequest request, AuthService auth, HttpContext context) =>
            await auth.LoginAsync(request, context) is { } response ? Results.Ok(response) : Results.Unauthorized())
            .WithTags("Auth");
        return app;
    }
}
