using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using IxdeLor.Helpers;
using IxdeLor.Models;
using IxdeLor.Services;
using IxdeLor.ViewModels;

namespace IxdeLor.Views;

/// <summary>
/// Schematic canvas for drag-drop editing of wiring schematics.
/// </summary>
public partial class SchematicCanvas : UserControl
{
    /// <summary>
    /// Gets resolved display info for a connector's pin diagram, or
    /// <c>null</c> when the diagram is turned off. Picks the first view that
    /// actually has data and sizes it so the closest pins sit a readable distance apart.
    /// </summary>
    internal (string ViewLabel, double DisplayW, double DisplayH, System.Windows.Media.Imaging.BitmapImage Image)? GetPinDiagramDisplayInfo(Connector connector)
    {
        if (!connector.UsePinDiagramOnSchematic) return null;

        var pinConfig = connector.PinConfiguration ?? new List<ConnectorPin>();

        string? view = null;
        // The first view in this fixed order that positions at least one pin wins. Only when none
        // does is the first view with an image used, and then every pin falls into the rows below
        // the picture.
        foreach (var candidate in new[] { "Main", "Front", "Side", "Isometric" })
        {
            if (pinConfig.Any(p => p.GetImagePosition(candidate).HasValue)) { view = candidate; break; }
        }
        view ??= new[] { "Main", "Front", "Side", "Isometric" }
            .FirstOrDefault(candidate => GetConnectorViewImage(connector, candidate) != null);
        if (view == null) return null;

        var image = GetConnectorViewImage(connector, view);
        // A zero-sized image would make the aspect ratio divide by zero.
        if (image == null || image.PixelWidth == 0 || image.PixelHeight == 0) return null;

        // Height per unit of width: a 400 × 200 picture gives 0.5, so the display height is half
        // the display width.
        var aspect = (double)image.PixelHeight / image.PixelWidth;
        var points = pinConfig.Select(p => p.GetImagePosition(view)).Where(p => p.HasValue).Select(p => p!.Value).ToList();
        var displayW = 220.0;
        if (points.Count >= 2)
        {
            // Fit the pin spacing on screen rather than the whole picture: the
            // closest pair of pins lands 18 px apart, clamped to a readable range.
            var minDist = double.MaxValue;
            for (int i = 0; i < points.Count; i++)
                for (int j = i + 1; j < points.Count; j++)
                {
                    var dx = points[i].X - points[j].X;
                    // Positions are fractions of the image's width and height. The Y difference is
                    // scaled by the aspect ratio so both axes are in width units before the
                    // distance is measured.
                    var dy = (points[i].Y - points[j].Y) * aspect;
                    minDist = Math.Min(minDist, Math.Sqrt(dx * dx + dy * dy));
                }
            // Worked example: a closest pair 0.05 apart (in image widths) gives 18 / 0.05 = 360
            // px. A pair 0.02 apart would give 900 and clamps to 600, and one 0.2 apart gives 90
            // and clamps to 180. Coincident pins, at a distance near zero, leave the 220 px
            // default.
            if (minDist > 1e-6 && !double.IsInfinity(minDist))
                displayW = Math.Clamp(18.0 / minDist, 180.0, 600.0);
        }
        return (view, displayW, displayW * aspect, image);
    }

