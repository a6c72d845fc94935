using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Text.Json.Serialization;
using IxdeLor.Services;

namespace IxdeLor.Models
{
    /// <summary>
    /// A connector placed on the formboard, with per-view flip, rotation, scale and label layout.
    /// Properties marked JsonIgnore are render-time snapshots that are not saved and must be
    /// refilled after loading.
    /// </summary>
    public class FormboardNode
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public ZukenPlacementSource ZukenSource { get; set; }
        public Connector Connector { get; set; }
        public string Designator { get; set; } = string.Empty;
        public Point2D Position { get; set; }
        public ConnectorViewType SelectedViewType { get; set; }
        /// <summary>
        /// Per-view horizontal flip. A view without an entry falls back to IsFlippedHorizontally,
        /// so entries only need to exist for views that were flipped explicitly.
        /// </summary>
        public Dictionary<ConnectorViewType, bool> PerViewFlipH { get; set; } = new Dictionary<ConnectorViewType, bool>();
        public byte[]? ImageOverrideData { get; set; }
        public ConnectorViewType ImageOverrideView { get; set; }
        public bool IsFlippedHorizontally { get; set; }
        public double Rotation { get; set; }
        /// <summary>True = rotate with attached wires; false = anchored (wire angle does not affect shape).</summary>
        public bool AutoRotate { get; set; } = true;
        /// <summary>Independent image scale factor. 1.0 = native connector image size.</summary>
        public double ImageScale { get; set; } = 1.0;
        /// <summary>Per-node view display sizes in mm, JSON-serialized.</summary>
        public Size2D? DisplaySize { get; set; }
        public string? DisplaySizeKey { get; set; }
        /// <summary>
        /// Fallback half-size used for wire clipping until the content snapshot below is filled,
        /// i.e. while ContentHalfWidth or ContentHalfHeight is still zero.
        /// </summary>
        [JsonIgnore] public double RenderedHalfWidth { get; set; } = 45;
        [JsonIgnore] public double RenderedHalfHeight { get; set; } = 45;
        /// <summary>
        /// Snapshot of the connector image's natural pixel width / 2 (before scale/resize).
        /// This is the reliable source of truth for terminal clip length.
        /// </summary>
        [JsonIgnore] public double ContentHalfWidth { get; set; }
        /// <summary>
        /// Snapshot of the connector image's natural pixel height / 2 (before scale/resize).
        /// </summary>
        [JsonIgnore] public double ContentHalfHeight { get; set; }
        /// <summary>
        /// Snapshot of the image's natural pixel X centroid offset from the pixel-grid centre.
        /// </summary>
        [JsonIgnore] public double ContentOffsetX { get; set; }
        /// <summary>
        /// Snapshot of the image's natural pixel Y centroid offset from the pixel-grid centre.
        /// </summary>
        [JsonIgnore] public double ContentOffsetY { get; set; }

        // Z-index for layering (higher = on top)
        public int ZIndex { get; set; } = 0;
        public double InsertionDepthPts { get; set; } = 0; // Stores wire length point requirement for display on Table schedule (Pts)

        // Display Properties
        public Size2D TableOffset { get; set; } = new Size2D(0, 80); // Where the spec table appears (mm)

        // Display Visibility
        public bool ShowDesignator { get; set; } = true;
        public bool ShowBody { get; set; } = true;
        public bool ShowPartNumber { get; set; } = true;
        public bool ShowManufacturer { get; set; } = true;
        public bool ShowConnectionTable { get; set; } = true;
        public Size2D DesignatorOffset { get; set; } = new Size2D(0, -45);
        public Size2D PartNumberOffset { get; set; } = new Size2D(80, 12);
        public Size2D ManufacturerOffset { get; set; } = new Size2D(80, -10);
        public string LabelFontFamily { get; set; } = "Ubuntu Mono";
        public double LabelFontSize { get; set; } = 12.0;
        public string LabelFontWeight { get; set; } = "Regular";

        // Extra Views for this instance
        public List<ConnectorExtraView> ExtraViews { get; set; } = new List<ConnectorExtraView>();

        public bool ShowUnconnectedPins { get; set; } = false;

        public bool ShowPinTerminalSymbols { get; set; } = false;

