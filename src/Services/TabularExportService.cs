namespace IxdeLor.Services;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ClosedXML.Excel;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

/// <summary>
/// Writes tabular documents (connection list, bill of materials, label print sheets) as a branded
/// PDF report, an Excel workbook or CSV, and appends the same report pages to a drawing's PDF.
/// Sections and columns the user hid in the export settings are left out of every format.
/// </summary>
public static class TabularExportService
{
    private const string FontFamily = "Arial";
    private const double Margin = 36;

    /// <summary>The format follows the file's extension: .xlsx, .csv, anything else PDF.</summary>
    public static void Export(string filePath, string title, List<TabularSection> sections)
    {
        switch (Path.GetExtension(filePath).ToLowerInvariant())
        {
            case ".xlsx":
                WriteWorkbook(filePath, title, Visible(sections, ExportBrandingSettings.Load().Report));
                break;
            case ".csv":
                File.WriteAllText(filePath, ToCsv(Visible(sections, ExportBrandingSettings.Load().Report)), new UTF8Encoding(true));
                break;
            default:
                // The report pages read the settings and leave out the hidden parts themselves.
                using (var document = new PdfDocument())
                {
                    document.Info.Title = title;
                    document.Info.Creator = "IxdeLor";
                    AppendPdfPages(document, title, sections);
                    document.Save(filePath);
                }
                break;
        }
    }

