using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using IxdeLor.Models;
using IxdeLor.ViewModels;

namespace IxdeLor.Views
{
    public partial class FormboardCanvas : UserControl
    {
        /// <summary>Returns the wire's label with the given id, or adds a new wire-id label to the wire.</summary>
        private WireLabel EnsureWireLabel(FormboardWire wire, Guid? labelId, double positionT, Point2D offset, double fontSize)
        {
            if (labelId.HasValue)
            {
                // Only the first label with a matching id is returned. A null id, or one with no
                // match, adds a new visible wire-id label instead.
                var existing = wire.Labels.FirstOrDefault(l => l.Id == labelId.Value);
                if (existing != null)
                    return existing;
            }
            var label = new WireLabel { LabelType = WireLabelType.WireId, PositionT = positionT, Offset = offset, FontSize = fontSize, IsVisible = true };
            wire.Labels.Add(label);
            return label;
        }

        /// <summary>Draws a Annotation.</summary>
        private void DrawAnnotation(FormboardAnnotation annotation)
        {
            var borderBrush = annotation.BorderColor == "transparent"
                ? Brushes.Transparent
                : new SolidColorBrush(ColorFromHex(annotation.BorderColor));
            bool isDashed = annotation.BorderStyle == "Dashed" || annotation.BorderStyle == "Dotted";

            var textBlock = new CanvasText
            {
                Text = annotation.Text,
                TextWrapping = annotation.Size.HasValue ? TextWrapping.Wrap : TextWrapping.NoWrap,
                FontSize = annotation.FontSize,
                FontFamily = FontCache.Get(annotation.FontFamily),
                FontWeight = annotation.FontWeight == "Bold" ? FontWeights.Bold : FontWeights.Normal,
                FontStyle = annotation.FontWeight == "Italic" ? FontStyles.Italic : FontStyles.Normal,
                TextDecorations = annotation.IsUnderline ? TextDecorations.Underline : null,
                Foreground = annotation.TextColor == "auto" ? Brushes.Black : new SolidColorBrush(ColorFromHex(annotation.TextColor)),
                TextAlignment = annotation.TextAlignment switch
                {
                    "Right" => TextAlignment.Right,
                    "Center" => TextAlignment.Center,
                    "Justify" => TextAlignment.Justify,
                    _ => TextAlignment.Left
                },
                // Horizontal alignment positions the text within the note: a sized note
                // can hold wrapped text that does NOT fill its width, so the alignment
                // must move the text itself. Only a non-justify block may stretch to fill
                // the width — Stretch would override the TextAlignment and collapse Justify
                // back to left.
                HorizontalAlignment = annotation.TextAlignment switch
                {
                    "Right" => HorizontalAlignment.Right,
                    "Center" => HorizontalAlignment.Stretch,
                    _ => HorizontalAlignment.Left
                },
                VerticalAlignment = annotation.VerticalAlignment switch
                {
                    "Top" => VerticalAlignment.Top,
                    "Bottom" => VerticalAlignment.Bottom,
                    _ => VerticalAlignment.Center
                }
            };
            // Justified text stretches its word spacing so every full line spans the note
            // width; this is only applied to notes without a fixed size.
            if (annotation.TextAlignment == "Justify" && annotation.Size == null)
                JustifiedText.Apply(textBlock);

            // The transparent full-size container is the drag-hit target. The body
            // border (background/border) holds the text, and a dashed border is drawn
            // by a rectangle matching the body's rendered size.
            var container = new Grid
            {
                Background = Brushes.Transparent
            };
            // Without a Size the container sizes to its content and the text does not wrap.
            if (annotation.Size is { } noteSize)
            {
                container.Width = noteSize.Width;
                container.Height = noteSize.Height;
            }

            var innerBorder = new Border
            {
                Background = annotation.BackgroundColor == "transparent"
                    ? Brushes.Transparent
                    : new SolidColorBrush(ColorFromHex(annotation.BackgroundColor)),
                BorderBrush = isDashed ? Brushes.Transparent : borderBrush,
                BorderThickness = new Thickness(isDashed ? 0 : annotation.BorderWidth),
                CornerRadius = new CornerRadius(annotation.CornerRadius),
                Padding = new Thickness(annotation.Padding),
                Child = textBlock,
                IsHitTestVisible = false
            };
            container.Children.Add(innerBorder);

            // Dashed border as a rectangle built from the body's actual width/height.
            if (isDashed && annotation.BorderWidth > 0)
            {
                // ActualWidth and ActualHeight are still zero until layout has run, so the dashed
                // rectangle can only be sized once the body has loaded. The guard skips a body
                // that loaded with no size, which leaves the note without a border.
                innerBorder.Loaded += (s, e) =>
                {
                    var w = innerBorder.ActualWidth;
                    var h = innerBorder.ActualHeight;
                    if (w <= 0 || h <= 0) return;
                    var dashes = annotation.BorderStyle == "Dotted"
                        ? new DoubleCollection { 1.0, 2.0 }
                        : new DoubleCollection { 4.0, 2.0 };
                    var borderRect = new System.Windows.Shapes.Rectangle
                    {
                        Width = w,
                        Height = h,
                        Stroke = borderBrush,
                        StrokeThickness = annotation.BorderWidth,
                        StrokeDashArray = dashes,
                        RadiusX = annotation.CornerRadius,
                        RadiusY = annotation.CornerRadius,
                        Fill = Brushes.Transparent,
                        IsHitTestVisible = false
                    };
                    // This is added after the body, so the dashed outline is drawn above the
                    // background.
                    container.Children.Add(borderRect);
                };
            }

            if (annotation.Rotation != 0)
            {
                container.RenderTransform = new RotateTransform(annotation.Rotation);
                // Rotation is a render transform around the note's centre, so Canvas.Left/Top
                // still place the unrotated box.
                container.RenderTransformOrigin = new Point(0.5, 0.5);
            }

            Canvas.SetLeft(container, annotation.Position.X);
            Canvas.SetTop(container, annotation.Position.Y);
            // Tag links the visual back to its annotation.
            container.Tag = annotation;

            container.MouseDown += Annotation_MouseDown;
            container.MouseEnter += Element_MouseEnter;
            container.MouseLeave += Element_MouseLeave;
            // The menu is built lazily through a factory rather than created for every note on
            // each redraw.
            AttachLazyContextMenu(container, () => CreateAnnotationContextMenu(annotation));

            AnnotationsLayer.Children.Add(container);
        }

