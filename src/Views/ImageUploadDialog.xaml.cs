/*
 * Lets the user pick one image from a thumbnail library, a file browser or a file dropped on the
 * window, and hands its bytes and path back to the caller. Every source goes through LoadImage,
 * which reads the file, shows a 300-pixel-wide preview, fills ImageData and ImagePath and enables
 * the Add button. Add stores a copy through ProjectImageLibraryService and closes with a true
 * result. Double-clicking a library thumbnail closes with a true result without that extra save.
 * Callers read ImageData and ImagePath after ShowDialog returns true.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.IO;
using Microsoft.Win32;
using IxdeLor.Services;

namespace IxdeLor.Views
{
    public partial class ImageUploadDialog : Window
    {
        /// <summary>
        /// Assigned only in LoadImage, after both the file read and the preview decode have
        /// succeeded, so a non-null value means a loaded image.
        /// </summary>
        public byte[]? ImageData { get; private set; }
        public string? ImagePath { get; private set; }

        public ImageUploadDialog()
        {
            InitializeComponent();
            // Runs after InitializeComponent because it fills LibraryList and shows
            // LibrarySection, which come from the XAML.
            PopulateLibrary();
        }

        private void PopulateLibrary()
        {
            var images = IxdeLor.Services.ProjectImageLibraryService.ListImages();
            // With an empty library the section stays hidden and the window height is unchanged.
            if (images.Count == 0) return;

            foreach (var path in images)
            {
                try
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.UriSource = new Uri(path);
                    // Decoding at 72 pixels high keeps thumbnails small in memory whatever the
                    // source size.
                    bmp.DecodePixelHeight = 72;
                    // OnLoad reads the whole file during EndInit, so a bad file throws here and is
                    // skipped by the catch below.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.EndInit();

                    var img = new Image { Source = bmp, Height = 72, Stretch = System.Windows.Media.Stretch.Uniform };
                    var item = new ListBoxItem
                    {
                        Content = img,
                        ToolTip = Path.GetFileName(path),
                        Tag = path
                    };
                    // Tag carries the full path that both selection handlers pass to LoadImage.
                    LibraryList.Items.Add(item);
                }
                catch { /* thumbnail load failed — skip */ }
            }

            // Tests the items actually added rather than the paths listed, because failed
            // thumbnails are skipped; if every one fails, the section stays hidden.
            if (LibraryList.Items.Count > 0)
            {
                LibrarySection.Visibility = Visibility.Visible;
                Height += 140; // expand dialog for library row
            }
        }

        private void LibraryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A single click only loads the preview; the dialog stays open until Add or a
            // double-click.
            if (LibraryList.SelectedItem is ListBoxItem item && item.Tag is string path)
                LoadImage(path);
        }

        private void LibraryList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (LibraryList.SelectedItem is ListBoxItem item && item.Tag is string path)
            {
                LoadImage(path);
                // Closes only when an image has been loaded; a failed load shows its own error
                // message.
                if (ImageData != null)
                    DialogResult = true; // double-click to select & close
            }
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Filter = "Image Files|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tiff|All Files|*.*",
                Title = "Select Image"
            };

            if (dlg.ShowDialog() == true)
                LoadImage(dlg.FileName);
        }

        private void DropZone_Click(object sender, MouseButtonEventArgs e)
        {
            // Clicking the drop zone opens the same file picker as the Browse button.
            Browse_Click(sender, e);
        }

        private void Window_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
                // The Tag string marks the drag-over state and is cleared again on leave and on
                // drop.
                DropZone.Tag = "DragOver";
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            // Marking the event handled makes the chosen Copy or None effect apply.
            e.Handled = true;
        }

        private void Window_DragLeave(object sender, DragEventArgs e)
        {
            DropZone.Tag = null;
        }

        private void Window_Drop(object sender, DragEventArgs e)
        {
            DropZone.Tag = null;
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (files.Length > 0)
                {
                    // Only the first dropped file is used; lowercasing makes "Photo.JPG" match
                    // ".jpg".
                    var ext = Path.GetExtension(files[0]).ToLowerInvariant();
                    if (ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".bmp" || ext == ".gif" || ext == ".tiff")
                    {
                        LoadImage(files[0]);
                    }
                    else
                    {
                        ThemedMessageBox.Show("Please select an image file (PNG, JPG, BMP, GIF, TIFF).", "Invalid File", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
        }

        private void LoadImage(string filePath)
        {
            try
            {
                // The bytes are read before decoding, and the state is assigned only after both
                // steps, so a failure leaves the earlier ImageData and preview in place.
                var data = File.ReadAllBytes(filePath);

                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(filePath);
                bmp.DecodePixelWidth = 300;
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();

                ImageData = data;
                ImagePath = filePath;

                PreviewImage.Source = bmp;
                PreviewImage.Visibility = Visibility.Visible;
                PlaceholderPanel.Visibility = Visibility.Collapsed;

                var fi = new FileInfo(filePath);
                // Worked example: a 1,536,000-byte file gives 1500.0 and displays as "name (1500
                // KB)".
                var sizeKB = fi.Length / 1024.0;
                FileInfoText.Text = $"{Path.GetFileName(filePath)} ({sizeKB:F0} KB)";
                FileInfoText.Visibility = Visibility.Visible;

                // Add becomes usable only after a successful load.
                AddButton.IsEnabled = true;
            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show($"Failed to load image: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            // Guards the case where Add is reached with nothing loaded.
            if (ImageData == null)
            {
                ThemedMessageBox.Show("Please select an image first.", "No Image", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Save a copy to the image library.
            IxdeLor.Services.ProjectImageLibraryService.SaveImage(ImageData, ImagePath);

            // Setting DialogResult closes the modal window and becomes ShowDialog's return value.
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Sets a false result, so callers ignore ImageData even if an image was previewed.
            DialogResult = false;
        }
    }
}
