/*
 * Wraps the users HTTP endpoints in a bearer-token client and adds a navigator for cursor-based
 * user pages. UserPageNavigator takes any page-reading delegate, such as
 * UsersApiClient.GetPageAsync, and remembers the cursor behind each visited page so it can move
 * back. List reads turn a 403 into an empty result. Writes go through EnsureSuccessAsync, which
 * raises UsersApiException carrying the server's error code or the status name.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using GarviLio.Pro.Core.Lists;
using GarviLio.Pro.Core.Runtime;

namespace GarviLio.Pro.Core.Users;

public sealed class UserPageNavigator(
    Func<string?, int, Task<UserPage>> read,
    int pageSize = 50)
{
    /// <summary>
    /// Zero-based position of the current page; PageNumber reports it one-based.
    /// </summary>
    private int _index;
    /// <summary>
    /// Cursor used to fetch each visited page, indexed by page position; the first page is fetched
    /// with a null cursor.
    /// </summary>
    private readonly List<string?> _cursors = [null];

    public UserPage Page { get; private set; } =
        new([], null);

    public bool IsBusy { get; private set; }

    public int PageNumber => _index + 1;

    public bool CanPrevious => !IsBusy && _index > 0;

    public bool CanNext => !IsBusy && Page.NextCursor is not null;

    /// <summary>
    /// Direction 0 reloads the current page, a negative value goes back one and a positive value
    /// goes forward one. It returns false without reading when busy or when the move is not
    /// allowed. If the read throws, IsBusy is cleared and the index, page and cursors stay
    /// unchanged.
    /// </summary>
    public async Task<bool> LoadAsync(int direction = 0)
    {
        if (IsBusy ||
            direction < 0 && !CanPrevious ||
            direction > 0 && !CanNext)
        {
            return false;
        }

        var index = direction < 0
            ? _index - 1
            : direction > 0
                ? _index + 1
                : _index;

        // Going forward uses the current page's next cursor; going back or reloading reuses the
        // cursor stored for that position.
        var cursor = direction > 0
            ? Page.NextCursor
            : _cursors[index];

        IsBusy = true;
        try
        {
            // The page size is clamped to 1..100, so 0 asks for 1 and 500 asks for 100.
            var page = await read(cursor, Math.Clamp(pageSize, 1, 100));
            if (direction > 0)
            {
                // Moving forward after going back discards the later cursors: on the first page
                // with cursors [null, a, b], next trims the list to [null] and then appends the
                // cursor just used.
                if (_cursors.Count > index)
                {
                    _cursors.RemoveRange(index, _cursors.Count - index);
                }
                _cursors.Add(cursor);
            }

            _index = index;
            Page = page;
            return true;
        }
        finally
        {
            IsBusy = false;
        }
    }
}

/// <summary>
/// Raised by the write calls; both the message and Code hold the server's error code or the HTTP
/// status name.
/// </summary>
public sealed class UsersApiException(string code) : Exception(code), IApiFailure
{
    public string Code { get; } = code;
}

public sealed class UsersApiClient
{
    private readonly HttpClient _http;

    public UsersApiClient(string baseUrl, string accessToken)
    {
        _http = new HttpClient
        {
            BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(10)
        };
        ApiClientHeaders.Apply(_http);
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
    }

    public async Task<IReadOnlyCollection<UserListItem>> GetUsersAsync()
    {
        using var response = await _http.GetAsync("users/");
        // Forbidden yields an empty list rather than an error; other non-success statuses throw
        // from EnsureSuccessStatusCode, and a null JSON body also becomes empty.
        if (response.StatusCode == HttpStatusCode.Forbidden)
        {
            return [];
        }

        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<IReadOnlyCollection<UserListItem>>() ?? [];
    }

    public async Task<UserPage> GetPageAsync(string? after = null, int limit = 50)
    {
        var path = $"users/page?limit={Math.Clamp(limit, 1, 100)}";
        if (after is not null)
        {
            path += "&after=" + Uri.EscapeDataString(after);
        }

        using var response = await _http.GetAsync(path);
        if (response.StatusCode == HttpStatusCode.Forbidden)
        {
            return new UserPage([], null);
        }

        response.EnsureSuccessStatusCode();
        // A null page body is treated as an error, unlike the list reads.
        return await response.Content.ReadFromJsonAsync<UserPage>()
            ?? throw new JsonException("Missing user page.");
    }

    public Task<ReadPage<UserListItem>> GetGridPageAsync(GridReadQuery query, CancellationToken cancellationToken = default)
        => GridReadClient.ReadAsync<UserListItem>(_http, "users/page", query, cancellationToken);

    public async Task<IReadOnlyCollection<RoleListItem>> GetRolesAsync()
    {
        using var response = await _http.GetAsync("users/roles");
        if (response.StatusCode == HttpStatusCode.Forbidden)
        {
            return [];
        }

        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<IReadOnlyCollection<RoleListItem>>() ?? [];
    }

    public async Task<IReadOnlyCollection<PermissionListItem>> GetPermissionsAsync()
    {
        using var response = await _http.GetAsync("users/permissions");
        if (response.StatusCode == HttpStatusCode.Forbidden)
        {
            return [];
        }

        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<IReadOnlyCollection<PermissionListItem>>() ?? [];
    }

    public async Task<IReadOnlyCollection<string>> GetRolePermissionsAsync(string roleId)
    {
        using var response = await _http.GetAsync($"users/roles/{roleId}/permissions");
        // There is no Forbidden check here, so any non-success status throws.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<IReadOnlyCollection<string>>() ?? [];
    }

    public async Task UpdateRolePermissionsAsync(string roleId, IReadOnlyCollection<string> permissions)
    {
        using var response = await _http.PutAsJsonAsync(
            $"users/roles/{roleId}/permissions",
            new UpdateRolePermissionsRequest(permissions));
        await EnsureSuccessAsync(response);
    }

    public Task CreateUserAsync(CreateUserRequest request) =>
        PostAsync("users/", request);

    public Task SetActiveAsync(long id, bool isActive) =>
        PatchAsync($"users/{id}/active", new SetUserActiveRequest(isActive));

    public Task ChangeRoleAsync(long id, string roleId) =>
        PatchAsync($"users/{id}/role", new ChangeUserRoleRequest(roleId));

    public async Task ChangePasswordAsync(long id, string password)
    {
        using var response = await _http.PostAsJsonAsync($"users/{id}/password", new ChangeUserPasswordRequest(password));
        await EnsureSuccessAsync(response);
    }

    private async Task PostAsync<T>(string path, T body)
    {
        using var response = await _http.PostAsJsonAsync(path, body!);
        await EnsureSuccessAsync(response);
    }

    private async Task PatchAsync<T>(string path, T body)
    {
        using var response = await _http.PatchAsJsonAsync(path, body!);
        await EnsureSuccessAsync(response);
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var body = await response.Content.ReadAsStringAsync();
        // The body's error value takes precedence; without one, the status enum name is used, so a
        // 409 gives Conflict.
        throw new UsersApiException(TryReadErrorCode(body) ?? response.StatusCode.ToString());
    }

    /// <summary>
    /// Returns the string value of a top-level error property, or null for a blank body, malformed
    /// JSON or a missing property.
    /// </summary>
    private static string? TryReadErrorCode(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(body);
            return document.RootElement.TryGetProperty("error", out var code) ? code.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

/// <summary>
/// Request bodies are serialized with web defaults, so IsActive is sent as isActive.
/// </summary>
public sealed record SetUserActiveRequest(bool IsActive);

public sealed record ChangeUserRoleRequest(string RoleId);

public sealed record ChangeUserPasswordRequest(string NewPassword);

public sealed record UpdateRolePermissionsRequest(IReadOnlyCollection<string> Permissions);