        /// <summary>Creates the Annotation Context Menu.</summary>
        private ContextMenu CreateAnnotationContextMenu(FormboardAnnotation annotation)
        {
            var menu = new ContextMenu();
            AppendAlignmentMenuItems(menu);
            var edit = new MenuItem { Header = "Edit Text..." };
            edit.Click += (s, e) =>
            {
                EditAnnotation(annotation);
            };
            menu.Items.Add(edit);

            var duplicate = new MenuItem { Header = "Duplicate" };
            duplicate.Click += (s, e) =>
            {
                // Duplicating needs a view model to add to. The copy is offset 20 right and 20
                // down, so it does not cover the original.
                if (_viewModel == null) return;
                var newAnnotation = new FormboardAnnotation
                {
                    Text = annotation.Text,
                    Position = new Point2D(annotation.Position.X + 20, annotation.Position.Y + 20),
                    FontSize = annotation.FontSize,
                    FontWeight = annotation.FontWeight,
                    FontFamily = annotation.FontFamily,
                    IsUnderline = annotation.IsUnderline,
                    TextColor = annotation.TextColor,
                    BackgroundColor = annotation.BackgroundColor,
                    BorderColor = annotation.BorderColor,
                    BorderWidth = annotation.BorderWidth,
                    CornerRadius = annotation.CornerRadius,
                    Padding = annotation.Padding,
                    Rotation = annotation.Rotation,
                    Size = annotation.Size,
                    TextAlignment = annotation.TextAlignment,
                    VerticalAlignment = annotation.VerticalAlignment,
                    BorderStyle = annotation.BorderStyle
                };
                // The new note goes into both the document data and the view model's collection.
                _viewModel.Data.Annotations.Add(newAnnotation);
                _viewModel.Annotations.Add(newAnnotation);
                _viewModel.HasUnsavedChanges = true;
                RefreshCanvas();
            };
            menu.Items.Add(duplicate);

            menu.Items.Add(new Separator());
            var delete = new MenuItem { Header = "Delete", Foreground = Brushes.DarkRed };
            delete.Click += (s, e) =>
            {
                _viewModel?.DeleteAnnotation(annotation);
                RefreshCanvas();
            };
            menu.Items.Add(delete);

            return menu;
        }