    /// <summary>
    /// Adds report pages for the sections after the document's existing pages, laid out on the
    /// report paper with the branding header and footer. A table that runs past a page continues
    /// on the next one under a repeated header row.
    /// </summary>
    public static void AppendPdfPages(PdfDocument document, string title, List<TabularSection> sections)
    {
        var branding = ExportBrandingSettings.Load();
        var report = branding.Report;
        var visible = Visible(sections, report);
        var (pageWidth, pageHeight) = report.PageSizePoints();
        XImage? logo = report.ShowLogo ? LoadLogo(branding.LogoPath) : null;

        var titleFont = new XFont(FontFamily, 14, XFontStyle.Bold);
        var companyFont = new XFont(FontFamily, 11, XFontStyle.Bold);
        var smallFont = new XFont(FontFamily, 8, XFontStyle.Regular);
        var sectionFont = new XFont(FontFamily, 11, XFontStyle.Bold);
        var headFont = new XFont(FontFamily, 8, XFontStyle.Bold);
        var cellFont = new XFont(FontFamily, 8, XFontStyle.Regular);
        var gray = new XSolidBrush(XColor.FromArgb(100, 100, 100));
        var shade = new XSolidBrush(XColor.FromArgb(242, 244, 247));
        var headerFill = new XSolidBrush(XColor.FromArgb(224, 228, 234));
        var rulePen = new XPen(XColor.FromArgb(190, 190, 190), 0.5);
        const double rowHeight = 14;
        double contentWidth = pageWidth - 2 * Margin;
        double bottom = pageHeight - Margin - 18;
        var firstPage = document.PageCount;

        PdfPage? page = null;
        XGraphics? gfx = null;
        double y = 0;

        void NewPage()
        {
            gfx?.Dispose();
            page = document.AddPage();
            page.Width = XUnit.FromPoint(pageWidth);
            page.Height = XUnit.FromPoint(pageHeight);
            gfx = XGraphics.FromPdfPage(page);
            y = Margin;

            // Header: logo, company and tagline on the left, date on the right, then the title.
            double textLeft = Margin;
            if (logo != null)
            {
                double logoHeight = 32;
                double logoWidth = logoHeight * logo.PixelWidth / Math.Max(1, logo.PixelHeight);
                gfx.DrawImage(logo, Margin, y, logoWidth, logoHeight);
                textLeft += logoWidth + 10;
            }
            if (report.ShowCompanyName && !string.IsNullOrWhiteSpace(branding.CompanyName))
                gfx.DrawString(branding.CompanyName, companyFont, XBrushes.Black,
                    new XRect(textLeft, y, contentWidth / 2, 16), XStringFormats.TopLeft);
            if (report.ShowTagline && !string.IsNullOrWhiteSpace(branding.Tagline))
                gfx.DrawString(branding.Tagline, smallFont, gray,
                    new XRect(textLeft, y + 16, contentWidth / 2, 12), XStringFormats.TopLeft);
            if (report.ShowDate)
                gfx.DrawString(DateTime.Now.ToString("MMMM d, yyyy", CultureInfo.CurrentCulture), smallFont, gray,
                    new XRect(Margin, y, contentWidth, 12), XStringFormats.TopRight);
            y += logo != null || report.ShowCompanyName || report.ShowTagline ? 40 : 0;
            if (report.ShowTitle)
            {
                gfx.DrawString(title, titleFont, XBrushes.Black,
                    new XRect(Margin, y, contentWidth, 20), XStringFormats.TopLeft);
                y += 24;
            }
            gfx.DrawLine(new XPen(XColors.Black, 0.75), Margin, y, pageWidth - Margin, y);
            y += 10;
        }

        NewPage();
        foreach (var section in visible)
        {
            var widths = ColumnWidths(gfx!, section, headFont, cellFont, contentWidth);

            void HeaderRow()
            {
                gfx!.DrawRectangle(headerFill, Margin, y, widths.Sum(), rowHeight);
                double x = Margin;
                for (int c = 0; c < section.Headers.Count; c++)
                {
                    gfx.DrawString(Fit(gfx, section.Headers[c], headFont, widths[c] - 6), headFont, XBrushes.Black,
                        new XRect(x + 3, y, widths[c] - 6, rowHeight), XStringFormats.CenterLeft);
                    x += widths[c];
                }
                y += rowHeight;
            }

            // A section title never sits alone at the foot of a page.
            if (y + 20 + 2 * rowHeight > bottom) NewPage();
            gfx!.DrawString(section.Name, sectionFont, XBrushes.Black,
                new XRect(Margin, y, contentWidth, 16), XStringFormats.TopLeft);
            y += 18;
            HeaderRow();

            for (int r = 0; r < section.Rows.Count; r++)
            {
                if (y + rowHeight > bottom)
                {
                    NewPage();
                    HeaderRow();
                }
                var row = section.Rows[r];
                if (report.ShadeAlternateRows && r % 2 == 1)
                    gfx!.DrawRectangle(shade, Margin, y, widths.Sum(), rowHeight);
                double x = Margin;
                for (int c = 0; c < section.Headers.Count; c++)
                {
                    string text = c < row.Count ? row[c] ?? "" : "";
                    double textX = x + 3;
                    bool pillColumn = c == section.ColorColumn || c == section.StripeColumn;
                    if (report.ShowColorPills && pillColumn && TryWireColor(text, out var pill))
                    {
                        gfx!.DrawRoundedRectangle(new XPen(XColor.FromArgb(120, 0, 0, 0), 0.5), new XSolidBrush(pill),
                            textX, y + 3, 14, rowHeight - 6, 4, 4);
                        textX += 18;
                    }
                    gfx!.DrawString(Fit(gfx, text, cellFont, x + widths[c] - 3 - textX), cellFont, XBrushes.Black,
                        new XRect(textX, y, x + widths[c] - 3 - textX, rowHeight), XStringFormats.CenterLeft);
                    x += widths[c];
                }
                gfx!.DrawLine(rulePen, Margin, y + rowHeight, Margin + widths.Sum(), y + rowHeight);
                y += rowHeight;
            }
            y += 14;
        }
        gfx?.Dispose();

        // Footers go on last, once the page count is known.
        int pageCount = document.PageCount - firstPage;
        for (int i = 0; i < pageCount; i++)
        {
            using var footer = XGraphics.FromPdfPage(document.Pages[firstPage + i], XGraphicsPdfPageOptions.Append);
            double footY = pageHeight - Margin - 10;
            if (report.ShowFooterText && !string.IsNullOrWhiteSpace(branding.FooterText))
                footer.DrawString(branding.FooterText, smallFont, gray,
                    new XRect(Margin, footY, contentWidth * 0.75, 12), XStringFormats.TopLeft);
            if (report.ShowPageNumbers)
                footer.DrawString($"Page {i + 1} of {pageCount}", smallFont, gray,
                    new XRect(Margin, footY, contentWidth, 12), XStringFormats.TopRight);
        }
    }

