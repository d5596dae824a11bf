using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DorleRa.Shared.Printing;

public sealed record SituationPrintRequest(
    string Title, string Subtitle, SituationPrintCompany? Company, DateTime PrintedAt, string? PrintedBy,
    IReadOnlyCollection<SituationPrintSummaryItem> Summary, IReadOnlyCollection<SituationPrintColumn> Columns,
    IReadOnlyCollection<IReadOnlyCollection<string?>> Rows, string JobName);

/// <summary>
/// Prints an account situation (company header, summary, ledger table) through the print dialog.
/// Returns false when the user cancels the dialog.
/// </summary>
public static class SituationPrintDocument
{
    public static bool Print(SituationPrintRequest request)
    {
        var dialog = new PrintDialog();
        if (dialog.ShowDialog() != true) return false;
        var document = Build(request);
        document.PageWidth = dialog.PrintableAreaWidth;
        document.PageHeight = dialog.PrintableAreaHeight;
        document.ColumnWidth = double.PositiveInfinity;
        dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, request.JobName);
        return true;
    }

    private static FlowDocument Build(SituationPrintRequest request)
    {
        var document = new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI"), FontSize = 10, PagePadding = new Thickness(40),
            FlowDirection = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ar" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight
        };
        if (request.Company is { } company)
        {
            if (company.LogoBytes is { Length: > 0 } logo)
            {
                var image = new BitmapImage();
                image.BeginInit(); image.StreamSource = new MemoryStream(logo); image.CacheOption = BitmapCacheOption.OnLoad; image.EndInit();
                document.Blocks.Add(new BlockUIContainer(new Image { Source = image, Height = 50, HorizontalAlignment = HorizontalAlignment.Left }));
            }
            document.Blocks.Add(Line(string.IsNullOrWhiteSpace(company.TradeName) ? company.LegalName : company.TradeName, 13, true));
            document.Blocks.Add(Line(Join(company.Address, company.City, company.Country), 9));
            document.Blocks.Add(Line(Join(company.Phone, company.Fax, company.Email), 9));
            document.Blocks.Add(Line(Join(Tag("RC", company.Rc), Tag("NIF", company.Nif), Tag("NIS", company.Nis), Tag("AI", company.Ai)), 9));
        }
        document.Blocks.Add(Line(request.Title, 16, true, new Thickness(0, 12, 0, 2)));
        document.Blocks.Add(Line(request.Subtitle, 10));
        document.Blocks.Add(Line(Join(request.PrintedAt.ToString("g", CultureInfo.CurrentCulture), request.PrintedBy), 9));

        var summary = Table(request.Summary.Select(_ => 1.0));
        summary.RowGroups[0].Rows.Add(Row(request.Summary.Select(x => x.Label), true));
        summary.RowGroups[0].Rows.Add(Row(request.Summary.Select(x => x.Value), false));
        document.Blocks.Add(summary);

        var ledger = Table(request.Columns.Select(x => x.Weight));
        ledger.RowGroups[0].Rows.Add(Row(request.Columns.Select(x => x.Header), true));
        foreach (var cells in request.Rows) ledger.RowGroups[0].Rows.Add(Row(cells, false));
        document.Blocks.Add(ledger);

        if (!string.IsNullOrWhiteSpace(request.Company?.FooterText))
            document.Blocks.Add(Line(request.Company.FooterText, 9, false, new Thickness(0, 12, 0, 0)));
        return document;
    }

    private static Paragraph Line(string? text, double size, bool bold = false, Thickness? margin = null) =>
        new(new Run(text ?? "")) { FontSize = size, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, Margin = margin ?? new Thickness(0, 0, 0, 2) };

    private static string Join(params string?[] parts) => string.Join(" | ", parts.Where(x => !string.IsNullOrWhiteSpace(x)));

    private static string? Tag(string label, string? value) => string.IsNullOrWhiteSpace(value) ? null : $"{label}: {value}";

    private static Table Table(IEnumerable<double> weights)
    {
        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 10, 0, 0), BorderBrush = Brushes.Gray, BorderThickness = new Thickness(0.5) };
        foreach (var weight in weights) table.Columns.Add(new TableColumn { Width = new GridLength(weight, GridUnitType.Star) });
        table.RowGroups.Add(new TableRowGroup());
        return table;
    }

    private static TableRow Row(IEnumerable<string?> cells, bool header)
    {
        var row = new TableRow { Background = header ? Brushes.Gainsboro : null };
        foreach (var text in cells)
            row.Cells.Add(new TableCell(new Paragraph(new Run(text ?? "")) { Margin = new Thickness(0) })
            {
                Padding = new Thickness(3, 2, 3, 2), BorderBrush = Brushes.Gray, BorderThickness = new Thickness(0.5),
                FontWeight = header ? FontWeights.SemiBold : FontWeights.Normal
            });
        return row;
    }
}
