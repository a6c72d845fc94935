/*
 * Writes a Project to disk in two formats: an Excel workbook built with ClosedXML, and an A4 PDF
 * drawn with PdfSharpCore. Both exports cover the same content in the same order. That order is
 * the title, the project header fields, then each connector with its details, up to two pictures
 * gathered by Pictures, its pins sorted by PinNumberNumeric, and its notes. The Excel path keeps a
 * running row counter and writes cells at fixed column numbers. The PDF path keeps a running
 * vertical position and uses local helpers that start a new page when the next block does not fit.
 * Both call TrialLimits.ThrowIfActive before building anything, and both take wire fills from
 * WireColors.GetStripeColors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using ECUPinoutManager.Models;
using PdfSharpCore;
using PdfSharpCore.Drawing;
using PdfSharpCore.Drawing.Layout;
using PdfSharpCore.Drawing.Layout.enums;
using PdfSharpCore.Pdf;

namespace ECUPinoutManager.Services;

/// <summary>
/// Service for exporting ECU Pinout Projects to Excel and PDF with images
/// </summary>
public static class ExportService
{
    /// <summary>
    /// Export a project to Excel with all connectors, pins, and images
    /// </summary>
    public static void ExportProjectToExcel(string filePath, Project project)
    {
        // Free trial: saving is the final gate; nothing is written.
        IxdeLor.Services.Licensing.TrialLimits.ThrowIfActive("Exporting");
        // The workbook exists only in memory until SaveAs at the end, so an exception anywhere in
        // between leaves no file at filePath.
        using (var workbook = new XLWorkbook())
        {
            var ws = workbook.Worksheets.Add("ECU CONNECTOR PINOUT");

            // Rows are 1-based, as ClosedXML addresses are. Each block below writes at currentRow
            // and then advances it, so the order of the blocks is the order of rows on the sheet.
            int currentRow = 1;

            // Title
            string title = !string.IsNullOrEmpty(project.Application) 
                ? $"{project.Application} ECU Pinout" 
                : project.Title;
            // A non-empty Application wins over Title, so Application "Civic" gives "Civic ECU
            // Pinout"; an empty or null Application falls back to Title as is.
            ws.Cell(currentRow, 1).Value = title;
            ws.Cell(currentRow, 1).Style.Font.Bold = true;
            ws.Cell(currentRow, 1).Style.Font.FontSize = 16;
            // The title is merged over columns 1–4, and adding 3 leaves rows 2 and 3 blank, so the
            // header block starts on row 4.
            ws.Range(currentRow, 1, currentRow, 4).Merge();
            currentRow += 3;

            // Header info section
            // Row 1: Author + Date
            ws.Cell(currentRow, 1).Value = "AUTHOR";
            // The header block uses two label/value pairs per row: columns 1–2 on the left,
            // columns 5–6 on the right. Most rows fill only the right pair.
            ws.Cell(currentRow, 1).Style.Font.Bold = true;
            ws.Cell(currentRow, 2).Value = project.Author;
            ws.Cell(currentRow, 5).Value = "Date:";
            ws.Cell(currentRow, 5).Style.Font.Bold = true;
            // The custom format gives month and day without leading zeros; the "/" is the current
            // culture's date separator.
            ws.Cell(currentRow, 6).Value = project.CreatedDate.ToString("M/d/yyyy");
            currentRow++;

            // Row 2: Company Phone
            ws.Cell(currentRow, 5).Value = "Company PH:";
            ws.Cell(currentRow, 5).Style.Font.Bold = true;
            ws.Cell(currentRow, 6).Value = project.CompanyPhone;
            currentRow++;

            // Row 3: Company + Application
            ws.Cell(currentRow, 1).Value = "COMPANY";
            ws.Cell(currentRow, 1).Style.Font.Bold = true;
            ws.Cell(currentRow, 2).Value = project.Company;
            ws.Cell(currentRow, 5).Value = "Application:";
            ws.Cell(currentRow, 5).Style.Font.Bold = true;
            ws.Cell(currentRow, 6).Value = project.Application;
            currentRow++;

            // Row 4: Original Engine
            ws.Cell(currentRow, 5).Value = "Original Engine:";
            ws.Cell(currentRow, 5).Style.Font.Bold = true;
            ws.Cell(currentRow, 6).Value = project.OriginalEngine;
            currentRow++;

            // Row 5: Specs header + Original Trans
            ws.Cell(currentRow, 1).Value = "SPECS:";
            ws.Cell(currentRow, 1).Style.Font.Bold = true;
            ws.Cell(currentRow, 5).Value = "Original Trans:";
            ws.Cell(currentRow, 5).Style.Font.Bold = true;
            ws.Cell(currentRow, 6).Value = project.OriginalTransmission;
            currentRow++;

            // Row 6: Conversion Engine
            ws.Cell(currentRow, 5).Value = "Conversion Engine:";
            ws.Cell(currentRow, 5).Style.Font.Bold = true;
            ws.Cell(currentRow, 6).Value = project.ConversionEngine;
            currentRow++;

            // Row 7: Conversion Trans
            ws.Cell(currentRow, 5).Value = "Conversion Trans:";
            ws.Cell(currentRow, 5).Style.Font.Bold = true;
            ws.Cell(currentRow, 6).Value = project.ConversionTransmission;
            currentRow++;

            // Customer (if present)
            if (!string.IsNullOrEmpty(project.CustomerName))
            {
                // This row exists only when a customer name is present, so everything below shifts
                // down by one row when it is written.
                ws.Cell(currentRow, 1).Value = "CUSTOMER";
                ws.Cell(currentRow, 1).Style.Font.Bold = true;
                ws.Cell(currentRow, 2).Value = project.CustomerName;
                currentRow++;
            }

            currentRow += 2; // Spacer

            // Connectors
            foreach (var connector in project.Connectors)
            {
                // Connector header
                ws.Cell(currentRow, 1).Value = $"CONNECTOR: {connector.Name}";
                // The bar spans columns 1–6, the same width as the pin table below it, and uses
                // the same dark fill as the table header.
                var headerRange = ws.Range(currentRow, 1, currentRow, 6);
                headerRange.Merge();
                headerRange.Style.Font.Bold = true;
                headerRange.Style.Font.FontSize = 12;
                headerRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#2D2D30");
                headerRange.Style.Font.FontColor = XLColor.White;
                currentRow++;

                // Connector details
                if (!string.IsNullOrEmpty(connector.Description) || 
                    !string.IsNullOrEmpty(connector.Location) || 
                    !string.IsNullOrEmpty(connector.Manufacturer) ||
                    !string.IsNullOrEmpty(connector.PartNumber) ||
                    !string.IsNullOrEmpty(connector.Series))
                {
                    // The outer check only decides whether the trailing spacer row is added.
                    // Manufacturer is written only on the Description row, and Part Number only on
                    // the Location row.
                    if (!string.IsNullOrEmpty(connector.Description))
                    {
                        ws.Cell(currentRow, 1).Value = "Description:";
                        ws.Cell(currentRow, 1).Style.Font.Bold = true;
                        ws.Cell(currentRow, 2).Value = connector.Description;
                        ws.Range(currentRow, 2, currentRow, 4).Merge();
                        
                        if (!string.IsNullOrEmpty(connector.Manufacturer))
                        {
                            ws.Cell(currentRow, 5).Value = "Manufacturer:";
                            ws.Cell(currentRow, 5).Style.Font.Bold = true;
                            ws.Cell(currentRow, 6).Value = connector.Manufacturer;
                        }
                        currentRow++;
                    }

                    if (!string.IsNullOrEmpty(connector.Location))
                    {
                        ws.Cell(currentRow, 1).Value = "Location:";
                        ws.Cell(currentRow, 1).Style.Font.Bold = true;
                        ws.Cell(currentRow, 2).Value = connector.Location;
                        ws.Range(currentRow, 2, currentRow, 4).Merge();
                        
                        if (!string.IsNullOrEmpty(connector.PartNumber))
                        {
                            ws.Cell(currentRow, 5).Value = "Part Number:";
                            ws.Cell(currentRow, 5).Style.Font.Bold = true;
                            ws.Cell(currentRow, 6).Value = connector.PartNumber;
                        }
                        currentRow++;
                    }

                    if (!string.IsNullOrEmpty(connector.Series))
                    {
                        ws.Cell(currentRow, 1).Value = "Series:";
                        ws.Cell(currentRow, 1).Style.Font.Bold = true;
                        ws.Cell(currentRow, 2).Value = connector.Series;
                        ws.Range(currentRow, 2, currentRow, 4).Merge();
                        currentRow++;
                    }

                    currentRow++; // Spacer
                }

                // Pictures is also used by the PDF export, so both files pick the same pictures in
                // the same order.
                var images = Pictures(connector);

                // Embed images
                int imageRow = currentRow;
                // imageCol advances only after a picture is embedded, so picture names count
                // successful embeds: _Image1, then _Image2.
                int imageCol = 1;
                // The cap applies before decoding, so if one of the first two strings fails, a
                // third picture is not tried in its place.
                foreach (var imgBase64 in images.Take(2)) // Max 2 images to fit in layout
                {
                    try
                    {
                        var imgBytes = Convert.FromBase64String(imgBase64);
                        using var ms = new MemoryStream(imgBytes);
                        var picture = ws.AddPicture(ms);
                        // Pictures float over the sheet at column 8, starting on the pin table's
                        // header row. They do not move currentRow; the second picture is anchored
                        // 10 rows below the first.
                        picture.MoveTo(ws.Cell(imageRow, 8)); // Place to the right of pin table
                        // The size is in pixels and is fixed, so the picture's aspect ratio is not
                        // kept.
                        picture.WithSize(180, 140);
                        picture.Name = $"{connector.Name}_Image{imageCol}";
                        
                        imageRow += 10; // Space between images
                        imageCol++;
                    }
                    catch
                    {
                        // Skip invalid images
                    }
                }

                // Pin table headers
                ws.Cell(currentRow, 1).Value = "PIN #";
                // The table has six columns: column 3 holds only the colour swatch, while column 2
                // holds the wire colour text.
                ws.Cell(currentRow, 2).Value = "WIRE COLOR";
                ws.Cell(currentRow, 3).Value = "COLOR";
                ws.Cell(currentRow, 4).Value = "FUNCTION";
                ws.Cell(currentRow, 5).Value = "SYSTEM";
                ws.Cell(currentRow, 6).Value = "NOTES";

                var headerTableRange = ws.Range(currentRow, 1, currentRow, 6);
                headerTableRange.Style.Font.Bold = true;
                headerTableRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#2D2D30");
                headerTableRange.Style.Font.FontColor = XLColor.White;
                headerTableRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                headerTableRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                currentRow++;

                // Pin rows
                bool alternateRow = false;
                // Pins are ordered by their numeric key, but the cell shows the PinNumber text,
                // with "--" when it is null.
                foreach (var pin in connector.Pins.OrderBy(p => p.PinNumberNumeric))
                {
                    ws.Cell(currentRow, 1).Value = pin.PinNumber ?? "--";
                    ws.Cell(currentRow, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    
                    ws.Cell(currentRow, 2).Value = pin.WireColor ?? "";
                    ws.Cell(currentRow, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    
                    // Color stripe cell with actual color visualization
                    var colorCell = ws.Cell(currentRow, 3);
                    // A null primary colour leaves the swatch cell unfilled and empty, for example
                    // when the wire colour is null or not recognised.
                    var (primaryHex, secondaryHex) = WireColors.GetStripeColors(pin.WireColor);
                    if (primaryHex != null)
                    {
                        colorCell.Style.Fill.BackgroundColor = XLColor.FromHtml(primaryHex);
                        // Two-colour wires get a bold bar glyph, coloured with the stripe, over
                        // the base fill. Single-colour wires get the fill alone.
                        if (secondaryHex != null)
                        {
                            // Show the stripe color as a glyph over the base color
                            colorCell.Value = "▬"; // Unicode stripe symbol
                            colorCell.Style.Font.FontColor = XLColor.FromHtml(secondaryHex);
                            colorCell.Style.Font.Bold = true;
                            colorCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                        }
                    }
                    
                    ws.Cell(currentRow, 4).Value = pin.Function ?? "";
                    ws.Cell(currentRow, 5).Value = pin.SignalType ?? "";
                    ws.Cell(currentRow, 6).Value = pin.Notes ?? "";

                    // Outside and inside borders together draw a grid around each of the six cells
                    // in the row.
                    var dataRange = ws.Range(currentRow, 1, currentRow, 6);
                    dataRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                    dataRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;

                    // Alternate row background
                    if (alternateRow)
                    {
                        // Column 3 is left out so that the shading never covers the wire colour
                        // fill. The first pin row is unshaded, and every second row after it is
                        // shaded.
                        ws.Cell(currentRow, 1).Style.Fill.BackgroundColor = XLColor.FromHtml("#F5F5F5");
                        ws.Cell(currentRow, 2).Style.Fill.BackgroundColor = XLColor.FromHtml("#F5F5F5");
                        ws.Cell(currentRow, 4).Style.Fill.BackgroundColor = XLColor.FromHtml("#F5F5F5");
                        ws.Cell(currentRow, 5).Style.Fill.BackgroundColor = XLColor.FromHtml("#F5F5F5");
                        ws.Cell(currentRow, 6).Style.Fill.BackgroundColor = XLColor.FromHtml("#F5F5F5");
                    }
                    
                    // Center the text columns
                    ws.Cell(currentRow, 4).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    ws.Cell(currentRow, 5).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    ws.Cell(currentRow, 6).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                    currentRow++;
                    // The toggle runs after each row, so the shading alternates whatever the pin
                    // count is, starting fresh for each connector.
                    alternateRow = !alternateRow;
                }

                // Connector notes
                if (!string.IsNullOrEmpty(connector.ConnectorNotes))
                {
                    // One blank row separates the pin table from the notes.
                    currentRow++;
                    ws.Cell(currentRow, 1).Value = "Notes:";
                    ws.Cell(currentRow, 1).Style.Font.Bold = true;
                    ws.Cell(currentRow, 2).Value = connector.ConnectorNotes;
                    // The notes text spans columns 2–6, across the table's width.
                    var notesCell = ws.Range(currentRow, 2, currentRow, 6);
                    notesCell.Merge();
                }

                // Three rows are added after each connector; nothing here accounts for pictures
                // that extend below the last pin row.
                currentRow += 3; // Spacer before next connector
            }

            // Column widths
            ws.Column(1).Width = 12;  // Pin #
            // Widths are set once, after all rows are written. Column 7 is a narrow gap between
            // the table and the pictures in column 8.
            ws.Column(2).Width = 14;  // Wire Color
            ws.Column(3).Width = 6;   // Color
            ws.Column(4).Width = 20;  // Function
            ws.Column(5).Width = 18;  // System
            ws.Column(6).Width = 20;  // Notes
            ws.Column(7).Width = 3;   // Spacer
            ws.Column(8).Width = 25;  // Images

            // This is the only write to disk. An existing file at filePath is replaced by the new
            // workbook.
            workbook.SaveAs(filePath);
        }
    }

    /// <summary>
    /// A connector's pictures as Base64: the front, side and isometric views, then the legacy
    /// Images list. Duplicates are detected by exact Base64 string equality, so the same picture
    /// shown in two fields is embedded once.
    /// </summary>
    private static List<string> Pictures(Connector connector)
    {
        // The list is built in a fixed order: the front, side and isometric views, then entries
        // from the Images list.
        var images = new List<string>();
        if (!string.IsNullOrEmpty(connector.FrontViewImage)) images.Add(connector.FrontViewImage);
        if (!string.IsNullOrEmpty(connector.SideViewImage)) images.Add(connector.SideViewImage);
        if (!string.IsNullOrEmpty(connector.IsometricViewImage)) images.Add(connector.IsometricViewImage);
        // An Images entry is skipped when its data equals any string already listed, whether that
        // is a view or an earlier entry. The three view fields are added without that check.
        if (connector.Images != null)
            foreach (var img in connector.Images.Where(i => !string.IsNullOrEmpty(i.ImageData)))
                if (!images.Contains(img.ImageData!))
                    images.Add(img.ImageData!);
        // The list may be empty. Both callers take at most the first two entries.
        return images;
    }

    /// <summary>
    /// Export a project to PDF with what the Excel export holds: the title and project
    /// information, then each connector with its details, its first two pictures, its pin table
    /// (pin, wire colour with its fill, function, system, notes) and its notes, on A4 pages. A
    /// pin table that runs past a page goes on under a repeated header row.
    /// </summary>
    public static void ExportProjectToPdf(string filePath, Project project)
    {
        // Free trial: saving is the final gate; nothing is written.
        IxdeLor.Services.Licensing.TrialLimits.ThrowIfActive("Exporting");
        // All sizes are in points. The widths sum to 515, which is exactly A4's 595-point width
        // minus two 40-point margins, so the table fills the space between the margins.
        const double margin = 40, row = 16;
        // There is no separate colour column here; the swatch is drawn inside the wire colour
        // column, ahead of its text.
        string[] headers = { "PIN #", "WIRE COLOR", "FUNCTION", "SYSTEM", "NOTES" };
        double[] widths = { 50, 100, 135, 100, 130 };
        var titleFont = new XFont("Arial", 16, XFontStyle.Bold);
        var bold = new XFont("Arial", 9, XFontStyle.Bold);
        var font = new XFont("Arial", 9, XFontStyle.Regular);
        var heading = new XFont("Arial", 12, XFontStyle.Bold);
        // The regular font's line height is used to centre a single line vertically within a row
        // and to measure wrapped text.
        double lineHeight = font.GetHeight();
        var dark = new XSolidBrush(XColor.FromArgb(0x2D, 0x2D, 0x30));
        var shade = new XSolidBrush(XColor.FromArgb(0xF5, 0xF5, 0xF5));
        var rule = new XPen(XColors.Gray, 0.5);

        using var document = new PdfDocument();
        document.Info.Title = !string.IsNullOrEmpty(project.Application) ? $"{project.Application} ECU Pinout" : project.Title;
        document.Info.Creator = "IxdeLor";
        // Both start as null and are set by NewPage before anything draws. The local functions
        // capture these variables, so after a page break they draw on the new page.
        PdfPage page = null!;
        XGraphics gfx = null!;
        double y = 0;
        // The previous page's graphics are disposed before the next page is added; the null check
        // covers the first call. y returns to the top margin.
        void NewPage()
        {
            gfx?.Dispose();
            page = document.AddPage();
            page.Size = PageSize.A4;
            gfx = XGraphics.FromPdfPage(page);
            y = margin;
        }
        // Starts a new page unless the height still fits on this one; true when it did.
        bool Room(double height)
        {
            // Content must end at the page height minus the margin: 842 − 40 = 802 on A4. At y =
            // 790, a 16-point row needs 806, so a new page starts and the function returns true.
            if (y + height <= page.Height.Point - margin) return false;
            NewPage();
            return true;
        }
        // Where a row's text starts: its first line sits where a one-row text would.
        XRect Cell(double x, double width) => new(x, y + (row - lineHeight) / 2, width, row);
        // The text wrapped on whole words within the width, its lines running on below the row.
        // The formatter's overload without an alignment justifies, and fails on a line break.
        var topLeft = new TextFormatAlignment { Horizontal = XParagraphAlignment.Left, Vertical = XVerticalAlignment.Top };
        // The text's first line sits at the offset Cell computes. For example, with a 10-point
        // line height the text starts 3 points below y.
        void Wrap(string text, XFont textFont, XBrush brush, double x, double width) =>
            new XTextFormatter(gfx) { AllowVerticalOverflow = true }.DrawString(text, textFont, brush, Cell(x, width), topLeft);
        // The height the text takes wrapped within the width, at least one row.
        double Height(string text, double width) => row - lineHeight + Math.Max(lineHeight,
            new XTextFormatter(gfx) { AllowVerticalOverflow = true }.GetLayout(text, font, XBrushes.Black, Cell(0, width)).Height);
        // Texts in the table's columns from column first on, each wrapped within its column.
        void Cells(int first, XFont cellFont, XBrush brush, params string[] texts)
        {
            // x starts at the margin plus the widths of the earlier columns; for first = 2 that is
            // 40 + 50 + 100 = 190. Text is inset 3 points on each side.
            double x = margin + widths.Take(first).Sum();
            for (int c = first; c < first + texts.Length; x += widths[c++])
                Wrap(texts[c - first], cellFont, brush, x + 3, widths[c] - 6);
        }
        // Black is passed as ParseColor's fallback colour.
        static XSolidBrush Fill(string hex) => new(IxdeLor.Services.SheetTablePdf.ParseColor(hex, XColors.Black));
        void Field(string label, string? value)
        {
            // A blank value skips its label as well, so empty fields leave no line.
            if (string.IsNullOrWhiteSpace(value)) return;
            // Labels take 110 points, leaving the value 515 − 110 = 405 points to wrap in. Room is
            // checked with the full wrapped height, so a field is not split across pages.
            double height = Height(value, widths.Sum() - 110);
            Room(height);
            gfx.DrawString(label, bold, XBrushes.Black, Cell(margin, 110), XStringFormats.TopLeft);
            Wrap(value, font, XBrushes.Black, margin + 110, widths.Sum() - 110);
            y += height;
        }
        void TableHeader()
        {
            // The dark bar spans every column, and the header texts go on it in white bold.
            gfx.DrawRectangle(dark, margin, y, widths.Sum(), row);
            Cells(0, bold, XBrushes.White, headers);
            y += row;
        }

        // The first page must exist before any drawing, since gfx and page start null.
        NewPage();
        // The title box is 24 points high, and advancing 32 leaves 8 points below it. The title
        // text is the same as the document's Info.Title.
        gfx.DrawString(document.Info.Title, titleFont, XBrushes.Black, new XRect(margin, y, widths.Sum(), 24), XStringFormats.CenterLeft);
        y += 32;
        Field("Author:", project.Author);
        // The formatted date is never blank, so this field is always printed.
        Field("Date:", project.CreatedDate.ToString("M/d/yyyy"));
        Field("Company:", project.Company);
        Field("Company PH:", project.CompanyPhone);
        Field("Application:", project.Application);
        Field("Original Engine:", project.OriginalEngine);
        Field("Original Trans:", project.OriginalTransmission);
        Field("Conversion Engine:", project.ConversionEngine);
        Field("Conversion Trans:", project.ConversionTransmission);
        Field("Customer:", project.CustomerName);

        foreach (var connector in project.Connectors)
        {
            // One row's gap comes before each connector.
            y += row;
            // The bar starts on a new page unless 64 points remain; beyond that, nothing keeps it
            // with its table.
            Room(row * 4);
            // The bar is 20 points high, and advancing by row + 8 = 24 leaves 4 points below it.
            gfx.DrawRectangle(dark, margin, y, widths.Sum(), row + 4);
            gfx.DrawString($"CONNECTOR: {connector.Name}", heading, XBrushes.White,
                new XRect(margin + 4, y, widths.Sum() - 8, row + 4), XStringFormats.CenterLeft);
            y += row + 8;
            Field("Description:", connector.Description);
            Field("Manufacturer:", connector.Manufacturer);
            Field("Location:", connector.Location);
            Field("Part Number:", connector.PartNumber);
            Field("Series:", connector.Series);

            // Pictures side by side, each fitted into 180 × 140 as in the workbook, on a page with
            // room for the taller; one that cannot be read is skipped.
            var pictures = new List<(XImage Image, double W, double H)>();
            foreach (var imgBase64 in Pictures(connector).Take(2))
            {
                try
                {
                    var bytes = Convert.FromBase64String(imgBase64);
                    // FromStream is given a factory that opens a fresh stream over the decoded
                    // bytes.
                    var image = XImage.FromStream(() => new MemoryStream(bytes));
                    // The smaller ratio fits the picture inside 180 × 140 and keeps its shape. A
                    // 360 × 140 picture gives 0.5, so 180 × 70. Small pictures are enlarged: 90 ×
                    // 70 gives 2, so 180 × 140.
                    double scale = Math.Min(180 / image.PointWidth, 140 / image.PointHeight);
                    pictures.Add((image, image.PointWidth * scale, image.PointHeight * scale));
                }
                catch
                {
                    // Skip invalid images
                }
            }
            // The strip's height is the tallest picture plus 8, with 4 points above the pictures
            // and 4 below. With no readable picture the strip takes no space.
            double pictureX = margin, pictureHeight = pictures.Count > 0 ? pictures.Max(p => p.H) + 8 : 0;
            if (pictureHeight > 0) Room(pictureHeight);
            foreach (var (image, w, h) in pictures)
            {
                gfx.DrawImage(image, pictureX, y + 4, w, h);
                // Pictures are spaced 12 points apart. Two at full width end at 40 + 180 + 12 +
                // 180 = 412, inside the page.
                pictureX += w + 12;
            }
            y += pictureHeight;

            // The header starts a new page unless it and at least one pin row fit.
            Room(row * 2);
            TableHeader();
            bool alternateRow = false;
            foreach (var pin in connector.Pins.OrderBy(p => p.PinNumberNumeric))
            {
                string[] texts = { pin.Function ?? "", pin.SignalType ?? "", pin.Notes ?? "" };
                // The row's height is set by the tallest of the three wrapping columns. The pin
                // number and wire colour are passed through Fit and drawn on one line instead of
                // being wrapped.
                double height = texts.Select((text, i) => Height(text, widths[i + 2] - 6)).Max();
                // When a pin row does not fit, it moves to a new page, and the header is repeated
                // there first.
                if (Room(height)) TableHeader();
                // The shading is drawn before the text so the text sits on top. The first row of
                // each table is unshaded.
                if (alternateRow) gfx.DrawRectangle(shade, margin, y, widths.Sum(), height);
                // The wire colour's fill, with its stripe across the middle, before the code.
                var (primaryHex, secondaryHex) = WireColors.GetStripeColors(pin.WireColor);
                // The swatch is 16 points wide, inset 3 points into the wire column. The code text
                // starts 20 points after the swatch's left edge, in the remaining 100 − 26 = 74
                // points.
                double swatchX = margin + widths[0] + 3;
                if (primaryHex != null)
                {
                    gfx.DrawRectangle(rule, Fill(primaryHex), swatchX, y + 3, 16, row - 6);
                    // The stripe is 3 points high and centred on the row's first-line band, at y +
                    // 8 − 1.5 for a 16-point row.
                    if (secondaryHex != null) gfx.DrawRectangle(Fill(secondaryHex), swatchX, y + row / 2 - 1.5, 16, 3);
                }
                Cells(0, font, XBrushes.Black, IxdeLor.Services.TabularExportService.Fit(gfx, pin.PinNumber ?? "--", font, widths[0] - 6));
                gfx.DrawString(IxdeLor.Services.TabularExportService.Fit(gfx, pin.WireColor ?? "", font, widths[1] - 26), font,
                    XBrushes.Black, Cell(swatchX + 20, widths[1] - 26), XStringFormats.TopLeft);
                Cells(2, font, XBrushes.Black, texts);
                // A thin rule under each pin row separates it from the next, at the row's full
                // height.
                gfx.DrawLine(rule, margin, y + height, margin + widths.Sum(), y + height);
                y += height;
                alternateRow = !alternateRow;
            }
            // The connector's notes follow its table as an ordinary field and go on a new page if
            // they do not fit.
            Field("Notes:", connector.ConnectorNotes);
        }
        // The last page's graphics are disposed before saving. Save is the only write to filePath.
        gfx.Dispose();
        document.Save(filePath);
    }
}