    /// <summary>
    /// Crops a logo to its visible content: fully transparent and near-white borders are cut
    /// away. Returns PNG bytes, or the input unchanged when it can't be read or has no border.
    /// </summary>
    public static byte[] TrimLogoMargins(byte[] bytes)
    {
        try
        {
            using var image = Image.Load<Rgba32>(bytes);
            int left = image.Width, top = image.Height, right = -1, bottom = -1;
            image.ProcessPixelRows(rows =>
            {
                for (int y = 0; y < rows.Height; y++)
                {
                    var span = rows.GetRowSpan(y);
                    for (int x = 0; x < span.Length; x++)
                    {
                        var p = span[x];
                        if (p.A < 8 || (p.R > 245 && p.G > 245 && p.B > 245)) continue;
                        left = Math.Min(left, x); right = Math.Max(right, x);
                        top = Math.Min(top, y); bottom = Math.Max(bottom, y);
                    }
                }
            });
            // Nothing visible, or nothing to cut: the logo is kept as it is.
            if (right < left || bottom < top) return bytes;
            if (left == 0 && top == 0 && right == image.Width - 1 && bottom == image.Height - 1) return bytes;
            image.Mutate(c => c.Crop(new Rectangle(left, top, right - left + 1, bottom - top + 1)));
            using var output = new MemoryStream();
            image.SaveAsPng(output);
            return output.ToArray();
        }
        catch (Exception)
        {
            return bytes;
        }
    }

    /// <summary>The sections and columns the report settings keep, in their original order.</summary>
    private static List<TabularSection> Visible(List<TabularSection> sections, ReportPageSettings report)
    {
        var result = new List<TabularSection>();
        foreach (var section in sections.Where(s => report.ShowsSection(s.Name)))
        {
            var keep = Enumerable.Range(0, section.Headers.Count)
                .Where(c => report.ShowsColumn(section.Name, section.Headers[c])).ToList();
            result.Add(new TabularSection
            {
                Name = section.Name,
                Headers = keep.Select(c => section.Headers[c]).ToList(),
                Rows = section.Rows.Select(row => keep.Select(c => c < row.Count ? row[c] : "").ToList()).ToList(),
                ColorColumn = keep.IndexOf(section.ColorColumn),
                StripeColumn = keep.IndexOf(section.StripeColumn)
            });
        }
        return result;
    }

