using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using IxdeLor.Helpers;
using IxdeLor.Models;
using IxdeLor.Services;

namespace IxdeLor.Views
{
    public partial class FormboardCanvas : UserControl
    {
        /// <summary>
        /// Sizes a label's band to the sleeve the label catalog suggests for
        /// the bundle under the given point.
        /// </summary>
        private void ApplyBradyAutoSize(BranchLabel label, Models.Point2D at)
        {
            if (_viewModel == null) return;

            double stubLength = _viewModel.Data?.StubOutLength ?? 0;
            var gauges = new List<string>();
            foreach (var wire in _viewModel.Wires)
            {
                var points = wire.GetVisualPoints(stubLength);
                for (int i = 0; i < points.Count - 1; i++)
                {
                    // Eight units is the hit radius around each visual segment. The break counts
                    // each wire's gauge at most once, even when several of its segments pass near
                    // the point.
                    if (DistanceFromPointToSegment(at, points[i], points[i + 1]) <= 8)
                    {
                        gauges.Add(wire.Gauge);
                        break;
                    }
                }
            }

            var bundleDiameter = BundleSizeEstimator.EstimateBundleDia(gauges);
            var sleeve = BundleSizeEstimator.SuggestSleeve(
                ConnectorLibraryService.Instance.LabelCatalogParts, bundleDiameter);
            // When no catalog sleeve fits, the band size and part number stay as the style set
            // them.
            if (sleeve == null) return;

            label.BandWidth = sleeve.EffectiveWidthPts;
            label.BandHeight = sleeve.EffectiveHeightPts;
            label.BradyPartNumber = sleeve.PartNumber;
        }

        /// <summary>Moves a label onto the nearest bundle.</summary>
        private void SnapSleeveToBundle(BranchLabel label, bool quiet = false)
        {
            // A limit of double.MaxValue means the label snaps to whichever bundle is nearest,
            // however far away it is.
            var closest = FindClosestBundlePoint(label.Position, double.MaxValue);
            if (!closest.HasValue) return;
            PlaceLabelOnBundle(label, closest.Value.Path, closest.Value.Segment,
                closest.Value.Point, closest.Value.Wire);
        }

        /// <summary>
        /// Positions a label on a bundle point: a flag sits beside the line,
        /// anything else is centered on it, both along the wire's tangent.
        /// </summary>
        private void PlaceLabelOnBundle(BranchLabel label, List<Models.Point2D> path, int segIndex,
                                        Models.Point2D wirePoint, FormboardWire? wire = null)
        {
            // The label is attached to the wire before it is positioned, using the same
            // stub-adjusted visual points the rest of the canvas draws.
            if (wire != null && _viewModel != null)
                BranchLabelAttachment.Attach(label, wire,
                    wire.GetVisualPoints(_viewModel.Data?.StubOutLength ?? 0), wirePoint);

            if (label.LabelStyle == "Flag")
            {
                double angle = WireTangentAngle(path, segIndex);
                double radians = angle * Math.PI / 180;
                // The offset is half of the third value from BranchLabelDimensions plus a 3-unit
                // gap. (-sin, cos) is the normal to the tangent. At angle 0 with an offset of 13,
                // the label sits at (x, y + 13 - 3) = (x, y + 10). At 90° it sits at (x - 13, y -
                // 3).
                double offset = BranchLabelDimensions(label).Item3 / 2 + 3;
                label.Position = new Models.Point2D(
                    wirePoint.X - offset * Math.Sin(radians),
                    wirePoint.Y + offset * Math.Cos(radians) - 3);
                label.Rotation = angle;
                return;
            }

            label.Position = wirePoint;
            label.Rotation = WireTangentAngle(path, segIndex);
        }

