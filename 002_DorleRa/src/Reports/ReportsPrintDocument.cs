using System.Globalization;
using System.Windows;
using DorleRa.Shared.Printing;

namespace DorleRa.Reports;

public sealed record ReportMetricView(string Title, string ValueText);

/// <summary>
/// One printed summary figure; Sense says how it is computed (period movement, as of the end, margin).
/// </summary>
public sealed record ReportsPrintSummaryItem(string Label, string Value, string Sense);

/// <summary>
/// Prints the financial report in the situation layout: company header, the summary, then one table
/// holding every section's rows. Returns false when the print dialog is cancelled.
/// </summary>
public static class ReportsPrintDocument
{
    public static bool Print(ReportsPrintRequest request)
    {
        string Money(decimal value) => request.FormatValue(value, "money");
        static string Date(DateTimeOffset value) => value.ToString("d", CultureInfo.CurrentCulture);
        string?[][] rows =
        [
            .. request.Sales.Select(x => new[] { Text("Menu.Sales"), x.DocumentNumber, Date(x.DocumentDate), x.CounterpartyName, Money(x.TotalAmount) }),
            .. request.Purchases.Select(x => new[] { Text("Menu.Purchases"), x.DocumentNumber, Date(x.DocumentDate), x.CounterpartyName, Money(x.TotalAmount) }),
            .. request.Expenses.Select(x => new[] { Text("Menu.Expenses"), x.DocumentNumber, Date(x.VoucherDate), x.BeneficiaryName, Money(x.TotalAmount) }),
            .. request.Balances.Select(x => new[] { Text(x.PartyKind == "supplier" ? "Reports.SupplierDebt" : "Reports.CustomerDebt"), x.Code, "", x.Name, Money(x.Balance) }),
            .. request.Inventory.Select(x => new[] { Text("Menu.Inventory"), x.Sku, "", x.Name, request.FormatValue(x.QuantityOnHand, "count") })
        ];
        return SituationPrintDocument.Print(new SituationPrintRequest(
            request.Title, request.RangeText, request.Company, request.PrintedAt, request.PrintedBy,
            request.Summary.Select(x => new SituationPrintSummaryItem(x.Label, $"{x.Value} ({x.Sense})")).ToArray(),
            [
                new(Text("Reports.Column.Section"), 1.2), new(Text("Reports.Column.Reference"), 1.2), new(Text("Reports.Column.Date"), 1),
                new(Text("Reports.Column.Name"), 2), new(Text("Reports.Column.Value"), 1.2)
            ],
            rows, request.JobName));
    }

    private static string Text(string key) => Application.Current.TryFindResource(key) as string ?? key;
}
