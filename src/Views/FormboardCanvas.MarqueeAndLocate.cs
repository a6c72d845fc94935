using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using IxdeLor.Models;
using IxdeLor.Services;
using IxdeLor.ViewModels;

namespace IxdeLor.Views
{
    // Marquee multi-select, node bounds, and locating tables and their owners
    // on the canvas.
    public partial class FormboardCanvas
    {
        /// <summary>
        /// A sidebar highlight counts as one extra selected item whenever it is set.
        /// </summary>
        private int TotalMultiSelectionCount =>
            _selectedNodes.Count + _selectedSplices.Count + _selectedBranchNodes.Count +
            _selectedLooseEnds.Count + _selectedAnnotations.Count + _selectedArrows.Count +
            _selectedShapes.Count + _selectedDimensions.Count +
            _selectedDimensionLabels.Count + _selectedImages.Count + _selectedNotes.Count +
            _selectedTables.Count + _selectedDesignators.Count + _selectedPartNumbers.Count +
            _selectedManufacturers.Count + (_sidebarHighlightId != Guid.Empty ? 1 : 0);

        // Visual centre of an annotation on the canvas, taken from its rendered
        // element. Null when the annotation has no laid-out visual.
        private Point? AnnotationVisualCenter(FormboardAnnotation annotation)
        {
            // The Tag is compared by reference. A zero ActualWidth means the visual has not been
            // laid out, so it is skipped.
            foreach (var child in AnnotationsLayer.Children)
            {
                if (child is FrameworkElement fe && fe.Tag == annotation && fe.ActualWidth > 0)
                {
                    return new Point(Canvas.GetLeft(fe) + fe.ActualWidth / 2.0, Canvas.GetTop(fe) + fe.ActualHeight / 2.0);
                }
            }
            return null;
        }

        // Bounds of the node image as drawn: the display box placed around the
        // image origin (mirrored when flipped), rotated with the node.
        private Rect NodeDrawnBounds(FormboardNode node)
        {
            ResolveNodeImageSource(node, out BitmapSource? source, out Point2D origin, out double? shaftScale);
            var (width, height) = HarnessNodeGeometry.DisplayBox(node, HarnessNodeGeometry.AspectOf(source), shaftScale);

            // A horizontal flip mirrors the origin's X fraction. For example, origin X 0.2 with
            // width 100 gives a drawn origin of 0.8, so the left edge is at Position.X - 80.
            double drawnOriginX = node.GetFlippedH() ? 1 - origin.X : origin.X;
            Rect localBounds = new(node.Position.X - drawnOriginX * width,
                node.Position.Y - origin.Y * height, width, height);
            if (node.Rotation == 0)
            {
                return localBounds;
            }

            // The rotation pivots about the node position, and TransformBounds returns the
            // axis-aligned box around the rotated rectangle. For angles that are not multiples of
            // 90 this box is larger than the image itself.
            return new RotateTransform(node.Rotation, node.Position.X, node.Position.Y)
                .TransformBounds(localBounds);
        }