        /// <summary>
        /// Paints a label where the bundle was clicked: a wire attribute label
        /// when <see cref="PaintTemplate"/> is active, otherwise a branch label
        /// in the catalog's default style.
        /// </summary>
        private void PaintWireAtPosition(Models.Point2D position)
        {
            if (_viewModel == null) return;

            // Find the closest wire point-on-bundle to the click.
            var closest = FindClosestBundlePoint(position, 60);
            // A click more than 60 units from every bundle paints nothing.
            if (!closest.HasValue) return;
            var closestWire = closest.Value.Wire;
            var path = closest.Value.Path;
            var controlSegment = closest.Value.Segment;
            var wirePoint = closest.Value.Point;

            var controlSegmentNumber = controlSegment;
            var controlPoint = wirePoint;
            
            // Apply constraint — move point to constraint line
            if (_isVerticalConstraint || _isHorizontalConstraint)
            {
                // For each segment, solve for the parameter t where it meets the constraint line.
                // If no segment crosses that line, controlPoint stays the unconstrained bundle
                // point.
                double bestConstraintDist = double.MaxValue;
                
                for (int i = 0; i < path.Count - 1; i++)
                {
                    var a = path[i];
                    var b = path[i + 1];
                    
                    double t;
                    if (_isVerticalConstraint)
                    {
                        double dx = b.X - a.X;
                        if (Math.Abs(dx) < 0.001) continue; // skip horizontal for vertical constraint
                        // Example: a = (0,0), b = (100,50) and a constraint at x = 40 give t =
                        // 0.4, which is the point (40,20).
                        t = (_verticalConstraintX - a.X) / dx;
                    }
                    else
                    {
                        // A segment parallel to the constraint line has no single crossing, so it
                        // is skipped. This avoids dividing by a near-zero delta.
                        double dy = b.Y - a.Y;
                        if (Math.Abs(dy) < 0.001) continue;
                        t = (_horizontalConstraintY - a.Y) / dy;
                    }
                    
                    // Only crossings inside the segment count. Extending the segment past its ends
                    // would land the point off the bundle.
                    if (t < 0 || t > 1) continue;
                    
                    var constrainedPoint = new Models.Point2D(
                        a.X + (b.X - a.X) * t,
                        a.Y + (b.Y - a.Y) * t);
                    var constrainedDist = constrainedPoint.DistanceTo(wirePoint);
                    
                    // When the line crosses the path several times, the crossing nearest the
                    // clicked bundle point wins.
                    if (constrainedDist < bestConstraintDist)
                    {
                        bestConstraintDist = constrainedDist;
                        controlSegmentNumber = i;
                        controlPoint = constrainedPoint;
                    }
                }
            }
            
            // Prevent re-painting the same completed path; different device
            // legs under the same path can still be labeled independently.
            double visualLength = _viewModel.Data?.StubOutLength ?? 0;
            // Leg lookup runs on the stub-adjusted visual path, because the legs and segment index
            // are defined on that path. The placement math still uses `path`.
            var visualPath = closestWire.GetVisualPoints(visualLength);
            var visualLegs = GetWireLegs(closestWire, visualPath);
            var visualSegment = ClosestSegmentIndex(visualPath, controlPoint);
            // This stays -1 when no leg contains the segment. That pair is still recorded, so a
            // wire gets only one unlegged paint.
            int visualLegIndex = -1;
            for (int i = 0; i < visualLegs.Count; i++)
            {
                if (visualSegment >= visualLegs[i].StartSegment &&
                    visualSegment < visualLegs[i].EndSegment)
                {
                    visualLegIndex = i;
                    break;
                }
            }
            // HashSet.Add returns false for a duplicate (wire, leg) pair. The check comes before
            // both branches, so it limits attribute labels as well as branch labels.
            if (!_paintedLegs.Add((closestWire.Id, visualLegIndex))) return;
            
            if (_paintingWireAttributes && PaintTemplate != null)
            {
                // The label's SegmentIndex is the visual-path segment. Its position along the wire
                // is measured on `path` at controlSegmentNumber.
                PaintWireAttribute(closestWire, path, controlSegmentNumber, controlPoint, visualSegment);
                return;
            }
            
            // The Labels paint tool stamps branch labels. The default style
            // decides what the text says, how it is shaped and its defaults.
            double lx = controlPoint.X;
            double ly = controlPoint.Y;
            double lrot = WireTangentAngle(path, controlSegmentNumber);

            var labelLib = ConnectorLibraryService.Instance;
            // Falls back to the first catalog style, or to null when the catalog is empty. With
            // null, the literals below and "TO {DEST}" decide the label.
            var labelStyle = labelLib.BranchLabelStyles.FirstOrDefault(
                s => s.Id == labelLib.DefaultBranchLabelStyleId)
                ?? labelLib.BranchLabelStyles.FirstOrDefault();

            // {DEST} is the device at the end of the leg the label was placed
            // on; fall back to the wire's other end.
            var dest = ResolveLegDestination(closestWire, visualLegs, visualLegIndex);
            // {WIRE} falls back to the destination when the wire has no WireId, and "|" becomes a
            // line break. For example, "TO {DEST}|{WIRE}" with J1 and W12 gives "TO J1\nW12".
            var labelText = (string.IsNullOrWhiteSpace(labelStyle?.TextTemplate)
                    ? "TO {DEST}"
                    : labelStyle!.TextTemplate)
                .Replace("{DEST}", dest)
                .Replace("{WIRE}", string.IsNullOrEmpty(closestWire.WireId) ? dest : closestWire.WireId)
                .Replace("|", "\n");

            var label = new BranchLabel
            {
                Name = labelText,
                Position = new Models.Point2D(lx, ly),
                Rotation = labelStyle?.BaseStyle == "Flag" ? 0 : lrot,
                LabelStyle = "Sleeve",
                ShowLeaderLine = false,
                FontFamily = "Ubuntu Mono",
                FontSize = 10,
                BackgroundColor = "#FFFFFF",
                BorderColor = "#000000",
                TextColor = "#000000",
                BorderWidth = 1,
                Padding = 8,
            };
            // The catalog style drives the look (flag on the harness line vs
            // a full sleeve band).
            labelStyle?.ApplyTo(label);
            // This runs after ApplyTo so the suggested sleeve overrides the band size that the
            // style applied.
            if (labelStyle?.AutoSuggestBradySize == true)
                ApplyBradyAutoSize(label, controlPoint);
            SyncLeaderAnchor(label);
            // ApplyTo may have turned the label into a Flag. The snap then moves it beside the
            // line instead of centered on it.
            if (label.LabelStyle == "Flag")
                SnapSleeveToBundle(label);
            _viewModel.RegisterPaintedBranchLabel(label);
            // Each stroke stamps one label, then the tool returns to Select.
            EndPaintStroke();
            SetTool("Select");
            RequestCanvasRefresh();
        }

