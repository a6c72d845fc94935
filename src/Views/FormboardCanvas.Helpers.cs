/*
 * Shared support for the formboard canvas: static brushes and caches, two attached properties that
 * hold label-angle data on elements, selection checks against the canvas's selected-id sets, and
 * path geometry that finds a point and a unit direction at a given arc-length distance along a
 * polyline. It also has lookup helpers, undo-record construction for single moves, and numeric
 * combo-box formatting and parsing. The nested tag classes carry no behaviour and only record
 * which wire, segment, label or covering a drawn element belongs to. Because the brushes, caches
 * and profile strings are static, every canvas instance shares them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IxdeLor.Models;
using IxdeLor.Services;
using UndoAction = IxdeLor.Services.UndoAction;
using IxdeLor.ViewModels;

namespace IxdeLor.Views
{
    public partial class FormboardCanvas : UserControl
    {
        /// <summary>
        /// White at alpha 166 of 255, so the chip is about 65% opaque and lets the wire behind show
        /// faintly.
        /// </summary>
        private static readonly Brush WireLabelChipFill = Freeze(new SolidColorBrush(Color.FromArgb(166, 255, 255, 255)));
        /// <summary>
        /// Black at alpha 26 of 255, about 10% opaque, giving a faint outline rather than a hard
        /// edge.
        /// </summary>
        private static readonly Brush WireLabelChipStroke = Freeze(new SolidColorBrush(Color.FromArgb(26, 0, 0, 0)));

        // Loose-end caliper tick colors — intentionally theme-neutral (copper
        // reads on both light and dark paper).
        private static readonly SolidColorBrush LooseEndCopperFill = CreateFrozenBrush(216, 154, 98);
        private static readonly SolidColorBrush LooseEndCopperStroke = CreateFrozenBrush(139, 90, 43);
        /// <summary>
        /// Static, so one ContextMenu instance is shared by every canvas.
        /// </summary>
        private static readonly ContextMenu LazyMenuPlaceholder = new ContextMenu();

        /// <summary>
        /// These caches are static and shared by all canvases, and nothing in this file removes
        /// entries, so each one holds every distinct key it has seen.
        /// </summary>
        private static readonly Dictionary<string, string> _wireColorHexCache = new();
        private static readonly Dictionary<string, Color> _colorCache = new();
        private static readonly Dictionary<string, SolidColorBrush> _wireBrushCache = new();
        private static readonly Dictionary<Color, SolidColorBrush> _colorBrushCache = new();

        public static string LastIncrementalProfile = "";

        /// <summary>
        /// Registered without metadata, so reading it from an element that never had it set gives
        /// null.
        /// </summary>
        private static readonly DependencyProperty LabelAnglePathProperty =
            DependencyProperty.RegisterAttached("LabelAnglePath", typeof(List<Point2D>), typeof(FormboardCanvas));

        /// <summary>
        /// Defaults to false for any element that has not set it.
        /// </summary>
        private static readonly DependencyProperty LabelAngleAtTopLeftProperty =
            DependencyProperty.RegisterAttached("LabelAngleAtTopLeft", typeof(bool), typeof(FormboardCanvas), new PropertyMetadata(false));

        /// <summary>
        /// Pairs each border style with its display text, in the order None, Solid, Dashed, Dotted.
        /// </summary>
        private static readonly (NoteBorderStyle Style, string Label)[] NoteBorderChoices = new (NoteBorderStyle, string)[]
        {
            (NoteBorderStyle.None, "None"),
            (NoteBorderStyle.Solid, "Solid"),
            (NoteBorderStyle.Dashed, "Dashed"),
            (NoteBorderStyle.Dotted, "Dotted")
        };

        /// <summary>
        /// One shared empty set. Anything that added to it would change what every other user of
        /// this field sees.
        /// </summary>
        private static readonly HashSet<MergedWireSegment> NoSegments = new();

        public static string LastRefreshProfile = "";

        /// <summary>
        /// The loose end is checked first, then the splice, then the node. The first non-null
        /// argument whose id is in its own selection set gives true, and all-null arguments give
        /// false.
        /// </summary>
        private bool IsEndpointSelected(FormboardNode? node, FormboardSplice? splice, FormboardLooseEnd? looseEnd)
        {
            if (looseEnd != null && _selectedLooseEnds.Contains(looseEnd.Id))
            {
                return true;
            }
            if (splice != null && _selectedSplices.Contains(splice.Id))
            {
                return true;
            }
            return node != null && _selectedNodes.Contains(node.Id);
        }

        /// <summary>
        /// Buckets points into 2×2 cells keyed by the floored halves of their coordinates. For
        /// example, (3.9, -0.5) goes to (1, -1). Floor, rather than an int cast, keeps -0.5 and 0.5
        /// in different cells.
        /// </summary>
        private void AddAnchor(Point2D p, Dictionary<ValueTuple<int, int>, List<Point2D>> anchors)
        {
            (int, int) key = (
                (int)Math.Floor(p.X / 2.0),
                (int)Math.Floor(p.Y / 2.0)
            );
            List<Point2D>? list;
            // The list for a cell is created on the first point that falls in it.
            if (!anchors.TryGetValue(key, out list))
            {
                list = new List<Point2D>();
                anchors[key] = list;
            }
            list.Add(p);
        }

        /// <summary>
        /// Gives the unit tangent at vertex i. The two ends use a one-sided difference, and
        /// interior vertices use the difference between their two neighbours. The path needs at
        /// least two points. For (0,0),(3,4) at i = 0 the result is (3,4)/5 = (0.6, 0.8).
        /// </summary>
        private static (double, double) PathDirection(int i, List<Point2D> path)
        {
            double item;
            double num;
            if (i == 0)
            {
                item = path[1].X - path[0].X;
                num = path[1].Y - path[0].Y;
            }
            else if (i == path.Count - 1)
            {
                item = path[i].X - path[i - 1].X;
                num = path[i].Y - path[i - 1].Y;
            }
            else
            {
                item = path[i + 1].X - path[i - 1].X;
                num = path[i + 1].Y - path[i - 1].Y;
            }
            double num2 = Math.Sqrt(item * item + num * num);
            // If the neighbours coincide, the direction is undefined, so (0,0) is returned instead
            // of dividing by a near-zero length.
            if (num2 < 0.001)
            {
                return (0.0, 0.0);
            }
            return (item / num2, num / num2);
        }

        /// <summary>
        /// arcLengths is read as the cumulative distance to each vertex, nondecreasing, with one
        /// entry per path point. Distances outside 0..totalLength clamp to the end vertices and
        /// their end tangents.
        /// </summary>
        private static (System.Windows.Point, double, double) PointAtDistance(double d, List<Point2D> path, IReadOnlyList<double> arcLengths, double totalLength)
        {
            if (d <= 0.0)
            {
                (double startX, double startY) = PathDirection(0, path);
                return (new System.Windows.Point(path[0].X, path[0].Y), startX, startY);
            }
            if (d >= totalLength)
            {
                (double endX, double endY) = PathDirection(path.Count - 1, path);
                return (new System.Windows.Point(path[^1].X, path[^1].Y), endX, endY);
            }
            int low = 0;
            int high = path.Count - 1;
            // The binary search keeps arcLengths[low] <= d < arcLengths[high] until the two
            // indices are adjacent. For arcLengths [0,10,30] and d = 20: mid = 1 and 10 <= 20, so
            // low = 1. The loop stops with t = (20-10)/20 = 0.5, which is midway along the second
            // segment.
            while (low < high - 1)
            {
                int mid = (low + high) / 2;
                if (arcLengths[mid] <= d)
                {
                    low = mid;
                }
                else
                {
                    high = mid;
                }
            }
            double span = arcLengths[high] - arcLengths[low];
            // A zero-length segment would divide by zero, so t falls back to 0 and the point sits
            // on the lower vertex.
            double t = ((span > 0.001) ? ((d - arcLengths[low]) / span) : 0.0);
            double x = path[low].X + t * (path[high].X - path[low].X);
            double y = path[low].Y + t * (path[high].Y - path[low].Y);
            (double lowX, double lowY) = PathDirection(low, path);
            (double highX, double highY) = PathDirection(high, path);
            // The tangents of both vertices are blended by t so the direction turns smoothly
            // across a corner. If they nearly cancel, as at a reversal, the blend is returned
            // without renormalising.
            double dirX = lowX + (highX - lowX) * t;
            double dirY = lowY + (highY - lowY) * t;
            double length = Math.Sqrt(dirX * dirX + dirY * dirY);
            if (length > 0.001)
            {
                dirX /= length;
                dirY /= length;
            }
            return (new System.Windows.Point(x, y), dirX, dirY);
        }

        /// <summary>
        /// A splice counts as selected if its own id is selected, if its auto table id is selected,
        /// or if any connection table linked to it by SpliceId is selected. Without a view model,
        /// only the first two checks apply.
        /// </summary>
        private bool IsSpliceSelected(FormboardSplice splice)
        {
            if (_selectedSplices.Contains(splice.Id) || _selectedTables.Contains(FormboardCanvas.AutoTableId(splice.Id)))
            {
                return true;
            }
            FormboardViewModel viewModel = _viewModel;
            return viewModel != null && viewModel.ConnectionTables.Any((ConnectionTable t) => t.SpliceId == (Guid?)splice.Id && _selectedTables.Contains(t.Id));
        }

        private static void AddDistinctConnector(Connector? c, ICollection<Connector> result)
        {
            // Uses reference identity, so two distinct Connector objects that compare equal are
            // both added. Null is ignored.
            if (c != null && !result.Any((Connector r) => ReferenceEquals(r, c)))
            {
                result.Add(c);
            }
        }

        /// <summary>
        /// Adds items in the order of ids. An id with no match is skipped, and a repeated id adds
        /// the same item again. The source is searched from the start for each id.
        /// </summary>
        private static void AddModelsById<T>(IEnumerable<Guid> ids, IEnumerable<T> source, Func<T, Guid> id, IList models) where T : class
        {
            using IEnumerator<Guid> enumerator = ids.GetEnumerator();
            while (enumerator.MoveNext())
            {
                Guid wanted = enumerator.Current;
                T? item = source.FirstOrDefault((T s) => id(s) == wanted);
                if (item != null)
                {
                    models.Add(item);
                }
            }
        }

        private FormboardWire? FindWire(Guid id)
        {
            FormboardViewModel? viewModel = _viewModel;
            if (viewModel == null)
            {
                return null;
            }
            // Returns null when no view model is attached or no wire has the id.
            return viewModel.Wires.FirstOrDefault((FormboardWire w) => w.Id == id);
        }

        private FormboardWire? LookupWire(Guid id)
        {
            FormboardViewModel? viewModel = _viewModel;
            if (viewModel == null)
            {
                return null;
            }
            // Same lookup as FindWire.
            return viewModel.Wires.FirstOrDefault((FormboardWire w) => w.Id == id);
        }

        internal static UndoAction SingleMove(UndoActionType type, Guid id, Point2D posAfter, double dx, double dy, string desc)
        {
            // The old position is rebuilt by subtracting the move delta from the final position.
            // For example, posAfter (10,5) with dx 3 and dy -2 gives (7,7).
            return new UndoAction
            {
                Type = type,
                Description = desc,
                Snapshot = new UndoSnapshot
                {
                    ElementId = id,
                    OldPosition = new Point2D?(new Point2D(posAfter.X - dx, posAfter.Y - dy)),
                    NewPosition = new Point2D?(posAfter)
                }
            };
        }

        internal static ComboBox CreateChoiceComboBox(params double[] choices)
        {
            // Editable, so the user can type a value that is not in the list.
            ComboBox comboBox = new ComboBox
            {
                IsEditable = true
            };
            foreach (double num in choices)
            {
                // "0.##" keeps at most two decimals and drops trailing zeros, so 1.0 shows as "1"
                // and 1.234 as "1.23". The decimal separator follows the current culture.
                comboBox.Items.Add(num.ToString("0.##", CultureInfo.CurrentCulture));
            }
            return comboBox;
        }

        internal static bool TryParseNumber(string text, out double value)
        {
            // The current culture is tried first and invariant second, so "1.5" still parses where
            // the comma is the decimal mark. Float excludes thousands separators. If both attempts
            // fail, value is 0.
            return double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value) || double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        private static void AddItemKeys(IEnumerable<Guid> ids, string kind, ICollection<HarnessItemKey> keys, Func<Guid, string, HarnessItemKey> createKey)
        {
            foreach (Guid id in ids)
            {
                // Every id gets a key with the same kind. Duplicate ids are passed on to the
                // collection unchanged.
                keys.Add(createKey(id, kind));
            }
        }

        private record BranchDragPoint(Guid WireId, int Index, Point2D Offset);

        /// <summary>
        /// A wiring harness: several wires twisted around a common axis, drawn
        /// as the harness does it — every wire alternately over and under, with
        /// its own color both ways. Every wire traverses the full path and every
        /// wire appears on both faces somewhere: over where it was last under,
        /// under where it was last over.
        /// </summary>
        private sealed class BraidedArtwork
        {
            public required Point2D[] Route { get; init; }
            public required double Width { get; init; }
            public required StreamGeometry Outline { get; init; }
            public required StreamGeometry Forward { get; init; }
            public required StreamGeometry Backward { get; init; }
            public required StreamGeometry Overpasses { get; init; }
            public required double ThreadWidth { get; init; }

            /// <summary>
            /// Artwork is reused only when the width and every route point compare exactly equal.
            /// The length check runs first, so Route[i] stays in range.
            /// </summary>
            public bool Matches(List<Point2D> path, double width) =>
                Width == width && Route.Length == path.Count &&
                !path.Where((Point2D p, int i) => Route[i].X != p.X || Route[i].Y != p.Y).Any();
        }

        /// <summary>
        /// Carries no data; its type alone marks the element.
        /// </summary>
        private sealed class CoveredSegmentSelectionTag
        {
        }

        private class CoveringGroupTag
        {
            public Guid WireId { get; set; }
        }

        private class CoveringLabelTag
        {
            public Guid WireId { get; set; }

            public int SegmentIndex { get; set; }

            public Guid CoveringId { get; set; }

            public Point2D MidPoint { get; set; }
        }

        /// <summary>
        /// Which covered segment a click or context menu landed on — the wire,
        /// the covering, and the segment index the covering renders on.
        /// </summary>
        private sealed class CoveringHitTag
        {
            /// <summary>
            /// Initialised with null!, so the compiler does not require these to be set, and
            /// whoever creates the tag must set them.
            /// </summary>
            public FormboardWire Wire { get; init; } = null!;
            public WireCovering Covering { get; init; } = null!;
            public int SegmentIndex { get; init; }
        }

        private class WireLabelTag
        {
            public FormboardWire? Wire { get; set; }
            public Guid? LabelId { get; set; }

            // Draggable along the curve. After a drag these describe the
            // label's own attachment — the path it was pinned to, the seat
            // fraction, and the center shift — so later refreshes keep it where
            // it was dropped.
            public double PositionT { get; set; }

            public Point2D CenterShift { get; set; }

            public List<Point2D> Points { get; set; } = new List<Point2D>();
        }

        private class SegmentDimensionTag
        {
            public FormboardWire? Wire { get; set; }

            public int SegmentIndex { get; set; }
        }

        private class DimensionLabelTag
        {
            public DimensionAnnotation? Dimension { get; set; }

            public System.Windows.Point MidPoint { get; set; }
        }

        private class LegDimensionTag
        {
            public FormboardWire? Wire { get; set; }

            public int LegIndex { get; set; }

            public int StartSegment { get; set; }

            public int EndSegment { get; set; }

            public WireLeg? Leg { get; set; }
        }

        private class SplineControlPointTag
        {
            public FormboardWire? Wire { get; set; }

            public int WaypointIndex { get; set; }

            public ZukenRouteSegment? NativeSpan { get; set; }
        }

        private class LabelBadgeTag
        {
            public BranchLabel? Label { get; set; }
        }

        private class MergedWireSegmentTag
        {
            public MergedWireSegment? Segment { get; set; }

            public FormboardWire? PrimaryWire { get; set; }
        }

        private class ConnectionTableRow
        {
            /// <summary>
            /// The string columns default to empty, while Color and StripeColor stay null when
            /// there is none.
            /// </summary>
            public string Pin { get; set; } = "";

            public string Destination { get; set; } = "";

            public string? Color { get; set; }

            public string? StripeColor { get; set; }

            public string WireId { get; set; } = "";

            public string Gauge { get; set; } = "";

            public string Function { get; set; } = "";

            public bool HasWire { get; set; }

            public FormboardWire? Wire { get; set; }

            public ConnectorPinType? PinType { get; set; }
        }

        private sealed class WireStripeTag
        {
            public Guid WireId { get; init; }
        }

        private sealed class BranchDimensionLineTag
        {
            /// <summary>
            /// Starts as null!, so the creator must set it.
            /// </summary>
            public BranchNode Node { get; init; } = null!;
        }

        /// <summary>
        /// One label standing on a surviving leg. <see cref="OriginalPath"/> is the
        /// endpoint order the label's placement was measured against, and
        /// <see cref="OriginalPlacement"/> is that placement before the drag —
        /// snapshotted because the drag's first frame overwrites the label's
        /// attachment state.
        /// </summary>
        private sealed partial record LabelSeat(BranchLabel Label, Guid WireId, int Leg, double Fraction, List<Point2D> OriginalPath, LabelPlacementState OriginalPlacement);
    }
}