    /// <summary>
    /// When a connector carries a pin diagram, lay out the connector symbol so
    /// each pin sits exactly over the picture's mark instead of in the long
    /// vertical column that <see cref="SchematicSymbolRenderer"/> otherwise uses.
    /// The selected image is centred on the symbol and pin offsets are written straight
    /// onto the symbol's <see cref="SymbolInstance.Pins"/>, so wire anchors,
    /// selection highlight and hit-testing all pick the pins up unchanged;
    /// pins the view has no coordinates for fall in a compact row below
    /// the diagram. Returns false when there is no diagram and the caller should use the
    /// default column layout.
    /// </summary>
    internal bool TryApplyPinDiagramLayout(SymbolInstance symbol, Connector connector)
    {
        var info = GetPinDiagramDisplayInfo(connector);
        if (!info.HasValue) return false;
        var (view, displayW, displayH, _) = info.Value;

        var pinConfig = connector.PinConfiguration ?? new List<ConnectorPin>();

        // Pins the chosen view places land on their marks, centred on the image.
        var placed = pinConfig.Select(p => p.GetImagePosition(view))
                              .Where(p => p.HasValue).Select(p => p!.Value).ToList();
        symbol.CustomProperties["pinDiagramView"] = view;
        // Written with the invariant culture so the stored text uses a dot decimal separator
        // whatever the user's locale.
        symbol.CustomProperties["pinDiagramWidth"] = displayW.ToString(System.Globalization.CultureInfo.InvariantCulture);
        symbol.CustomProperties["pinDiagramHeight"] = displayH.ToString(System.Globalization.CultureInfo.InvariantCulture);

        // Fallback row placement for pins the view has no coordinates for.
        var unplacedCount = pinConfig.Count - placed.Count;
        const double pitch = 24;
        // A row may span twice the diagram width, so at the 220 px default it holds floor(440 /
        // 24) = 18 pins. It is never below one, so the division and modulo below stay defined.
        var perRow = Math.Max(1, (int)Math.Floor(displayW * 2 / pitch));
        var rowSlot = 0;

        var pins = new List<PinInstance>();
        foreach (var cfg in pinConfig)
        {
            // Name falls back to Number, then to the pin's 1-based position in the list being
            // built.
            var name = !string.IsNullOrEmpty(cfg.Name) ? cfg.Name
                     : !string.IsNullOrEmpty(cfg.Number) ? cfg.Number
                     : (pins.Count + 1).ToString();
            var number = !string.IsNullOrEmpty(cfg.Number) ? cfg.Number : name;

            Point2D position;
            PinOrientation orientation;
            var imgPos = cfg.GetImagePosition(view);
            // Image fractions 0..1 map to -W/2..W/2 around the symbol origin; at 360 px wide, x =
            // 0.25 becomes -90.
            if (imgPos.HasValue)
            {
                // Map the pin offsets straight onto the picture; the outward
                // lead faces the nearest edge.
                position = new Point2D((imgPos.Value.X - 0.5) * displayW,
                                       (imgPos.Value.Y - 0.5) * displayH);
                // Ties resolve in the order Left, Right, Top, Bottom; a pin at (0.1, 0.1) faces
                // Left.
                var faceDist = new[] { imgPos.Value.X, 1 - imgPos.Value.X, imgPos.Value.Y, 1 - imgPos.Value.Y }.Min();
                orientation = faceDist == imgPos.Value.X ? PinOrientation.Left
                            : faceDist == 1 - imgPos.Value.X ? PinOrientation.Right
                            : faceDist == imgPos.Value.Y ? PinOrientation.Top
                            : PinOrientation.Bottom;
            }
            else
            {
                var row = rowSlot / perRow;
                var slot = rowSlot % perRow;
                var rowWidth = Math.Min(perRow, unplacedCount - row * perRow);
                // Each unplaced row is centred on the symbol, and the last, partial row counts
                // only the pins left over. Example: 20 unplaced pins at 18 per row leave 2 in row
                // 1, at x = -12 and +12. Rows start 18 px below the diagram's bottom edge and step
                // down 26 px.
                position = new Point2D((slot - (rowWidth - 1) / 2.0) * pitch, displayH / 2 + 18 + row * 26);
                rowSlot++;
                orientation = PinOrientation.Bottom;
            }

            // Signal pins count as bidirectional; any other unmapped type is passive.
            pins.Add(new PinInstance
            {
                Name = name,
                Number = number,
                Position = position,
                Orientation = orientation,
                ElectricalType = cfg.Type switch
                {
                    ConnectorPinType.Power => PinElectricalType.Power,
                    ConnectorPinType.Ground => PinElectricalType.Ground,
                    ConnectorPinType.Signal => PinElectricalType.Bidirectional,
                    _ => PinElectricalType.Passive
                }
            });
        }

        // Replaces the symbol's pin list outright, in PinConfiguration order.
        symbol.Pins = pins;
        return true;
    }

