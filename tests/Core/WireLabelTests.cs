using IxdeLor.Helpers;
using IxdeLor.Models;
using Newtonsoft.Json;
using Xunit;

namespace IxdeLor.Tests.Core;

public class WireLabelTests
{
    [Fact]
    public void CombinedLabel_FollowsItsLibraryTemplate_AfterTheBuiltInsWereMadeAgain()
    {
        // The library file holds Full Spec under the id it had on the run that saved it; this run's
        // built-ins were made again with new ids.
        var library = JsonConvert.DeserializeObject<List<WireAttributeTemplate>>(
            JsonConvert.SerializeObject(new[] { WireAttributeTemplate.FindByName("Full Spec") }))!;
        library[0].Id = Guid.NewGuid();
        var label = new WireLabel { LabelType = WireLabelType.Combined, TemplateId = library[0].Id, Text = "W7 BLK 0.35" };

        var renumberedAndRecoloured = new WireConnection { WireId = "W12", Color = "#FF373B", Gauge = "0.5" };

        Assert.Equal("W12 RED 0.5", WireLabelResolver.GetDisplayText(renumberedAndRecoloured, label, ColorCodeStandard.ANSI_NEMA, library));
    }
}
