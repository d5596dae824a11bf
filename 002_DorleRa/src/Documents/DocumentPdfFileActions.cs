using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using DorleRa.Shared.Printing;
using DorleRa.Shared.Syncfusion;
using GarviLio.Pro.Core.Documents;
using Microsoft.Win32;

namespace DorleRa.Documents;

/// <summary>Cancelled: nothing was shown or printed. Path: where the PDF was saved for the preview.</summary>
public sealed record DocumentPdfActionResult(bool Cancelled, bool SentToPrinter, bool PreviewOpened, string? Path);

/// <summary>
/// Print, preview and export of a posted document's PDF from the API. The in-app preview with
/// printing needs the licensed PDF viewer; without it the PDF is saved and opened in the system's
/// PDF viewer, and printing falls back to that preview.
/// </summary>
public static class DocumentPdfFileActions
{
    private const double Dip = 96 / 25.4;

    public static async Task<DocumentPdfActionResult> PrintAsync(DocumentPdfApiClient api, long documentId, string? format = null)
    {
        var pdf = await api.GetPdfAsync(documentId);
        if (!SyncfusionPilotRuntime.IsReady) return OpenExternally(pdf);
        var profile = await api.GetPrintProfileAsync(documentId);
        var ticket = (format ?? profile?.PaperKind) == "ticket_80";
        var window = new SyncfusionDocumentPreviewWindow(pdf.Bytes, Path.GetFileNameWithoutExtension(pdf.FileName), pdf.FileName,
            profile?.PrinterName ?? "", profile?.DefaultCopies ?? 1, ticket, ticket ? new Size(80 * Dip, 297 * Dip) : new Size(210 * Dip, 297 * Dip), null)
        { Owner = Application.Current.MainWindow };
        window.ShowDialog();
        return new(!window.SentToPrinter, window.SentToPrinter, true, null);
    }

    public static async Task<DocumentPdfActionResult> PreviewAsync(DocumentPdfApiClient api, long documentId)
    {
        var pdf = await api.GetPdfAsync(documentId);
        if (!SyncfusionPilotRuntime.IsReady) return OpenExternally(pdf);
        var window = new SyncfusionDocumentPreviewWindow(pdf.Bytes, Path.GetFileNameWithoutExtension(pdf.FileName), pdf.FileName,
            "", 1, false, new Size(210 * Dip, 297 * Dip), null) { Owner = Application.Current.MainWindow };
        window.ShowDialog();
        return new(false, window.SentToPrinter, true, null);
    }

    /// <summary>Returns the saved path, or null when the save dialog was cancelled.</summary>
    public static async Task<string?> ExportAsync(DocumentPdfApiClient api, long documentId)
    {
        var pdf = await api.GetPdfAsync(documentId);
        var dialog = new SaveFileDialog { FileName = pdf.FileName, Filter = Text("Documents.PdfFilter"), DefaultExt = ".pdf", AddExtension = true };
        if (dialog.ShowDialog(Application.Current.MainWindow) != true) return null;
        await File.WriteAllBytesAsync(dialog.FileName, pdf.Bytes);
        return dialog.FileName;
    }

    /// <summary>Shows a payload the API built without a PDF (credit-note preview, sample ticket) as text.</summary>
    public static void Preview(DocumentPrintPayload payload)
    {
        var header = payload.Header;
        IEnumerable<string> lines = payload.Lines.Count > 0 ? payload.Lines :
        [
            payload.Company.TradeName ?? payload.Company.LegalName ?? "",
            $"{header.DocumentTypeName} {header.OfficialNumber}",
            $"{header.DocumentDate.LocalDateTime:d}  {header.CounterpartyName}",
            "",
            .. payload.Items.Select(x => $"{x.Quantity:0.###} x {x.ProductName}  {x.UnitPrice:N2}  = {x.LineTotal:N2}"),
            "",
            $"{payload.Totals.TotalTtc:N2}",
            payload.FooterText ?? "",
        ];
        var document = new FlowDocument { FontFamily = new FontFamily("Consolas"), FontSize = 12, PagePadding = new Thickness(32) };
        foreach (var line in lines) document.Blocks.Add(new Paragraph(new Run(line)) { Margin = new Thickness(0) });
        new Window
        {
            Title = $"{Text("Documents.PrintPreviewTitle")} - {payload.OfficialNumber}",
            Width = 760, Height = 800,
            Owner = Application.Current.MainWindow,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new FlowDocumentReader { Document = document, ViewingMode = FlowDocumentReaderViewingMode.Scroll },
        }.ShowDialog();
    }

    private static DocumentPdfActionResult OpenExternally(DocumentPdfDownload pdf)
    {
        var folder = Path.Combine(Path.GetTempPath(), "DorleRa", "documents");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, Path.GetFileName(pdf.FileName));
        File.WriteAllBytes(path, pdf.Bytes);
        try
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
            return new(false, false, true, path);
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return new(false, false, false, path);
        }
    }

    private static string Text(string key) => Application.Current.TryFindResource(key) as string ?? key;
}
