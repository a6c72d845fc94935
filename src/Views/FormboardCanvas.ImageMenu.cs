/*
 * Builds the image context menu and its resize dialog, handles mouse presses on images, and
 * renders notes onto the annotations layer. Menu actions change the FormboardImage in place and
 * then call RefreshCanvas to redraw. The stacking actions reorder both the view model's Images and
 * the Data's Images, so the two lists keep the same order. Image_MouseDown builds a fresh menu on
 * double-click; otherwise it updates the _selectedImages id set and starts a drag.
 * DrawFormboardNote and EditNote pass notes that carry a Table to the table-specific routines and
 * handle plain notes themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using IxdeLor.Models;
using IxdeLor.Services;
using IxdeLor.ViewModels;

namespace IxdeLor.Views;

public partial class FormboardCanvas : UserControl
{
    /// <summary>
    // A single context menu for an image. Also carries the everyday editing actions — alignment,
    // rotation, scale and delete — because an image is just a sheet element and right-clicking it
    // should offer those directly. Stacking order, library save and the richer resize dialog stay here too.
    /// </summary>
    private ContextMenu CreateImageContextMenu(FormboardImage image)
    {
        var contextMenu = new ContextMenu();

        // Alignment entries are appended before anything else, so they head the menu.
        AppendAlignmentMenuItems(contextMenu);

        var bringToFront = new MenuItem { Header = "Bring to Front" };
        bringToFront.Click += (s, e) =>
        {
            // Removing and re-adding moves the image to the end of the list, which this entry
            // treats as the front. If the image is absent, Remove does nothing and Add still
            // appends it.
            if (_viewModel == null) return;
            _viewModel.Images.Remove(image);
            _viewModel.Images.Add(image);
            var data = _viewModel.Data;
            // Data is reordered the same way only when it exists, so both collections end in the
            // same order.
            if (data != null) { data.Images.Remove(image); data.Images.Add(image); }
            RefreshCanvas();
        };
        contextMenu.Items.Add(bringToFront);

        var sendToBack = new MenuItem { Header = "Send to Back" };
        sendToBack.Click += (s, e) =>
        {
            if (_viewModel == null) return;
            _viewModel.Images.Remove(image);
            // Inserting at index 0 is the mirror of Bring to Front and puts the image first in
            // both lists.
            _viewModel.Images.Insert(0, image);
            var data = _viewModel.Data;
            if (data != null) { data.Images.Remove(image); data.Images.Insert(0, image); }
            RefreshCanvas();
        };
        contextMenu.Items.Add(sendToBack);

        var changeImage = new MenuItem { Header = "Change Image..." };
        changeImage.Click += (s, e) =>
        {
            // The image is only handed to whoever subscribes to ChangeImageRequested; with no
            // subscriber the click does nothing.
            ChangeImageRequested?.Invoke(image);
        };
        contextMenu.Items.Add(changeImage);

        var saveToLibrary = new MenuItem { Header = "Save to Image Library" };
        saveToLibrary.Click += (s, e) =>
        {
            try
            {
                // The entry is named "Board image" plus the current abbreviated month and day,
                // filed as "Uncategorized" with a ".png" extension.
                var entry = ImageLibraryService.Instance.Add(image.ImageData, $"Board image {DateTime.Now:MMM d}", "Uncategorized", ".png");
                // Storing the returned Id on the image links it to the library entry, so the board
                // is marked as changed.
                image.LibraryImageId = entry.Id;
                if (_viewModel != null) _viewModel.HasUnsavedChanges = true;
                ThemedMessageBox.Show("Saved to the Image Library as '" + entry.Name + "'. Rename it in Tools → Image Library.",
                    "Image Library", MessageBoxButton.OK, Window.GetWindow(this));
            }
            catch (Exception ex)
            {
                // Any exception from the library is caught and shown here, so a failed save leaves
                // the image unlinked and the board unchanged.
                ThemedMessageBox.Show("Could not save to the library: " + ex.Message, "Image Library", MessageBoxButton.OK, Window.GetWindow(this));
            }
        };
        contextMenu.Items.Add(saveToLibrary);

        AppendImageAppearanceMenu(contextMenu, image);

        contextMenu.Items.Add(new Separator());

        var opacityMenu = new MenuItem { Header = "Opacity" };
        foreach (var (opacity, label) in new[]
        {
            (1.0, "100%"), (0.75, "75%"), (0.5, "50%"), (0.25, "25%")
        })
        {
            var menuItem = new MenuItem { Header = label, IsCheckable = true };
            // The check uses a 0.05 tolerance, so an opacity of 0.72 ticks "75%". At 0.8 the gap
            // to 0.75 is exactly 0.05, which is not below it, so no item is ticked.
            menuItem.IsChecked = Math.Abs(image.Opacity - opacity) < 0.05;
            var capturedOp = opacity;
            menuItem.Click += (s, e) =>
            {
                image.Opacity = capturedOp;
                RefreshCanvas();
            };
            opacityMenu.Items.Add(menuItem);
        }
        contextMenu.Items.Add(opacityMenu);

        contextMenu.Items.Add(new Separator());

        var rotateMenu = new MenuItem { Header = "Rotate" };

        var rotateRight = new MenuItem { Header = "Rotate Right 90°" };
        // Rotation accumulates without wrapping. Four right turns give 360, and one left turn from
        // 0 gives -90.
        rotateRight.Click += (s, e) => { image.Rotation += 90; RefreshCanvas(); };
        rotateMenu.Items.Add(rotateRight);

        var rotateLeft = new MenuItem { Header = "Rotate Left 90°" };
        rotateLeft.Click += (s, e) => { image.Rotation -= 90; RefreshCanvas(); };
        rotateMenu.Items.Add(rotateLeft);

        var rotate180 = new MenuItem { Header = "Rotate 180°" };
        rotate180.Click += (s, e) => { image.Rotation += 180; RefreshCanvas(); };
        rotateMenu.Items.Add(rotate180);

        rotateMenu.Items.Add(new Separator());

        var rotateRight45 = new MenuItem { Header = "Rotate Right 45°" };
        rotateRight45.Click += (s, e) => { image.Rotation += 45; RefreshCanvas(); };
        rotateMenu.Items.Add(rotateRight45);

        var rotateLeft45 = new MenuItem { Header = "Rotate Left 45°" };
        rotateLeft45.Click += (s, e) => { image.Rotation -= 45; RefreshCanvas(); };
        rotateMenu.Items.Add(rotateLeft45);

        rotateMenu.Items.Add(new Separator());

        var resetRotation = new MenuItem { Header = "Reset Rotation" };
        // Reset is the only entry that sets an absolute angle instead of adding to the current
        // one.
        resetRotation.Click += (s, e) => { image.Rotation = 0; RefreshCanvas(); };
        rotateMenu.Items.Add(resetRotation);

        contextMenu.Items.Add(rotateMenu);

        contextMenu.Items.Add(new Separator());

        var scaleMenu = new MenuItem { Header = "Scale" };

        foreach (var (scale, label) in new[]
        {
            (0.25, "25%"), (0.5, "50%"), (0.75, "75%"), (1.0, "100%"), (1.5, "150%"), (2.0, "200%")
        })
        {
            var menuItem = new MenuItem { Header = label, IsCheckable = true };
            // The same 0.05 tolerance applies here. The levels are at least 0.25 apart, so at most
            // one item can be ticked, and a scale of 1.03 ticks "100%".
            menuItem.IsChecked = Math.Abs(image.Scale - scale) < 0.05;
            var capturedScale = scale;
            menuItem.Click += (s, e) =>
            {
                image.Scale = capturedScale;
                if (_viewModel != null) _viewModel.HasUnsavedChanges = true;
                RefreshCanvas();
            };
            scaleMenu.Items.Add(menuItem);
        }

        contextMenu.Items.Add(scaleMenu);

        var dimensionsItem = new MenuItem { Header = "Resize..." };
        dimensionsItem.Click += (s, e) =>
        {
            // The dialog sets Scale itself and redraws only when the user presses Apply.
            ShowImageResizeDialog(image);
        };
        contextMenu.Items.Add(dimensionsItem);

        contextMenu.Items.Add(new Separator());

        // InputGestureText only displays "Del" beside the header; it binds no key.
        var deleteItem = new MenuItem { Header = "Delete Image", InputGestureText = "Del" };
        deleteItem.Click += (s, e) =>
        {
            if (_viewModel == null) return;
            _viewModel.DeleteImage(image);
            // The id is dropped from the selection so that no deleted image stays selected.
            _selectedImages.Remove(image.Id);
            // This returns keyboard focus to the canvas control after the menu action.
            Focus();
            RefreshCanvas();
        };
        contextMenu.Items.Add(deleteItem);

        return contextMenu;
    }

    private void ShowImageResizeDialog(FormboardImage image)
    {
        // The boxes start at the displayed size, which is the natural size times Scale. A 400 x
        // 200 image at scale 0.5 shows 200 and 100.
        var orgW = image.Size.Width * image.Scale;
        var orgH = image.Size.Height * image.Scale;
        // The ratio comes from the natural size, which Scale does not change. For 400 x 200 it is
        // 2.
        var aspectRatio = image.Size.Width / image.Size.Height;

        var dialog = new Window
        {
            Title = "Resize Image",
            Width = 320,
            Height = 280,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = Window.GetWindow(this),
            ResizeMode = ResizeMode.NoResize,
            FontFamily = FontCache.Get("Segoe UI"),
            Background = new SolidColorBrush(Color.FromRgb(245, 245, 247))
        };

        var panel = new StackPanel { Margin = new Thickness(20) };

        // Original size info
        panel.Children.Add(new CanvasText
        {
            Text = $"Original: {image.Size.Width:F0} x {image.Size.Height:F0} px",
            FontSize = 11,
            Foreground = Brushes.Gray,
            Margin = new Thickness(0, 0, 0, 12)
        });

        // Width
        panel.Children.Add(new CanvasText { Text = "WIDTH (px)", FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = Brushes.Gray, Margin = new Thickness(0, 0, 0, 4) });
        var widthBox = new TextBox { Text = orgW.ToString("F0"), Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(0, 0, 0, 10), Background = Brushes.White, Foreground = new SolidColorBrush(Color.FromRgb(29, 29, 31)), CaretBrush = Brushes.Black };
        panel.Children.Add(widthBox);

        // Height
        panel.Children.Add(new CanvasText { Text = "HEIGHT (px)", FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = Brushes.Gray, Margin = new Thickness(0, 0, 0, 4) });
        var heightBox = new TextBox { Text = orgH.ToString("F0"), Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(0, 0, 0, 10), Background = Brushes.White, Foreground = new SolidColorBrush(Color.FromRgb(29, 29, 31)), CaretBrush = Brushes.Black };
        panel.Children.Add(heightBox);

        // Lock aspect ratio
        var lockAspect = new CheckBox { Content = "Lock aspect ratio", IsChecked = true, Margin = new Thickness(0, 0, 0, 14), FontSize = 12 };
        panel.Children.Add(lockAspect);

        // Synchronize aspect ratio
        bool isUpdating = false;
        // Setting the other box's Text raises its TextChanged at once. isUpdating stops that
        // handler from writing back into this box and looping.
        widthBox.TextChanged += (s, e) =>
        {
            // With the lock unchecked the two boxes are independent.
            if (isUpdating || !lockAspect.IsChecked.GetValueOrDefault()) return;
            // Text that fails to parse, such as an empty box, leaves the other box as it is. With
            // a ratio of 2, typing 300 puts 150 in the height box.
            if (double.TryParse(widthBox.Text, out var w) && aspectRatio > 0)
            {
                isUpdating = true;
                heightBox.Text = (w / aspectRatio).ToString("F0");
                isUpdating = false;
            }
        };

        heightBox.TextChanged += (s, e) =>
        {
            if (isUpdating || !lockAspect.IsChecked.GetValueOrDefault()) return;
            if (double.TryParse(heightBox.Text, out var h) && aspectRatio > 0)
            {
                isUpdating = true;
                widthBox.Text = (h * aspectRatio).ToString("F0");
                isUpdating = false;
            }
        };

        // Buttons
        var buttonPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var okBtn = new Button { Content = "Apply", Width = 80, Margin = new Thickness(0, 0, 8, 0), IsDefault = true, Padding = new Thickness(0, 4, 0, 4) };
        // Setting DialogResult closes the window. IsDefault makes Enter press Apply, and IsCancel
        // makes Esc close with a false result.
        okBtn.Click += (s, e) => { dialog.DialogResult = true; };
        var cancelBtn = new Button { Content = "Cancel", Width = 80, IsCancel = true, Padding = new Thickness(0, 4, 0, 4) };
        buttonPanel.Children.Add(okBtn);
        buttonPanel.Children.Add(cancelBtn);
        panel.Children.Add(buttonPanel);

        dialog.Content = panel;

        // ShowDialog blocks until the window closes and returns true only through Apply.
        if (dialog.ShowDialog() == true)
        {
            // If either box does not parse, the dialog closes without changing anything.
            if (double.TryParse(widthBox.Text, out var w) && double.TryParse(heightBox.Text, out var h))
            {
                // Apply scale
                var scaleX = w / image.Size.Width;
                var scaleY = h / image.Size.Height;
                // Only the uniform Scale is set, so an unlocked pair is reduced to the larger of
                // the two ratios. For a 400 x 200 image, entering 300 x 100 gives ratios 0.75 and
                // 0.5, so the scale is 0.75 and the image shows at 300 x 150.
                image.Scale = Math.Max(scaleX, scaleY);

                if (_viewModel != null) _viewModel.HasUnsavedChanges = true;
                RefreshCanvas();
            }
        }
    }

    private void Image_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Only a left press with the Select tool does anything here; other presses pass through
        // unhandled.
        if (e.ChangedButton == MouseButton.Left && _currentTool == "Select")
        {
            if (sender is FrameworkElement element && element.Tag is FormboardImage image)
            {
                // The first click of a double-click has already run the selection and drag code
                // below. Rebuilding the menu here makes its ticks match the current opacity and
                // scale.
                if (e.ClickCount == 2)
                {
                    // Double-click opens the context menu for the image.
                    element.ContextMenu = CreateImageContextMenu(image);
                    element.ContextMenu.PlacementTarget = element;
                    element.ContextMenu.IsOpen = true;
                    // Marking the event handled and returning skips the selection change and drag
                    // for the second click.
                    e.Handled = true;
                    return;
                }
                // With Ctrl held, the click toggles this image in or out of the selection and
                // leaves the other selected items alone.
                if ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == System.Windows.Input.ModifierKeys.Control)
                {
                    if (_selectedImages.Contains(image.Id)) _selectedImages.Remove(image.Id);
                    else _selectedImages.Add(image.Id);
                }
                else if (!_selectedImages.Contains(image.Id) || TotalMultiSelectionCount <= 1)
                {
                    ClearMultiSelection();
                    _selectedImages.Add(image.Id);
                }

                // A drag starts from the press position in every case that reaches this point,
                // including a Ctrl toggle.
                StartDrag(element, image, GetCanvasPosition(e));
                e.Handled = true;
            }
        }
    }

    private void DrawFormboardNote(FormboardNote note)
    {
        // A note that carries a table is drawn entirely by the table routine.
        if (note.Table != null)
        {
            DrawSheetTableNote(note);
            return;
        }

        var border = new Border
        {
            Width = note.Size.Width,
            Height = note.Size.Height,
            Background = new SolidColorBrush(ColorFromHex(note.BackgroundColor)),
            BorderBrush = new SolidColorBrush(ColorFromHex(note.BorderColor)),
            BorderThickness = new Thickness(note.BorderStyle == NoteBorderStyle.None ? 0 : note.BorderWidth),
            CornerRadius = new CornerRadius(note.CornerRadius),
            Padding = new Thickness(note.Padding),
            Opacity = note.Opacity,
        };

        // Dashed/dotted are drawn as a rectangle over the fill (a Border can't dash itself).
        System.Windows.Shapes.Rectangle? dash = null;
        // The overlay is built only for a visible width with a dashed or dotted style. The
        // Border's own thickness is then set to zero so the edge is not drawn twice.
        if (note.BorderWidth > 0 &&
            (note.BorderStyle == NoteBorderStyle.Dashed || note.BorderStyle == NoteBorderStyle.Dotted))
        {
            dash = new System.Windows.Shapes.Rectangle
            {
                Stroke = new SolidColorBrush(ColorFromHex(note.BorderColor)),
                StrokeThickness = note.BorderWidth,
                StrokeDashArray = note.BorderStyle == NoteBorderStyle.Dotted
                    ? new DoubleCollection { 1, 2 }
                    : new DoubleCollection { 4, 2 },
                RadiusX = note.CornerRadius,
                RadiusY = note.CornerRadius,
                Margin = new Thickness(-note.Padding),
                IsHitTestVisible = false
            };
            border.BorderThickness = new Thickness(0);
        }

        var text = new CanvasText
        {
            Text = note.Text,
            FontSize = note.FontSize,
            FontFamily = FontCache.Get(note.FontFamily),
            FontWeight = note.FontWeight == "Bold" ? FontWeights.Bold : FontWeights.Regular,
            Foreground = new SolidColorBrush(ColorFromHex(note.TextColor)),
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = note.TextAlignment switch
            {
                NoteTextAlignment.Center => TextAlignment.Center,
                NoteTextAlignment.Right => TextAlignment.Right,
                _ => TextAlignment.Left
            }
        };

        if (dash != null)
        {
            // The text and the dash rectangle share one Grid cell. The rectangle is added second,
            // so it draws on top.
            var noteGrid = new Grid();
            noteGrid.Children.Add(text);
            noteGrid.Children.Add(dash);
            border.Child = noteGrid;
        }
        else
        {
            border.Child = text;
        }

        if (note.Rotation != 0)
        {
            // The rotation pivots on the centre of the note's size, so the note turns in place.
            border.RenderTransform = new RotateTransform(note.Rotation, note.Size.Width / 2, note.Size.Height / 2);
        }

        Canvas.SetLeft(border, note.Position.X);
        Canvas.SetTop(border, note.Position.Y);
        border.Tag = note;
        border.MouseDown += Note_MouseDown;
        border.MouseEnter += Element_MouseEnter;
        border.MouseLeave += Element_MouseLeave;
        // The note's menu is built only when it is needed, through the factory passed here.
        AttachLazyContextMenu(border, () => CreateNoteContextMenu(note));

        AnnotationsLayer.Children.Add(border);
    }

    private void EditNote(FormboardNote note)
    {
        // Table notes open the table editor, and every other note opens the note dialog.
        if (note.Table != null) { EditSheetTable(note); return; }
        ShowNoteDialog(note);
    }
}
