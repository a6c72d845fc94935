using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using IxdeLor.Helpers;
using IxdeLor.Models;
using IxdeLor.ViewModels;
using IxdeLor.Services;

namespace IxdeLor.Views
{
    /// <summary>
    /// Schematic canvas for visual circuit editing.
    /// </summary>
    public partial class SchematicCanvas : UserControl
    {
        #region Wire Label Painting

        /// <summary>
        /// Places a wire label on the clicked wire segment (PropertyTagging mode).
        /// Generates label text from the selected WireAttributeTemplate.
        /// </summary>
        private void PaintWireAtPosition(IxdeLor.Models.Point2D position)
        {
            if (_viewModel == null || _selectedPaintTemplate == null) return;

            // Find closest wire to click position within tolerance
            var closestWire = HitTestClosestWire(position, 50);

            // Fallback: direct geometric hit test against wire geometry (works even if wire not in _viewModel.Wires)
            if (!closestWire.HasValue)
                closestWire = HitTestWireAtPoint(new Point(position.X, position.Y), position);

            // Fallback: match wire by nearby pin when endpoint doesn't exactly match symbol pin position
            if (!closestWire.HasValue)
                closestWire = HitTestWireByNearbyPin(position, 80);

            // All three hit tests failed, so the click is ignored without any message.
            if (!closestWire.HasValue) return;

            // segmentIndex names the segment from Waypoints[i] to Waypoints[i + 1]. The pin
            // fallback returns 0 or Count - 2.
            var (wire, segmentIndex) = closestWire.Value;

            // Prevent duplicate label on the same segment
            if (_paintedWireSegments.Contains((wire.Id, segmentIndex))) return;

            var labelType = _selectedPaintTemplate.ToLabelType();

            // Project click position onto segment for precise anchoring
            double t = 0.5;
            double offsetX = 0;
            double offsetY = 0;
            // This needs segmentIndex to start a real segment. Otherwise t stays 0.5, the offsets
            // stay zero and the anchor stays at the click.
            if (segmentIndex < wire.Waypoints.Count - 1)
            {
                var p1 = wire.Waypoints[segmentIndex];
                var p2 = wire.Waypoints[segmentIndex + 1];
                double dx = p2.X - p1.X;
                double dy = p2.Y - p1.Y;
                double len2 = dx * dx + dy * dy;

                // With a vertical constraint, t is solved so the anchor lands where the segment
                // crosses the constraint x. Example: p1=(0,0), p2=(200,100), constraint x=190
                // gives raw t 0.95, clamped to 0.90, so projX=180 and offsetX=10 moves the label
                // back onto the line. A segment with |dx| ≤ 1 cannot be solved for x, so the click
                // is projected instead.
                if (_isVerticalConstraint)
                {
                    // Keep label on its original vertical constraint line with normal wire slope
                    if (Math.Abs(dx) > 1.0 && len2 > 0)
                        t = Math.Clamp((_verticalConstraintX - p1.X) / dx, 0.10, 0.90);
                    else if (len2 > 0)
                        t = Math.Clamp(((position.X - p1.X) * dx + (position.Y - p1.Y) * dy) / len2, 0.10, 0.90);
                    // offsetX is the gap between the point at t and the constraint line. It is
                    // nonzero only when t was clamped or came from projecting the click.
                    double projX = p1.X + dx * t;
                    offsetX = _verticalConstraintX - projX;
                }
                else if (_isHorizontalConstraint)
                {
                    // This mirrors the vertical case along y. A segment with |dy| ≤ 1 falls back
                    // to projecting the click, and offsetY carries the label onto the constraint
                    // line.
                    if (Math.Abs(dy) > 1.0 && len2 > 0)
                        t = Math.Clamp((_horizontalConstraintY - p1.Y) / dy, 0.10, 0.90);
                    else if (len2 > 0)
                        t = Math.Clamp(((position.X - p1.X) * dx + (position.Y - p1.Y) * dy) / len2, 0.10, 0.90);
                    double projY = p1.Y + dy * t;
                    offsetY = _horizontalConstraintY - projY;
                }
                else if (len2 > 0)
                {
                    // With no constraint, the click is projected onto the segment. The 0.90 upper
                    // bound keeps the label off the segment's far end.
                    t = Math.Clamp(((position.X - p1.X) * dx + (position.Y - p1.Y) * dy) / len2, 0.10, 0.90);
                }
            }

            var labelAnchor = position;
            if (segmentIndex < wire.Waypoints.Count - 1)
            {
                var p1 = wire.Waypoints[segmentIndex];
                var p2 = wire.Waypoints[segmentIndex + 1];
                // The anchor is the point at t on the segment, without the constraint offset, so
                // spacing compares positions along the wire.
                labelAnchor = new IxdeLor.Models.Point2D(p1.X + (p2.X - p1.X) * t, p1.Y + (p2.Y - p1.Y) * t);
            }

            // Skip when another label on this wire is anchored within 60 units
            var absoluteLabel = labelAnchor;
            // Spacing is checked against every anchor already painted on the same wire, across all
            // its segments. Anchors on other wires are ignored, so an anchor 59 units from one on
            // this wire is skipped.
            foreach (var entry in _paintedLabelAnchors)
            {
                if (entry.Item1 == wire.Id)
                {
                    var other = entry.Item2;
                    if (other.DistanceTo(absoluteLabel) < 60)
                        return; // Skip label painting — too crowded
                }
            }

            // The segment set blocks a second label on this segment. The anchor list feeds the
            // 60-unit spacing check for later clicks.
            _paintedWireSegments.Add((wire.Id, segmentIndex));
            _paintedLabelAnchors.Add((wire.Id, absoluteLabel));

            // Generate label text from template
            string labelText = GenerateLabelTextFromTemplate(_selectedPaintTemplate!, wire);
            // Text is empty only after the colour fallback has also produced nothing.
            if (string.IsNullOrEmpty(labelText))
            {
                _paintedWireSegments.Remove((wire.Id, segmentIndex));
                _paintedLabelAnchors.Remove((wire.Id, absoluteLabel));
                // Property isn't populated on this wire: roll back, cancel the
                // operation and tell the user which value is missing.
                var missingField = _selectedPaintTemplate!.WireProperty;
                // The current operation is cancelled before the modal message box opens.
                CancelCurrentOperation();
                ThemedMessageBox.Show(
                    $"This wire has no '{missingField}' value to paint.\n\n" +
                    $"Right-click the wire and choose 'Edit Wire...' to set it, then " +
                    $"re-activate the paint tool.",
                    "Nothing to Paint",
                    System.Windows.MessageBoxButton.OK,
                    Window.GetWindow(this));
                return;
            }

            // Create WireLabel with template attribution
            var data = _viewModel.Data;
            var wireLabel = new IxdeLor.Models.WireLabel
            {
                Text = labelText,
                SegmentIndex = segmentIndex,
                PositionT = t,
                Offset = new IxdeLor.Models.Point2D(offsetX, offsetY),
                FontSize = data?.DefaultFontSize ?? 10,
                FontFamily = data?.DefaultFontFamily ?? "Ubuntu Mono",
                FontWeight = data?.DefaultFontWeight ?? IxdeLor.Models.FontWeightOption.Regular,
                IsVisible = true,
                LabelType = labelType,
                TemplateId = _selectedPaintTemplate.Id,
                DisplayMode = IxdeLor.Models.WireLabelDisplayMode.Inline
            };

            // The label is added to the wire before the undo entry is recorded, and the redraw
            // comes last.
            wire.Labels.Add(wireLabel);
            _viewModel.SaveLabelAddedUndo(wire.Id, wireLabel);
            RefreshCanvas();
        }