    /// <summary>
    /// True for very light wire colours (white, light pink, light violet, light yellow…),
    /// judged by the luminance of the hex colour. Drives the dark outline drawn under
    /// the wire so it stays visible against the near-white canvas.
    /// </summary>
    private static bool IsLightWireColor(string? hex)
    {
        if (string.IsNullOrEmpty(hex)) return false;
        var rgb = hex.TrimStart('#');
        // Three-digit shorthand expands per digit, so "FA0" becomes "FFAA00". Strings still
        // shorter than six digits are not light, and only the first six digits are read.
        if (rgb.Length == 3) rgb = $"{rgb[0]}{rgb[0]}{rgb[1]}{rgb[1]}{rgb[2]}{rgb[2]}";
        if (rgb.Length < 6) return false;
        try
        {
            // Non-hex characters make Convert throw, and the colour then counts as not light.
            int r = Convert.ToInt32(rgb[..2], 16), g = Convert.ToInt32(rgb[2..4], 16), b = Convert.ToInt32(rgb[4..6], 16);
            // Weighted luminance in 0..1. Pure yellow FFFF00 scores about 0.89 and counts as
            // light, while pure green 00FF00 scores about 0.59 and does not.
            return (0.299 * r + 0.587 * g + 0.114 * b) / 255d > 0.72;
        }
        catch { return false; }
    }

    /// <summary>
    /// Moves a wire's start or end waypoint onto a pin, letting the route follow
    /// the moved end where possible.
    /// </summary>
    private static void MoveWireEndToPin(Models.WireConnection wire, bool start, Models.Point2D pin)
    {
        // Splines, and routes FollowMovedEnd cannot adjust, just have the end waypoint
        // overwritten.
        if (wire.IsSpline || !WireRouteEditing.FollowMovedEnd(wire.Waypoints, start, pin))
            wire.Waypoints[start ? 0 : wire.Waypoints.Count - 1] = pin;
    }

    private void SnapWireEndpoints(Models.WireConnection wire)
    {
        if (_viewModel == null) return;

        if (wire.FromSymbolId.HasValue)
        {
            if (wire.FromPinId.HasValue)
            {
                var symbol = _viewModel.GetSymbolById(wire.FromSymbolId.Value);
                var pin = symbol?.Pins.FirstOrDefault(p => p.Id == wire.FromPinId.Value);
                // A pin id the symbol no longer has leaves the waypoint where it was.
                if (symbol != null && pin != null)
                    MoveWireEndToPin(wire, start: true, symbol.AbsolutePinPosition(pin));
            }
            else
            {
                var symbol = _viewModel.GetSymbolById(wire.FromSymbolId.Value);
                // With no pin, the end snaps to the symbol's own position.
                if (symbol != null) wire.Waypoints[0] = symbol.Position;
            }
        }
        else if (wire.FromSpliceId.HasValue)
        {
            var splice = _viewModel.GetSpliceById(wire.FromSpliceId.Value);
            if (splice != null) wire.Waypoints[0] = splice.Position;
        }

        var last = wire.Waypoints.Count - 1;
        if (wire.ToSymbolId.HasValue)
        {
            if (wire.ToPinId.HasValue)
            {
                var symbol = _viewModel.GetSymbolById(wire.ToSymbolId.Value);
                var pin = symbol?.Pins.FirstOrDefault(p => p.Id == wire.ToPinId.Value);
                if (symbol != null && pin != null)
                    MoveWireEndToPin(wire, start: false, symbol.AbsolutePinPosition(pin));
            }
            else
            {
                var symbol = _viewModel.GetSymbolById(wire.ToSymbolId.Value);
                if (symbol != null) wire.Waypoints[last] = symbol.Position;
            }
        }
        else if (wire.ToSpliceId.HasValue)
        {
            var splice = _viewModel.GetSpliceById(wire.ToSpliceId.Value);
            if (splice != null) wire.Waypoints[last] = splice.Position;
        }
    }

    /// <summary>
    /// Maps a wire's corner style to the render mode used to build its path.
    /// </summary>
    private static WireRenderer.WireRenderMode WireRenderModeFor(WireConnection wire)
    {
        // IsSpline takes precedence over CornerStyle.
        if (wire.IsSpline) return WireRenderer.WireRenderMode.Spline;
        return wire.CornerStyle switch
        {
            CornerStyle.Filleted => WireRenderer.WireRenderMode.Filleted,
            CornerStyle.Spline => WireRenderer.WireRenderMode.Spline,
            _ => WireRenderer.WireRenderMode.Sharp
        };
    }

