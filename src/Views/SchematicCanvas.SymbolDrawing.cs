/*
 * Renders schematic symbol instances onto the canvas as a rotatable group Canvas centered on each
 * symbol's position. DrawSymbol adds the body, the pin visuals, the labels and a selection outline
 * to that group, then wires mouse and lazy context-menu handlers and optionally draws the
 * connector photo through DrawConnectorImage. Labels for connector-like types go straight into the
 * layer in world coordinates, while other labels sit inside the group with counter-rotation. Label
 * colours come from ComponentLabelBrush, so RefreshComponentLabelHighlightsDirect can recolour
 * existing labels after a selection change without a redraw. Photo drag state lives in shared
 * fields that the photo's MouseDown handler sets and the next draw reads.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using IxdeLor.Models;
using IxdeLor.Services;

namespace IxdeLor.Views;

public partial class SchematicCanvas
{
    #region Symbol Drawing

    /// <summary>
    /// Every step here only adds elements to the layer and removes none, so calling it twice for
    /// the same symbol without clearing the layer leaves two copies of its visuals.
    /// </summary>
    private void DrawSymbol(SymbolInstance symbol)
    {
        // Scale pin coordinates around the symbol center: actual position = half-size + pinOffset × scale
        double scale = symbol.SymbolScale;

        var symbolSize = GetSymbolSize(symbol);

        // Pick the parent layer before creating the group.
        var layer = GetSymbolLayer(symbol);

        var group = new Canvas
        {
            Background = Brushes.Transparent,
            Width = symbolSize.Width,
            Height = symbolSize.Height
        };
        // The group's top-left is the position minus half the size, so symbol.Position is the
        // group's center; e.g. position (100,50) with size 40×20 gives left 80, top 40.
        Canvas.SetLeft(group, symbol.Position.X - symbolSize.Width / 2);
        Canvas.SetTop(group, symbol.Position.Y - symbolSize.Height / 2);

        // Apply rotation to the ENTIRE symbol group (pins + body together).
        bool isTemplate = symbol.CustomProperties.ContainsKey("pinDiagramView");
        if (symbol.Rotation != 0)
        {
            // The relative origin (0.5,0.5) below makes the group turn about its center, i.e.
            // about symbol.Position. A render transform does not change Canvas.Left/Top layout, so
            // labels placed outside the group must account for rotation themselves.
            group.RenderTransform = new RotateTransform(symbol.Rotation);
            group.RenderTransformOrigin = new Point(0.5, 0.5);
        }

        // Draw the schematic body with the appropriate symbol glyph.
        var body = CreateSymbolBody(symbol);
        // The body's top-left lands on the group center, so the body's local origin coincides with
        // symbol.Position.
        Canvas.SetLeft(body, symbolSize.Width / 2);
        Canvas.SetTop(body, symbolSize.Height / 2);
        group.Children.Add(body);

        // Routing junction dots have no pin leads — skip them entirely.
        if (symbol.Type != SymbolType.Splice && symbol.Type != SymbolType.Junction)
        {
            // Route points from the KiCad importer have no physical leads.
            bool hasConnectorImage = KiCadSchematicImporter.IsRouteNode(symbol);

            foreach (var pin in symbol.Pins)
            {
                // For route nodes this breaks on the first pin, so no pin visual is added at all.
                if (hasConnectorImage) break;
                var pinVisual = CreatePinVisual(
                    pin,
                    symbol.Rotation,
                    symbol.Type,
                    symbol.PinStyle,
                    isTemplate,
                    // Only template components pass their symbol along.
                    isTemplate ? symbol : null);
                // Pin offsets are pre-scale units; apply the render scale here.
                Canvas.SetLeft(pinVisual, symbolSize.Width / 2 + pin.Position.X * scale);
                // Pins are offset from the group center; e.g. size 40×20, scale 2 and pin (-10,0)
                // give left 20 − 20 = 0 and top 10.
                Canvas.SetTop(pinVisual, symbolSize.Height / 2 + pin.Position.Y * scale);
                group.Children.Add(pinVisual);
            }
        }

        // Draw labels positioned above, centered on the symbol
        if (symbol.Type == SymbolType.Connector || symbol.Type == SymbolType.CustomBlock || symbol.Type == SymbolType.LooseEnd)
        {
            // Connectors (and their variants): designator at top, then value/function lines below
            double lineHeight = symbol.LabelFontSize + 2;
            // Normalises any rotation, negative or above 360, into 0..359; e.g. -90 gives (-90 +
            // 360) % 360 = 270, and 450 gives 90.
            int rot360 = ((int)Math.Round(symbol.Rotation) % 360 + 360) % 360;
            bool rotated = rot360 == 90 || rot360 == 270;
            // For quarter turns the group's vertical extent on screen is its width, so half the
            // width becomes the center-to-edge distance. Any other angle, such as 45, uses half
            // the height.
            double halfLabelWidth = rotated ? symbolSize.Width / 2 : symbolSize.Height / 2;

            // Designator (top) — e.g. "J1"
            if (!string.IsNullOrEmpty(symbol.Designator))
            {
                var desigBlock = new CanvasText
                {
                    Text = symbol.Designator,
                    FontFamily = FontCache.Get(symbol.LabelFontFamily),
                    FontSize = symbol.LabelFontSize,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = ComponentLabelBrush(symbol, "Designator"),
                    TextAlignment = TextAlignment.Center,
                    Cursor = Cursors.SizeAll,
                    Background = Brushes.Transparent,
                    Tag = new ComponentLabelTag { Symbol = symbol, LabelType = "Designator" }
                };
                // Measuring with unbounded space yields the text's natural size before layout,
                // which is needed to center it horizontally.
                desigBlock.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                var designatorWidth = desigBlock.DesiredSize.Width;
                var designatorHeight = desigBlock.DesiredSize.Height;
                double centeredX = symbol.Position.X + symbol.LabelOffset.X - designatorWidth / 2;
                // Places the text's bottom 4 px above the symbol's top edge; e.g. Y 100,
                // halfLabelWidth 15, offset 0 and height 16 give 100 − 15 − 16 − 4 = 65.
                double labelY = symbol.Position.Y - halfLabelWidth + symbol.LabelOffset.Y - designatorHeight - 4;

                Canvas.SetLeft(desigBlock, centeredX);
                Canvas.SetTop(desigBlock, labelY);
                // These labels are added to the layer before the group itself, so the z-index of 2
                // is what keeps them above the group.
                Panel.SetZIndex(desigBlock, 2);
                layer.Children.Add(desigBlock);
            }

            // Value / Function / Custom text — each its own line
            var valueLines = new List<string>();
            // Value wins when non-empty, otherwise the "partNumber" custom property is used, and
            // if neither exists there is no part-number line.
            string? partNum = !string.IsNullOrEmpty(symbol.Value) ? symbol.Value
                            : symbol.CustomProperties.TryGetValue("partNumber", out var pn) ? pn : null;
            if (!string.IsNullOrEmpty(partNum))
                valueLines.Add(partNum);
            if (!string.IsNullOrEmpty(symbol.FunctionLabel))
                valueLines.Add(symbol.FunctionLabel);
            if (!string.IsNullOrEmpty(symbol.CustomText))
                valueLines.Add(symbol.CustomText);

            if (_showComponentValues && valueLines.Count > 0)
            {
                // All lines share ValueOffset and are stacked lineHeight apart, so with font size
                // 10 the third line (i = 2) sits 24 px below the first.
                for (int i = 0; i < valueLines.Count; i++)
                {
                    var valueBlock = new CanvasText
                    {
                        Text = valueLines[i],
                        FontFamily = FontCache.Get(symbol.LabelFontFamily),
                        FontSize = symbol.LabelFontSize,
                        Foreground = ComponentLabelBrush(symbol, "Value"),
                        TextAlignment = TextAlignment.Center,
                        Cursor = Cursors.SizeAll,
                        Tag = new ComponentLabelTag { Symbol = symbol, LabelType = "Value" }
                    };
                    valueBlock.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    double valueWidth = valueBlock.DesiredSize.Width;
                    double valueX = symbol.Position.X + symbol.ValueOffset.X - valueWidth / 2;
                    // The first line's top is 4 px below the symbol's bottom edge, mirroring the
                    // designator gap above.
                    double valueY = symbol.Position.Y + halfLabelWidth + symbol.ValueOffset.Y + 4 + (i * lineHeight);

                    Canvas.SetLeft(valueBlock, valueX);
                    Canvas.SetTop(valueBlock, valueY);
                    Panel.SetZIndex(valueBlock, 2);
                    layer.Children.Add(valueBlock);
                }
            }

            // Manufacturer — rendered as its own independently-draggable block.
            if (symbol.ShowManufacturer && !string.IsNullOrEmpty(symbol.Manufacturer))
            {
                var mfgBlock = new CanvasText
                {
                    Text = symbol.Manufacturer,
                    FontFamily = FontCache.Get(symbol.LabelFontFamily),
                    FontSize = symbol.LabelFontSize,
                    Foreground = ComponentLabelBrush(symbol, "Manufacturer"),
                    TextAlignment = TextAlignment.Center,
                    Cursor = Cursors.SizeAll,
                    Tag = new ComponentLabelTag { Symbol = symbol, LabelType = "Manufacturer" }
                };
                mfgBlock.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                double mfgWidth = mfgBlock.DesiredSize.Width;
                // Uses its own offset from ManufacturerLabelOffset() rather than ValueOffset, so
                // it can be dragged independently of the value lines.
                var mfgOffset = symbol.ManufacturerLabelOffset();
                double mfgX = symbol.Position.X + mfgOffset.X - mfgWidth / 2;
                double mfgY = symbol.Position.Y + halfLabelWidth + mfgOffset.Y + 4;

                Canvas.SetLeft(mfgBlock, mfgX);
                Canvas.SetTop(mfgBlock, mfgY);
                Panel.SetZIndex(mfgBlock, 2);
                layer.Children.Add(mfgBlock);
            }

            // Notes — shown as wrapped italic text inside a bordered block.
            if (symbol.ShowNotes &&
                symbol.CustomProperties.TryGetValue("notes", out var rawNotes) &&
                !string.IsNullOrEmpty(rawNotes))
            {
                // The tag sits on the Border, not the inner text, so the whole block is the drag
                // and hit target.
                var noteBorder = new Border
                {
                    BorderBrush = GetCachedBrush(0x99, 0x99, 0x99),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(6, 3, 6, 3),
                    Background = GetCachedBrush(0x10, 0, 0, 0),
                    Cursor = Cursors.SizeAll,
                    Tag = new ComponentLabelTag { Symbol = symbol, LabelType = "Notes" }
                };
                var noteText = new CanvasText
                {
                    Text = rawNotes,
                    FontSize = symbol.LabelFontSize - 1,
                    FontFamily = FontCache.Get(symbol.LabelFontFamily),
                    Foreground = GetCachedBrush(0x55, 0x55, 0x55),
                    FontStyle = FontStyles.Italic,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 200
                };
                noteBorder.Child = noteText;
                // The measured border width includes the padding and the 1 px border, and the text
                // wraps at 200 px, so the block never exceeds that width plus about 14 px.
                noteBorder.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                double noteWidth = noteBorder.DesiredSize.Width;
                double noteX = symbol.Position.X + symbol.NotesOffset.X - noteWidth / 2;
                double noteY = symbol.Position.Y + halfLabelWidth + symbol.NotesOffset.Y + 4;
                Canvas.SetLeft(noteBorder, noteX);
                Canvas.SetTop(noteBorder, noteY);
                Panel.SetZIndex(noteBorder, 2);
                layer.Children.Add(noteBorder);
            }
        }
        else
        {
            // Non-connector components — labels live inside the symbol group, offset by
            // LabelOffset, with rotation compensation so text always reads left-to-right.
            var label = new CanvasText
            {
                Text = symbol.Designator,
                FontFamily = FontCache.Get(symbol.LabelFontFamily),
                FontSize = symbol.LabelFontSize,
                FontWeight = FontWeights.SemiBold,
                Foreground = ComponentLabelBrush(symbol, "Designator"),
                Cursor = Cursors.SizeAll,
                Tag = new ComponentLabelTag { Symbol = symbol, LabelType = "Designator" }
            };

            // Rotating the label by the negative angle about its own center cancels the group
            // rotation, so it stays upright while its position is still given in the group's
            // unrotated coordinates.
            if (symbol.Rotation != 0)
            {
                label.RenderTransform = new RotateTransform(-symbol.Rotation);
                label.RenderTransformOrigin = new Point(0.5, 0.5);
            }

            // Pure text width — used to center the block on the symbol.
            label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double desigWidth = label.DesiredSize.Width;

            if (symbol.Type == SymbolType.Ground || symbol.Type == SymbolType.Power ||
                symbol.Type == SymbolType.Splice || symbol.Type == SymbolType.Junction)
            {
                // Ground/Power: below the symbol (pins at top).
                Canvas.SetLeft(label, symbolSize.Width / 2 + symbol.LabelOffset.X - desigWidth / 2);
                // Group coordinates put this 2 px below the group's bottom edge, plus
                // LabelOffset.Y.
                Canvas.SetTop(label, symbolSize.Height + symbol.LabelOffset.Y + 2);
            }
            else
            {
                // Resistors, capacitors, fuses, LEDs, etc.: designator above the symbol.
                Canvas.SetLeft(label, symbolSize.Width / 2 + symbol.LabelOffset.X - desigWidth / 2);
                // With a zero offset the label's top is 18 px above the group's top edge, whatever
                // the font size.
                Canvas.SetTop(label, symbol.LabelOffset.Y - 18);
            }

            group.Children.Add(label);

            if (_showComponentValues && !string.IsNullOrEmpty(symbol.Value))
            {
                // Only reached when Value is non-empty; unlike the connector branch, there is no
                // "partNumber" fallback here.
                var valueText = FormatValueLabel(symbol);
                var valueLabel = new CanvasText
                {
                    Text = valueText,
                    FontFamily = FontCache.Get(symbol.LabelFontFamily),
                    FontSize = symbol.LabelFontSize - 1,
                    Foreground = ComponentLabelBrush(symbol, "Value"),
                    Cursor = Cursors.SizeAll,
                    Tag = new ComponentLabelTag { Symbol = symbol, LabelType = "Value" }
                };

                if (symbol.Rotation != 0)
                {
                    valueLabel.RenderTransform = new RotateTransform(-symbol.Rotation);
                    valueLabel.RenderTransformOrigin = new Point(0.5, 0.5);
                }

                valueLabel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                double valWidth = valueLabel.DesiredSize.Width;

                Canvas.SetLeft(valueLabel, symbolSize.Width / 2 + symbol.ValueOffset.X - valWidth / 2);
                // The two half-heights add up to the full height, so the value's top is 4 px below
                // the group's bottom edge plus ValueOffset.Y.
                Canvas.SetTop(valueLabel, symbolSize.Height / 2 + symbol.ValueOffset.Y + symbolSize.Height / 2 + 4);

                group.Children.Add(valueLabel);
            }
        }

        // Selection highlight (scale-aware for the dashed outline)
        bool isSelected = _viewModel?.SelectedSymbol?.Id == symbol.Id || (_viewModel?.SelectedSymbolIds.Contains(symbol.Id) ?? false);
        if (isSelected)
        {
            // The default outline is in group coordinates, 3 px outside each edge, so it rotates
            // with the symbol.
            var hlBounds = new Rect(-3, -3, symbolSize.Width + 6, symbolSize.Height + 6);
            if (symbol.TemplateId != null)
            {
                var hlTmpl =
                    IxdeLor.Services.ConnectorLibraryService.Instance
                        .GetSymbolTemplate(symbol.TemplateId.Value);
                // Templates that have image data and no relay recipe get an outline fitted to the
                // drawn image instead of the group bounds.
                if (hlTmpl != null && hlTmpl.RelayRecipe == null
                    && hlTmpl.ImageData != null && hlTmpl.ImageData.Length > 0)
                {
                    var hlImg = GetTemplateImage(hlTmpl.Id, hlTmpl.ImageData);
                    // A positive pixel width also guards the aspect-ratio division below.
                    if (hlImg != null && hlImg.PixelWidth > 0)
                    {
                        // Width is the display width (at least 1) times the scale, and height
                        // keeps the pixel aspect; e.g. display width 50 at scale 2 gives 100, and
                        // a 200×100 px image gives height 50.
                        double imgW = Math.Max(1, hlTmpl.DisplayWidth) * scale;
                        double imgH = imgW * ((double)hlImg.PixelHeight / hlImg.PixelWidth);
                        double ox = hlTmpl.OriginX / hlImg.PixelWidth;
                        double oy = hlTmpl.OriginY / hlImg.PixelHeight;
                        // The template origin is placed on the group center, so a flipped symbol
                        // mirrors the horizontal origin (1 − ox) to match the mirrored image.
                        var geometricOx = symbol.IsFlipped ? (1 - ox) : ox;
                        hlBounds = new Rect(
                            symbolSize.Width / 2 - geometricOx * imgW - 3,
                            symbolSize.Height / 2 - oy * imgH - 3,
                            imgW + 6, imgH + 6);
                    }
                }
            }
            var highlight = new Rectangle
            {
                Width = hlBounds.Width,
                Height = hlBounds.Height,
                Stroke = GetCachedBrush(0x5B, 0x9B, 0xD5),
                StrokeThickness = 2,
                StrokeDashArray = new DoubleCollection { 3, 2 },
                Fill = Brushes.Transparent
            };
            Canvas.SetLeft(highlight, hlBounds.X);
            Canvas.SetTop(highlight, hlBounds.Y);
            group.Children.Add(highlight);
        }

        // The tag lets Symbol_MouseDown find the symbol model, and the context menu is built only
        // when first needed.
        group.Tag = symbol;
        group.MouseDown += Symbol_MouseDown;
        AttachLazyContextMenu(group, () => CreateSymbolContextMenu(symbol));
        layer.Children.Add(group);

        // Connector photo, drawn into the same layer as the symbol.
        if (symbol.ShowConnectorImage && symbol.ConnectorId.HasValue)
        {
            // Drawn after the group, but DrawConnectorImage gives the photo z-index -1 so it still
            // renders beneath.
            DrawConnectorImage(symbol);
        }
    }

    /// <summary>Draws a symbol's connector photo into the symbol's layer, beneath
    /// the other content, with a dashed highlight while it is selected or dragged.</summary>
    private void DrawConnectorImage(SymbolInstance symbol)
    {
        // Guards against a direct call for a symbol without a connector.
        if (symbol.ConnectorId == null) return;

        var canvasLayer = GetSymbolLayer(symbol);
        var library = IxdeLor.Services.ConnectorLibraryService.Instance;
        // Check project-embedded connectors first, then global library.
        var activeProject = IxdeLor.Services.ProjectImageLibraryService.ActiveProject;
        // A project-embedded connector with the same Id takes precedence over the global one, and
        // with no active project only the global library is searched.
        var connector = activeProject?.Connectors
            .FirstOrDefault(c => c.Id == symbol.ConnectorId.Value)
            ?? library.Connectors.FirstOrDefault(c => c.Id == symbol.ConnectorId.Value);
        if (connector == null) return;

        var image = connector.GetImage(symbol.ConnectorImageViewType);
        // Nothing is drawn when the connector lacks an image for the chosen view type.
        if (image == null) return;

        // Use live drag offset while dragging, committed offset otherwise.
        var imgOffset = symbol.ConnectorImageOffset;
        // During a drag the offset is the original plus the mouse delta since the drag started,
        // and the model is not written here; e.g. start (100,100), mouse (130,90) and original
        // (5,5) give (35,-5).
        if (_isDraggingConnectorImage && _connectorImageDragSymbol?.Id == symbol.Id)
        {
            var mPos = Mouse.GetPosition(DrawingCanvas);
            double dx = mPos.X - _connectorImageDragStart.X;
            double dy = mPos.Y - _connectorImageDragStart.Y;
            imgOffset = new Point2D(
                _connectorImageOriginalOffset.X + dx,
                _connectorImageOriginalOffset.Y + dy);
        }

        // The photo bounds drive both rendering and hit-testing.
        var imgRect = ConnectorPhotoBounds(symbol, imgOffset);
        // Empty bounds mean there is nothing to draw or hit-test, so the photo is skipped.
        if (imgRect.IsEmpty) return;
        double imgW = imgRect.Width;
        double imgH = imgRect.Height;
        double centerX = imgRect.X + imgW / 2;
        double centerY = imgRect.Y + imgH / 2;

        var imgElement = new CanvasImage
        {
            Source = image,
            Width = imgW,
            Height = imgH,
            Opacity = 0.9,
            Tag = ("ConnectorImage", symbol),
        };
        // Keep the photo beneath the other children of the layer.
        Panel.SetZIndex(imgElement, -1);
        // Center minus half-size places the element back at the bounds' top-left.
        Canvas.SetLeft(imgElement, centerX - imgW / 2);
        Canvas.SetTop(imgElement, centerY - imgH / 2);
        imgElement.MouseDown += (s, e) =>
        {
            // Only the Select tool with the left button starts a drag. The handler records the
            // drag state in shared fields and captures the mouse on DrawingCanvas, so later moves
            // arrive even when the pointer leaves the photo.
            if (_currentTool == "Select" && e.LeftButton == MouseButtonState.Pressed)
            {
                _isDraggingConnectorImage = true;
                _connectorImageDragSymbol = symbol;
                _connectorImageDragStart = e.GetPosition(DrawingCanvas);
                _connectorImageOriginalOffset = symbol.ConnectorImageOffset;
                _dragConnectorImageElement = s as FrameworkElement;
                _lastConnectorImageDragPos = _connectorImageDragStart;
                DrawingCanvas.CaptureMouse();
                // Marking the event handled stops it from also reaching the symbol and canvas
                // mouse handlers.
                e.Handled = true;
            }
        };
        AttachLazyContextMenu(imgElement, () => CreateConnectorImageContextMenu(symbol));

        // Selection/drag highlight: a 2 px dashed blue border (5 px dash, 3 px gap).
        // IsHitTestVisible is false so the border never intercepts drag input.
        bool isDragging = _isDraggingConnectorImage && _connectorImageDragSymbol?.Id == symbol.Id;
        // Highlighted while this photo is being dragged, while it is the single selected photo, or
        // while it is part of the multi-selection.
        if (isDragging || _selectedConnectorImageSymbolId == symbol.Id || _selectedConnectorImageSymbolIds.Contains(symbol.Id))
        {
            const double BorderThickness = 2.0;
            const double DashArray = 5.0;
            const double DashGap = 3.0;
            var brush = GetCachedBrush(0x5B, 0x9B, 0xD5);

            var border = new Rectangle
            {
                Width = imgW + BorderThickness * 2,
                Height = imgH + BorderThickness * 2,
                Stroke = brush,
                StrokeThickness = BorderThickness,
                StrokeDashArray = new DoubleCollection { DashArray, DashGap },
                Fill = Brushes.Transparent,
                IsHitTestVisible = false,
            };
            // The rectangle is 2 px larger on each side, so the stroke encloses the photo instead
            // of covering its edge.
            Canvas.SetLeft(border, centerX - imgW / 2 - BorderThickness);
            Canvas.SetTop(border, centerY - imgH / 2 - BorderThickness);
            // Each highlight is recorded with the layer that holds it.
            _connImgSelVisuals.Add((canvasLayer, border));
            if (isDragging)
                _dragConnectorImageHighlight = border;
            canvasLayer.Children.Add(border);

            // Resize handles for the single selected photo, hidden while dragging.
            if (_selectedConnectorImageSymbolId == symbol.Id && !_isDraggingConnectorImage)
                DrawConnectorImageResizeHandles(symbol, centerX, centerY, imgW, imgH);
        }

        // Added after the border, but the photo's z-index of -1 still keeps it below the border.
        canvasLayer.Children.Add(imgElement);
        // A redraw during a drag replaces the element, so the stored reference is pointed at the
        // new one.
        if (isDragging)
            _dragConnectorImageElement = imgElement;
    }

    /// <summary>Brush for a component label: highlighted when the label is selected.</summary>
    private Brush ComponentLabelBrush(SymbolInstance symbol, string kind)
    {
        // Selection is keyed by the symbol Id plus the label kind, so e.g. a symbol's Designator
        // can be highlighted while its Value is not.
        bool selected = _selectedComponentLabels.Contains((symbol.Id, kind));
        return selected ? GetCachedBrush(0x1E, 0x6B, 0xF2) : Brushes.Black;
    }

    /// <summary>
    /// Refreshes label foreground brushes by walking existing children — no full re-render.
    /// </summary>
    private void RefreshComponentLabelHighlightsDirect()
    {
        // Searches only two levels: tagged text directly in a layer (connector labels) and tagged
        // text one level down inside a symbol group (other labels). Text nested deeper, such as
        // the notes inside their Border, is not recoloured.
        foreach (var child in SymbolLayerChildren())
        {
            if (child is TextBlock tb && tb.Tag is ComponentLabelTag tag)
                tb.Foreground = ComponentLabelBrush(tag.Symbol, tag.LabelType);
            else if (child is Canvas canvas)
            {
                // Labels of non-connector components live inside the symbol group
                foreach (var inner in canvas.Children)
                {
                    if (inner is TextBlock itb && itb.Tag is ComponentLabelTag itag)
                        itb.Foreground = ComponentLabelBrush(itag.Symbol, itag.LabelType);
                }
            }
        }
    }
    #endregion
}