        /// <summary>
        /// Generates label text from template configuration (single or combined).
        /// </summary>
        private string GenerateLabelTextFromTemplate(IxdeLor.Models.WireAttributeTemplate template, IxdeLor.Models.WireConnection wire)
        {
            string baseText;
            // Empty values are dropped before joining so separators never double. Example: WireId
            // "W3", Color empty, Gauge "18 AWG" with separator " / " gives "W3 / 18 AWG".
            if (template.ValueSource == IxdeLor.Models.AttributeValueSource.Combined)
            {
                var parts = new List<string>();
                foreach (var prop in template.CombinedProperties)
                {
                    var val = GetWirePropertyValue(prop, wire, template.UseColorAbbreviations);
                    if (!string.IsNullOrEmpty(val))
                        parts.Add(val);
                }
                // If every part is empty, the result is an empty string, which then only the
                // colour fallback below can fill.
                baseText = string.Join(template.Separator, parts);
            }
            else
                baseText = GetWirePropertyValue(template.WireProperty, wire, template.UseColorAbbreviations);

            // Colour templates without a value fall back to the wire colour
            // formatted in the selected colour code standard.
            if (string.IsNullOrEmpty(baseText)
                && (template.WireProperty == IxdeLor.Models.WirePropertyField.Color
                    || template.Name.Contains("Color", StringComparison.OrdinalIgnoreCase)))
            {
                // This also fires for Combined templates whose name contains "Color"
                // (case-insensitive). A wire with no colour is formatted as "#000000".
                baseText = WireColorAbbreviations.FormatWireColor(
                    string.IsNullOrEmpty(wire.Color) ? "#000000" : wire.Color, wire.StripeColor, _colorCodeStandard);
            }
            return baseText;
        }

