/*
 * Builds WPF preview windows for product labels and prints them through the native print pipeline.
 * Each of the four async entry points fetches the label payload from ProductsApiClient. It then
 * opens either a single-label preview or a serial list, where every checked IMEI gets its own
 * label with its own price and barcode text. Both windows draw through BuildLabelVisual, which
 * maps the saved layout from millimetres to device-independent units sized by LabelSpec, and show
 * the result as a 2x bitmap from CreatePreviewImage. The Print button validates the copy count,
 * then PrintNative picks the queue, sets the media size and hands the dialog a LabelPaginator that
 * redraws the label for each copy.
 */
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Printing;
using System.Runtime;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GarviLio.Pro.Core.Lists;
using GarviLio.Pro.Core.Inventory;
using GarviLio.Pro.Core.Products;
using DorleRa.Shared;
using DorleRa.Shared.Forms;
using DorleRa.Shared.Grids;
using DorleRa.Shared.UserFeedback;
using DorleRa.Shared.UnsavedChanges;

namespace DorleRa.Products;

// Label workflow: render a zoomed preview, then print only after the user has seen
// the exact sheet being sent to the selected printer.
public static class ProductLabelFileActions
{
    /// <summary>
    /// Opens the single-label preview without blocking, so the method completes as soon as the
    /// window is shown; any printing happens later from the window's own button.
    /// </summary>
    public static async Task<string> PreviewAsync(
        ProductsApiClient api,
        long productId,
        Window? owner = null)
    {
        var label = await api.GetLabelPrintPayloadAsync(productId);
        ShowPreviewWindow(label, owner, modal: false);
        return "";
    }

    /// <summary>
    /// Blocks on a modal preview. SentToPrinter is true only when a print from that window
    /// succeeded, and Cancelled is its negation, so closing without printing reports Cancelled =
    /// true; Path is always passed as null here.
    /// </summary>
    public static async Task<PrintResult> PrintAsync(
        ProductsApiClient api,
        long productId,
        Window? owner = null)
    {
        var label = await api.GetLabelPrintPayloadAsync(productId);
        var printed = ShowPreviewWindow(label, owner, modal: true);
        return new PrintResult(null, printed, PreviewOpened: false, Cancelled: !printed);
    }

    /// <summary>
    /// Same modal flow as PrintAsync, but productId is also handed to the serial window so it can
    /// load that product's available serials from the inventory API.
    /// </summary>
    public static async Task<PrintResult> PrintForSerialAsync(
        ProductsApiClient api,
        InventoryApiClient inventoryApi,
        long productId,
        Window? owner = null)
    {
        var label = await api.GetLabelPrintPayloadAsync(productId);
        var printed = ShowSerialLabelWindow(label, inventoryApi, productId, owner,
            modal: true);
        return new PrintResult(null, printed, PreviewOpened: false, Cancelled: !printed);
    }

    /// <summary>
    /// Non-modal serial window; its boolean result is discarded because a non-modal window always
    /// returns false straight away.
    /// </summary>
    public static async Task PreviewForSerialAsync(
        ProductsApiClient api,
        InventoryApiClient inventoryApi,
        long productId,
        Window? owner = null)
    {
        var label = await api.GetLabelPrintPayloadAsync(productId);
        ShowSerialLabelWindow(label, inventoryApi, productId, owner, modal: false);
    }

    // The working copy stays user-local.
    private static async Task<string> WriteWorkingCopyAsync(
        ProductLabelDownload label, string folderName)
    {
        var labelDirectory = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GarviLio PRO",
            folderName);
        Directory.CreateDirectory(labelDirectory);

