/*
 * Wraps the server's backup endpoints: ExportAsync streams an archive from the server into a local
 * file, and RestoreAsync uploads a local archive after a capabilities check. Each instance owns
 * one HttpClient that carries the base address, the shared headers and the bearer token for every
 * call. A restore always asks for capabilities first and aborts before reading the file if the
 * server does not report protocol 2 or the archive exceeds the reported size limit. Any
 * non-success reply becomes a SettingsApiException whose message ReadErrorAsync pulls from the
 * response body.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GarviLio.Pro.Core.Runtime;

namespace GarviLio.Pro.Core.Settings;

public sealed record BackupRestoreResult(
    bool Restored,
    string RecoveryArchive,
    string PreviousDatabase);

public sealed record BackupCapabilities(
    int RestoreProtocol,
    long MaximumArchiveBytes);

public sealed class BackupApiClient
{
    private readonly HttpClient _http;

    public BackupApiClient(string baseUrl, string accessToken)
    {
        _http = new HttpClient
        {
            BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromMinutes(60),
        };
        ApiClientHeaders.Apply(_http);
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
            "Bearer",
            accessToken);
    }

    public async Task ExportAsync(string destinationPath)
    {
        // This token also bounds the body copy below, which runs after SendAsync has returned with
        // only the headers read.
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(60));
        using var request = new HttpRequestMessage(HttpMethod.Post, "backup/export");
        // ResponseHeadersRead lets the archive stream straight to disk instead of being buffered
        // whole in memory first.
        using var response = await _http.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            timeout.Token);
        if (!response.IsSuccessStatusCode)
            throw new SettingsApiException(await ReadErrorAsync(response));

        // The download goes to a uniquely named file beside the destination, and CreateNew refuses
        // an existing name, so an interrupted copy never leaves a truncated file at
        // destinationPath.
        var temporaryPath = destinationPath + ".partial-" + Guid.NewGuid().ToString("N");
        try
        {
            await using (var source = await response.Content.ReadAsStreamAsync(timeout.Token))
            await using (var file = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                65536,
                useAsync: true))
            {
                await source.CopyToAsync(file, timeout.Token);
            }

            // Runs after the using blocks have closed the file handle, and replaces any existing
            // destination only once the copy has finished.
            File.Move(temporaryPath, destinationPath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary name no longer exists; after a failure this
            // removes the partial download.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    public async Task<BackupRestoreResult> RestoreAsync(string backupPath)
    {
        using var capabilitiesResponse = await _http.GetAsync("backup/capabilities");
        if (capabilitiesResponse.StatusCode == HttpStatusCode.NotFound)
            throw new SettingsApiException("backup_restore_confirmation_required");
        if (!capabilitiesResponse.IsSuccessStatusCode)
            throw new SettingsApiException(await ReadErrorAsync(capabilitiesResponse));

        var capabilities = await capabilitiesResponse.Content.ReadFromJsonAsync<BackupCapabilities>();
        // A null body and a protocol other than 2 both fail here, because the null-conditional
        // comparison null != 2 is true.
        if (capabilities?.RestoreProtocol != 2)
            throw new SettingsApiException("backup_restore_confirmation_required");
        // The size check happens before upload; an archive exactly equal to MaximumArchiveBytes is
        // accepted.
        if (new FileInfo(backupPath).Length > capabilities.MaximumArchiveBytes)
            throw new SettingsApiException("backup_restore_file_too_large");

        await using var stream = File.OpenRead(backupPath);
        using var content = new MultipartFormDataContent
        {
            {
                new StreamContent(stream),
                "file",
                Path.GetFileName(backupPath)
            }
        };

        using var request = new HttpRequestMessage(HttpMethod.Post, "backup/restore")
        {
            Content = content
        };
        // This confirmation header is sent only on the restore request, not on the capabilities
        // call.
        request.Headers.Add("X-GarviLio-Restore-Confirmed", "trusted-source-and-maintenance");
        using var response = await _http.SendAsync(request);
        if (!response.IsSuccessStatusCode)
            throw new SettingsApiException(await ReadErrorAsync(response));

        return await response.Content.ReadFromJsonAsync<BackupRestoreResult>()
            ?? throw new SettingsApiException("backup_restore_result_unknown");
    }

    /// <summary>
    /// Prefers a string "error" property, then a string "detail" property, and otherwise returns
    /// the status code name, such as "BadRequest"; a body that is not JSON is caught as
    /// JsonException and also yields the status name.
    /// </summary>
    private static async Task<string> ReadErrorAsync(HttpResponseMessage response)
    {
        var raw = await response.Content.ReadAsStringAsync();
        try
        {
            using var document = JsonDocument.Parse(raw);
            if (document.RootElement.TryGetProperty("error", out var error)
                && error.ValueKind == JsonValueKind.String)
            {
                return error.GetString() ?? response.StatusCode.ToString();
            }

            if (document.RootElement.TryGetProperty("detail", out var detail)
                && detail.ValueKind == JsonValueKind.String)
            {
                return detail.GetString() ?? response.StatusCode.ToString();
            }
        }
        catch (JsonException)
        {
        }

        return response.StatusCode.ToString();
    }
}

public sealed record MobileAccessStatus(
    bool Configured,
    bool Available,
    string PublicUrl);
