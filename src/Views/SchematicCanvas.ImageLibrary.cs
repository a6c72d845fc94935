/*
 * Places library images onto the schematic canvas, swaps the drawing behind an already-placed
 * image, and manages an image's light and dark theme variants through a context submenu. It also
 * maps wire property fields to their text, maps component label kinds to their offsets, and
 * completes pending label-selection clears on mouse release. Model edits save an undo state before
 * changing anything, then mark the schematic modified and refresh the canvas. Library bytes come
 * from the image library service, and a missing file produces a themed message rather than an
 * exception. Decode failures are caught and shown to the user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using IxdeLor.Models;
using IxdeLor.Services;
using IxdeLor.ViewModels;
using WpfColor = System.Windows.Media.Color;
using WpfPoint = System.Windows.Point;
using WpfCursors = System.Windows.Input.Cursors;
using WpfColors  = System.Windows.Media.Colors;
using WpfPen  = System.Windows.Media.Pen;
using WpfSize = System.Windows.Size;

namespace IxdeLor.Views
{
    public partial class SchematicCanvas : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Returns the wire's text for the given field; any field not listed yields an empty string
        /// instead of throwing.
        /// </summary>
        private static string GetWirePropertyValue(WirePropertyField field, WireConnection wire)
        {
            return field switch
            {
                WirePropertyField.WireId => wire.WireId,
                WirePropertyField.Color => wire.Color,
                WirePropertyField.Gauge => wire.Gauge,
                WirePropertyField.Signal => wire.Signal,
                WirePropertyField.Function => wire.Function,
                WirePropertyField.Label => wire.Label,
                WirePropertyField.Notes => wire.Notes,
                _ => string.Empty
            };
        }

        public event EventHandler? ImageLibraryRequested;

        /// <summary>
        /// The image bytes to display for the current canvas theme.
        /// </summary>
        private static byte[] DisplayImageBytes(SchematicImage image) =>
            image.ResolvedImageData(ThemeService.Instance.IsDarkCanvas);

        /// <summary>
        /// Does nothing without a view model; otherwise fetches the entry's bytes and drops the
        /// image at the centre of the visible area.
        /// </summary>
        public void PlaceLibraryImage(ImageLibraryEntry entry)
        {
            if (_viewModel == null)
                return;

            // A null result means the entry's file is absent from the library folder, so the user
            // is told and nothing is placed.
            var imageData = ImageLibraryService.Instance.GetBytes(entry);
            if (imageData == null)
            {
                ThemedMessageBox.Show(
                    "The image file is missing from the library folder.",
                    "Image Library",
                    owner: Window.GetWindow(this));
                return;
            }

            // Place it at the center of the current view.
            var position = new WpfPoint(
                (this.ActualWidth / 2 - PanTransform.X) / ZoomTransform.ScaleX,
                (this.ActualHeight / 2 - PanTransform.Y) / ZoomTransform.ScaleY);

            // The centre is converted from control coordinates to canvas coordinates by undoing
            // pan and then zoom, e.g. width 800, pan X 100, scale 2 gives (400 - 100) / 2 = 150.
            PlaceSchematicImageFromData(imageData, position, entry.Id);
        }

        /// <summary>
        /// Decodes the bytes to learn their pixel size, builds a SchematicImage that keeps the
        /// original bytes and the optional library id, and appends it to the schematic.
        /// </summary>
        private void PlaceSchematicImageFromData(byte[] imageData, WpfPoint position, Guid? libraryImageId = null)
        {
            if (_viewModel == null)
                return;

            try
            {
                // Load the image
                var image = new System.Windows.Media.Imaging.BitmapImage();
                image.BeginInit();
                image.StreamSource = new MemoryStream(imageData);
                // OnLoad decodes fully at EndInit, so PixelWidth and PixelHeight are ready on the
                // next lines.
                image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                image.EndInit();

                int originalWidth = image.PixelWidth;
                int originalHeight = image.PixelHeight;
                const int MaxWidth = 400;
                // Only the width is capped, and the height uses the same factor to keep the aspect
                // ratio: 1000x500 px becomes 400x200, while 300x200 stays at scale 1.0.
                double scale = originalWidth > MaxWidth ? MaxWidth / (double)originalWidth : 1.0;

                var schematicImage = new SchematicImage
                {
                    Position = new Point2D(position.X, position.Y),
                    Size = new Size2D(originalWidth * scale, originalHeight * scale),
                    ImageData = imageData,
                    LibraryImageId = libraryImageId
                };

                // If there is no schematic data, the method returns before any undo state is
                // saved, so a decoded image is simply discarded.
                var schematicData = GetSchematicData();
                if (schematicData == null) return;

                // The undo state is taken before the Add, so undoing restores the image list as it
                // was before this placement.
                _viewModel.SaveUndoState();
                schematicData.Images.Add(schematicImage);
                MarkModified();
                RefreshCanvas();
            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show($"Failed to load image: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public event Action<SchematicImage>? ChangeImageRequested;

        /// <summary>Swaps the drawing of an already-placed image for one from the library.</summary>
        public void ChangeImage(SchematicImage image, ImageLibraryEntry entry)
        {
            var schematicData = GetSchematicData();
            // Only images still present in the current schematic's list are changed; otherwise the
            // call is silently ignored.
            if (_viewModel == null || schematicData == null || !schematicData.Images.Contains(image))
                return;

            var imageData = ImageLibraryService.Instance.GetBytes(entry);
            if (imageData == null)
            {
                ThemedMessageBox.Show(
                    "The image file is missing from the library folder.",
                    "Image Library",
                    owner: Window.GetWindow(this));
                return;
            }

            try
            {
                _viewModel.SaveUndoState();
                // The replacement is applied to the existing object, so its place in the Images
                // list stays the same.
                PlacedImageReplacement.Apply(image, imageData, entry.Id);
                MarkModified();
                RefreshCanvas();
            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show($"Failed to change the image: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The remove entries are added only when that variant currently holds bytes, so the
        /// submenu never offers to clear an empty slot.
        /// </summary>
        private void AppendImageAppearanceMenu(ContextMenu menu, SchematicImage image)
        {
            var appearance = new MenuItem { Header = "Appearance Images" };

            var light = new MenuItem { Header = "Choose Light Mode Image..." };
            light.Click += (_, _) => ChooseImageAppearance(image, isDark: false);
            appearance.Items.Add(light);

            var dark = new MenuItem { Header = "Choose Dark Mode Image..." };
            dark.Click += (_, _) => ChooseImageAppearance(image, isDark: true);
            appearance.Items.Add(dark);

            // Null and zero-length data are both treated as having no light variant.
            if ((image.LightImageData?.Length ?? 0) > 0)
            {
                var removeLight = new MenuItem { Header = "Remove Light Mode Image" };
                removeLight.Click += (_, _) => UpdateImageAppearance(image, null, isDark: false);
                appearance.Items.Add(removeLight);
            }

            if ((image.DarkImageData?.Length ?? 0) > 0)
            {
                var removeDark = new MenuItem { Header = "Remove Dark Mode Image" };
                removeDark.Click += (_, _) => UpdateImageAppearance(image, null, isDark: true);
                appearance.Items.Add(removeDark);
            }

            menu.Items.Add(appearance);
        }

        /// <summary>
        /// Lets the user pick a file for one theme slot; cancelling the dialog leaves the image
        /// untouched.
        /// </summary>
        private void ChooseImageAppearance(SchematicImage image, bool isDark)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Choose the image for " + (isDark ? "dark" : "light") + " mode",
                Filter = SchematicImageFileFilter
            };
            if (dlg.ShowDialog() != true)
                return;

            try
            {
                // The raw file bytes are what get stored; decoding here only checks that they form
                // an image.
                var bytes = File.ReadAllBytes(dlg.FileName);
                // Prove it decodes as an image before accepting it.
                using (var stream = new MemoryStream(bytes))
                {
                    // With OnLoad the whole image is decoded inside the using block, so an
                    // unreadable file throws here and the stream can be disposed safely
                    // afterwards.
                    var decoded = new System.Windows.Media.Imaging.BitmapImage();
                    decoded.BeginInit();
                    decoded.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    decoded.StreamSource = stream;
                    decoded.EndInit();
                }

                // Reached only when decoding succeeded; read or decode errors go to the message
                // below instead.
                UpdateImageAppearance(image, bytes, isDark);
            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show(
                    "That file could not be read as an image:\n\n" + ex.Message,
                    "Appearance Image",
                    owner: Window.GetWindow(this));
            }
        }

        /// <summary>
        /// Passing null bytes clears the chosen theme variant; with no view model the change still
        /// happens, but no undo state is recorded.
        /// </summary>
        private void UpdateImageAppearance(SchematicImage image, byte[]? bytes, bool isDark)
        {
            _viewModel?.SaveUndoState();
            if (isDark)
                image.DarkImageData = bytes;
            else
                image.LightImageData = bytes;

            MarkModified();
            RefreshCanvas();
        }

        /// <summary>
        /// The kind string selects which offset to read; any unrecognised kind falls through to
        /// ValueOffset.
        /// </summary>
        private static Point2D GetComponentLabelOffset(SymbolInstance s, string kind)
        {
            return kind switch
            {
                "Designator" => s.LabelOffset,
                "Manufacturer" => s.ManufacturerLabelOffset(),
                "Notes" => s.NotesOffset,
                _ => s.ValueOffset
            };
        }

        /// <summary>
        /// Must stay in step with GetComponentLabelOffset, with the same kinds and the same default
        /// to ValueOffset.
        /// </summary>
        private static void SetComponentLabelOffset(SymbolInstance s, string kind, Point2D v)
        {
            switch (kind)
            {
                case "Designator": s.LabelOffset = v; break;
                case "Manufacturer": s.ManufacturerOffset = v; break;
                case "Notes": s.NotesOffset = v; break;
                default: s.ValueOffset = v; break;
            }
        }

        /// <summary>
        /// Resolves each selected (symbol id, kind) pair to its symbol and the label's absolute
        /// position, which is symbol position plus offset, e.g. (100,50) + (10,-5) = (110,45).
        /// </summary>
        private List<(SymbolInstance symbol, string kind, Point2D currentPos)> GetSelectedComponentLabelInfos()
        {
            var result = new List<(SymbolInstance, string, Point2D)>();
            if (_viewModel == null) return result;
            foreach (var (symbolId, kind) in _selectedComponentLabels)
            {
                var s = _viewModel.Symbols.FirstOrDefault(x => x.Id == symbolId);
                // Selections whose symbol no longer exists are skipped rather than reported.
                if (s == null) continue;
                var o = GetComponentLabelOffset(s, kind);
                result.Add((s, kind, new Point2D(s.Position.X + o.X, s.Position.Y + o.Y)));
            }
            return result;
        }

        private void Canvas_PreviewMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Swallow a right mouse-up flagged for suppression so it does not
            // arrive as a stray context-menu gesture.
            if (e.ChangedButton == System.Windows.Input.MouseButton.Right && _suppressNextRightUp)
            {
                // The flag is reset so that only one right release is swallowed per request.
                _suppressNextRightUp = false;
                e.Handled = true;
            }

            // On left release, carry out a pending clear of the component-label selection.
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left && _pendingLabelSelectionClear)
            {
                // The pending flag is consumed on every left release, and the highlight refresh
                // runs only when labels were actually cleared.
                _pendingLabelSelectionClear = false;
                if (_selectedComponentLabels.Count > 0)
                {
                    _selectedComponentLabels.Clear();
                    RefreshComponentLabelHighlightsDirect();
                }
            }
        }
    }
}