        /// <summary>Places the Text Annotation.</summary>
        private void PlaceTextAnnotation(Point snappedPos)
        {
            if (_viewModel == null) return;

            var dialog = new TextAnnotationDialog
            {
                Owner = Window.GetWindow(this)
            };

            if (dialog.ShowDialog() == true)
            {
                var annotation = dialog.Annotation;
                // The dialog's position is replaced by the snapped click point.
                annotation.Position = new Point2D(snappedPos.X, snappedPos.Y);
                _viewModel.Data.Annotations.Add(annotation);
                _viewModel.Annotations.Add(annotation);
                _viewModel.HasUnsavedChanges = true;
                // Select the new note so the Notes tab is already showing its font/size/
                // alignment controls for editing — no extra click or tab hunt needed.
                _viewModel.SelectAnnotation(annotation);
                RefreshCanvas();
            }
        }

        /// <summary>Places the Note Annotation.</summary>
        private void PlaceNoteAnnotation(Point snappedPos)
        {
            if (_viewModel == null) return;

            var table = _pendingSheetTable;
            if (table != null)
            {
                // The pending sheet table is cleared before it is placed, so it is used for one
                // placement only. A later placement makes an ordinary note.
                _pendingSheetTable = null;
                PlaceSheetTable(snappedPos, table);
                return;
            }

            var noteSize = new Size2D(200, 100);
            var note = new FormboardNote
            {
                Text = "New Note",
                Position = new Point2D(snappedPos.X, snappedPos.Y),
                Size = noteSize
            };
            // Style defaults are applied after text, position and the 200×100 size have been set.
            IxdeLor.Services.NoteStyleDefaults.Current.ApplyTo(note);

            _viewModel.Data.Notes.Add(note);
            _viewModel.Notes.Add(note);
            _viewModel.HasUnsavedChanges = true;
            RefreshCanvas();
        }

        /// <summary>Places the Image Annotation.</summary>
        private void PlaceImageAnnotation(Point snappedPos)
        {
            if (_viewModel == null) return;

            var dialog = new ImageUploadDialog
            {
                Owner = Window.GetWindow(this)
            };

            // Nothing is placed when the dialog is cancelled or returns no image bytes.
            if (dialog.ShowDialog() == true && dialog.ImageData != null)
                PlaceImageFromData(dialog.ImageData, dialog.ImagePath, snappedPos);
        }

        /// <summary>
        /// Places a library image at the next canvas click (or the current view centre).
        /// Called by the Images tab; marks the image as library-linked so it can be
        /// updated en masse later.
        /// </summary>
        public void PlaceLibraryImage(IxdeLor.Services.ImageLibraryEntry entry)
        {
            if (_viewModel == null) return;
            byte[] bytes = IxdeLor.Services.ImageLibraryService.Instance.GetBytes(entry);
            // A null result means the library entry has no bytes, so nothing is placed.
            if (bytes == null)
            {
                ThemedMessageBox.Show("The image file is missing from the library folder.", "Image Library",
                    MessageBoxButton.OK, Window.GetWindow(this));
                return;
            }
            // A pending click point wins. Otherwise the control's centre is turned into canvas
            // coordinates by removing the pan and then the zoom. For example, width 800, pan X 100
            // and scale 2 give (400 − 100) / 2 = 150.
            Point point = _pendingLibraryPlacePoint ?? new Point(
                (ActualWidth / 2 - PanTransform.X) / ZoomTransform.ScaleX,
                (ActualHeight / 2 - PanTransform.Y) / ZoomTransform.ScaleY);
            _pendingLibraryPlacePoint = null;
            // The pending point is consumed, so later placements default to the view centre again.
            // The library id stays on the image so it can be found for library updates.
            PlaceImageFromData(bytes, null, point, entry.Id);
        }