        /// <summary>
        /// Paints one wire label from the active template at the clicked
        /// point; Custom Text stamps the template's own text.
        /// </summary>
        private void PaintWireAttribute(FormboardWire wire, List<Models.Point2D> path,
                                        int segment, Models.Point2D point, int controlSegment)
        {
            var template = PaintTemplate!;
            var text = WireLabelResolver.GenerateFromTemplate(
                template, wire, ColorCodeStandard);
            if (string.IsNullOrWhiteSpace(text))
            {
                // Both function fields are edited through the single "Function" property, so the
                // hint names that property.
                var field = template.WireProperty == WirePropertyField.Function
                    || template.WireProperty == WirePropertyField.ConnectorFunction
                    ? "Function" : template.WireProperty.ToString();
                ShowToolIndicator($"This wire has no {template.Name} value. Set {field} in Wire Properties, then paint again.");
                return;
            }

            // t is the arc-length fraction of the click along the whole path. Segments of 30 and
            // 70 with the click 20 units into segment 1 give (30 + 20) / 100 = 0.5.
            double total = 0, before = 0;
            for (int i = 0; i < path.Count - 1; i++)
            {
                var len = path[i].DistanceTo(path[i + 1]);
                total += len;
                if (i < segment) before += len;
            }
            // A zero-length path puts the label at the midpoint.
            var t = total > 0 ? Math.Clamp((before + path[segment].DistanceTo(point)) / total, 0, 1) : 0.5;
            var label = new WireLabel
            {
                Text = text,
                LabelType = template.ValueSource == AttributeValueSource.CustomText
                    ? WireLabelType.Custom : template.ToLabelType(),
                TemplateId = template.Id,
                SegmentIndex = controlSegment,
                PositionT = t,
                Offset = new Point2D(0, 0),
                FontSize = template.FontSize,
                FontFamily = template.FontFamily,
                FontWeight = template.FontWeight,
                IsVisible = true
            };
            wire.Labels.Add(label);

            // The global visibility is captured before it is forced on, so undo can restore the
            // earlier setting and not just turn labels off.
            var previouslyVisible = _viewModel.Data.DefaultShowWireLabels;
            ApplyLabelVisibility(true);
            // Undo and redo toggle visibility only. The label object is kept, so redo restores the
            // same instance.
            _viewModel.UndoManager.RegisterAction(new Services.UndoAction
            {
                Type = Services.UndoActionType.WorkbenchEdit,
                Description = "Paint " + template.Name + " label",
                UndoCallback = () =>
                {
                    label.IsVisible = false;
                    ApplyLabelVisibility(previouslyVisible);
                },
                RedoCallback = () =>
                {
                    label.IsVisible = true;
                    ApplyLabelVisibility(true);
                }
            });
            RequestCanvasRefresh();
        }

