/*
 * Renders images, text-annotation resize handles and shape annotations onto the canvas layers, and
 * wires up their clicks, drags and context menus. An image is drawn from its decoded bytes,
 * centred on its Position; when selected it also gets a dashed outline and eight resize handles on
 * InteractionLayer. While an image drag is active, redrawing that image stores its new element,
 * and the handles added after it, in the drag fields so the drag code can move them directly.
 * Shapes use one builder for committed shapes and for the faded live preview. Menu actions change
 * the model in place and then call RefreshCanvas to redraw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using IxdeLor.Models;
using IxdeLor.ViewModels;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using Image = System.Windows.Controls.Image;
using Rectangle = System.Windows.Shapes.Rectangle;
using Line = System.Windows.Shapes.Line;
using Path = System.IO.Path;

namespace IxdeLor.Views;

/// <summary>
/// Interaction logic for SchematicCanvas.xaml
/// </summary>
public partial class SchematicCanvas : UserControl
{
    /// <summary>
    /// Here the annotation Position is its top-left corner, unlike images, which are centred. Each
    /// 8x8 handle is shifted by -4 so that it sits centred on a corner or edge midpoint. For
    /// example, with x=100 and w=60 the Top handle's left edge is 100+30-4=126, so it spans
    /// 126..134 around 130.
    /// </summary>
    private void DrawAnnotationResizeHandles(TextAnnotation annotation)
    {
        double x = annotation.Position.X;
        double y = annotation.Position.Y;
        double w = annotation.Size.Width;
        double h = annotation.Size.Height;

        // Handles run clockwise from top-left, with corners and edge midpoints alternating.
        var handles = new (double hx, double hy, ResizeHandle handle)[]
        {
            (x - 4, y - 4, ResizeHandle.TopLeft),
            (x + w / 2 - 4, y - 4, ResizeHandle.Top),
            (x + w - 4, y - 4, ResizeHandle.TopRight),
            (x + w - 4, y + h / 2 - 4, ResizeHandle.Right),
            (x + w - 4, y + h - 4, ResizeHandle.BottomRight),
            (x + w / 2 - 4, y + h - 4, ResizeHandle.Bottom),
            (x - 4, y + h - 4, ResizeHandle.BottomLeft),
            (x - 4, y + h / 2 - 4, ResizeHandle.Left)
        };

        foreach (var (hx, hy, handle) in handles)
        {
            // The two-item Tag holds the annotation and the handle this rectangle stands for.
            // Image handles use a three-item Tag that begins with a string marker instead.
            var rect = new Rectangle
            {
                Width = 8,
                Height = 8,
                Fill = Brushes.White,
                Stroke = GetCachedBrush(0x5B, 0x9B, 0xD5),
                StrokeThickness = 1.5,
                Tag = (annotation, handle)
            };
            Canvas.SetLeft(rect, hx);
            Canvas.SetTop(rect, hy);
            // Handles go on InteractionLayer, apart from the annotation bodies.
            InteractionLayer.Children.Add(rect);
        }
    }

    // The image body and its selection outline go to targetLayer (ImagesLayer
    // by default); resize handles go to the interaction layer.
    private void DrawImage(SchematicImage image, Canvas? targetLayer = null)
    {
        // Callers that draw into another layer pass it here; otherwise ImagesLayer is used.
        targetLayer ??= ImagesLayer;
        var bmpBytes = DisplayImageBytes(image);
        // A missing or empty byte array draws nothing, not even the selection outline or handles.
        if (bmpBytes == null || bmpBytes.Length == 0)
            return;

        // Any exception while decoding or building the elements is swallowed, and that image is
        // simply skipped.
        try
        {
            // The decoder gets the image Id along with the bytes; a null result means nothing can
            // be shown.
            var bitmap = GetDecodedImage(image.Id, bmpBytes);
            if (bitmap == null)
                return;

            // Position is the image centre; rotation is applied around the centre.
            var imgElement = new CanvasImage
            {
                Source = bitmap,
                Width = image.Size.Width,
                Height = image.Size.Height,
                Opacity = image.Opacity,
                Tag = image
            };

            // This turns the centre position into the top-left corner. For example, Position
            // (200,150) with size 80x40 gives left 160 and top 130.
            Canvas.SetLeft(imgElement, image.Position.X - image.Size.Width / 2);
            Canvas.SetTop(imgElement, image.Position.Y - image.Size.Height / 2);

            if (image.Rotation != 0)
            {
                imgElement.RenderTransform = new RotateTransform(image.Rotation);
                // A relative origin of (0.5,0.5) makes the rotation turn about the element's
                // centre, which matches the centre-based Position.
                imgElement.RenderTransformOrigin = new Point(0.5, 0.5);
            }

            // Selection outline — rotates with the image.
            bool isSelected = _selectedImageId == image.Id || (_viewModel?.SelectedImageIds.Contains(image.Id) ?? false);
            // An image counts as selected if it is the single-selected image or is in the view
            // model's multi-selection set.
            if (isSelected)
            {
                var selectionRect = new Rectangle
                {
                    Width = image.Size.Width + 4,
                    Height = image.Size.Height + 4,
                    Stroke = GetCachedBrush(0x5B, 0x9B, 0xD5),
                    StrokeThickness = 2,
                    StrokeDashArray = new DoubleCollection { 4, 2 },
                    Fill = Brushes.Transparent
                };
                // The outline is 2 px larger on every side. Continuing the example, it is 84x44 at
                // (158,128), so it shares the image's centre and rotates about the same point.
                Canvas.SetLeft(selectionRect, image.Position.X - image.Size.Width / 2 - 2);
                Canvas.SetTop(selectionRect, image.Position.Y - image.Size.Height / 2 - 2);
                if (image.Rotation != 0)
                {
                    selectionRect.RenderTransform = new RotateTransform(image.Rotation);
                    selectionRect.RenderTransformOrigin = new Point(0.5, 0.5);
                }
                // The outline is added before the image, so the image is drawn on top of it.
                targetLayer.Children.Add(selectionRect);

                // Track selection rect for drag
                if (_isDraggingImage && _dragImage?.Id == image.Id)
                    _dragImageExtras?.Add(selectionRect);
            }

            // Attach click handler
            imgElement.MouseDown += Image_MouseDown;

            // Lazy-built so the context menu is only created when it is opened.
            AttachLazyContextMenu(imgElement, () => CreateImageContextMenu(image));

            // The MouseDown handler and Tag above let Image_MouseDown recognise this element as an
            // image.
            targetLayer.Children.Add(imgElement);
            // Each redraw makes a new element. During a drag of this image, the new element
            // replaces the cached one and a fresh extras list is started for the handles.
            if (_isDraggingImage && _dragImage?.Id == image.Id)
            {
                _dragImageElement = imgElement;
                _dragImageExtras = new List<System.Windows.FrameworkElement>();
            }

            // Draw resize handles for selected image
            if (isSelected)
            {
                // Handles are drawn after the drag fields are reset, so they land in the new
                // extras list.
                DrawImageResizeHandles(image);
            }
        }
        catch
        {
            // Skip invalid images
        }
    }

    /// <summary>
    /// This uses the same handle layout as text annotations, but the frame is worked out from the
    /// image's centre. The handles sit on the unrotated frame and get no RotateTransform.
    /// </summary>
    private void DrawImageResizeHandles(SchematicImage image)
    {
        double x = image.Position.X - image.Size.Width / 2;
        double y = image.Position.Y - image.Size.Height / 2;
        double w = image.Size.Width;
        double h = image.Size.Height;

        var handles = new (double hx, double hy, ResizeHandle handle)[]
        {
            (x - 4, y - 4, ResizeHandle.TopLeft),
            (x + w / 2 - 4, y - 4, ResizeHandle.Top),
            (x + w - 4, y - 4, ResizeHandle.TopRight),
            (x + w - 4, y + h / 2 - 4, ResizeHandle.Right),
            (x + w - 4, y + h - 4, ResizeHandle.BottomRight),
            (x + w / 2 - 4, y + h - 4, ResizeHandle.Bottom),
            (x - 4, y + h - 4, ResizeHandle.BottomLeft),
            (x - 4, y + h / 2 - 4, ResizeHandle.Left)
        };

        foreach (var (hx, hy, handle) in handles)
        {
            // The "ImageResize" string in the Tag sets image handles apart from annotation
            // handles, which use a two-item Tag.
            var rect = new Rectangle
            {
                Width = 8,
                Height = 8,
                Fill = Brushes.White,
                Stroke = GetCachedBrush(0x5B, 0x9B, 0xD5),
                StrokeThickness = 1.5,
                Tag = ("ImageResize", image, handle)
            };
            Canvas.SetLeft(rect, hx);
            Canvas.SetTop(rect, hy);
            // While this image is being dragged, each handle is also recorded so it can move along
            // with the image.
            InteractionLayer.Children.Add(rect);

            // Track handle for drag
            if (_isDraggingImage && _dragImage?.Id == image.Id)
                _dragImageExtras?.Add(rect);
        }
    }

    /// <summary>
    /// Events from anything but an Image tagged with a SchematicImage are ignored.
    /// </summary>
    private void Image_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Image element || element.Tag is not SchematicImage image)
            return;

        _selectedImageId = image.Id;
        // View-model selections are cleared, while _selectedImageId stays set, so the clicked
        // image ends up as the only selection.
        _viewModel?.ClearAllSelections();

        // Start drag if select tool is active
        if (e.LeftButton == MouseButtonState.Pressed && _currentTool == "Select")
        {
            // A drag starts only for a left-button press while the Select tool is active; other
            // clicks just select the image.
            _isDraggingImage = true;
            _dragImage = image;
            _imageDragStart = e.GetPosition(DrawingCanvas);
            _imageOriginalPosition = image.Position;
            // Cache the dragged element directly
            _dragImageElement = sender as FrameworkElement;
            _lastImageDragPos = _imageDragStart;
            // Capture goes to DrawingCanvas rather than the image element. The element is about to
            // be rebuilt by RefreshCanvas, and the canvas must keep receiving move and up events.
            DrawingCanvas.CaptureMouse();
            // Marking the event handled stops the canvas's own mouse-down handling from also
            // acting on this click.
            e.Handled = true;
        }

        // The redraw shows the new selection. Because _isDraggingImage is already set, DrawImage
        // swaps in the rebuilt element as _dragImageElement.
        RefreshCanvas();
    }

    /// <summary>
    /// This builds the image menu when it is opened. Each lambda captures this image object and
    /// changes it or the view model, then redraws.
    /// </summary>
    private ContextMenu CreateImageContextMenu(SchematicImage image)
    {
        var menu = new ContextMenu();

        var changeImgItem = new MenuItem { Header = "Change Image..." };
        changeImgItem.Click += (s, e) => ChangeImageRequested?.Invoke(image);
        menu.Items.Add(changeImgItem);
        menu.Items.Add(new Separator());

        var frontItem = new MenuItem { Header = "Bring to Front" };
        frontItem.Click += (s, e) => { _viewModel?.BringImageToFront(image.Id); RefreshCanvas(); };
        menu.Items.Add(frontItem);

        var backItem = new MenuItem { Header = "Send to Back" };
        backItem.Click += (s, e) => { _viewModel?.SendImageToBack(image.Id); RefreshCanvas(); };
        menu.Items.Add(backItem);

        // The label shows the opposite of the current layering flag, and clicking flips that flag
        // directly on the image.
        var awItem = new MenuItem { Header = image.AboveWires ? "Draw Below Wires" : "Draw Above Wires" };
        awItem.Click += (s, e) => { image.AboveWires = !image.AboveWires; RefreshCanvas(); };
        menu.Items.Add(awItem);

        var asItem = new MenuItem { Header = image.AboveSymbols ? "Draw Below Symbols" : "Draw Above Symbols" };
        asItem.Click += (s, e) => { image.AboveSymbols = !image.AboveSymbols; RefreshCanvas(); };
        menu.Items.Add(asItem);

        AppendImageAppearanceMenu(menu, image);

        menu.Items.Add(new Separator());
        var deleteItem = new MenuItem { Header = "Delete Image" };
        deleteItem.Click += (s, e) =>
        {
            // Deleting happens only when schematic data is available. An undo state is saved
            // before removal, and the single selection is cleared so it does not point at the
            // removed image.
            var data = GetSchematicData();
            if (data != null)
            {
                _viewModel?.SaveUndoState();
                data.Images.Remove(image);
                _selectedImageId = null;
                MarkModified();
                RefreshCanvas();
            }
        };
        menu.Items.Add(deleteItem);

        return menu;
    }

    /// <summary>
    /// This only loads the chosen file's bytes into _pendingImageData and prompts the user. The
    /// image is created by a later canvas click that uses the pending bytes.
    /// </summary>
    public void PlaceImage()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose Image",
            Filter = "Image files (*.png;*.jpg;*.jpeg;*.bmp;*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif|All files (*.*)|*.*"
        };
        // ShowDialog returns a nullable bool, so cancelling or closing the dialog (false or null)
        // does nothing.
        if (dialog.ShowDialog() == true)
        {
            try
            {
                _pendingImageData = System.IO.File.ReadAllBytes(dialog.FileName);
                ShowToolIndicator("Click to place image");
            }
            catch
            {
                // If the file cannot be read, _pendingImageData keeps its previous value and no
                // placement prompt is shown.
                ThemedMessageBox.Show(
                    "Could not read image file.",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
    }

    private void DrawShapeAnnotation(ShapeAnnotation shape)
    {
        // Committed shapes use the same builder as the drag preview, with isPreview false so they
        // get hit-test strokes.
        var el = BuildShapeVisual(
            shape.Kind,
            new Point(shape.Start.X, shape.Start.Y),
            new Point(shape.End.X, shape.End.Y),
            shape.StrokeColor, shape.StrokeWidth, shape.FillColor,
            isPreview: false);
        // The Tag ties the element back to its model object.
        el.Tag = shape;
        // Lazy-built so the context menu is only created when it is opened.
        AttachLazyContextMenu(el, () => CreateShapeContextMenu(shape));
        AnnotationsLayer.Children.Add(el);
    }

    /// <summary>
    /// This returns a Canvas wrapper holding the visible shape and, except in previews, a
    /// transparent hit-test twin. An empty fillHex means a hollow shape with a null Fill.
    /// </summary>
    private FrameworkElement BuildShapeVisual(
        string kind, Point start, Point end,
        string strokeHex, double strokeWidth, string fillHex,
        bool isPreview)
    {
        var stroke = GetCachedBrush(ColorFromHex(strokeHex));
        var fill = string.IsNullOrEmpty(fillHex) ? null : GetCachedBrush(ColorFromHex(fillHex));

        var c = new Canvas();
        if (isPreview)
        {
            // The preview is faded and not hit-testable, so it never steals mouse events from the
            // drag that is drawing it.
            c.Opacity = 0.55;
            c.IsHitTestVisible = false;
        }

        // A kind of "Line" takes this branch, "Ellipse" becomes an ellipse, and any other kind
        // falls through to a rounded rectangle.
        if (kind == "Line")
        {
            // Invisible wide stroke for hit testing.
            if (!isPreview)
            {
                var hit = new Line { X1 = start.X, Y1 = start.Y, X2 = end.X, Y2 = end.Y };
                hit.Stroke = Brushes.Transparent;
                hit.StrokeThickness = 12;
                // The wide hit line is added first, so the visible line is drawn over it.
                c.Children.Add(hit);
            }

            var show = new Line { X1 = start.X, Y1 = start.Y, X2 = end.X, Y2 = end.Y };
            show.Stroke = stroke;
            show.StrokeThickness = strokeWidth;
            show.StrokeStartLineCap = PenLineCap.Round;
            show.StrokeEndLineCap = PenLineCap.Round;
            c.Children.Add(show);
            return c;
        }

        // Rect and ellipse share an axis-aligned frame built from the two raw
        // endpoints, so a mid-drag preview still tracks the drag direction.
        double x = Math.Min(start.X, end.X);
        double y = Math.Min(start.Y, end.Y);
        // Sizes are clamped to at least 1. For example, start (50,80) and end (20,30) give x=20,
        // y=30, w=30, h=50, and a zero-length drag still gives a 1x1 shape.
        double w = Math.Max(1, Math.Abs(end.X - start.X));
        double h = Math.Max(1, Math.Abs(end.Y - start.Y));

        Shape shapeEl = kind == "Ellipse" ? new Ellipse() : new Rectangle { RadiusX = 2, RadiusY = 2 };
        shapeEl.Width = w;
        shapeEl.Height = h;
        shapeEl.Stroke = stroke;
        shapeEl.StrokeThickness = strokeWidth;
        shapeEl.Fill = fill; // null = no fill (hollow)

        Canvas.SetLeft(shapeEl, x);
        Canvas.SetTop(shapeEl, y);
        c.Children.Add(shapeEl);

        if (!isPreview)
        {
            // Invisible wide stroke so the outline is easier to click.
            var hit = kind == "Ellipse" ? (Shape)new Ellipse() : new Rectangle();
            hit.Width = w;
            hit.Height = h;
            hit.Stroke = Brushes.Transparent;
            hit.StrokeThickness = Math.Max(12, strokeWidth);
            // The hit shape is added last, on top. A transparent Fill still takes clicks, so even
            // a hollow shape can be clicked inside, and its stroke is at least 12 wide.
            hit.Fill = fill ?? Brushes.Transparent;
            Canvas.SetLeft(hit, x);
            Canvas.SetTop(hit, y);
            c.Children.Add(hit);
        }

        return c;
    }

    private void UpdateShapePreview(Point current)
    {
        // The old preview is removed first, so only one preview element is ever on the layer.
        RemoveShapePreview();
        // The kind is the tool name after the "Shape" prefix, so "ShapeEllipse" gives "Ellipse";
        // any other tool previews a Rectangle. The preview always uses a fixed blue 2 px stroke
        // with no fill.
        _shapePreviewEl = BuildShapeVisual(
            _currentTool.StartsWith("Shape") ? _currentTool["Shape".Length..] : "Rectangle",
            _shapeStartPoint, current, "#1E6BF2", 2.0, "", isPreview: true);
        AnnotationsLayer.Children.Add(_shapePreviewEl);
    }

    private void RemoveShapePreview()
    {
        // Nothing happens when no preview exists.
        if (_shapePreviewEl != null)
        {
            AnnotationsLayer.Children.Remove(_shapePreviewEl);
            _shapePreviewEl = null;
        }
    }

    private ContextMenu CreateShapeContextMenu(ShapeAnnotation shape)
    {
        var menu = new ContextMenu();

        var strokeItem = new MenuItem { Header = "Stroke Color…" };
        strokeItem.Click += (s, e) =>
        {
            var dlg = new ColorPickerDialog(shape.StrokeColor) { Owner = Window.GetWindow(this) };
            // Cancelling the dialog or getting a null hex changes nothing and records no undo
            // state.
            if (dlg.ShowDialog() == true && dlg.SelectedHex != null) { _viewModel?.SaveUndoState(); shape.StrokeColor = dlg.SelectedHex; MarkModified(); RefreshCanvas(); }
        };
        menu.Items.Add(strokeItem);

        var fillItem = new MenuItem { Header = "Fill Color…" };
        fillItem.Click += (s, e) =>
        {
            // Default to white when opening a hollow shape — there's no
            // current fill color yet.
            var dlg = new ColorPickerDialog(string.IsNullOrEmpty(shape.FillColor) ? "#FFFFFF" : shape.FillColor)
            {
                Owner = Window.GetWindow(this)
            };
            if (dlg.ShowDialog() == true && dlg.SelectedHex != null) { _viewModel?.SaveUndoState(); shape.FillColor = dlg.SelectedHex; MarkModified(); RefreshCanvas(); }
        };
        menu.Items.Add(fillItem);

        // "Remove Fill" appears only when there is a fill. Setting the fill to an empty string
        // makes BuildShapeVisual draw the shape hollow.
        if (!string.IsNullOrEmpty(shape.FillColor))
        {
            var clearFillItem = new MenuItem { Header = "Remove Fill" };
            clearFillItem.Click += (s, e) => { _viewModel?.SaveUndoState(); shape.FillColor = ""; MarkModified(); RefreshCanvas(); };
            menu.Items.Add(clearFillItem);
        }

        var widthRootItem = new MenuItem { Header = "Stroke Width" };
        double[] widths = { 1, 1.5, 2, 3, 4, 6 };
        foreach (var wOpt in widths)
        {
            // An option is checked when the current width is within 0.01 of it. The "0.#" format
            // shows 1.5 as "1.5" and 2 as "2".
            var wi = new MenuItem { Header = wOpt.ToString("0.#"), IsCheckable = true, IsChecked = Math.Abs(shape.StrokeWidth - wOpt) < 0.01 };
            // Each loop pass captures its own wOpt, so every item sets its own width.
            wi.Click += (s, e) => { _viewModel?.SaveUndoState(); shape.StrokeWidth = wOpt; MarkModified(); RefreshCanvas(); };
            widthRootItem.Items.Add(wi);
        }
        menu.Items.Add(widthRootItem);

        menu.Items.Add(new Separator());
        var deleteItem = new MenuItem { Header = DeleteTool, Foreground = Brushes.DarkRed };
        deleteItem.Click += (s, e) =>
        {
            _viewModel?.SaveUndoState();
            // If no schematic data is available, the removal is skipped, but the undo state and
            // modified notification still happen.
            GetSchematicData()?.Shapes.Remove(shape);
            MarkModified();
            RefreshCanvas();
        };
        menu.Items.Add(deleteItem);

        return menu;
    }

    private void MarkModified()
    {
        // The change is passed to the view model's OnModified callback; nothing happens if either
        // is absent.
        _viewModel?.OnModified?.Invoke();
    }
}