        // Excel Data Imports
        public string TableSymbol { get; set; } = string.Empty;
        public string Location { get; set; } = string.Empty;
        public string ViewNumber { get; set; } = "Formboard.1";
        public string ComponentGroup { get; set; } = string.Empty;
        public string Cost { get; set; } = string.Empty;
        public string Function { get; set; } = string.Empty;
        public string InsertionLength { get; set; } = string.Empty;
        
        // Override part number for formboard broadcast (defaultPartNumber priority)
        public string? PartNumberOverride { get; set; }
        
        // Gets the effective part number for display/broadcast
        public string EffectivePartNumber => PartNumberOverride ?? Connector?.PartNumber ?? string.Empty;
        
        /// <summary>Another name for Designator, the label the node is known by.</summary>
        [JsonIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public string Label => Designator;

        // Track which template this node was populated from (null = independent)
        public Guid? TemplateId { get; set; }

        /// <summary>The connection table drawn as part of this node; set by whoever draws it, never saved.</summary>
        [JsonIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public ConnectionTable? Table { get; set; }

        /// <summary>Id of <see cref="Table"/>, or null while none is drawn.</summary>
        [JsonIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public Guid? ConnectionTableId => Table?.Id;

        // Horizontal flip for the currently selected view, falling back to the node-wide flag.
        public bool GetFlippedH()
        {
            // The per-view entry wins even when it is false, so a view explicitly set to unflipped
            // stays unflipped when the node-wide flag is true.
            if (PerViewFlipH.TryGetValue(SelectedViewType, out var flipped))
                return flipped;
            return IsFlippedHorizontally;
        }

        public void SetFlippedH(bool flipped)
        {
            // Writes both the per-view entry and the node-wide flag. The new value therefore also
            // becomes the fallback for every view that has no entry of its own.
            PerViewFlipH[SelectedViewType] = flipped;
            IsFlippedHorizontally = flipped;
        }


        // Get the physical point where a wire should terminate on this node.
        public Point2D CalculateWireTerminationPoint(
            Point2D towardsPoint,
            double stubOutLength) // Uses relative clipping structure over static mapping
        {
            // Node's center position
            double nodeX = Position.X;
            double nodeY = Position.Y;

            // Bbox centre offset. Only applied in the pixel-exact path
            // (ContentHalfWidth/Height > 0). The connector image's pixel
            // bbox sits at (X + ContentOffsetX, Y + ContentOffsetY) in the
            // render rectangle so the wire stub clips at the actual
            // endpoint pixel.
            double ox, oy, signedFlipH, signedFlipV;
            // The pixel-exact path is used only when both content half-sizes are positive. A
            // single zero drops to the symmetric fallback. In both paths signedFlipH and
            // signedFlipV hold the centre offset, and only the horizontal one is later mirrored by
            // the flip.
            if (ContentHalfWidth > 0 && ContentHalfHeight > 0)
            {
                ox = ContentHalfWidth;
                oy = ContentHalfHeight;
                signedFlipH = ContentOffsetX;
                signedFlipV = ContentOffsetY;
            }
            else
            {
                // Fallback (no image loaded yet): symmetric rectangle at node centre
                ox = RenderedHalfWidth;
                oy = RenderedHalfHeight;
                signedFlipH = 0;
                signedFlipV = 0;
            }
            // Apply current per-view flip state so wires terminate on the
            // flipped endpoints of the rendered image.
            if (GetFlippedH()) signedFlipH = -signedFlipH;

            // Vector from this node to the target
            double dx = towardsPoint.X - nodeX;
            double dy = towardsPoint.Y - nodeY;

            // Check if target is at the same position
            if (Math.Abs(dx) < 0.001 && Math.Abs(dy) < 0.001)
            {
                // When the target coincides with the node there is no direction, so the point sits
                // on the local right edge plus the stub along world +X, ignoring Rotation.
                // Example: Position (100,50), ox 20, X offset 3, stub 5 gives (128, 50 + Y
                // offset).
                return new Point2D(nodeX + signedFlipH + ox + stubOutLength, nodeY + signedFlipV);
            }

            // Transform to local connector space (inverse rotation)
            double localDx = dx;
            double localDy = dy;

            // Rotation is in degrees. Angles within 0.001 rad (about 0.06°) skip both transforms
            // and are treated as unrotated.
            double rotRad = Rotation * Math.PI / 180.0;
            if (Math.Abs(rotRad) > 0.001)
            {
                // Rotating by the negative angle maps the target direction into the unrotated
                // image frame, so the rectangle tests below can stay axis-aligned.
                double cos = Math.Cos(-rotRad);
                double sin = Math.Sin(-rotRad);
                localDx = dx * cos - dy * sin;
                localDy = dx * sin + dy * cos;
            }

            // Find intersection with rectangle boundary
            double tBestMatch = double.MaxValue;
            // Default: clip at the asymmetric right edge so a no-intersection
            // fallback still puts the stub on the actual rendered image boundary
            // rather than a symmetric rectangle edge.
            double clipLocalX = signedFlipH + ox;
            // Starts on the right edge at the centre height. This is kept if neither edge test
            // below finds a hit.
            double clipLocalY = signedFlipV;

            // Check Right/Left boundaries (asymmetric, centroid-aware)
            if (Math.Abs(localDx) > 0.001)
            {
                // The near vertical edge is picked from the sign of localDx. Because the offset
                // shifts the box, the ray from the node centre may reach it only at t <= 0, and
                // such a hit is rejected.
                double targetX = localDx > 0 ? (signedFlipH + ox) : (signedFlipH - ox);
                double t = targetX / localDx;
                if (t > 0)
                {
                    double y = t * localDy;
                    // A 0.001 tolerance keeps corner hits, where y lands exactly on the top or
                    // bottom edge, from being lost to rounding.
                    if (y >= signedFlipV - oy - 0.001 && y <= signedFlipV + oy + 0.001)
                    {
                        tBestMatch = t;
                        clipLocalX = targetX;
                        clipLocalY = y;
                    }
                }
            }

            // Check Top/Bottom boundaries (asymmetric, centroid-aware)
            if (Math.Abs(localDy) > 0.001)
            {
                double targetY = localDy > 0 ? (signedFlipV + oy) : (signedFlipV - oy);
                double t = targetY / localDy;
                // A top or bottom hit replaces a side hit only when it lies closer along the ray
                // (smaller t), so the first edge the ray crosses wins.
                if (t > 0 && t < tBestMatch)
                {
                    double x = t * localDx;
                    if (x >= signedFlipH - ox - 0.001 && x <= signedFlipH + ox + 0.001)
                    {
                        clipLocalX = x;
                        clipLocalY = targetY;
                    }
                }
            }

            // Transform intersection back to world space
            double worldX = clipLocalX;
            double worldY = clipLocalY;

            // Rotates the local clip point back by +Rotation. The result is still relative to the
            // node centre until Position is added.
            if (Math.Abs(rotRad) > 0.001)
            {
                double cos = Math.Cos(rotRad);
                double sin = Math.Sin(rotRad);
                worldX = clipLocalX * cos - clipLocalY * sin;
                worldY = clipLocalX * sin + clipLocalY * cos;
            }

            // Apply stub out length in world space
            double mag = Math.Sqrt(dx * dx + dy * dy);
            // The coincident-target return above guarantees mag >= 0.001 here, so the division
            // cannot be by zero.
            double dirX = dx / mag;
            double dirY = dy / mag;

            // The stub extends along the node-to-target direction, not along the clipped edge's
            // normal. Example: target due east at any distance, stub 5 gives clip point + (5, 0).
            return new Point2D(nodeX + worldX + dirX * stubOutLength, nodeY + worldY + dirY * stubOutLength);
        }
    }

    /// <summary>
    /// An additional view of a connector shown beside the node.
    /// </summary>
    public class ConnectorExtraView
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public ConnectorViewType ViewType { get; set; }
        public Size2D Offset { get; set; }
        public double Scale { get; set; } = 1.0;
        public double Rotation { get; set; }
        public bool FlipH { get; set; }
        public Size2D? DisplaySize { get; set; }
        public string? DisplaySizeKey { get; set; }

        // Copies the view settings; the copy gets its own Id.
        public ConnectorExtraView Clone()
        {
            // The copy keeps its own freshly generated Id from the initializer, so clones never
            // share identity with the original.
            return new ConnectorExtraView
            {
                ViewType = ViewType,
                Offset = Offset,
                Scale = Scale,
                Rotation = Rotation,
                FlipH = FlipH,
                DisplaySize = DisplaySize,
                DisplaySizeKey = DisplaySizeKey
            };
        }
    }
}