    /// <summary>
    /// A missing or non-positive schematic radius falls back to 10.
    /// </summary>
    private double DefaultWireCornerRadius =>
        _viewModel?.Data?.WireCornerRadius is > 0 ? _viewModel.Data.WireCornerRadius : 10.0;

    /// <summary>
    /// Sets a wire's corner style. Switching to filleted seeds unset radii with
    /// the resolved default so a wire that never carried radii comes out rounded.
    /// </summary>
    private void SetWireCornerStyle(WireConnection wire, CornerStyle style)
    {
        wire.CornerStyle = style;
        // Clears the spline flag because WireRenderModeFor lets IsSpline override the corner
        // style.
        wire.IsSpline = false;
        if (style == CornerStyle.Filleted)
        {
            // Only non-positive radii are replaced, so custom radii survive. Switching to another
            // style leaves the radii as they are.
            for (int i = 0; i < wire.WaypointRadii.Count; i++)
                if (wire.WaypointRadii[i] <= 0) wire.WaypointRadii[i] = DefaultWireCornerRadius;
        }
    }

    private void DrawWire(WireConnection wire)
    {
        // Fewer than two waypoints draws neither strokes nor labels.
        if (wire.Waypoints.Count < 2) return;
        DrawWireStrokes(wire);
        if (_showWireLabels)
            foreach (var label in wire.Labels)
                if (label.IsVisible)
                    DrawWireLabel(wire, label);
    }

    /// <summary>
    /// Draws the wire's stroke layers only — body, center stripe, and contrast
    /// outline — plus wire click/context-menu wiring. Labels are drawn
    /// separately so <see cref="RedrawWireSelectionVisuals"/> can repaint a
    /// wire's strokes without disturbing an in-flight label drag.
    /// </summary>
    private void DrawWireStrokes(WireConnection wire)
    {
        if (wire.Waypoints.Count < 2) return;

        // Snapping rewrites the wire's waypoints on every stroke draw, so the geometry below is
        // built from current pin positions.
        SnapWireEndpoints(wire);

        var selected = _viewModel?.SelectedWire?.Id == wire.Id
                       || (_viewModel?.SelectedWireIds.Contains(wire.Id) ?? false)
                       || _workbenchTrace.Contains(wire.Id);
        var lightOutline = IsLightWireColor(wire.Color);
        var wireThickness = 2.75;
        var wireGeom = WireRenderModeFor(wire) switch
        {
            WireRenderer.WireRenderMode.Sharp => null,
            var mode => WireRenderer.CreateWireGeometry(
                wire.Waypoints, wire.WaypointRadii, mode, DefaultWireCornerRadius),
        };

        // A sharp wire is a polyline through its waypoints; a filleted or spline wire is a path
        // over the geometry built above.
        Shape CreateWireShape(Brush stroke, double thickness, bool hitTestVisible, Geometry? geometry)
        {
            Shape shape = geometry != null
                ? new System.Windows.Shapes.Path { Data = geometry }
                : new Polyline { Points = new PointCollection(wire.Waypoints.Select(p => new Point(p.X, p.Y))) };
            shape.Stroke = stroke;
            shape.StrokeThickness = thickness;
            shape.StrokeLineJoin = PenLineJoin.Round;
            shape.StrokeStartLineCap = PenLineCap.Round;
            shape.StrokeEndLineCap = PenLineCap.Round;
            shape.IsHitTestVisible = hitTestVisible;
            return shape;
        }

        // Dark underlay so white/pink/violet/yellow wires don't vanish against the canvas.
        if (lightOutline && !selected)
        {
            // Added before the body so it sits underneath. At 1.3 × 2.75 it is about 3.6 px wide,
            // leaving a thin dark edge on each side. Selected wires skip it because they are drawn
            // in the highlight colour.
            var outline = CreateWireShape(System.Windows.Media.Brushes.Black, wireThickness * 1.3, false, wireGeom);
            // The Tag lets RedrawWireSelectionVisuals find and remove this layer.
            outline.Tag = wire;
            WiresLayer.Children.Add(outline);
        }

        var polyline = CreateWireShape(
            selected ? GetCachedBrush(0x5B, 0x9B, 0xD5) : GetCachedBrush(ColorFromHex(wire.Color)),
            selected ? 4.25 : wireThickness, true, wireGeom);
        polyline.Tag = wire;
        polyline.MouseDown += Wire_MouseDown;
        polyline.ContextMenuOpening += (s, e) =>
        {
            if (s is Shape shape && shape.Tag is WireConnection clickedWire
                && _viewModel != null
                && _viewModel.SelectedWireIds.Contains(clickedWire.Id)
                && (_viewModel.SelectedWireIds.Count > 1 || _viewModel.SelectedSpliceId != null))
            {
                // Left unhandled so the menu service opens the menu set here.
                (shape as FrameworkElement)!.ContextMenu = CreateEditContextMenu();
                return;
            }
            // A single wire gets its own menu, built for the clicked segment or bend.
            var pt = Mouse.GetPosition(DrawingCanvas);
            var hitPt = new Point2D(pt.X, pt.Y);
            var segHit = _viewModel?.HitTestWireWithSegment(hitPt, 24);
            var wpHit = _viewModel?.FindWaypointAtPosition(hitPt, 12);
            var menu = CreateWireContextMenu(wire, segHit?.Item2, wpHit?.Item2);
            if (menu == null || menu.Items.Count == 0) { e.Handled = true; return; }
            polyline.ContextMenu = menu;
        };
        polyline.ContextMenu = new ContextMenu();
        WiresLayer.Children.Add(polyline);

        if (!string.IsNullOrEmpty(wire.StripeColor) && !selected)
        {
            var stripe = CreateWireShape(GetCachedBrush(ColorFromHex(wire.StripeColor)),
                StripeCoreWidth(wire.Color, wireThickness), false, wireGeom);
            stripe.Tag = wire;
            WiresLayer.Children.Add(stripe);
        }
    }