        /// <summary>Replaces a placed image's picture with a library image (its size is kept).</summary>
        public void ChangeImage(FormboardImage image, IxdeLor.Services.ImageLibraryEntry entry)
        {
            // Images that are not part of the current document's data are ignored.
            if (_viewModel == null || !_viewModel.Data.Images.Contains(image)) return;
            byte[] bytes = IxdeLor.Services.ImageLibraryService.Instance.GetBytes(entry);
            if (bytes == null)
            {
                ThemedMessageBox.Show("The image file is missing from the library folder.", "Image Library",
                    MessageBoxButton.OK, Window.GetWindow(this));
                return;
            }
            try
            {
                // The edit is recorded under the name "Change Image", with the replacement run as
                // its action. It keeps the existing Size and links the image to the library entry.
                bytes = IxdeLor.Services.TabularExportService.TrimLogoMargins(bytes);
                _viewModel.RecordSheetEdit("Change Image",
                    () => IxdeLor.Services.PlacedImageReplacement.Apply(image, bytes, entry.Id));
                _viewModel.HasUnsavedChanges = true;
                RefreshCanvas();
            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show("Failed to change the image: " + ex.Message, "Error",
                    MessageBoxButton.OK, Window.GetWindow(this));
            }
        }

        /// <summary>Places an image built from raw bytes onto the formboard.</summary>
        private void PlaceImageFromData(byte[] imageData, string imagePath, Point position, Guid? libraryImageId = null)
        {
            if (_viewModel == null) return;
            try
            {
                // Margins are trimmed before decoding, so the stored bytes and the pixel size used
                // for Size both describe the trimmed picture.
                imageData = IxdeLor.Services.TabularExportService.TrimLogoMargins(imageData);
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.StreamSource = new MemoryStream(imageData);
                // OnLoad decodes the whole stream at EndInit, so the bitmap does not depend on the
                // MemoryStream afterwards.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();

                double maxSize = 400;
                // Images are shrunk so their longer side is at most 400 and are never enlarged.
                // For example, 1000×500 gives scale 0.4 and a 400×200 image, while 300×200 keeps
                // scale 1.
                double scale = Math.Min(1.0, maxSize / Math.Max(bitmap.PixelWidth, bitmap.PixelHeight));
                var formboardImage = new FormboardImage
                {
                    ImageData = imageData,
                    Position = new Point2D(position.X, position.Y),
                    Size = new Size2D(bitmap.PixelWidth * scale, bitmap.PixelHeight * scale),
                    LibraryImageId = libraryImageId
                };

                _viewModel.Data.Images.Add(formboardImage);
                _viewModel.Images.Add(formboardImage);
                _viewModel.HasUnsavedChanges = true;
                RefreshCanvas();
            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show($"Failed to place image: {ex.Message}", "Error",
                    MessageBoxButton.OK, Window.GetWindow(this));
            }
        }

        /// <summary>
        /// Places a standalone <see cref="BranchLabel"/> at <paramref name="snappedPos"/>
        /// without requiring the user to select a wire/branch first. The label takes the
        /// connector library's last-used label style (or its first style) and opens the
        /// label editor; a cancelled editor removes the label again.
        /// </summary>
        private void PlaceBranchLabel(Point snappedPos)
        {
            if (_viewModel == null) return;

            // Clear any in-flight drag state from the preceding mouse-down so the modal
            // editor opened below doesn't leave a stuck mouse capture behind.
            _isDragging = false;
            // Clearing the drag target too means a later mouse-move cannot move anything while the
            // editor is open.
            _dragTarget = null;
            _dragTargetData = null;
            if (IsMouseCaptured) ReleaseMouseCapture();
            if (DrawingCanvas.IsMouseCaptured) DrawingCanvas.ReleaseMouseCapture();

            try
            {
                var snappedPoint = new Point2D(snappedPos.X, snappedPos.Y);
                // The wire snap is looked up before the label is added, using a 40-unit radius. A
                // null result means no wire is near, so neither the auto-size nor the bundle snap
                // below is applied.
                var wireSnap = FindNearestWireVisualPoint(snappedPoint, 40);
                var data = _viewModel.AddBranchLabel(snappedPoint, "");
                var lib = IxdeLor.Services.ConnectorLibraryService.Instance;
                // Fall back to the first style when the last-used name matches none. With no
                // styles at all, style is null and the label keeps the view model's defaults.
                var style = lib.BranchLabelStyles.FirstOrDefault(s => s.Name == lib.LastBranchLabelStyleName)
                    ?? lib.BranchLabelStyles.FirstOrDefault();
                style?.ApplyTo(data);
                // The style may ask for the label size to be suggested from the wire it lands on.
                bool autoSize = style?.AutoSuggestBradySize ?? false;
                if (autoSize && wireSnap.HasValue)
                    ApplyBradyAutoSize(data, snappedPoint);
                // A label dropped on a wire without a leader line is snapped onto the bundle.
                if (wireSnap.HasValue && !data.ShowLeaderLine) SnapSleeveToBundle(data, false);

                RefreshCanvas();
                // The canvas is refreshed first so the new label is already drawn while the modal
                // editor is open. LiveChanged and Applied redraw it as the user edits.
                var dialog = new BranchLabelEditorDialog(data, true)
                {
                    Owner = Window.GetWindow(this),
                    TokenContext = LabelTokenContextFor
                };
                void refresh() { RefreshCanvas(); }
                // An arrow change can move the leader's end, so the label's wire is reassigned
                // before redrawing.
                dialog.LiveChanged += arrow => { if (arrow) ReassignBranchLabelWire(data); refresh(); };
                dialog.Applied += refresh;
                dialog.ShowDialog();
                // Only a committed editor updates the label and records the add. Any other close
                // removes the label that was added above.
                if (dialog.Committed)
                {
                    _viewModel.UpdateBranchLabel(data);
                    _viewModel.RecordBranchLabelAdded(data, "Add label");
                }
                else
                {
                    _viewModel.DeleteBranchLabel(data);
                }
            }
            catch (Exception) { }

            // This runs after commit, after cancel and after a swallowed exception, so the canvas
            // matches the view model in each case.
            RefreshCanvas();
        }

