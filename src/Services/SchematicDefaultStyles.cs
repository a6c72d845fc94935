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

    /// <summary>How many symbols differ from the defaults in any of the chosen parts that apply to them.</summary>
    public static int CountDiffering(SchematicData data, IEnumerable<SymbolInstance> symbols, SchematicStyleParts parts)
        => symbols.Count(s => Differs(data, s, PartsFor(s.Type, parts)));

    /// <summary>Sets the chosen parts that apply to each symbol to the defaults; returns how many symbols changed.</summary>
    public static int Apply(SchematicData data, IEnumerable<SymbolInstance> symbols, SchematicStyleParts parts)
    {
        int changed = 0;
        foreach (var symbol in symbols.ToList())
        {
            var own = PartsFor(symbol.Type, parts);
            if (!Differs(data, symbol, own)) continue;
            if (own.HasFlag(SchematicStyleParts.PinStyle)) symbol.PinStyle = data.DefaultPinStyle;
            if (own.HasFlag(SchematicStyleParts.BlockStyle)) symbol.BlockStyle = data.DefaultBlockStyle;
            if (own.HasFlag(SchematicStyleParts.ConnectorStyle)) symbol.ConnectorStyle = data.DefaultConnectorStyle;
            if (own.HasFlag(SchematicStyleParts.RingTerminalStyle)) symbol.RingTerminalStyle = data.DefaultRingTerminalStyle;
            if (own.HasFlag(SchematicStyleParts.ShowManufacturer)) symbol.ShowManufacturer = data.DefaultShowManufacturer;
            changed++;
        }
        return changed;
    }

    /// <summary>The chosen parts that apply to a symbol of this type, i.e. that its drawing shows: pin style to
    /// every symbol but splices and junctions (no pins), the manufacturer to connectors and custom blocks only,
    /// each body style only to its own type (connector, block, ring terminal).</summary>
    private static SchematicStyleParts PartsFor(SymbolType type, SchematicStyleParts parts)
        => parts & ((type is SymbolType.Splice or SymbolType.Junction ? SchematicStyleParts.None : SchematicStyleParts.PinStyle) | type switch
        {
            SymbolType.Connector => SchematicStyleParts.ConnectorStyle | SchematicStyleParts.ShowManufacturer,
            SymbolType.CustomBlock => SchematicStyleParts.BlockStyle | SchematicStyleParts.ShowManufacturer,
            SymbolType.RingTerminal => SchematicStyleParts.RingTerminalStyle,
            _ => SchematicStyleParts.None
        });

    private static bool Differs(SchematicData data, SymbolInstance symbol, SchematicStyleParts parts)
        => (parts.HasFlag(SchematicStyleParts.PinStyle) && symbol.PinStyle != data.DefaultPinStyle)
           || (parts.HasFlag(SchematicStyleParts.BlockStyle) && symbol.BlockStyle != data.DefaultBlockStyle)
           || (parts.HasFlag(SchematicStyleParts.ConnectorStyle) && symbol.ConnectorStyle != data.DefaultConnectorStyle)
           || (parts.HasFlag(SchematicStyleParts.RingTerminalStyle) && symbol.RingTerminalStyle != data.DefaultRingTerminalStyle)
           || (parts.HasFlag(SchematicStyleParts.ShowManufacturer) && symbol.ShowManufacturer != data.DefaultShowManufacturer);
}
