using System;
using System.Collections.Generic;
using System.Windows;
using System.Linq;
using System.Text.RegularExpressions;
using System.Globalization;
using IxdeLor.Models;

namespace IxdeLor.Services
{
    /// <summary>
    /// The order in which wires get their new numbers: by their present number, or by where
    /// each wire starts along X or Y.
    /// </summary>
    public enum WireNumberOrder
    {
        CurrentNumber,
        XAscending,
        XDescending,
        YAscending,
        YDescending
    }

    /// <summary>
    /// One entry handed to the renumbering math — a name plus, when the wire end has
    /// one, its position. Both the formboard (<see cref="FormboardWire"/>) and the
    /// schematic (<see cref="WireConnection"/>) feed this, so the chip logic, the
    /// ordering, and the overflow guard are written once and agree everywhere.
    /// </summary>
    public readonly record struct WireRenumberEntry(string Name, Point2D? Position);

    /// <summary>
    /// Renumbers wires by a position order.
    ///
    /// <para>Pure — nothing here touches a machine, a window, or the app state. The
    /// three callers (formboard, schematic, standalone drawing) read <b>and</b> write
    /// the wires their way, but the <b>numbers</b> they apply come out of one place,
    /// so the same order can't renumber a harness three different ways.</para>
    /// </summary>
    public static class WireRenumbering
    {
        /// <summary>
        /// The order chips, shared by formboard, schematic and the standalone
        /// drawing, so they agree automatically.
        /// </summary>
        public static readonly (WireNumberOrder Order, string Text)[] Orders =
        {
            (WireNumberOrder.CurrentNumber, "Current wire number"),
            (WireNumberOrder.XAscending,    "X+  ·  Left to right"),
            (WireNumberOrder.XDescending,   "X−  ·  Right to left"),
            (WireNumberOrder.YAscending,    "Y+  ·  Top to bottom"),
            (WireNumberOrder.YDescending,   "Y−  ·  Bottom to top"),
        };

        /// <summary>
        /// The number each wire should carry, in the input order.
        ///
        /// <para>Numbers run <c>W1</c>, <c>W2</c>, <c>W3</c> … in the sorted order,
        /// with no gap and no duplicate, by construction.</para>
        ///
        /// <para><c>null</c> when <paramref name="start"/> isn't a greater-than-zero
        /// whole number, or when numbering would run past <c>int.MaxValue</c>.</para>
        /// </summary>
        public static string[]? Numbers(IReadOnlyList<WireRenumberEntry> entries,
            int start, WireNumberOrder order, string prefix = "W")
        {
            // The last number is start + Count − 1 and must fit in an int. The check is written as
            // a subtraction so it cannot overflow itself. Example: start = int.MaxValue allows
            // exactly one entry. An empty list passes and yields an empty array.
            if (start <= 0 || entries.Count > int.MaxValue - start + 1)
                return null;
            
            // Normalise at the single edge where a typed value turns into a final
            // name, so every caller picks up the same shape.
            var stem = (prefix ?? "").Trim();

            // Sorted in INDICES, so the mapping back to wires is never ambiguous
            // about which wire was which — including when startPoints are equal.
            var sequence = Enumerable.Range(0, entries.Count).ToList();
            // List.Sort is not stable, so the comparer ends on the index, which makes the result
            // depend only on the entries.
            sequence.Sort((l, r) =>
            {
                if (order != WireNumberOrder.CurrentNumber)
                {
                    // Missing and non-finite positions are treated alike. Two unplaced wires fall
                    // through to the name order below.
                    var pl = Defined(entries[l].Position);
                    var pr = Defined(entries[r].Position);
                    if (pl is { } a && pr is { } b)
                    {
                        // The chip decides whether the first key is X or Y, and
                        // whether that key runs descending.
                        var xKeyRank = order == WireNumberOrder.XAscending || order == WireNumberOrder.XDescending;
                        var descending = order == WireNumberOrder.XDescending || order == WireNumberOrder.YDescending;
                        // Primary axis first, then the other one, so ties are
                        // deterministic instead of holding the input order.
                        var pg = xKeyRank ? a.X.CompareTo(b.X) : a.Y.CompareTo(b.Y);
                        if (pg != 0) return descending ? -pg : pg;
                        // Only the primary key flips for a descending chip, and the secondary key
                        // always runs ascending. Example: with XDescending, two wires at X 5 put
                        // the smaller Y first.
                        var pn = xKeyRank ? a.Y.CompareTo(b.Y) : a.X.CompareTo(b.X);
                        if (pn != 0) return pn;
                    }
                    // A wire nobody can place goes last, and keeps its own order,
                    // rather than reading as being at 0,0.
                    else if (pl.HasValue != pr.HasValue)
                        return pl.HasValue ? -1 : 1;
                }
                // By the number at the end of the name, so W2 comes before W10;
                // ties go to the name, then to the input order.
                var rg = RunOf(entries[l].Name).CompareTo(RunOf(entries[r].Name));
                if (rg != 0) return rg;
                var byName = StringComparer.OrdinalIgnoreCase.Compare(entries[l].Name, entries[r].Name);
                return byName != 0 ? byName : l.CompareTo(r);
            });

            // Each number is written at the wire's original index, so the result lines up with
            // entries. Example: [W3 at X 50, W1 at X 10] with XAscending and start 1 gives ["W2",
            // "W1"].
            var numbers = new string[entries.Count];
            for (int i = 0; i < sequence.Count; i++)
                numbers[sequence[i]] = stem + (start + i).ToString(CultureInfo.InvariantCulture);
            return numbers;
        }

