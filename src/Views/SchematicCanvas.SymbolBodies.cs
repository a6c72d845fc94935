/*
 * Builds the WPF visuals for schematic symbol bodies and works out their sizes. It also draws the
 * dashed selection overlays and corner resize handles for selected connector images. Sizing and
 * body creation check the same cases in the same order: a library template with a relay recipe,
 * then a template image, then a connector pin-diagram view, and finally a built-in shape chosen by
 * symbol type, each scaled by SymbolScale. Built-in shapes are drawn around (0,0), the symbol's
 * anchor. Every overlay is recorded in _connImgSelVisuals with its parent panel, so the next
 * refresh can remove it before drawing new ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using IxdeLor.Models;
using IxdeLor.ViewModels;

namespace IxdeLor.Views
{
    public partial class SchematicCanvas : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Rebuilds all connector-image selection visuals from scratch on each call. A
        /// ConnectorImage element gets a dashed outline if its symbol is in the multi-selection set
        /// or is the single selected id. Only the single-selected image also gets resize handles.
        /// </summary>
        private void RefreshConnectorImageHighlightsDirect()
        {
            // 1. Remove old selection overlays directly from their parent panel
            foreach (var (parent, d) in _connImgSelVisuals)
                parent.Children.Remove(d);
            // Clearing the list right after removal keeps it matched to what is on screen, so a
            // later call never tries to remove elements that are already gone.
            _connImgSelVisuals.Clear();

            // The early return comes after the cleanup, so a missing view model still leaves no
            // stale overlays behind.
            if (_viewModel == null)
                return;

            // 2. Find selected ConnectorImage UIElements in the symbol layers
            var connImgElements = new List<(System.Windows.FrameworkElement Element, SymbolInstance Symbol)>();
            foreach (System.Windows.UIElement child in SymbolLayerChildren())
            {
                // Elements are recognised only by a Tag that is a (string, SymbolInstance) tuple
                // whose first item is "ConnectorImage". Untagged elements and other tag shapes are
                // skipped.
                if (child is System.Windows.FrameworkElement fe && fe.Tag is (string type, SymbolInstance sym) && type == "ConnectorImage")
                {
                    if (!_selectedConnectorImageSymbolIds.Contains(sym.Id) && _selectedConnectorImageSymbolId != sym.Id)
                        continue;
                    connImgElements.Add((fe, sym));
                }
            }

            // 3. Add selection overlay for each
            foreach (var (fe, sym) in connImgElements)
            {
                double w = fe.Width;
                double h = fe.Height;
                double left = Canvas.GetLeft(fe);
                double top = Canvas.GetTop(fe);
                // An auto-sized element reports NaN for Width, and an unplaced one reports NaN for
                // Canvas.GetLeft; either case is skipped. Height and top are not checked here.
                if (double.IsNaN(w) || double.IsNaN(left)) continue;

                // The outline goes into the layer returned for this symbol, so it uses the same
                // Canvas coordinates as the image it surrounds.
                var symbolLayer = GetSymbolLayer(sym);

                var sel = new System.Windows.Shapes.Rectangle
                {
                    Width = w + 4,
                    Height = h + 4,
                    Stroke = GetCachedBrush(0x5B, 0x9B, 0xD5),
                    StrokeThickness = 2,
                    StrokeDashArray = new DoubleCollection { 5, 3 },
                    Fill = System.Windows.Media.Brushes.Transparent,
                    IsHitTestVisible = false
                };
                // The outline is 4 units larger than the element and shifted back by 2 on each
                // axis. Example: left 100 and width 40 give an outline from 98 with width 44, an
                // even 2-unit margin on both sides.
                System.Windows.Controls.Canvas.SetLeft(sel, left - 2);
                System.Windows.Controls.Canvas.SetTop(sel, top - 2);
                symbolLayer.Children.Add(sel);
                // Storing the parent with the element lets step 1 remove it from the right panel
                // without searching for it.
                _connImgSelVisuals.Add((symbolLayer, sel));
                // During a drag of this symbol, the field is pointed at the outline just created,
                // because the one it held before was removed in step 1.
                if (_isDraggingConnectorImage && _connectorImageDragSymbol?.Id == sym.Id)
                    _dragConnectorImageHighlight = sel;

                // Handles appear only for the single-selected image and never while dragging. The
                // centre passed in is left + w/2, top + h/2; for example, left 100 and width 40
                // give x 120.
                if (_selectedConnectorImageSymbolId == sym.Id && !_isDraggingConnectorImage)
                    DrawConnectorImageResizeHandles(sym, left + w / 2, top + h / 2, w, h);
            }
        }

        /// <summary>
        /// Places one square handle on each corner of a drawW by drawH box centred at (imgX, imgY).
        /// The handles go on InteractionLayer rather than the symbol layer. They are still added to
        /// _connImgSelVisuals, so the next highlight refresh clears them along with the outlines.
        /// </summary>
        private void DrawConnectorImageResizeHandles(SymbolInstance symbol, double imgX, double imgY, double drawW, double drawH)
        {
            double hw = drawW / 2;
            double hh = drawH / 2;
            // Corners are the centre plus or minus half the size. With centre x 120 and width 40,
            // the handles sit at x 100 and x 140.
            var handles = new[]
            {
                (imgX - hw, imgY - hh, ResizeHandle.TopLeft),
                (imgX + hw, imgY - hh, ResizeHandle.TopRight),
                (imgX + hw, imgY + hh, ResizeHandle.BottomRight),
                (imgX - hw, imgY + hh, ResizeHandle.BottomLeft),
            };

            foreach (var (hx, hy, handle) in handles)
            {
                // TopLeft and BottomRight get the NW-SE diagonal cursor, and the other two corners
                // get NE-SW. The Tag tuple ("ConnectorImageResize", symbol, handle) records which
                // symbol and which corner an element belongs to.
                var rect = new System.Windows.Shapes.Rectangle
                {
                    Width = 8,
                    Height = 8,
                    Fill = System.Windows.Media.Brushes.White,
                    Stroke = GetCachedBrush(0x5B, 0x9B, 0xD5),
                    StrokeThickness = 1.5,
                    Cursor = handle == ResizeHandle.TopLeft || handle == ResizeHandle.BottomRight
                        ? System.Windows.Input.Cursors.SizeNWSE : System.Windows.Input.Cursors.SizeNESW,
                    Tag = ("ConnectorImageResize", symbol, handle)
                };
                // Subtracting half of the 8-unit size centres the square on the corner point.
                System.Windows.Controls.Canvas.SetLeft(rect, hx - 4);
                System.Windows.Controls.Canvas.SetTop(rect, hy - 4);
                InteractionLayer.Children.Add(rect);
                _connImgSelVisuals.Add((InteractionLayer, rect));
            }
        }

        /// <summary>
        /// A null or empty Value is returned as is, so null stays null. For a resistor, an ohm sign
        /// is appended when the value has none, so "10k" becomes "10kΩ". Every other type gets
        /// Value back unchanged.
        /// </summary>
        private static string FormatValueLabel(SymbolInstance symbol)
        {
            string val = symbol.Value;
            if (string.IsNullOrEmpty(val))
                return val;

            // Auto-append Ω for resistors
            if (symbol.Type == SymbolType.Resistor && !val.Contains('Ω') && !val.Contains('Ω'))
                return val + "Ω";

            return val;
        }

        /// <summary>
        /// Returns the full width and height of a box centred on the symbol's anchor. Template and
        /// pin-diagram cases return early; the type table at the end is the fallback.
        /// </summary>
        private Size GetSymbolSize(SymbolInstance symbol)
        {
            double scale = symbol.SymbolScale;

            double length;
            double height;

            if (symbol.TemplateId.HasValue)
            {
                var svc = IxdeLor.Services.ConnectorLibraryService.Instance;
                var tpl = svc.GetSymbolTemplate(symbol.TemplateId.Value);
                if (tpl?.RelayRecipe is RelayRecipe recipe)
                {
                    // Vector relay: the body footprint is asymmetric about its
                    // anchor, so size the connector box to the recipe's own
                    // bounds rather than symmetric metadata dims.
                    Rect rb = RelayRenderer.Build(recipe, scale).NaturalBounds;
                    double relayW = 2 * Math.Max(Math.Abs(rb.Left), Math.Abs(rb.Right));
                    double relayH = 2 * Math.Max(Math.Abs(rb.Top), Math.Abs(rb.Bottom));
                    // RelayRenderer.Build already received scale, so the result is not multiplied
                    // by it again. Example: bounds from -10 to 50 give a width of 2 * 50 = 100.
                    return new Size(relayW, relayH);
                }
                // Image sizing needs non-empty ImageData and a decoded image with a positive pixel
                // width. Otherwise the code falls through to the pin-diagram and type cases below.
                if (tpl != null && tpl.ImageData != null && tpl.ImageData.Length > 0)
                {
                    var img = GetTemplateImage(tpl.Id, tpl.ImageData);
                    if (img != null && img.PixelWidth > 0)
                    {
                        // A DisplayWidth below 1 is raised to 1 before scaling, and the height
                        // follows the pixel aspect ratio. Example: DisplayWidth 40, scale 1.5 and
                        // a 200×100 image give w 60 and h 30.
                        double w = Math.Max(1, tpl.DisplayWidth) * scale;
                        double h = w * ((double)img.PixelHeight / img.PixelWidth);
                        // OriginX and OriginY are pixel positions turned into fractions of the
                        // image. CreateTemplateBody computes the same values, so the two must
                        // change together or the box and the drawing will drift apart.
                        double originFracX = img.PixelWidth > 0 ? tpl.OriginX / img.PixelWidth : 0.5;
                        double originFracY = img.PixelHeight > 0 ? tpl.OriginY / img.PixelHeight : 0.5;
                        // The full box size: twice the larger share on
                        // either side of the origin, so a box centred on the anchor still covers
                        // the whole image. Example: origin at 25% of a 40-wide image gives 2 *
                        // 0.75 * 40 = 60.
                        double boxW = 2 * Math.Max(originFracX, 1.0 - originFracX) * w;
                        double boxH = 2 * Math.Max(originFracY, 1.0 - originFracY) * h;
                        return new Size(boxW, boxH);
                    }
                }
            }

            // Here the size depends only on TryGetPinDiagramInfo succeeding; the view image is not
            // loaded. relativeX and relativeY become the width and height after scaling.
            if (TryGetPinDiagramInfo(symbol, out string? viewName, out double relativeX, out double relativeY))
            {
                return new Size(relativeX * scale, relativeY * scale);
            }

            // Sizes in the table are unscaled and are multiplied by scale at the end. CustomBlock
            // returns straight away because GetCustomBlockSize applies the scale itself.
            switch (symbol.Type)
            {
                case SymbolType.Resistor:
                case SymbolType.Inductor:
                case SymbolType.Fuse:
                    length = 70;
                    height = 30;
                    break;
                case SymbolType.Capacitor:
                    length = 70;
                    height = 36;
                    break;
                case SymbolType.Diode:
                case SymbolType.LED:
                    length = 70;
                    height = 30;
                    break;
                case SymbolType.Ground:
                    length = 30;
                    height = 30;
                    break;
                case SymbolType.Power:
                    length = 26;
                    height = 30;
                    break;
                case SymbolType.Battery:
                    length = 70;
                    height = 40;
                    break;
                case SymbolType.TransistorNPN:
                case SymbolType.TransistorPNP:
                    length = 70;
                    height = 50;
                    break;
                case SymbolType.MOSFET:
                    length = 70;
                    height = 50;
                    break;
                case SymbolType.Switch:
                case SymbolType.Pushbutton:
                    length = 70;
                    height = 30;
                    break;
                case SymbolType.Relay:
                    length = 80;
                    height = 60;
                    break;
                case SymbolType.Motor:
                case SymbolType.Solenoid:
                    length = 50;
                    height = 50;
                    break;
                case SymbolType.Connector:
                    length = 60;
                    // Connector height allows 20 per pin plus one extra spacing, with a minimum of
                    // 40. Four pins give 100; one pin gives 40.
                    height = System.Math.Max(40, (symbol.Pins.Count + 1) * 20);
                    break;
                case SymbolType.Splice:
                case SymbolType.Junction:
                    length = 30;
                    height = 30;
                    break;
                case SymbolType.TestPoint:
                    length = 20;
                    height = 30;
                    break;
                case SymbolType.RingTerminal:
                    length = 64;
                    height = 46;
                    break;
                case SymbolType.LooseEnd:
                    length = 36;
                    height = 14;
                    break;
                case SymbolType.CustomBlock:
                    return GetCustomBlockSize(symbol);
                // Types not listed fall back to 60 by 40.
                default:
                    length = 60;
                    height = 40;
                    break;
            }

            return new Size(length * scale, height * scale);
        }

        /// <summary>
        /// An imported artwork's own size, scaled, takes priority. Without artwork, the block grows
        /// to fit the pins counted on each side.
        /// </summary>
        private Size GetCustomBlockSize(SymbolInstance symbol)
        {
            double scale = symbol.SymbolScale;
            var artwork = symbol.ImportedArtwork;
            if (artwork != null)
            {
                double w = artwork.Size.Width * scale;
                double h = artwork.Size.Height * scale;
                return new Size(w, h);
            }

            double pinSpacing = 20;
            double defaultLength = 60;
            double defaultHeight = 40;

            int leftPins = 0, rightPins = 0, topPins = 0, bottomPins = 0;
            foreach (var pin in symbol.Pins)
            {
                // Pins with any orientation other than the four listed are not counted.
                switch (pin.Orientation)
                {
                    case PinOrientation.Left: leftPins++; break;
                    case PinOrientation.Right: rightPins++; break;
                    case PinOrientation.Top: topPins++; break;
                    case PinOrientation.Bottom: bottomPins++; break;
                }
            }

            int maxHorPins = System.Math.Max(leftPins, rightPins);
            int maxVertPins = System.Math.Max(topPins, bottomPins);

            // Length follows the busier of the top and bottom sides, and height the busier of left
            // and right. Example: 3 left, 5 right and no top or bottom pins give a height of
            // max(40, 6*20) = 120 and a length of 60; at scale 2 that becomes 120 by 240.
            double calcLength = System.Math.Max(defaultLength, (maxVertPins + 1) * pinSpacing);
            double calcHeight = System.Math.Max(defaultHeight, (maxHorPins + 1) * pinSpacing);

            return new Size(calcLength * scale, calcHeight * scale);
        }

        /// <summary>
        /// Draws a library template so that its anchor sits at (0,0). A relay recipe is drawn by
        /// RelayRenderer; otherwise the template image is placed inside a Canvas.
        /// </summary>
        private UIElement CreateTemplateBody(SymbolTemplate tpl, double scale, bool isFlipped)
        {
            if (tpl.RelayRecipe is RelayRecipe recipe)
            {
                RelayRenderer.Layout layout = RelayRenderer.Build(recipe, scale);
                if (!isFlipped) return layout.Body;
                // An unflipped relay body is returned directly. A flipped one is wrapped in a
                // Canvas and mirrored horizontally about its own centre, since
                // RenderTransformOrigin (0.5, 0.5) is relative to the element.
                var flipWrap = new Canvas();
                flipWrap.Children.Add(layout.Body);
                layout.Body.RenderTransform = new ScaleTransform(-1.0, 1.0);
                layout.Body.RenderTransformOrigin = new Point(0.5, 0.5);
                return flipWrap;
            }

            Canvas wrap = new Canvas();
            var image = GetTemplateImage(tpl.Id, tpl.ImageData);
            // If the image cannot be loaded, an empty Canvas is returned, so callers always get an
            // element.
            if (image == null) return wrap;

            double w = Math.Max(1, tpl.DisplayWidth) * scale;
            double h = w * ((double)image.PixelHeight / image.PixelWidth);
            double originFracX = image.PixelWidth > 0 ? tpl.OriginX / image.PixelWidth : 0.5;
            double originFracY = image.PixelHeight > 0 ? tpl.OriginY / image.PixelHeight : 0.5;

            // Negative offsets place the template's origin pixel at (0,0). Example: w 60 and
            // originFracX 0.25 put the image's left edge at -15.
            double offX = -originFracX * w;
            double offY = -originFracY * h;

            // Rotations of 0.01 degrees or less are ignored. The group rotates first and then
            // mirrors, both about the origin point set below, so the image turns around the anchor
            // rather than its corner.
            var tg = new TransformGroup();
            if (Math.Abs(tpl.Rotation) > 0.01)
                tg.Children.Add(new RotateTransform(tpl.Rotation));
            if (isFlipped)
                tg.Children.Add(new ScaleTransform(-1.0, 1.0));

            var imgEl = new CanvasImage
            {
                Source = image,
                Width = w,
                Height = h,
            };
            // The transform is attached only when it has something in it.
            if (tg.Children.Count > 0)
            {
                imgEl.RenderTransformOrigin = new Point(originFracX, originFracY);
                imgEl.RenderTransform = tg;
            }
            Canvas.SetLeft(imgEl, offX);
            Canvas.SetTop(imgEl, offY);
            wrap.Children.Add(imgEl);
            return wrap;
        }

        /// <summary>
        /// Chooses the drawing in the same order GetSymbolSize uses. A template with a relay recipe
        /// or non-empty image data always wins, even if its image later fails to load; in that case
        /// CreateTemplateBody returns an empty Canvas instead of falling back.
        /// </summary>
        private UIElement CreateSymbolBody(SymbolInstance symbol)
        {
            double scale = symbol.SymbolScale;

            if (symbol.TemplateId.HasValue)
            {
                var tpl = IxdeLor.Services.ConnectorLibraryService.Instance.GetSymbolTemplate(symbol.TemplateId.Value);
                if (tpl != null && (tpl.RelayRecipe != null || (tpl.ImageData != null && tpl.ImageData.Length > 0)))
                {
                    return CreateTemplateBody(tpl, scale, symbol.IsFlipped);
                }
            }

            if (TryGetPinDiagramInfo(symbol, out string? viewName, out double relativeX, out double relativeY))
            {
                // The connector is looked up by ConnectorId in the library. A missing id,
                // connector or view image drops through to the type switch.
                var connector = symbol.ConnectorId.HasValue
                    ? IxdeLor.Services.ConnectorLibraryService.Instance.Connectors.FirstOrDefault(c => c.Id == symbol.ConnectorId.Value)
                    : null;
                var image = connector != null ? GetConnectorViewImage(connector, viewName!) : null;
                if (image != null)
                {
                    return CreatePinDiagramBody(image, relativeX, relativeY, scale, symbol.IsFlipped);
                }
            }

            switch (symbol.Type)
            {
                case SymbolType.Resistor:
                    return CreateResistorBody(scale);
                case SymbolType.Capacitor:
                    return CreateCapacitorBody(scale);
                case SymbolType.Inductor:
                    return CreateInductorBody(scale);
                case SymbolType.Fuse:
                    return CreateFuseBody(scale);
                case SymbolType.Diode:
                case SymbolType.LED:
                    return CreateDiodeBody(scale, symbol.Type == SymbolType.LED);
                case SymbolType.Ground:
                    return CreateGroundBody(scale);
                case SymbolType.Power:
                    return CreatePowerBody(scale);
                case SymbolType.Battery:
                    return CreateBatteryBody(scale);
                case SymbolType.TransistorNPN:
                    // true selects the NPN drawing, false the PNP one.
                    return CreateTransistorBody(scale, true);
                case SymbolType.TransistorPNP:
                    return CreateTransistorBody(scale, false);
                case SymbolType.MOSFET:
                    return CreateMOSFETBody(scale);
                case SymbolType.Switch:
                    return CreateSwitchBody(scale);
                case SymbolType.Pushbutton:
                    return CreatePushbuttonBody(scale);
                case SymbolType.Relay:
                    return CreateRelayBody(scale, symbol.RelayVariant);
                case SymbolType.Motor:
                    return CreateMotorBody(scale);
                case SymbolType.Solenoid:
                    return CreateSolenoidBody(scale);
                case SymbolType.Connector:
                    return CreateConnectorBody(symbol, scale);
                case SymbolType.Splice:
                case SymbolType.Junction:
                    return CreateSpliceSymbolBody(scale);
                case SymbolType.TestPoint:
                    return CreateTestPointBody(scale);
                case SymbolType.RingTerminal:
                    return CreateRingTerminalBody(scale, symbol.RingTerminalStyle, symbol.IsFlipped);
                case SymbolType.LooseEnd:
                    // A loose end that the KiCad importer treats as a route node gets an empty
                    // Canvas, so it draws nothing.
                    return IxdeLor.Services.KiCadSchematicImporter.IsRouteNode(symbol) ? new Canvas() : CreateLooseEndBody(scale);
                case SymbolType.CustomBlock:
                    return CreateCustomBlockBody(symbol, scale);
                default:
                    return CreateDefaultBody(scale);
            }
        }

        /// <summary>
        /// Draws a zigzag between leads ending at ±30s, with peaks at ±8s. Coordinates are
        /// formatted with the invariant culture so the decimal separator stays '.' for
        /// Geometry.Parse even under cultures that use commas.
        /// </summary>
        private UIElement CreateResistorBody(double s)
        {
            var path = new System.Windows.Shapes.Path();
            path.Stroke = Brushes.Black;
            path.StrokeThickness = 2;
            path.Data = Geometry.Parse(FormattableString.Invariant($"M {-30 * s},0 L {-20 * s},0 L {-15 * s},{-8 * s} L {-5 * s},{8 * s} L {5 * s},{-8 * s} L {15 * s},{8 * s} L {20 * s},0 L {30 * s},0"));
            return path;
        }

        /// <summary>
        /// Draws two plates 30s tall at x = ±5s, with leads running out to ±30s.
        /// </summary>
        private UIElement CreateCapacitorBody(double s)
        {
            var canvas = new Canvas();
            canvas.Children.Add(new System.Windows.Shapes.Line { X1 = -30 * s, Y1 = 0, X2 = -5 * s, Y2 = 0, Stroke = Brushes.Black, StrokeThickness = 2 });
            canvas.Children.Add(new System.Windows.Shapes.Line { X1 = -5 * s, Y1 = -15 * s, X2 = -5 * s, Y2 = 15 * s, Stroke = Brushes.Black, StrokeThickness = 2 });
            canvas.Children.Add(new System.Windows.Shapes.Line { X1 = 5 * s, Y1 = -15 * s, X2 = 5 * s, Y2 = 15 * s, Stroke = Brushes.Black, StrokeThickness = 2 });
            canvas.Children.Add(new System.Windows.Shapes.Line { X1 = 5 * s, Y1 = 0, X2 = 30 * s, Y2 = 0, Stroke = Brushes.Black, StrokeThickness = 2 });
            return canvas;
        }

        /// <summary>
        /// Draws four semicircular arcs of radius 5s covering -20s to 20s, with straight leads on
        /// either side. Each arc ends 10s from where it started.
        /// </summary>
        private UIElement CreateInductorBody(double s)
        {
            var path = new System.Windows.Shapes.Path();
            path.Stroke = Brushes.Black;
            path.StrokeThickness = 2;
            path.Fill = Brushes.Transparent;
            path.Data = Geometry.Parse(FormattableString.Invariant($"M {-30 * s},0 L {-20 * s},0 A {5 * s},{5 * s} 0 0 1 {-10 * s},0 A {5 * s},{5 * s} 0 0 1 0,0 A {5 * s},{5 * s} 0 0 1 {10 * s},0 A {5 * s},{5 * s} 0 0 1 {20 * s},0 L {30 * s},0"));
            return path;
        }

        /// <summary>
        /// A white-filled 30s by 10s box is centred on the origin by offsetting it half its size.
        /// The box is added before the S-curve, so the curve draws on top of the white fill.
        /// </summary>
        private UIElement CreateFuseBody(double s)
        {
            var canvas = new Canvas();
            var rect = new System.Windows.Shapes.Rectangle { Width = 30 * s, Height = 10 * s, Stroke = Brushes.Black, StrokeThickness = 2, Fill = Brushes.White };
            Canvas.SetLeft(rect, -15 * s);
            Canvas.SetTop(rect, -5 * s);
            canvas.Children.Add(rect);
            canvas.Children.Add(new System.Windows.Shapes.Line { X1 = -30 * s, Y1 = 0, X2 = -15 * s, Y2 = 0, Stroke = Brushes.Black, StrokeThickness = 2 });
            canvas.Children.Add(new System.Windows.Shapes.Line { X1 = 15 * s, Y1 = 0, X2 = 30 * s, Y2 = 0, Stroke = Brushes.Black, StrokeThickness = 2 });
            var path = new System.Windows.Shapes.Path();
            path.Stroke = Brushes.Black;
            path.StrokeThickness = 1.5;
            path.Data = Geometry.Parse(FormattableString.Invariant($"M {-10 * s},0 C {-5 * s},{-4 * s} {5 * s},{4 * s} {10 * s},0"));
            canvas.Children.Add(path);
            return canvas;
        }

        /// <summary>
        /// Draws a triangle from x = -10s pointing to a tip at (10s, 0), with a bar through the tip
        /// and leads out to ±30s. For an LED, two short diagonal strokes are added above the bar.
        /// </summary>
        private UIElement CreateDiodeBody(double s, bool isLED = false)
        {
            var canvas = new Canvas();
            var tri = new System.Windows.Shapes.Polygon { Points = new PointCollection { new Point(-10 * s, -12 * s), new Point(-10 * s, 12 * s), new Point(10 * s, 0) }, Stroke = Brushes.Black, StrokeThickness = 2, Fill = Brushes.Transparent };
            canvas.Children.Add(tri);
            canvas.Children.Add(new System.Windows.Shapes.Line { X1 = 10 * s, Y1 = -12 * s, X2 = 10 * s, Y2 = 12 * s, Stroke = Brushes.Black, StrokeThickness = 2 });
            canvas.Children.Add(new System.Windows.Shapes.Line { X1 = -30 * s, Y1 = 0, X2 = -10 * s, Y2 = 0, Stroke = Brushes.Black, StrokeThickness = 2 });
            canvas.Children.Add(new System.Windows.Shapes.Line { X1 = 10 * s, Y1 = 0, X2 = 30 * s, Y2 = 0, Stroke = Brushes.Black, StrokeThickness = 2 });
            if (isLED)
            {
                canvas.Children.Add(new System.Windows.Shapes.Line { X1 = 3 * s, Y1 = -14 * s, X2 = 8 * s, Y2 = -20 * s, Stroke = Brushes.Black, StrokeThickness = 1 });
                canvas.Children.Add(new System.Windows.Shapes.Line { X1 = 8 * s, Y1 = -14 * s, X2 = 13 * s, Y2 = -20 * s, Stroke = Brushes.Black, StrokeThickness = 1 });
            }
            return canvas;
        }
    }
}