    /// <summary>
    /// Repaints the stroke shapes of the given wires in place — used when the
    /// canvas selection changes, so wires highlight immediately instead of
    /// waiting for the next full redraw. Label visuals are left untouched, so a
    /// label drag in progress survives the repaint.
    /// </summary>
    public void RedrawWireSelectionVisuals(IEnumerable<WireConnection> wires)
    {
        // Duplicates collapse by Id, and an empty input does nothing.
        var byId = new Dictionary<Guid, WireConnection>();
        foreach (var w in wires) byId[w.Id] = w;
        if (byId.Count == 0) return;

        // Walks backwards so RemoveAt does not shift the indices still to visit. Outline, body and
        // stripe all carry the wire in their Tag, so every stroke layer is removed. Labels live in
        // another layer and stay.
        for (int i = WiresLayer.Children.Count - 1; i >= 0; i--)
            if (WiresLayer.Children[i] is Shape shape
                && shape.Tag is WireConnection w && byId.ContainsKey(w.Id))
                WiresLayer.Children.RemoveAt(i);

        // Redrawn strokes are appended, so these wires end up above the others in the layer.
        foreach (var wire in byId.Values)
            DrawWireStrokes(wire);
    }

    private void DrawWireLabel(WireConnection wire, WireLabel label)
    {
        // A segment index outside the waypoint list skips the label instead of indexing past the
        // end.
        if (label.SegmentIndex < 0 || label.SegmentIndex >= wire.Waypoints.Count - 1)
            return;

        var p1 = wire.Waypoints[label.SegmentIndex];
        var p2 = wire.Waypoints[label.SegmentIndex + 1];
        // PositionT 0 is p1 and 1 is p2; 0.25 on a run from (0,0) to (100,0) anchors at x = 25.
        double x = p1.X + (p2.X - p1.X) * label.PositionT;
        double y = p1.Y + (p2.Y - p1.Y) * label.PositionT;

        double dx = p2.X - p1.X;
        double dy = p2.Y - p1.Y;

        double textAngle = Math.Atan2(dy, dx) * 180.0 / Math.PI;
        // Folds the segment angle into (-90, 90] so text is never drawn upside down. A
        // right-to-left run at 180° reads as 0°, and both straight-up and straight-down runs read
        // as 90°.
        if (textAngle > 90)
            textAngle -= 180;
        else if (textAngle <= -90)
            textAngle += 180;

        // The label's own rotation is added after the fold, so it can still turn the text past
        // upright.
        double finalAngle = textAngle + label.Rotation;

        // Inline labels centre on their anchor; attached labels float without a badge.
        bool isInline = label.DisplayMode == WireLabelDisplayMode.Inline;
        bool isAttached = label.DisplayMode == WireLabelDisplayMode.Attached;
        var fontWeight = label.FontWeight switch
        {
            FontWeightOption.SemiBold => FontWeights.SemiBold,
            FontWeightOption.Bold => FontWeights.Bold,
            _ => FontWeights.Normal
        };
        string displayText = WireLabelResolver.GetDisplayText(wire, label, _colorCodeStandard,
            ConnectorLibraryService.Instance.WireAttributeTemplates);

        var text = new CanvasText
        {
            Text = displayText,
            FontSize = label.FontSize,
            FontFamily = FontCache.Get(label.FontFamily),
            FontWeight = fontWeight,
            Foreground = Brushes.Black,
        };

        FrameworkElement labelVisual;
        if (isAttached)
        {
            // No badge — the label floats free on the open canvas.
            text.Tag = new WireLabelTag { Wire = wire, Label = label };
            text.Cursor = Cursors.SizeAll;
            labelVisual = text;
        }
        else
        {
            var border = new System.Windows.Controls.Border
            {
                Background = GetCachedBrush(0xA6, 0xFF, 0xFF, 0xFF),
                BorderBrush = GetCachedBrush(0x1A, 0x00, 0x00, 0x00),
                BorderThickness = new Thickness(0.5),
                CornerRadius = new CornerRadius(3),
                Padding = isInline ? new Thickness(5, 1, 5, 1) : new Thickness(4, 1, 4, 1),
                Child = text,
                Tag = new WireLabelTag { Wire = wire, Label = label },
                Cursor = Cursors.SizeAll,
            };
            labelVisual = border;
        }

        // Measured at natural size before placement because inline labels are centred on their own
        // width and height.
        labelVisual.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        double labelWidth = labelVisual.DesiredSize.Width;
        double labelHeight = labelVisual.DesiredSize.Height;
        var offset = WireLabelFrame.WorldOffset(wire, label);
        if (isInline)
        {
            x += offset.X - labelWidth / 2;
            y += offset.Y - labelHeight / 2;
        }
        else
        {
            // Without a stored offset the label sits above a horizontal run
            // or to the right of a vertical one.
            bool horizontal = Math.Abs(dx) >= Math.Abs(dy);
            int defaultX = horizontal ? 0 : 15;
            int defaultY = horizontal ? -15 : 0;
            // Each offset component is tested on its own, so a zero component counts as unset. A
            // stored offset of (10, 0) on a horizontal run places the label at x + 10, y - 15.
            x += offset.X != 0 ? offset.X : defaultX;
            y += offset.Y != 0 ? offset.Y : defaultY;
        }

        // Angles under half a degree get no transform; otherwise the label rotates about its
        // centre.
        if (Math.Abs(finalAngle) > 0.5)
        {
            labelVisual.RenderTransform = new RotateTransform(finalAngle);
            labelVisual.RenderTransformOrigin = new Point(0.5, 0.5);
        }

        // Select and start dragging the label.
        labelVisual.MouseDown += (s, e) =>
        {
            if (e.LeftButton != MouseButtonState.Pressed) return;
            var pos = e.GetPosition(DrawingCanvas);
            bool addToSelection = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            // Alt hands the press to a segment drag of the wire instead of moving the label.
            bool dragSelection = (Keyboard.Modifiers & ModifierKeys.Alt) != 0;
            // An already-selected label keeps the multi-selection so a drag
            // moves the whole group.
            bool defersClear = !addToSelection && (_viewModel?.SelectedWireLabelIds.Contains(label.Id) ?? false);

            if (!addToSelection && !defersClear)
                _viewModel?.SelectedWireLabelIds.Clear();
            _viewModel?.SelectedWireLabelIds.Add(label.Id);

            if (!dragSelection)
            {
                _isDraggingWireLabel = true;
                _dragWireLabelWire = wire;
                _dragWireLabel = label;
                _wireLabelDragStart = pos;
                _wireLabelOriginalOffset = label.Offset;
                _dragWireLabelElement = s as FrameworkElement;
                _dragWireLabelHighlight = FindWireLabelHighlight(label);

                // Cache initial positions for smooth follower movements
                _dragWireLabelInitialTs.Clear();
                _dragWireLabelInitialAnchors.Clear();
                if (_viewModel != null)
                {
                    // Records start values for every selected label on any wire, so a group drag
                    // moves them all from fixed starting points. Anchors are kept only where the
                    // label's segment index is valid.
                    foreach (var w in _viewModel.Wires)
                    {
                        foreach (var l in w.Labels)
                        {
                            if (_viewModel.SelectedWireLabelIds.Contains(l.Id))
                            {
                                _dragWireLabelInitialTs[l.Id] = l.PositionT;
                                if (l.SegmentIndex >= 0 && l.SegmentIndex < w.Waypoints.Count - 1)
                                {
                                    var p1 = w.Waypoints[l.SegmentIndex];
                                    var p2 = w.Waypoints[l.SegmentIndex + 1];
                                    _dragWireLabelInitialAnchors[l.Id] = new Point(
                                        p1.X + (p2.X - p1.X) * l.PositionT,
                                        p1.Y + (p2.Y - p1.Y) * l.PositionT
                                    );
                                }
                            }
                        }
                    }
                }

                _labelDragUndoPending = true; // Defer undo snapshot until MouseMove
                // Capture goes to the canvas so move and release events keep arriving when the
                // pointer leaves the small label.
                DrawingCanvas.CaptureMouse();
            }
            else
            {
                BeginWireSegmentDrag(wire, pos);
            }

            e.Handled = true;
            if (!addToSelection)
            {
                // Redraws only when the press leaves exactly one label selected. Pressing a label
                // already in a larger selection keeps the group and skips the redraw.
                if (_viewModel?.SelectedWireLabelIds.Count == 1)
                    RefreshCanvas();
            }
        };

        // Built on demand so repeat right-clicks always act on the label's
        // live text and properties.
        AttachLazyContextMenu(labelVisual, () => CreateWireLabelContextMenu(wire, label));

        // A redraw during a drag, such as the RefreshCanvas call below, builds a new visual. The
        // drag state is pointed at it so the drag keeps moving what is on screen.
        if (_isDraggingWireLabel && _dragWireLabel?.Id == label.Id)
        {
            _dragWireLabelElement = labelVisual;
        }

        Canvas.SetLeft(labelVisual, x);
        Canvas.SetTop(labelVisual, y);
        WireLabelsLayer.Children.Add(labelVisual);

        // Selection highlight: a dashed rectangle sized to the label, sharing its
        // rotation so it visibly boxes the selected label.
        if (_viewModel?.SelectedWireLabelIds.Contains(label.Id) ?? false)
        {
            labelVisual.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double lw = labelVisual.DesiredSize.Width;
            double lh = labelVisual.DesiredSize.Height;
            // Made 4 px larger and shifted 2 px, so it frames the label with a 2 px margin. Both
            // share a centre, so rotating about (0.5, 0.5) keeps the box on the label. It ignores
            // hit tests so presses reach the label beneath.
            var highlight = new System.Windows.Shapes.Rectangle
            {
                Width = lw + 4,
                Height = lh + 4,
                Stroke = GetCachedBrush(0x5B, 0x9B, 0xD5),
                StrokeThickness = 1.5,
                StrokeDashArray = new DoubleCollection { 3, 2 },
                Fill = Brushes.Transparent,
                IsHitTestVisible = false,
                Tag = new WireLabelTag { Wire = wire, Label = label },
            };
            Canvas.SetLeft(highlight, x - 2);
            Canvas.SetTop(highlight, y - 2);
            if (Math.Abs(finalAngle) > 0.5)
            {
                highlight.RenderTransform = new RotateTransform(finalAngle);
                highlight.RenderTransformOrigin = new Point(0.5, 0.5);
            }
            WireLabelsLayer.Children.Add(highlight);

            if (_isDraggingWireLabel && _dragWireLabel?.Id == label.Id)
                _dragWireLabelHighlight = highlight;
        }
    }

    /// <summary>
    /// Draws each twisted-pair group of the schematic.
    /// </summary>
    private void DrawTwistedPairGroups()
    {
        var data = GetSchematicData();
        if (data == null || _viewModel == null) return;

        foreach (var group in data.TwistedPairGroups)
            DrawTwistedPairGroup(group);
    }
}
