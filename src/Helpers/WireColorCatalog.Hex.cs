using System;
using System.Linq;

namespace IxdeLor.Helpers;

public static partial class WireColorCatalog
{
    /// <summary>"#RRGGBB" in upper case for any hex spelling ("fff", "#ffffff"); other text trimmed as it is.</summary>
    public static string Normalize(string? hex)
    {
        var s = (hex ?? "").Trim().TrimStart('#').ToUpperInvariant();
        if (s.Length == 3) s = $"{s[0]}{s[0]}{s[1]}{s[1]}{s[2]}{s[2]}";
        return s.Length == 6 && s.All(Uri.IsHexDigit) ? "#" + s : (hex ?? "").Trim();
    }
}