        private void SelectElementsInMarquee()
        {
            if (_viewModel == null) return;

            // Normalise rect to canvas-space (may be drawn in any direction).
            double left = Math.Min(_selectionStart.X, Canvas.GetLeft(SelectionRect) + SelectionRect.Width);
            double right = Math.Max(_selectionStart.X, Canvas.GetLeft(SelectionRect) + SelectionRect.Width);
            double top = Math.Min(_selectionStart.Y, Canvas.GetTop(SelectionRect) + SelectionRect.Height);
            double bottom = Math.Max(_selectionStart.Y, Canvas.GetTop(SelectionRect) + SelectionRect.Height);

            // The marquee box is the selection rectangle as placed on the canvas.
            left = Canvas.GetLeft(SelectionRect);
            top = Canvas.GetTop(SelectionRect);
            right = left + SelectionRect.Width;
            bottom = top + SelectionRect.Height;

            // Bail on a degenerate (zero-area) drag.
            if (SelectionRect.Width < 5 && SelectionRect.Height < 5)
                return;

            // Clear old selection but remember the marquee area in canvas space.
            ClearMultiSelection();
            // The marquee area is kept after the selection is cleared. ClearMultiSelection runs
            // first.
            _marqueeSelectionRect = new Rect(left, top, right - left, bottom - top);

            Rect marquee = new Rect(left, top, right - left, bottom - top);

            foreach (var node in _viewModel.Nodes)
            {
                // Either the node position lies inside the marquee, or its drawn
                // body overlaps it.
                bool positionInMarquee = node.Position.X >= left && node.Position.X <= right
                    && node.Position.Y >= top && node.Position.Y <= bottom;
                // A node with its body hidden can only be picked by its position point.
                if (positionInMarquee || (node.ShowBody && marquee.IntersectsWith(NodeDrawnBounds(node))))
                    _selectedNodes.Add(node.Id);
            }

            foreach (var bn in _viewModel.BranchNodes)
            {
                // Branch nodes are points, and a point on the marquee edge counts.
                if (bn.Position.X >= left && bn.Position.X <= right && bn.Position.Y >= top && bn.Position.Y <= bottom)
                    _selectedBranchNodes.Add(bn.Id);
            }

            foreach (var sp in _viewModel.Splices)
            {
                // INTERSECT so a marquee overlapping only the splice ring counts.
                bool positionInMarquee = sp.Position.X >= left && sp.Position.X <= right
                    && sp.Position.Y >= top && sp.Position.Y <= bottom;
                bool overlap = positionInMarquee;
                // The splice symbol is a square of half-side Size. For example, Size 6 gives a
                // 12x12 box centred on the position.
                if (!overlap && sp.ShowSpliceSymbol)
                    overlap = marquee.IntersectsWith(new Rect(sp.Position.X - sp.Size, sp.Position.Y - sp.Size, sp.Size * 2, sp.Size * 2));
                if (overlap) _selectedSplices.Add(sp.Id);
            }

            foreach (var le in _viewModel.LooseEnds)
            {
                if (le.Position.X >= left && le.Position.X <= right && le.Position.Y >= top && le.Position.Y <= bottom)
                    _selectedLooseEnds.Add(le.Id);
            }

            foreach (var ann in _viewModel.Annotations)
            {
                // Match on the model position first, then fall back to the centre
                // of the rendered visual.
                bool positionMatch = ann.Position.X >= left && ann.Position.X <= right
                    && ann.Position.Y >= top && ann.Position.Y <= bottom;
                bool annSelected = positionMatch;
                // The rendered centre is only tried when the model position misses. An annotation
                // with no laid-out visual is then not selected.
                if (!annSelected)
                {
                    var centre = AnnotationVisualCenter(ann);
                    if (centre.HasValue)
                        annSelected = centre.Value.X >= left && centre.Value.X <= right
                            && centre.Value.Y >= top && centre.Value.Y <= bottom;
                }
                if (annSelected)
                    _selectedAnnotations.Add(ann.Id);
            }

            // Image: selected when image bounds intersect marquee.
            foreach (var img in _viewModel.Images)
            {
                // Image Position is the centre, and the size is scaled. For example, a width of
                // 200 at scale 0.5 gives halfW 50.
                double halfW = img.Size.Width * img.Scale / 2.0;
                double halfH = img.Size.Height * img.Scale / 2.0;
                double l = img.Position.X - halfW, r = img.Position.X + halfW;
                double t = img.Position.Y - halfH, b = img.Position.Y + halfH;
                // The comparisons are inclusive, so an image that only touches the marquee edge is
                // selected.
                if (r >= left && l <= right && b >= top && t <= bottom)
                    _selectedImages.Add(img.Id);
            }

            // Note: selected when its anchor position lies inside the marquee.
            foreach (var note in _viewModel.Notes)
            {
                if (note.Position.X >= left && note.Position.X <= right
                    && note.Position.Y >= top && note.Position.Y <= bottom)
                    _selectedNotes.Add(note.Id);
            }

            foreach (var dim in _viewModel.Dimensions)
            {
                // Don't require the endpoints inside the marquee - overlapping
                // the dimension's bounding box is enough.
                double dimLeft = Math.Min(dim.Start.X, dim.End.X);
                double dimRight = Math.Max(dim.Start.X, dim.End.X);
                double dimTop = Math.Min(dim.Start.Y, dim.End.Y);
                double dimBottom = Math.Max(dim.Start.Y, dim.End.Y);
                // This is an inclusive box test, so a purely horizontal or vertical dimension with
                // a zero-height or zero-width box still counts when the marquee crosses it.
                if (dimRight < left || dimLeft > right || dimBottom < top || dimTop > bottom) continue;
                _selectedDimensions.Add(dim.Id);
            }

            // Wires are only selectable while shown. Unlike other items they need every point
            // inside the marquee, and a wire with no points is never selected.
            if (_showWires)
            {
                foreach (var wire in _viewModel.Wires)
                {
                    var pts = wire.GetAllPoints();
                    if (pts.Count == 0) continue;
                    // Every point of the wire must lie inside the marquee.
                    bool allInside = true;
                    foreach (var p in pts)
                    {
                        if (p.X < left || p.X > right || p.Y < top || p.Y > bottom) { allInside = false; break; }
                    }
                    if (allInside) _selectedMarqueeWires.Add(wire.Id);
                }
            }

            foreach (var arrow in _viewModel.Arrows)
            {
                var (arrowLeft, arrowTop, arrowRight, arrowBottom) =
                    IxdeLor.Services.ArrowPath.Bounds(arrow);

                // Bounding-box intersection with the marquee.
                if (arrowRight < left || arrowLeft > right || arrowBottom < top || arrowTop > bottom) continue;
                _selectedArrows.Add(arrow.Id);
            }

            foreach (var shape in _viewModel.Shapes)
            {
                // Page boundaries are the sheet frame, not user shapes - they
                // must not be selected, moved, or deleted by a marquee.
                if (PrintPages.IsPage(shape)) continue;
                double shapeLeft = Math.Min(shape.Start.X, shape.End.X);
                double shapeRight = Math.Max(shape.Start.X, shape.End.X);
                double shapeTop = Math.Min(shape.Start.Y, shape.End.Y);
                double shapeBottom = Math.Max(shape.Start.Y, shape.End.Y);

                if (shapeRight < left || shapeLeft > right || shapeBottom < top || shapeTop > bottom) continue;
                _selectedShapes.Add(shape.Id);
            }

            // Connector labels (designator, part number, manufacturer): selected
            // when their laid-out box overlaps the marquee.
            foreach (var visual in ConnectorVisuals())
            {
                // Labels with no Canvas position (NaN) are skipped. Before layout ActualWidth is
                // 0, so DesiredSize is used instead, and a label whose size is still zero is
                // skipped.
                if (visual is not FrameworkElement labelFe) continue;
                double labelLeft = Canvas.GetLeft(labelFe);
                double labelTop = Canvas.GetTop(labelFe);
                if (double.IsNaN(labelLeft) || double.IsNaN(labelTop)) continue;
                double labelWidth = labelFe.ActualWidth > 0 ? labelFe.ActualWidth : labelFe.DesiredSize.Width;
                double labelHeight = labelFe.ActualHeight > 0 ? labelFe.ActualHeight : labelFe.DesiredSize.Height;
                if (labelWidth <= 0 || labelHeight <= 0) continue;
                if (labelLeft + labelWidth < left || labelLeft > right
                    || labelTop + labelHeight < top || labelTop > bottom) continue;

                // Label hits store the owning node's Id, one set per label kind. Any other tag is
                // ignored.
                switch (labelFe.Tag)
                {
                    case NodeDesignatorTag designatorTag:
                        _selectedDesignators.Add(designatorTag.Node.Id);
                        break;
                    case NodePartNumberTag partNumberTag:
                        _selectedPartNumbers.Add(partNumberTag.Node.Id);
                        break;
                    case NodeManufacturerTag manufacturerTag:
                        _selectedManufacturers.Add(manufacturerTag.Node.Id);
                        break;
                }
            }

            // Connection tables with Canvas tracking don't live in AnnotationsLayer.
            foreach (var tableChild in TablesLayer.Children)
            {
                // Tables use the same NaN and size fallbacks as connector labels.
                if (tableChild is not FrameworkElement tfe) continue;
                if (tfe.Tag is not IxdeLor.Models.ConnectionTable table) continue;
                double tLeft = Canvas.GetLeft(tfe);
                double tTop = Canvas.GetTop(tfe);
                if (double.IsNaN(tLeft) || double.IsNaN(tTop)) continue;
                double tWidth = tfe.ActualWidth > 0 ? tfe.ActualWidth : tfe.DesiredSize.Width;
                double tHeight = tfe.ActualHeight > 0 ? tfe.ActualHeight : tfe.DesiredSize.Height;
                if (tWidth <= 0 || tHeight <= 0) continue;
                if (tLeft + tWidth >= left && tLeft <= right && tTop + tHeight >= top && tTop <= bottom)
                    _selectedTables.Add(table.Id);
            }
        }

