/*
 * Checks how pinout workbooks are read back into an import result: the header fields, connector
 * blocks, pins, notes, pictures and warnings. ImportWorkbook lets each test fill a single sheet
 * through a delegate, saves it to a unique temp file, imports that file and deletes it. The
 * round-trip test writes with the real exporter instead, and reads back under a day-first culture.
 * That test changes the trial override and the current culture, which are process-wide, so it
 * restores both in its finally block.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using ECUPinoutManager.Models;
using ECUPinoutManager.Services;
using IxdeLor.Services.Licensing;
using Xunit;

namespace IxdeLor.Tests.Pinout;

/// <summary>The read-back of an export goes through the trial gate, so these run with it pinned.</summary>
[Collection("pinned trial")]
public class ExcelImportTests
{
    // A 1x1 PNG.
    private const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==";

    /// <summary>
    /// Builds a workbook with one sheet named "Pins", saves it, then imports it. The finally block
    /// deletes the temp file even if Import throws.
    /// </summary>
    private static ExcelImportResult ImportWorkbook(Action<IXLWorksheet> fill)
    {
        // The "N" GUID format gives a unique name, so repeated runs never collide on the same temp
        // file.
        var path = Path.Combine(Path.GetTempPath(), $"pinout-import-{Guid.NewGuid():N}.xlsx");
        try
        {
            using (var wb = new XLWorkbook())
            {
                // The sheet name matters: a table with no name of its own takes the sheet's name,
                // as the nameless-table test asserts.
                fill(wb.Worksheets.Add("Pins"));
                wb.SaveAs(path);
            }
            // Import only runs after the using block has disposed the saved workbook, so it opens
            // a closed file.
            return ExcelImportService.Import(path);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void AHandMadeWorkbookGivesHeaderConnectorsPinsAndPictures()
    {
        // Layout: a title in the first row, label/value pairs in row 3, a connector block in rows
        // 5 to 11, then a second table from row 14.
        var result = ImportWorkbook(ws =>
        {
            ws.Cell(1, 1).Value = "LS3 Swap Harness";
            ws.Cell(3, 1).Value = "Author:";
            ws.Cell(3, 2).Value = "Sam";
            ws.Cell(3, 4).Value = "Application:";
            ws.Cell(3, 5).Value = "2005 Silvia";

            // The text after the "CONNECTOR: " prefix becomes the connector name "ECU-A".
            ws.Cell(5, 1).Value = "CONNECTOR: ECU-A";
            ws.Cell(6, 1).Value = "Location:";
            ws.Cell(6, 2).Value = "Kick panel";
            ws.Cell(7, 1).Value = "PIN #";
            ws.Cell(7, 2).Value = "WIRE COLOR";
            ws.Cell(7, 3).Value = "COLOR";
            ws.Cell(7, 4).Value = "FUNCTION";
            ws.Cell(7, 5).Value = "SYSTEM";
            // Pin numbers are written as numbers here, but the asserts expect the strings "1" and
            // "2".
            ws.Cell(8, 1).Value = 1;
            ws.Cell(8, 2).Value = "BLK/WHT";
            ws.Cell(8, 3).Value = "▬";
            ws.Cell(8, 4).Value = "GND";
            // Row 9 leaves WIRE COLOR blank, and the assert expects an empty string rather than
            // null.
            ws.Cell(9, 1).Value = 2;
            ws.Cell(9, 4).Value = "TPS";
            ws.Cell(9, 5).Value = "SENSOR";
            // The Notes row below the blank row becomes the connector's notes, not a third pin,
            // which is why the pin count is two.
            ws.Cell(11, 1).Value = "Notes:";
            ws.Cell(11, 2).Value = "Gray plug";
            // The picture is anchored beside ECU-A's header row, so it should be credited to ECU-A
            // and not to the later table.
            using (var ms = new MemoryStream(Convert.FromBase64String(Png)))
                ws.AddPicture(ms).MoveTo(ws.Cell(7, 8));

            // A second table, named by a cell beside its header, with no CONNECTOR row.
            ws.Cell(14, 1).Value = "Pin";
            ws.Cell(14, 2).Value = "Function";
            // The cell beside the header, not a CONNECTOR row, supplies this table's name.
            ws.Cell(14, 4).Value = "Injectors";
            ws.Cell(15, 1).Value = "A";
            ws.Cell(15, 2).Value = "INJ 1";
        });

        Assert.Equal("LS3 Swap Harness", result.Title);
        Assert.Equal("Sam", result.Author);
        Assert.Equal("2005 Silvia", result.Application);
        // Two connectors are expected: the CONNECTOR block and the header-only table.
        Assert.Equal(2, result.Connectors.Count);

        var ecu = result.Connectors[0];
        Assert.Equal("ECU-A", ecu.Name);
        Assert.Equal("Kick panel", ecu.Location);
        Assert.Equal("Gray plug", ecu.Notes);
        Assert.Equal(2, ecu.Pins.Count);
        Assert.Equal(("1", "BLK/WHT", "GND", ""), (ecu.Pins[0].PinNumber, ecu.Pins[0].WireColor, ecu.Pins[0].Function, ecu.Pins[0].SignalType));
        Assert.Equal(("2", "", "TPS", "SENSOR"), (ecu.Pins[1].PinNumber, ecu.Pins[1].WireColor, ecu.Pins[1].Function, ecu.Pins[1].SignalType));
        // Comparing the decoded bytes means any base64 text for the same image passes.
        Assert.Equal(Convert.FromBase64String(Png), Convert.FromBase64String(Assert.Single(ecu.Images)));

        var injectors = result.Connectors[1];
        Assert.Equal("Injectors", injectors.Name);
        Assert.Equal("INJ 1", Assert.Single(injectors.Pins).Function);
        Assert.Empty(injectors.Images);
    }

    [Fact]
    public void AWorkbookWithoutPinTablesImportsNothingAndANamelessTableIsNamedAfterItsSheet()
    {
        // A PIN # header next to an unrelated column yields no connector at all.
        var none = ImportWorkbook(ws =>
        {
            ws.Cell(1, 1).Value = "Shopping list";
            ws.Cell(2, 1).Value = "PIN #";
            ws.Cell(2, 2).Value = "Qty";
        });
        Assert.Empty(none.Connectors);

        // This table has no CONNECTOR row and no name cell, so it takes the sheet name and records
        // exactly one warning.
        var nameless = ImportWorkbook(ws =>
        {
            ws.Cell(1, 1).Value = "PIN #";
            ws.Cell(1, 2).Value = "WIRE COLOR";
            ws.Cell(2, 1).Value = 7;
            ws.Cell(2, 2).Value = "RED";
        });
        var only = Assert.Single(nameless.Connectors);
        Assert.Equal("Pins", only.Name);
        Assert.Equal("7", Assert.Single(only.Pins).PinNumber);
        Assert.Single(nameless.Warnings);
    }

    [Fact]
    public void AnExportReadsBackWithEachPictureOnItsOwnConnectorAndItsDateInADayFirstLocale()
    {
        var path = Path.Combine(Path.GetTempPath(), $"pinout-export-{Guid.NewGuid():N}.xlsx");
        var culture = CultureInfo.CurrentCulture;
        // Setting the override to false lets the export pass the trial gate.
        TrialLimits.Override = () => false;
        // en-GB reads dates day first. The created date has both day and month at twelve or below,
        // so a month-first reading would swap them and fail the date assert.
        CultureInfo.CurrentCulture = new CultureInfo("en-GB");
        try
        {
            // A's second picture sits 10 rows below its first, inside B's block.
            var project = new Project { Title = "SWAP", CreatedDate = new DateTime(2024, 3, 4) };
            // A gets a front and a side view, B only a front view, so A's side picture lands
            // inside B's rows.
            foreach (var (name, views) in new[] { ("A", 2), ("B", 1) })
            {
                var connector = new Connector { Name = name, FrontViewImage = Png, SideViewImage = views > 1 ? Png : null };
                connector.Pins.Add(new Pin { PinNumber = "1" });
                project.Connectors.Add(connector);
            }
            ExportService.ExportProjectToExcel(path, project);

            var result = ExcelImportService.Import(path);
            Assert.Equal(new DateTime(2024, 3, 4), result.Date);
            // Each connector's picture count must match its views, which means A's second picture
            // is credited to A and not to B.
            Assert.Equal(new[] { ("A", 2), ("B", 1) }, result.Connectors.Select(c => (c.Name, c.Images.Count)));
        }
        finally
        {
            // Restores the culture and clears the override so later tests see the defaults.
            CultureInfo.CurrentCulture = culture;
            TrialLimits.Override = null;
            File.Delete(path);
        }
    }
}
