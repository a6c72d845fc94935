using System;
using System.Collections.Generic;
using System.Linq;
using IxdeLor.Models;

namespace IxdeLor.Services;

/// <summary>
/// Pin-anchored wire routing shared by the design canvas’s Auto-route and
/// the editor’s Auto-fit.
///
/// Every pin has an EXIT DIRECTION — the way its wire leaves the symbol,
/// perpendicular to that side. Each wire end first runs a short stub along
/// its exit before the router bends it.
/// </summary>
public static class SchematicWireRouter
{
    /// <summary>
    /// A pin’s side, spun with the symbol by its rotation in quarter turns:
    /// each clockwise quarter moves Left to Top, Top to Right, Right to
    /// Bottom and Bottom to Left.
    /// </summary>
    public static PinOrientation EffectivePinOrientation(PinInstance pin, double symbolRotation)
    {
        // Normalizes any angle into 0–360, then snaps it to the nearest quarter. -90 gives 270/90
        // = 3 quarters, and 350 rounds to 4, which % 4 turns back to 0.
        int quarters = (int)Math.Round((symbolRotation % 360 + 360) % 360 / 90) % 4;
        var side = pin.Orientation;
        for (int i = 0; i < quarters; i++)
            side = side switch
            {
                PinOrientation.Left => PinOrientation.Top,
                PinOrientation.Top => PinOrientation.Right,
                PinOrientation.Right => PinOrientation.Bottom,
                PinOrientation.Bottom => PinOrientation.Left,
                _ => side
            };
        return side;
    }

    /// <summary>A pin’s exit direction in world space, or null when it has
    /// no defined exit (a pin diagram’s pins).</summary>
    public static (double X, double Y)? ExitVector(SymbolInstance symbol, PinInstance pin)
    {
        // Pin diagram symbols give no exit, so their ends get no stub and no leg constraint in
        // BuildRoute.
        if (symbol.CustomProperties.ContainsKey("pinDiagramView"))
            return null;
        return EffectivePinOrientation(pin, symbol.Rotation) switch
        {
            PinOrientation.Left => (-1, 0),
            PinOrientation.Right => (1, 0),
            PinOrientation.Top => (0, -1),
            PinOrientation.Bottom => (0, 1),
            _ => null
        };
    }

    /// <summary>True when an existing wire has fewer than two waypoints or
    /// any segment moves by more than a pixel in both X and Y.</summary>
    public static bool IsDiagonal(WireConnection wire)
    {
        if (wire.Waypoints.Count < 2) return true;
        for (int i = 1; i < wire.Waypoints.Count; i++)
        {
            var a = wire.Waypoints[i - 1];
            var b = wire.Waypoints[i];
            // A segment counts as diagonal only when both offsets exceed 1px, so one moving 50 in
            // X and 0.8 in Y still counts as straight.
            if (Math.Abs(a.X - b.X) > 1.0 && Math.Abs(a.Y - b.Y) > 1.0) return true;
        }
        return false;
    }

    /// <summary>The bend points for one wire between two pin ends, given
    /// each pin's exit direction. Each end first runs a stub along its exit;
    /// the first candidate path whose end legs respect both exits is used,
    /// else the last candidate.
    /// </summary>
    public static List<Point2D> BuildRoute(
        Point2D a, (double X, double Y)? exitA,
        Point2D b, (double X, double Y)? exitB,
        double stub = 20)
    {
        // With exit (-1, 0) and the default stub of 20, a pin at (100, 50) starts routing from
        // (80, 50). A null exit routes from the pin itself.
        var start = exitA is { } ea
            ? new Point2D(a.X + ea.X * stub, a.Y + ea.Y * stub) : a;
        var end = exitB is { } eb
            ? new Point2D(b.X + eb.X * stub, b.Y + eb.Y * stub) : b;

        bool? aHorizontal = exitA is { } xa ? Math.Abs(xa.X) > 0 : null;
        bool? bHorizontal = exitB is { } xb ? Math.Abs(xb.X) > 0 : null;
        bool runHorizontal = Math.Abs(end.X - start.X) >= Math.Abs(end.Y - start.Y);
        // The first leg follows A's exit axis, else B's, else the longer span from start to end.
        // An exact tie counts as horizontal.
        bool firstHorizontal = aHorizontal ?? bHorizontal ?? runHorizontal;
        bool lastHorizontal = bHorizontal ?? aHorizontal ?? runHorizontal;

        var routes = new List<List<Point2D>>();
        double midX = (start.X + end.X) / 2;
        double midY = (start.Y + end.Y) / 2;
        // A single bend can only join legs on different axes, so the L route is offered first and
        // only in that case.
        if (firstHorizontal != lastHorizontal)
            routes.Add(firstHorizontal
                ? new() { start, new(end.X, start.Y), end }
                : new() { start, new(start.X, end.Y), end });
        routes.Add(firstHorizontal
            ? new() { start, new(midX, start.Y), new(midX, end.Y), end }
            : new() { start, new(start.X, midY), new(end.X, midY), end });
        // This Z turns the other way from the first leg's axis. Being last, it is the fallback
        // when no candidate respects both pins.
        routes.Add(firstHorizontal
            ? new() { start, new(start.X, midY), new(end.X, midY), end }
            : new() { start, new(midX, start.Y), new(midX, end.Y), end });

        var inner = routes.FirstOrDefault(c => LegsRespectPins(c, exitA, exitB))
            ?? routes[^1];

        // The pin points bracket the inner route, so the stubs become the first and last segments.
        // With a null exit the pin and start coincide, and the list holds a repeated point.
        var route = new List<Point2D>([a, .. inner, b]);
        WireRouteEditing.RemoveRedundantWaypoints(route, 0.5);
        return route;
    }

