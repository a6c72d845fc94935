using System.Collections.Generic;
using System.Linq;
using IxdeLor.Models;

namespace IxdeLor.Services;

/// <summary>
/// Gives symbols already on a schematic sheet the sheet's default styles, the same ones a new
/// symbol is placed with.
/// </summary>
public static class SchematicDefaultStyles
{
    private const SchematicStyleParts AllParts = SchematicStyleParts.PinStyle | SchematicStyleParts.BlockStyle
        | SchematicStyleParts.ConnectorStyle | SchematicStyleParts.RingTerminalStyle | SchematicStyleParts.ShowManufacturer;

    /// <summary>Applies every default style; returns how many symbols changed.</summary>
    public static int ApplyToAll(SchematicData data, IEnumerable<SymbolInstance> symbols)
        => Apply(data, symbols, AllParts);

    /// <summary>How many symbols differ from the defaults in any of the chosen parts.</summary>
    public static int CountDiffering(SchematicData data, IEnumerable<SymbolInstance> symbols, SchematicStyleParts parts)
        => symbols.Count(s => Differs(data, s, parts));

    /// <summary>Sets the chosen parts to the defaults; returns how many symbols changed.</summary>
    public static int Apply(SchematicData data, IEnumerable<SymbolInstance> symbols, SchematicStyleParts parts)
    {
        int changed = 0;
        foreach (var symbol in symbols.ToList())
        {
            if (!Differs(data, symbol, parts)) continue;
            if (parts.HasFlag(SchematicStyleParts.PinStyle)) symbol.PinStyle = data.DefaultPinStyle;
            if (parts.HasFlag(SchematicStyleParts.BlockStyle)) symbol.BlockStyle = data.DefaultBlockStyle;
            if (parts.HasFlag(SchematicStyleParts.ConnectorStyle)) symbol.ConnectorStyle = data.DefaultConnectorStyle;
            if (parts.HasFlag(SchematicStyleParts.RingTerminalStyle)) symbol.RingTerminalStyle = data.DefaultRingTerminalStyle;
            if (parts.HasFlag(SchematicStyleParts.ShowManufacturer)) symbol.ShowManufacturer = data.DefaultShowManufacturer;
            changed++;
        }
        return changed;
    }

    private static bool Differs(SchematicData data, SymbolInstance symbol, SchematicStyleParts parts)
        => (parts.HasFlag(SchematicStyleParts.PinStyle) && symbol.PinStyle != data.DefaultPinStyle)
           || (parts.HasFlag(SchematicStyleParts.BlockStyle) && symbol.BlockStyle != data.DefaultBlockStyle)
           || (parts.HasFlag(SchematicStyleParts.ConnectorStyle) && symbol.ConnectorStyle != data.DefaultConnectorStyle)
           || (parts.HasFlag(SchematicStyleParts.RingTerminalStyle) && symbol.RingTerminalStyle != data.DefaultRingTerminalStyle)
           || (parts.HasFlag(SchematicStyleParts.ShowManufacturer) && symbol.ShowManufacturer != data.DefaultShowManufacturer);
}