        /// <summary>
        /// This box ignores rotation. For example, ImageScale 2 gives 180, and a 400x200 image
        /// (aspect 2) narrows it to 180x90. Without an image the box stays square.
        /// </summary>
        private Rect GetNodeVisualBounds(FormboardNode node)
        {
            // A 90px square scaled by the node's image scale, narrowed to the
            // image's aspect ratio when the connector has an image for the view.
            const double imageSize = HarnessNodeGeometry.DefaultImageExtent;
            double scaledSize = imageSize * node.ImageScale;
            double viewWidth = scaledSize;
            double viewHeight = scaledSize;
            var image = node.Connector?.GetImage(node.SelectedViewType);
            if (image is not null && image.PixelWidth > 0 && image.PixelHeight > 0)
            {
                double aspect = (double)image.PixelWidth / image.PixelHeight;
                if (aspect > 1)
                {
                    viewWidth = scaledSize;
                    viewHeight = scaledSize / aspect;
                }
                else
                {
                    viewWidth = scaledSize * aspect;
                    viewHeight = scaledSize;
                }
            }
            // A connector with no origin for this view, or no connector at all, is anchored at its
            // centre.
            Point2D origin = node.Connector?.GetOrigin(node.SelectedViewType) ?? new Point2D(0.5, 0.5);
            double drawnOriginX = node.GetFlippedH() ? 1 - origin.X : origin.X;
            return new Rect(node.Position.X - drawnOriginX * viewWidth, node.Position.Y - origin.Y * viewHeight, viewWidth, viewHeight);
        }