    /// <summary>Pins exit perpendicular: each leg must run straight against
    /// the pin it leaves or arrives at.</summary>
    /// <remarks>0.5px tolerance keeps float wobble from torpedoing an
    /// otherwise valid route in favor of the fallback.</remarks>
    private static bool LegsRespectPins(
        List<Point2D> inner,
        (double X, double Y)? exitA,
        (double X, double Y)? exitB)
    {
        if (exitA is { } a)
        {
            // Every candidate holds at least three points, so inner[1] and inner[^2] exist.
            var p = inner[1];
            var leg = (X: p.X - inner[0].X, Y: p.Y - inner[0].Y);
            // A negative dot product means the first leg heads back into the symbol. A zero-length
            // leg passes both tests.
            if (leg.X * a.X + leg.Y * a.Y < -0.5) return false;
            if (Math.Abs(a.X) > 0 ? Math.Abs(leg.Y) > 0.5 : Math.Abs(leg.X) > 0.5) return false;
        }
        if (exitB is { } b)
        {
            var back = inner[^1];
            var p = inner[^2];
            var leg = (X: back.X - p.X, Y: back.Y - p.Y);
            // The last leg must arrive moving against B's exit. For exit (1, 0) it has to run
            // leftward or not at all.
            if (leg.X * b.X + leg.Y * b.Y > 0.5) return false;
            if (Math.Abs(b.X) > 0 ? Math.Abs(leg.Y) > 0.5 : Math.Abs(leg.X) > 0.5) return false;
        }
        return true;
    }

    /// <summary>(Re)route every wire in the schematic from its pin ends and
    /// exit directions.</summary>
    /// <returns>How many wires were routed.</returns>
    public static int RouteAll(SchematicData data, Func<WireConnection, bool>? filter = null)
    {
        int routed = 0;
        foreach (var wire in data.Wires)
        {
            if (filter is { } f && !f(wire)) continue;
            var end = ResolveEnd(data, wire, true);
            var other = ResolveEnd(data, wire, false);
            // A wire with an unresolved end keeps its waypoints and is not counted.
            if (end is not { } a || other is not { } b) continue;

            var route = BuildRoute(a.Point, a.Exit, b.Point, b.Exit);
            // The route is copied into the wire's existing list rather than replacing it.
            wire.Waypoints.Clear();
            wire.Waypoints.AddRange(route);
            routed++;
        }
        return routed;
    }

    /// <summary>Resolve a wire end’s point and exit direction: a pin (exit
    /// off its side), else a symbol center, else a splice.</summary>
    public static (Point2D Point, (double X, double Y)? Exit)? ResolveEnd(
        SchematicData data, WireConnection wire, bool start)
    {
        Guid? symbolId = start ? wire.FromSymbolId : wire.ToSymbolId;
        Guid? pinId = start ? wire.FromPinId : wire.ToPinId;
        Guid? spliceId = start ? wire.FromSpliceId : wire.ToSpliceId;

        if (symbolId is { } sid)
        {
            var symbol = data.Symbols.FirstOrDefault(s => s.Id == sid);
            // A symbol id that matches no symbol fails the end outright, and the splice id is not
            // tried.
            if (symbol is null) return null;
            var pin = pinId is { } pid
                ? symbol.Pins.FirstOrDefault(p => p.Id == pid) : null;
            // A missing or unmatched pin id falls back to the symbol position, with no exit.
            return pin is not null
                ? (symbol.AbsolutePinPosition(pin), ExitVector(symbol, pin))
                : (symbol.Position, null);
        }
        if (spliceId is { } jid)
        {
            var splice = data.Splices.FirstOrDefault(s => s.Id == jid);
            if (splice is not null) return (splice.Position, null);
        }
        return null;
    }
}