        /// <summary>Device name at the end of leg `legIndex`, else the wire's other end.</summary>
        private string ResolveLegDestination(Models.FormboardWire wire,
            List<WireLeg> legs, int legIndex)
        {
            // A leg index of -1, or one outside the list, goes straight to the wire's own end
            // nodes.
            if (legIndex >= 0 && legIndex < legs.Count)
            {
                var leg = legs[legIndex];
                // The node at the leg's far end is preferred, and its start end is the second
                // choice.
                var node = FindConnectorNodeNear(leg.EndPoint)
                        ?? FindConnectorNodeNear(leg.StartPoint);
                if (node != null && !string.IsNullOrEmpty(node.Designator))
                    return node.Designator;
            }
            var fallback = wire.EndNode?.Designator ?? wire.StartNode?.Designator;
            // "LABEL" is the text used when neither end has a designator.
            return string.IsNullOrEmpty(fallback) ? "LABEL" : fallback;
        }

        /// <summary>Node whose position is within 25 pts of a leg end.</summary>
        private Models.FormboardNode? FindConnectorNodeNear(Models.Point2D point)
        {
            var vm = _viewModel;
            if (vm == null) return null;
            // This returns the first node within 25 units in list order, which is not necessarily
            // the nearest.
            return vm.Nodes.FirstOrDefault(n => n.Position.DistanceTo(point) < 25);
        }

        /// <summary>Index of the segment closest to a point along a path.</summary>
        private static int ClosestSegmentIndex(List<Models.Point2D> path, Models.Point2D point)
        {
            var best = 0;
            var bestDist = double.MaxValue;
            for (int i = 0; i < path.Count - 1; i++)
            {
                var a = path[i]; var b = path[i + 1];
                var dx = b.X - a.X; var dy = b.Y - a.Y;
                var len2 = dx * dx + dy * dy;
                // A degenerate segment is measured from its start point. Ties keep the earlier
                // segment because of the strict `<`. A path with fewer than two points returns 0.
                var t = len2 > 1e-3
                    ? Math.Clamp(((point.X - a.X) * dx + (point.Y - a.Y) * dy) / len2, 0, 1)
                    : 0;
                var cx = a.X + dx * t; var cy = a.Y + dy * t;
                var d = (point.X - cx) * (point.X - cx) + (point.Y - cy) * (point.Y - cy);
                if (d < bestDist) { bestDist = d; best = i; }
            }
            return best;
        }

        // ── Connector node pin management ───────────────────────────────────

