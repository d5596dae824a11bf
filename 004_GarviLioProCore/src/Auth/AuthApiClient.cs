/*
 * Sends login details to the auth service over HTTP and maps the reply to an AuthSession, to null,
 * or to an AuthApiException holding a short error code. Each AuthApiClient owns one HttpClient
 * fixed to a base address, and LoginAsync calls ReadErrorCodeAsync only for failed responses.
 */
using System.Net.Http.Json;
using GarviLio.Pro.Core.Runtime;

namespace GarviLio.Pro.Core.Auth;

public sealed class AuthApiException : Exception, IApiFailure
{
    public AuthApiException(string code) : base(code)
    {
        Code = code;
    }

    public string Code { get; }
}

public sealed class AuthApiClient
{
    private readonly HttpClient _http;

    public AuthApiClient(string baseUrl)
    {
        // The trailing slash makes the relative path auth/login resolve under the base path
        // instead of replacing its last segment; requests give up after 10 seconds.
        _http = new HttpClient
        {
            BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(10),
        };
        ApiClientHeaders.Apply(_http);
    }

    public async Task<AuthSession?> LoginAsync(
        string username,
        string password,
        CancellationToken cancellationToken)
    {
        // Only the username is trimmed; the password is sent exactly as given, along with this
        // machine's name.
        var request = new LoginRequest(username.Trim(), password, Environment.MachineName);
        using var response = await _http.PostAsJsonAsync("auth/login", request, cancellationToken);
        // A 401 means rejected credentials and yields null, while every other failure status
        // throws.
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            return null;
        if (!response.IsSuccessStatusCode)
            throw new AuthApiException(await ReadErrorCodeAsync(response, cancellationToken));

        var payload = await response.Content.ReadFromJsonAsync<LoginResponse>(cancellationToken);
        return payload is null ? null : new AuthSession(payload.User, payload.AccessToken, payload.ExpiresAt);
    }

    private static async Task<string> ReadErrorCodeAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        try
        {
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var document = await System.Text.Json.JsonDocument.ParseAsync(
                stream,
                cancellationToken: cancellationToken);
            // A string error property in a JSON body becomes the code; a non-JSON body, or one
            // without that property, falls back to the status name, such as InternalServerError.
            if (document.RootElement.TryGetProperty("error", out var error)
                && error.ValueKind == System.Text.Json.JsonValueKind.String)
                return error.GetString() ?? response.StatusCode.ToString();
        }
        catch
        {
            // Malformed error bodies fall back to the HTTP status only; raw payloads are not displayed.
        }

        return response.StatusCode.ToString();
    }
}

public sealed record LoginRequest(
    string Username,
    string Password,
    string MachineName,
    string? MachineFingerprint = null);

public sealed record LoginResponse(
    AuthUser User,
    string AccessToken,
    DateTimeOffset ExpiresAt);
