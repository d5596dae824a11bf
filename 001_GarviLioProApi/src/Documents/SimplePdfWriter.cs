/*
 * Builds a small PDF 1.4 file in memory from plain text lines, with an accent-coloured bar, a bold
 * first line and a "Page n / m" footer on each page. Create gets page geometry from
 * PdfPageSpec.ForPaper and converts each line to ASCII and hard-wraps it. It then either splits
 * the lines into fixed-size 595 by 842 point pages or keeps them all on one ticket page whose
 * height grows with the content. Objects are written in ascending id order, and each one's byte
 * offset is recorded so the xref table can list them by position at the end.
 */
using System.Globalization;
using System.Text;

namespace GarviLio.Pro.Api.Documents;

internal static class SimplePdfWriter
{
    public static byte[] Create(IReadOnlyCollection<string> sourceLines, string accentColor, string paperKind)
    {
        var page = PdfPageSpec.ForPaper(paperKind);
        // Wrapping happens before paging, so LinesPerPage counts wrapped lines. An empty source
        // line still yields one empty line.
        var wrappedLines = sourceLines
            .SelectMany(x => Wrap(x, page.WrapWidth))
            .ToArray();
        // For pages, 120 wrapped lines at 54 per page give pages of 54, 54 and 12. DefaultIfEmpty
        // keeps at least one page when there is no text. Tickets always get exactly one page, even
        // if it is empty.
        var wrapped = page.IsTicket
            ? new[] { wrappedLines }
            : wrappedLines
                .Chunk(page.LinesPerPage)
                .Select(x => x.ToArray())
                .DefaultIfEmpty(Array.Empty<string>())
                .ToArray();
        // Only ticket specs change here; each page's height is fitted to its own line count.
        var pageSpecs = wrapped.Select(x => page.WithContentLineCount(x.Length)).ToArray();

        using var stream = new MemoryStream();
        // ASCII makes the byte count equal the character count. ToPdfAscii keeps the text within
        // that range.
        using var writer = new StreamWriter(stream, Encoding.ASCII, leaveOpen: true) { NewLine = "\n" };
        // The leading 0 stands for object 0. It is skipped when the xref is written, because the
        // free entry is written literally.
        var offsets = new List<long> { 0 };
        var pageTotal = wrapped.Length;
        // With 2 pages the ids are: pages 3 and 4, fonts 5 and 6, contents 7 and 8. That gives
        // maxId 8 and /Size 9.
        var firstPageId = 3;
        var fontRegular = firstPageId + pageTotal;
        var fontBold = fontRegular + 1;
        var firstContentId = fontBold + 1;
        var maxId = firstContentId + pageTotal - 1;

        writer.Write("%PDF-1.4\n");
        writer.Write("% GarviLio PRO\n");
        // StreamWriter buffers its output, so it must be flushed before stream.Position is read as
        // an object offset.
        writer.Flush();

        WriteObject(writer, stream, offsets, 1, "<< /Type /Catalog /Pages 2 0 R >>");
        WriteObject(writer, stream, offsets, 2, $"<< /Type /Pages /Kids [{string.Join(" ", Enumerable.Range(firstPageId, pageTotal).Select(id => $"{id} 0 R"))}] /Count {pageTotal} >>");
        for (var i = 0; i < pageTotal; i++)
        {
            var pageId = firstPageId + i;
            var contentId = firstContentId + i;
            var pageSpec = pageSpecs[i];
            WriteObject(writer, stream, offsets, pageId, $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {pageSpec.Width} {pageSpec.Height}] /Resources << /Font << /F1 {fontRegular} 0 R /F2 {fontBold} 0 R >> >> /Contents {contentId} 0 R >>");
        }

        WriteObject(writer, stream, offsets, fontRegular, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>");
        WriteObject(writer, stream, offsets, fontBold, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold >>");
        for (var i = 0; i < pageTotal; i++)
        {
            var content = BuildContent(wrapped[i], accentColor, pageSpecs[i], i + 1, pageTotal);
            var bytes = Encoding.ASCII.GetBytes(content);
            WriteStreamObject(writer, stream, offsets, firstContentId + i, bytes);
        }

        // WriteStreamObject flushed last, so Position is the true start of the xref.
        var xrefOffset = stream.Position;
        writer.Write("xref\n");
        writer.Write("0 ");
        writer.Write((maxId + 1).ToString(CultureInfo.InvariantCulture));
        writer.Write('\n');
        // Each xref entry is exactly 20 bytes, including the trailing space and newline.
        writer.Write("0000000000 65535 f \n");
        foreach (var offset in offsets.Skip(1))
        {
            writer.Write(offset.ToString("0000000000", CultureInfo.InvariantCulture) + " 00000 n \n");
        }
        writer.Write("trailer\n");
        writer.Write("<< /Size ");
        writer.Write((maxId + 1).ToString(CultureInfo.InvariantCulture));
        writer.Write(" /Root 1 0 R >>\n");
        writer.Write("startxref\n");
        writer.Write(xrefOffset.ToString(CultureInfo.InvariantCulture));
        writer.Write("\n%%EOF\n");
        writer.Flush();

        return stream.ToArray();
    }

    private static void WriteObject(StreamWriter writer, MemoryStream stream, List<long> offsets, int id, string body)
    {
        // This relies on the writer having been flushed by the previous write.
        offsets.Add(stream.Position);
        writer.Write(id.ToString(CultureInfo.InvariantCulture));
        writer.Write(" 0 obj\n");
        writer.Write(body);
        writer.Write("\nendobj\n");
        writer.Flush();
    }

    private static void WriteStreamObject(StreamWriter writer, MemoryStream stream, List<long> offsets, int id, byte[] bytes)
    {
        offsets.Add(stream.Position);
        writer.Write(id.ToString(CultureInfo.InvariantCulture));
        writer.Write(" 0 obj\n");
        writer.Write("<< /Length ");
        writer.Write(bytes.Length.ToString(CultureInfo.InvariantCulture));
        writer.Write(" >>\nstream\n");
        // The flush puts the dictionary bytes ahead of the raw stream bytes. /Length counts only
        // those raw bytes, not the newline that follows them.
        writer.Flush();
        stream.Write(bytes);
        writer.Write("\nendstream\nendobj\n");
        writer.Flush();
    }

    private static string BuildContent(IReadOnlyCollection<string> lines, string accentColor, PdfPageSpec page, int pageNumber, int pageCount)
    {
        // The accent fill sits inside q/Q, so the rg colour does not carry over into the text,
        // which then draws in the default black.
        var (r, g, b) = ParseColor(accentColor);
        var content = new StringBuilder();
        content.AppendLine("q");
        content.Append(C(r)).Append(' ').Append(C(g)).Append(' ').Append(C(b)).AppendLine(" rg");
        // On the A4 spec the bar is x 40, y 842-72+10=780, width 515 and height 8.
        content.Append(page.MarginLeft.ToString(CultureInfo.InvariantCulture)).Append(' ').Append((page.Height - page.MarginTop + 10).ToString(CultureInfo.InvariantCulture)).Append(' ').Append((page.Width - page.MarginLeft - page.MarginRight).ToString(CultureInfo.InvariantCulture)).Append(" 8 re f\n");
        content.AppendLine("Q");
        content.AppendLine("BT");
        content.AppendLine(page.FontHeader);
        // On A4 the first baseline is y 762. Later Td moves are relative, stepping down by
        // LineHeight each time.
        content.Append(page.MarginLeft.ToString(CultureInfo.InvariantCulture)).Append(' ').Append((page.Height - page.MarginTop - 8).ToString(CultureInfo.InvariantCulture)).AppendLine(" Td");
        var firstLine = true;
        foreach (var line in lines)
        {
            if (!firstLine)
            {
                content.Append("0 -").Append(page.LineHeight.ToString(CultureInfo.InvariantCulture)).AppendLine(" Td");
            }
            content.Append('(').Append(Escape(line)).AppendLine(") Tj");
            // The body font is selected only after the first Tj, so line one uses the bold header
            // font and every later line uses the body font.
            content.AppendLine(page.FontBody);
            firstLine = false;
        }
        content.AppendLine("ET");
        content.AppendLine("BT");
        content.AppendLine(page.FontFooter);
        // A new BT resets the text position, so y 28 is measured from the page bottom.
        content.Append(page.MarginLeft.ToString(CultureInfo.InvariantCulture)).Append(" 28 Td (Page ").Append(pageNumber.ToString(CultureInfo.InvariantCulture)).Append(" / ").Append(pageCount.ToString(CultureInfo.InvariantCulture)).AppendLine(") Tj");
        content.AppendLine("ET");
        return content.ToString();
    }

    /// <summary>
    /// The cut falls every width characters with no regard for words. At width 35, an 80-character
    /// line gives pieces of 35, 35 and 10. Length is measured after ASCII conversion.
    /// </summary>
    private static IEnumerable<string> Wrap(string line, int width)
    {
        var normalized = ToPdfAscii(line);
        if (normalized.Length <= width)
        {
            yield return normalized;
            yield break;
        }

        var index = 0;
        while (index < normalized.Length)
        {
            yield return normalized.Substring(index, Math.Min(width, normalized.Length - index));
            index += width;
        }
    }

    /// <summary>
    /// Backslashes are escaped first so the ones added before parentheses are not doubled.
    /// </summary>
    private static string Escape(string text)
        => text.Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("(", "\\(", StringComparison.Ordinal)
            .Replace(")", "\\)", StringComparison.Ordinal);

    private static string ToPdfAscii(string text)
    {
        // FormD splits accented letters into a base letter plus combining marks, which are then
        // dropped, so "é" becomes "e". Anything else outside 32–126, tabs included, becomes '?'.
        var normalized = text.Normalize(NormalizationForm.FormD);
        var filtered = new StringBuilder(normalized.Length);
        foreach (var ch in normalized)
        {
            var category = CharUnicodeInfo.GetUnicodeCategory(ch);
            if (category == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            filtered.Append(ch >= 32 && ch <= 126 ? ch : '?');
        }

        return filtered.ToString();
    }

    private static (decimal R, decimal G, decimal B) ParseColor(string color)
    {
        // Only "#RRGGBB" is parsed, and a seven-character value with non-hex digits makes
        // int.Parse throw. "#FF8000" gives 1, 0.502 and 0 once C formats it.
        if (color.Length == 7 && color[0] == '#')
        {
            var r = int.Parse(color.Substring(1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture) / 255m;
            var g = int.Parse(color.Substring(3, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture) / 255m;
            var b = int.Parse(color.Substring(5, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture) / 255m;
            return (r, g, b);
        }

        // This default colour is used for any value that is not in the "#RRGGBB" form.
        return (0.12m, 0.31m, 0.47m);
    }

    /// <summary>
    /// At most three decimals are kept, and the invariant culture guarantees '.' as the separator
    /// that PDF requires.
    /// </summary>
    private static string C(decimal value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    private sealed record PdfPageSpec(
        int Width,
        int Height,
        int MarginLeft,
        int MarginRight,
        int MarginTop,
        int LineHeight,
        int WrapWidth,
        int LinesPerPage,
        string FontHeader,
        string FontBody,
        string FontFooter,
        bool IsTicket)
    {
        /// <summary>
        /// For a ticket with 20 lines: 36+18+220+24=298, so the height is 298. With 5 lines the
        /// result is 133, which is raised to the 270 minimum. Zero lines count as one.
        /// </summary>
        public PdfPageSpec WithContentLineCount(int lineCount)
        {
            if (!IsTicket)
            {
                return this;
            }

            var usedHeight = MarginTop + 18 + (Math.Max(1, lineCount) * LineHeight) + 24;
            return this with { Height = Math.Max(270, usedHeight) };
        }

        /// <summary>
        /// Every value other than "ticket_80", null included, gets the A4-sized spec.
        /// </summary>
        public static PdfPageSpec ForPaper(string paperKind)
        {
            if (paperKind == "ticket_80")
            {
                return new PdfPageSpec(
                    Width: 226,
                    Height: 270,
                    MarginLeft: 14,
                    MarginRight: 12,
                    MarginTop: 36,
                    LineHeight: 11,
                    WrapWidth: 35,
                    LinesPerPage: 240,
                    FontHeader: "/F2 9 Tf",
                    FontBody: "/F1 7 Tf",
                    FontFooter: "/F1 6 Tf",
                    IsTicket: true);
            }

            return new PdfPageSpec(
                Width: 595,
                Height: 842,
                MarginLeft: 40,
                MarginRight: 40,
                MarginTop: 72,
                LineHeight: 13,
                WrapWidth: 104,
                LinesPerPage: 54,
                FontHeader: "/F2 15 Tf",
                FontBody: "/F1 9 Tf",
                FontFooter: "/F1 8 Tf",
                IsTicket: false);
        }
    }
}