    private static void WriteWorkbook(string filePath, string title, List<TabularSection> sections)
    {
        using var workbook = new XLWorkbook();
        workbook.Properties.Title = title;
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var section in sections)
        {
            var sheet = workbook.Worksheets.Add(SheetName(section.Name, used));
            for (int c = 0; c < section.Headers.Count; c++)
                sheet.Cell(1, c + 1).Value = section.Headers[c];
            sheet.Row(1).Style.Font.Bold = true;
            for (int r = 0; r < section.Rows.Count; r++)
            {
                var row = section.Rows[r];
                for (int c = 0; c < row.Count; c++)
                {
                    var cell = sheet.Cell(r + 2, c + 1);
                    var text = row[c] ?? "";
                    // Counts and lengths go in as numbers so they can be summed; codes with a
                    // leading zero ("007") stay text.
                    if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
                        && !(text.Length > 1 && text[0] == '0' && text[1] != '.'))
                        cell.Value = number;
                    else
                        cell.Value = text;
                }
            }
            sheet.SheetView.FreezeRows(1);
            sheet.Columns().AdjustToContents();
        }
        // An empty document still opens: a workbook needs at least one sheet.
        if (workbook.Worksheets.Count == 0) workbook.Worksheets.Add(SheetName(title, used));
        workbook.SaveAs(filePath);
    }

    /// <summary>Excel sheet names: at most 31 characters, none of : \ / ? * [ ], unique.</summary>
    private static string SheetName(string name, HashSet<string> used)
    {
        var clean = new string((string.IsNullOrWhiteSpace(name) ? "Sheet" : name)
            .Select(ch => ":\\/?*[]".Contains(ch) ? ' ' : ch).ToArray()).Trim();
        if (clean.Length > 31) clean = clean[..31];
        var candidate = clean;
        for (int n = 2; !used.Add(candidate); n++)
        {
            var suffix = $" ({n})";
            candidate = (clean.Length + suffix.Length > 31 ? clean[..(31 - suffix.Length)] : clean) + suffix;
        }
        return candidate;
    }

    private static string ToCsv(List<TabularSection> sections)
    {
        var sb = new StringBuilder();
        static string Quote(string? value)
        {
            value ??= "";
            return value.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0
                ? "\"" + value.Replace("\"", "\"\"") + "\""
                : value;
        }
        foreach (var section in sections)
        {
            // Several sections share one file, each under its own name and separated by a blank line.
            if (sections.Count > 1) sb.AppendLine(Quote(section.Name));
            sb.AppendLine(string.Join(",", section.Headers.Select(Quote)));
            foreach (var row in section.Rows)
                sb.AppendLine(string.Join(",", row.Select(Quote)));
            if (sections.Count > 1) sb.AppendLine();
        }
        return sb.ToString();
    }

    /// <summary>Widths that fit each column's longest text, scaled down to the page when too wide.</summary>
    private static List<double> ColumnWidths(XGraphics gfx, TabularSection section, XFont headFont, XFont cellFont, double available)
    {
        var widths = new List<double>();
        for (int c = 0; c < section.Headers.Count; c++)
        {
            double w = gfx.MeasureString(section.Headers[c], headFont).Width;
            foreach (var row in section.Rows)
                if (c < row.Count && !string.IsNullOrEmpty(row[c]))
                    w = Math.Max(w, gfx.MeasureString(row[c], cellFont).Width);
            bool pill = c == section.ColorColumn || c == section.StripeColumn;
            widths.Add(Math.Min(w, 220) + 10 + (pill ? 18 : 0));
        }
        double total = widths.Sum();
        if (total > available && total > 0)
            for (int c = 0; c < widths.Count; c++) widths[c] *= available / total;
        return widths;
    }

    /// <summary>Text shortened with an ellipsis to fit the width.</summary>
    internal static string Fit(XGraphics gfx, string text, XFont font, double width)
    {
        if (width <= 0 || string.IsNullOrEmpty(text)) return "";
        if (gfx.MeasureString(text, font).Width <= width) return text;
        for (int n = text.Length - 1; n > 0; n--)
        {
            var candidate = text[..n] + "…";
            if (gfx.MeasureString(candidate, font).Width <= width) return candidate;
        }
        return "";
    }

    /// <summary>
    /// The program's wire-colour lookup, the one the canvas and the drawing's PDF paint wires with
    /// (built-in shades, the owner's shades and added colours from the library's colour catalog):
    /// a colour name or "#RRGGBB" to "#RRGGBB". Set at start; without it tables get no colour pills.
    /// </summary>
    public static Func<string, string>? WireColorHex { get; set; }

    /// <summary>A wire colour as written in a table, in the shade the drawing gives it.</summary>
    private static bool TryWireColor(string text, out XColor color)
    {
        color = XColors.Black;
        if (string.IsNullOrWhiteSpace(text) || WireColorHex == null) return false;
        if (!Color.TryParseHex(WireColorHex(text.Trim()), out var parsed)) return false;
        var rgba = parsed.ToPixel<Rgba32>();
        color = XColor.FromArgb(rgba.A, rgba.R, rgba.G, rgba.B);
        return true;
    }

    /// <summary>The custom logo, trimmed; none when no readable file is set.</summary>
    private static XImage? LoadLogo(string? path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
            var bytes = TrimLogoMargins(File.ReadAllBytes(path));
            return XImage.FromStream(() => new MemoryStream(bytes));
        }
        catch (Exception)
        {
            return null;
        }
    }
}
