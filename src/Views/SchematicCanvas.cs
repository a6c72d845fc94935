/*
 * Part of the schematic canvas control that keeps connector symbols in step with their library
 * definitions, draws text annotations, and moves already-drawn visuals in place instead of
 * rebuilding the canvas. Library edits and the "update" commands all save an undo state first,
 * then push library data onto symbols through UpdateConnectorSymbolsFromLibrary, then redraw with
 * RefreshCanvas. The in-place move helpers find visuals by their Tag: a model object, a
 * ComponentLabelTag, a WireLabelTag or a ("ConnectorImage", symbol) tuple. They then recompute
 * Canvas.Left/Top from the current model state. Twisted-pair wires are not moved one by one; their
 * group ids are collected in _dirtyTwistedPairGroups and redrawn together by
 * RefreshDirtyTwistedPairGroups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using IxdeLor.Models;
using IxdeLor.Services;
using WireLabelFrame = IxdeLor.Services.WireLabelFrame;

namespace IxdeLor.Views
{
    public partial class SchematicCanvas : UserControl
    {
        /// <summary>
        /// Compares two pin lists position by position, so the same pins in a different order count
        /// as a mismatch. Two empty lists match, and a count difference fails at once. Positions
        /// and label offsets use a 0.0001 tolerance on each axis, so (10, 5) and (10.00005, 5) are
        /// equal. Names and numbers are compared ordinally, which makes them case-sensitive.
        /// </summary>
        private static bool ConnectorPinsMatch(IReadOnlyList<PinInstance> current, IReadOnlyList<PinInstance> desired)
        {
            if (current.Count != desired.Count) return false;
            for (int i = 0; i < current.Count; i++)
            {
                var c = current[i];
                var d = desired[i];
                if (c.Id == d.Id
                    && string.Equals(c.Name, d.Name, StringComparison.Ordinal)
                    && string.Equals(c.Number, d.Number, StringComparison.Ordinal)
                    && Math.Abs(c.Position.X - d.Position.X) <= 0.0001
                    && Math.Abs(c.Position.Y - d.Position.Y) <= 0.0001
                    && c.Orientation == d.Orientation
                    && c.ElectricalType == d.ElectricalType
                    && Math.Abs(c.LabelOffset.X - d.LabelOffset.X) <= 0.0001
                    && Math.Abs(c.LabelOffset.Y - d.LabelOffset.Y) <= 0.0001
                    && c.IsConnected == d.IsConnected
                    && c.ConnectedWireId == d.ConnectedWireId)
                {
                    continue;
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Signal pins become Bidirectional, and any library type not listed here falls back to
        /// Passive.
        /// </summary>
        private static PinElectricalType MapLibraryPinElectricalType(ConnectorPinType type) => type switch
        {
            ConnectorPinType.Power => PinElectricalType.Power,
            ConnectorPinType.Ground => PinElectricalType.Ground,
            ConnectorPinType.Signal => PinElectricalType.Bidirectional,
            _ => PinElectricalType.Passive
        };

        /// <summary>
        /// Returns true only when the stored value actually changed, so callers can count how many
        /// symbols were really updated. A key that is already present with an ordinally equal value
        /// leaves the dictionary untouched.
        /// </summary>
        private static bool SetConnectorCustomProperty(SymbolInstance symbol, string key, string value)
        {
            if (symbol.CustomProperties.TryGetValue(key, out var existing)
                && string.Equals(existing, value, StringComparison.Ordinal))
            {
                return false;
            }
            symbol.CustomProperties[key] = value;
            return true;
        }

        /// <summary>
        /// Returns true only if the key existed and was removed.
        /// </summary>
        private static bool RemoveConnectorCustomProperty(SymbolInstance symbol, string key)
            => symbol.CustomProperties.Remove(key);

        /// <summary>
        /// Prefers the active project's copy of the connector with the same Id over the resolved
        /// library entry. When there is no active project or no matching Id, the library object
        /// itself is returned, and null means the symbol resolves to no library connector.
        /// </summary>
        internal Connector? DefinedConnectorFor(SymbolInstance symbol)
        {
            var library = ResolveLibraryConnector(symbol);
            if (library == null)
                return null;
            var project = IxdeLor.Services.ProjectImageLibraryService.ActiveProject;
            var live = project?.Connectors.FirstOrDefault(c => c.Id == library.Id);
            return live ?? library;
        }

        /// <summary>
        /// Symbols that resolve to no library connector are ignored silently.
        /// </summary>
        internal void EditConnectorInLibrary(SymbolInstance symbol)
        {
            var connector = ResolveLibraryConnector(symbol);
            if (connector == null)
                return;
            EditSchematicConnectorInLibrary(connector);
        }

        /// <summary>
        /// Opens a modal editor; ShowDialog blocks until it closes, and the Applied handler does
        /// the syncing.
        /// </summary>
        private void EditSchematicConnectorInLibrary(Connector connector)
        {
            var editor = new ConnectorEditorWindow(connector) { Owner = Window.GetWindow(this) };
            editor.Applied += _ =>
            {
                // The undo snapshot is taken before any symbol is rewritten, so one undo restores
                // the pre-edit state of every synced symbol.
                _viewModel?.SaveUndoState();
                // Clears the cached image analysis for every view type of this connector, keyed as
                // "<id>:<viewType>", because the edit may have changed its images.
                foreach (ConnectorViewType type in Enum.GetValues(typeof(ConnectorViewType)))
                    ImageContentAnalyzer.Invalidate($"{connector.Id}:{type}");
                if (_viewModel != null)
                {
                    // Only connector symbols whose resolved library Id equals the edited one are
                    // synced. ToList fixes the target set before the update runs.
                    var syncTargets = _viewModel.Symbols
                        .Where(s => s.Type == SymbolType.Connector
                            && ResolveLibraryConnector(s)?.Id == connector.Id)
                        .ToList();
                    UpdateConnectorSymbolsFromLibrary(syncTargets);
                }
                RefreshCanvas();
            };
            editor.ShowDialog();
        }

        /// <summary>
        /// Works on the clicked symbol plus whatever GetContextTargets adds, keeping only
        /// connectors.
        /// </summary>
        private void UpdateSelectedSchematicConnectors(SymbolInstance clickedSymbol)
        {
            if (_viewModel == null) return;

            var targets = GetContextTargets(clickedSymbol)
                .Where(s => s.Type == SymbolType.Connector)
                .ToList();

            // The undo state is saved even when nothing ends up changing.
            _viewModel.SaveUndoState();
            int updated = UpdateConnectorSymbolsFromLibrary(targets);
            RefreshCanvas();

            // The user is told only when nothing changed; a successful update shows no message.
            if (updated == 0)
                ThemedMessageBox.Show(
                    "The selected connector(s) are already in sync — nothing to update.",
                    "Update in Project", MessageBoxButton.OK, Window.GetWindow(this));
        }

        /// <summary>
        /// Passes every symbol in the view model, not only connectors, and always reports the
        /// result: either "already in sync" or the count, e.g. "Updated 3 connector(s) across the
        /// project."
        /// </summary>
        private void UpdateAllSchematicConnectors()
        {
            if (_viewModel == null) return;
            _viewModel.SaveUndoState();
            int updated = UpdateConnectorSymbolsFromLibrary(_viewModel.Symbols);
            RefreshCanvas();
            ThemedMessageBox.Show(
                updated == 0
                    ? "All connectors are already in sync — nothing to update."
                    : $"Updated {updated} connector(s) across the project.",
                "Update All in Project", MessageBoxButton.OK, Window.GetWindow(this));
        }

        private void DrawAnnotation(TextAnnotation annotation)
        {
            // Table annotations are drawn by a separate routine and skip all the text styling
            // below.
            if (annotation.Table != null)
            {
                DrawSheetTableAnnotation(annotation);
                return;
            }

            // ── Visual styling ──────────────────────────────────────────
            bool isSelected = _viewModel?.SelectedAnnotationIds.Contains(annotation.Id) ?? false;

            var border = new Border
            {
                Background = GetCachedBrush(ColorFromHex(annotation.BackgroundColor)),
                CornerRadius = new CornerRadius(annotation.CornerRadius),
                Padding = new Thickness(annotation.Padding),
                Opacity = annotation.Opacity,
                Tag = annotation
            };

            // Selection overrides the border: a highlight colour at thickness 2, whatever the
            // configured width. Dashed and Dotted styles also enter here when selected, so they
            // show a solid highlight instead of their pattern.
            if (annotation.BorderStyle == BorderStyle.Solid || isSelected)
            {
                border.BorderBrush = isSelected
                    ? GetCachedBrush(0x5B, 0x9B, 0xD5)
                    : GetCachedBrush(ColorFromHex(annotation.BorderColor));
                border.BorderThickness = new Thickness(isSelected ? 2 : annotation.BorderWidth);
            }

            // An annotation with no border still gets a thinner 1.5 highlight while selected.
            if (isSelected && annotation.BorderStyle == BorderStyle.None)
            {
                border.BorderBrush = GetCachedBrush(0x5B, 0x9B, 0xD5);
                border.BorderThickness = new Thickness(1.5);
            }

            var textBlock = new CanvasText
            {
                Text = annotation.Text,
                FontSize = annotation.FontSize,
                FontFamily = FontCache.Get(annotation.FontFamily),
                FontWeight = annotation.FontWeight switch
                {
                    FontWeightOption.SemiBold => FontWeights.SemiBold,
                    FontWeightOption.Bold => FontWeights.Bold,
                    _ => FontWeights.Normal
                },
                Foreground = GetCachedBrush(ColorFromHex(annotation.Color)),
                TextWrapping = TextWrapping.NoWrap,
                TextDecorations = annotation.IsUnderline ? TextDecorations.Underline : null,
                TextAlignment = annotation.TextAlignment switch
                {
                    TextAlignmentOption.Center => TextAlignment.Center,
                    TextAlignmentOption.Right => TextAlignment.Right,
                    _ => TextAlignment.Left
                },
                VerticalAlignment = annotation.VerticalAlignment switch
                {
                    VerticalAlignmentOption.Top => System.Windows.VerticalAlignment.Top,
                    VerticalAlignmentOption.Bottom => System.Windows.VerticalAlignment.Bottom,
                    _ => System.Windows.VerticalAlignment.Center
                }
            };
            // Justify has no direct TextAlignment mapping above (it falls to Left), so
            // justification is applied afterwards by JustifiedText.
            if (annotation.TextAlignment == TextAlignmentOption.Justify)
                JustifiedText.Apply(textBlock);

            border.Child = textBlock;

            Canvas.SetLeft(border, annotation.Position.X);
            Canvas.SetTop(border, annotation.Position.Y);

            // Rotation is a render transform, so layout size and the Canvas position stay
            // unrotated.
            if (annotation.Rotation != 0)
                border.RenderTransform = new System.Windows.Media.RotateTransform(annotation.Rotation);

            // The context menu is built only when first needed, not on every redraw.
            AttachLazyContextMenu(border, () => CreateAnnotationContextMenu(annotation));

            // The border must be added before its overlay: PlaceAnnotationVisual expects the
            // overlay at the next index.
            AnnotationsLayer.Children.Add(border);

            // ── Non-solid border (dashed/dotted) as separate overlay ─────
            System.Windows.Shapes.Rectangle? borderRect = null;
            // Dashed and dotted borders are drawn as a separate untagged Rectangle on top of the
            // border, only while not selected. The dash arrays are in multiples of stroke
            // thickness: 4 on/3 off for dashed, 1 on/2 off for dotted.
            if (!isSelected && annotation.BorderStyle != BorderStyle.None &&
                (annotation.BorderStyle == BorderStyle.Dashed || annotation.BorderStyle == BorderStyle.Dotted))
            {
                // The overlay takes its size from annotation.Size, which the SizeChanged handler
                // below keeps updated. It ignores hit tests so clicks and the context menu still
                // reach the border.
                borderRect = new System.Windows.Shapes.Rectangle
                {
                    Width = annotation.Size.Width,
                    Height = annotation.Size.Height,
                    Stroke = GetCachedBrush(ColorFromHex(annotation.BorderColor)),
                    StrokeThickness = annotation.BorderWidth,
                    RadiusX = annotation.CornerRadius,
                    RadiusY = annotation.CornerRadius,
                    Fill = System.Windows.Media.Brushes.Transparent,
                    IsHitTestVisible = false,
                    StrokeDashArray = annotation.BorderStyle == BorderStyle.Dashed
                        ? new System.Windows.Media.DoubleCollection { 4, 3 }
                        : new System.Windows.Media.DoubleCollection { 1, 2 }
                };

                Canvas.SetLeft(borderRect, annotation.Position.X);
                Canvas.SetTop(borderRect, annotation.Position.Y);

                if (annotation.Rotation != 0)
                    borderRect.RenderTransform = new System.Windows.Media.RotateTransform(annotation.Rotation);

                AnnotationsLayer.Children.Add(borderRect);
            }

            // After layout, the measured size is written back to the model and copied to the
            // overlay. Zero-sized passes are skipped so a collapsed or not-yet-measured border
            // does not wipe the stored size.
            border.SizeChanged += (_, args) =>
            {
                if (args.NewSize.Width > 0 && args.NewSize.Height > 0)
                {
                    annotation.Size = new Size2D(args.NewSize.Width, args.NewSize.Height);
                    if (borderRect != null)
                    {
                        borderRect.Width = args.NewSize.Width;
                        borderRect.Height = args.NewSize.Height;
                    }
                }
            };
        }

        /// <summary>
        /// Repositions an annotation's visual without full redraw. Used after undo/redo
        /// to restore position without rebuilding all canvas elements.
        /// </summary>
        private void MoveAnnotationVisual(TextAnnotation annotation, double x, double y)
        {
            // Matches by reference on the Tag, so only visuals drawn from this exact annotation
            // object move. The loop visits every child, so all matching visuals are moved.
            for (int i = 0; i < AnnotationsLayer.Children.Count; i++)
            {
                if (AnnotationsLayer.Children[i] is FrameworkElement fe && fe.Tag == annotation)
                    PlaceAnnotationVisual(i, x, y);
            }
        }

        /// <summary>
        /// Places the annotation visual at <paramref name="index"/> in AnnotationsLayer, and its
        /// dashed/dotted overlay, which is untagged and added directly after its border.
        /// </summary>
        private void PlaceAnnotationVisual(int index, double x, double y)
        {
            // Sets the tagged border's position, then the overlay's position if one follows it.
            Canvas.SetLeft(AnnotationsLayer.Children[index], x);
            Canvas.SetTop(AnnotationsLayer.Children[index], y);
            // Only an untagged Rectangle directly after the border counts as its overlay. This
            // relies on DrawAnnotation adding the two back to back.
            if (index + 1 < AnnotationsLayer.Children.Count
                && AnnotationsLayer.Children[index + 1] is System.Windows.Shapes.Rectangle overlay
                && overlay.Tag == null)
            {
                Canvas.SetLeft(overlay, x);
                Canvas.SetTop(overlay, y);
            }
        }

        /// <summary>
        /// Repositions a component label visual without full redraw. Used after undo/redo
        /// to restore label offset without rebuilding all canvas elements.
        /// </summary>
        private void MoveComponentLabelVisual(SymbolInstance symbol, string labelType)
        {
            // Stops at the first match. A label that is a direct child of the symbol layer is
            // positioned in world coordinates. A label nested inside the symbol's container Canvas
            // is positioned relative to that container.
            foreach (UIElement child in SymbolLayerChildren())
            {
                // Check direct child with ComponentLabelTag
                if (child is FrameworkElement tbDirect
                    && tbDirect.Tag is ComponentLabelTag tag0
                    && tag0.Symbol == symbol && tag0.LabelType == labelType)
                {
                    RepositionComponentLabel(tbDirect, symbol, labelType, inWorldSpace: true);
                    return;
                }

                // Check inside component container
                if (child is System.Windows.Controls.Canvas container
                    && child is FrameworkElement containerFe
                    && containerFe.Tag == symbol)
                {
                    foreach (UIElement innerChild in container.Children)
                    {
                        if (innerChild is FrameworkElement tb
                            && tb.Tag is ComponentLabelTag tag1
                            && tag1.Symbol == symbol && tag1.LabelType == labelType)
                        {
                            RepositionComponentLabel(tb, symbol, labelType, inWorldSpace: false);
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>Recomputes a single component label's position from its current symbol state.</summary>
        private void RepositionComponentLabel(FrameworkElement fe, SymbolInstance symbol, string labelType, bool inWorldSpace)
        {
            // Measures with unlimited space so DesiredSize reflects the text's natural width; the
            // label is centred on its anchor using half of that width.
            fe.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double textWidth = fe.DesiredSize.Width;
            double halfW = textWidth / 2.0;
            var symSize = GetSymbolSize(symbol);
            // Normalizes rotation into 0..359 after rounding, e.g. -90 gives (-90 % 360 + 360) %
            // 360 = 270, and 89.6 rounds to 90.
            int rotQuadrant = ((int)System.Math.Round(symbol.Rotation) % 360 + 360) % 360;
            bool isQuarter = rotQuadrant == 90 || rotQuadrant == 270;
            // In world space a quarter-turned symbol's vertical extent is its width. For a 80x170
            // symbol at 90°, halfH is 40 instead of 85. Container-local labels rotate with the
            // container, so they always use the height.
            double halfH = (inWorldSpace && isQuarter ? symSize.Width : symSize.Height) / 2.0;

            if (inWorldSpace)
            {
                // Designator sits above the symbol: its top is the symbol's top edge plus the
                // offset, minus the label height and a 4-unit gap. Manufacturer and Value hang 4
                // units below the bottom edge.
                if (labelType == "Designator")
                {
                    Canvas.SetLeft(fe, symbol.Position.X + symbol.LabelOffset.X - halfW);
                    Canvas.SetTop(fe, symbol.Position.Y - halfH + symbol.LabelOffset.Y - fe.DesiredSize.Height - 4);
                }
                else if (labelType == "Manufacturer")
                {
                    Canvas.SetLeft(fe, symbol.Position.X + symbol.ManufacturerLabelOffset().X - halfW);
                    Canvas.SetTop(fe, symbol.Position.Y + halfH + symbol.ManufacturerLabelOffset().Y + 4);
                }
                else // Value
                {
                    Canvas.SetLeft(fe, symbol.Position.X + symbol.ValueOffset.X - halfW);
                    Canvas.SetTop(fe, symbol.Position.Y + halfH + symbol.ValueOffset.Y + 4);
                }
            }
            else
            {
                // These small symbol types put the designator below the symbol by default rather
                // than 18 units above its top.
                bool defaultBelow = symbol.Type == SymbolType.Ground || symbol.Type == SymbolType.Ground2
                    || symbol.Type == SymbolType.Splice || symbol.Type == SymbolType.Junction;
                if (labelType == "Designator")
                {
                    if (defaultBelow)
                    {
                        Canvas.SetLeft(fe, symSize.Width / 2.0 + symbol.LabelOffset.X - halfW);
                        Canvas.SetTop(fe, symSize.Height + symbol.LabelOffset.Y + 2);
                    }
                    else
                    {
                        Canvas.SetLeft(fe, symSize.Width / 2.0 + symbol.LabelOffset.X - halfW);
                        Canvas.SetTop(fe, symbol.LabelOffset.Y - 18);
                    }
                }
                else // Value
                {
                    Canvas.SetLeft(fe, symSize.Width / 2.0 + symbol.ValueOffset.X - halfW);
                    Canvas.SetTop(fe, symSize.Height + symbol.ValueOffset.Y + 4);
                }
            }
        }

        /// <summary>
        /// Moves a symbol's visual without full redraw. Used after undo/redo
        /// to restore position without rebuilding all canvas elements.
        /// </summary>
        private void MoveSymbolVisualDirect(SymbolInstance symbol)
        {
            // The container's top-left is offset by half the symbol size so that symbol.Position
            // is its centre.
            var _noteSize = GetSymbolSize(symbol);
            // The loop does not stop at the container; it keeps going so world-space labels and
            // the connector photo for the same symbol move too.
            foreach (UIElement child in SymbolLayerChildren())
            {
                if (child is Canvas container
                    && container.Tag is SymbolInstance containerSymbol
                    && containerSymbol.Id == symbol.Id)
                {
                    Canvas.SetLeft(container, symbol.Position.X - _noteSize.Width / 2);
                    Canvas.SetTop(container, symbol.Position.Y - _noteSize.Height / 2);
                }

                // Also handle component labels
                if (child is FrameworkElement feLabel
                    && feLabel.Tag is ComponentLabelTag tag)
                {
                    if (tag.Symbol.Id == symbol.Id)
                        RepositionComponentLabel(feLabel, symbol, tag.LabelType, inWorldSpace: true);
                }

                // Connector photo follows its symbol
                if (child is FrameworkElement feImg
                    && feImg.Tag is (string kind, SymbolInstance sym)
                    && kind == "ConnectorImage" && sym.Id == symbol.Id)
                {
                    // Uses the same bounds routine the photo was drawn with; empty bounds leave
                    // the photo where it is.
                    var b = ConnectorPhotoBounds(symbol, symbol.ConnectorImageOffset);
                    if (!b.IsEmpty)
                    {
                        Canvas.SetLeft(feImg, b.X);
                        Canvas.SetTop(feImg, b.Y);
                    }
                }
            }
        }

        private void UpdateWireVisualDirect(WireConnection wire)
        {
            // A wire needs at least two waypoints to form a segment; shorter wires are left
            // untouched.
            if (wire.Waypoints.Count < 2) return;

            // Twisted-pair wires are drawn as a group, so moving one only marks its group for
            // RefreshDirtyTwistedPairGroups.
            if (wire.TwistedPairGroupId.HasValue)
            {
                _dirtyTwistedPairGroups.Add(wire.TwistedPairGroupId.Value);
                return;
            }

            // Endpoints are re-snapped before the visuals are rebuilt, so the drawn points match
            // the snapped model.
            SnapWireEndpoints(wire);

            Geometry? wireGeometry = null;
            // Update any Polyline or Path carrying this wire's ID
            foreach (UIElement child in WiresLayer.Children)
            {
                if (child is Polyline pl && pl.Tag is WireConnection wp && wp.Id == wire.Id)
                {
                    pl.Points.Clear();
                    foreach (var p in wire.Waypoints)
                        pl.Points.Add(new System.Windows.Point(p.X, p.Y));
                    continue;
                }
                if (child is System.Windows.Shapes.Path path && path.Tag is WireConnection pwp && pwp.Id == wire.Id)
                {
                    // The geometry is built at most once and shared by every Path tagged with this
                    // wire, using the wire's corner radii and render mode.
                    wireGeometry ??= WireRenderer.CreateWireGeometry(
                        wire.Waypoints, wire.WaypointRadii, WireRenderModeFor(wire), DefaultWireCornerRadius);
                    path.Data = wireGeometry;
                }
            }

            UpdateWireLabelsVisualDirect(wire);
        }

        public void RefreshDirtyTwistedPairGroups()
        {
            // Does nothing until some wire move has marked a group; it also needs a view model and
            // schematic data.
            if (_dirtyTwistedPairGroups.Count == 0 || _viewModel == null) return;

            var diagram = GetSchematicData();
            if (diagram == null) return;

            // Each group is removed and redrawn in full. A group id that no longer exists in the
            // diagram is skipped but still cleared below.
            foreach (var groupId in _dirtyTwistedPairGroups)
            {
                var group = diagram.TwistedPairGroups.FirstOrDefault(g => g.Id == groupId);
                if (group == null) continue;

                // Remove existing wire visuals
                var groupWireIds = new HashSet<Guid>(group.WireIds);
                // Visuals are collected first and removed afterwards, because removing children
                // while enumerating the collection would throw. Only Polyline visuals are removed
                // here.
                var wireVisualsToRemove = new List<UIElement>();
                foreach (UIElement child in WiresLayer.Children)
                {
                    if (child is Polyline pl && pl.Tag is WireConnection wp && groupWireIds.Contains(wp.Id))
                        wireVisualsToRemove.Add(child);
                }
                foreach (var v in wireVisualsToRemove)
                    WiresLayer.Children.Remove(v);

                // Remove existing label visuals
                var groupLabelsToRemove = new List<UIElement>();
                // Group labels are tagged with the TwistedPairGroup itself, while per-wire labels
                // carry a WireLabelTag; both kinds are cleared so the redraw does not duplicate
                // them.
                foreach (UIElement child in WireLabelsLayer.Children)
                {
                    if (child is not FrameworkElement fe) continue;
                    if (fe.Tag is TwistedPairGroup gTag && gTag.Id == groupId)
                    {
                        groupLabelsToRemove.Add(child);
                        continue;
                    }
                    if (fe.Tag is WireLabelTag whTag && groupWireIds.Contains(whTag.Wire.Id))
                        groupLabelsToRemove.Add(child);
                }
                foreach (var v in groupLabelsToRemove)
                    WireLabelsLayer.Children.Remove(v);

                // Redraw the group from updated model data
                DrawTwistedPairGroup(group);
            }

            _dirtyTwistedPairGroups.Clear();
        }

        private void UpdateWireLabelsVisualDirect(WireConnection wire)
        {
            foreach (UIElement child in WireLabelsLayer.Children)
            {
                if (child is not FrameworkElement fe || fe.Tag is not WireLabelTag tag || tag.Wire.Id != wire.Id)
                    continue;

                var label = tag.Label;
                // SegmentIndex must name a segment that still exists (0 to Waypoints.Count - 2);
                // labels on segments removed by the edit keep their old position.
                if (label.SegmentIndex < 0 || label.SegmentIndex >= wire.Waypoints.Count - 1)
                    continue;

                var p1 = wire.Waypoints[label.SegmentIndex];
                var p2 = wire.Waypoints[label.SegmentIndex + 1];
                // Linear interpolation along the segment: from (0,0) to (100,0) with PositionT
                // 0.25 the anchor is (25,0).
                double x = p1.X + (p2.X - p1.X) * label.PositionT;
                double y = p1.Y + (p2.Y - p1.Y) * label.PositionT;

                fe.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                double w = fe.DesiredSize.Width;
                double h = fe.DesiredSize.Height;

                bool inline = label.DisplayMode == WireLabelDisplayMode.Inline;
                var offsetPt = WireLabelFrame.WorldOffset(wire, label);
                // Inline labels are centred on the anchor plus the world offset.
                if (inline)
                {
                    x += offsetPt.X - w / 2.0;
                    y += offsetPt.Y - h / 2.0;
                }
                else
                {
                    double dx = p2.X - p1.X;
                    double dy = p2.Y - p1.Y;
                    bool horizontal = Math.Abs(dx) >= Math.Abs(dy);
                    // Otherwise each axis uses its offset, or a default when that component is
                    // zero. A horizontal segment (|dx| >= |dy|) puts the label 15 above. A
                    // vertical one puts it 15 to the right.
                    x += offsetPt.X != 0
                        ? offsetPt.X
                        : (horizontal ? 0 : 15);
                    y += offsetPt.Y != 0
                        ? offsetPt.Y
                        : (horizontal ? -15 : 0);
                }
                // Rectangle label visuals are shifted 2 units up and left of the computed point.
                if (fe is Rectangle)
                { x -= 2; y -= 2; }
                Canvas.SetLeft(fe, x);
                Canvas.SetTop(fe, y);
            }
        }

        /// <summary>
        /// Matches by Id rather than by reference, so it finds the visual even when the model
        /// object passed is a different instance with the same Id.
        /// </summary>
        private void MoveAnnotationVisualDirect(TextAnnotation annotation)
        {
            for (int i = 0; i < AnnotationsLayer.Children.Count; i++)
            {
                if (AnnotationsLayer.Children[i] is FrameworkElement fe && fe.Tag is TextAnnotation ann && ann.Id == annotation.Id)
                    PlaceAnnotationVisual(i, annotation.Position.X, annotation.Position.Y);
            }
        }

        /// <summary>
        /// Connectors and custom blocks are 80 wide and grow 30 per pin plus 20, with a 40 minimum.
        /// Five pins give 170, zero pins give 40, and a null pin list is treated as 2 pins, giving
        /// 80. Every other symbol type is a fixed 60x40.
        /// </summary>
        private Size GetSymbolBoundsForHitTestLocal(SymbolInstance symbol)
        {
            if (symbol.Type == SymbolType.Connector || symbol.Type == SymbolType.CustomBlock)
            {
                int pinCount = symbol.Pins?.Count ?? 2;
                int height = Math.Max(40, pinCount * 30 + 20);
                return new Size(80, height);
            }
            return new Size(60, 40);
        }
    }
}
