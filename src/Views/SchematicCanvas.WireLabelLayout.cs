/*
 * Positions the visuals of dragged wire labels on the schematic canvas, builds the twisted-pair
 * context menu, and restacks wire labels that overlap after a rotation. A label's place is a point
 * interpolated along one waypoint segment plus a world offset from WireLabelFrame. For non-inline
 * labels, an offset component of zero falls back to a default 15-unit nudge. GetWireLabelBounds
 * repeats that placement math to get a rotated bounding box. ResolveLabelOverlapsAfterRotate uses
 * those boxes to find clusters of overlapping labels, then moves them with ShiftWireLabel. The
 * drag methods do nothing unless their _drag…Element field is already set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Threading;
using IxdeLor.Helpers;
using IxdeLor.Models;
using IxdeLor.Services;
using IxdeLor.ViewModels;

namespace IxdeLor.Views;

public partial class SchematicCanvas : UserControl
{
    /// <summary>
    /// Puts the dragged label at fraction PositionT along segment SegmentIndex, so segment
    /// (0,0)-(100,0) with T=0.25 gives anchor (25,0). It returns early when the segment index needs
    /// a waypoint that does not exist, which requires Count ≥ SegmentIndex + 2.
    /// </summary>
    void MoveWireLabelVisual(WireConnection wire, WireLabel label)
    {
        if (_dragWireLabelElement == null) return;
        int si = label.SegmentIndex;
        if (si < 0 || si >= wire.Waypoints.Count - 1) return;
        var p1 = wire.Waypoints[si]; var p2 = wire.Waypoints[si + 1];
        double lx = p1.X + (p2.X - p1.X) * label.PositionT;
        double ly = p1.Y + (p2.Y - p1.Y) * label.PositionT;
        // Measuring with unbounded space gives the element's natural size, which is needed to
        // center inline labels on their anchor.
        _dragWireLabelElement.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        double w = _dragWireLabelElement.DesiredSize.Width;
        double h = _dragWireLabelElement.DesiredSize.Height;
        bool inline = label.DisplayMode == WireLabelDisplayMode.Inline;
        var world = WireLabelFrame.WorldOffset(wire, label);
        if (inline)
        {
            lx += world.X - w / 2.0; ly += world.Y - h / 2.0;
        }
        else
        {
            double segDx = p2.X - p1.X, segDy = p2.Y - p1.Y;
            bool horiz = Math.Abs(segDx) >= Math.Abs(segDy);
            // A zero component means no offset is set, so a default applies: 15 above on
            // horizontal segments and 15 right on vertical ones. An exact 45° segment counts as
            // horizontal. For example, a vertical segment with offset (0,0) shifts by (+15, 0).
            lx += world.X != 0 ? world.X : (horiz ? 0 : 15);
            ly += world.Y != 0 ? world.Y : (horiz ? -15 : 0);
        }
        Canvas.SetLeft(_dragWireLabelElement, lx);
        Canvas.SetTop(_dragWireLabelElement, ly);
        if (_dragWireLabelHighlight != null)
        {
            // The highlight sits 2 units up and left so it frames the label.
            Canvas.SetLeft(_dragWireLabelHighlight, lx - 2);
            Canvas.SetTop(_dragWireLabelHighlight, ly - 2);
        }
    }

    /// <summary>
    /// The auto label sits 10 left of and 15 above the first segment's midpoint, moved by the first
    /// auto offset. For example, (0,0)-(100,0) gives a base of (40,-15).
    /// </summary>
    private void MoveAutoWireLabelVisual(WireConnection wire)
    {
        if (_dragAutoWireLabelElement == null) return;
        if (wire.Waypoints.Count < 2) return;
        var p1 = wire.Waypoints[0]; var p2 = wire.Waypoints[1];
        double mx = (p1.X + p2.X) / 2.0;
        double my = (p1.Y + p2.Y) / 2.0;
        double cx = mx - 10;
        double cy = my - 15;
        var (off, _) = WireLabelFrame.AutoWorldOffsets(wire);
        Canvas.SetLeft(_dragAutoWireLabelElement, cx + off.X);
        Canvas.SetTop(_dragAutoWireLabelElement, cy + off.Y);
    }

    /// <summary>
    /// This uses the same base as the auto label plus the second auto offset, and 14 lower so it
    /// sits under the auto label.
    /// </summary>
    private void MoveAttrLabelVisual(WireConnection wire)
    {
        if (_dragAttrLabelElement == null) return;
        if (wire.Waypoints.Count < 2) return;
        var p1 = wire.Waypoints[0]; var p2 = wire.Waypoints[1];
        double mx = (p1.X + p2.X) / 2.0;
        double my = (p1.Y + p2.Y) / 2.0;
        double cx = mx - 10;
        double cy = my - 15;
        var (_, aOff) = WireLabelFrame.AutoWorldOffsets(wire);
        Canvas.SetLeft(_dragAttrLabelElement, cx + aOff.X);
        Canvas.SetTop(_dragAttrLabelElement, cy + 14 + aOff.Y);
    }
        /// <summary>
        /// Density is twists per inch and pitch is points per twist, at 72 points per inch, so
        /// Tight (2/in) stores pitch 36. Math.Max(1, …) avoids dividing by a zero or negative
        /// pitch. An entry is checked when within 0.15 of the current density.
        /// </summary>
        private ContextMenu CreateTwistedPairContextMenu(TwistedPairGroup group)
    {
        var menu = new ContextMenu();

        // Twist density submenu
        var densityMenu = new MenuItem { Header = "Twist Density" };
        // Current density: derive from pitch (pitch in points, density = 72/pitch)
        double currentDensity = 72.0 / Math.Max(1, group.TwistPitch);
        var densities = new[] { (0.5, "Loose (0.5/in)"), (1.0, "Normal (1/in)"), (1.5, "Medium (1.5/in)"), (2.0, "Tight (2/in)"), (3.0, "Very Tight (3/in)") };
        foreach (var (d, label) in densities)
        {
            var item = new MenuItem
            {
                Header = label,
                IsCheckable = true,
                IsChecked = Math.Abs(currentDensity - d) < 0.15
            };
            double pitch = 72.0 / d;
            // Undo state is saved before the group is mutated, so the change can be undone, and
            // the canvas is then redrawn.
            item.Click += (s, e) => { _viewModel?.SaveUndoState(); group.TwistPitch = pitch; RefreshCanvas(); };
            densityMenu.Items.Add(item);
        }
        menu.Items.Add(densityMenu);

        // Twist amplitude submenu
        var ampMenu = new MenuItem { Header = "Twist Amplitude" };
        var amplitudes = new[] { (4.0, "Tight (4pt)"), (6.0, "Narrow (6pt)"), (8.0, "Normal (8pt)"), (12.0, "Wide (12pt)"), (18.0, "Extra Wide (18pt)") };
        // A non-positive amplitude is treated as 8, so "Normal" shows as checked.
        double currentAmp = group.TwistAmplitude > 0 ? group.TwistAmplitude : 8.0;
        foreach (var (amp, ampLabel) in amplitudes)
        {
            var item = new MenuItem
            {
                Header = ampLabel,
                IsCheckable = true,
                IsChecked = Math.Abs(currentAmp - amp) < 0.5
            };
            double a = amp;
            item.Click += (s, e) => { _viewModel?.SaveUndoState(); group.TwistAmplitude = a; RefreshCanvas(); };
            ampMenu.Items.Add(item);
        }
        menu.Items.Add(ampMenu);

        menu.Items.Add(new Separator());
        menu.Items.Add(CreatePlaceTwistCalloutItem(group));
        menu.Items.Add(new Separator());

        // Remove all
        var removeAllItem = new MenuItem { Header = "Remove Twisted Pair" };
        removeAllItem.Click += (s, e) => { _viewModel?.RemoveTwistedPair(group.Id); RefreshCanvas(); };
        menu.Items.Add(removeAllItem);

        return menu;
    }
    /// <summary>
    /// If the label is part of a selection of more than one label, every selected label across all
    /// wires is returned, in Wires-then-Labels order. Otherwise only the clicked label is returned.
    /// </summary>
    private List<(WireConnection wire, WireLabel label)> GetLabelActionTargets(WireConnection wire, WireLabel label)
    {
        var targets = new List<(WireConnection wire, WireLabel label)>();
        if (_viewModel != null && _viewModel.SelectedWireLabelIds.Count > 1
            && _viewModel.SelectedWireLabelIds.Contains(label.Id))
        {
            foreach (var w in _viewModel.Wires)
                foreach (var l in w.Labels)
                    if (_viewModel.SelectedWireLabelIds.Contains(l.Id))
                        targets.Add((w, l));
        }
        if (targets.Count == 0) targets.Add((wire, label));
        return targets;
    }
    /// <summary>
    /// Returns the label's axis-aligned bounds in canvas coordinates as drawn, and its anchor on
    /// the wire. Hidden labels or an invalid segment give Rect.Empty with anchor (0,0).
    /// </summary>
    private Rect GetWireLabelBounds(WireConnection wire, WireLabel label, out Point anchor)
    {
        anchor = new Point(0, 0);
        if (!label.IsVisible) return Rect.Empty;
        if (label.SegmentIndex < 0 || label.SegmentIndex >= wire.Waypoints.Count - 1)
            return Rect.Empty;
        var p1 = wire.Waypoints[label.SegmentIndex];
        var p2 = wire.Waypoints[label.SegmentIndex + 1];
        double lx = p1.X + (p2.X - p1.X) * label.PositionT;
        double ly = p1.Y + (p2.Y - p1.Y) * label.PositionT;
        anchor = new Point(lx, ly);
        double dxs = p2.X - p1.X;
        double dys = p2.Y - p1.Y;
        // The segment angle is folded into (-90, 90] so text never reads upside down. A leftward
        // segment (180°) becomes 0°, and -90° becomes 90°.
        double ang = Math.Atan2(dys, dxs) * 180.0 / Math.PI;
        if (ang > 90) ang -= 180;
        else if (ang <= -90) ang += 180;
        double totalAngle = ang + label.Rotation;

        var fw = label.FontWeight switch
        {
            FontWeightOption.SemiBold => FontWeights.SemiBold,
            FontWeightOption.Bold => FontWeights.Bold,
            _ => FontWeights.Normal
        };
        // A throwaway element with the label's text and font is built only for measuring.
        // Non-attached labels are wrapped in a padded border so the measured size matches what is
        // drawn.
        var tb = new CanvasText
        {
            Text = WireLabelResolver.GetDisplayText(wire, label, _colorCodeStandard,
                ConnectorLibraryService.Instance.WireAttributeTemplates),
            FontSize = label.FontSize,
            FontFamily = FontCache.Get(label.FontFamily),
            FontWeight = fw
        };
        bool isInline = label.DisplayMode == WireLabelDisplayMode.Inline;
        FrameworkElement r = tb;
        if (label.DisplayMode != WireLabelDisplayMode.Attached)
        {
            var border = new Border
            {
                Padding = isInline ? new Thickness(6, 2, 6, 2) : new Thickness(3, 1, 3, 1),
                BorderThickness = isInline ? new Thickness(0) : new Thickness(0.5)
            };
            border.Child = tb;
            r = border;
        }
        r.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        double w = r.DesiredSize.Width, h = r.DesiredSize.Height;
        var off = WireLabelFrame.WorldOffset(wire, label);
        if (isInline) { lx += off.X - w / 2.0; ly += off.Y - h / 2.0; }
        else
        {
            double segDx = dxs, segDy = dys;
            bool horiz = Math.Abs(segDx) >= Math.Abs(segDy);
            lx += off.X != 0 ? off.X : (horiz ? 0 : 15);
            ly += off.Y != 0 ? off.Y : (horiz ? -15 : 0);
        }
        // The box is rotated about its center. A w×h box turned by θ spans w|cos|+h|sin| by
        // w|sin|+h|cos|, so a 40×10 label at 90° yields 10×40.
        double cx = lx + w / 2.0, cy = ly + h / 2.0;
        double rad = totalAngle * Math.PI / 180.0;
        double ca = Math.Abs(Math.Cos(rad)), sa = Math.Abs(Math.Sin(rad));
        double bw = w * ca + h * sa, bh = w * sa + h * ca;
        return new Rect(cx - bw / 2.0, cy - bh / 2.0, bw, bh);
    }

    /// <summary>
    /// A breadth-first search runs from each rotated label over all visible labels. Overlap chains
    /// make unrotated labels part of a cluster too. After the user confirms, each cluster is packed
    /// into rows.
    /// </summary>
    private void ResolveLabelOverlapsAfterRotate(List<(WireConnection wire, WireLabel label)> rotated)
    {
        // Rect is a struct, so shrinking the copy by 1 per side ignores boxes that only touch or
        // overlap by under one unit.
        bool Overlaps(Rect a, Rect b) { a.Inflate(-1, -1); return a.IntersectsWith(b); }
        if (_viewModel == null || rotated.Count == 0) return;
        var all = new List<(WireConnection wire, WireLabel label, Rect bounds, Point anchor)>();
        foreach (var w in _viewModel.Wires)
            foreach (var l in w.Labels)
            {
                var r = GetWireLabelBounds(w, l, out var anchor);
                // Hidden labels, labels with invalid segments, and zero-width labels cannot
                // overlap and are skipped.
                if (r.IsEmpty || r.Width <= 0) continue;
                all.Add((w, l, r, anchor));
            }
        var rotatedIds = new HashSet<System.Guid>(rotated.Select(t => t.label.Id));
        var
 visited = new bool[all.Count];
        var stacks = new System.Collections.Generic.List<List<int>>();
        for (int i = 0; i < all.Count; i++)
        {
            if (visited[i]) continue;
            // Searches start only at rotated labels. Marking reached labels as visited keeps any
            // label from landing in two clusters.
            if (!rotatedIds.Contains(all[i].label.Id)) continue;
            var stack = new List<int>();
            var q = new System.Collections.Generic.Queue<int>();
            q.Enqueue(i); visited[i] = true;
            while (q.Count > 0)
            {
                int cur = q.Dequeue(); stack.Add(cur);
                for (int j = 0; j < all.Count; j++)
                {
                    if (visited[j] || !Overlaps(all[cur].bounds, all[j].bounds)) continue;
                    visited[j] = true; q.Enqueue(j);
                }
            }
            // A single-label cluster has nothing overlapping it.
            if (stack.Count > 1) stacks.Add(stack);
        }
        if (stacks.Count == 0) return;
        int affected = stacks.Sum(c => c.Count);
        var choice = ThemedMessageBox.Show(
            $"{affected} labels overlap after rotating.\n\n" +
            "Offset them into staggered rows so each stays readable?",
            "Labels Overlap", MessageBoxButton.YesNo, System.Windows.Window.GetWindow(this));
        if (choice != MessageBoxResult.Yes) return;
        _viewModel.SaveUndoState();
        foreach (var cluster in stacks)
        {
            // Rows start at the cluster's topmost edge and are spaced by the tallest label plus 4.
            double top = cluster.Min(i => all[i].bounds.Top);
            double rowH = cluster.Max(i => all[i].bounds.Height) + 4;
            // origCx is the left edge the label would have if centered horizontally on its anchor.
            // Sorting by it lets the row packing go left to right.
            var order = cluster
                .Select(i => (item: all[i], origCx: all[i].anchor.X - all[i].bounds.Width / 2.0))
                .OrderBy(p => p.origCx).ToList();
            var rowRight = new List<double>();
            foreach (var (item, origCx) in order)
            {
                var (w, l, bounds, _) = item;
                int row = -1;
                // Each label goes into the first row whose right edge plus a 4-unit gap does not
                // pass its left edge, or else opens a new row. For example, 50-wide labels at 0,
                // 20 and 100 land in rows 0, 1 and 0.
                for (int k = 0; k < rowRight.Count; k++)
                    if (origCx >= rowRight[k] + 4) { row = k; break; }
                if (row < 0) { rowRight.Add(origCx + bounds.Width); row = rowRight.Count - 1; }
                else rowRight[row] = origCx + bounds.Width;
                // The shift re-centers the label over its anchor horizontally and moves it onto
                // its row's top.
                double dxShift = origCx - bounds.Left;
                double dyShift = (top + row * rowH) - bounds.Top;
                ShiftWireLabel(w, l, dxShift, dyShift);
            }
        }
        RefreshCanvas();
    }
    /// <summary>
    /// Adds (dx, dy) to the stored offset. For non-inline labels on a valid segment, zero
    /// components are first swapped for the drawing defaults, so the shift starts from the visible
    /// position.
    /// </summary>
    private static void ShiftWireLabel(WireConnection wire, WireLabel label, double dx, double dy)
    {
        var off = WireLabelFrame.WorldOffset(wire, label);
        double ox = off.X, oy = off.Y;
        if (label.DisplayMode != WireLabelDisplayMode.Inline
            && label.SegmentIndex >= 0 && label.SegmentIndex < wire.Waypoints.Count - 1)
        {
            var wp1 = wire.Waypoints[label.SegmentIndex];
            var wp2 = wire.Waypoints[label.SegmentIndex + 1];
            bool tangHoriz = Math.Abs(wp2.X - wp1.X) >= Math.Abs(wp2.Y - wp1.Y);
            if (ox == 0) ox = tangHoriz ? 0 : 15;
            if (oy == 0) oy = tangHoriz ? -15 : 0;
        }
        double nx = ox + dx, ny = oy + dy;
        if (label.DisplayMode != WireLabelDisplayMode.Inline)
        {
            // A result of exactly zero would be read as unset and snap back to the default, so it
            // becomes 0.01. For example, a horizontal segment with oy defaulted to -15 and dy=15
            // stores 0.01.
            if (nx == 0) nx = 0.01;
            if (ny == 0) ny = 0.01;
        }
        WireLabelFrame.SetWorldOffset(wire, label, new Point2D(nx, ny));
    }

    /// <summary>
    /// Unlike ShiftWireLabel, this adds directly to the stored offset with no default substitution.
    /// On a non-inline label, a zero component therefore shifts from 0, not from the drawn default.
    /// </summary>
    private static void ShiftWorld(WireConnection wire, WireLabel label, double dx, double dy)
    {
        var off = WireLabelFrame.WorldOffset(wire, label);
        WireLabelFrame.SetWorldOffset(wire, label, new Point2D(off.X + dx, off.Y + dy));
    }
}