        private void EditNodeConnectorInLibrary(FormboardNode node,
            Models.ConnectorPin? pin = null)
        {
            var editor = new ConnectorEditorWindow(node.Connector)
            {
                Owner = DialogOwner ?? Window.GetWindow(this)
            };
            if (pin != null)
                editor.ShowPinPlacement(node.SelectedViewType, pin.Number);
            editor.ShowDialog();
            // Cancel or delete leaves the node's connector untouched.
            if (!editor.WasSaved || editor.WasDeleted) return;
            node.Connector = editor.Connector;
            node.DisplaySizeKey = null;   // forces re-measure for the new art
            // Every node using the same part number picks up the edited connector, not just this
            // node.
            SyncConnectorPartAcrossProject(node.EffectivePartNumber, preferLibrary: true);
            if (_viewModel != null) _viewModel.HasUnsavedChanges = true;
            RefreshCanvas();
        }

        /// <summary>
        /// Endpoint markers for a selected wire: every pinned end on a connector node
        /// gets a clickable dot. Double-click a dot opens that connector in the editor
        /// with the pin's slot already selected.
        /// </summary>
        private void RefreshPinEndpointMarkers()
        {
            // The loop walks backwards because RemoveAt shifts later indices. Only pin markers are
            // removed, so each refresh replaces the markers rather than stacking them.
            for (int i = AnnotationsLayer.Children.Count - 1; i >= 0; i--)
                if (AnnotationsLayer.Children[i] is FrameworkElement fe
                    && fe.Tag is PinEndpointTag)
                    AnnotationsLayer.Children.RemoveAt(i);

            // Clearing happens first, so hiding wires or deselecting also removes stale markers.
            if (!_showWires || HarnessOnlyRender) return;
            if (_viewModel?.SelectedWire is not { } selected) return;

            var path = selected.GetVisualPoints(_viewModel.Data.StubOutLength);
            // path[^1] below needs at least two points.
            if (path.Count < 2) return;

            // Loose or spliced ends have no connector node to edit.
            if (selected.StartLooseEnd == null && selected.StartSplice == null)
                AddPinEndpointMarker(selected.StartNode, selected.StartPin, path[0]);
            if (selected.EndLooseEnd == null && selected.EndSplice == null)
                AddPinEndpointMarker(selected.EndNode, selected.EndPin, path[^1]);
        }

        private void AddPinEndpointMarker(FormboardNode? node, ConnectorPin? pin, Point2D position)
        {
            // The pin may be null. The marker still appears, with a blank pin number, and the
            // editor opens without a preselected pin.
            if (node?.Connector == null) return;
            var marker = new Ellipse
            {
                Width = 9,
                Height = 9,
                Fill = FormboardTheme.SelectionStroke,
                Stroke = Brushes.White,
                StrokeThickness = 1.5,
                Cursor = Cursors.Hand,
                Tag = new PinEndpointTag(node, pin),
                ToolTip = $"{node.Designator} · Pin {pin?.Number}\nDouble-click to edit this connector's pin placement."
            };
            FormboardTheme.SetPreserveColors(marker, true);
            marker.MouseLeftButtonDown += (_, e) =>
            {
                // Every press is marked handled, including single clicks, so it does not reach the
                // canvas's own mouse handling.
                if (e.ClickCount == 2) EditNodeConnectorInLibrary(node, pin);
                e.Handled = true;
            };
            // 4.5 is half the 9-unit marker, which centers it on the wire end.
            Canvas.SetLeft(marker, position.X - 4.5);
            Canvas.SetTop(marker, position.Y - 4.5);
            AnnotationsLayer.Children.Add(marker);
        }

        // ── Connector placement preview ─────────────────────────────────────

        /// <summary>When set, a connector is being placed: the preview follows the
        /// cursor and a left click stamps the node at that point. Esc cancels.</summary>
        public Connector? PlacementConnector { get; set; }

        /// <summary>The view that was selected in the palette for placement
        /// (Face/Back/Side); null means use the connector's default view.</summary>
        public ConnectorViewType? PlacementViewType { get; set; }

