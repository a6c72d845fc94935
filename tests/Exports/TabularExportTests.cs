/*
 * Checks the tabular exporter's PDF output, its pages appended to an existing PDF, its XLSX and
 * CSV output, and its logo trimming. Each output is read back with PdfPig, ClosedXML or plain file
 * reads. Connections builds a ten-column section whose colour and stripe columns are flagged by
 * index, with white stripes on even-numbered rows. Each test writes into its own temp directory,
 * which Dispose removes afterwards together with its contents.
 */
using ClosedXML.Excel;
using IxdeLor.Services;
using PdfSharpCore.Pdf;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;
using PigDocument = UglyToad.PdfPig.PdfDocument;

namespace IxdeLor.Tests.Exports;

public class TabularExportTests : IDisposable
{
    /// <summary>
    /// Created per test, because xUnit builds a fresh instance of the class for each test.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("ixdelor-exports-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private static List<TabularSection> Connections(int rows) => new()
    {
        new TabularSection
        {
            Name = "Connections",
            Headers = new() { "Wire ID", "From", "From Pin", "To", "To Pin", "Color", "Stripe", "Gauge", "Function", "Length (mm)" },
            ColorColumn = 5, StripeColumn = 6,
            Rows = Enumerable.Range(1, rows).Select(i => new List<string>
                { $"W{i}", "J1", $"{i}", "J2", $"{i}", "Red", i % 2 == 0 ? "White" : "", "18 AWG", "Signal", "254.0" }).ToList()
        }
    };

    [Fact]
    public void PdfReportCarriesTitleAndSection_AndALongTableRunsOnUnderItsHeader()
    {
        var path = Path.Combine(_dir, "list.pdf");
        // The same Export call writes PDF, XLSX or CSV depending on the path's extension, as the
        // tests below also rely on.
        TabularExportService.Export(path, "Demo — Connection List", Connections(120));

        using var pdf = PigDocument.Open(path);
        var pages = pdf.GetPages().ToList();
        Assert.Contains("Demo", pages[0].Text);
        Assert.Contains("Connections", pages[0].Text);
        // 120 rows do not fit on one page, so the table continues onto at least a second page, and
        // that page must repeat the header row.
        Assert.True(pages.Count >= 2);
        Assert.Contains("Wire ID", pages[1].Text);
        Assert.Contains("W120", string.Join(" ", pages.Select(p => p.Text)));
    }

    [Fact]
    public void ReportPagesFollowTheDrawingsPages()
    {
        var path = Path.Combine(_dir, "drawing.pdf");
        // The PdfSharpCore document is saved and disposed before PdfPig opens the file.
        using (var document = new PdfDocument())
        {
            document.AddPage();
            TabularExportService.AppendPdfPages(document, "Bill of Materials", Connections(2));
            document.Save(path);
        }

        using var pdf = PigDocument.Open(path);
        var pages = pdf.GetPages().ToList();
        // The result is one drawing page plus one report page, since two rows fit under the title
        // on a single page.
        Assert.Equal(2, pages.Count);
        Assert.DoesNotContain("Bill of Materials", pages[0].Text);
        Assert.Contains("Bill of Materials", pages[1].Text);
    }

    [Fact]
    public void WorkbookHasASheetPerSectionWithNumbersAsNumbers()
    {
        var sections = Connections(2);
        sections.Add(new TabularSection
        {
            Name = "Splices",
            Headers = new() { "Qty", "Type", "Part Number", "Ref Designators" },
            Rows = new() { new() { "2", "Crimp", "007", "S1, S2" } }
        });
        var path = Path.Combine(_dir, "bom.xlsx");
        TabularExportService.Export(path, "BOM", sections);

        using var workbook = new XLWorkbook(path);
        Assert.Equal(new[] { "Connections", "Splices" }, workbook.Worksheets.Select(w => w.Name));
        var splices = workbook.Worksheet("Splices");
        Assert.Equal("Ref Designators", splices.Cell(1, 4).GetString());
        // Numeric text such as "2" is stored as a number and read back as 2.0.
        Assert.Equal(2.0, splices.Cell(2, 1).GetDouble());
        // A part number with a leading zero keeps its zero.
        Assert.Equal("007", splices.Cell(2, 3).GetString());
        // Row 1 holds the headers, so wire W2 lands on row 3.
        Assert.Equal("W2", workbook.Worksheet("Connections").Cell(3, 1).GetString());
    }

    [Fact]
    public void CsvQuotesCellsThatHoldSeparators()
    {
        var path = Path.Combine(_dir, "bom.csv");
        TabularExportService.Export(path, "BOM", new List<TabularSection>
        {
            new() { Name = "Splices", Headers = new() { "Qty", "Ref Designators" }, Rows = new() { new() { "2", "S1, S2" } } }
        });

        var lines = File.ReadAllLines(path);
        Assert.Equal("Qty,Ref Designators", lines[0]);
        // The comma inside the cell forces quotes, while cells without a separator are written
        // bare.
        Assert.Equal("2,\"S1, S2\"", lines[1]);
    }

    [Fact]
    public void LogoIsTrimmedToItsVisibleContent()
    {
        // A 100 x 60 white image gets a black block covering x 20 to 49 and y 10 to 34. Trimming
        // the white margin should leave exactly 30 x 25.
        using var image = new Image<Rgba32>(100, 60, new Rgba32(255, 255, 255, 255));
        for (int y = 10; y < 35; y++)
            for (int x = 20; x < 50; x++)
                image[x, y] = new Rgba32(0, 0, 0, 255);
        using var stream = new MemoryStream();
        image.SaveAsPng(stream);

        var trimmed = TabularExportService.TrimLogoMargins(stream.ToArray());

        using var result = Image.Load<Rgba32>(trimmed);
        Assert.Equal((30, 25), (result.Width, result.Height));
    }
}
