/*
 * Builds a complete PDF 1.4 file in memory that holds one page per label copy, with each page
 * showing the product's price, name, barcode bars and barcode text. Create writes the objects in
 * ascending id order and records each start offset, so the cross-reference table can list the
 * offsets in that same order. BuildContent turns layout boxes given in millimetres into PDF points
 * and emits text and filled-rectangle drawing operators. Font sizes are chosen by shrinking until
 * an estimated Helvetica width fits the box. Only ASCII bytes are written, so text is reduced to
 * printable ASCII before drawing.
 */
using System.Globalization;
using System.Text;
using GarviLio.Pro.Core.Products;

namespace GarviLio.Pro.Api.Products;

/// <summary>
/// Dependency-light vector PDF writer for product labels.
/// </summary>
internal static class ProductLabelPdfWriter
{
    /// <summary>
    /// Object ids are laid out as catalog 1, page tree 2, then the pages, the two fonts and the
    /// content streams. For example, copies = 2 gives pages 3 and 4, fonts 5 and 6, and contents 7
    /// and 8, so countObject is 8 and the xref /Size is 9.
    /// </summary>
    public static byte[] Create(ProductLabelRow product, ProductLabelSettingsRow settings, int copies)
    {
        var spec = LabelSpec.For(settings.LabelSize);
        // A request for 0 copies prints one page, and a request for 500 prints 100.
        var labelCopies = Math.Clamp(copies, 1, 100);
        using var stream = new MemoryStream();
        using var writer = new StreamWriter(stream, Encoding.ASCII, leaveOpen: true) { NewLine = "\n" };
        // The leading 0 fills the slot of free object 0, so offsets[id] is the byte position of
        // object id once objects are written in id order.
        var offsets = new List<long> { 0 };
        var firstPageObject = 3;
        var fontObject = firstPageObject + labelCopies;
        var boldFontObject = fontObject + 1;
        var firstContentObject = boldFontObject + 1;
        var countObject = firstContentObject + labelCopies - 1;

        writer.Write("%PDF-1.4\n% GarviLio PRO labels\n");
        // The header must be flushed so that stream.Position includes it before the first offset
        // is recorded.
        writer.Flush();
        WriteObject(writer, stream, offsets, 1, "<< /Type /Catalog /Pages 2 0 R >>");
        WriteObject(
            writer,
            stream,
            offsets,
            2,
            $"<< /Type /Pages /Kids [{string.Join(" ", Enumerable.Range(firstPageObject, labelCopies).Select(id => $"{id} 0 R"))}] /Count {labelCopies} >>");

        for (var index = 0; index < labelCopies; index++)
        {
            WriteObject(
                writer,
                stream,
                offsets,
                firstPageObject + index,
                $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {spec.Width} {spec.Height}] " +
                $"/Resources << /Font << /F1 {fontObject} 0 R /F2 {boldFontObject} 0 R >> >> /Contents {firstContentObject + index} 0 R >>");
        }

