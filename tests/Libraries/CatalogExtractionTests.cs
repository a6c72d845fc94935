/*
 * Checks connector extraction from a catalog in three ways. The first sends a one-line PDF through
 * ExtractWithClaudeAsync to a local endpoint and maps the single result to a library connector.
 * The second checks how ExtractedConnectorMapper cleans up raw extracted fields. The third checks
 * that the pattern extractor reads the gender from the text. CatalogPdf writes a real temporary
 * PDF, so the async test has a file path to hand over.
 */
using IxdeLor.Models;
using IxdeLor.Services;
using IxdeLor.Stubs;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace IxdeLor.Tests.Libraries;

public class CatalogExtractionTests
{
    /// <summary>
    /// Builds a single-page A4 PDF with the line in 12 pt Helvetica near the top of the page. It
    /// writes the file under a GUID-based temp name, so parallel runs never share a path, and
    /// returns that path; nothing here deletes the file.
    /// </summary>
    private static string CatalogPdf(string line)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        builder.AddPage(PageSize.A4).AddText(line, 12, new PdfPoint(40, 700), font);
        var path = Path.Combine(Path.GetTempPath(), "ixdelor-catalog-" + Guid.NewGuid().ToString("N") + ".pdf");
        File.WriteAllBytes(path, builder.Build());
        return path;
    }

    [Fact]
    public async Task WizardRequestComesBackAsALibraryConnector()
    {
        var extractor = new AIConnectorExtractorService
        {
            AnthropicEndpoint = IxdeLor.Tests.Licensing.LocalStandIns.FreeBase() + "v1/messages"
        };
        // The responder is started on exactly the URL the extractor was given, after the property
        // is set, so the extraction request below is answered locally.
        AIProviderStandIn.StartFor(extractor.AnthropicEndpoint);

        var found = await extractor.ExtractWithClaudeAsync(CatalogPdf("DT06-4S Plug 4 Pin housing"), "test-key");

        // Assert.Single both proves that exactly one connector came back and unwraps it for the
        // mapper.
        var extracted = Assert.Single(found);
        var connector = ExtractedConnectorMapper.ToConnector(extracted);
        Assert.Equal("DT06-4S", connector.PartNumber);
        Assert.Equal("Deutsch", connector.Manufacturer);
        Assert.Equal("Male", connector.Gender);
        Assert.Equal("4", connector.Positions);
        Assert.Equal(new[] { "1", "2", "3", "4" }, connector.Pins.Select(p => p.Number));
        Assert.Equal(2.54, connector.Pitch);
    }

    [Fact]
    public void MapperBuildsPinsFromPositionsAndDropsAHalfTemperatureRange()
    {
        // The part number has padding and an en dash, Positions is padded, the pin list is empty
        // and only a minimum temperature is given. The mapper is expected to trim, turn the dash
        // into a hyphen, build six pins from Positions and leave OperatingTemp null rather than
        // keep half a range.
        var connector = ExtractedConnectorMapper.ToConnector(new ExtractedConnector
        {
            PartNumber = " 1-968857\u20131 ", Positions = " 6 ", PinConfiguration = new(), TempMinC = -40
        });

        Assert.Equal("1-968857-1", connector.PartNumber);
        Assert.Equal("6", connector.Positions);
        Assert.Equal(6, connector.Pins.Count);
        Assert.Null(connector.OperatingTemp);
    }

    [Fact]
    public void AFemaleHousingIsNotReadAsMale()
    {
        var found = new AIConnectorExtractorService().ExtractWithPatterns("DT06-4S Female housing 4 Pin");

        Assert.Equal("Female", Assert.Single(found).Gender);
    }
}