        /// <summary>The on-sheet angle for the next placed connector, in degrees
        /// (0/90/180/270); right-click or ←/→ rotates the preview through them.</summary>
        public double PlacementRotation { get; private set; }

        public ConnectorViewType ResolvedPlacementView(Connector connector)
        {
            // The palette's view is honored only when the connector has an image for it.
            if (PlacementViewType is { } requested && connector.HasViewImage(requested))
                return requested;
            return connector.GetDefaultViewType();
        }

        /// <summary>Scale the next-placed connector starts at: the library part's
        /// own saved scale when set, else the project DefaultConnectorScale.</summary>
        private double PlacementScale(Connector connector) =>
            connector.DefaultImageScale > 0 && Math.Abs(connector.DefaultImageScale - 1.0) > 0.001
                ? connector.DefaultImageScale
                : (_viewModel?.DefaultConnectorScale ?? 1.5);

        private void UpdateConnectorPlacementPreview(Point position)
        {
            if (PlacementConnector is not { } connector || _viewModel == null)
            {
                ClearConnectorPlacementPreview();
                return;
            }

            // A throwaway node is resolved so the preview has the size a placed node would get.
            var img = HarnessNodeGeometry.Resolve(new Models.FormboardNode
            {
                Connector = connector,
                SelectedViewType = ResolvedPlacementView(connector),
                ImageScale = PlacementScale(connector),
                Position = new Point2D(position.X, position.Y),
                Rotation = PlacementRotation
            });

            // The preview canvas is created once and reused. Its children are rebuilt on every
            // move.
            if (_placementPreview == null)
            {
                // A non-hit-testable preview lets the placing click reach the canvas.
                _placementPreview = new Canvas { IsHitTestVisible = false };
                InteractionLayer.Children.Add(_placementPreview);
            }
            _placementPreview.Children.Clear();
            _placementPreview.Width = img.Width;
            _placementPreview.Height = img.Height;

            if (img.Image != null)
                _placementPreview.Children.Add(new System.Windows.Controls.Image
                {
                    Source = img.Image, Width = img.Width, Height = img.Height,
                    Stretch = Stretch.Uniform, Opacity = 0.55
                });

            // The node's dashed boundary around the preview.
            var boundary = new Rectangle
            {
                Width = img.Width + 8, Height = img.Height + 8,
                Stroke = FormboardTheme.SelectionStroke, StrokeThickness = 1.5,
                StrokeDashArray = new DoubleCollection { 6, 4 },
                Fill = Brushes.Transparent
            };
            // An offset of -4 with 8 added to the size gives the boundary a 4-unit margin on every
            // side.
            Canvas.SetLeft(boundary, -4);
            Canvas.SetTop(boundary, -4);
            _placementPreview.Children.Add(boundary);

            // The preview is centered on the cursor.
            Canvas.SetLeft(_placementPreview, position.X - img.Width / 2);
            Canvas.SetTop(_placementPreview, position.Y - img.Height / 2);
            ApplyPlacementPreviewRotation();
        }

        /// <summary>Rotates the placement preview to the current placement angle.</summary>
        private void ApplyPlacementPreviewRotation()
        {
            if (_placementPreview == null) return;
            // Rotation is about the preview's center. At 0° the transform is removed.
            _placementPreview.RenderTransformOrigin = new Point(0.5, 0.5);
            _placementPreview.RenderTransform = Math.Abs(PlacementRotation) > 0.01
                ? new RotateTransform(PlacementRotation)
                : null;
        }

        public void RotatePlacementPreview(bool clockwise)
        {
            // The double modulo keeps the angle in [0, 360). Rotating counter-clockwise from 0
            // gives (-90 % 360 + 360) % 360 = 270.
            PlacementRotation = ((PlacementRotation + (clockwise ? 90 : -90)) % 360 + 360) % 360;
            ApplyPlacementPreviewRotation();
            if (PlacementConnector != null)
                ShowToolIndicator($"Placing {PlacementConnector.PartNumber} at {PlacementRotation:0}° " +
                    "— click to place; right-click or ← → rotates; Esc cancels");
        }

