/*
 * Helper types nested in the canvas: a snapshot of a branch label's placement, an overlay that
 * paints wires while they are being dragged, small tag objects that record which model item a
 * visual belongs to, a row model for a workstation table, and a disposable that runs an undo
 * action. The drag overlay is filled by its caller through the public Segments list and then draws
 * them in OnRender. It reuses frozen pens and formatted count labels from per-instance caches, so
 * repeated renders do not rebuild brushes or text.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Interop;
using IxdeLor.Models;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;

namespace IxdeLor.Views;

public partial class FormboardCanvas : UserControl
{
    private sealed partial record LabelSeat
    {
    }

    /// <summary>
    /// Capture and Apply are inverses over the same six label fields. A snapshot taken before an
    /// edit can be applied later to put the label back exactly as it was.
    /// </summary>
    private sealed record LabelPlacementState(Point2D Position, double Rotation, string? SegmentId, double Offset, double? Distance, bool AnchorAtEnd)
    {
        public static LabelPlacementState Capture(BranchLabel label) => new(label.Position, label.Rotation, label.AttachedSegmentId, label.AttachmentOffset, label.AttachmentDistance, label.AttachmentAnchorAtEnd);
        /// <summary>
        /// Every field is written, including the segment attachment. A restored label therefore
        /// regains its attachment, not just its position and rotation.
        /// </summary>
        public void Apply(BranchLabel label)
        {
            label.Position = Position;
            label.Rotation = Rotation;
            label.AttachedSegmentId = SegmentId;
            label.AttachmentOffset = Offset;
            label.AttachmentDistance = Distance;
            label.AttachmentAnchorAtEnd = AnchorAtEnd;
        }
    }

    /// <summary>
    /// One segment can carry two decorations. IsGlow tells the glow visual apart from the other
    /// one, and both point at the same segment.
    /// </summary>
    private sealed class SegmentDecorTag
    {
        public MergedWireSegment Segment { get; }

        public bool IsGlow { get; }

        public SegmentDecorTag(MergedWireSegment segment, bool isGlow)
        {
            Segment = segment;
            IsGlow = isGlow;
        }
    }

    /// <summary>
    /// Hit testing is turned off in the constructor, so mouse input passes through the overlay to
    /// the canvas beneath it.
    /// </summary>
    private sealed class WireDragOverlay : FrameworkElement
    {
        /// <summary>
        /// Needs at least one point for BeginFigure. OnRender calls it only with three or more
        /// points. The geometry is frozen before it is returned.
        /// </summary>
        private static StreamGeometry Polyline(Point[] pts)
        {
            var geom = new StreamGeometry();
            using (var ctx = geom.Open())
            {
                ctx.BeginFigure(pts[0], isFilled: false, isClosed: false);
                ctx.PolyLineTo(pts, isStroked: true, isSmoothJoin: true);
            }
            geom.Freeze();
            return geom;
        }

        private static readonly Typeface LabelTypeface = new(FontCache.Get("Ubuntu Mono"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

        /// <summary>
        /// Each entry is a polyline, its colour and pen width, and how many entries share that
        /// path. A count above 1 draws an "Nx" label. Entries with fewer than two points are
        /// skipped, and exactly two points are drawn as a plain line.
        /// </summary>
        public readonly List<(Point[] Points, Color Color, double Width, int EntryCount)> Segments = new();

        /// <summary>
        /// The pen caches are keyed by everything that changes the pen's look. Their pens are
        /// frozen and handed back on later calls.
        /// </summary>
        private readonly Dictionary<(Color, double), Pen> _pens = new();
        private readonly Dictionary<(bool, double), Pen> _outlinePens = new();
        /// <summary>
        /// Keyed by count and theme, because the text brush depends on whether the theme is dark.
        /// </summary>
        private readonly Dictionary<(int, bool), FormattedText> _labels = new();
        /// <summary>
        /// The DPI the cached labels were formatted at. It starts at 0, so the first render always
        /// records the real value.
        /// </summary>
        private double _labelDpi;

        public WireDragOverlay()
        {
            IsHitTestVisible = false;
        }

        private Pen WirePen(Color color, double width)
        {
            if (_pens.TryGetValue((color, width), out var pen))
                return pen;
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            pen = new Pen(brush, width) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
            pen.Freeze();
            return _pens[(color, width)] = pen;
        }

        private Pen OutlinePen(bool dark, double width)
        {
            if (_outlinePens.TryGetValue((dark, width), out var pen))
                return pen;
            pen = new Pen(dark ? FormboardTheme.HaloBrush : Brushes.Black, width) { LineJoin = PenLineJoin.Round };
            pen.Freeze();
            return _outlinePens[(dark, width)] = pen;
        }

        protected override void OnRender(DrawingContext dc)
        {
            var dark = FormboardTheme.GetDark(this);
            var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            // FormattedText is built for one pixels-per-dip value. When the DPI changes, for
            // example on a move to another monitor, the cached labels are thrown away and rebuilt.
            if (dpi != _labelDpi)
            {
                _labels.Clear();
                _labelDpi = dpi;
            }
            foreach (var (pts, color, width, entries) in Segments)
            {
                if (pts.Length < 2) continue;
                // Curved geometries are only built for curved entries — their
                // outline/stroke/label otherwise match the straight path.
                var curve = pts.Length == 2 ? null : Polyline(pts);
                // Worked thresholds: (220, 230, 210) counts as white because every channel is
                // above 200. (100, 50, 0) counts as black because its largest channel, 100, is
                // below 110. Only a wire that blends with the theme's background gets an outline.
                var isWhite = color.R > 200 && color.G > 200 && color.B > 200;
                var isBlack = Math.Max(color.R, Math.Max(color.G, color.B)) < 110;
                if (dark ? isBlack : isWhite) // keep it visible against the canvas
                {
                    // The outline is 1.5 wider than the wire and is drawn first. The wire then
                    // covers its middle and leaves a 0.75 edge on each side.
                    var halo = OutlinePen(dark, width + 1.5);
                    if (curve == null)
                        dc.DrawLine(halo, pts[0], pts[1]);
                    else
                        dc.DrawGeometry(null, halo, curve);
                }
                var pen = WirePen(color, width);
                if (curve == null)
                    dc.DrawLine(pen, pts[0], pts[1]);
                else
                    dc.DrawGeometry(null, pen, curve);
                if (entries > 1)
                {
                    // Straight: midpoint of the end pins. Curved: the middle
                    // point of the polyline; the label floats just above it.
                    var mid = pts.Length == 2
                        ? new Point((pts[0].X + pts[1].X) / 2, (pts[0].Y + pts[1].Y) / 2)
                        : pts[pts.Length / 2];
                    if (!_labels.TryGetValue((entries, dark), out var ft))
                    {
                        ft = new FormattedText(
                            $"{entries}x",
                            System.Globalization.CultureInfo.InvariantCulture,
                            FlowDirection.LeftToRight,
                            LabelTypeface,
                            10,
                            dark ? Brushes.Beige : Brushes.Black,
                            dpi);
                        _labels[(entries, dark)] = ft;
                    }
                    // The text is centred horizontally on mid and lifted by 10, the same
                    // value used as its font size, so it sits above the wire rather than on it.
                    dc.DrawText(ft, new Point(mid.X - ft.Width / 2, mid.Y - 10 - ft.Height / 2));
                }
            }
        }
    }

    /// <summary>
    /// Links a drawn pin endpoint back to the node and pin it represents.
    /// </summary>
    private sealed record PinEndpointTag(FormboardNode Node, ConnectorPin Pin);

    private class PrintPageCornerTag
    {
        public ShapeAnnotation Page { get; set; }
        public int Corner { get; set; }

        public PrintPageCornerTag ()
        {}
    }

    private class ImageResizeHandleTag
    {
        public FormboardImage Image { get; set; }
        public ResizeHandle Handle { get; set; }

        public ImageResizeHandleTag ()
        {}
    }

    private class NodeDesignatorTag
    {
        public FormboardNode Node { get; set; }

        public NodeDesignatorTag ()
        {}
    }

    private class NodePartNumberTag
    {
        public FormboardNode Node { get; set; }

        public NodePartNumberTag ()
        {}
    }

    private class NodeManufacturerTag
    {
        public FormboardNode Node { get; set; }

        public NodeManufacturerTag ()
        {}
    }

    private class ExtraViewTag
    {
        public FormboardNode Node { get; set; }
        public ConnectorExtraView View { get; set; }

        public ExtraViewTag ()
        {}
    }

    private class SpliceDesignatorTag
    {
        public FormboardSplice Splice { get; set; }

        public SpliceDesignatorTag ()
        {}
    }

    private class BranchNodeLabelTag
    {
        public BranchNode Node { get; set; }

        public BranchNodeLabelTag ()
        {}
    }

    private class LooseEndLabelTag
    {
        public FormboardLooseEnd LooseEnd { get; set; }

        public LooseEndLabelTag ()
        {}
    }

    private class RevisionFlagTag
    {
        public ShapeAnnotation Shape { get; set; }

        public RevisionFlagTag ()
        {}
    }

    /// <summary>
    /// Keeps only the wire's Id rather than the wire object, so the tag names the wire by its Guid.
    /// </summary>
    private sealed class SplineEndpointMarkerTag
    {
        public Guid WireId { get; }

        public SplineEndpointMarkerTag(FormboardWire wire)
        {
            WireId = wire.Id;
        }
    }

    private class ConnectionTableFooterTag
    {
        public Border TableBorder { get; set; }

        public ConnectionTableFooterTag ()
        {}
    }

    /// Pairs a selection-reactive TextBlock with its colour rule.
    private sealed class SelectionStyledText
    {
        /// <summary>
        /// SelPart and BasePart below both return this same TextBlock. Styling one of them
        /// therefore styles the other.
        /// </summary>
        public TextBlock Text;
        public Func<bool> IsActive;
        public FontWeight? InactiveWeight;
        public bool Active;
        // The text is both the selected and the base rendering of the label.
        public TextBlock SelPart => Text;
        public TextBlock BasePart => Text;
    }

    /// <summary>
    /// The Visibility properties are derived from the brushes. ColorVisible and NoColorVisible are
    /// always opposite, so exactly one of them shows for any row. StripeVisible is checked on its
    /// own.
    /// </summary>
    public sealed class WorkstationTableRow
    {
        public FormboardWire Wire { get; init; }
        public List<string> Cells { get; init; } = new();
        public System.Windows.Media.Brush ColorBrush { get; init; }
        public System.Windows.Media.Brush StripeBrush { get; init; }
        /// <summary>
        /// False when the row was built without a wire.
        /// </summary>
        public bool HasWire => Wire != null;
        public Visibility ColorVisible => ColorBrush != null ? Visibility.Visible : Visibility.Collapsed;
        public Visibility StripeVisible => StripeBrush != null ? Visibility.Visible : Visibility.Collapsed;
        public Visibility NoColorVisible => ColorBrush != null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Wraps an undo action so a temporary change can be reverted by disposing, for example at the
    /// end of a using block.
    /// </summary>
    private sealed class Restore : IDisposable
    {
        private Action _undo;
        public Restore(Action undo) => _undo = undo;
        public void Dispose()
        {
            _undo?.Invoke();
            // Clearing the action makes any later Dispose call a no-op, so the undo runs at most
            // once.
            _undo = null;
        }
    }
}
