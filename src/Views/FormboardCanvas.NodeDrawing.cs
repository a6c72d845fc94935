/*
 * Builds the WPF visuals for connector nodes on the formboard and opens the node, splice and wire
 * dialogs that change them. PrecomputeNodeDimensions and DrawFormboardNode follow the same sizing
 * path: resolve the image source, compute the display box, then write RenderedHalfWidth and
 * RenderedHalfHeight back onto the node. DrawFormboardNode then builds a per-node Canvas placed by
 * the image origin, adds labels to the connector and designator layers, and finishes with the
 * node's connection table. The merged-segment helpers find the wires that share a segment and
 * produce a render path from the source path, a cached spline path or a sampled cubic, in that
 * order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using CommunityToolkit.Mvvm.Input;
using IxdeLor.ViewModels;
using IxdeLor.Models;
using IxdeLor.Services;
using QRCoder;
using ClosedXML.Excel;
using UglyToad.PdfPig;

namespace IxdeLor.Views
{
    public partial class FormboardCanvas : UserControl
    {
        /// <summary>
        /// Rebuilds an index-keyed dictionary after an index is removed. Keys removedAt and
        /// removedAt+1 are dropped, keys above removedAt+1 move down by one, and lower keys stay.
        /// Example: keys {0,2,3,5} with removedAt 2 gives {0,4}. An empty dictionary returns at
        /// once.
        /// </summary>
        private static void UnshiftDictionaryIndices(Dictionary<int, double> dict, int removedAt)
        {
            if (dict.Count == 0) return;
            // Results go into a separate dictionary first, so a shifted key cannot overwrite an
            // entry that has not been read yet.
            var shifted = new Dictionary<int, double>();
            foreach (var kvp in dict)
            {
                if (kvp.Key == removedAt || kvp.Key == removedAt + 1) continue;
                if (kvp.Key > removedAt + 1) shifted[kvp.Key - 1] = kvp.Value;
                else shifted[kvp.Key] = kvp.Value;
            }
            // Clearing and refilling keeps the caller's dictionary instance rather than replacing
            // it.
            dict.Clear();
            foreach (var kvp in shifted) dict[kvp.Key] = kvp.Value;
        }


        /// <summary>
        /// Opens the wire edit dialog modally and redraws only when the user confirms. Without a
        /// view model it does nothing.
        /// </summary>
        private void ShowWirePropertiesInfo(FormboardWire wire)
        {
            if (_viewModel == null) return;
            var dialog = new WireEditDialog(wire, _viewModel) { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() == true)
                RefreshCanvas();
        }

        private void ShowAddConnectionDialog(FormboardNode node)
        {
            if (_viewModel == null) return;

            // A connection needs another connector to attach to, so fewer than two nodes stops
            // here with a message.
            if (_viewModel.Nodes.Count < 2)
            {
                ThemedMessageBox.Show(
                    "You need at least two connectors on the formboard to create a connection.\n\nPlace another connector first.",
                    "Add Connection", MessageBoxButton.OK, DialogOwner);
                return;
            }

            var dialog = new AddConnectionDialog(node, _viewModel);
            dialog.Owner = DialogOwner;
            // The canvas is redrawn only when the dialog was accepted and actually produced a
            // wire.
            if (dialog.ShowDialog() == true && dialog.CreatedWire != null)
                RefreshCanvas();
        }

        private void ShowAddConnectionDialogForSplice(FormboardSplice splice)
        {
            if (_viewModel == null) return;

            // Passes when there is at least one connector or at least two splices, which counts
            // this splice plus another. Example: 0 nodes and 1 splice is blocked, while 0 nodes
            // and 2 splices is allowed.
            if (_viewModel.Nodes.Count < 1 && _viewModel.Splices.Count < 2)
            {
                ThemedMessageBox.Show(
                    "You need at least one connector or another splice on the formboard to create a connection.\n\nPlace a connector first.",
                    "Add Connection", MessageBoxButton.OK, Window.GetWindow(this));
                return;
            }

            var dialog = new AddConnectionDialog(splice, _viewModel);
            dialog.Owner = Window.GetWindow(this);
            if (dialog.ShowDialog() == true && dialog.CreatedWire != null)
                RefreshCanvas();
        }

        private void ShowConnectorDetailsDialog(FormboardNode node)
        {
            // When the dialog owner is the MainWindow, edits are routed through
            // main.EditConnectorNode with the node id and an edit description. Otherwise the
            // dialog receives a null callback. This method does not check _viewModel before
            // passing it.
            var main = DialogOwner as MainWindow;
            var dialog = new ConnectorPropertiesDialog(node, _viewModel, main == null
                ? (Action<Action<FormboardNode, FormboardData>>?)null
                : edit => main.EditConnectorNode(node.Id, "Edit connector properties", edit))
            { Owner = DialogOwner };
            if (dialog.ShowDialog() == true) RefreshCanvas();
        }

        /// <summary>
        /// Draws the node, then, if the node shows a connection table, draws the first view-model
        /// table whose connector id or designator matches the node.
        /// </summary>
        public void DrawSingleNode(FormboardNode node)
        {
            DrawFormboardNode(node);
            if (node.ShowConnectionTable && _viewModel != null)
            {
                var table = _viewModel.ConnectionTables.FirstOrDefault(t =>
                    t.ConnectorId == node.Id || t.ConnectorDesignator == node.Designator);
                if (table != null) DrawConnectionTable(table);
            }
        }

        /// <summary>
        /// Runs the same sizing steps as DrawFormboardNode without creating visuals, so rendered
        /// and content extents are set on the node ahead of drawing. Auto-rotate stores 0 when no
        /// angle can be computed.
        /// </summary>
        private void PrecomputeNodeDimensions(FormboardNode node)
        {
            if (node.AutoRotate && _viewModel != null)
            {
                node.Rotation = WireGeometry.ComputeAutoRotateAngle(node, _viewModel.Wires) ?? 0;
            }

            // The image origin is not needed for sizing, so it is discarded here.
            ResolveNodeImageSource(node, out var initImage, out _, out double? callerSizeOverride);
            var (groupW, groupH) = HarnessNodeGeometry.DisplayBox(node, HarnessNodeGeometry.AspectOf(initImage), callerSizeOverride);
            node.RenderedHalfWidth = groupW / 2.0;
            node.RenderedHalfHeight = groupH / 2.0;
            ApplyContentBounds(node, initImage, groupW, groupH);
        }

        /// <summary>
        /// Picks the node's image in priority order: an imported image, then a symbol template with
        /// non-empty image data, then the connector's image for the selected view. A template image
        /// that fails to load falls through to the connector image.
        /// </summary>
        private void ResolveNodeImageSource(FormboardNode node, out BitmapSource? image, out Point2D originNorm, out double? baseSizeOverride)
        {
            // Imported images take precedence over template and connector images.
            var imported = HarnessNodeGeometry.ResolveImportedImage(node);
            if (imported != null)
            {
                image = imported;
                originNorm = new Point2D(0.5, 0.5);
                baseSizeOverride = null;
                return;
            }

            if (node.TemplateId.HasValue)
            {
                var template = ConnectorLibraryService.Instance.GetSymbolTemplate(node.TemplateId.Value);
                if (template != null && template.ImageData != null && template.ImageData.Length > 0)
                {
                    var tpl = SchematicCanvas.GetTemplateImage(template.Id, template.ImageData);
                    if (tpl != null)
                    {
                        image = tpl;
                        // Template origins are stored in pixels and converted to fractions of the
                        // image. Example: OriginX 50 on a 200 px wide image gives 0.25. A zero
                        // pixel size falls back to the centre, 0.5.
                        double originX = tpl.PixelWidth > 0 ? template.OriginX / tpl.PixelWidth : 0.5;
                        double originY = tpl.PixelHeight > 0 ? template.OriginY / tpl.PixelHeight : 0.5;
                        originNorm = new Point2D(originX, originY);
                        // A positive template DisplayWidth becomes the base size override for
                        // DisplayBox; otherwise there is no override.
                        baseSizeOverride = template.DisplayWidth > 0 ? template.DisplayWidth : null;
                        return;
                    }
                }
            }

            // The image can still be null here, and DrawFormboardNode then draws a placeholder
            // rectangle. Without a connector, the origin defaults to the centre.
            image = node.Connector?.GetImage(node.SelectedViewType);
            originNorm = node.Connector?.GetOrigin(node.SelectedViewType) ?? new Point2D(0.5, 0.5);
            baseSizeOverride = null;
        }

        /// <summary>
        /// Derives where the visible content of the image sits relative to the connector's
        /// registration point, in display units. Without an image or a connector, all four values
        /// are zeroed.
        /// </summary>
        private static void ApplyContentBounds(FormboardNode node, BitmapSource? image, double groupW, double groupH)
        {
            if (image == null || node.Connector == null)
            {
                node.ContentHalfWidth = 0;
                node.ContentHalfHeight = 0;
                node.ContentOffsetX = 0;
                node.ContentOffsetY = 0;
                return;
            }

            // Bounds are requested under a key built from the connector id and view type.
            string routeKey = $"{node.Connector.Id}:{node.SelectedViewType}";
            var contentBounds = ImageContentAnalyzer.GetNormalizedContentBounds(image, routeKey);

            var origin = node.Connector.GetOrigin(node.SelectedViewType);
            double contentCenterNormX = contentBounds.X + contentBounds.Width / 2.0;
            double contentCenterNormY = contentBounds.Y + contentBounds.Height / 2.0;

            // Example: content X 0.1 and width 0.6 give a centre of 0.4. With origin X 0.5 and
            // groupW 200, ContentOffsetX is (0.4-0.5)*200 = -20 and ContentHalfWidth is 0.6*200/2
            // = 60. The origin always comes from the connector view, whatever image was chosen.
            node.ContentOffsetX = (contentCenterNormX - origin.X) * groupW;
            node.ContentOffsetY = (contentCenterNormY - origin.Y) * groupH;
            node.ContentHalfWidth = contentBounds.Width * groupW / 2.0;
            node.ContentHalfHeight = contentBounds.Height * groupH / 2.0;
        }

        private void DrawFormboardNode(FormboardNode node)
        {
            // A node with its body hidden draws only its connection table, anchored at the
            // geometry's label centre, and skips auto-rotate, the image and the labels.
            if (!node.ShowBody)
            {
                DrawNodeConnectionTable(node, HarnessNodeGeometry.Resolve(node, null).LabelCenter);
                return;
            }

            // Auto-insert default view if image missing
            HarnessNodeGeometry.EnsureViewHasImage(node);

            // Compute auto-rotation at draw time so wires are already routed.
            if (node.AutoRotate && _viewModel != null)
            {
                node.Rotation = WireGeometry.ComputeAutoRotateAngle(node, _viewModel.Wires) ?? 0;
            }

            // Same resolution and sizing as PrecomputeNodeDimensions, but the origin is kept here
            // because it positions the canvas.
            ResolveNodeImageSource(node, out var img, out var imageOriginNorm, out var callerSizeOverride);
            var (boxW, boxH) = HarnessNodeGeometry.DisplayBox(node, HarnessNodeGeometry.AspectOf(img), callerSizeOverride);

            // Synchronously update rendered half-dimensions to new box dimensions
            node.RenderedHalfWidth = boxW / 2.0;
            node.RenderedHalfHeight = boxH / 2.0;

            double width = boxW;
            double height = boxH;
            var nodeCanvas = new Canvas
            {
                Background = Brushes.Transparent, // For hit-testing
                Width = width,
                Height = height,
                FocusVisualStyle = null
            };

            bool flipH = node.GetFlippedH();
            // Flipping mirrors the horizontal origin so the registration point stays on
            // node.Position after the image is mirrored. Example: origin 0.2 becomes 0.8.
            double originX = flipH ? (1 - imageOriginNorm.X) : imageOriginNorm.X;
            double originY = imageOriginNorm.Y;

            // The box is offset so the origin fraction lands on the node position. Example:
            // position X 100, width 40 and originX 0.25 give left = 100 - 10 = 90.
            double left = node.Position.X - originX * width;
            double top  = node.Position.Y - originY * height;
            Canvas.SetLeft(nodeCanvas, left);
            Canvas.SetTop(nodeCanvas, top);

            // Horizontal flip about the box centre; rotate about the registration point
            var nodeTg = new TransformGroup();
            // The flip is added before the rotation, so the mirror is applied first in local
            // coordinates. The rotation pivot is the registration point (originX*width,
            // originY*height), so rotating keeps the node anchored at its position.
            if (flipH)
            {
                nodeTg.Children.Add(new ScaleTransform(-1.0, 1.0, width / 2.0, height / 2.0));
            }
            if (node.Rotation != 0)
            {
                nodeTg.Children.Add(new RotateTransform(node.Rotation, originX * width, originY * height));
            }
            // A RenderTransform is attached only when a flip or a rotation is actually needed.
            if (nodeTg.Children.Count > 0) nodeCanvas.RenderTransform = nodeTg;

            // Draw symbol image or placeholder rectangle
            if (img != null)
            {
                // Stretch.Fill makes the image match the computed box exactly, even if its aspect
                // differs.
                var imgWidget = new CanvasImage
                {
                    Source = img,
                    Width = width,
                    Height = height,
                    Stretch = Stretch.Fill
                };
                Canvas.SetLeft(imgWidget, 0);
                Canvas.SetTop(imgWidget, 0);
                FormboardTheme.SetConnectorImage(imgWidget, true);
                nodeCanvas.Children.Add(imgWidget);
            }
            else
            {
                // Placeholder used when no image resolved: a rounded box labelled with the part
                // number, inset 4 px.
                var rect = new Rectangle
                {
                    Width = width,
                    Height = height,
                    Stroke = Brushes.Black,
                    StrokeThickness = 2,
                    Fill = Brushes.White,
                    RadiusX = 4,
                    RadiusY = 4
                };
                Canvas.SetLeft(rect, 0);
                Canvas.SetTop(rect, 0);
                nodeCanvas.Children.Add(rect);

                var nameText = new CanvasText
                {
                    Text = node.EffectivePartNumber,
                    FontSize = 10,
                    Foreground = Brushes.Gray,
                    TextWrapping = TextWrapping.Wrap,
                    Width = width - 8
                };
                Canvas.SetLeft(nameText, 4);
                Canvas.SetTop(nameText, 4);
                nodeCanvas.Children.Add(nameText);
            }

            // The Tag lets the mouse and context-menu handlers recover the node from the clicked
            // element. The context menu is built only when it is first needed.
            nodeCanvas.Tag = node;
            nodeCanvas.MouseDown += FormboardNode_MouseDown;
            nodeCanvas.MouseEnter += Element_MouseEnter;
            nodeCanvas.MouseLeave += Element_MouseLeave;
            AttachLazyContextMenu(nodeCanvas, () => CreateFormboardNodeContextMenu(node));
            ConnectorsLayer.Children.Add(nodeCanvas);

            // Anchor labels, extra views and the table to the centre of the displayed image.
            double imageCenterX = node.Position.X + (0.5 - originX) * width;
            double imageCenterY = node.Position.Y + (0.5 - originY) * height;

            // Draw designator text label (can be hidden, can be dragged independently).
            if (node.ShowDesignator && !HarnessOnlyRender && !string.IsNullOrEmpty(node.Designator))
            {
                var designatorText = new CanvasText
                {
                    Text = node.Designator,
                    FontSize = node.LabelFontSize,
                    FontWeight = HarnessNodeGeometry.Weight(node.LabelFontWeight),
                    FontFamily = FontCache.Get(node.LabelFontFamily),
                    Foreground = _selectedDesignators.Contains(node.Id) ? FormboardTheme.SelectionStroke : Brushes.Black,
                    Background = Brushes.Transparent,
                    Cursor = Cursors.SizeAll,
                    Tag = new NodeDesignatorTag { Node = node }
                };
                // The predicate lets selection styling be re-evaluated later, while active sets
                // the initial state from the current selection.
                RegisterSelectionStyledText(designatorText, () => _selectedDesignators.Contains(node.Id), null, active: _selectedDesignators.Contains(node.Id));

                // The measurement key combines font family, size, weight and text, so any change
                // to one of them gives a different key.
                var designatorSize = MeasureLabel(designatorText, $"node|{node.LabelFontFamily}|{designatorText.FontSize}|{node.LabelFontWeight}|{node.Designator}");
                double tw = designatorSize.Width;
                double th = designatorSize.Height;
                // Each label is centred on the image centre plus its own stored offset, which is
                // what lets it be dragged independently of the symbol.
                Canvas.SetLeft(designatorText, imageCenterX + node.DesignatorOffset.Width - tw / 2.0);
                Canvas.SetTop(designatorText, imageCenterY + node.DesignatorOffset.Height - th / 2.0);
                // Designators go to DesignatorsLayer, while part numbers and manufacturers go to
                // ConnectorsLayer.
                DesignatorsLayer.Children.Add(designatorText);
            }

            if (node.ShowPartNumber && !HarnessOnlyRender && !string.IsNullOrEmpty(node.EffectivePartNumber))
            {
                var pnText = new CanvasText
                {
                    Text = node.EffectivePartNumber,
                    FontSize = node.LabelFontSize > 2 ? node.LabelFontSize - 2 : 10,
                    FontFamily = FontCache.Get(node.LabelFontFamily),
                    FontWeight = HarnessNodeGeometry.Weight(node.LabelFontWeight),
                    Foreground = _selectedPartNumbers.Contains(node.Id) ? FormboardTheme.SelectionStroke : Brushes.Black,
                    Background = Brushes.Transparent,
                    Cursor = Cursors.SizeAll,
                    Tag = new NodePartNumberTag { Node = node }
                };
                RegisterSelectionStyledText(pnText, () => _selectedPartNumbers.Contains(node.Id), null, active: _selectedPartNumbers.Contains(node.Id));

                var pnSize = MeasureLabel(pnText, $"node|{node.LabelFontFamily}|{pnText.FontSize}|{node.LabelFontWeight}|{node.EffectivePartNumber}");
                double pw = pnSize.Width;
                double ph = pnSize.Height;
                Canvas.SetLeft(pnText, imageCenterX + node.PartNumberOffset.Width - pw / 2.0);
                Canvas.SetTop(pnText, imageCenterY + node.PartNumberOffset.Height - ph / 2.0);
                ConnectorsLayer.Children.Add(pnText);
            }

            // Without a connector the manufacturer is empty, so the label below is skipped.
            string manufacturer = node.Connector?.Manufacturer ?? string.Empty;
            if (node.ShowManufacturer && !HarnessOnlyRender && !string.IsNullOrEmpty(manufacturer))
            {
                var mfrText = new CanvasText
                {
                    Text = manufacturer,
                    FontSize = node.LabelFontSize > 2 ? node.LabelFontSize - 2 : 10,
                    FontFamily = FontCache.Get(node.LabelFontFamily),
                    FontWeight = HarnessNodeGeometry.Weight(node.LabelFontWeight),
                    Foreground = _selectedManufacturers.Contains(node.Id) ? FormboardTheme.SelectionStroke : Brushes.Black,
                    Background = Brushes.Transparent,
                    Cursor = Cursors.SizeAll,
                    Tag = new NodeManufacturerTag { Node = node }
                };
                RegisterSelectionStyledText(mfrText, () => _selectedManufacturers.Contains(node.Id), null, active: _selectedManufacturers.Contains(node.Id));

                var mfrSize = MeasureLabel(mfrText, $"node|{node.LabelFontFamily}|{mfrText.FontSize}|{node.LabelFontWeight}|{manufacturer}");
                double mw = mfrSize.Width;
                double mh = mfrSize.Height;
                Canvas.SetLeft(mfrText, imageCenterX + node.ManufacturerOffset.Width - mw / 2.0);
                Canvas.SetTop(mfrText, imageCenterY + node.ManufacturerOffset.Height - mh / 2.0);
                ConnectorsLayer.Children.Add(mfrText);
            }

            // Extra views are placed relative to the image centre.
            if (!HarnessOnlyRender)
            {
                // Each extra view receives the image centre as its anchor.
                foreach (var extra in node.ExtraViews)
                    DrawExtraView(node, extra, new Point2D(imageCenterX, imageCenterY));
            }

            DrawNodeConnectionTable(node, new Point2D(imageCenterX, imageCenterY));
        }

        /// <summary>
        /// Draws the node's connection table at the image centre plus the node's TableOffset.
        /// Nothing is drawn unless ShowConnectionTable is set and HarnessOnlyRender is off.
        /// </summary>
        private void DrawNodeConnectionTable(FormboardNode node, Point2D imageCenter)
        {
            double imageCenterX = imageCenter.X;
            double imageCenterY = imageCenter.Y;

            // Place the table at its stored local offset relative to the harness symbol, so each
            // node keeps its own table where it was placed instead of overlapping a shared anchor.
            if (node.ShowConnectionTable && !HarnessOnlyRender)
            {
                var tablePos = new Point2D(imageCenterX + node.TableOffset.Width, imageCenterY + node.TableOffset.Height);

                // Reuse an already materialized table for this connector when one exists.
                ConnectionTable? baseTable = FindMaterializedAutoTable(node.Id);
                // An existing auto table for this connector is reused, and its connector fields
                // and display flags are refreshed from the node so edits to the node show up.
                if (baseTable != null)
                {
                    baseTable.Position = tablePos;
                    baseTable.ConnectorId = node.Id;
                    baseTable.ConnectorDesignator = node.Designator;
                    baseTable.ConnectorPartNumber = node.EffectivePartNumber;
                    baseTable.ConnectorFunction = node.Function;
                    baseTable.ShowUnconnectedPins = node.ShowUnconnectedPins;
                    baseTable.ShowPinTerminalSymbols = node.ShowPinTerminalSymbols;
                }
                else
                {
                    // Creating a table relies on the view model and its Data being set.
                    baseTable = ConnectionTablePresentation.Create(_viewModel!.Data!, node);
                    baseTable.Position = tablePos;
                    baseTable.ShowPinTerminalSymbols = node.ShowPinTerminalSymbols;
                }
                // The node keeps a reference to the table it was drawn with.
                node.Table = baseTable;
                DrawConnectionTable(baseTable);
            }
        }

        private List<MergedWireSegment> ComputeMergedSegments()
        {
            // Returns an empty list without a view model. A missing Data gives a stub-out length
            // of 0.
            if (_viewModel == null) return new List<MergedWireSegment>();
            return MergedSegmentService.Compute(
                _viewModel.Wires, _viewModel.BranchNodes, _viewModel.Data?.StubOutLength ?? 0);
        }

        /// <summary>
        /// Collects every wire that shares any merged segment with the given wire, as the union of
        /// wire ids across all segments containing it. The result follows the order of
        /// _viewModel.Wires and includes only wires found there. Without a view model, it returns
        /// the wire alone.
        /// </summary>
        private List<FormboardWire> GetMergedWireGroup(FormboardWire wire)
        {
            if (_viewModel == null) return new List<FormboardWire> { wire };
            var segments = ComputeMergedSegments();
            var groupIds = new HashSet<Guid> { wire.Id };
            foreach (var seg in segments)
            {
                if (seg.WireIds.Contains(wire.Id))
                {
                    foreach (var gid in seg.WireIds) groupIds.Add(gid);
                }
            }
            return _viewModel.Wires.Where(w => groupIds.Contains(w.Id)).ToList();
        }

        /// <summary>
        /// Gives a wire the waypoints used as spline control points. A missing start or end node is
        /// treated as being at (0,0).
        /// </summary>
        private void EnsureSplineControlPoints(FormboardWire wire)
        {
            var startPos = wire.StartNode?.Position ?? new Point2D(0, 0);
            var endPos = wire.EndNode?.Position ?? new Point2D(0, 0);

            // Two interior Bézier handles. Uniform split of a straight span keeps it straight.
            if (wire.Waypoints.Count == 0)
            {
                // Example: start (0,0) and end (90,30) give handles at (30,10) and (60,20), which
                // lie on the straight line.
                wire.Waypoints.Add(new Point2D(startPos.X + (endPos.X - startPos.X) / 3, startPos.Y + (endPos.Y - startPos.Y) / 3));
                wire.Waypoints.Add(new Point2D(startPos.X + (endPos.X - startPos.X) * 2 / 3, startPos.Y + (endPos.Y - startPos.Y) * 2 / 3));
                return;
            }

            // Convert an existing polyline into spline control points.
            var allPoints = wire.GetAllPoints();
            var bezierPoints = new List<Point2D>();

            for (int i = 0; i < allPoints.Count - 1; i++)
            {
                var p0 = allPoints[i];
                var p3 = allPoints[i + 1];
                var dist = Math.Sqrt(Math.Pow(p3.X - p0.X, 2) + Math.Pow(p3.Y - p0.Y, 2));

                if (dist > 50) bezierPoints.Add(new Point2D((p0.X + p3.X) / 2, (p0.Y + p3.Y) / 2));
                if (i < allPoints.Count - 2) bezierPoints.Add(allPoints[i + 1]);
            }

            // The old waypoints are replaced only after the new list is complete, because
            // GetAllPoints read them above.
            wire.Waypoints.Clear();
            foreach (var pt in bezierPoints)
                wire.Waypoints.Add(pt);
        }

        /// <summary>
        /// Finds the wire whose shape a merged segment follows, counting only wires that already
        /// have a cached spline visual path. It returns false with index -1 when there is no view
        /// model or no wire is found.
        /// </summary>
        private bool TryResolveSegmentSpline(MergedWireSegment segment, out FormboardWire? splineWire, out int splineSegIndex)
        {
            splineWire = null;
            splineSegIndex = -1;
            if (_viewModel == null) return false;

            splineWire = MergedSegmentService.ResolveShapingWire(
                segment,
                id => _viewModel.GetWireById(id),
                w => _splineVisualPaths.ContainsKey(w.Id),
                _viewModel.BranchNodes,
                out splineSegIndex);

            return splineWire != null;
        }

        private List<Point2D> GetMergedSegmentRenderPath(MergedWireSegment segment, int samples = 24)
        {
            // A segment with its own source path is returned as a copy, so callers can change the
            // list without affecting the segment.
            if (segment.SourcePath != null)
                return new List<Point2D>(segment.SourcePath);

            var start = segment.Start;
            var end = segment.End;

            // Without a shaping spline wire, the segment is drawn as a straight two-point line.
            if (!TryResolveSegmentSpline(segment, out var splineWire, out _) || splineWire == null)
                return new List<Point2D> { start, end };

            if (_splineVisualPaths.TryGetValue(splineWire.Id, out var splinePath))
            {
                // Cuts the part of the cached spline between the segment's endpoints. A slice with
                // fewer than two points falls back to a straight line.
                var slice = ExtractSplineSubPath(splinePath, start, end);
                return slice.Count >= 2 ? slice : new List<Point2D> { start, end };
            }

            // Fallback: sample a cubic between the segment endpoints.
            var full = new List<Point2D> { start };
            // Missing canonical control points default to the segment endpoints themselves. The
            // curve is sampled with the requested count, 24 by default, appended after start.
            SampleBezierSegment(full, segment.CanonicalP0 ?? start, start, end, segment.CanonicalP3 ?? end, samples);
            return full;
        }

    }
}
