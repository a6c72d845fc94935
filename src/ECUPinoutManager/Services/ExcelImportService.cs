using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using ECUPinoutManager.Models;

namespace ECUPinoutManager.Services;

/// <summary>One connector read from a workbook: its details, pins and pictures.</summary>
public class ImportedConnector
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Location { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    public string PartNumber { get; set; } = "";
    public string Series { get; set; } = "";
    public string Notes { get; set; } = "";
    public List<Pin> Pins { get; } = new();
    /// <summary>Base64 picture data, in the order the pictures sit on the sheet.</summary>
    public List<string> Images { get; } = new();

    internal bool HasTable;
    internal int StartRow;
}

/// <summary>What a workbook holds: the project header fields and its connectors.</summary>
public class ExcelImportResult
{
    public string Title { get; set; } = "";
    public string Application { get; set; } = "";
    public string Author { get; set; } = "";
    public string Company { get; set; } = "";
    public string CompanyPhone { get; set; } = "";
    public string OriginalEngine { get; set; } = "";
    public string OriginalTransmission { get; set; } = "";
    public string ConversionEngine { get; set; } = "";
    public string ConversionTransmission { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public DateTime? Date { get; set; }
    public List<ImportedConnector> Connectors { get; } = new();
    public List<string> Warnings { get; } = new();
}

/// <summary>
/// Reads pin tables back from a workbook, both the layout ExportService writes and hand-made
/// sheets. A pin table is a header row with a PIN # column and a WIRE COLOR or FUNCTION column;
/// the rows beneath it are pins until a blank row. The connector is named by a
/// "CONNECTOR: name" row above the table, else by another cell in the header row, else by the
/// sheet. "Label:" cells with the value in the cell to their right fill the project header and
/// the current connector's details.
/// </summary>
public static class ExcelImportService
{
    private static readonly Dictionary<string, Action<ExcelImportResult, string>> ProjectLabels = new()
    {
        ["AUTHOR"] = (r, v) => r.Author = v,
        ["COMPANY"] = (r, v) => r.Company = v,
        ["COMPANY PH"] = (r, v) => r.CompanyPhone = v,
        ["COMPANY PHONE"] = (r, v) => r.CompanyPhone = v,
        ["PHONE"] = (r, v) => r.CompanyPhone = v,
        ["APPLICATION"] = (r, v) => r.Application = v,
        ["ORIGINAL ENGINE"] = (r, v) => r.OriginalEngine = v,
        ["ORIGINAL TRANS"] = (r, v) => r.OriginalTransmission = v,
        ["ORIGINAL TRANSMISSION"] = (r, v) => r.OriginalTransmission = v,
        ["CONVERSION ENGINE"] = (r, v) => r.ConversionEngine = v,
        ["CONVERSION TRANS"] = (r, v) => r.ConversionTransmission = v,
        ["CONVERSION TRANSMISSION"] = (r, v) => r.ConversionTransmission = v,
        ["CUSTOMER"] = (r, v) => r.CustomerName = v,
        ["CUSTOMER NAME"] = (r, v) => r.CustomerName = v,
    };

    private static readonly Dictionary<string, Action<ImportedConnector, string>> ConnectorLabels = new()
    {
        ["DESCRIPTION"] = (c, v) => c.Description = v,
        ["LOCATION"] = (c, v) => c.Location = v,
        ["MANUFACTURER"] = (c, v) => c.Manufacturer = v,
        ["PART NUMBER"] = (c, v) => c.PartNumber = v,
        ["PART NO"] = (c, v) => c.PartNumber = v,
        ["P/N"] = (c, v) => c.PartNumber = v,
        ["SERIES"] = (c, v) => c.Series = v,
        ["NOTES"] = (c, v) => c.Notes = v,
    };

    public static ExcelImportResult Import(string filePath)
    {
        var result = new ExcelImportResult();
        // Shared read, so a workbook still open in Excel can be imported.
        using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var workbook = new XLWorkbook(stream);
        foreach (var ws in workbook.Worksheets)
            ReadSheet(ws, result);
        return result;
    }