        /// <summary>
        /// Finds the wire segment closest to a world position within the given tolerance.
        /// </summary>
        private (WireConnection, int)? HitTestClosestWire(IxdeLor.Models.Point2D position, double tolerance)
        {
            if (_viewModel == null) return null;

            WireConnection? closestWire = null;
            int closestSegmentIndex = -1;
            // The search starts at the tolerance, so only segments strictly closer than it count.
            // When two are equally close, the first one found is kept.
            double closestDist = tolerance;

            foreach (var wire in _viewModel.Wires)
            {
                // A wire with fewer than two waypoints has no segments and is never hit here.
                for (int i = 0; i < wire.Waypoints.Count - 1; i++)
                {
                    double dist = PointToSegmentDistance(position, wire.Waypoints[i], wire.Waypoints[i + 1]);
                    if (dist < closestDist)
                    {
                        closestDist = dist;
                        closestWire = wire;
                        closestSegmentIndex = i;
                    }
                }
            }

            if (closestWire == null) return null;
            return (closestWire, closestSegmentIndex);
        }

        /// <summary>
        /// Alternative hit test: find wires by nearby pin positions when endpoint doesn't exactly match.
        /// </summary>
        private (WireConnection, int)? HitTestWireByNearbyPin(IxdeLor.Models.Point2D position, double pinTolerance)
        {
            if (_viewModel == null) return null;
            SymbolInstance? bestSymbol = null;
            PinInstance? bestPin = null;
            // Only pins strictly closer than pinTolerance count. When two are equally close, the
            // first pin found wins.
            double bestDist = pinTolerance;

            foreach (var symbol in _viewModel.Symbols)
            {
                if (symbol.Pins == null) continue;
                foreach (var pin in symbol.Pins)
                {
                    var pinWorld = symbol.AbsolutePinPosition(pin);
                    double dx = pinWorld.X - position.X;
                    double dy = pinWorld.Y - position.Y;
                    double dist = Math.Sqrt(dx * dx + dy * dy);
                    if (dist < bestDist)
                    {
                        bestDist = dist;
                        bestSymbol = symbol;
                        bestPin = pin;
                    }
                }
            }

            if (bestSymbol == null || bestPin == null) return null;

            // Find wire connected to this pin
            var wire = _viewModel.Wires.FirstOrDefault(w =>
                (w.FromSymbolId == bestSymbol.Id && w.FromPinId == bestPin.Id) ||
                (w.ToSymbolId == bestSymbol.Id && w.ToPinId == bestPin.Id));

            // The wire needs at least one segment for the returned index to be valid.
            if (wire == null || wire.Waypoints.Count < 2) return null;

            // Return first segment for FromPin wires, last segment for ToPin wires
            int segmentIndex = (wire.FromSymbolId == bestSymbol.Id && wire.FromPinId == bestPin.Id)
                ? 0
                : wire.Waypoints.Count - 2;
            return (wire, segmentIndex);
        }