        /// <summary>
        /// First drawn table tracking the given owner (connector or splice), or null
        /// when no such table is on the canvas.
        /// </summary>
        private IxdeLor.Models.ConnectionTable? FindDrawnTableForOwner(Guid ownerId)
        {
            foreach (var child in TablesLayer.Children)
            {
                if (child is not FrameworkElement fe) continue;
                if (fe.Tag is not IxdeLor.Models.ConnectionTable table) continue;
                // A table belongs to the owner when either its connector id or its splice id
                // matches. Only the first match in layer order is returned.
                if (table.ConnectorId != ownerId && table.SpliceId != ownerId) continue;
                return table;
            }

            return null;
        }

        private void LocateTableOwner(IxdeLor.Models.ConnectionTable table)
        {
            if (_viewModel == null) return;

            // A node matches on its Id or, failing that, on its designator, whichever comes first
            // in Nodes order. Splices are only searched when no node matched.
            var node = _viewModel.Nodes.FirstOrDefault(n => n.Id == table.ConnectorId || n.Designator == table.ConnectorDesignator);
            var splice = node == null && table.SpliceId != null
                ? _viewModel.Splices.FirstOrDefault(sp => sp.Id == table.SpliceId.Value)
                : null;

            // The selection is cleared before the owner check, so when no owner is found the old
            // selection is gone and only the status message is shown.
            ClearMultiSelection();
            Rect targetRect;
            if (node != null)
            {
                targetRect = GetNodeVisualBounds(node);
                _selectedNodes.Add(node.Id);
                _viewModel.SelectNode(node);
            }
            else if (splice != null)
            {
                targetRect = new Rect(splice.Position.X - splice.Size, splice.Position.Y - splice.Size,
                    splice.Size * 2, splice.Size * 2);
                _selectedSplices.Add(splice.Id);
                _viewModel.SelectSplice(splice);
            }
            else
            {
                SetStatus("This table's connector is not on the board.");
                return;
            }

            RevealBounds(targetRect);
        }

        private void LocateOwnerTable(Guid ownerId, string ownerName)
        {
            if (_viewModel == null) return;

            var existing = FindDrawnTableForOwner(ownerId);
            // Both the drawn table and its align info are needed, and Item1 of that info is used
            // as the table's bounds.
            var target = existing != null ? GetTableAlignInfo(existing.Id) : null;
            if (existing == null || target == null)
            {
                SetStatus(ownerName + " has no connection table shown.");
                return;
            }

            ClearMultiSelection();
            _selectedTables.Add(existing.Id);
            RevealBounds(target.Value.Item1);
        }