        /// <summary>
        /// Where a formboard wire starts, for ordering — the loose end if it has one,
        /// else the splice, else the pin the wire is bound to, else the node it's
        /// anchored to, else <c>null</c>.
        /// </summary>
        public static Point2D? StartPosition(FormboardWire wire) =>
            wire.StartLooseEnd is { } loose ? loose.Position
            : wire.StartSplice is { } splice ? splice.Position
            : HarnessNodeGeometry.PinPosition(wire.StartNode, wire.StartPin)
              ?? wire.StartNode?.Position;

        /// <summary>
        /// Where a schematic wire starts — via <i>its</i> symbol pin or splice, reading
        /// the live data the wire is bound to, else its first waypoint.
        /// </summary>
        public static Point2D? StartPosition(WireConnection wire, SchematicData data)
        {
            // A symbol id that names no symbol in data falls through to the splice check, then to
            // the first waypoint. No waypoints gives null, and the wire sorts last.
            if (wire.FromSymbolId is { } symbolId
                && data.Symbols.FirstOrDefault(s => s.Id == symbolId) is { } symbol)
            {
                var pin = symbol.Pins.FirstOrDefault(p => p.Id == wire.FromPinId);
                // A resolved pin is placed via AbsolutePinPosition; when the id
                // doesn't resolve to a pin, fall back to the symbol's position.
                return pin is not null ? symbol.AbsolutePinPosition(pin) : symbol.Position;
            }
            if (wire.FromSpliceId is { } spliceId
                && data.Splices.FirstOrDefault(s => s.Id == spliceId) is { } splice)
                return splice.Position;
            return wire.Waypoints.Count > 0 ? wire.Waypoints[0] : null;
        }

        /// <summary>
        /// Drops a position that could upset a sort — NaN or infinite. Either
        /// coordinate out of range makes the whole point unusable, and a half-valid
        /// pair would order some comparisons one way and the rest another.
        /// </summary>
        internal static Point2D? Defined(Point2D? p) =>
            p is { } v && double.IsFinite(v.X) && double.IsFinite(v.Y) ? v : null;

        /// <summary>
        /// The run of digits at the end of a wire's name, for ordering.
        ///
        /// <para>A name without trailing digits ("TEST", "X"), or with a run too long
        /// for a number, sorts after every numbered wire.</para>
        /// </summary>
        internal static long RunOf(string name)
        {
            // [0-9] matches ASCII digits only, and NumberStyles.None rejects signs and spaces. A
            // name with no trailing digits, or with more than a long holds, fails TryParse.
            // Example: "W2" gives 2 and "W10" gives 10.
            var match = Regex.Match(name, "[0-9]+$");
            return long.TryParse(match.Value, NumberStyles.None, CultureInfo.InvariantCulture, out var n)
                ? n
                : long.MaxValue;
        }
    }
}
