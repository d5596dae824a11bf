/*
 * Wraps an HttpClient to read open ledger entries and treasury accounts, and to post payments,
 * refunds and settlements. Failed reads become a PaymentsApiException carrying the response's
 * "error" string or a status name. Every post goes through SubmitAsync, which admits one
 * submission at a time. It also remembers a submission whose outcome is unknown, so the next call
 * must match that submission's path and content, and it resends the stored JSON.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarviLio.Pro.Core.Runtime;

namespace GarviLio.Pro.Core.Payments;

public sealed class PaymentsApiClient
{
    /// <summary>
    /// Web defaults produce camelCase names, which is why SubmitAsync removes "clientRequestId",
    /// "paymentDate" and "refundDate" in that form.
    /// </summary>
    private static readonly JsonSerializerOptions SubmissionJson = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    /// <summary>
    /// Holds the submission in flight, or the last one whose outcome is unknown; it is shared by
    /// all post methods and changed only in SubmitAsync.
    /// </summary>
    private PendingSubmission? _pending;
    /// <summary>
    /// Has a capacity of one, and SubmitAsync polls it with a zero timeout, so a concurrent second
    /// submission fails at once instead of queuing.
    /// </summary>
    private readonly SemaphoreSlim _submissionGate = new(1, 1);

    public PaymentsApiClient(HttpClient http)
    {
        _http = http;
        ApiClientHeaders.Apply(_http);
    }

    /// <summary>
    /// Trimming and re-adding a single trailing slash keeps relative paths such as payments/...
    /// under the base path instead of replacing its last segment.
    /// </summary>
    public PaymentsApiClient(string baseUrl, string accessToken)
    {
        _http = new HttpClient
        {
            BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(12)
        };
        ApiClientHeaders.Apply(_http);
        _http.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", accessToken);
    }

    /// <summary>
    /// The server is asked for at most 200 entries; GetOpenEntriesPageAsync offers paged reads.
    /// </summary>
    public Task<IReadOnlyCollection<OpenLedgerEntry>> GetCustomerOpenEntriesAsync(long customerId) =>
        GetOpenEntriesAsync($"payments/customers/{customerId}/open-entries?limit=200");

    public Task<IReadOnlyCollection<OpenLedgerEntry>> GetSupplierOpenEntriesAsync(long supplierId) =>
        GetOpenEntriesAsync($"payments/suppliers/{supplierId}/open-entries?limit=200");

    public async Task<IReadOnlyCollection<GarviLio.Pro.Core.Cash.TreasuryAccountListItem>> GetTreasuryAccountsAsync()
    {
        using var r = await _http.GetAsync("treasury/accounts");
        if (r.IsSuccessStatusCode)
        {
            // A JSON null body yields an empty collection rather than null.
            return await r.Content.ReadFromJsonAsync<IReadOnlyCollection<GarviLio.Pro.Core.Cash.TreasuryAccountListItem>>()
                ?? Array.Empty<GarviLio.Pro.Core.Cash.TreasuryAccountListItem>();
        }
        throw new PaymentsApiException(await ReadErrorCodeAsync(r));
    }

    public Task<MoneyMovementResult> RegisterCustomerReceiptAsync(RegisterCustomerPaymentRequest request) =>
        PostMovementAsync("payments/customers/receipts", request);

    public Task<MoneyMovementResult> RegisterCustomerRefundAsync(RegisterCustomerRefundRequest request) =>
        PostMovementAsync("payments/customers/refunds", request);

    public Task<MoneyMovementResult> RegisterSupplierPaymentAsync(RegisterSupplierPaymentRequest request) =>
        PostMovementAsync("payments/suppliers/payments", request);

    public Task<MoneyMovementResult> RegisterSupplierRefundReceivedAsync(RegisterSupplierRefundRequest request) =>
        PostMovementAsync("payments/suppliers/refunds", request);

    public Task<SettlementBatchResult> RegisterCustomerSettlementAsync(
        RegisterCustomerSettlementRequest request)
        => PostSettlementAsync("payments/customers/settlements", request);

    public Task<SettlementBatchResult> RegisterSupplierSettlementAsync(
        RegisterSupplierSettlementRequest request)
        => PostSettlementAsync("payments/suppliers/settlements", request);

    private async Task<IReadOnlyCollection<OpenLedgerEntry>> GetOpenEntriesAsync(string path)
    {
        using var response = await _http.GetAsync(path);
        if (response.IsSuccessStatusCode)
            return await response.Content.ReadFromJsonAsync<IReadOnlyCollection<OpenLedgerEntry>>()
                   ?? Array.Empty<OpenLedgerEntry>();
        throw new PaymentsApiException(await ReadErrorCodeAsync(response));
    }

    private async Task<MoneyMovementResult> PostMovementAsync<TRequest>(string path, TRequest request) =>
        await SubmitAsync<TRequest, MoneyMovementResult>(path, request);

    private async Task<SettlementBatchResult> PostSettlementAsync<TRequest>(string path, TRequest request) =>
        await SubmitAsync<TRequest, SettlementBatchResult>(path, request);

    /// <summary>
    /// Uses the body's "error" string when present. It falls back to the status name when the body
    /// is blank, is not JSON, lacks that property or holds null there.
    /// </summary>
    private static async Task<string> ReadErrorCodeAsync(HttpResponseMessage response)
    {
        var content = await response.Content.ReadAsStringAsync();
        if (string.IsNullOrWhiteSpace(content)) return NormalizeStatusCode(response.StatusCode);
        try
        {
            using var document = JsonDocument.Parse(content);
            return document.RootElement.TryGetProperty("error", out var error)
                   ? error.GetString() ?? NormalizeStatusCode(response.StatusCode)
                   : NormalizeStatusCode(response.StatusCode);
        }
        catch (JsonException)
        {
            return NormalizeStatusCode(response.StatusCode);
        }
    }

    /// <summary>
    /// Other codes use the enum's name, so 404 gives "NotFound" and a code with no enum member
    /// gives its digits.
    /// </summary>
    private static string NormalizeStatusCode(
        System.Net.HttpStatusCode statusCode) => statusCode switch
        {
            System.Net.HttpStatusCode.Unauthorized => "Unauthorized",
            System.Net.HttpStatusCode.Forbidden => "Forbidden",
            _ => statusCode.ToString()
        };
    public Task<Lists.ReadPage<OpenLedgerEntry>> GetOpenEntriesPageAsync(bool customer, long id,
        Lists.GridReadQuery query, CancellationToken ct=default)
        => Lists.GridReadClient.ReadAsync<OpenLedgerEntry>(_http,
            $"payments/{(customer?"customers":"suppliers")}/{id}/open-entries/page", query, ct);

    /// <summary>
    /// Stays true after an unknown outcome until an identical request resolves it.
    /// </summary>
    public bool HasPendingSubmission => _pending is not null;

    private async Task<TResult> SubmitAsync<TRequest, TResult>(string path, TRequest request)
        where TResult : class
    {
        // A zero timeout makes this a non-blocking try; a busy gate means another submission is
        // still running.
        if (!await _submissionGate.WaitAsync(0))
            throw new PaymentsApiException("payment_submission_busy");
        try
        {
            // The signature is the serialized body without per-attempt fields. For example, a
            // retry with a new clientRequestId and paymentDate but the same amounts matches the
            // pending signature, while any other change throws payment_pending_request.
            var normalized = JsonSerializer.Serialize(request, SubmissionJson);
            var body = JsonNode.Parse(normalized)!.AsObject();
            body.Remove("clientRequestId");
            body.Remove("paymentDate");
            body.Remove("refundDate");
            var signature = body.ToJsonString();
            if (_pending is not null && (_pending.Path != path || _pending.Signature != signature))
                throw new PaymentsApiException("payment_pending_request");
            // Records whether this call is a retry of an unresolved submission.
            var uncertainBefore = _pending is not null;
            _pending ??= new PendingSubmission(path, signature, normalized);
            // Sends the stored JSON rather than the new request, so a retry repeats the first
            // attempt's identifier and dates.
            using var content = new StringContent(_pending.Json, Encoding.UTF8, "application/json");
            try
            {
                using var response = await _http.PostAsync(path, content);
                if (!response.IsSuccessStatusCode)
                {
                    var errorCode = await ReadErrorCodeAsync(response);
                    // The pending entry is kept when this is a retry, on any 5xx, or on 409. A
                    // first attempt rejected with another status below 500 clears it so a
                    // corrected request can be sent.
                    if (!uncertainBefore && (int)response.StatusCode < 500 &&
                        response.StatusCode != System.Net.HttpStatusCode.Conflict)
                        _pending = null;
                    // Any 5xx is reported as an unknown outcome rather than the server's error
                    // code.
                    throw new PaymentsApiException((int)response.StatusCode >= 500
                        ? "payment_outcome_unknown"
                        : errorCode);
                }
                // A null body throws invalid_payment_response before the clear below, so the
                // submission stays pending.
                var result = await response.Content.ReadFromJsonAsync<TResult>()
                       ?? throw new PaymentsApiException("invalid_payment_response");
                // Cleared only after the result has been read.
                _pending = null;
                return result;
            }
            catch (Exception exception) when (
                exception is HttpRequestException or TaskCanceledException or JsonException)
            {
                throw new PaymentsApiException("payment_outcome_unknown");
            }
        }
        finally
        {
            // Releasing in finally keeps the gate usable after any exception.
            _submissionGate.Release();
        }
    }

    private sealed record PendingSubmission(string Path, string Signature, string Json);
}

public sealed record MoneyMovementResult(long MovementId, long LedgerEntryId, decimal Amount);
public sealed record SettlementBatchResult(int SettlementCount, decimal Amount);

/// <summary>
/// OpenAmount, SettledAmount and OriginalAmount are taken from the server as sent; nothing here
/// derives one from the others.
/// </summary>
public sealed record OpenLedgerEntry(long LedgerEntryId, long? DocumentId, string EntryType,
    string? ReferenceNumber, DateTime EntryDate, decimal OriginalAmount, decimal SettledAmount,
    decimal OpenAmount, string Direction);
