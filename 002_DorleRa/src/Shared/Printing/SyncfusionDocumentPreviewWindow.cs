/*
 * Shows a PDF given as bytes in an embedded Syncfusion viewer, with a toolbar for printing,
 * saving, thumbnails, page moves and zoom. The constructor builds the whole UI in code, wires the
 * viewer events, and loads the PDF from a read-only memory stream once the window has loaded. The
 * toolbar stays disabled until the viewer reports that the document is loaded. PrintAsync and
 * ExportAsync share the _busy flag, which while set blocks the other action, the Escape key and
 * closing. On success, both actions pass the original bytes to the optional callback. Printing
 * uses a WPF PrintDialog whose ticket is set up for either ticket paper or A4, and its pages come
 * from CreatePrintPaginator.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Printing;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using DorleRa.Shared.Forms;
using DorleRa.Shared.Shell;
using DorleRa.Shared.UserFeedback;
using Microsoft.Win32;
using Syncfusion.Windows.PdfViewer;

namespace DorleRa.Shared.Printing;

internal sealed class SyncfusionDocumentPreviewWindow : Window
{
    private readonly PdfViewerControl _viewer;
    /// <summary>
    /// The viewer reads from this read-only stream over the same bytes, so it must stay open until
    /// Closed. _pdf keeps the bytes for saving and for the callback.
    /// </summary>
    private readonly MemoryStream _stream;
    private readonly byte[] _pdf;
    private readonly string _fileName;
    private readonly string _printer;
    private readonly int _copies;
    /// <summary>
    /// Chooses the ticket-paper print setup (custom media size, borderless, continuous) over A4.
    /// _pageSize is also the drawing size of each rendered page.
    /// </summary>
    private readonly bool _ticket;
    private readonly Size _pageSize;
    /// <summary>
    /// Runs after a successful print or save. Exceptions it throws are handled by that action's
    /// catch filter, like any other print or save failure.
    /// </summary>
    private readonly Func<byte[], Task>? _afterPrint;
    /// <summary>
    /// When supplied, this is used instead of the paginator built from viewer page images.
    /// </summary>
    private readonly RenderedDocumentPaginator? _ticketPrint;
    private readonly FeedbackBanner _feedback = new() { Margin = new Thickness(12, 0, 12, 8) };
    /// <summary>
    /// Starts disabled and is enabled by DocumentLoaded. Its IsEnabled also serves as the "document
    /// ready" check for PrintAsync and the Print command.
    /// </summary>
    private readonly WrapPanel _tools = new() { Margin = new Thickness(8), IsEnabled = false };
    private readonly TextBlock _pageLabel = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8) };
    /// <summary>
    /// Set while a print or save is running. It is checked by both actions, by the Escape handler
    /// and by Closing.
    /// </summary>
    private bool _busy;

    public bool SentToPrinter { get; private set; }

    internal SyncfusionDocumentPreviewWindow(
        byte[] pdf,
        string number,
        string fileName,
        string printer,
        int copies,
        bool ticket,
        Size pageSize,
        Func<byte[], Task>? afterPrint,
        RenderedDocumentPaginator? ticketPrint = null)
    {
        _pdf = pdf;
        _stream = new MemoryStream(pdf, writable: false);
        _fileName = fileName;
        _printer = printer;
        // The copy count is held to 1–5: a request for 0 becomes 1, and 9 becomes 5.
        _copies = Math.Clamp(copies, 1, 5);
        _ticket = ticket;
        _afterPrint = afterPrint;
        _pageSize = pageSize;
        _ticketPrint = ticketPrint;
        // Text falls back to the key itself, so a missing resource shows the raw key in the title.
        Title = $"{Text("Documents.PrintPreviewTitle")} - {number}";
        Width = 1060; Height = 800; MinWidth = 640; MinHeight = 450;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Icon = Application.Current.MainWindow?.Icon;
        FlowDirection = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ar" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        LocalizationManager.SetResources(typeof(SyncfusionDocumentPreviewWindow).Assembly, "DorleRa");
        _viewer = new PdfViewerControl
        {
            ShowToolbar = false,
            IsBookmarkEnabled = false,
            IsTextSearchEnabled = false,
            EnableNotificationBar = false,
            // The PDF page itself is always shown left to right, also in an Arabic interface.
            FlowDirection = FlowDirection.LeftToRight
        };
        // The thumbnail pane is available but starts collapsed. The Thumbnails button toggles
        // IsExpanded.
        _viewer.ThumbnailSettings.IsVisible = true;
        _viewer.ThumbnailSettings.IsExpanded = false;
        // Keep annotation, layer, redaction, form, organizer and comment authoring out of this print preview.
        _viewer.EnableLayers = false;
        _viewer.EnableRedactionTool = false;
        _viewer.FormSettings.IsIconVisible = false;
        _viewer.PageOrganizerSettings.IsIconVisible = false;
        _viewer.CommentSettings.IsVisible = false;
        _viewer.ToolbarSettings.ShowAnnotationTools = false;
        _viewer.ProgressIndicator = new PdfProgressIndicator { InitialLoadingMessage = Text("Documents.LoadingPreview") };
        // Suppress the viewer's context menu in this print preview.
        _viewer.ContextMenuOpening += static (_, e) => e.Handled = true;
        // PrintAsync and ExportAsync start from these click lambdas. Their _busy guards return
        // early when an action is already running.
        _tools.Children.Add(IconButton("print", "Documents.Print", async () => await PrintAsync()));
        _tools.Children.Add(IconButton("download", "Documents.ExportPdf", async () => await ExportAsync()));
        _tools.Children.Add(IconButton("document", "Documents.Thumbnails", () => _viewer.ThumbnailSettings.IsExpanded = !_viewer.ThumbnailSettings.IsExpanded));
        _tools.Children.Add(IconButton("previous", "Documents.PreviousPage", () => Navigate(-1)));
        _tools.Children.Add(_pageLabel);
        _tools.Children.Add(IconButton("next", "Documents.NextPage", () => Navigate(1)));
        _tools.Children.Add(IconButton("preview", "Documents.FitPage", () => _viewer.ZoomMode = ZoomMode.FitPage));
        _tools.Children.Add(new TextBlock { Text = Text("Documents.Zoom"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8) });
        var zoom = new Slider { Minimum = 50, Maximum = 200, Value = 100, Width = 130, VerticalAlignment = VerticalAlignment.Center };
        // The slider follows the viewer's zoom through a one-way binding. The ValueChanged check
        // only calls ZoomTo when the truncated value differs from the viewer's, so a binding
        // update does not zoom again; a value of 125.7 zooms to 125.
        zoom.SetBinding(RangeBase.ValueProperty, new Binding(nameof(PdfViewerControl.ZoomPercentage)) { Source = _viewer, Mode = BindingMode.OneWay });
        zoom.ValueChanged += (_, _) => { if ((int)zoom.Value != _viewer.ZoomPercentage) _viewer.ZoomTo((int)zoom.Value); };
        AutomationProperties.SetName(zoom, Text("Documents.Zoom"));
        _tools.Children.Add(zoom);
        var header = new Border { Child = _tools, Background = Brushes.White, BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(0, 0, 0, 1) };
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(_feedback, Dock.Top);
        Content = new DockPanel
        {
            Background = Brushes.WhiteSmoke,
            Children =
            {
                header,
                _feedback,
                _viewer
            }
        };
        CommandBindings.Add(new CommandBinding(ApplicationCommands.Print, async (_, e) =>
        {
            e.Handled = true;
            await PrintAsync();
        }, (_, e) =>
        {
            // The Print command is available only after the document has loaded and while no
            // action is running.
            e.CanExecute = _tools.IsEnabled && !_busy;
            e.Handled = true;
        }));
        PreviewKeyDown += (_, e) =>
        {
            // Escape closes the window, except while busy, when the key is left unhandled.
            if (e.Key is not Key.Escape || _busy)
                return;

            e.Handled = true;
            Close();
        };
        _viewer.DocumentLoaded += (_, _) =>
        {
            _tools.IsEnabled = true;
            // Each successful load resets the zoom to fit the page and clears the loading message
            // shown by the Loaded handler.
            _viewer.ZoomMode = ZoomMode.FitPage;
            FeedbackHost.Clear(_feedback);
            UpdatePageLabel();
        };
        _viewer.ErrorOccurred += (_, _) =>
        {
            // A viewer error disables the tools, which also makes the Print command unavailable.
            _tools.IsEnabled = false;
            FeedbackHost.Show(_feedback, AppMessageKind.Error, Text("Documents.PdfOpenFailed"));
        };
        _viewer.CurrentPageChanged += (_, _) => UpdatePageLabel();
        Loaded += (_, _) =>
        {
            try
            {
                FeedbackHost.Show(_feedback, AppMessageKind.Info, Text("Documents.LoadingPreview"));
                // Loading starts only after the window is loaded. Exceptions of the listed types
                // replace the info message with an error, and any other exception propagates.
                _viewer.Load(_stream);
            }
            catch (Exception exception) when (exception is InvalidOperationException or ArgumentException or IOException)
            {
                FeedbackHost.Show(_feedback, AppMessageKind.Error, Text("Documents.PdfOpenFailed"));
            }
        };
        Closing += (_, e) =>
        {
            // Closing is refused while printing or saving, because Closed tears down the viewer
            // and the stream.
            if (_busy)
                e.Cancel = true;
        };
        Closed += (_, _) =>
        {
            // The viewer is unloaded before the stream it reads from is disposed.
            _viewer.Unload();
            _stream.Dispose();
        };
    }

    private void Navigate(int direction)
    {
        // CurrentPageIndex is treated as 1-based. On page 3 of 3, Navigate(1) clamps 4 to 3 and
        // stays put; with no pages the upper bound is still 1.
        var next = Math.Clamp(_viewer.CurrentPageIndex + direction, 1, Math.Max(1, _viewer.PageCount));
        _viewer.GoToPageAtIndex(next);
    }

    /// <summary>
    /// The format resource receives the current page as argument 0 and the page count as argument
    /// 1.
    /// </summary>
    private void UpdatePageLabel() => _pageLabel.Text = string.Format(CultureInfo.CurrentCulture, Text("Documents.PageFormat"), _viewer.CurrentPageIndex, _viewer.PageCount);

    private async Task PrintAsync()
    {
        // Returns early while busy or before the document has loaded.
        if (_busy || !_tools.IsEnabled)
            return;

        _busy = true;
        _tools.IsEnabled = false;
        FeedbackHost.Clear(_feedback);
        try
        {
            // The user's page range is bounded by the viewer's page count.
            var dialog = new PrintDialog { UserPageRangeEnabled = true, MinPage = 1, MaxPage = (uint)_viewer.PageCount };
            if (!string.IsNullOrWhiteSpace(_printer))
            {
                try
                {
                    using LocalPrintServer server = new();
                    // If the preferred printer cannot be found, a warning is shown and the
                    // dialog's queue is left as it was.
                    dialog.PrintQueue = server.GetPrintQueue(_printer);
                }
                catch (PrintSystemException)
                {
                    FeedbackHost.Show(_feedback, AppMessageKind.Warning, Text("Documents.PreferredPrinterMissing"));
                }
            }

            // Starts from a copy of the queue's default ticket, or an empty ticket when there is
            // none, so the changes below don't alter the queue's own defaults.
            dialog.PrintTicket = dialog.PrintQueue?.DefaultPrintTicket?.Clone() ?? new PrintTicket();
            dialog.PrintTicket.CopyCount = _copies;
            dialog.PrintTicket.PageOrientation = PageOrientation.Portrait;
            // In ticket mode the media size comes from _pageSize; otherwise it is A4. Both modes
            // are portrait.
            dialog.PrintTicket.PageMediaSize = _ticket ? new PageMediaSize(_pageSize.Width, _pageSize.Height) : new PageMediaSize(PageMediaSizeName.ISOA4);
            if (_ticket)
            {
                dialog.PrintTicket.PageBorderless = PageBorderless.Borderless;
                dialog.PrintTicket.PageMediaType = PageMediaType.Continuous;
            }
            // If the dialog is cancelled, finally still clears _busy and re-enables the tools, and
            // SentToPrinter keeps its value.
            if (dialog.ShowDialog() != true)
                return;
            dialog.PrintDocument(PrinterPagePaginator.ForDialog(CreatePrintPaginator(), dialog, _ticket), Title);
            // Set only after PrintDocument returns without throwing, before the callback runs.
            SentToPrinter = true;
            FeedbackHost.Show(_feedback, AppMessageKind.Success, Text("Documents.PrintSent"));
            if (_afterPrint is not null) await _afterPrint(_pdf);
        }
        catch (Exception exception) when (exception is PrintSystemException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // An exception whose message equals document_ticket_paper_mismatch gets the
            // paper-mismatch text. Every other caught failure gets the generic print error.
            FeedbackHost.Show(_feedback, AppMessageKind.Error, exception.Message == "document_ticket_paper_mismatch"
                ? Text("Settings.Ticket.PaperMismatch") : Text("Documents.PrintFailed"));
        }
        finally
        {
            _busy = false;
            _tools.IsEnabled = true;
        }
    }

    private async Task ExportAsync()
    {
        if (_busy)
            return;

        var dialog = new SaveFileDialog { FileName = _fileName, Filter = Text("Documents.PdfFilter"), DefaultExt = ".pdf", AddExtension = true };
        // The save dialog opens before _busy is set, so cancelling leaves the state untouched.
        if (dialog.ShowDialog(this) != true)
            return;

        _busy = true;
        _tools.IsEnabled = false;
        try
        {
            // Writes the original input bytes, not anything from the viewer, so the saved file
            // matches the bytes given to the window.
            await File.WriteAllBytesAsync(dialog.FileName, _pdf);
            FeedbackHost.Show(_feedback, AppMessageKind.Success, string.Format(CultureInfo.CurrentCulture, Text("Documents.PdfSaved"), dialog.FileName));
            if (_afterPrint is not null) await _afterPrint(_pdf);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            FeedbackHost.Show(_feedback, AppMessageKind.Error, Text("Documents.PdfOpenFailed"));
        }
        finally
        {
            _busy = false;
            _tools.IsEnabled = true;
        }
    }

    /// <summary>
    /// Returns the supplied paginator when there is one. Otherwise each page index is rasterised by
    /// the viewer at 144 by 144 DPI and stretched into a rectangle of _pageSize at the origin.
    /// </summary>
    internal RenderedDocumentPaginator CreatePrintPaginator() => _ticketPrint ?? new RenderedDocumentPaginator(_viewer.PageCount, _pageSize, index =>
    {
        var bitmap = _viewer.ExportAsImage(index, 144, 144);
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            context.DrawImage(bitmap, new Rect(_pageSize));
        }
        return visual;
    });

    private static FormButton IconButton(string icon, string label, Action action)
    {
        // The label key is resolved once for the tooltip and once for the automation name, so
        // screen readers get the same text as the tooltip.
        var button = new FormButton { Content = new AppIcon { Key = icon }, ToolTip = Text(label), Width = 34, Height = 34, Margin = new Thickness(4), Padding = new Thickness(6), Appearance = "EliteGlyphButton" };
        AutomationProperties.SetName(button, Text(label));
        // The action runs on each click, including the async ones, which are fired without the
        // click handler waiting for them.
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Returns the resource only when it is a string; otherwise it returns the key, so a missing
    /// Documents.Zoom is shown as "Documents.Zoom".
    /// </summary>
    private static string Text(string key) => Application.Current.TryFindResource(key) as string ?? key;
}