        var safeFileName = SanitizeFileName(label.FileName);
        var path = Path.Combine(
            labelDirectory,
            $"{Path.GetFileNameWithoutExtension(safeFileName)}-{DateTime.Now:yyyyMMddHHmmssfff}.pdf");
        await File.WriteAllBytesAsync(path, label.Bytes);
        return path;
    }

    private static bool TryStartShellPrint(string path, string? printerName,
        out Exception? error)
    {
        try
        {
            StartShellPrint(path, printerName);
            error = null;
            return true;
        }
        catch (Exception ex) when (ex is InvalidOperationException
            or System.ComponentModel.Win32Exception)
        {
            error = ex;
            return false;
        }
    }

    private static void StartShellPrint(string path, string? printerName)
    {
        var startInfo = new ProcessStartInfo(path)
        {
            UseShellExecute = true,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            Verb = string.IsNullOrWhiteSpace(printerName) ? "print" : "printto"
        };
        if (!string.IsNullOrWhiteSpace(printerName))
        {
            startInfo.Arguments = $"\"{printerName.Trim().Replace("\"", string.Empty)}\"";
        }
        if (Process.Start(startInfo) is null)
        {
            throw new InvalidOperationException("product_label_print_failed");
        }
    }

    private static bool TryOpenPreview(string path)
    {
        try
        {
            var startInfo = new ProcessStartInfo(path) { UseShellExecute = true };
            return Process.Start(startInfo) is not null;
        }
        catch (Exception ex) when (ex is InvalidOperationException
            or System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    private static string SanitizeFileName(string fileName)
    {
        var invalid = Path.GetInvalidFileNameChars().ToHashSet();
        var safe = new string(fileName.Select(c => invalid.Contains(c) ? '-' : c).ToArray());
        return string.IsNullOrWhiteSpace(safe) ? "label.pdf" : safe;
    }

    // Printing uses PrintDialog.PrintQueue (the queue's actual driver) plus a
    // PrintTicket carrying the label's own media size.
    private static void PrintNative(ProductLabelPrintPayload payload, int? copies = null,
        string? printerName = null, decimal? priceOverride = null, string? barcodeTextOverride = null)
    {
        var dialog = new PrintDialog();
        // An explicit printerName wins even when it is empty. The preview's default-printer entry
        // has an empty code, which is not null, so ResolvePrintQueue gets blank input and the
        // dialog's default queue is used instead of payload.PrinterName. Only a null argument
        // falls back to the saved printer.
        var printQueue = ResolvePrintQueue(printerName ?? payload.PrinterName);
        // When no queue resolves, the dialog keeps whatever default queue PrintDialog chose
        // itself.
        if (printQueue is not null)
        {
            dialog.PrintQueue = printQueue;
        }
        var spec = ResolveLabelSpec(payload.LabelSize);
        // PrintTicket declares the label's media size; without it the printer's
        // default paper form is kept.
        dialog.PrintTicket ??= new PrintTicket();
        dialog.PrintTicket.PageMediaSize = spec.ToPageMediaSize();
        // Copy counts outside 1-100 are pulled to the nearest bound: DefaultCopies 0 prints one
        // label and 250 prints 100.
        var count = Math.Clamp(copies ?? payload.DefaultCopies, 1, 100);
        // The paginator receives a factory rather than a finished visual, so each page gets a
        // freshly drawn visual; the page size is the label in DIPs, matching the media size set on
        // the ticket.
        var paginator = new LabelPaginator(
            () => BuildLabelVisual(payload, spec, priceOverride, barcodeTextOverride),
            count, new Size(spec.Width, spec.Height));
        // The job name joins the brand and label text resources with the SKU, so each job can be
        // told apart in the printer queue.
        dialog.PrintDocument(paginator,
            $"{Text("Login.Brand")} {Text("Products.Label")} {payload.Sku}");
    }

    // Resolves the queue by name (LocalPrintServer.GetPrintQueue). Falls back to
    // PrintDialog's default queue when the configured printer is blank or gone.
    private static PrintQueue? ResolvePrintQueue(string? printerName)
    {
        // A blank name means no preference; returning null leaves the dialog's default queue in
        // place.
        if (string.IsNullOrWhiteSpace(printerName))
        {
            return null;
        }
        // Any exception from the local print server, including a name with no matching queue, is
        // swallowed into null, so printing still goes ahead on the default queue.
        try
        {
            using var server = new LocalPrintServer();
            return server.GetPrintQueue(printerName.Trim());
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Single place where the payload's size string becomes a LabelSpec; the preview and the
    /// printed page both go through it, so they share dimensions.
    /// </summary>
    private static LabelSpec ResolveLabelSpec(string? labelSize)
    {
        return LabelSpec.For(labelSize);
    }

    // Draws the label from the saved layout (real label millimetres).
    private static Visual BuildLabelVisual(ProductLabelPrintPayload payload, LabelSpec spec,
        decimal? priceOverride = null, string? barcodeTextOverride = null)
    {
        var visual = new DrawingVisual();
        using DrawingContext drawingContext = visual.RenderOpen();
        // The white fill covers the full label so the Pbgra32 preview bitmap has no transparent
        // areas and the printed page starts from a clean background.
        drawingContext.DrawRectangle(Brushes.White, null, new Rect(0, 0, spec.Width, spec.Height));

        ProductLabelLayout.TryParseSizeMm(payload.LabelSize, out var widthMm, out var heightMm);
        // Element positions come back in millimetres, laid out for the parsed label size and the
        // saved layout JSON in the payload.
        var elements = ProductLabelLayout.Resolve(widthMm, heightMm,
            ProductLabelLayout.Deserialize(payload.LayoutJson));
        // unit is DIPs per millimetre. For a 58 mm wide label spec.Width is about 219.21, so unit
        // is about 3.78, the same 96/25.4 factor that LabelSpec.Mm applies.
        var unit = spec.Width / widthMm;

        if (payload.ShowSalePrice)
        {
            var rect = Box(elements, LabelElementKind.Price, unit);
            // A serial's stored price replaces the product sale price when given; both go through
            // FormatAmount.
            var priceText = FormatAmount(priceOverride ?? payload.SalePrice);
            var priceFont = FitFont(priceText, rect.H, rect.W, FontWeights.Bold);
            // The text is centred vertically by treating the font size as the line height: a
            // 40-DIP box fitted at 32 draws at Y + 4.
            DrawText(drawingContext, priceText, rect.X, rect.Y + (rect.H - priceFont) / 2,
                priceFont, FontWeights.Bold, rect.W, TextAlignment.Center);
        }

        if (payload.ShowProductName)
        {
            var rect = Box(elements, LabelElementKind.Name, unit);
            // The name is fitted to half the box height so two lines can stack. charsPerLine
            // estimates an average glyph as 0.55 of the font size: a 200-DIP box at size 10 allows
            // 36 characters.
            var nameFont = FitFont(payload.Name, rect.H / 2, rect.W, FontWeights.Bold);
            var charsPerLine = Math.Max(1, (int)(rect.W / (nameFont * 0.55)));
            var nameY = rect.Y;
            // At most two wrapped lines are drawn, and any further text is dropped.
            foreach (var line in WrapWords(payload.Name, charsPerLine).Take(2))
            {
                // Stops before a line whose bottom would cross the box's lower edge, so a short
                // box may show only one line.
                if (nameY + nameFont > rect.Y + rect.H) break;
                DrawText(drawingContext, line, rect.X, nameY, nameFont, FontWeights.Bold,
                    rect.W, TextAlignment.Center);
                // Lines advance by 1.15 times the font size, leaving a small gap between them.
                nameY += nameFont * 1.15;
            }
        }

        // The bars are drawn whatever the Show flags say; only the price, the name and the code
        // text are optional.
        var barRect = Box(elements, LabelElementKind.Barcode, unit);
        // EAN-13 uses a fixed width of 113 units. Other symbologies use the end of the rightmost
        // bar plus 20, which with the 10-unit shift below leaves 10 units of margin on each side.
        // For example, bars ending at 80 give 100 units, and a 200-DIP box gives barUnit 2.
        var barUnits = payload.ResolvedSymbology == "ean13"
            ? 113
            : payload.Bars.Max(b => b.X + b.Width) + 20;
        var barUnit = barRect.W / barUnits;
        foreach (var bar in payload.Bars)
        {
            // Continuing that example, a bar at X 0 with width 1 lands at barRect.X + 20 and is 2
            // DIPs wide.
            var x = barRect.X + (bar.X + 10) * barUnit;
            // A bar is never drawn thinner than 0.45 DIP, so very narrow modules stay visible at
            // small label sizes.
            var width = Math.Max(0.45, bar.Width * barUnit);
            drawingContext.DrawRectangle(Brushes.Black, null, new Rect(x, barRect.Y, width, barRect.H));
        }

        if (payload.ShowBarcodeText)
        {
            var rect = Box(elements, LabelElementKind.Code, unit);
            // The serial window passes the IMEI here; otherwise the payload's own barcode text is
            // printed.
            var text = barcodeTextOverride ?? payload.BarcodeText;
            var textFont = FitFont(text, rect.H, rect.W, FontWeights.Normal);
            DrawText(drawingContext, text, rect.X, rect.Y + (rect.H - textFont) / 2,
                textFont, FontWeights.Normal, rect.W, TextAlignment.Center);
        }

        // The using declaration closes the drawing context as the method returns, which commits
        // the drawing into the visual the caller receives.
        return visual;
    }

    /// <summary>
    /// An element box in DIPs, produced by Box from millimetre coordinates.
    /// </summary>
    private readonly record struct DrawBox(double X, double Y, double W, double H);

    // Real label millimetres → drawing units.
    private static DrawBox Box(IReadOnlyList<PlacedLabelElement> placed,
        LabelElementKind kind, double unit)
    {
        // Scales all four millimetre values by the same DIP-per-mm factor, so proportions match
        // the saved layout exactly.
        var e = ProductLabelLayout.Get(placed, kind);
        return new DrawBox(e.XMm * unit, e.YMm * unit, e.WMm * unit, e.HMm * unit);
    }

    // Largest font size at which the text fits the width, starting from the
    // box height; the text stays a single line.
    private static double FitFont(string text, double maxFontHeight, double maxWidth,
        FontWeight weight)
    {
        // Starts at 80% of the box height, clamped to 5-96, and shrinks in 0.5 steps until the
        // text fits the width. A 20-DIP box starts at 16. Text still too wide at size 5 is drawn
        // at 5 anyway.
        var size = Math.Clamp(maxFontHeight * 0.8, 5, 96);
        while (size > 5 && MeasureWidth(text, size, weight) > maxWidth) size -= 0.5;
        return size;
    }
    // Single source for the label previews: the visual is rendered once at
    // `scale` (96 DPI * scale, no blur) and framed by an unmirrored Image.
    private static Image CreatePreviewImage(Visual visual, double width, double height, double scale)
    {
        // Pixel size is the DIP size times scale, rounded up. A 58x40 label is 219.21x151.18 DIPs,
        // which gives a 439x303 pixel bitmap at 192 DPI when scale is 2.
        var renderTarget = new RenderTargetBitmap(
            (int)Math.Ceiling(width * scale), (int)Math.Ceiling(height * scale),
            96 * scale, 96 * scale, PixelFormats.Pbgra32);
        renderTarget.Render(visual);
        // Freezing makes the bitmap read-only once rendered, so it cannot change after it is
        // placed in the Image.
        renderTarget.Freeze();
        // The Image is sized to scale times the label and stretched to fill, so the preview
        // appears at twice the label's real size while keeping full bitmap detail.
        return Shared.RenderedPageImage.Unmirror(new Image
        {
            Source = renderTarget, Width = width * scale, Height = height * scale,
            Stretch = Stretch.Fill
        });
    }

    // Zoomed preview window: the label drawn into a RenderTargetBitmap at 2x.
    private static bool ShowPreviewWindow(ProductLabelPrintPayload payload, Window? owner,
        bool modal)
    {
        // Captured by the Print handler and read only after ShowDialog returns, so a modal caller
        // learns whether a print succeeded.
        var printed = false;
        var printerNames = BuildPrinterOptions(payload.PrinterName).ToArray();
        var printerBox = new FormComboBox
        {
            ItemsSource = printerNames,
            SelectedValuePath = nameof(PrinterOption.Code),
            DisplayMemberPath = nameof(PrinterOption.Label),
            SelectedValue = payload.PrinterName ?? string.Empty,
            MinWidth = 260,
            Height = 32,
            Margin = new Thickness(0, 0, 12, 0),
            Appearance = "EliteComboBox"
        };
        var copiesBox = new FormTextBox
        {
            Text = Math.Clamp(payload.DefaultCopies, 1, 100).ToString(CultureInfo.CurrentCulture),
            Width = 60,
            Height = 32,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0),
            Appearance = "EliteTextBox"
        };
        var statusText = new TextBlock
        {
            Foreground = Resource<Brush>("Brush.Muted"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0)
        };
        var panel = new StackPanel { Margin = new Thickness(16) };
        var previewHost = new ContentControl();

        // Called once, right after it is defined: printer and copies do not change the drawing, so
        // the single-label preview never needs redrawing.
        void RenderPreview()
        {
            var spec = ResolveLabelSpec(payload.LabelSize);
            var visual = BuildLabelVisual(payload, spec);
            const double scale = 2.0;
            previewHost.Content = new Border
            {
                Child = CreatePreviewImage(visual, spec.Width, spec.Height, scale),
                Background = Brushes.White,
                BorderBrush = Resource<Brush>("Brush.Border"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(0)
            };
        }

        RenderPreview();

        var printButton = new FormButton
        {
            Content = Text("Products.PrintLabel"), Appearance = "ElitePrimaryButton", Width = 130,
            Height = 32, Margin = new Thickness(0, 0, 8, 0)
        };
        var closeButton = new FormButton
        {
            Content = Text("Products.ClosePreview"), Appearance = "EliteSecondaryButton", Width = 110, Height = 32
        };
        var window = new Window
        {
            Title = string.Format(CultureInfo.CurrentCulture, Text("Products.LabelPreviewTitle"), payload.Sku),
            Width = 720, Height = 560, MinWidth = 420, MinHeight = 360,
            Owner = owner,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            Background = Resource<Brush>("Brush.Page")
        };

        printButton.Click += (_, _) =>
        {
            // Copies are validated here too, so the dialog can never print too few
            // or too many labels.
            var copiesValid = int.TryParse(copiesBox.Text, NumberStyles.Integer,
                CultureInfo.CurrentCulture, out var copies);
            if (copiesValid)
            {
                copiesValid &= copies is >= 1 and <= 100;
            }
            if (!copiesValid)
            {
                statusText.Text = Text("Products.InvalidLabelCopies");
                statusText.Foreground = Resource<Brush>("Brush.Danger");
                // Focus returns to the copies box so the user can correct the value without the
                // mouse; nothing is printed.
                copiesBox.Focus();
                return;
            }

            try
            {
                // Passes no overrides, so the payload's own price and barcode text are printed; an
                // empty printer selection means the default queue.
                PrintNative(payload, copies, printerBox.SelectedValue as string);
                printed = true;
                statusText.Text = Text("Products.LabelPrintSent");
                statusText.Foreground = Resource<Brush>("Brush.Success");
                // Setting DialogResult on a modal window closes it and makes ShowDialog return
                // true. A non-modal window stays open showing the success text.
                if (modal)
                {
                    window.DialogResult = true;
                    window.Close();
                }
            }
            catch
            {
                // Any exception from printing is turned into the failure text, and the window
                // stays open so the user can retry with other settings.
                statusText.Text = Text("Products.LabelPrintFailed");
                statusText.Foreground = Resource<Brush>("Brush.Danger");
            }
        };
        closeButton.Click += (_, _) => window.Close();

        // The top bar holds the printer and copies controls and the buttons; statusText is the
        // DockPanel's last child and fills the remaining width.
        var actions = new Border
        {
            Background = Resource<Brush>("Brush.Surface"),
            BorderBrush = Resource<Brush>("Brush.Border"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(14, 10, 14, 10),
            Child = new DockPanel
            {
                LastChildFill = true,
                Children =
                {
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal, Children =
                        {
                            new TextBlock { Text = Text("Products.LabelPrinter"), VerticalAlignment = VerticalAlignment.Center,
                                Foreground = Resource<Brush>("Brush.Muted"), Margin = new Thickness(0, 0, 8, 0) },
                            printerBox,
                            new TextBlock { Text = Text("Products.LabelCopies"), VerticalAlignment = VerticalAlignment.Center,
                                Foreground = Resource<Brush>("Brush.Muted"), Margin = new Thickness(0, 0, 8, 0) },
                            copiesBox,
                            printButton,
                            closeButton
                        }
                    },
                    statusText
                }
            }
        };

        panel.Children.Add(previewHost);
        var root = new DockPanel();
        DockPanel.SetDock(actions, Dock.Top);
        root.Children.Add(actions);
        // The 2x preview can exceed the window, so it sits in a ScrollViewer that fills the space
        // below the top bar.
        root.Children.Add(new ScrollViewer
        {
            Content = panel, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Background = Resource<Brush>("Brush.Page")
        });
        window.Content = root;

        if (modal)
        {
            // True only if the dialog closed through a successful print; the close button or the
            // title bar leaves DialogResult unset.
            return window.ShowDialog() == true && printed;
        }

        // Non-modal callers cannot learn the outcome, so false is returned at once.
        window.Show();
        return false;
    }

    private static IReadOnlyCollection<PrinterOption> BuildPrinterOptions(string? savedPrinterName)
    {
        // Merges installed queues with the saved name, so a saved printer that is no longer
        // installed still appears and can stay selected. Duplicates are dropped ignoring case,
        // keeping the first seen, so installed "HP" and saved "hp" give one "HP" entry. The list
        // is then sorted.
        var values = InstalledPrinterNames()
            .Concat(string.IsNullOrWhiteSpace(savedPrinterName) ? [] : [savedPrinterName.Trim()])
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase)
            .Select(x => new PrinterOption(x, x))
            .ToList();
        // The default entry always comes first, with an empty code that PrintNative treats as "use
        // the dialog's default queue".
        values.Insert(0, new PrinterOption(string.Empty, Text("Settings.DefaultPrinter")));
        return values;
    }

    /// <summary>
    /// Any print-server failure yields an empty list, leaving only the default entry and the saved
    /// name in the combo box.
    /// </summary>
    private static IReadOnlyCollection<string> InstalledPrinterNames()
    {
        try
        {
            using var server = new LocalPrintServer();
            return server.GetPrintQueues().Select(x => x.Name)
                .Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Code is the value bound to SelectedValue; Label is the text shown in the combo box.
    /// </summary>
    private sealed record PrinterOption(string Code, string Label);

    private static void DrawText(DrawingContext dc, string text, double x, double y,
        double fontSize, FontWeight weight, double maxWidth,
        TextAlignment alignment = TextAlignment.Left)
    {
        // Uses Arial at the same weight as MeasureWidth, so the width FitFont measured matches
        // what is drawn; MaxTextWidth bounds the text to the box so the alignment centres within
        // it.
        var formatted = new FormattedText(
            text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Arial"), FontStyles.Normal, weight, FontStretches.Normal),
            fontSize, Brushes.Black, 1.0)
        {
            MaxTextWidth = maxWidth, Trimming = TextTrimming.CharacterEllipsis,
            TextAlignment = alignment
        };
        dc.DrawText(formatted, new Point(x, y));
    }

    private static double MeasureWidth(string text, double size, FontWeight weight)
    {
        // A null or empty string is measured as a single space, so FitFont always gets a real
        // width.
        var formatted = new FormattedText(
            string.IsNullOrEmpty(text) ? " " : text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Arial"), FontStyles.Normal, weight, FontStretches.Normal),
            size, Brushes.Black, 1.0);
        return formatted.Width;
    }

    // Hard chunks, used only for one unbroken word longer than a whole row.
    private static IEnumerable<string> Wrap(string text, int width)
    {
        // Cuts every width characters: "ABCDEFGHIJ" at width 4 gives "ABCD", "EFGH", "IJ".
        for (var i = 0; i < text.Length; i += width)
        {
            yield return text.Substring(i, Math.Min(width, text.Length - i));
        }
    }

    // Whole words rather than fixed character counts, so a brand or a unit of
    // measure is not split across two lines half way through.
    private static IEnumerable<string> WrapWords(string? text, int width)
    {
        // Null, empty or blank names yield no lines, so nothing is drawn for them.
        if (string.IsNullOrWhiteSpace(text))
        {
            yield break;
        }

        var line = string.Empty;
        foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // A word longer than a whole row first flushes the line being built, then goes out as
            // hard chunks, and the next word starts a fresh line.
            if (word.Length > width)
            {
                if (line.Length > 0)
                {
                    yield return line;
                    line = string.Empty;
                }
                foreach (var chunk in Wrap(word, width)) yield return chunk;
                continue;
            }

            // Example at width 10 for "Phone Case Black": "Phone Case" is exactly 10 and fits,
            // adding "Black" would make 16, so "Phone Case" is emitted and "Black" becomes the
            // last line.
            var candidate = line.Length == 0 ? word : $"{line} {word}";
            if (candidate.Length <= width)
            {
                line = candidate;
                continue;
            }

            yield return line;
            line = word;
        }
        if (line.Length > 0)
        {
            yield return line;
        }
    }

    // One shared formatter: the fr-FR group separators (\u00A0, \u202F) are
    // replaced by plain spaces so measuring and drawing see the same text.
    private static string FormatAmount(decimal value)
        => value.ToString("#,0.00", CultureInfo.GetCultureInfo("fr-FR"))
                .Replace('\u00A0', ' ').Replace('\u202F', ' ') + " DA";

    private static string Text(string key)
    {
        // Looks a text key up in application resources; a missing key or a non-string resource
        // shows the key itself instead of failing.
        return Application.Current.TryFindResource(key) as string ?? key;
    }

    private static T? Resource<T>(string key)
    {
        // Returns default when the resource is missing or of another type, so a missing brush
        // simply leaves the property unset.
        return Application.Current.TryFindResource(key) is T value ? value : default;
    }

    // --- Serial (IMEI) labels ---------------------------------------------
    // One label per selected serial: same template, with the serial's IMEI as
    // the barcode text and its stored sale price.

    // List of the product's available serials with a select column; the preview
    // renders the selected serial's label, and printing prints every checked
    // serial's label in one run.
    private static bool ShowSerialLabelWindow(ProductLabelPrintPayload payload,
        InventoryApiClient inventoryApi, long productId, Window? owner, bool modal)
    {
        // Set only after every checked serial's job went through without an exception.
        var printed = false;
        // Initial grid source; the fallback loader below fills it directly.
        var rows = new ObservableCollection<SerialLabelRow>();
        var printerNames = BuildPrinterOptions(payload.PrinterName).ToArray();
        var printerBox = new FormComboBox
        {
            ItemsSource = printerNames,
            SelectedValuePath = nameof(PrinterOption.Code),
            DisplayMemberPath = nameof(PrinterOption.Label),
            SelectedValue = payload.PrinterName ?? string.Empty,
            MinWidth = 260,
            Height = 32,
            Margin = new Thickness(0, 0, 12, 0),
            Appearance = "EliteComboBox"
        };
        var copiesBox = new FormTextBox
        {
            Text = Math.Clamp(payload.DefaultCopies, 1, 100).ToString(CultureInfo.CurrentCulture),
            Width = 60,
            Height = 32,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0),
            Appearance = "EliteTextBox"
        };
        var statusText = new TextBlock
        {
            Foreground = Resource<Brush>("Brush.Muted"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0)
        };
        // Warnings and errors go to this banner, while statusText shows the row count from
        // loading.
        var feedback = new FeedbackBanner { Margin = new Thickness(12, 6, 12, 0) };

        // Selecting a row only drives the preview; the check column decides what is printed, and
        // the two are independent.
        var grid = new DataGrid
        {
            ItemsSource = rows,
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            SelectionMode = DataGridSelectionMode.Single,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            Margin = new Thickness(16, 16, 0, 16),
            MinWidth = 320,
            Style = Resource<Style>("EliteDataGrid")
        };
        GridRouting.SetMode(grid, GridRoutingMode.BoundEditor);
        // TwoWay with PropertyChanged writes IsSelected as soon as the box is clicked, instead of
        // waiting for the cell to lose focus.
        grid.Columns.Add(new DataGridCheckBoxColumn
        {
            Header = Text("Products.LabelSelect"),
            Binding = new System.Windows.Data.Binding(nameof(SerialLabelRow.IsSelected))
            {
                Mode = System.Windows.Data.BindingMode.TwoWay,
                UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged
            },
            Width = 70
        });
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = Text("Products.Imei"),
            Binding = new System.Windows.Data.Binding(nameof(SerialLabelRow.Imei)),
            IsReadOnly = true, Width = new DataGridLength(1, DataGridLengthUnitType.Star)
        });
        // Bound by name to the row's formatted price, so the grid shows the same "DA" text as the
        // label.
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = Text("Products.SalePrice"),
            Binding = new System.Windows.Data.Binding("PriceDisplay"),
            IsReadOnly = true, Width = DataGridLength.Auto
        });

        // Reads whatever collection the grid currently has as its source, and falls back to the
        // local rows when that source is not a sequence of rows.
        IEnumerable<SerialLabelRow> GetRows() => grid.ItemsSource as IEnumerable<SerialLabelRow> ?? rows;

        var previewHost = new ContentControl { Margin = new Thickness(16) };
        void RenderPreview()
        {
            var spec = ResolveLabelSpec(payload.LabelSize);
            // Previews the selected row, or the first row before any selection; with no rows the
            // preview is cleared.
            var row = grid.SelectedItem as SerialLabelRow ?? GetRows().FirstOrDefault();
            if (row is null)
            {
                previewHost.Content = null;
                return;
            }
            // The row's price and IMEI override the payload's, so the preview matches what will
            // print for that serial.
            var visual = BuildLabelVisual(payload, spec, row.Price, row.Imei);
            const double scale = 2.0;
            previewHost.Content = new Border
            {
                Child = CreatePreviewImage(visual, spec.Width, spec.Height, scale),
                Background = Brushes.White,
                BorderBrush = Resource<Brush>("Brush.Border"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(0)
            };
        }
        // Every selection change redraws the preview, including the automatic first-row selection
        // after loading.
        grid.SelectionChanged += (_, _) => RenderPreview();

        var printButton = new FormButton
        {
            Content = Text("Products.PrintLabel"), Appearance = "ElitePrimaryButton", Width = 130,
            Height = 32, Margin = new Thickness(0, 0, 8, 0)
        };
        var closeButton = new FormButton
        {
            Content = Text("Products.ClosePreview"), Appearance = "EliteSecondaryButton", Width = 110, Height = 32
        };
        var window = new Window
        {
            Title = string.Format(CultureInfo.CurrentCulture, Text("Products.LabelPreviewTitle"), payload.Sku),
            Width = 900, Height = 600, MinWidth = 560, MinHeight = 400,
            Owner = owner,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            Background = Resource<Brush>("Brush.Page")
        };

        printButton.Click += (_, _) =>
        {
            var copiesValid = int.TryParse(copiesBox.Text, NumberStyles.Integer,
                CultureInfo.CurrentCulture, out var copies);
            if (copiesValid)
            {
                copiesValid &= copies is >= 1 and <= 100;
            }
            if (!copiesValid)
            {
                FeedbackHost.Show(feedback, AppMessageKind.Warning,
                    Text("Products.InvalidLabelCopies"));
                copiesBox.Focus();
                return;
            }
            // Only checked rows print; the highlighted row alone is not enough, and an empty
            // selection shows a warning.
            var selected = GetRows().Where(x => x.IsSelected).ToArray();
            if (selected.Length == 0)
            {
                FeedbackHost.Show(feedback, AppMessageKind.Warning,
                    Text("Products.LabelSelectSerial"));
                return;
            }
            try
            {
                // Each checked serial is its own print job with the chosen number of pages: 3
                // serials at 2 copies send 3 jobs of 2 labels. If a later job throws, the earlier
                // ones have already been sent and printed stays false.
                foreach (var row in selected)
                {
                    // Each serial gets its own label: its IMEI as the barcode text
                    // and its stored sale price.
                    PrintNative(payload, copies, printerBox.SelectedValue as string,
                        row.Price, row.Imei);
                }
                printed = true;
                FeedbackHost.Show(feedback, AppMessageKind.Success, Text("Products.LabelPrintSent"));
                if (modal)
                {
                    window.DialogResult = true;
                    window.Close();
                }
            }
            catch
            {
                FeedbackHost.Show(feedback, AppMessageKind.Error, Text("Products.LabelPrintFailed"));
            }
        };
        closeButton.Click += (_, _) => window.Close();

        var actions = new Border
        {
            Background = Resource<Brush>("Brush.Surface"),
            BorderBrush = Resource<Brush>("Brush.Border"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(14, 10, 14, 10),
            Child = new DockPanel
            {
                LastChildFill = true,
                Children =
                {
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal, Children =
                        {
                            new TextBlock { Text = Text("Products.LabelPrinter"), VerticalAlignment = VerticalAlignment.Center,
                                Foreground = Resource<Brush>("Brush.Muted"), Margin = new Thickness(0, 0, 8, 0) },
                            printerBox,
                            new TextBlock { Text = Text("Products.LabelCopies"), VerticalAlignment = VerticalAlignment.Center,
                                Foreground = Resource<Brush>("Brush.Muted"), Margin = new Thickness(0, 0, 8, 0) },
                            copiesBox,
                            printButton,
                            closeButton
                        }
                    },
                    statusText
                }
            }
        };

        // The grid takes 1.2 shares of the width and the preview one share.
        var split = new Grid();
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(grid, 0);
        var previewScroll = new ScrollViewer
        {
            Content = previewHost, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Background = Resource<Brush>("Brush.Page")
        };
        Grid.SetColumn(previewScroll, 1);
        split.Children.Add(grid);
        split.Children.Add(previewScroll);
        var root = new DockPanel();
        DockPanel.SetDock(actions, Dock.Top);
        root.Children.Add(actions);
        root.Children.Add(split);
        DockPanel.SetDock(feedback, Dock.Top);
        // Inserted at index 1 so the banner docks under the top bar while split remains the last
        // child, which fills the rest of the window.
        root.Children.Insert(1, feedback);
        window.Content = root;

        // Printing stays disabled until serials have loaded.
        printButton.IsEnabled = false;
        // Rows load once the window is shown, so the user sees the window at once while the data
        // arrives.
        window.Loaded += async (_, _) =>
        {
            try
            {
                // The page fetcher maps each available serial to a row carrying its planned sale
                // price.
                var loaded = await GridReadBinding.LoadAsync<SerialLabelRow>(grid,
                    async (query, ct) => (await inventoryApi.SearchAvailableSerialsPageAsync(productId, null, query, ct))
                        .Select(x => new SerialLabelRow(x.Id, x.Imei, x.PlannedSalePrice)), (count, more) =>
                    {
                        statusText.Text = GridReadBinding.CountText(count, more);
                        // Print is enabled only when at least one serial exists.
                        printButton.IsEnabled = count > 0;
                        if (count > 0 && grid.SelectedItem is null)
                        {
                            // Selecting the first row fires SelectionChanged, which draws its
                            // preview.
                            grid.SelectedIndex = 0;
                        }
                        if (count == 0)
                        {
                            FeedbackHost.Show(feedback, AppMessageKind.Info,
                                Text("Products.LabelNoSerials"));
                        }
                    }, ex => FeedbackHost.Show(feedback, AppMessageKind.Error,
                                ApiErrorMapper.FromException(ex, "Products.LoadFailed")),
                    null, () =>
                    {
                        // Clears every check mark and returns true. When any row is checked it
                        // first asks UnsavedChangesGuard, and a refusal returns false and keeps
                        // the checks.
                        if (GetRows().Any(x => x.IsSelected) && !UnsavedChangesGuard.ConfirmDiscard(window))
                        {
                            return false;
                        }
                        foreach (var row in GetRows()) row.IsSelected = false;
                        return true;
                    });
                if (!loaded)
                {
                    // When the paged loader reports false, serials are fetched directly into the
                    // local rows, and the same count, enable, select and empty-list steps are
                    // repeated.
                    var localRows = await inventoryApi.SearchAvailableSerialsAsync(productId, null, 200);
                    foreach (var row in
                        localRows)
                    {
                        rows.Add(new SerialLabelRow(row.Id, row.Imei, row.PlannedSalePrice));
                    }
                    // The count is reported with no further pages, since this direct fetch is not
                    // paged.
                    statusText.Text = GridReadBinding.CountText(rows.Count, false);
                    printButton.IsEnabled = rows.Count > 0;
                    if (rows.Count > 0 && grid.SelectedItem is null)
                    {
                        grid.SelectedIndex = 0;
                    }
                    if (rows.Count == 0)
                    {
                        FeedbackHost.Show(feedback, AppMessageKind.Info,
                            Text("Products.LabelNoSerials"));
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // A newer read cancelled the loader — discard the result.
            }
            catch (Exception ex)
            {
                // Any other failure is mapped to a readable message in the banner; Print stays
                // disabled because the enabling steps were never reached.
                FeedbackHost.Show(feedback, AppMessageKind.Error,
                    ApiErrorMapper.FromException(ex, "Products.LoadFailed"));
            }
        };

        if (modal)
        {
            // Same contract as the single-label window: true only after a successful print closed
            // the dialog.
            return window.ShowDialog() == true && printed;
        }

        window.Show();
        return false;
    }

    /// <summary>
    /// One grid row per available serial; Id, Imei and Price are fixed at creation, and only the
    /// check state changes.
    /// </summary>
    private sealed class SerialLabelRow(long id, string imei, decimal price) : INotifyPropertyChanged
    {
        private bool _isSelected;
        public long Id { get; } = id;
        public string Imei { get; } = imei;
        public decimal Price { get; } = price;

        [GridReadField("PlannedSalePrice")]
        public string PriceDisplay => FormatAmount(Price);
        [GridReadField(null, null)]
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Raises PropertyChanged only on an actual change, so setting the same value from
                // the grid or the clearing loop does not re-notify.
                if (_isSelected == value) return;
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>
    /// Result of the modal print entry points; Cancelled defaults to false, and those methods set
    /// it to the opposite of SentToPrinter.
    /// </summary>
    public sealed record PrintResult(
        string? Path,
        bool SentToPrinter,
        bool PreviewOpened,
        bool Cancelled = false);

    /// <summary>
    /// Hands PrintDialog a fixed number of identical pages, one per copy.
    /// </summary>
    private sealed class LabelPaginator : DocumentPaginator
    {
        private readonly Func<Visual> _makeVisual;
        private readonly int _count;
        private Size _pageSize;

        public LabelPaginator(Func<Visual> makeVisual, int count, Size pageSize)
        {
            _makeVisual = makeVisual;
            _count = count;
            _pageSize = pageSize;
        }

        /// <summary>
        /// The page count is known up front, so the dialog never waits for pagination.
        /// </summary>
        public override bool IsPageCountValid => true;
        public override int PageCount => _count;
        /// <summary>
        /// The setter is required by DocumentPaginator; it only replaces the stored size.
        /// </summary>
        public override Size PageSize { get => _pageSize; set => _pageSize = value; }
        public override IDocumentPaginatorSource? Source => null;

        /// <summary>
        /// Ignores pageNumber and calls the factory for every page, so each copy gets its own
        /// visual; bleed and content boxes are the whole page.
        /// </summary>
        public override DocumentPage GetPage(int pageNumber)
        {
            var bounds = new Rect(_pageSize);
            return new DocumentPage(_makeVisual(), _pageSize, bounds, bounds);
        }
    }

    // Label dimensions in device-independent units, with the label's typography.
    private sealed record LabelSpec(
        double Width,
        double Height,
        double PriceFont,
        double NameFont,
        double CodeFont,
        double BarcodeHeight,
        int NameCharsPerLine,
        int NameLineCount)
    {
        // Converts millimetres to 1/96-inch device-independent units.
        private static double Mm(double value) => value * 96.0 / 25.4;

        /// <summary>
        /// The preset checks compare the raw string exactly, so only "40x30" and "80x50" in that
        /// exact form receive the preset typography.
        /// </summary>
        public static LabelSpec For(string? size)
        {
            // Named presets keep hand-picked typography.
            if (size == "40x30")
            {
                return new LabelSpec(Mm(40), Mm(30), 20, 11, 8, 31, 21, 2);
            }
            if (size == "80x50")
            {
                return new LabelSpec(Mm(80), Mm(50), 37, 19, 13, 58, 32, 2);
            }

            // A 58x40 label (including the default when the size field is empty or
            // does not parse) keeps its hand-tuned typography; every other size is
            // derived from its own dimensions.
            if (!TryParseSize(size, out var width, out var height))
            {
                width = 58;
                height = 40;
            }

            // Any unparsable or out-of-range size, as well as an explicit 58x40, returns these
            // fixed values.
            if (width == 58 && height == 40)
            {
                return new LabelSpec(Mm(58), Mm(40), 30, 15, 10, 42, 27, 2);
            }

            // Derived from the size in millimetres. For 50x30 this gives fonts 22.5, 11.25 and
            // 7.5. The bar height becomes Mm(8.4), about 31.75, clamped between about 22.68 and
            // 45.35. That leaves 24 characters per name line and two lines.
            return new LabelSpec(
                Mm(width), Mm(height),
                Math.Clamp(height * 0.75, 14, 42),
                Math.Clamp(height * 0.375, 8, 22),
                Math.Clamp(height * 0.25, 7, 16),
                Math.Clamp(Mm(height * 0.28), Math.Min(24, Mm(height) * 0.2), Mm(height) * 0.4),
                Math.Clamp((int)Math.Round(width * 0.48), 18, 48),
                2);
        }

        // Parses "WxH"; false if the string is empty, malformed or out of a sane 20-120 x 10-80 mm range.
        private static bool TryParseSize(string? size, out int widthMm, out int heightMm)
        {
            // Outputs are zeroed first; after a failed parse For replaces them with 58 and 40.
            widthMm = 0;
            heightMm = 0;

            if (string.IsNullOrWhiteSpace(size))
            {
                return false;
            }

            // Lower-casing accepts "58X40", and TrimEntries accepts "58 x 40". NumberStyles.None
            // rejects signs and decimals, and a third part such as "58x40x1" fails the two-part
            // check.
            var parts = size.Trim().ToLowerInvariant().Split('x', StringSplitOptions.TrimEntries);
            return parts.Length == 2
                && int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out widthMm)
                && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out heightMm)
                && widthMm is >= 20 and <= 120
                && heightMm is >= 10 and <= 80;
        }

        // Media size is the whole label.
        public System.Printing.PageMediaSize ToPageMediaSize()
            => new(Width, Height);
    }
}
