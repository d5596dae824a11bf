/*
 * Wraps the customers HTTP API: each instance owns one HttpClient bound to a base URL and a bearer
 * token, and its methods build relative paths under customers/ and read JSON bodies into the
 * contract records. Paged reads are handed to GridReadClient, while the other calls send their
 * request directly. On a non-success response, each method shown here that reads the body raises a
 * CustomersApiException. Its code is the body's "error" string or, failing that, the HTTP status
 * name, so callers can branch on one code string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using GarviLio.Pro.Core.Lists;
using System.Threading;

namespace GarviLio.Pro.Core.Customers
{
    /// <summary>
    /// Carries the failure code both as Code and as the exception message, and is exposed through
    /// the runtime IApiFailure interface.
    /// </summary>
    public sealed class CustomersApiException : Exception, GarviLio.Pro.Core.Runtime.IApiFailure
    {
        public CustomersApiException(string code) : base(code) => Code = code;
        public string Code { get; }
    }

    public sealed class CustomersApiClient
    {
        private readonly HttpClient _http;

        public CustomersApiClient(string baseUrl, string accessToken)
        {
            _http = new HttpClient
            {
                BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
                Timeout = TimeSpan.FromSeconds(10),
            };

            // Shared headers are applied first, then the bearer token. The token is fixed for this
            // client's lifetime, so a renewed token needs a new instance.
            GarviLio.Pro.Core.Runtime.ApiClientHeaders.Apply(_http);
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }

        /// <summary>
        /// Lê uma página de clientes com ordenação server-side.
        /// </summary>
        public Task<ReadPage<CustomerListItem>> SearchPageAsync(string search, bool includeInactive, GridReadQuery query, CancellationToken cancellationToken = default)
        {
            // Both parameters are always sent. A null search becomes an empty value, and the text
            // is trimmed and then URL-escaped.
            var path = $"customers/page?includeInactive={(includeInactive ? "true" : "false")}&search={Uri.EscapeDataString(search?.Trim() ?? "")}";
            // EnsureSuccessAsync is passed in so that failures on this path raise the same
            // CustomersApiException codes.
            return GridReadClient.ReadAsync<CustomerListItem>(_http, path, query, EnsureSuccessAsync, cancellationToken);
        }

        public async Task<IReadOnlyCollection<CustomerListItem>> SearchAsync(string? search, bool includeInactive)
        {
            // Parameters are added only when they are needed. For example, search " ana " with
            // includeInactive true gives "customers/?search=ana&includeInactive=true", and no
            // filters give just "customers/".
            var queryParts = new List<string>();
            if (!string.IsNullOrWhiteSpace(search))
                queryParts.Add("search=" + Uri.EscapeDataString(search.Trim()));
            if (includeInactive)
                queryParts.Add("includeInactive=true");

            var path = queryParts.Count == 0 ? "customers/" : "customers/?" + string.Join("&", queryParts);
            using var response = await _http.GetAsync(path);
            await EnsureSuccessAsync(response);
            IReadOnlyCollection<CustomerListItem>? items = await response.Content.ReadFromJsonAsync<IReadOnlyCollection<CustomerListItem>>();
            // A JSON null body deserializes to null, and it is turned into an empty collection
            // here.
            return items ?? Array.Empty<CustomerListItem>();
        }

        public async Task<CustomerDetailItem?> CreateAsync(CustomerSaveRequest request)
        {
            using var response = await _http.PostAsJsonAsync("customers/", request);
            // On success the deserialized detail is returned, which is null only if the body is
            // JSON null.
            if (response.IsSuccessStatusCode)
                return await response.Content.ReadFromJsonAsync<CustomerDetailItem>();

            var body = await response.Content.ReadAsStringAsync();
            throw new CustomersApiException(TryReadErrorCode(body) ?? NormalizeStatusCode(response.StatusCode));
        }

        public async Task<CustomerDetailItem?> UpdateAsync(long customerId, CustomerSaveRequest request)
        {
            using var response = await _http.PutAsJsonAsync($"customers/{customerId}", request);
            if (response.IsSuccessStatusCode)
                return await response.Content.ReadFromJsonAsync<CustomerDetailItem>();

            var body = await response.Content.ReadAsStringAsync();
            throw new CustomersApiException(TryReadErrorCode(body) ?? NormalizeStatusCode(response.StatusCode));
        }

        public async Task<CustomerDetailItem?> GetDetailAsync(long customerId, CancellationToken cancellationToken = default)
        {
            using var response = await _http.GetAsync($"customers/{customerId}", cancellationToken);
            if (response.IsSuccessStatusCode)
                return await response.Content.ReadFromJsonAsync<CustomerDetailItem>(cancellationToken: cancellationToken);

            // The error body is read without the cancellation token, so cancellation is not
            // observed while building the exception.
            var body = await response.Content.ReadAsStringAsync();
            throw new CustomersApiException(TryReadErrorCode(body) ?? NormalizeStatusCode(response.StatusCode));
        }

        public async Task<CustomerOverviewResponse?> GetOverviewAsync(long customerId)
        {
            using var response = await _http.GetAsync($"customers/{customerId}/overview");
            if (response.IsSuccessStatusCode)
                return await response.Content.ReadFromJsonAsync<CustomerOverviewResponse>();

            var body = await response.Content.ReadAsStringAsync();
            throw new CustomersApiException(TryReadErrorCode(body) ?? NormalizeStatusCode(response.StatusCode));
        }

        /// <summary>Lê o histórico de movimentos do cliente com
        /// ordenação/filtro server-side.</summary>
        public Task<ReadPage<CustomerSituationItem>> GetSituationPageAsync(
            long id, GridReadQuery query, CancellationToken cancellationToken = default)
        {
            // The id is formatted with the invariant culture, so the path does not depend on the
            // current culture's number format.
            var path = "customers/" + id.ToString(CultureInfo.InvariantCulture) + "/situation/page";
            return GridReadClient.ReadAsync<CustomerSituationItem>(_http, path, query, cancellationToken);
        }

        public async Task<CustomerSituationResponse?> GetSituationAsync(long customerId, bool includeItems = true)
        {
            // The includeItems parameter is sent only to turn items off. When it is true, the
            // server's default applies.
            using var response = await _http.GetAsync($"customers/{customerId}/situation" + (includeItems ? "" : "?includeItems=false"));
            if (response.IsSuccessStatusCode)
                return await response.Content.ReadFromJsonAsync<CustomerSituationResponse>();

            var body = await response.Content.ReadAsStringAsync();
            throw new CustomersApiException(TryReadErrorCode(body) ?? NormalizeStatusCode(response.StatusCode));
        }

        /// <summary>
        /// Returns null for an empty body, non-JSON text, or JSON with no "error" property, so the
        /// caller falls back to the status name.
        /// </summary>
        private static string? TryReadErrorCode(string? body)
        {
            if (string.IsNullOrWhiteSpace(body))
                return null;
            try
            {
                using JsonDocument doc = JsonDocument.Parse(body);
                return doc.RootElement.TryGetProperty("error", out JsonElement code)
                    ? code.GetString()
                    : null;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Names the status by its enum name, for example 404 gives "NotFound". A code with no enum
        /// name gives its number as text, for example "499".
        /// </summary>
        private static string NormalizeStatusCode(HttpStatusCode statusCode)
            => statusCode switch
            {
                HttpStatusCode.Unauthorized => "Unauthorized",
                HttpStatusCode.Forbidden    => "Forbidden",
                _ => statusCode.ToString(),
            };

        /// <summary>
        /// Does nothing on success. Otherwise it reads the body and throws with the same error-code
        /// rules as the other methods.
        /// </summary>
        private static async Task EnsureSuccessAsync(HttpResponseMessage response)
        {
            if (response.IsSuccessStatusCode)
                return;

            var body = await response.Content.ReadAsStringAsync();
            throw new CustomersApiException(TryReadErrorCode(body) ?? NormalizeStatusCode(response.StatusCode));
        }
    }
}
