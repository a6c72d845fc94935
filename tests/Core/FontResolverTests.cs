using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using IxdeLor.Services;
using PdfSharpCore.Drawing;
using PdfSharpCore.Fonts;
using PdfSharpCore.Pdf;
using Xunit;

namespace IxdeLor.Tests.Core;

internal static class ShippedFonts
{
    // As App.OnStartup does, before any PDF is drawn: PdfSharpCore otherwise falls back to its
    // own resolver, which reads the machine's installed fonts.
    [ModuleInitializer]
    internal static void Install() => GlobalFontSettings.FontResolver = new EmbeddedFontResolver();
}

public class FontResolverTests
{
    [Fact]
    public void PdfText_UsesTheFontsShippedInTheProgram()
    {
        var resolver = new EmbeddedFontResolver();
        Assert.Equal("LiberationMono-Regular.ttf", resolver.ResolveTypeface("Ubuntu Mono", false, false).FaceName);
        var boldSans = resolver.ResolveTypeface("Arial", true, false);
        Assert.Equal("LiberationSans-Bold.ttf", boldSans.FaceName);
        Assert.False(boldSans.MustSimulateBold);
        Assert.True(resolver.ResolveTypeface("Ubuntu Mono", true, false).MustSimulateBold);
        Assert.NotEmpty(resolver.GetFont(boldSans.FaceName));

        // With the resolver installed, a PDF draws with the shipped fonts, not the machine's.
        using var document = new PdfDocument();
        using (var gfx = XGraphics.FromPdfPage(document.AddPage()))
        {
            gfx.DrawString("J1-3 → J2-5", new XFont("Arial", 10, XFontStyle.Bold), XBrushes.Black, 20, 20);
            gfx.DrawString("W12 BLK/WHT", new XFont("Ubuntu Mono", 8), XBrushes.Black, 20, 40);
        }
        using var stream = new MemoryStream();
        document.Save(stream, false);
        var pdf = Encoding.Latin1.GetString(stream.ToArray());
        Assert.Contains("+Liberation#20Sans,Bold", pdf);
        Assert.Contains("+Liberation#20Mono", pdf);
    }
}
