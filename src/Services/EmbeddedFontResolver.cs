using System;
using System.Collections.Concurrent;
using System.IO;
using PdfSharpCore.Fonts;

namespace IxdeLor.Services;

/// <summary>
/// Serves PDF export the fonts that ship inside the program (src/Fonts, Liberation Sans and
/// Liberation Mono), so a PDF looks the same on every machine whatever fonts it has installed.
/// Monospaced families (Ubuntu Mono, Consolas, Courier...) get Liberation Mono; every other
/// family gets Liberation Sans, which has Arial's metrics. Missing styles are simulated.
/// </summary>
public class EmbeddedFontResolver : IFontResolver
{
    private const string SansRegular = "LiberationSans-Regular.ttf";
    private const string SansBold = "LiberationSans-Bold.ttf";
    private const string MonoRegular = "LiberationMono-Regular.ttf";
    private const string ResourcePrefix = "IxdeLor.Fonts.";

    private static readonly ConcurrentDictionary<string, byte[]> Cache = new();

    public string DefaultFontName => "Liberation Sans";

    public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
    {
        if (IsMonospace(familyName))
            return new FontResolverInfo(MonoRegular, isBold, isItalic);
        return new FontResolverInfo(isBold ? SansBold : SansRegular, false, isItalic);
    }

    public byte[] GetFont(string faceName)
        => Cache.GetOrAdd(faceName, name =>
        {
            using var stream = typeof(EmbeddedFontResolver).Assembly.GetManifestResourceStream(ResourcePrefix + name)
                               ?? throw new FileNotFoundException("The font is not built into the program.", name);
            using var copy = new MemoryStream();
            stream.CopyTo(copy);
            return copy.ToArray();
        });

    private static bool IsMonospace(string? family)
    {
        var name = (family ?? "").Trim();
        return name.Contains("Mono", StringComparison.OrdinalIgnoreCase)
               || name.Contains("Courier", StringComparison.OrdinalIgnoreCase)
               || name.Contains("Consolas", StringComparison.OrdinalIgnoreCase)
               || name.Contains("Console", StringComparison.OrdinalIgnoreCase)
               || name.Contains("Code", StringComparison.OrdinalIgnoreCase);
    }
}
