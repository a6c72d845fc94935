using System;
using System.Collections.Generic;
using System.Linq;
using IxdeLor.Models;

namespace IxdeLor.Services;

/// <summary>
/// Sync a connector symbol's pins against a part-library edit without scrambling them.
/// Existing pins are matched by Number (then Name then index) and kept as-is; a genuinely
/// new pin is placed spaced out along the connector's pin run rather than stacked at a
/// reset origin.
/// </summary>
public static class ConnectorSymbolPinSync
{
    /// <summary>
    /// Mutates and returns desired. A matched row takes the old pin's Id, label offset and
    /// connection state. Position and orientation carry over only when preserveGeometry is set.
    /// </summary>
    public static List<PinInstance> Merge(
        IReadOnlyList<PinInstance> existing,
        List<PinInstance> desired,
        Func<Guid, bool> isReferenced,
        bool preserveGeometry)
    {
        var used = new HashSet<int>();
        var matchedNew = new List<PinInstance>();
        var newPins = new List<PinInstance>();

        // Number and name matches are claimed first, so a positional fallback cannot take a
        // slot that a later row matches by number or name.
        var matches = new int[desired.Count];
        for (var i = 0; i < desired.Count; i++)
        {
            matches[i] = FindMatch(existing, used, desired[i], existing.Count);
            if (matches[i] >= 0) used.Add(matches[i]);
        }

        for (var i = 0; i < desired.Count; i++)
        {
            var d = desired[i];
            // Claimed indices are skipped, so each existing pin is matched at most once and
            // earlier desired rows win.
            var match = matches[i] >= 0 ? matches[i] : FindMatch(existing, used, d, i);
            if (match < 0) { newPins.Add(d); continue; }

            var old = existing[match];
            used.Add(match);
            d.Id = old.Id;
            d.LabelOffset = old.LabelOffset;
            d.IsConnected = old.IsConnected;
            d.ConnectedWireId = old.ConnectedWireId;
            if (preserveGeometry)
            {
                d.Position = old.Position;
                d.Orientation = old.Orientation;
            }
            matchedNew.Add(d);
        }

        // New pins need at least one kept pin to place against. Otherwise they keep whatever
        // position they came with.
        if (preserveGeometry && newPins.Count > 0 && matchedNew.Count > 0)
            PlaceAlong(matchedNew, newPins);

        // Keep a dropped pin whose id is still referenced.
        for (var i = 0; i < existing.Count; i++)
            if (!used.Contains(i) && isReferenced(existing[i].Id))
                desired.Add(existing[i]);
        return desired;
    }

    /// <summary>Index of the existing pin a desired row updates, or -1 when it is new.</summary>
    private static int FindMatch(IReadOnlyList<PinInstance> existing, HashSet<int> used, PinInstance desired, int desiredIndex)
    {
        int Scan(Func<PinInstance, bool> predicate)
        {
            for (var i = 0; i < existing.Count; i++)
                if (!used.Contains(i) && predicate(existing[i])) return i;
            return -1;
        }
        var byNumber = string.IsNullOrWhiteSpace(desired.Number) ? -1
            : Scan(p => string.Equals(p.Number, desired.Number, StringComparison.OrdinalIgnoreCase));
        if (byNumber >= 0) return byNumber;
        var byName = string.IsNullOrWhiteSpace(desired.Name) ? -1
            : Scan(p => string.Equals(p.Name, desired.Name, StringComparison.OrdinalIgnoreCase));
        if (byName >= 0) return byName;
        // The positional fallback is used only when that slot is still unclaimed.
        return desiredIndex < existing.Count && !used.Contains(desiredIndex) ? desiredIndex : -1;
    }

    private static void PlaceAlong(List<PinInstance> anchors, List<PinInstance> newPins)
    {
        var xs = anchors.Select(p => p.Position.X).ToList();
        var ys = anchors.Select(p => p.Position.Y).ToList();
        // The majority orientation wins. On a tie, the orientation seen first among the anchors
        // wins.
        var orient = anchors.GroupBy(p => p.Orientation).OrderByDescending(g => g.Count()).First().Key;

        // A single anchor cannot tell the run's axis from its own position, so a lone pin is
        // stepped along whichever axis it faces.
        var alongY = anchors.Count == 1
            ? orient is PinOrientation.Left or PinOrientation.Right
            : ys.Max() - ys.Min() >= xs.Max() - xs.Min();
        var run = alongY ? ys : xs;

        // Default spacing when the run has a single position or all anchors coincide.
        double step = 20;
        if (run.Count > 1)
        {
            var sorted = run.OrderBy(v => v).ToList();
            // Median gap, ignoring near-duplicate coordinates, so one wide gap does not set the
            // spacing. For Y values 0, 20, 40 and 100, the gaps are 20, 20 and 60, so the step is
            // 20.
            var gaps = sorted.Zip(sorted.Skip(1), (a, b) => b - a).Where(g => g > 0.01).OrderBy(g => g).ToList();
            if (gaps.Count > 0) step = gaps[gaps.Count / 2];
        }

        // New pins continue past the far end of the run at the anchors' average cross coordinate.
        // With an edge of 40 and a step of 20, they land at 60, 80 and so on.
        var edge = run.Max();
        var cross = alongY ? xs.Average() : ys.Average();
        for (var i = 0; i < newPins.Count; i++)
        {
            var along = edge + step * (i + 1);
            newPins[i].Position = alongY ? new Point2D(cross, along) : new Point2D(along, cross);
            newPins[i].Orientation = orient;
        }
    }
}