        private void ClearConnectorPlacementPreview()
        {
            if (_placementPreview == null) return;
            InteractionLayer.Children.Remove(_placementPreview);
            _placementPreview = null;
        }

        /// <summary>Ends a placement (stamped or cancelled), clearing the
        /// preview and resetting the rotation for the next part.</summary>
        private void ResetConnectorPlacement()
        {
            ClearConnectorPlacementPreview();
            // Each new part starts at 0°.
            PlacementRotation = 0;
        }

        // ── Print pages ─────────────────────────────────────────────────────

        /// <summary>
        /// Inverse of the canvas zoom: a child with this transform keeps its
        /// on-screen size at every zoom, so print page handles and headers
        /// stay a constant size instead of ballooning as the canvas zooms.
        /// Shared by the headers and the corner handles.
        /// </summary>
        private ScaleTransform PrintPageInverseZoom()
        {
            // One transform instance, with a single Changed subscription, is shared by every
            // header and handle, so all of them track the zoom together.
            if (_printPageInverseZoom != null) return _printPageInverseZoom;
            // ScaleX drives both axes. The 0.01 floor avoids division by zero and caps the inverse
            // at 100×.
            var inverse = new ScaleTransform(
                1.0 / Math.Max(0.01, ZoomTransform.ScaleX),
                1.0 / Math.Max(0.01, ZoomTransform.ScaleX));
            ZoomTransform.Changed += (_, _) => inverse.ScaleX = inverse.ScaleY =
                1.0 / Math.Max(0.01, ZoomTransform.ScaleX);
            return _printPageInverseZoom = inverse;
        }

        /// <summary>Whether print pages are drawn at all.</summary>
        public bool PrintPagesVisible => _viewModel?.Data.ShowPrintPages != false;

        /// <summary>Number of print pages on the sheet.</summary>
        public int PrintPageCount => PrintPages.Count(_viewModel?.Shapes);

        /// <summary>Show/hide print pages; marks the project as changed.</summary>
        public void SetPrintPagesVisible(bool visible)
        {
            // An unchanged value returns early, so the project is not marked dirty for nothing.
            if (_viewModel == null || _viewModel.Data.ShowPrintPages == visible) return;
            _viewModel.Data.ShowPrintPages = visible;
            _viewModel.HasUnsavedChanges = true;
            RefreshCanvas();
        }

        /// <summary>
        /// Hides the print page outlines and corner handles for an export
        /// render; the returned token restores their opacity.
        /// </summary>
        public IDisposable HidePrintPagesForRender()
        {
            // Only elements in the layer now are captured. The token restores each one's own prior
            // opacity, not a fixed 1.
            var hidden = DimensionsLayer.Children.OfType<FrameworkElement>()
                .Where(e => e.Tag is PrintPageCornerTag
                    || e.Tag is ShapeAnnotation ann && PrintPages.IsPage(ann))
                .Select(e => (e, e.Opacity))
                .ToList();
            foreach (var (e, _) in hidden) e.Opacity = 0;
            return new Restore(() =>
            {
                foreach (var (e, opacity) in hidden) e.Opacity = opacity;
            });
        }