        WriteObject(writer, stream, offsets, fontObject, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>");
        WriteObject(writer, stream, offsets, boldFontObject, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold >>");
        // Every copy gets its own content stream, but each is built from the same inputs and
        // therefore draws the same label.
        for (var index = 0; index < labelCopies; index++)
        {
            WriteStreamObject(
                writer,
                stream,
                offsets,
                firstContentObject + index,
                Encoding.ASCII.GetBytes(BuildContent(product, settings, spec)));
        }

        var xrefPosition = stream.Position;
        writer.Write("xref\n0 ");
        writer.Write((countObject + 1).ToString(CultureInfo.InvariantCulture));
        writer.Write("\n0000000000 65535 f \n");
        // Each entry is exactly 20 bytes (10-digit offset, generation, "n", and a space plus
        // newline), as the xref format requires.
        foreach (var offset in offsets.Skip(1))
        {
            writer.Write(offset.ToString("0000000000", CultureInfo.InvariantCulture) + " 00000 n \n");
        }

        writer.Write("trailer\n<< /Size ");
        writer.Write((countObject + 1).ToString(CultureInfo.InvariantCulture));
        writer.Write(" /Root 1 0 R >>\nstartxref\n");
        writer.Write(xrefPosition.ToString(CultureInfo.InvariantCulture));
        writer.Write("\n%%EOF\n");
        writer.Flush();
        return stream.ToArray();
    }

    private static string BuildContent(ProductLabelRow product, ProductLabelSettingsRow settings, LabelSpec spec)
    {
        // A null PrimaryBarcode falls back to the SKU, and the same string is used for both the
        // bars and the printed code text.
        var barcode = product.PrimaryBarcode ?? product.Sku;
        var symbology = ResolveSymbology(settings.BarcodeSymbology, barcode);
        var bars = symbology == "ean13"
            ? Ean13Barcode.Encode(barcode)
            : Code128Barcode.EncodeAuto(barcode);
        // For Code 128 the symbol width is the right edge of the last bar plus a 10-unit quiet
        // zone on each side. That matches the +10 shift applied to every bar below.
        var codeWidth = symbology == "ean13"
            ? 113
            : bars.Max(x => x.X + x.Width) + (2 * 10);
        ProductLabelLayout.TryParseSizeMm(settings.LabelSize, out var widthMm, out var heightMm);
        var placed = ProductLabelLayout.Resolve(
            widthMm,
            heightMm,
            ProductLabelLayout.Deserialize(settings.LayoutJson));
        // Points per millimetre. A 58 mm label that is 164 pt wide gives about 2.83.
        var scale = spec.Width / (decimal)widthMm;
        var commands = new StringBuilder();
        // The whole page is filled with white inside q/Q, so the fill colour does not carry over
        // into later drawing.
        commands.AppendLine("q 1 1 1 rg 0 0 " + spec.Width + " " + spec.Height + " re f Q");

        if (settings.ShowSalePrice)
        {
            var price = Box(placed, LabelElementKind.Price, scale, spec.Height);
            var priceText = FormatAmount(product.SalePrice);
            // The price is sized to its box and then centred vertically, since the text baseline
            // is placed at bottom + (H − font) / 2.
            var priceFont = FitBox(priceText, price.H, price.W);
            TextFit(
                commands,
                "/F2",
                priceFont,
                price.Left,
                price.Bottom + ((price.H - priceFont) / 2),
                price.W,
                priceText,
                TextAlign.Center);
        }

        if (settings.ShowProductName)
        {
            var name = Box(placed, LabelElementKind.Name, scale, spec.Height);
            var nameText = ToPdfAscii(product.Name);
            // The font is sized to half the box height so that two lines can fit. The line length
            // in characters assumes an average glyph width of 0.55 em.
            var nameFont = FitBox(nameText, name.H / 2, name.W);
            var nameChars = Math.Max(1, (int)(name.W / (nameFont * 0.55M)));
            // Lines are placed from the top down, 1.15 × font apart. Wrapping stops after two
            // lines, or earlier once a baseline would fall below the box.
            var lineY = name.Top - nameFont;
            foreach (var line in WrapWords(nameText, nameChars).Take(2))
            {
                if (lineY < name.Bottom) break;
                TextFit(commands, "/F2", nameFont, name.Left, lineY, name.W, line, TextAlign.Center);
                lineY -= nameFont * 1.15M;
            }
        }

        var box = Box(placed, LabelElementKind.Barcode, scale, spec.Height);
        var barScale = box.W / codeWidth;
        commands.AppendLine("q 0 0 0 rg");
        foreach (var bar in bars)
        {
            var x = box.Left + ((bar.X + 10) * barScale);
            // Bars thinner than 0.35 pt are widened to that minimum, so a narrow module still
            // shows up at small scales.
            var width = Math.Max(0.35M, bar.Width * barScale);
            commands.Append(C(x)).Append(' ').Append(C(box.Bottom)).Append(' ')
                .Append(C(width)).Append(' ').Append(C(box.H)).AppendLine(" re f");
        }
        commands.AppendLine("Q");

        if (settings.ShowBarcodeText)
        {
            var code = Box(placed, LabelElementKind.Code, scale, spec.Height);
            var codeFont = FitBox(barcode, code.H, code.W);
            TextFit(
                commands,
                "/F1",
                codeFont,
                code.Left,
                code.Bottom + ((code.H - codeFont) / 2),
                code.W,
                barcode,
                TextAlign.Center);
        }

        return commands.ToString();
    }

    /// <summary>Bottom-left PDF box for abstract user content units.</summary>
    private static PdfBox Box(
        IReadOnlyList<PlacedLabelElement> placed,
        LabelElementKind kind,
        decimal unitsPerMm,
        int heightPts)
    {
        var element = ProductLabelLayout.Get(placed, kind);
        var width = (decimal)element.WMm * unitsPerMm;
        var height = (decimal)element.HMm * unitsPerMm;
        var top = heightPts - ((decimal)element.YMm * unitsPerMm);
        return new PdfBox((decimal)element.XMm * unitsPerMm, width, height, top, top - height);
    }

    /// <summary>
    /// The font is capped at 80% of the box height and clamped to 5–72 before the width check. A 20
    /// pt box gives 16, a 3 pt box gives 5 and a 100 pt box gives 72.
    /// </summary>
    private static int FitBox(string text, decimal maxFontHeight, decimal maxWidth)
    {
        var heightCap = Math.Clamp((int)(maxFontHeight * 0.8M), 5, 72);
        return FitFontSize(text, heightCap, maxWidth);
    }

    /// <summary>
    /// An explicit "ean13" setting with a barcode that fails the EAN-13 check throws. "auto"
    /// silently falls back to Code 128 instead.
    /// </summary>
    private static string ResolveSymbology(string configured, string barcode) => configured switch
    {
        "ean13" when Ean13Barcode.IsValid(barcode) => "ean13",
        "ean13" => throw new InvalidOperationException("invalid_product_barcode"),
        "auto" when Ean13Barcode.IsValid(barcode) => "ean13",
        _ => "code128",
    };

    /// <summary>
    /// Each call opens its own BT/ET block, so Td positions from the page origin rather than from
    /// the previous text.
    /// </summary>
    private static void Text(StringBuilder builder, string font, decimal x, decimal y, string text)
    {
        builder.AppendLine("BT");
        builder.AppendLine(font);
        builder.Append(C(x)).Append(' ').Append(C(y)).AppendLine(" Td");
        builder.Append('(').Append(Escape(text)).AppendLine(") Tj");
        builder.AppendLine("ET");
    }

    /// <summary>
    /// Centring relies on the estimated width. When the text is wider than maxWidth, the offset is
    /// clamped to zero and the text starts at the left edge.
    /// </summary>
    private static void TextFit(
        StringBuilder builder,
        string fontName,
        int fontSize,
        decimal x,
        decimal y,
        decimal maxWidth,
        string text,
        TextAlign align)
    {
        var fitted = FitFontSize(text, fontSize, maxWidth);
        var estimatedWidth = EstimateTextWidth(text, fitted);
        var drawX = align == TextAlign.Center
            ? x + Math.Max(0m, (maxWidth - estimatedWidth) / 2m)
            : x;
        Text(builder, $"{fontName} {fitted} Tf", drawX, y, text);
    }

    private static void WriteObject(StreamWriter writer, MemoryStream stream, List<long> offsets, int id, string body)
    {
        offsets.Add(stream.Position);
        writer.Write(id.ToString(CultureInfo.InvariantCulture));
        writer.Write(" 0 obj\n");
        writer.Write(body);
        writer.Write("\nendobj\n");
        writer.Flush();
    }

    /// <summary>
    /// The writer is flushed before the raw bytes go straight into the stream, so the dictionary
    /// text and the data appear in order. /Length counts exactly those bytes.
    /// </summary>
    private static void WriteStreamObject(StreamWriter writer, MemoryStream stream, List<long> offsets, int id, byte[] bytes)
    {
        offsets.Add(stream.Position);
        writer.Write(id.ToString(CultureInfo.InvariantCulture));
        writer.Write(" 0 obj\n<< /Length ");
        writer.Write(bytes.Length.ToString(CultureInfo.InvariantCulture));
        writer.Write(" >>\nstream\n");
        writer.Flush();
        stream.Write(bytes);
        writer.Write("\nendstream\nendobj\n");
        writer.Flush();
    }

    /// <summary>
    /// Splits the text into fixed-size chunks. For example, "ABCDEFG" with width 3 yields "ABC",
    /// "DEF", "G".
    /// </summary>
    private static IEnumerable<string> Wrap(string text, int width)
    {
        for (var index = 0; index < text.Length; index += width)
        {
            yield return text.Substring(index, Math.Min(width, text.Length - index));
        }
    }

    /// <summary>
    /// Greedy word wrap. For "Lait entier 1L" with width 10, "Lait entier" would be 11 characters,
    /// so "Lait" is yielded, then "entier 1L". A word longer than width first flushes the pending
    /// line and is then split by Wrap.
    /// </summary>
    private static IEnumerable<string> WrapWords(string text, int width)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            yield break;
        }

        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var line = "";
        foreach (var word in words)
        {
            if (word.Length > width)
            {
                if (line.Length > 0)
                {
                    yield return line;
                    line = "";
                }

                foreach (var part in Wrap(word, width))
                {
                    yield return part;
                }
                continue;
            }

            var candidate = line.Length == 0 ? word : line + " " + word;
            if (candidate.Length <= width)
            {
                line = candidate;
            }
            else
            {
                yield return line;
                line = word;
            }
        }