        /// <summary>
        /// Directly hit tests wire geometry at a screen position and returns the wire whose path
        /// intersects it. Uses VisualTreeHelper to walk the visual tree at the click point.
        /// </summary>
        private (WireConnection, int)? HitTestWireAtPoint(Point screenPoint, IxdeLor.Models.Point2D worldPosition)
        {
            if (_viewModel == null) return null;

            // Search for wire whose geometry intersects the click point
            IxdeLor.Models.WireConnection? bestWire = null;
            // This stays 0 when the hit wire has fewer than two waypoints.
            int bestSegmentIndex = 0;

            // Visual tree hit-test (works for wire lines with Tag=wire)
            System.Windows.Media.VisualTreeHelper.HitTest(DrawingCanvas, null, result =>
            {
                var dep = result.VisualHit;
                // The hit visual is often a child shape, so the walk climbs to the nearest tagged
                // ancestor and stops at DrawingCanvas.
                while (dep != null && dep != DrawingCanvas)
                {
                    if (dep is FrameworkElement wireElement && wireElement.Tag != null)
                    {
                        if (wireElement.Tag is IxdeLor.Models.WireConnection wire)
                        {
                            bestWire = wire;
                            // WPF reports hits topmost first, so Stop keeps the uppermost tagged
                            // wire.
                            return System.Windows.Media.HitTestResultBehavior.Stop;
                        }
                        // Also check label parents (labels' parent canvas has Tag=wire)
                        if (wireElement.Tag is WireLabelTag labelWire)
                        {
                            bestWire = labelWire.Wire;
                            return System.Windows.Media.HitTestResultBehavior.Stop;
                        }
                    }
                    dep = System.Windows.Media.VisualTreeHelper.GetParent(dep);
                }
                return System.Windows.Media.HitTestResultBehavior.Continue;
            }, new System.Windows.Media.PointHitTestParameters(screenPoint));

            if (bestWire == null) return null;

            // Find closest segment on the hit wire (closest to click in world coords)
            double closestDist = double.MaxValue;
            // The segment is chosen by world distance with no tolerance, because the visual hit
            // already confirmed the wire.
            for (int i = 0; i < bestWire.Waypoints.Count - 1; i++)
            {
                var p1 = bestWire.Waypoints[i];
                var p2 = bestWire.Waypoints[i + 1];
                double dist = PointToSegmentDistance(worldPosition, p1, p2);
                if (dist < closestDist)
                {
                    closestDist = dist;
                    bestSegmentIndex = i;
                }
            }

            return (bestWire, bestSegmentIndex);
        }

        /// <summary>
        /// Perpendicular distance from point to line segment.
        /// </summary>
        private static double PointToSegmentDistance(IxdeLor.Models.Point2D p, IxdeLor.Models.Point2D a, IxdeLor.Models.Point2D b)
        {
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            double lenSq = dx * dx + dy * dy;
            // Segments shorter than 0.01 units are treated as a point, which avoids dividing by a
            // near-zero length.
            if (lenSq < 0.0001)
                return Math.Sqrt((p.X - a.X) * (p.X - a.X) + (p.Y - a.Y) * (p.Y - a.Y));

            // Clamping t to [0, 1] measures beyond the ends to the nearest endpoint. Example:
            // a=(0,0), b=(10,0), p=(15,4) gives t=1 and a distance of √41 ≈ 6.4.
            double t = Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lenSq, 0, 1);
            double projX = a.X + t * dx;
            double projY = a.Y + t * dy;
            return Math.Sqrt((p.X - projX) * (p.X - projX) + (p.Y - projY) * (p.Y - projY));
        }