    private static void ReadSheet(IXLWorksheet ws, ExcelImportResult result)
    {
        var used = ws.RangeUsed();
        if (used == null) return;
        int lastRow = used.LastRow().RowNumber();
        int lastCol = used.LastColumn().ColumnNumber();

        var sheetConnectors = new List<ImportedConnector>();
        ImportedConnector? current = null;
        Dictionary<string, int>? table = null;
        bool titleChecked = !string.IsNullOrEmpty(result.Title);

        for (int r = 1; r <= lastRow; r++)
        {
            var texts = new string[lastCol + 2];
            for (int c = 1; c <= lastCol; c++)
                texts[c] = CellText(ws.Cell(r, c));
            texts[0] = texts[lastCol + 1] = "";

            if (texts.All(string.IsNullOrEmpty))
            {
                // A blank row ends the pin table.
                table = null;
                continue;
            }

            var header = ReadHeader(texts);
            if (header != null)
            {
                titleChecked = true;
                if (current == null || current.HasTable)
                {
                    var name = NameBeside(texts, header);
                    if (string.IsNullOrEmpty(name))
                    {
                        name = sheetConnectors.Count == 0 ? ws.Name : $"{ws.Name} {sheetConnectors.Count + 1}";
                        result.Warnings.Add($"A pin table on sheet '{ws.Name}' (row {r}) has no connector name; it was named '{name}'.");
                    }
                    current = new ImportedConnector { Name = name, StartRow = r };
                    sheetConnectors.Add(current);
                }
                current.HasTable = true;
                table = header;
                continue;
            }

            int connectorCol = Array.FindIndex(texts, t => t != null && t.StartsWith("CONNECTOR:", StringComparison.OrdinalIgnoreCase));
            if (connectorCol > 0)
            {
                titleChecked = true;
                current = new ImportedConnector { Name = texts[connectorCol].Substring("CONNECTOR:".Length).Trim(), StartRow = r };
                sheetConnectors.Add(current);
                table = null;
                continue;
            }

            if (table != null && !ConnectorLabels.ContainsKey(Label(texts[table["PIN"]])))
            {
                string Get(string key) => table.TryGetValue(key, out var c) ? texts[c] : "";
                var pin = new Pin
                {
                    PinNumber = Get("PIN"),
                    WireColor = Get("WIRE COLOR"),
                    Function = Get("FUNCTION"),
                    SignalType = Get("SYSTEM"),
                    Notes = Get("NOTES")
                };
                if (pin.PinNumber != "" || pin.WireColor != "" || pin.Function != "" || pin.SignalType != "" || pin.Notes != "")
                    current!.Pins.Add(pin);
                continue;
            }
            table = null;

            if (!titleChecked)
            {
                // The first text on the sheet is the title unless it is a label.
                titleChecked = true;
                var first = texts.First(t => !string.IsNullOrEmpty(t));
                if (!first.EndsWith(":") && !ProjectLabels.ContainsKey(Label(first)) && !ConnectorLabels.ContainsKey(Label(first)))
                {
                    result.Title = first;
                    continue;
                }
            }

            for (int c = 1; c <= lastCol; c++)
            {
                var label = Label(texts[c]);
                if (label == "") continue;
                var value = texts[c + 1];
                if (label == "DATE")
                {
                    result.Date ??= ReadDate(ws.Cell(r, c + 1), value);
                }
                else if (ProjectLabels.TryGetValue(label, out var setProject))
                {
                    if (value != "") setProject(result, value);
                }
                else if (current != null && ConnectorLabels.TryGetValue(label, out var setConnector))
                {
                    if (value != "") setConnector(current, value);
                }
            }
        }

        // Each picture belongs to the connector the export named it after (<connector>_Image<n>),
        // else to the connector whose block it starts in.
        foreach (var picture in ws.Pictures)
        {
            int row = picture.TopLeftCell.Address.RowNumber;
            var owner = sheetConnectors.FirstOrDefault(c => picture.Name.StartsWith(c.Name + "_Image", StringComparison.Ordinal)
                                                            && int.TryParse(picture.Name.Substring(c.Name.Length + "_Image".Length), out _))
                        ?? sheetConnectors.LastOrDefault(c => c.StartRow <= row);
            if (owner == null)
            {
                result.Warnings.Add($"Picture '{picture.Name}' on sheet '{ws.Name}' is above every connector and was skipped.");
                continue;
            }
            owner.Images.Add(Convert.ToBase64String(picture.ImageStream.ToArray()));
        }

        foreach (var connector in sheetConnectors)
        {
            if (connector.HasTable)
                result.Connectors.Add(connector);
            else
                result.Warnings.Add($"Connector '{connector.Name}' on sheet '{ws.Name}' has no pin table and was skipped.");
        }
    }