        private void RevealBounds(Rect bounds)
        {
            double viewWidth = CanvasContainer.ActualWidth;
            double viewHeight = CanvasContainer.ActualHeight;
            // Canvas space is (screen - pan) / zoom. For example, pan X -500, zoom 2 and width 800
            // give a viewport from 250 that is 400 wide. If the container has no size yet,
            // scrolling is skipped but the ring is still drawn.
            if (viewWidth > 0 && viewHeight > 0 && _zoom > 0)
            {
                var viewport = new Rect(
                    -PanTransform.X / _zoom, -PanTransform.Y / _zoom,
                    viewWidth / _zoom, viewHeight / _zoom);
                // The view only moves when the target is not wholly visible. A target that is
                // already on screen keeps the current pan.
                if (!viewport.Contains(bounds))
                {
                    // Centre on the target so its highlight ring is actually visible.
                    CenterOnPosition(new Point2D(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2));
                }
            }

            RefreshCanvas();

            // Target highlight: a rounded ring that holds for a beat, then fades.
            var ring = new Rectangle
            {
                Width = bounds.Width + 20,
                Height = bounds.Height + 20,
                Stroke = new SolidColorBrush(Color.FromRgb(0xFF, 0x9F, 0x0A)),
                StrokeThickness = 3,
                RadiusX = 10,
                RadiusY = 10,
                IsHitTestVisible = false
            };
            // The ring is offset by 10 on each side to match the extra 20 of width and height.
            Canvas.SetLeft(ring, bounds.X - 10);
            Canvas.SetTop(ring, bounds.Y - 10);
            InteractionLayer.Children.Add(ring);

            // The ring holds full opacity for 600 ms, then fades over 1400 ms, about 2 s in all.
            // Each call adds its own ring, which is removed only when its own fade completes.
            var fade = new System.Windows.Media.Animation.DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(1400))
            {
                BeginTime = TimeSpan.FromMilliseconds(600)
            };
            fade.Completed += (_, _) => InteractionLayer.Children.Remove(ring);
            ring.BeginAnimation(OpacityProperty, fade);
        }

        /// <summary>
        /// Outline size for a branch label. Attribute labels are measured from their
        /// text (padded, with a minimum size) and get no inset; other labels take the
        /// size of the factory-built visual, shrunk by 6 with an inset of 3 unless the
        /// label style is "Sleeve".
        /// </summary>
        private (double Width, double Height, double Inset) BranchLabelOutlineBox(IxdeLor.Models.BranchLabel label)
        {
            if (label.IsAttribute)
            {
                // A missing name is measured as empty text, and a font size of zero or less falls
                // back to 12.
                var tb = new CanvasText { Text = label.Name ?? "", FontSize = label.FontSize > 0 ? label.FontSize : 12 };
                tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                // The text gets 12 of horizontal and 6 of vertical padding, with a floor of 24x16.
                // For example, text 5 wide still gives a width of 24.
                double boxW = Math.Max(tb.DesiredSize.Width + 12, 24);
                double boxH = Math.Max(tb.DesiredSize.Height + 6, 16);
                return (boxW, boxH, 0);
            }

            // Shared size formula: see IxdeLor.Services.BranchLabelVisualFactory.
            // The renderer and every geometry reader use this same factory.
            var border = BranchLabelVisualFactory.Build(label);

            // The style comparison is an exact, case-sensitive match. For example, a 60x20 border
            // gives 54x14 with inset 3 unless the style is "Sleeve".
            var (width, height, inset) = label.LabelStyle == "Sleeve"
                ? (border.Width, border.Height, 0)
                : (border.Width - 6, border.Height - 6, 3);

            return (width, height, inset);
        }

        /// <summary>Remove the outline drawn over a branch label, matched by its
        /// LabelSelectionOutlineTag.</summary>
        private void RemoveLabelSelectionOutline()
        {
            // Iterate backwards so the index stays valid as we remove.
            for (int idx = AnnotationsLayer.Children.Count - 1; idx >= 0; idx--)
            {
                if (AnnotationsLayer.Children[idx] is FrameworkElement element
                    && element.Tag is string tag && tag == LabelSelectionOutlineTag)
                    AnnotationsLayer.Children.RemoveAt(idx);
            }
        }

        /// <summary>Re-paint every transient selection highlight: remove the old
        /// "selHighlight:" visuals, draw the multi-selection highlights again and
        /// restore the image resize handles.</summary>
        private void RefreshSelectionHighlights()
        {
            // Remove only the transient visuals selection draws (tag "selHighlight:*"),
            // iterating backwards. Untagged elements are real board content and stay.
            for (int idx = AnnotationsLayer.Children.Count - 1; idx >= 0; idx--)
            {
                // The prefix match is ordinal, so only tags that start exactly with
                // "selHighlight:" are removed.
                if (AnnotationsLayer.Children[idx] is FrameworkElement element
                    && element.Tag is string tag
                    && tag.StartsWith("selHighlight:", StringComparison.Ordinal))
                {
                    AnnotationsLayer.Children.RemoveAt(idx);
                }
            }

            // The highlights are redrawn only after the old ones are removed, so repeated
            // refreshes do not stack duplicates.
            DrawMultiSelectionHighlights();

            // The resize handles must survive a highlight refresh.
            RefreshImageResizeHandles();
        }
    }
}