        /// <summary>Edits an Annotation.</summary>
        private void EditAnnotation(FormboardAnnotation annotation)
        {
            if (_viewModel == null) return;

            var dialog = new TextAnnotationDialog(annotation)
            {
                Owner = Window.GetWindow(this)
            };

            if (dialog.ShowDialog() == true)
            {
                // A delete made from inside the dialog removes the note. Any other confirmed close
                // just marks the document as changed.
                if (dialog.WasDeleted)
                    _viewModel.DeleteAnnotation(annotation);
                else
                    _viewModel.HasUnsavedChanges = true;
                RefreshCanvas();
            }
        }

        /// <summary>Computes a <see cref="BranchLabel"/>'s band width, lip width and band
        /// height from its <see cref="BranchLabel.LabelSize"/>. When the band dimensions
        /// have been customized the stored values win.</summary>
        private static (double bandWidth, double lipWidth, double bandHeight) BranchLabelDimensions(BranchLabel label)
        {
            double squareSide;
            switch (label.LabelSize)
            {
                // Each size maps to a square side in inches. Unknown sizes use the "1/4" square.
                case "1/4": squareSide = 0.375; break;  // 27pt
                case "3/8": squareSide = 0.5;   break;  // 36pt
                case "1/2": squareSide = 0.625; break;  // 45pt
                case "3/4": squareSide = 0.875; break;  // 63pt
                case "1":   squareSide = 1.125; break;  // 81pt
                default:    squareSide = 0.375; break;
            }
            double sideLen = squareSide * 72;

            // The default band is one square wide and one and a half squares tall, in points at 72
            // per inch. For "1/4", side = 0.375 × 72 = 27, so the band width and lip are 27 and
            // the band height is 40.5.
            double w = sideLen, lip = sideLen, h = squareSide * 1.5 * 72;

            // A band that differs from the default dimensions was customized — honor it.
            bool customized = label.BandWidth != 30 || label.BandHeight != 40;
            // When customized, the stored band width and height are used. The lip is capped at 24,
            // or at the width if that is smaller.
            if (customized)
            {
                w = label.BandWidth;
                h = label.BandHeight;
                lip = Math.Min(w, 24);
            }
            return (w, lip, h);
        }

        /// <summary>
        /// Keeps <see cref="BranchLabel.LeaderLineEndPoint"/> in step with
        /// <see cref="BranchLabel.ShowLeaderLine"/>: a label showing its leader without an
        /// anchor is anchored on the closest bundle point, and the anchor is cleared when
        /// the leader is switched off.
        /// </summary>
        private void SyncLeaderAnchor(BranchLabel label)
        {
            if (label.ShowLeaderLine)
            {
                // Keep an existing anchor as-is; only anchor when there is none yet.
                if (!label.LeaderLineEndPoint.HasValue)
                {
                    // With an unlimited search radius any bundle point qualifies. If there are no
                    // bundles at all, the anchor stays unset even though the leader is on.
                    var run = FindClosestBundlePoint(label.Position, double.MaxValue);
                    if (run != null)
                        label.LeaderLineEndPoint = run.Value.Item4;
                }
            }
            else if (label.LeaderLineEndPoint.HasValue)
            {
                // Arrow switched off: nothing to anchor.
                label.LeaderLineEndPoint = null;
            }
        }

