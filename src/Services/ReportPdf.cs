/*
 * Renders a tabular report request into a PDF byte array with PdfSharp, using Arial read from the
 * system fonts folder. Build first normalizes the title, columns, rows and totals through Clean,
 * then sizes each column from measured text. It splits the rows into equal page-sized chunks,
 * redraws the title, notes and header row on every page, and draws totals only on the last page.
 * Fit and Wrap shorten text to measured widths with an ellipsis, and LooksNumber chooses right
 * alignment for numeric-looking cells. FileName builds a download name from a title in the same
 * cleaned form.
 */
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace MobileDeviceManager.Services;

internal static class ReportPdf
{
    /// <summary>
    /// Every family name resolves to Arial, and the face name returned here is the key GetFont
    /// later receives, so both methods must agree on "arial" and "arialbd".
    /// </summary>
    private sealed class ArialResolver : IFontResolver
    {
        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            var bold = Path.Combine(FontFolder(), "arialbd.ttf");
            var useBold = isBold && File.Exists(bold);
            // If bold is requested but arialbd.ttf is absent, the regular face is returned with
            // the simulate-bold flag set. Italic is always simulated because no italic file is
            // looked up.
            return new(useBold ? "arialbd" : "arial", isBold && !useBold, isItalic);
        }

        public byte[] GetFont(string faceName)
        {
            var name = faceName == "arialbd" ? "arialbd.ttf" : "arial.ttf";
            var path = Path.Combine(FontFolder(), name);
            // Only the Fonts special folder is searched, so a missing file fails the whole export
            // instead of falling back to another font.
            if (!File.Exists(path)) throw new InvalidOperationException("Липсва шрифт Arial за PDF.");
            return File.ReadAllBytes(path);
        }
        private static string FontFolder() => Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
    }

    static ReportPdf()
    {
        // The ??= keeps any resolver already installed globally. The static constructor runs
        // before Build first creates an XFont, so font resolution is in place by then.
        GlobalFontSettings.FontResolver ??= new ArialResolver();
    }

    /// <summary>
    /// MaxCell caps every string in Clean, and MaxColumns also serves as the 60-character limit on
    /// the name stem in FileName.
    /// </summary>
    private const int MaxRows = 5000, MaxColumns = 60, MaxCell = 500;

    internal sealed class Request
    {
        public string? Title { get; set; }
        public string? Note { get; set; }
        public List<string>? Columns { get; set; }
        public List<List<string>>? Rows { get; set; }
        public List<string>? Totals { get; set; }
    }

    public static byte[] Build(Request body)
    {
        if (body?.Columns == null || body.Columns.Count == 0) throw new InvalidOperationException("Няма колони за експорт.");
        if (body.Columns.Count > MaxColumns) throw new InvalidOperationException("Твърде много колони за PDF.");
        // Null Rows counts as an empty table, which still produces one page with only the header.
        var rowsIn = body.Rows ?? [];
        if (rowsIn.Count > MaxRows) throw new InvalidOperationException($"PDF е до {MaxRows} реда.");
        var columns = body.Columns.Select(Clean).ToList();
        var rows = rowsIn.Select(row =>
        {
            var values = new string[columns.Count];
            // Rows shorter than the header are padded with empty cells and longer ones are cut,
            // while a null row becomes all empty, so every row can be indexed by column.
            for (var i = 0; i < values.Length; i++) values[i] = row != null && i < row.Count ? Clean(row[i]) : "";
            return values;
        }).ToList();
        string[]? totals = null;
        // An empty Totals list is treated like null, so no totals row is drawn and no slot is
        // reserved for it.
        if (body.Totals is { Count: > 0 })
        {
            totals = new string[columns.Count];
            for (var i = 0; i < totals.Length; i++) totals[i] = i < body.Totals.Count ? Clean(body.Totals[i]) : "";
        }

        var titleFont = new XFont("Arial", 14, XFontStyleEx.Bold);
        var metaFont = new XFont("Arial", 8);
        var headerFont = new XFont("Arial", 8, XFontStyleEx.Bold);
        var cellFont = new XFont("Arial", 8);
        // This context measures all text, including every Fit call made while drawing pages.
        var measureGfx = XGraphics.CreateMeasureContext(new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards);
        var widths = new double[columns.Count];
        for (var i = 0; i < columns.Count; i++)
        {
            widths[i] = measureGfx.MeasureString(columns[i], headerFont).Width + 12;
            var seen = 0;
            // Only the first 80 rows affect widths, because seen reaches 80 on the 81st row and
            // the loop stops. Longer values further down are shortened by Fit instead.
            foreach (var row in rows) { if (seen++ == 80) break; widths[i] = Math.Max(widths[i], measureGfx.MeasureString(row[i], cellFont).Width + 10); }
            if (totals != null) widths[i] = Math.Max(widths[i], measureGfx.MeasureString(totals[i], headerFont).Width + 10);
            // Widths are clamped to 46–160 points.
            widths[i] = Math.Clamp(widths[i], 46, 160);
        }
        // 842 by 595 points is A4 landscape. Wider tables stretch the page to the summed widths
        // plus 28-point margins on each side, while the height stays 595.
        var pageWidth = Math.Max(842, 56 + widths.Sum());
        var title = string.IsNullOrWhiteSpace(body.Title) ? "Справка" : Clean(body.Title!);
        var notes = Wrap(measureGfx, Clean(body.Note), metaFont, pageWidth - 56, 2);
        // With two note lines this gives 22 + 24 + 8 = 54.
        var headerHeight = 22 + notes.Count * 12 + 8;
        var document = new PdfDocument();
        document.Info.Title = title;
        document.Info.Creator = "Fast-WEB-Reports";
        var dark = XColor.FromArgb(0x1c, 0x19, 0x15);
        var green = XColor.FromArgb(0x1f, 0x4e, 0x3d);
        var paper = XColor.FromArgb(0xf3, 0xef, 0xe7);
        var totalFill = XColor.FromArgb(0xe7, 0xf2, 0xec);
        var muted = XColor.FromArgb(0x6d, 0x64, 0x5b);
        var border = XColor.FromArgb(0xe6, 0xdf, 0xd4);
        const double rowHeight = 15, headerRowHeight = 18, marginTop = 28, frameBottom = 551;
        var tableTopFirstPage = marginTop + headerHeight + headerRowHeight;
        // With two note lines the table starts at 28 + 54 + 18 = 100, and floor((551 − 100) / 15)
        // gives 30 rows per page, or 29 when totals are present.
        var rowsFirstPage = Math.Max(1, (int)Math.Floor((frameBottom - tableTopFirstPage) / rowHeight));
        // One row slot is reserved on every page, so the totals row always fits below the last
        // page's rows. The frameBottom check before the totals row therefore never drops it.
        if (totals != null) rowsFirstPage = Math.Max(1, rowsFirstPage - 1);
        // For example, 65 rows at 30 per page give 3 pages, and the last page shows rows 60 to 64.
        var pages = Math.Max(1, (int)Math.Ceiling(rows.Count / (double)rowsFirstPage));
        if (rows.Count == 0) pages = 1;
        for (var pageIndex = 0; pageIndex < pages; pageIndex++)
        {
            var page = document.AddPage();
            page.Width = XUnit.FromPoint(pageWidth);
            page.Height = XUnit.FromPoint(595);
            using var gfx = XGraphics.FromPdfPage(page);
            var y = marginTop;
            gfx.DrawString(Fit(measureGfx, title, titleFont, pageWidth - 56), titleFont, new XSolidBrush(green), marginTop, y, XStringFormats.TopLeft);
            y += 20;
            foreach (var note in notes)
            {
                gfx.DrawString(note, metaFont, new XSolidBrush(muted), marginTop, y, XStringFormats.TopLeft);
                y += 12;
            }
            // The header row position depends only on headerHeight, so every page puts its table
            // at the same height.
            y = marginTop + headerHeight;
            var x = marginTop;
            for (var i = 0; i < columns.Count; i++)
            {
                var rect = new XRect(x, y, widths[i], headerRowHeight);
                gfx.DrawRectangle(new XSolidBrush(green), rect);
                gfx.DrawString(Fit(measureGfx, columns[i], headerFont, widths[i] - 8), headerFont, XBrushes.White, new XRect(x + 4, y + 3, widths[i] - 8, headerRowHeight), XStringFormats.TopLeft);
                x += widths[i];
            }
            // Every page uses the same row count and the same starting y, tableTopFirstPage,
            // because every page repeats the same header block.
            var firstRow = pageIndex * rowsFirstPage;
            var count = Math.Min(rowsFirstPage, Math.Max(0, rows.Count - firstRow));
            for (var r = 0; r < count; r++)
            {
                var rowY = tableTopFirstPage + r * rowHeight;
                x = marginTop;
                // Shading follows r, so it restarts on each page and the first row of every page
                // stays unshaded.
                if (r % 2 == 1) gfx.DrawRectangle(new XSolidBrush(paper), marginTop, rowY, widths.Sum(), rowHeight);
                var values = rows[firstRow + r];
                for (var c = 0; c < columns.Count; c++)
                {
                    var text = Fit(measureGfx, values[c], cellFont, widths[c] - 8);
                    // A number shortened by Fit ends in "…", which fails LooksNumber, so it aligns
                    // left.
                    var fmt = LooksNumber(text) ? XStringFormats.TopRight : XStringFormats.TopLeft;
                    gfx.DrawString(text, cellFont, new XSolidBrush(dark), new XRect(x + 4, rowY + 2, widths[c] - 8, rowHeight), fmt);
                    x += widths[c];
                }
            }
            if (pageIndex == pages - 1 && totals != null)
            {
                var totalY = tableTopFirstPage + count * rowHeight;
                if (totalY + rowHeight <= frameBottom)
                {
                    gfx.DrawRectangle(new XSolidBrush(totalFill), marginTop, totalY, widths.Sum(), rowHeight);
                    gfx.DrawLine(new XPen(green, 1), marginTop, totalY, marginTop + widths.Sum(), totalY);
                    x = marginTop;
                    for (var c = 0; c < columns.Count; c++)
                    {
                        var text = Fit(measureGfx, totals[c], headerFont, widths[c] - 8);
                        var fmt = LooksNumber(text) ? XStringFormats.TopRight : XStringFormats.TopLeft;
                        gfx.DrawString(text, headerFont, new XSolidBrush(green), new XRect(x + 4, totalY + 2, widths[c] - 8, rowHeight), fmt);
                        x += widths[c];
                    }
                }
            }
            // The footer and its rule, at 567 and 563, sit below frameBottom 551 and inside the
            // 595-point page height.
            var footer = "Fast-WEB-Reports · " + (pageIndex + 1) + " / " + pages;
            gfx.DrawString(footer, metaFont, new XSolidBrush(muted), new XRect(marginTop, 567, pageWidth - 56, 12), XStringFormats.TopLeft);
            gfx.DrawLine(new XPen(border, 0.6), marginTop, 563, pageWidth - marginTop, 563);
        }
        using var stream = new MemoryStream();
        // Passing false leaves the stream open, so ToArray can still read it after saving.
        document.Save(stream, false);
        return stream.ToArray();
    }

    public static string FileName(string? title)
    {
        var raw = string.IsNullOrWhiteSpace(title) ? "Справка" : Clean(title);
        // For example, "A/B  2" becomes "A B 2" once the split and join below collapse repeated
        // spaces.
        foreach (var c in Path.GetInvalidFileNameChars()) raw = raw.Replace(c, ' ');
        raw = string.Join(" ", raw.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        // Trim removes a space left at the cut. A title made only of invalid characters falls back
        // to the default on the next line.
        if (raw.Length > MaxColumns) raw = raw[..MaxColumns].Trim();
        if (raw.Length == 0) raw = "Справка";
        // The local date is formatted with the invariant culture so the name does not vary with
        // the server's regional settings.
        return raw + " " + DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".pdf";
    }

    /// <summary>
    /// Accepts space-grouped or plain integers with an optional comma fraction, such as "1 234,50",
    /// "-1234,5" or "12". It rejects "1.5" and "12%".
    /// </summary>
    private static bool LooksNumber(string text) => text.Length > 0 && Regex.IsMatch(text, @"^-?\d{1,3}(?: \d{3})*(?:,\d+)?$|^-?\d+(?:,\d+)?$");

    private static string Clean(string? value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        var sb = new StringBuilder(value.Length);
        foreach (var ch in value)
        {
            // Line breaks and tabs become spaces so a value stays on one drawn line, and other
            // control characters are dropped.
            if (ch is '\n' or '\r' or '\t') sb.Append(' ');
            else if (!char.IsControl(ch)) sb.Append(ch);
            // The check runs after each append, so at most 500 characters are kept before
            // trimming.
            if (sb.Length >= MaxCell) break;
        }
        return sb.ToString().Trim();
    }

    private static string Fit(XGraphics gfx, string text, XFont font, double width)
    {
        if (text.Length == 0 || gfx.MeasureString(text, font).Width <= width) return text;
        var lo = 0;
        var hi = text.Length;
        while (lo < hi)
        {
            // This is a binary search for the longest prefix that still fits with "…" appended.
            // Because mid rounds up, setting lo = mid always shrinks the range, and the loop ends.
            var mid = (lo + hi + 1) / 2;
            if (gfx.MeasureString(text[..mid] + "…", font).Width <= width) lo = mid;
            else hi = mid - 1;
        }
        // If even one character plus the ellipsis is too wide, the result is empty.
        return lo == 0 ? "" : text[..lo] + "…";
    }

    private static List<string> Wrap(XGraphics gfx, string text, XFont font, double width, int maxLines)
    {
        var lines = new List<string>();
        if (text.Length == 0 || maxLines <= 0) return lines;
        // Greedy wrapping on single spaces; Clean has already turned tabs and line breaks into
        // spaces.
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var cur = "";
        foreach (var w in words)
        {
            var next = cur.Length == 0 ? w : cur + " " + w;
            if (gfx.MeasureString(next, font).Width <= width) cur = next;
            else
            {
                if (cur.Length > 0) lines.Add(cur);
                cur = w;
                // Wrapping stops once the line before the last is full. The overflowing word
                // starts the last line, and the words after it are not shown.
                if (lines.Count == maxLines - 1) break;
            }
        }
        // The last line is shortened with an ellipsis by Fit if it is still too wide.
        if (lines.Count < maxLines && cur.Length > 0) lines.Add(Fit(gfx, cur, font, width));
        else if (lines.Count == maxLines && cur.Length > 0) lines[^1] = Fit(gfx, lines[^1] + " " + cur, font, width);
        return lines;
    }
}
