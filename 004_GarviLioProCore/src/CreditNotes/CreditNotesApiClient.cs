/*
 * Talks to the server's credit-note endpoints and keeps a per-document recovery record on disk.
 * CreditNoteRecoveryStore.Open hashes the domain and source document id into a file tag. It
 * returns a Lease that holds an exclusive lock file for that tag until it is disposed. Through the
 * lease, Save writes a request encrypted with Windows DPAPI for the current user, Load reads it
 * back after checking version, type and scope, and Clear removes it. CreditNotesApiClient posts,
 * resumes and recovers sales and purchase credit notes and fetches source documents, turning
 * failures into CreditNotesApiException with an error code and an unknown-outcome flag.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using GarviLio.Pro.Core.Runtime;

namespace GarviLio.Pro.Core.CreditNotes;

/// <summary>
/// Marked Windows-only because the stored bytes go through ProtectedData (DPAPI).
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class CreditNoteRecoveryStore(string? folder = null)
{
    /// <summary>
    /// Largest protected file Load accepts, 1 MiB (1,048,576 bytes); an empty or larger file is
    /// treated as corrupt.
    /// </summary>
    private const int MaxBytes = 1024 * 1024;
    /// <summary>
    /// A null folder falls back to a fixed subfolder under the user's local application data.
    /// </summary>
    private readonly string _folder = folder ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DorleRa",
        "PendingCredits");

    public Lease Open(string scope, string domain, long sourceDocumentId)
    {
        // Rejects a blank scope, any domain other than sales or purchase, and non-positive ids,
        // using the same storage-failed code as a bad file.
        if (string.IsNullOrWhiteSpace(scope) || domain is not ("sales" or "purchase") || sourceDocumentId <= 0)
        {
            throw new InvalidOperationException("credit_note_recovery_storage_failed");
        }

        // The tag depends only on domain and id, not on scope: domain sales with id 42 hashes the
        // text sales, newline, 42 into 64 hex characters, so each source document maps to one file
        // pair whoever opens it.
        var tag = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            domain + "\n" + sourceDocumentId.ToString(CultureInfo.InvariantCulture))));
        // CreateDirectory does nothing if the folder already exists, so Open can be called
        // repeatedly.
        Directory.CreateDirectory(_folder);
        return new Lease(Path.Combine(_folder, tag), tag, scope);
    }

    /// <summary>
    /// Owns the lock file for one tag for its whole lifetime; while it is open, no other FileStream
    /// in this or another process can open that lock file, so at most one lease per source document
    /// exists at a time.
    /// </summary>
    public sealed class Lease : IDisposable
    {
        private readonly string _path;
        private readonly byte[] _entropy;
        private readonly FileStream _lock;
        private readonly string _scope;
        private bool _disposed;

        internal Lease(string prefix, string tag, string scope)
        {
            // The record lives in prefix.pending and the lock in prefix.lock, so the record can be
            // replaced or deleted while the lock stays held.
            _path = prefix + ".pending";
            // The tag bytes serve as DPAPI entropy, so a record copied under another tag's name
            // fails to unprotect.
            _entropy = Encoding.UTF8.GetBytes(tag);
            _scope = scope;
            // OpenOrCreate with FileShare.None means a second lease on the same tag throws here
            // instead of waiting; the lock file stays on disk after Dispose.
            _lock = new(prefix + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }

        public T? Load<T>() where T : class
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // No record means nothing is pending, so Load returns null rather than throwing.
            if (!File.Exists(_path))
            {
                return null;
            }

            using var source = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Sizes outside 1 to MaxBytes throw before any bytes are read.
            if (source.Length <= 0 || source.Length > MaxBytes)
            {
                throw new InvalidDataException("credit_note_recovery_storage_failed");
            }

            // The checked cast cannot overflow, because Length is already at most 1 MiB.
            var protectedBytes = new byte[checked((int)source.Length)];
            source.ReadExactly(protectedBytes);
            // Unprotect succeeds only for the same Windows user and the same tag entropy; if it
            // throws, no plaintext exists yet, so there is nothing to wipe.
            var clear = ProtectedData.Unprotect(protectedBytes, _entropy, DataProtectionScope.CurrentUser);
            try
            {
                var envelope = JsonSerializer.Deserialize<Envelope>(clear)
                    ?? throw new InvalidDataException();
                // A record saved for another type, another envelope version or another scope is
                // refused: a record saved under scope A and read through a lease with scope B
                // throws instead of returning null.
                if (envelope.Version != 1 || envelope.Type != typeof(T).FullName || envelope.Scope != _scope)
                {
                    throw new InvalidDataException();
                }

                return JsonSerializer.Deserialize<T>(envelope.Request)
                    ?? throw new InvalidDataException();
            }
            finally
            {
                // Wipes the decrypted JSON whether parsing succeeded or threw.
                CryptographicOperations.ZeroMemory(clear);
            }
        }

        public void Save<T>(T request) where T : class
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Save is idempotent: a stored record that serializes to the same JSON is left as is,
            // while a different one throws credit_note_recovery_pending, so Clear must run before
            // a new request can be saved; errors from Load propagate.
            var existing = Load<T>();
            if (existing is not null)
            {
                if (JsonSerializer.Serialize(existing) != JsonSerializer.Serialize(request))
                {
                    throw new InvalidOperationException("credit_note_recovery_pending");
                }

                return;
            }

            var clear = JsonSerializer.SerializeToUtf8Bytes(
                new Envelope(1, typeof(T).FullName!, _scope, JsonSerializer.SerializeToElement(request)));
            byte[] protectedBytes;
            try
            {
                // Plaintext over 512 KiB (524,288 bytes) is refused before encryption; the finally
                // block still wipes it.
                if (clear.Length > 512 * 1024)
                {
                    throw new InvalidDataException();
                }

                protectedBytes = ProtectedData.Protect(clear, _entropy, DataProtectionScope.CurrentUser);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(clear);
            }

            // Writes to a uniquely named temp file first, so Load does not meet a half-written
            // record under the pending name.
            var staged = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = new FileStream(
                    staged, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    stream.Write(protectedBytes);
                    // Flushes through to disk before the rename, so the moved file already holds
                    // all its bytes.
                    stream.Flush(flushToDisk: true);
                }

                // Move is done without overwrite; Load returned null above and the held lock keeps
                // other leases out, so the target is expected to be absent.
                File.Move(staged, _path);
            }
            finally
            {
                // Runs after a failed write or move to remove the leftover temp file; after a
                // successful move the temp name no longer exists.
                if (File.Exists(staged))
                {
                    File.Delete(staged);
                }
            }
        }

        public void Clear()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // File.Delete does not throw for a missing file, so Clear on a lease with no record
            // does nothing.
            File.Delete(_path);
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // Sets the flag before releasing the lock; later Dispose calls return early, and the
            // other members throw ObjectDisposedException.
            _disposed = true;
            _lock.Dispose();
        }

        /// <summary>
        /// Wraps the request as raw JSON together with the values Load checks: version 1, the
        /// type's full name and the lease scope.
        /// </summary>
        private sealed record Envelope(int Version, string Type, string Scope, JsonElement Request);
    }
}

/// <summary>
/// Body of the resume calls; the client always sends Confirmed as true.
/// </summary>
public sealed record SalesCreditNoteResumeRequest(
    [property: JsonPropertyName("request")] SalesCreditNoteCreateRequest Request,
    [property: JsonPropertyName("confirmed")] bool Confirmed = false);

public sealed record PurchaseCreditNoteResumeRequest(
    [property: JsonPropertyName("request")] PurchaseCreditNoteCreateRequest Request,
    [property: JsonPropertyName("confirmed")] bool Confirmed = false);

/// <summary>
/// OutcomeUnknown is true for status 500 and above or 408; every other error status leaves it
/// false.
/// </summary>
public sealed class CreditNotesApiException(string code, bool outcomeUnknown = false)
    : Exception(code), IApiFailure
{
    public string Code { get; } = code;
    public bool OutcomeUnknown { get; } = outcomeUnknown;
}

public sealed class CreditNotesApiClient
{
    private readonly HttpClient _http;

    public CreditNotesApiClient(string baseUrl, string accessToken, long? userId = null)
    {
        // Each client owns its HttpClient with a 10-second timeout, and a timeout surfaces as the
        // HttpClient's cancellation exception rather than CreditNotesApiException; the trailing
        // slash makes relative paths append to the base path instead of replacing its last
        // segment.
        _http = new HttpClient
        {
            BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(10)
        };
        ApiClientHeaders.Apply(_http);
        // The bearer token is set after ApiClientHeaders.Apply and is sent on every request of
        // this client.
        _http.DefaultRequestHeaders.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        // Null when userId is null, zero or negative; otherwise it is the base address and user id
        // joined by a newline, so user 7 gives the base URI, a newline, then 7.
        RecoveryScope = userId > 0 ? _http.BaseAddress.AbsoluteUri + "\n" +
            userId!.Value.ToString(CultureInfo.InvariantCulture) : null;
    }

    public string? RecoveryScope { get; }

    /// <summary>
    /// Resume and recover wrap or forward the create request through SendAsync, so their results
    /// pass the same success checks as a post.
    /// </summary>
    public Task<SalesCreditNotePostResult> ResumeSalesAsync(SalesCreditNoteCreateRequest request) =>
        SendAsync<SalesCreditNoteResumeRequest, SalesCreditNotePostResult>(
            "credit-notes/sales/resume", new(request, Confirmed: true));

    public Task<PurchaseCreditNotePostResult> ResumePurchaseAsync(PurchaseCreditNoteCreateRequest request) =>
        SendAsync<PurchaseCreditNoteResumeRequest, PurchaseCreditNotePostResult>(
            "credit-notes/purchases/resume", new(request, Confirmed: true));

    public Task<SalesCreditNotePostResult> RecoverSalesAsync(SalesCreditNoteCreateRequest request) =>
        SendAsync<SalesCreditNoteCreateRequest, SalesCreditNotePostResult>(
            "credit-notes/sales/recover", request);

    public Task<PurchaseCreditNotePostResult> RecoverPurchaseAsync(PurchaseCreditNoteCreateRequest request) =>
        SendAsync<PurchaseCreditNoteCreateRequest, PurchaseCreditNotePostResult>(
            "credit-notes/purchases/recover", request);

    public async Task<SalesCreditNoteSourceResponse> GetSalesSourceAsync(long sourceDocumentId)
    {
        // Errors here follow the same code and unknown-outcome rules as SendAsync.
        using var response = await _http.GetAsync($"credit-notes/sales/source/{sourceDocumentId}");
        if (!response.IsSuccessStatusCode)
        {
            var code = TryReadErrorCode(await response.Content.ReadAsStringAsync())
                       ?? NormalizeStatusCode(response.StatusCode);
            var ambiguous = (int)response.StatusCode >= 500 || response.StatusCode == HttpStatusCode.RequestTimeout;
            throw new CreditNotesApiException(code, ambiguous);
        }

        return (await response.Content.ReadFromJsonAsync<SalesCreditNoteSourceResponse>())!;
    }

    public Task<SalesCreditNotePostResult> PostSalesAsync(SalesCreditNoteCreateRequest request) =>
        SendAsync<SalesCreditNoteCreateRequest, SalesCreditNotePostResult>("credit-notes/sales", request);

    public async Task<PurchaseCreditNoteSourceResponse> GetPurchaseSourceAsync(long sourceDocumentId)
    {
        using var response = await _http.GetAsync($"credit-notes/purchases/source/{sourceDocumentId}");
        if (!response.IsSuccessStatusCode)
        {
            var code = TryReadErrorCode(await response.Content.ReadAsStringAsync())
                       ?? NormalizeStatusCode(response.StatusCode);
            var ambiguous = (int)response.StatusCode >= 500 || response.StatusCode == HttpStatusCode.RequestTimeout;
            throw new CreditNotesApiException(code, ambiguous);
        }

        return (await response.Content.ReadFromJsonAsync<PurchaseCreditNoteSourceResponse>())!;
    }

    public Task<PurchaseCreditNotePostResult> PostPurchaseAsync(PurchaseCreditNoteCreateRequest request) =>
        SendAsync<PurchaseCreditNoteCreateRequest, PurchaseCreditNotePostResult>(
            "credit-notes/purchases", request);

    private async Task<TResult> SendAsync<TRequest, TResult>(string path, TRequest request)
        where TResult : class
    {
        using var response = await _http.PostAsJsonAsync(path, request);
        if (response.IsSuccessStatusCode)
        {
            var result = await response.Content.ReadFromJsonAsync<TResult>()
                         ?? throw new HttpRequestException("credit_note_result_missing");
            // A 2xx response counts only if the result has positive document and order ids, a
            // non-blank official number, and status posted or cancelled; the sales test can pass
            // only for sales results and the purchase test only for purchase results.
            var postedSalesSuccess = result is SalesCreditNotePostResult sales &&
                                     sales.DocumentId > 0 && sales.SalesOrderId > 0 &&
                                     !string.IsNullOrWhiteSpace(sales.OfficialNumber) &&
                                     sales.Status is "posted" or "cancelled";
            var postedPurchaseSuccess = result is PurchaseCreditNotePostResult purchase &&
                                        purchase.DocumentId > 0 && purchase.PurchaseOrderId > 0 &&
                                        !string.IsNullOrWhiteSpace(purchase.OfficialNumber) &&
                                        purchase.Status is "posted" or "cancelled";
            if (!postedSalesSuccess && !postedPurchaseSuccess)
            {
                // Uses the same message as a missing body, so callers cannot tell an incomplete
                // result from an absent one.
                throw new HttpRequestException("credit_note_result_missing");
            }

            return result;
        }

        // The code comes from a JSON error string if there is one, otherwise from the status name;
        // a 404 with an empty body gives NotFound.
        var error = TryReadErrorCode(await response.Content.ReadAsStringAsync())
                    ?? NormalizeStatusCode(response.StatusCode);
        // Status 503 sets the unknown-outcome flag and 400 does not.
        var ambiguous = (int)response.StatusCode >= 500 || response.StatusCode == HttpStatusCode.RequestTimeout;
        throw new CreditNotesApiException(error, ambiguous);
    }

    private static string? TryReadErrorCode(string body)
    {
        // Blank bodies give null, so the caller falls back to the status name.
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(body);
            // A root that is not an object, or an "error" value that is not a string, yields null.
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                   document.RootElement.TryGetProperty("error", out var error) &&
                   error.ValueKind == JsonValueKind.String
                ? error.GetString()
                : null;
        }
        catch (JsonException)
        {
            // Bodies that are not JSON, such as an HTML error page, also give null instead of
            // throwing.
            return null;
        }
    }

    /// <summary>
    /// Defined codes give their enum names and undefined ones give digits, so 404 gives NotFound
    /// and 499 gives 499.
    /// </summary>
    private static string NormalizeStatusCode(HttpStatusCode statusCode) => statusCode switch
    {
        HttpStatusCode.Unauthorized => "Unauthorized",
        HttpStatusCode.Forbidden => "Forbidden",
        _ => statusCode.ToString()
    };
}
