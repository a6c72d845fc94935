/*
 * Renders two kinds of branch label and the formboard pictures onto AnnotationsLayer, and drives
 * picture resize handles. Each item becomes a Canvas container whose Tag holds its model object,
 * so the shared mouse, hover and lazily built context-menu handlers can find what was hit. A label
 * attached to a wire is seated by projecting its stored path position onto the visible merged
 * path, or else onto the wire's own path. Attribute label font edits go through the view model's
 * undo manager, and every apply ends in a full canvas refresh. A picture's resize starts at a
 * handle's mouse-down, which records the starting size, position and pointer. RefreshResizingImage
 * then updates the existing container in place instead of redrawing the canvas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Media.Imaging;
using IxdeLor.Models;
using IxdeLor.Services;
using UndoAction = IxdeLor.Services.UndoAction;
using IxdeLor.ViewModels;

namespace IxdeLor.Views;

/// <summary>
/// Interaction logic for FormboardCanvas.xaml
/// </summary>
public partial class FormboardCanvas : UserControl
{
    /// <summary>
    /// Seats a designator chip at its default spot, shifted by the label's stored badge offset.
    /// </summary>
    private static void PlaceLabelDesignatorChip(Border chip, BranchLabel label, double defaultLeft, double defaultTop)
    {
        // A label without a stored offset sits exactly at its default spot. For example, a default
        // of (10, -20) with an offset of (3, 4) puts the chip at (13, -16).
        Size2D offset = label.BadgeOffset ?? new Size2D(0, 0);
        Canvas.SetLeft(chip, defaultLeft + offset.Width);
        Canvas.SetTop(chip, defaultTop + offset.Height);
    }

    /// <summary>
    /// Call after direct label edits that change rendering metrics (font size) so a
    /// selected label regenerates its handles on the fresh visual.
    /// </summary>
    private void MarkLabelsChanged()
    {
        // Only the unsaved flag depends on a view model; the canvas is refreshed either way.
        if (_viewModel != null)
        {
            _viewModel.HasUnsavedChanges = true;
        }

        // A full redraw rebuilds every label visual, so a selected label's handles are regenerated
        // from the new measurements rather than the stale ones.
        RefreshCanvas();
    }

    /// <summary>
    /// Text-border inset clamp so fit-text glyphs never sit flush against a thin border
    /// stroke.
    /// </summary>
    internal static double FitTextMargin(double width, double height) =>
        Math.Min(2.0, Math.Min(width, height) * 0.05);

    /// <summary>
    /// Maps a stored label font weight name to a WPF font weight; unknown names render semi-bold.
    /// </summary>
    private static FontWeight BranchLabelFontWeight(string weight)
    {
        // Names are matched exactly and case-sensitively. "bold", null or any other name falls
        // through to semi-bold.
        return weight switch
        {
            "Bold" => FontWeights.Bold,
            "Regular" => FontWeights.Normal,
            _ => FontWeights.SemiBold
        };
    }

    /// <summary>
    /// Seats a label attached to a wire from its stored path position
    /// (<see cref="BranchLabelAttachment.Placement"/>). When the wire has a visible merged
    /// path, the position is projected onto that path and the label is placed there via
    /// <see cref="PlaceLabelOnBundle"/>; otherwise it is placed on the wire's own path.
    /// A label that is currently being dragged is left alone.
    /// </summary>
    private void SeatAttachedLabel(BranchLabel label)
    {
        // A label under the pointer is skipped so that seating does not pull it away from the drag
        // position.
        if (_viewModel == null || ReferenceEquals(label, _dragTargetData))
            return;

        // A label with no attached wire among the current wires keeps its present position.
        FormboardWire? attachedWire = BranchLabelAttachment.AttachedWire(label, _viewModel.Wires);
        if (attachedWire == null)
            return;

        // Without formboard data the stub length is zero, and the wire's visual points are built
        // with that value.
        double stub = _viewModel.Data?.StubOutLength ?? 0.0;
        List<Point2D> branchPath = attachedWire.GetVisualPoints(stub);

        (Point2D Point, double ArcLength, int Leg)? placement =
            BranchLabelAttachment.Placement(label, branchPath);
        // A null placement means the stored position cannot be resolved on this path, so the label
        // is left as it is.
        if (placement == null)
            return;

        // Use the merged segments captured during a snap, else compute them now.
        List<MergedWireSegment>? mergedSegments = _labelSeatMerged;
        // Merged segments captured during a snap are reused as they are. Otherwise the spline
        // visual paths are ensured before the merge is computed.
        if (mergedSegments == null)
        {
            EnsureSplineVisualPaths();
            mergedSegments = ComputeMergedSegments();
        }

        List<Point2D> visiblePath = GetMergedWireVisualPath(attachedWire, mergedSegments, 20);
        // At least two points are needed to form a leg. A shorter visible path drops through to
        // the single-wire fallback.
        if (visiblePath.Count >= 2)
        {
            (int Leg, Point2D Point, double ArcLength) closest =
                ClosestPointOnPath(visiblePath, placement.Value.Point);

            PlaceLabelOnBundle(label, visiblePath, closest.Leg, closest.Point, null);
            return;
        }

        // Single-wire fallback (no usable merged path).
        PlaceLabelOnBundle(label, branchPath, placement.Value.Leg, placement.Value.Point, null);
    }

    /// <summary>
    /// Renders an attribute-mode label: the resolved <b>value</b> of its wire's attribute
    /// (<see cref="BranchLabelAttribute.ResolveText"/>) on a small chip, with drag,
    /// hover and context-menu handling. Renders NOTHING when the resolved text is blank.
    /// </summary>
    private void DrawAttributeBranchLabel(BranchLabel label)
    {
        // The colour code standard is passed to the resolver along with the wires; the wires may
        // be null when no view model exists.
        string text = BranchLabelAttribute.ResolveText(label, _viewModel?.Wires, ColorCodeStandard);
        if (string.IsNullOrEmpty(text))
            return; // blank resolution (unassigned / orphaned / empty value) — nothing seated

        // A non-positive stored size draws at 10, the same default the font dialog opens with.
        double fontSize = label.FontSize > 0 ? label.FontSize : 10;
        FontWeight fontWeight = BranchLabelFontWeight(label.FontWeight);

        var textVisual = new CanvasText
        {
            Text = text,
            FontSize = fontSize,
            FontFamily = FontCache.Get(label.FontFamily),
            FontWeight = fontWeight,
            Foreground = Brushes.Black,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };

        // Chip behind the text keeps it readable where it overlaps wires or panels.
        var backdrop = new Border
        {
            Background = WireLabelChipFill,
            BorderBrush = WireLabelChipStroke,
            BorderThickness = new Thickness(0.5),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(5, 1, 5, 1),
            Child = textVisual
        };
        // Measuring with unlimited space gives the chip's natural size, which then sizes the
        // container. For example, a 40×16 chip at (100, 50) gets its top-left corner at (80, 42).
        backdrop.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        double width = backdrop.DesiredSize.Width;
        double height = backdrop.DesiredSize.Height;

        var container = new Canvas
        {
            Width = width,
            Height = height,
            Background = Brushes.Transparent,
            Cursor = Cursors.SizeAll,
            Tag = label
        };
        Canvas.SetLeft(backdrop, 0);
        Canvas.SetTop(backdrop, 0);
        container.Children.Add(backdrop);

        // Centre the chip on the label's position.
        Canvas.SetLeft(container, label.Position.X - width / 2);
        Canvas.SetTop(container, label.Position.Y - height / 2);

        // Only the readable form of the rotation is applied. Angles within 0.01° of zero get no
        // transform at all.
        double compassAngle = BranchLabelAttribute.ReadableAngle(label.Rotation);
        if (Math.Abs(compassAngle) > 0.01)
        {
            container.RenderTransformOrigin = new Point(0.5, 0.5);
            container.RenderTransform = new RotateTransform(compassAngle);
        }

        // The container's Tag carries the label, which lets the shared handlers find the model
        // behind a click.
        container.MouseDown += BranchLabel_MouseDown;
        container.MouseEnter += Element_MouseEnter;
        container.MouseLeave += Element_MouseLeave;
        // The menu is only built when it first opens, so drawing many labels does not build many
        // menus.
        AttachLazyContextMenu(container, () => CreateAttributeLabelContextMenu(label));

        AnnotationsLayer.Children.Add(container);
    }

    /// <summary>
    /// Context menu for an attribute-mode label: edit font, delete.
    /// </summary>
    private ContextMenu CreateAttributeLabelContextMenu(BranchLabel label)
    {
        var menu = new ContextMenu();

        // Despite the header, this item opens the font dialog for the label.
        var editFontItem = new MenuItem { Header = "Edit Wire Attribute..." };
        editFontItem.Click += (_, _) => ShowAttributeLabelFont(label);
        menu.Items.Add(editFontItem);
        menu.Items.Add(new Separator());

        var deleteItem = new MenuItem { Header = "Delete", Foreground = Brushes.Red };
        // Deletion is left to whoever subscribes to BranchLabelToDelete; with no subscriber, the
        // click does nothing.
        deleteItem.Click += (_, _) => BranchLabelToDelete?.Invoke(label);
        menu.Items.Add(deleteItem);

        return menu;
    }

    /// <summary>
    /// Modal font dialog for an attribute label; applies on OK with one undoable step.
    /// </summary>
    private void ShowAttributeLabelFont(BranchLabel label)
    {
        // Drag state cannot survive the right-click menu path.
        _isDragging = false;
        // All three drag fields are cleared together, so no half-finished drag outlives the modal
        // dialog.
        _dragTarget = null;
        _dragTargetData = null;

        // Parsing ignores case and falls back to Regular. The dialog therefore opens at Regular
        // for a name that drawing would show as semi-bold.
        FontWeightOption currentWeight =
            Enum.TryParse(label.FontWeight, true, out FontWeightOption parsed) ? parsed : FontWeightOption.Regular;

        // Owning the dialog to this control's window keeps it centred over and modal to that
        // window.
        var dialog = new LabelFontDialog(label.FontFamily, label.FontSize > 0 ? label.FontSize : 10, currentWeight)
        {
            Owner = Window.GetWindow(this)
        };
        // Cancelling, or having no view model, leaves the label untouched and registers no undo
        // step.
        if (dialog.ShowDialog() != true || _viewModel == null)
            return;

        // The old values are captured before anything changes. The new weight is stored as the
        // enum name, the form that BranchLabelFontWeight maps.
        var before = (label.FontFamily, label.FontSize, label.FontWeight);
        var after = (dialog.SelectedFontFamily, dialog.SelectedFontSize, dialog.SelectedFontWeight.ToString());
        // The change is applied straight away; the undo action only holds callbacks that swap
        // between the two captured tuples.
        ApplyAttributeLabelFont(after);

        _viewModel.UndoManager.RegisterAction(new UndoAction
        {
            Type = UndoActionType.WorkbenchEdit,
            Description = "Edit wire attribute font",
            UndoCallback = () => ApplyAttributeLabelFont(before),
            RedoCallback = () => ApplyAttributeLabelFont(after)
        });
        RefreshCanvas();

        // A local function that captures the label. Each apply, including undo and redo, marks
        // unsaved changes and redraws the canvas.
        void ApplyAttributeLabelFont((string Family, double Size, string Weight) font)
        {
            label.FontFamily = font.Family;
            label.FontSize = font.Size;
            label.FontWeight = font.Weight;
            MarkLabelsChanged();
        }
    }

    /// <summary>
    /// Draws a sleeve-mode label as a tube band with text or rows, an optional leader line, a
    /// border that may be dashed, and an optional designator chip above it.
    /// </summary>
    private void DrawSleeveBranchLabel(BranchLabel label)
    {
        // Text falls back from the name to the designator, and then to the literal "Label".
        string text = !string.IsNullOrEmpty(label.Name) ? label.Name : label.Designator;
        if (string.IsNullOrEmpty(text))
            text = "Label";
        
        // The leader line runs from the label centre to its end point. It is added before the
        // container, so it sits beneath the band. Hit testing is off, so it never takes clicks.
        if (label.ShowLeaderLine && label.LeaderLineEndPoint.HasValue)
        {
            var leaderLine = new Line
            {
                X1 = label.Position.X,
                Y1 = label.Position.Y,
                X2 = label.LeaderLineEndPoint.Value.X,
                Y2 = label.LeaderLineEndPoint.Value.Y,
                Stroke = new SolidColorBrush(ColorFromHex(label.BorderColor)),
                StrokeThickness = 1,
                IsHitTestVisible = false
            };
            AnnotationsLayer.Children.Add(leaderLine);
        }

        // Row content when the label has rows; otherwise a single line of text.
        var textVisual = BranchLabelVisualFactory.RowsPrint(label, null) ?? new CanvasText
        {
            Text = text,
            FontSize = label.FontSize,
            FontFamily = FontCache.Get(label.FontFamily),
            FontWeight = BranchLabelFontWeight(label.FontWeight),
            Foreground = new SolidColorBrush(ColorFromHex(label.TextColor)),
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        
        FrameworkElement content = textVisual;
        UIElement placed;
        double width, height;
        
        // The band counts as manual when its size differs from 30×40 by more than 0.01. A 30×40
        // band is auto-sized, while 30×45 keeps its stored size.
        bool isManual = Math.Abs(label.BandWidth - 30.0) > 0.01 || Math.Abs(label.BandHeight - 40.0) > 0.01;
        if (isManual)
        {
            width = label.BandWidth;
            height = label.BandHeight;
            // Only a manually sized band passes the label's FitText setting; auto-sized bands
            // always place with fitting off.
            placed = BranchLabelVisualFactory.PlacePrint(label, content, width, height, label.FitText);
        }
        else
        {
            // Worked example: text measuring 50×14 with padding 4 gives a 58×20 band. Text only 8
            // high still gets the 18 minimum height.
            content.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            width = content.DesiredSize.Width + label.Padding * 2;
            height = Math.Max(content.DesiredSize.Height + 6, 18);

            // For quarter-turned text the band dimensions are swapped, so 58×20 becomes 20×58.
            if (label.TextIsQuarterTurned)
            {
                (width, height) = (height, width);
            }
            placed = BranchLabelVisualFactory.PlacePrint(label, content, width, height, false);
        }
        
        // The corner radius is clamped to half the height. A radius of 30 on a 20-high band
        // becomes 10, a full pill end.
        var border = new Border
        {
            Width = width,
            Height = height,
            Background = BranchLabelVisualFactory.SleeveTubeBrush(ColorFromHex(label.BackgroundColor)),
            BorderBrush = new SolidColorBrush(ColorFromHex(label.BorderColor)),
            BorderThickness = new Thickness(label.BorderWidth),
            CornerRadius = new CornerRadius(Math.Min(label.CornerRadius, height / 2)),
            Child = placed
        };
        
        // For a dashed style the border's own stroke is dropped and an overlay is drawn over the
        // content instead. The content is detached from the border first, because a WPF element
        // can have only one parent when it is added to the grid.
        DoubleCollection? dashArray = BranchLabelVisualFactory.DashArray(label.BorderStyle);
        if (dashArray != null && label.BorderWidth > 0)
        {
            border.BorderThickness = new Thickness(0);
            border.Child = null;
            var grid = new Grid();
            grid.Children.Add(placed);
            grid.Children.Add(BranchLabelVisualFactory.SleeveBorderOverlay(
                Math.Min(label.CornerRadius, height / 2), border.BorderBrush, label.BorderWidth, dashArray));
            border.Child = grid;
        }
        
        var container = new Canvas
        {
            Width = width,
            Height = height,
            Background = Brushes.Transparent,
            Cursor = Cursors.SizeAll,
            Tag = label
        };
        Canvas.SetLeft(border, 0);
        Canvas.SetTop(border, 0);
        container.Children.Add(border);

        // Designator chip: centred just above the band, drawn last on the container
        // so it stays clickable.
        var designatorChip = BuildLabelDesignatorChip(label);
        // A null chip means no designator is shown. Otherwise the chip is centred using its
        // DesiredSize; for example, a 60-wide band and a 20×12 chip give a default spot of (20,
        // -14), 2 units above the band.
        if (designatorChip != null)
        {
            PlaceLabelDesignatorChip(designatorChip, label,
                defaultLeft: (width - designatorChip.DesiredSize.Width) / 2,
                defaultTop: -(designatorChip.DesiredSize.Height + 2));
            container.Children.Add(designatorChip);
        }

        // The container is centred on the label position, so any rotation turns about that point.
        Canvas.SetLeft(container, label.Position.X - width / 2);
        Canvas.SetTop(container, label.Position.Y - height / 2);
        
        // Unlike the attribute chip, the raw rotation is applied whenever it is exactly non-zero.
        if (label.Rotation != 0)
        {
            container.RenderTransformOrigin = new Point(0.5, 0.5);
            container.RenderTransform = new RotateTransform(label.Rotation);
        }
        
        container.MouseDown += BranchLabel_MouseDown;
        container.MouseEnter += Element_MouseEnter;
        container.MouseLeave += Element_MouseLeave;
        // Context menu is built lazily on first open
        AttachLazyContextMenu(container, () => CreateBranchLabelContextMenu(label));
        
        AnnotationsLayer.Children.Add(container);
    }

    /// <summary>
    /// Draws a picture scaled by Scale and centred on Position, with an optional rotation about its
    /// centre, and adds handles when it is the only selection.
    /// </summary>
    private void DrawFormboardImage(FormboardImage image)
    {
        // With no display bytes, nothing at all is drawn for this picture.
        var imageBytes = DisplayImageBytes(image);
        if (imageBytes == null || imageBytes.Length == 0)
            return;

        var rootContainer = new Canvas
        {
            Background = Brushes.Transparent,
            Width = image.Size.Width * image.Scale,
            Height = image.Size.Height * image.Scale
        };

        // A decode that throws is replaced by a grey dashed placeholder with "Image" text. A null
        // bitmap returns early, so its container is never added.
        try
        {
            var bitmap = GetDecodedFormboardImage(image.Id, imageBytes);
            if (bitmap == null)
                return;

            // Uniform stretch keeps the bitmap's aspect ratio inside the scaled box.
            var canvasImage = new CanvasImage
            {
                Source = bitmap,
                Width = image.Size.Width * image.Scale,
                Height = image.Size.Height * image.Scale,
                Stretch = Stretch.Uniform,
                Opacity = image.Opacity
            };
            rootContainer.Children.Add(canvasImage);
        }
        catch
        {
            var placeholder = new Rectangle
            {
                Width = image.Size.Width * image.Scale,
                Height = image.Size.Height * image.Scale,
                Fill = new SolidColorBrush(Color.FromRgb(240, 240, 240)),
                Stroke = new SolidColorBrush(Color.FromRgb(200, 200, 200)),
                StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection { 4, 2 }
            };
            rootContainer.Children.Add(placeholder);

            var text = new CanvasText
            {
                Text = "Image",
                FontSize = 12,
                Foreground = Brushes.Gray,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The text is offset by fixed amounts from the box centre. RefreshResizingImage
            // repeats the same offsets when the box changes size.
            Canvas.SetLeft(text, image.Size.Width * image.Scale / 2 - 20);
            Canvas.SetTop(text, image.Size.Height * image.Scale / 2 - 8);
            rootContainer.Children.Add(text);
        }

        if (image.Rotation != 0)
        {
            // The centre is given in the container's local coordinates, so the picture turns about
            // its Position.
            rootContainer.RenderTransform = new RotateTransform(
                image.Rotation,
                image.Size.Width * image.Scale / 2,
                image.Size.Height * image.Scale / 2);
        }

        Canvas.SetLeft(rootContainer, image.Position.X - (image.Size.Width * image.Scale / 2));
        Canvas.SetTop(rootContainer, image.Position.Y - (image.Size.Height * image.Scale / 2));

        rootContainer.Tag = image;
        rootContainer.MouseDown += Image_MouseDown;
        rootContainer.MouseEnter += Element_MouseEnter;
        rootContainer.MouseLeave += Element_MouseLeave;
        // Context menu is built lazily on first open
        AttachLazyContextMenu(rootContainer, () => CreateImageContextMenu(image));

        AnnotationsLayer.Children.Add(rootContainer);

        // Add resize handles if this is the only selected item
        if (_selectedImages.Contains(image.Id) && TotalMultiSelectionCount == 1)
        {
            // Handles are drawn only when this picture is selected and nothing else is selected.
            DrawFormboardImageResizeHandles(image);
        }
    }

    /// <summary>
    /// Draws corner/edge resize handles around a selected formboard image. Handle positions
    /// take the image's current <see cref="FormboardImage.Rotation"/> into account, so the
    /// handles follow a rotated picture.
    /// </summary>
    private void DrawFormboardImageResizeHandles(FormboardImage image)
    {
        // Zoom is floored at 0.1, and sizes are divided by it so handles keep a constant on-screen
        // size. At zoom 2 the hit area is 13 canvas units, which shows as 26 pixels.
        double zoom = Math.Max(0.1, _zoom);
        double hitSize = 26 / zoom;
        double visualSize = 10.0 / zoom;

        double imgW = image.Size.Width * image.Scale;
        double imgH = image.Size.Height * image.Scale;
        double centerX = image.Position.X;
        double centerY = image.Position.Y;

        double left = centerX - imgW / 2;
        double top = centerY - imgH / 2;

        var visualBorder = FormboardTheme.SelectionStroke;

        // Eight handle points on the unrotated box, running clockwise from the top-left corner.
        var handles = new[]
        {
            (X: left, Y: top, Handle: ResizeHandle.TopLeft, Cursor: Cursors.SizeNWSE),
            (X: left + imgW / 2, Y: top, Handle: ResizeHandle.Top, Cursor: Cursors.SizeNS),
            (X: left + imgW, Y: top, Handle: ResizeHandle.TopRight, Cursor: Cursors.SizeNESW),
            (X: left + imgW, Y: top + imgH / 2, Handle: ResizeHandle.Right, Cursor: Cursors.SizeWE),
            (X: left + imgW, Y: top + imgH, Handle: ResizeHandle.BottomRight, Cursor: Cursors.SizeNWSE),
            (X: left + imgW / 2, Y: top + imgH, Handle: ResizeHandle.Bottom, Cursor: Cursors.SizeNS),
            (X: left, Y: top + imgH, Handle: ResizeHandle.BottomLeft, Cursor: Cursors.SizeNESW),
            (X: left, Y: top + imgH / 2, Handle: ResizeHandle.Left, Cursor: Cursors.SizeWE)
        };

        // Rotation is stored in degrees; the trig functions need radians.
        double rotRad = image.Rotation * Math.PI / 180.0;
        double cosA = Math.Cos(rotRad);
        double sinA = Math.Sin(rotRad);

        foreach (var (hx, hy, handleType, baseCursor) in handles)
        {
            // Handles that ImageResizeMath rejects for this box size, judged against a zoom-scaled
            // threshold, are skipped entirely.
            if (!ImageResizeMath.ShowsHandle(handleType, imgW, imgH, 44.0 / zoom))
                continue;

            // Both the handle point and its shifted hit point are rotated about the picture
            // centre. At 90°, a handle 50 units right of centre moves to 50 units below it.
            var (dx, dy) = ImageResizeMath.HitOffset(handleType, imgW, imgH, hitSize);
            double rx = hx - image.Position.X;
            double ry = hy - image.Position.Y;
            double vx = image.Position.X + (rx * cosA - ry * sinA);
            double vy = image.Position.Y + (rx * sinA + ry * cosA);
            double ex = image.Position.X + ((rx + dx) * cosA - (ry + dy) * sinA);
            double ey = image.Position.Y + ((rx + dx) * sinA + (ry + dy) * cosA);

            // The cursor comes from the rotated direction out from the centre, so it matches the
            // edge as it appears on screen.
            var cursor = ResizeCursorFor(vx - image.Position.X, vy - image.Position.Y);

            // Larger invisible hit area for resizing
            var hitBerth = new Rectangle
            {
                Width = hitSize,
                Height = hitSize,
                Fill = Brushes.Transparent,
                Cursor = cursor,
                Tag = new ImageResizeHandleTag { Image = image, Handle = handleType }
            };
            Canvas.SetLeft(hitBerth, ex - hitSize / 2);
            Canvas.SetTop(hitBerth, ey - hitSize / 2);
            hitBerth.MouseDown += FormboardImageResizeHandle_MouseDown;
            AnnotationsLayer.Children.Add(hitBerth);

            // Visual handle dot
            var visHandle = new Rectangle
            {
                Width = visualSize,
                Height = visualSize,
                RadiusX = 2.5 / zoom,
                RadiusY = 2.5 / zoom,
                Fill = Brushes.White,
                Stroke = visualBorder,
                StrokeThickness = 1.5 / zoom,
                Cursor = cursor,
                Tag = new ImageResizeHandleTag { Image = image, Handle = handleType }
            };
            Canvas.SetLeft(visHandle, vx - visualSize / 2);
            Canvas.SetTop(visHandle, vy - visualSize / 2);
            visHandle.MouseDown += FormboardImageResizeHandle_MouseDown;
            AnnotationsLayer.Children.Add(visHandle);
        }
    }

    private static Cursor ResizeCursorFor(double ox, double oy)
    {
        // A handle at the exact centre has no direction, so it gets the all-way cursor.
        if (Math.Abs(ox) < 1e-6 && Math.Abs(oy) < 1e-6)
            return Cursors.SizeAll;
        // The angle is snapped to 45° sectors and wrapped into 0–7, with the +8 handling negative
        // angles. With y pointing down, (10, 10) is 45°, step 1, giving SizeNWSE; (0, -10) is
        // -90°, step -2, wrapped to 6, giving SizeNS.
        int step = ((int)Math.Round(Math.Atan2(oy, ox) * 180.0 / Math.PI / 45.0) % 8 + 8) % 8;
        return step switch
        {
            0 or 4 => Cursors.SizeWE,
            2 or 6 => Cursors.SizeNS,
            1 or 5 => Cursors.SizeNWSE,
            _ => Cursors.SizeNESW
        };
    }

    /// <summary>
    /// Rebuilds the resize handles from the current selection without redrawing the rest of the
    /// canvas.
    /// </summary>
    private void RefreshImageResizeHandles()
    {
        // Remove any existing resize handles from the canvas
        for (int i = AnnotationsLayer.Children.Count - 1; i >= 0; i--)
        {
            // Handles are found by their tag type and removed while walking backwards, so a
            // removal never shifts an element that has not yet been checked.
            if (AnnotationsLayer.Children[i] is FrameworkElement elem && elem.Tag is ImageResizeHandleTag)
            {
                AnnotationsLayer.Children.RemoveAt(i);
            }
        }

        // Draw handles only for a single selected picture
        if (TotalMultiSelectionCount == 1 && _selectedImages.Count == 1)
        {
            // The picture whose id is the selected one; a stale id with no matching picture simply
            // draws no handles.
            var targetImg = _viewModel?.Images.FirstOrDefault(i => _selectedImages.Contains(i.Id));
            if (targetImg != null)
            {
                DrawFormboardImageResizeHandles(targetImg);
            }
        }
    }

    /// <summary>
    /// Updates a picture's container in place while it is being resized. If no container with that
    /// picture's id exists yet, the picture is drawn fresh instead.
    /// </summary>
    private void RefreshResizingImage(FormboardImage image)
    {
        // Find the image container on the canvas
        var container = AnnotationsLayer.Children.OfType<Canvas>()
            .FirstOrDefault(c => c.Tag is FormboardImage img && img.Id == image.Id);

        if (container == null)
        {
            // Not on the canvas yet: draw it
            DrawFormboardImage(image);
        }
        else
        {
            // Update canvas size and position
            double w = image.Size.Width * image.Scale;
            double h = image.Size.Height * image.Scale;

            container.Width = w;
            container.Height = h;

            // The placeholder text is recentred, while the bitmap or placeholder rectangle takes
            // the new box size.
            foreach (var child in container.Children.OfType<FrameworkElement>())
            {
                if (child is TextBlock)
                {
                    Canvas.SetLeft(child, w / 2 - 20);
                    Canvas.SetTop(child, h / 2 - 8);
                }
                else
                {
                    // Image or Placeholder element
                    child.Width = w;
                    child.Height = h;
                }
            }

            // Repositioning uses the new size, so the picture stays centred on its Position as it
            // grows or shrinks.
            Canvas.SetLeft(container, image.Position.X - w / 2);
            Canvas.SetTop(container, image.Position.Y - h / 2);

            // Update rotation transform origin
            if (container.RenderTransform is RotateTransform rt)
            {
                // The rotation centre must follow the new size, or the picture would turn about
                // its old centre.
                rt.CenterX = w / 2;
                rt.CenterY = h / 2;
            }
        }

        // Selection highlights are refreshed in both branches, so the highlights track the new
        // size.
        RefreshSelectionHighlights();
    }

    /// <summary>
    /// Starts a picture resize from a handle; only the left button begins one.
    /// </summary>
    private void FormboardImageResizeHandle_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left) return;

        if (sender is FrameworkElement fe && fe.Tag is ImageResizeHandleTag tag)
        {
            // The starting state is recorded in fresh values, so later edits to the picture do not
            // alter the reference size, position or pointer position.
            _isResizingImage = true;
            _resizingImage = tag.Image;
            _resizingHandle = tag.Handle;
            _resizingOriginalSize = new Size2D(tag.Image.Size.Width, tag.Image.Size.Height);
            _resizingOriginalPosition = new Point2D(tag.Image.Position.X, tag.Image.Position.Y);
            _resizingStartPos = GetCanvasPosition(e);
            // Capturing on DrawingCanvas keeps move and release events arriving even when the
            // pointer leaves the small handle.
            DrawingCanvas.CaptureMouse();
            // Marking the event handled stops it from bubbling on to ancestor mouse-down handlers.
            e.Handled = true;
        }
    }
}