    /// <summary>
    /// Column numbers of a pin table header row keyed PIN, WIRE COLOR, FUNCTION, SYSTEM and
    /// NOTES, or null when the row is not one. A bare COLOR column counts as the wire colour
    /// only when there is no WIRE COLOR column (the export's COLOR column is the swatch).
    /// </summary>
    private static Dictionary<string, int>? ReadHeader(string[] texts)
    {
        var columns = new Dictionary<string, int>();
        int bareColor = 0;
        for (int c = 1; c < texts.Length - 1; c++)
        {
            var h = Label(texts[c]);
            string? key = h switch
            {
                "PIN #" or "PIN#" or "PIN" or "PIN NO" or "PIN NO." or "PIN NUMBER" => "PIN",
                "WIRE COLOR" or "WIRE COLOUR" or "WIRE" => "WIRE COLOR",
                "FUNCTION" => "FUNCTION",
                "SYSTEM" or "SIGNAL TYPE" or "SIGNAL" => "SYSTEM",
                "NOTES" or "NOTE" or "COMMENTS" => "NOTES",
                _ => null
            };
            if (h == "COLOR" || h == "COLOUR") bareColor = bareColor == 0 ? c : bareColor;
            if (key != null && !columns.ContainsKey(key)) columns[key] = c;
        }
        if (!columns.ContainsKey("WIRE COLOR") && bareColor > 0) columns["WIRE COLOR"] = bareColor;
        if (!columns.ContainsKey("PIN") || !(columns.ContainsKey("WIRE COLOR") || columns.ContainsKey("FUNCTION")))
            return null;
        return columns;
    }

    /// <summary>Another text in the header row, taken as the connector's name.</summary>
    private static string NameBeside(string[] texts, Dictionary<string, int> header)
    {
        for (int c = 1; c < texts.Length - 1; c++)
        {
            if (string.IsNullOrEmpty(texts[c]) || header.ContainsValue(c)) continue;
            var label = Label(texts[c]);
            if (label == "COLOR" || label == "COLOUR") continue;
            var name = texts[c];
            if (name.StartsWith("CONNECTOR:", StringComparison.OrdinalIgnoreCase))
                name = name.Substring("CONNECTOR:".Length).Trim();
            if (name != "") return name;
        }
        return "";
    }

    /// <summary>Upper-cased text with a trailing colon and doubled spaces removed.</summary>
    private static string Label(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var t = text.Trim().TrimEnd(':').Trim().ToUpperInvariant();
        return string.Join(" ", t.Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    private static string CellText(IXLCell cell)
    {
        var value = cell.Value;
        if (value.IsBlank) return "";
        // Numbers are read without the sheet's format, so pin 1 stays "1" whatever the display.
        if (value.IsNumber) return value.GetNumber().ToString(CultureInfo.InvariantCulture);
        return cell.GetFormattedString().Trim();
    }

    private static DateTime? ReadDate(IXLCell cell, string text)
    {
        if (cell.Value.IsDateTime) return cell.Value.GetDateTime();
        // The export writes the date as text in "M/d/yyyy", '/' being its machine's date separator.
        if (DateTime.TryParseExact(text, "M/d/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            || DateTime.TryParseExact(text, "M/d/yyyy", CultureInfo.CurrentCulture, DateTimeStyles.None, out d)) return d;
        if (DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out d)) return d;
        if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return d;
        return null;
    }
}
