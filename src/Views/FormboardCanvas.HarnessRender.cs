using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using IxdeLor.Models;
using IxdeLor.Services;
using IxdeLor.ViewModels;
namespace IxdeLor.Views
{
    public partial class FormboardCanvas : UserControl
    {
        /// <summary>
        /// Renders the formboard with <b>only the harness content layers</b> (segments,
        /// coverings, connectors and splices) for diagrams, PDFs, and print. The sheet,
        /// ruler, grid, nodes, dimensions, tables, annotations, interaction and title block
        /// are hidden. Zoom and pan are reset, so the full assembly is captured even beyond
        /// the visible sheet area.
        /// </summary>
        public BitmapSource RenderHarnessOnly(double requestedDpi, out Rect boundsPts,
            out double usedDpi, HarnessImageBackground background = HarnessImageBackground.Transparent)
        {
            boundsPts = Rect.Empty;
            usedDpi = requestedDpi;
            if (_viewModel == null) return null;
            // Thrown before any canvas state is changed, so nothing needs restoring.
            if (_viewModel.Data.ZukenDrawing?.ShowOriginal == true)
                throw new InvalidOperationException(
                    "The native Zuken drawing includes source annotations and cannot be separated into a harness-only image. Save the original SVG from the Zuken import report, or switch to imported data.");

            var layers = new List<UIElement>
            {
                GridLayer, BorderRulerLayer, NodesLayer, DimensionsLayer, TablesLayer,
                AnnotationsLayer, GridOverlayLayer, InteractionLayer, TitleBlockLayer,
                SheetBorder,
            };
            // Visibilities are saved by index and restored in the same order in the finally block.
            var saved = layers.Select(e => e.Visibility).ToList();
            double zx = ZoomTransform.ScaleX, zy = ZoomTransform.ScaleY;
            double px = PanTransform.X, py = PanTransform.Y;
            var canvasBackground = DrawingCanvas.Background;
            // When the background comes from a dynamic resource, the restore re-attaches the
            // resource reference instead of assigning the captured brush, so later changes to that
            // resource still reach the canvas.
            var usesPaperResource = DependencyPropertyHelper.GetValueSource(
                DrawingCanvas, Panel.BackgroundProperty).IsExpression;
            var paper = CanvasAppearance.UseDocumentPaper();
            var savedClip = SegmentsLayer.Clip;
            HarnessOnlyRender = true;
            // Layout passes collect loom gaps as clip geometries (see the clip pass
            // below); start from a clean set.
            _harnessLoomMasks = new List<Geometry>();
            try
            {
                // The sheet background and ruler must not shift the content bounds.
                foreach (var element in layers)
                    element.Visibility = Visibility.Collapsed;
                DrawingCanvas.Background = null;
                // Zoom and pan are reset so the measured bounds are in unscaled canvas units.
                ZoomTransform.ScaleX = ZoomTransform.ScaleY = 1;
                PanTransform.X = PanTransform.Y = 0;
                RefreshCanvas();
                if (_harnessLoomMasks.Count > 0)
                {
                    // Loom gaps (diagram-only): clip all line strokes to "everything
                    // except the gap geometries".
                    var holes = new GeometryGroup { FillRule = FillRule.Nonzero };
                    foreach (var geom in _harnessLoomMasks) holes.Children.Add(geom);
                    // A rectangle of ±1,000,000 units stands for "everything". Excluding the gap
                    // geometries from it leaves the strokes visible everywhere except inside the
                    // gaps.
                    var full = new RectangleGeometry(new Rect(-1_000_000, -1_000_000,
                        2_000_000, 2_000_000));
                    SegmentsLayer.Clip = new CombinedGeometry(GeometryCombineMode.Exclude,
                        full, holes);
                }
                DrawingCanvas.UpdateLayout();

                var bounds = Rect.Empty;
                // Exclude selection handles and drag shadows: content layers only.
                foreach (var content in new[] { SegmentsLayer, CoveringsLayer, ConnectorsLayer, SplicesLayer })
                    foreach (UIElement child in content.Children)
                    {
                        if (child.Visibility != Visibility.Visible) continue;
                        var childBounds = VisualTreeHelper.GetDescendantBounds(child);
                        if (childBounds.IsEmpty) continue;
                        // TransformToAncestor throws when the child is not under DrawingCanvas;
                        // such children are skipped rather than failing the whole render.
                        try { childBounds = child.TransformToAncestor(DrawingCanvas).TransformBounds(childBounds); }
                        catch (InvalidOperationException) { continue; }
                        bounds.Union(childBounds);
                    }
                // With no visible content, null is returned and the finally block still restores
                // the view.
                if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0) return null;
                boundsPts = bounds;
                var plan = HarnessImageExport.Plan(bounds.Width, bounds.Height, requestedDpi);
                usedDpi = plan.Item3;

                // The Viewbox crops to the content bounds and Stretch.Fill maps it onto a
                // rectangle of the same size at the origin, so the bitmap starts at the content's
                // top-left corner.
                var brush = new VisualBrush(DrawingCanvas)
                {
                    ViewboxUnits = BrushMappingMode.Absolute,
                    Viewbox = bounds,
                    Stretch = Stretch.Fill,
                    AlignmentX = AlignmentX.Left,
                    AlignmentY = AlignmentY.Top
                };
                var visual = new DrawingVisual();
                using (var context = visual.RenderOpen())
                    context.DrawRectangle(brush, null, new Rect(0, 0, bounds.Width, bounds.Height));
                var bitmap = new RenderTargetBitmap(plan.Item1, plan.Item2,
                    usedDpi, usedDpi, PixelFormats.Pbgra32);
                bitmap.Render(visual);
                // Frozen so the bitmap is immutable and usable from other threads.
                bitmap.Freeze();
                return HarnessImageExport.Finish(bitmap, background);
            }
            finally
            {
                paper.Dispose();
                HarnessOnlyRender = false;
                _harnessLoomMasks = null;
                SegmentsLayer.Clip = savedClip;
                for (int i = 0; i < layers.Count; i++) layers[i].Visibility = saved[i];
                if (usesPaperResource)
                    DrawingCanvas.SetResourceReference(Panel.BackgroundProperty,
                        "FormboardPaperBackingBrush");
                else
                    DrawingCanvas.Background = canvasBackground;
                ZoomTransform.ScaleX = zx; ZoomTransform.ScaleY = zy;
                PanTransform.X = px; PanTransform.Y = py;
                // Rebuilds the layers with the harness-only flag cleared and the user's zoom and
                // pan back in place.
                RefreshCanvas();
            }
        }

        /// <summary>
        /// Adds the table elements with the given id (other than <paramref name="except"/>)
        /// to the drag set with their current positions, unless they are already in it.
        /// </summary>
        private void AddRidingTable(Guid tableId, UIElement except)
        {
            foreach (UIElement child in TablesLayer.Children)
            {
                if (ReferenceEquals(child, except)) continue;
                if (child is not FrameworkElement fe || fe.Tag is not ConnectionTable ct) continue;
                if (ct.Id != tableId) continue;
                // Skips elements already in the drag set, which would otherwise be moved twice.
                if (_dragAssociated.Any(a => ReferenceEquals(a.Item1, child))) continue;
                double left = System.Windows.Controls.Canvas.GetLeft(child);
                double top = System.Windows.Controls.Canvas.GetTop(child);
                // Canvas.GetLeft and GetTop return NaN when no position was set; those elements
                // are treated as being at 0.
                if (double.IsNaN(left)) left = 0;
                if (double.IsNaN(top)) top = 0;
                _dragAssociated.Add((child, left, top));
            }
        }
    }
}
