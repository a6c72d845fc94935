using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using IxdeLor.Models;

namespace IxdeLor.Services;

/// <summary>
/// The "Twisted Pair #n" callout: a sheet table listing the pair's wires with their end to end
/// connections and the twist rate. The table remembers its pair (in Source) so it can be kept
/// up to date when the wires or the rate change.
/// </summary>
public static class TwistedPairCallout
{
    private const string SourcePrefix = "twist:";
    private const double PointsPerFoot = 12 * 72.0;

    /// <summary>Twist rates offered in the menu, turns per foot.</summary>
    public static readonly IReadOnlyList<double> TurnPresets = new[] { 4.0, 6.0, 8.0, 10.0, 12.0, 16.0, 20.0 };

    /// <summary>The pair number in a designator such as "TP3" (3); 1 when it has none.</summary>
    public static int NumberOf(string? designator)
    {
        var digits = new string((designator ?? "").Reverse().TakeWhile(char.IsDigit).Reverse().ToArray());
        return int.TryParse(digits, out int n) && n > 0 ? n : 1;
    }

    /// <summary>A schematic pair's rate: one turn per twist pitch (in points).</summary>
    public static double TurnsPerFoot(TwistedPairGroup group) => PointsPerFoot / Math.Max(1, group.TwistPitch);

    /// <summary>"J1-3 → J2-5" for a formboard wire.</summary>
    public static string Connection(FormboardWire wire)
    {
        var (fromDes, fromPin) = HarnessTables.WireEndpoint(wire, true);
        var (toDes, toPin) = HarnessTables.WireEndpoint(wire, false);
        return End(fromDes, fromPin) + " → " + End(toDes, toPin);
    }

    /// <summary>One line per wire of a formboard pair that is on the board.</summary>
    public static List<(string Wire, string Connection)> Lines(FormboardTwistedPair pair, FormboardData data)
        => pair.WireIds.Select(id => data.Wires.FirstOrDefault(w => w.Id == id))
            .Where(w => w != null)
            .Select(w => (w!.WireId ?? "", Connection(w)))
            .ToList();

    /// <summary>One line per wire of a schematic pair that is on the sheet.</summary>
    public static List<(string Wire, string Connection)> Lines(TwistedPairGroup group, SchematicData data)
    {
        var lines = new List<(string, string)>();
        foreach (var id in group.WireIds)
        {
            var wire = data.Wires.FirstOrDefault(w => w.Id == id);
            if (wire == null) continue;
            string from = SchematicEnd(data, wire.FromSymbolId, wire.FromPinId, wire.FromSpliceId);
            string to = SchematicEnd(data, wire.ToSymbolId, wire.ToPinId, wire.ToSpliceId);
            lines.Add((wire.WireId ?? "", from + " → " + to));
        }
        return lines;
    }

    public static SheetTable Build(Guid pairId, int number, IReadOnlyList<(string Wire, string Connection)> lines, double turnsPerFoot)
    {
        var table = new SheetTable
        {
            Name = $"Twisted Pair #{number}",
            HeaderRow = true,
            FontSize = 9,
            RowHeight = 16,
            Source = SourcePrefix + pairId,
        };
        table.ColumnWidths.AddRange(new[] { 60.0, 170.0 });
        Fill(table, number, lines, turnsPerFoot);
        return table;
    }

    /// <summary>The pair a callout belongs to, or null for any other table.</summary>
    public static Guid? PairIdOf(SheetTable? table)
        => table?.Source is { } source && source.StartsWith(SourcePrefix, StringComparison.Ordinal)
           && Guid.TryParse(source.AsSpan(SourcePrefix.Length), out var id) ? id : null;

    /// <summary>Rewrites the callout's title and rows; true when anything changed.</summary>
    public static bool Fill(SheetTable table, int number, IReadOnlyList<(string Wire, string Connection)> lines, double turnsPerFoot)
    {
        var rows = new List<List<string>> { new() { "WIRE", "CONNECTION" } };
        rows.AddRange(lines.Select(l => new List<string> { l.Wire, l.Connection }));
        rows.Add(new List<string> { "TWIST", turnsPerFoot.ToString("0.##", CultureInfo.CurrentCulture) + " turns/ft" });
        string title = $"TWISTED PAIR #{number}";

        bool same = table.Title == title && table.Rows.Count == rows.Count
                    && table.Rows.Zip(rows).All(p => p.First.SequenceEqual(p.Second));
        if (same) return false;
        table.Title = title;
        table.Rows = rows;
        table.Normalize();
        return true;
    }

    private static string End(string designator, string pin)
        => string.IsNullOrEmpty(pin) ? (designator.Length > 0 ? designator : "?") : designator + "-" + pin;

    private static string SchematicEnd(SchematicData data, Guid? symbolId, Guid? pinId, Guid? spliceId)
    {
        if (spliceId is { } sid)
        {
            var splice = data.Splices.FirstOrDefault(s => s.Id == sid);
            if (splice != null) return string.IsNullOrEmpty(splice.Name) ? "Splice" : splice.Name;
            var spliceSymbol = data.Symbols.FirstOrDefault(s => s.Id == sid);
            if (spliceSymbol != null) return spliceSymbol.Designator;
        }
        var symbol = symbolId is { } id ? data.Symbols.FirstOrDefault(s => s.Id == id) : null;
        if (symbol == null) return "?";
        var pin = pinId is { } p ? symbol.Pins.FirstOrDefault(x => x.Id == p) : null;
        return End(symbol.Designator, pin?.Number ?? "");
    }
}
