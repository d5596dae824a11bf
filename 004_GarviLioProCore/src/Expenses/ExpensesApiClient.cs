/*
 * Calls a remote API's expense endpoints to read categories, list vouchers, create a voucher and
 * cancel one. Listing is either paged through GridReadClient or a single call capped at 500 rows.
 * Both list methods build their query strings with Add and AddDate, which drop missing values.
 * Request records are sent as JSON bodies. ExpenseListItem is read back from JSON and adds
 * localized text for its status and payment method codes.
 */
namespace GarviLio.Pro.Core.Expenses;

using System.Net.Http.Headers;
using System.Net.Http.Json;
using GarviLio.Pro.Core.Lists;
using GarviLio.Pro.Core.Localization;
using GarviLio.Pro.Core.Runtime;

public sealed record CreateExpenseRequest(
    DateTimeOffset? VoucherDate,
    string? BeneficiaryName,
    string PaymentMethod,
    string? Notes,
    string? ClientRequestId,
    IReadOnlyCollection<CreateExpenseLineRequest> Lines);

public sealed record CreateExpenseLineRequest(
    long CategoryId,
    string Description,
    decimal AmountExcludingTax,
    decimal TaxRate,
    string? Notes);

public class ExpenseListItem
{
    public long Id { get; set; }
    public long DocumentId { get; set; }
    public string DocumentNumber { get; set; } = "";
    public DateTimeOffset VoucherDate { get; set; }
    public string? BeneficiaryName { get; set; }
    public string Status { get; set; } = "";
    public string PaymentMethod { get; set; } = "";
    public decimal TotalSubtotal { get; set; }
    public decimal TotalTax { get; set; }
    public decimal TotalAmount { get; set; }
    public string? Notes { get; set; }
    public string? CreatedByUsername { get; set; }
    [GridReadField("Status", "Expenses.Status.")]
    public string StatusText => Text("Expenses.Status." + Status);
    [GridReadField("PaymentMethod", "Expenses.Payment.")]
    public string PaymentMethodText => Text("Expenses.Payment." + PaymentMethod);
    private static string Text(string key) => CoreLocalizer.GetText(key);
}

public sealed class ExpensesApiClient
{
    private readonly HttpClient _http;
    public ExpensesApiClient(string baseUrl, string accessToken)
    {
        _http = new HttpClient { BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(20) };
        ApiClientHeaders.Apply(_http);
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
    }
    public async Task<IReadOnlyCollection<ExpenseCategoryItem>> GetCategoriesAsync() =>
        await _http.GetFromJsonAsync<IReadOnlyCollection<ExpenseCategoryItem>>("expenses/categories") ?? Array.Empty<ExpenseCategoryItem>();
    public Task<ReadPage<ExpenseListItem>> ListPageAsync(DateTime? from, DateTime? to, string? text, GridReadQuery query, CancellationToken cancellationToken = default)
    {
        var q = new List<string>();
        AddDate(q, "from", from);
        // The end day is moved forward one day before sending, so a chosen end of the 10th goes
        // out as the 11th.
        AddDate(q, "to", to?.AddDays(1));
        Add(q, "text", text);
        // The parameters are joined with "&". When none are set, the path ends in a bare "?".
        return GridReadClient.ReadAsync<ExpenseListItem>(_http, "expenses/page?" + string.Join("&", q), query, cancellationToken);
    }
    public async Task<IReadOnlyCollection<ExpenseListItem>> ListAsync(DateTime? from, DateTime? to, string? text)
    {
        var q = new List<string> { "limit=500" };
        AddDate(q, "from", from);
        AddDate(q, "to", to?.AddDays(1));
        Add(q, "text", text);
        return await _http.GetFromJsonAsync<IReadOnlyCollection<ExpenseListItem>>("expenses?" + string.Join("&", q)) ?? Array.Empty<ExpenseListItem>();
    }
    public async Task<ExpenseListItem> CreateAsync(CreateExpenseRequest request)
    {
        var response = await _http.PostAsJsonAsync("expenses", request);
        response.EnsureSuccessStatusCode();
        // EnsureSuccessStatusCode throws on a failed status before the body is read. The !
        // operator assumes a non-null JSON body.
        return (await response.Content.ReadFromJsonAsync<ExpenseListItem>())!;
    }
    /// <summary>
    /// Posts with no body and throws HttpRequestException on a non-success status.
    /// </summary>
    public async Task CancelAsync(long id) => (await _http.PostAsync($"expenses/{id}/cancel", null)).EnsureSuccessStatusCode();
    private static void Add(List<string> query, string name, string? value)
    {
        // Blank or whitespace values are left out. Other values are trimmed and escaped, so " a b
        // " becomes "text=a%20b".
        if (!string.IsNullOrWhiteSpace(value))
        {
            query.Add(name + "=" + Uri.EscapeDataString(value.Trim()));
        }
    }
    private static void AddDate(List<string> query, string name, DateTime? value)
    {
        if (value.HasValue)
        {
            // DateTimeOffset takes its offset from the DateTime's Kind, so local or unspecified
            // values get the local zone offset. The "O" round-trip text is escaped, so "+" becomes
            // %2B and ":" becomes %3A.
            query.Add(name + "=" + Uri.EscapeDataString(new DateTimeOffset(value.Value).ToString("O")));
        }
    }
}