        /// <summary>
        /// Draws one print page: its outline, a "Page n of N" header flag,
        /// and four corner handles, in the dimensions layer.
        /// </summary>
        private void DrawPrintPage(ShapeAnnotation page)
        {
            // This reads ShowPrintPages directly, so a missing setting hides pages here even
            // though PrintPagesVisible reports them as shown.
            if (_viewModel == null || HarnessOnlyRender || !_viewModel.Data.ShowPrintPages) return;

            var shape = (Canvas)BuildShapeVisual(
                page.Kind, new Point(page.Start.X, page.Start.Y),
                new Point(page.End.X, page.End.Y), "#1E6BF2", 1.5, "", false);
            // The page tag lets HidePrintPagesForRender and hit tests recognize this visual as a
            // page.
            shape.Tag = page;
            shape.Cursor = Cursors.SizeAll;   // drag to move the page
            const string blue = "#1E6BF2";

            var (ox, oy, pw, ph) = ShapeFixtures.Bounds(page);

            var brush = new SolidColorBrush(ColorFromHex(blue));
            var index = PrintPages.Number(page, _viewModel.Shapes);
            var header = new Border
            {
                Background = brush,
                CornerRadius = new CornerRadius(3, 3, 0, 0),
                Padding = new Thickness(6, 2, 6, 2),
                Child = new TextBlock
                {
                    Text = $"Page {index} of {PrintPages.Count(_viewModel.Shapes)}",
                    Foreground = Brushes.White,
                    FontSize = 11, FontWeight = FontWeights.SemiBold
                },
                // Fixed on-screen size at every zoom (see PrintPageInverseZoom).
                RenderTransform = PrintPageInverseZoom(),
                RenderTransformOrigin = new Point(0, 1)  // scale grows UP off the sheet
            };
            // The header is measured first so DesiredSize gives its height, which lifts it to sit
            // on top of the page edge.
            header.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(header, ox);
            Canvas.SetTop(header, oy - header.DesiredSize.Height);
            shape.Children.Add(header);
            // Context menu is built on demand.
            AttachLazyContextMenu(shape, () => CreatePrintPageContextMenu(page));

            DimensionsLayer.Children.Add(shape);

            // Corners run clockwise from (ox, oy): 0, 1, 2, 3. The even corners share one diagonal
            // cursor and the odd corners share the other.
            var corners = new[] { (ox, oy), (ox + pw, oy), (ox + pw, oy + ph), (ox, oy + ph) };
            for (int c = 0; c < 4; c++)
            {
                var handle = new Border
                {
                    Width = 22, Height = 22,
                    Background = Brushes.Transparent,
                    Cursor = c % 2 == 0 ? Cursors.SizeNWSE : Cursors.SizeNESW,
                    Tag = new PrintPageCornerTag { Page = page, Corner = c },
                    // Fixed on-screen size at every zoom.
                    RenderTransform = PrintPageInverseZoom(),
                    RenderTransformOrigin = new Point(0.5, 0.5),
                    Child = new Border
                    {
                        Width = 10, Height = 10,
                        Background = Brushes.White,
                        BorderBrush = brush, BorderThickness = new Thickness(1.5),
                        CornerRadius = new CornerRadius(2),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                };
                // 11 is half the 22-unit hit area, which is larger than the 10-unit visible
                // square.
                Canvas.SetLeft(handle, corners[c].Item1 - 11);
                Canvas.SetTop(handle, corners[c].Item2 - 11);
                handle.MouseDown += PrintPageCorner_MouseDown;
                DimensionsLayer.Children.Add(handle);
            }
        }

        private void PrintPageCorner_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left || _viewModel == null) return;
            if (sender is not FrameworkElement fe
                || fe.Tag is not PrintPageCornerTag tag) return;

            var (ox, oy, pw, ph) = ShapeFixtures.Bounds(tag.Page);
            // The anchor is the opposite corner (0↔2, 1↔3), which stays fixed while the dragged
            // corner moves.
            _resizingPrintPageAnchor = tag.Corner switch
            {
                0 => new Point2D(ox + pw, oy + ph),
                1 => new Point2D(ox, oy + ph),
                2 => new Point2D(ox, oy),
                _ => new Point2D(ox + pw, oy)
            };
            _resizingPrintPage = tag.Page;
            _resizingPrintPageCorner = tag.Corner;
            // This snapshot is taken before any change so the resize can be undone as one edit.
            _resizingPrintPageBefore = _viewModel.CopyForSheetEdit();
            // Capturing the mouse keeps the drag going after the pointer leaves the small handle.
            DrawingCanvas.CaptureMouse();
            e.Handled = true;
        }
    }
}