        if (line.Length > 0)
        {
            yield return line;
        }
    }

    /// <summary>
    /// The size shrinks one point at a time and never goes below 5. At that floor the text may
    /// still be wider than maxWidth.
    /// </summary>
    private static int FitFontSize(string text, int requested, decimal maxWidth)
    {
        var size = requested;
        while (size > 5 && EstimateTextWidth(text, size) > maxWidth)
        {
            size--;
        }
        return size;
    }

    /// <summary>
    /// Approximate Helvetica advance widths in em per character. For example, "12,50" is 4 × 0.58 +
    /// 0.24 = 2.56 em, or 25.6 pt at size 10.
    /// </summary>
    private static decimal EstimateTextWidth(string text, int fontSize)
    {
        var units = text.Sum(character => character switch
        {
            >= 'a' and <= 'z' => 0.54M,
            >= 'A' and <= 'Z' => 0.68M,
            >= '0' and <= '9' => 0.58M,
            ' ' => 0.32M,
            ',' or '.' => 0.24M,
            _ => 0.58M,
        });
        return units * fontSize;
    }

    /// <summary>
    /// French grouping separators are non-breaking spaces, which ASCII encoding would turn into
    /// '?', so they are replaced with plain spaces. For example, 1234.5 becomes "1 234,50 DA".
    /// </summary>
    private static string FormatAmount(decimal value) =>
        value.ToString("#,0.00", CultureInfo.GetCultureInfo("fr-FR"))
            .Replace('\u00A0', ' ')
            .Replace('\u202F', ' ') + " DA";

    /// <summary>
    /// Backslashes are escaped first, so the backslashes added before parentheses are not doubled
    /// again.
    /// </summary>
    private static string Escape(string text) =>
        text.Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("(", "\\(", StringComparison.Ordinal)
            .Replace(")", "\\)", StringComparison.Ordinal);

    /// <summary>
    /// Canonical decomposition splits accented letters into a base letter and a combining mark, and
    /// the marks are dropped, so "é" becomes "e". Any other character outside printable ASCII
    /// becomes '?'.
    /// </summary>
    private static string ToPdfAscii(string text)
    {
        var decomposed = text.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(decomposed.Length);
        foreach (var character in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }
            builder.Append(character >= ' ' && character <= '~' ? character : '?');
        }
        return builder.ToString();
    }

    /// <summary>
    /// The invariant culture keeps '.' as the decimal separator in PDF numbers, and at most three
    /// decimals are written.
    /// </summary>
    private static string C(decimal value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    private sealed record LabelSpec(
        int Width,
        int Height,
        int PriceFont,
        int NameFont,
        int CodeFont,
        int BarcodeHeight,
        int NameCharsPerLine,
        int NameLineCount)
    {
        /// <summary>
        /// "40x30", "80x50" and "58x40" use fixed point geometry. Any other parsed size is derived
        /// from its millimetres, and an unparseable size falls back to ProductLabelSize.Default.
        /// </summary>
        public static LabelSpec For(string size)
        {
            if (size == "40x30")
            {
                return new LabelSpec(113, 85, 17, 9, 6, 24, 21, 2);
            }
            if (size == "80x50")
            {
                return new LabelSpec(227, 142, 31, 16, 10, 40, 33, 2);
            }
            if (!ProductLabelSize.TryParse(size, out var option))
            {
                option = ProductLabelSize.Default;
            }
            if (option.Code == "58x40")
            {
                // 58 × 40 mm geometry for all existing saved defaults.
                return new LabelSpec(164, 113, 25, 13, 8, 32, 27, 2);
            }

            // For a 100 × 60 mm label this gives 283 × 170 pt. Price 37 is clamped to 34, name 20
            // is clamped to 18, code is 12, bars is 48 (within 20..56) and chars is 48.
            var width = Points(option.WidthMm);
            var height = Points(option.HeightMm);
            var price = Math.Clamp((int)Math.Round(option.HeightMm * 0.62M), 12, 34);
            var name = Math.Clamp((int)Math.Round(option.HeightMm * 0.33M), 7, 18);
            var code = Math.Clamp((int)Math.Round(option.HeightMm * 0.20M), 6, 12);
            var bars = Math.Clamp((int)Math.Round(option.HeightMm * 0.8M), 20, Math.Max(20, height / 3));
            var chars = Math.Clamp((int)Math.Round(option.WidthMm * 0.48M), 18, 48);
            return new LabelSpec(width, height, price, name, code, bars, chars, 2);
        }

        /// <summary>
        /// 72 points per inch divided by 25.4 mm per inch, rounded to whole points.
        /// </summary>
        private static int Points(int millimeters)
            => (int)Math.Round(millimeters * 72M / 25.4M);
    }

    /// <summary>
    /// All values are in points from the page's bottom-left corner, and Bottom is Top − H.
    /// </summary>
    private readonly record struct PdfBox(decimal Left, decimal W, decimal H, decimal Top, decimal Bottom);

    private enum TextAlign { Left, Center }

}