        /// <summary>
        /// Resolves an inherited value (e.g. signal or function) for a wire by walking
        /// through splice and junction symbols to the wires joined there. Returns the
        /// first non-empty value found, or an empty string.
        /// </summary>
        private string InheritFromSpliceNet(WireConnection startWire, Func<WireConnection, string> selector)
        {
            if (_viewModel == null) return string.Empty;
            // The start wire is seeded as visited, so it is never re-read. Since each wire is
            // enqueued at most once, the walk ends even on looped nets.
            var visited = new HashSet<Guid> { startWire.Id };
            var queue = new Queue<WireConnection>();
            queue.Enqueue(startWire);

            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                // A splice or junction at either end acts as a node: every other
                // wire attached to it belongs to the same net.
                foreach (var symbolId in new[] { current.FromSymbolId, current.ToSymbolId })
                {
                    if (!symbolId.HasValue) continue;
                    var symbol = _viewModel.Symbols.FirstOrDefault(s => s.Id == symbolId.Value);
                    if (symbol == null) continue;

                    // Only splices and junctions pass a net through. Any other symbol at a wire
                    // end stops the walk on that side.
                    if (symbol.Type == SymbolType.Splice || symbol.Type == SymbolType.Junction)
                    {
                        Guid spliceId = symbolId.Value;
                        foreach (var wire in _viewModel.Wires
                            .Where(w => (w.FromSymbolId == spliceId || w.ToSymbolId == spliceId)
                                        && !visited.Contains(w.Id))
                            .ToList())
                        {
                            // A wire is marked visited before its value is read, so a wire
                            // reachable from two splices is checked once.
                            visited.Add(wire.Id);
                            string v = selector(wire);
                            // This is a breadth-first search, so the nearest wire with a value
                            // wins. Among wires at the same depth, the order of _viewModel.Wires
                            // decides.
                            if (!string.IsNullOrEmpty(v)) return v;
                            queue.Enqueue(wire);
                        }
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Gets the string value for a WirePropertyField on a wire.
        /// </summary>
        private string GetWirePropertyValue(IxdeLor.Models.WirePropertyField property, IxdeLor.Models.WireConnection wire, bool useColorAbbreviations)
        {
            switch (property)
            {
                case IxdeLor.Models.WirePropertyField.WireId:
                    if (!string.IsNullOrEmpty(wire.WireId)) return wire.WireId;
                    // Auto-number using current wire index + 1
                    var wireList = _viewModel?.Wires.ToList();
                    if (wireList != null)
                    {
                        int idx = wireList.IndexOf(wire);
                        if (idx >= 0) return $"W{idx + 1}";
                    }
                    // "W?" is returned when there is no view model or the wire is not in the list.
                    return "W?";
                case IxdeLor.Models.WirePropertyField.Color:
                    if (useColorAbbreviations)
                        return WireColorAbbreviations.FormatWireColor(string.IsNullOrEmpty(wire.Color) ? "#000000" : wire.Color, wire.StripeColor, _colorCodeStandard);
                    return wire.Color;
                case IxdeLor.Models.WirePropertyField.Gauge:
                    if (!string.IsNullOrEmpty(wire.Gauge)) return wire.Gauge;
                    // Because of this default, a Gauge value is never empty, so a Gauge template
                    // never reaches the "Nothing to Paint" message.
                    return "22 AWG";
                case IxdeLor.Models.WirePropertyField.Signal:
                    // Signal falls back to Function, then to the splice net using the same
                    // Signal-then-Function rule on each wire. Unlike Function, nothing is written
                    // back.
                    var sig = !string.IsNullOrEmpty(wire.Signal) ? wire.Signal : wire.Function;
                    if (string.IsNullOrEmpty(sig)) sig = InheritFromSpliceNet(wire, w => !string.IsNullOrEmpty(w.Signal) ? w.Signal : w.Function);
                    return sig;
                case IxdeLor.Models.WirePropertyField.Function:
                    var func = wire.Function;
                    if (string.IsNullOrEmpty(func))
                    {
                        func = InheritFromSpliceNet(wire, w => w.Function);
                        // The inherited function is written back onto the wire. Generating label
                        // text therefore changes the model, and later lookups stop at the wire
                        // itself.
                        if (!string.IsNullOrEmpty(func)) wire.Function = func;
                    }
                    return func;
                case IxdeLor.Models.WirePropertyField.Label:
                    // Label and Notes have no fallback, so an unset value leads to the "Nothing to
                    // Paint" message.
                    return wire.Label;
                case IxdeLor.Models.WirePropertyField.Notes:
                    return wire.Notes;
                default:
                    return string.Empty;
            }
        }

        #endregion

        #region Zoom & Pan

        /// <summary>
        /// Manually fit the schematic to view. Called by MainWindow when Z key pressed.
        /// </summary>
        public void FitToView()
        {
            PushZoomHistory();
            double containerW = CanvasContainer.ActualWidth;
            double containerH = CanvasContainer.ActualHeight;
            double canvasW = DrawingCanvas.Width;
            double canvasH = DrawingCanvas.Height;
            // Before layout, ActualWidth and ActualHeight are 0 and no fit is possible.
            if (containerW <= 0 || containerH <= 0) return;

            // The 0.9 factor leaves a 10% margin. Example: a 1000×800 container and a 2000×1000
            // canvas give min(0.5, 0.8)·0.9 = 0.45, with pan X=50 and pan Y=175.
            double fitZoom = Math.Min(containerW / canvasW, containerH / canvasH) * 0.9;
            fitZoom = Math.Clamp(fitZoom, MinZoom, MaxZoom);
            _zoom = fitZoom;
            ZoomTransform.ScaleX = _zoom;
            ZoomTransform.ScaleY = _zoom;
            PanTransform.X = (containerW - canvasW * _zoom) / 2;
            PanTransform.Y = (containerH - canvasH * _zoom) / 2;
            ZoomDisplay.Text = $"{_zoom * 100:F0}%";
        }

        /// <summary>
        /// Zoom to fit width, centring horizontally and keeping the vertical centre point.
        /// </summary>
        public void ZoomToFitWidth()
        {
            PushZoomHistory();
            double containerW = CanvasContainer.ActualWidth;
            double containerH = CanvasContainer.ActualHeight;
            double canvasW = DrawingCanvas.Width;
            double canvasH = DrawingCanvas.Height;
            if (containerW <= 0 || containerH <= 0) return;

            // Preserve vertical center point during width zooming
            double oldCenterY = (CanvasContainer.ActualHeight / 2.0 - PanTransform.Y) / _zoom;

            // Only the width is fitted, with a 2% margin; the height may overflow.
            double fitZoom = (containerW / canvasW) * 0.98;
            _zoom = Math.Clamp(fitZoom, MinZoom, MaxZoom);
            ZoomTransform.ScaleX = _zoom;
            ZoomTransform.ScaleY = _zoom;

            // Horizontal pan centered
            PanTransform.X = (containerW - canvasW * _zoom) / 2;

            // Adjust vertical pan to preserve oldCenterY (so drawing doesn't jump up/down)
            double newContentH = canvasH * _zoom;
            // Content shorter than the container is simply centred vertically.
            if (newContentH <= containerH)
            {
                PanTransform.Y = (containerH - newContentH) / 2;
            }
            else
            {
                // The clamp range [containerH - newContentH, 0] keeps the content covering the
                // whole viewport height. Example: containerH 800, content 1500 gives Y in [-700,
                // 0]; oldCenterY 1000 at zoom 0.5 gives 400 - 500 = -100.
                PanTransform.Y = Math.Clamp(containerH / 2.0 - oldCenterY * _zoom, containerH - newContentH, 0);
            }

            ZoomDisplay.Text = $"{_zoom * 100:F0}%";
        }

        /// <summary>
        /// Draw translucent blue preview of a symbol to be placed.
        /// </summary>
        private void DrawSymbolPlacementPreview(SymbolType type, Point position, double rotation)
        {
            // Keep the attached wiring in lock-step with the cursor preview
            if (PlacementDraft != null) PlacementDraft.Rotation = rotation;

            // Use the live draft (selected catalog symbol + current options) so the ghost
            // is exactly what will be placed; fall back to a bare marker draft.
            var tempSymbol = PlacementDraft ?? new SymbolInstance
            {
                Type = type,
                TemplateId = _viewModel?.SelectedSymbolTemplateId
            };
            var size = GetSymbolSize(tempSymbol);

            // Create preview container
            var previewCanvas = new System.Windows.Controls.Canvas
            {
                Width = size.Width + 20,
                Height = size.Height + 20,
                Opacity = 0.5,
                IsHitTestVisible = false
            };

            // The preview canvas is 20 units larger than the symbol and is centred on the cursor,
            // leaving 10 units of padding per side.
            Canvas.SetLeft(previewCanvas, position.X - (size.Width + 20) / 2);
            Canvas.SetTop(previewCanvas, position.Y - (size.Height + 20) / 2);

            // Apply rotation transform if any
            if (rotation != 0)
            {
                previewCanvas.RenderTransform = new RotateTransform(rotation);
                // Rotation is about the preview centre, so the symbol and its pins turn around the
                // cursor.
                previewCanvas.RenderTransformOrigin = new Point(0.5, 0.5);
            }

            // Draw background selection box (cyan/blue highlight)
            var bg = new System.Windows.Shapes.Rectangle
            {
                Width = size.Width + 8,
                Height = size.Height + 8,
                Stroke = GetCachedBrush(91, 155, 213),
                StrokeThickness = 2,
                StrokeDashArray = new DoubleCollection { 6, 4 },
                Fill = GetCachedBrush(20, 91, 155, 213)
            };
            // The box is 8 units larger than the symbol and sits at offset 6, leaving a 6-unit
            // margin on each side of the preview.
            Canvas.SetLeft(bg, 6);
            Canvas.SetTop(bg, 6);
            previewCanvas.Children.Add(bg);

            // Draw symbol shape exactly as renders on canvas
            var body = CreateSymbolBody(tempSymbol);
            Canvas.SetLeft(body, (size.Width + 20) / 2);
            Canvas.SetTop(body, (size.Height + 20) / 2);
            previewCanvas.Children.Add(body);

            // Draw pin marker dots (red circles at pin connectors)
            if (PlacementDraft?.Pins is { Count: > 0 } draftPins)
            {
                foreach (var pin in draftPins)
                {
                    var pinDot = new System.Windows.Shapes.Ellipse
                    {
                        Width = 8,
                        Height = 8,
                        Fill = GetCachedBrush(153, 204, 34, 34),
                        Stroke = GetCachedBrush(102, 0, 0, 0),
                        StrokeThickness = 1
                    };
                    // Pin positions are relative to the symbol centre and scaled by SymbolScale.
                    // The -4 centres the 8-unit dot.
                    Canvas.SetLeft(pinDot, (size.Width + 20) / 2 + pin.Position.X * tempSymbol.SymbolScale - 4);
                    Canvas.SetTop(pinDot, (size.Height + 20) / 2 + pin.Position.Y * tempSymbol.SymbolScale - 4);
                    previewCanvas.Children.Add(pinDot);
                }
            }
            else if (type == SymbolType.Connector || type == SymbolType.CustomBlock)
            {
                var pinPositions = new List<(string label, double dx, double dy)>();
                if (type == SymbolType.Connector)
                {
                    // Connector fallback pins are at x = -30 and y = -30, -10, 10, 30.
                    for (int p = 1; p <= 4; p++)
                        pinPositions.Add((p.ToString(), -30, -30 + (p - 1) * 20));
                }
                else
                {
                    // Custom block fallback pins sit on the left and right edges at a quarter of
                    // the height above and below centre.
                    pinPositions.Add(("IN1", -size.Width / 2, -size.Height / 4));
                    pinPositions.Add(("IN2", -size.Width / 2, size.Height / 4));
                    pinPositions.Add(("OUT1", size.Width / 2, -size.Height / 4));
                    pinPositions.Add(("OUT2", size.Width / 2, size.Height / 4));
                }

                foreach (var (_, pdx, pdy) in pinPositions)
                {
                    var pinDot = new System.Windows.Shapes.Ellipse
                    {
                        Width = 8,
                        Height = 8,
                        Fill = GetCachedBrush(153, 204, 34, 34),
                        Stroke = GetCachedBrush(102, 0, 0, 0),
                        StrokeThickness = 1
                    };
                    Canvas.SetLeft(pinDot, (size.Width + 20) / 2 + pdx - 4);
                    Canvas.SetTop(pinDot, (size.Height + 20) / 2 + pdy - 4);
                    previewCanvas.Children.Add(pinDot);
                }
            }

            // Draw auto-designator label below
            string prefix = _viewModel != null ? GetDesignatorPrefix(type) : "X";
            // The number counts existing symbols of the same type plus one. Example: two Resistors
            // already placed give "R3".
            int index = _viewModel?.Symbols.Count(s => s.Type == type) + 1 ?? 1;
            var labelText = new CanvasText
            {
                Text = !string.IsNullOrWhiteSpace(PlacementDraft?.Designator) ? PlacementDraft!.Designator : $"{prefix}{index}",  // show the draft's own designator once the Properties panel has one
                FontSize = 10,
                Foreground = GetCachedBrush(91, 155, 213),
                Opacity = 0.7
            };
            Canvas.SetLeft(labelText, (size.Width + 20) / 2 - 12);
            Canvas.SetTop(labelText, size.Height + 14);
            previewCanvas.Children.Add(labelText);

            // Draw rotation indicator when not at 0
            if (rotation != 0)
            {
                var rotationIndicator = new CanvasText
                {
                    Text = $"{rotation:F0}°",
                    FontSize = 9,
                    Foreground = GetCachedBrush(91, 155, 213),
                    Opacity = 0.6
                };
                Canvas.SetLeft(rotationIndicator, (size.Width + 20) / 2 - 8);
                Canvas.SetTop(rotationIndicator, size.Height + 26);
                previewCanvas.Children.Add(rotationIndicator);
            }

            // Add to preview layer
            PlacementPreviewLayer.Children.Add(previewCanvas);
        }

        /// <summary>
        /// Get designator prefix for symbol type.
        /// </summary>
        private string GetDesignatorPrefix(SymbolType type)
        {
            // Diode and LED share "D", and the three transistor types share "Q". Unlisted types
            // get "X".
            return type switch
            {
                SymbolType.Power => "PWR",
                SymbolType.Ground => "GND",
                SymbolType.Battery => "BAT",
                SymbolType.Resistor => "R",
                SymbolType.Capacitor => "C",
                SymbolType.Inductor => "L",
                SymbolType.Fuse => "F",
                SymbolType.Diode or SymbolType.LED => "D",
                SymbolType.TransistorNPN or SymbolType.TransistorPNP or SymbolType.MOSFET => "Q",
                SymbolType.Switch => "SW",
                SymbolType.Relay => "K",
                SymbolType.Pushbutton => "BTN",
                SymbolType.LooseEnd => "LE",
                SymbolType.Motor => "M",
                SymbolType.Solenoid => "SOL",
                SymbolType.Connector => "J",
                SymbolType.CustomBlock => "U",
                SymbolType.Splice => "SP",
                SymbolType.Junction => "JP",
                SymbolType.TestPoint => "TP",
                SymbolType.RingTerminal => "RT",
                _ => "X",
            };
        }

        /// <summary>
        /// Activate symbol placement tool: selects the tool and starts the placement draft.
        /// </summary>
        public void EnterPlacementMode(SymbolType type)
        {
            // Rotation and preview position are reset so nothing carries over from a previous
            // placement.
            _placementMode = type;
            _placementRotation = 0;
            _placementPreviewPosition = null;
            BeginPlacementDraft(type);    // Properties panel keeps editing while pointing; click stamps one copy
            ShowToolIndicator($"Place {type} — set its options in Properties; right-click or arrows rotate; click to place");
        }

        #endregion
    }
}