        /// <summary>Draws a flag-style <see cref="BranchLabel"/>: a top band above a body
        /// that holds the label's print, with an optional leader line to its anchor.
        /// Attribute and sleeve labels are drawn by their own renderers.</summary>
        private void DrawBranchLabel(BranchLabel label)
        {
            // Seating and resolved row lines are worked out before the style branch, so attribute
            // and sleeve renderers receive them too.
            SeatAttachedLabel(label);
            label.RenderedLines = IxdeLor.Services.LabelContent.UsesRows(label)
                ? IxdeLor.Services.LabelContent.ResolvedLines(label, LabelTokenContextFor(label)) : null;
            if (label.IsAttribute)
            {
                DrawAttributeBranchLabel(label);
                return;
            }

            if (label.LabelStyle == "Sleeve")
            {
                DrawSleeveBranchLabel(label);
                return;
            }

            var bgColor = ColorFromHex(label.BackgroundColor);
            var borderColor = ColorFromHex(label.BorderColor);
            var textColor = ColorFromHex(label.TextColor);

            var (bandWidth, lipWidth, bandHeight) = BranchLabelDimensions(label);
            double totalHeight = bandHeight + lipWidth;

            // The canvas is a little wider and taller than the label so the borders
            // are not clipped; the label is centered on its position.
            var container = new Canvas
            {
                Width = bandWidth + 6,
                Height = totalHeight + 6,
                Background = Brushes.Transparent
            };
            // The container is 6 wider than the band and the band sits 3 in from its left, so
            // subtracting half the container width centres the band on the label's X.
            Canvas.SetLeft(container, label.Position.X - (bandWidth + 6) / 2);
            Canvas.SetTop(container, label.Position.Y - totalHeight / 2);

            if (label.ShowLeaderLine && label.LeaderLineEndPoint.HasValue)
            {
                var endPoint = label.LeaderLineEndPoint.Value;
                // The leader starts at the container point that matches label.Position, given the
                // left/top offsets above. Its end is the anchor moved into the same
                // container-local coordinates.
                var leader = new Line
                {
                    X1 = (bandWidth + 6) / 2,
                    Y1 = totalHeight / 2,
                    X2 = endPoint.X - label.Position.X + (bandWidth + 6) / 2,
                    Y2 = endPoint.Y - label.Position.Y + totalHeight / 2,
                    Stroke = new SolidColorBrush(borderColor),
                    StrokeThickness = 1
                };
                container.Children.Add(leader);
            }

            // This equals half of the 6 units of padding added to the container width.
            double margin = 3;

            // Top band: as tall as the lip, open at the bottom where the body joins it.
            var band = new Border
            {
                Width = bandWidth,
                Height = lipWidth,
                Background = new SolidColorBrush(bgColor),
                BorderBrush = new SolidColorBrush(borderColor),
                BorderThickness = new Thickness(label.BorderWidth, label.BorderWidth, label.BorderWidth, 0)
            };
            Canvas.SetLeft(band, margin);
            Canvas.SetTop(band, 0);
            container.Children.Add(band);

            // The print falls back from Name to Designator, and then to "Label" when both are
            // empty.
            var textToDraw = !string.IsNullOrEmpty(label.Name)
                ? label.Name
                : label.Designator;
            if (string.IsNullOrEmpty(textToDraw)) textToDraw = "Label";

            // Lower body: holds the label print, rounded only at its bottom corners.
            var body = new Border
            {
                Width = bandWidth,
                Height = bandHeight,
                Background = new SolidColorBrush(bgColor),
                BorderBrush = new SolidColorBrush(borderColor),
                BorderThickness = new Thickness(label.BorderWidth, 0, label.BorderWidth, label.BorderWidth),
                CornerRadius = new CornerRadius(0, 0, label.CornerRadius, label.CornerRadius)
            };

            var geometryText = new CanvasText
            {
                Text = textToDraw,
                FontSize = label.FontSize,
                FontWeight = BranchLabelFontWeight(label.FontWeight),
                FontFamily = FontCache.Get(label.FontFamily),
                Foreground = new SolidColorBrush(textColor),
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            FrameworkElement textElement = BranchLabelVisualFactory.RowsPrint(label, null) ?? geometryText;

            if (!label.TextIsQuarterTurned)
                body.Child = BranchLabelVisualFactory.PlacePrint(label, textElement, bandWidth, bandHeight, label.FitText);

            Canvas.SetLeft(body, margin);
            // The body starts at lipWidth, which is exactly where the band ends.
            Canvas.SetTop(body, lipWidth);
            container.Children.Add(body);

            if (label.TextIsQuarterTurned)
            {
                // A quarter-turned print covers the band and body together, from the top of the
                // band down through totalHeight. It is placed above both so the body does not
                // cover it.
                var sideText = BranchLabelVisualFactory.PlacePrint(label, textElement, bandWidth, totalHeight, label.FitText);
                Canvas.SetLeft(sideText, margin);
                Canvas.SetTop(sideText, 0);
                Panel.SetZIndex(sideText, 1);
                container.Children.Add(sideText);
            }

            var labelDash = BranchLabelVisualFactory.DashArray(label.BorderStyle);
            if (labelDash is not null && label.BorderWidth > 0)
            {
                // With a dash pattern the solid borders are turned off and dashed outline paths
                // are drawn instead, so no edge is drawn twice.
                band.BorderThickness = new Thickness(0);
                body.BorderThickness = new Thickness(0);
                var sb = new SolidColorBrush(borderColor);
                var bandBorder = BranchLabelVisualFactory.FlagBandBorderPath(bandWidth, lipWidth, sb, label.BorderWidth, labelDash);
                Canvas.SetLeft(bandBorder, margin); Canvas.SetTop(bandBorder, 0);
                container.Children.Add(bandBorder);

                var tagBorder = BranchLabelVisualFactory.FlagTagBorderPath(bandWidth, bandHeight, label.CornerRadius, sb, label.BorderWidth, labelDash);
                Canvas.SetLeft(tagBorder, margin); Canvas.SetTop(tagBorder, lipWidth);
                container.Children.Add(tagBorder);
            }

            if (label.Rotation != 0)
            {
                container.RenderTransform = new RotateTransform(label.Rotation);
                container.RenderTransformOrigin = new Point(0.5, 0.5);
            }
            container.Tag = label;

            container.MouseDown += BranchLabel_MouseDown;
            container.MouseEnter += Element_MouseEnter;
            container.MouseLeave += Element_MouseLeave;
            AttachLazyContextMenu(container, () => CreateBranchLabelContextMenu(label));

            var chip = BuildLabelDesignatorChip(label);
            if (chip is not null)
            {
                PlaceLabelDesignatorChip(chip, label,
                    (bandWidth + 6 - chip.DesiredSize.Width) / 2,
                    -(chip.DesiredSize.Height + 2));
                container.Children.Add(chip);
            }

            AnnotationsLayer.Children.Add(container);
        }

        /// <summary>Builds the designator chip shown above a label, in the project's label-badge
        /// style when it carries one, else the library's; null when the label has no designator or
        /// its badge is hidden.</summary>
        private Border BuildLabelDesignatorChip(BranchLabel label)
        {
            var style = Services.SheetTableFields.ProjectSource?.Invoke()?.EmbeddedLabelBadge
                        ?? Services.ConnectorLibraryService.Instance.LabelBadge;
            if (!label.ShowDesignatorBadge || !style.Show || string.IsNullOrEmpty(label.Designator)) return null;
            var chip = new Border
            {
                Background = new SolidColorBrush(ColorFromHex(style.BackgroundColor)),
                BorderBrush = new SolidColorBrush(ColorFromHex(style.BorderColor)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(2),
                Padding = new Thickness(3, 0, 3, 0),
                Cursor = System.Windows.Input.Cursors.SizeAll,
                // The tag makes the chip a drag target of its own, moving BadgeOffset.
                Tag = new LabelBadgeTag { Label = label },
                Child = new TextBlock
                {
                    Text = label.Designator,
                    FontSize = style.FontSize,
                    Foreground = new SolidColorBrush(ColorFromHex(style.TextColor))
                }
            };
            // Callers seat the chip from its DesiredSize, so it is measured here.
            chip.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return chip;
        }
    }
}
