/*
 * Shows the shared image library as a grid of tiles, filtered by the category list and the search
 * box, and lets the user edit, delete, import, paste or drop images. Every change goes through the
 * library service, and then RefreshCategories and RefreshGrid rebuild both lists. _selected
 * follows the grid's selection and feeds the details editors and the place button. Pressing that
 * button either raises PlaceRequested or, after BeginReplace, calls the stored callback, and then
 * closes the window.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using IxdeLor.Services;

namespace IxdeLor.Views;

/// <summary>
/// Organised, reusable pictures kept by <see cref="ImageLibraryService"/>.
/// </summary>
public partial class ImageLibraryWindow : Window
{
    /// <summary>
    /// Every use of the library goes through the service's single Instance, so edits made here act
    /// on that one instance.
    /// </summary>
    private readonly ImageLibraryService _library = ImageLibraryService.Instance;
    private ImageLibraryEntry? _selected;
    /// <summary>
    /// Non-null only from BeginReplace until EndReplace, or until Place_Click uses it once.
    /// </summary>
    private Action<ImageLibraryEntry>? _replace;
    /// <summary>
    /// Captured only on the first BeginReplace, so a second call does not save "Use This Image" as
    /// the normal label.
    /// </summary>
    private object? _placeButtonContent;

    public event Action<ImageLibraryEntry>? PlaceRequested;

    public ImageLibraryWindow()
    {
        InitializeComponent();
        // Categories must be filled first, because RefreshGrid reads CategoryList's selection to
        // filter.
        RefreshCategories();
        RefreshGrid();
    }

    // ── Filtering ────────────────────────────────────────────────────

    private void RefreshCategories()
    {
        // The selection is remembered by its text, because the items are about to be replaced by
        // new ListBoxItem objects.
        var current = (CategoryList.SelectedItem as ListBoxItem)?.Content?.ToString();
        CategoryList.Items.Clear();
        CategoryList.Items.Add(new ListBoxItem { Content = "All Images", Padding = new Thickness(6, 4, 6, 4) });
        foreach (var category in _library.Categories())
            CategoryList.Items.Add(new ListBoxItem { Content = category, Padding = new Thickness(6, 4, 6, 4) });

        var selected = CategoryList.Items.Cast<ListBoxItem>().FirstOrDefault(i => i.Content?.ToString() == current);
        // If the old category no longer exists, for example after its last image was deleted, the
        // selection falls back to "All Images" at index 0.
        CategoryList.SelectedItem = selected ?? CategoryList.Items[0];

        // Keep the "Category" combo in the details pane in step with what exists.
        CategoryBox.Items.Clear();
        foreach (var category in _library.Categories())
            CategoryBox.Items.Add(category);
    }

    private void RefreshGrid()
    {
        var selectedCat = (CategoryList.SelectedItem as ListBoxItem)?.Content?.ToString();
        // An empty search string applies no text filter.
        var search = SearchBox.Text?.Trim() ?? "";

        var query = _library.Entries.AsEnumerable();
        if (!string.IsNullOrEmpty(selectedCat) && selectedCat != "All Images")
            query = query.Where(e => string.Equals(e.Category, selectedCat, StringComparison.OrdinalIgnoreCase));
        // The search is a case-insensitive substring match on name, category or any tag, so "logo"
        // matches a tag "Logos".
        if (search.Length > 0)
            query = query.Where(e =>
                e.Name.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                e.Category.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                e.Tags.Any(t => t.Contains(search, StringComparison.OrdinalIgnoreCase)));

        // The id is captured before Clear, because clearing the grid can clear its selection and,
        // through ImageGrid_SelectionChanged, set _selected to null.
        var keepId = _selected?.Id;
        ImageGrid.Items.Clear();
        foreach (var entry in query.OrderBy(e => e.Category).ThenBy(e => e.Name))
            ImageGrid.Items.Add(BuildTile(entry));

        // For example, 3 of 10 entries shown gives "3 images (of 10)", and 1 of 1 gives "1 image".
        StatusText.Text = $"{ImageGrid.Items.Count} image{(ImageGrid.Items.Count == 1 ? "" : "s")}" +
                          (_library.Entries.Count == ImageGrid.Items.Count ? "" : $" (of {_library.Entries.Count})");

        // Re-select whatever was selected before the filter changed, if it is still there.
        if (keepId is not null) ReselectEntry(keepId.Value);
    }

    /// <summary>
    /// Tiles are rebuilt on every refresh, so the match is by entry Id, not by item. If the entry
    /// is filtered out, nothing is selected.
    /// </summary>
    private void ReselectEntry(Guid id)
    {
        foreach (var item in ImageGrid.Items)
        {
            if (item is ListBoxItem li && li.Tag is ImageLibraryEntry e && e.Id == id)
            {
                ImageGrid.SelectedItem = li;
                return;
            }
        }
    }

    /// <summary>
    /// The tile's Tag holds the entry, which the selection handler and ReselectEntry read back.
    /// </summary>
    private ListBoxItem BuildTile(ImageLibraryEntry entry)
    {
        // A null thumbnail selects the "missing" placeholder below.
        var thumb = _library.GetThumbnail(entry);

        var panel = new StackPanel { Width = 120 };
        var imageFrame = new Border
        {
            Width = 112, Height = 84,
            Background = Brushes.White,
            CornerRadius = new CornerRadius(4),
            BorderBrush = new SolidColorBrush(Color.FromRgb(210, 210, 214)),
            BorderThickness = new Thickness(1)
        };

        FrameworkElement img;
        if (thumb is not null)
        {
            img = new Image
            {
                Source = thumb,
                Stretch = Stretch.Uniform,
                Margin = new Thickness(4)
            };
        }
        else
        {
            // Keep the slot so a broken file does not leave a gap in the grid.
            img = new TextBlock
            {
                Text = "missing", FontSize = 10, Foreground = Brushes.Gray,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
        }
        imageFrame.Child = img;
        panel.Children.Add(imageFrame);

        panel.Children.Add(new TextBlock
        {
            Text = entry.Name,
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 3, 0, 0)
        });
        // Shows the stored pixel size, such as "640×480".
        panel.Children.Add(new TextBlock
        {
            Text = $"{entry.PixelWidth}×{entry.PixelHeight}",
            FontSize = 9,
            Foreground = new SolidColorBrush(Color.FromRgb(134, 134, 139)),
            TextAlignment = TextAlignment.Center
        });

        return new ListBoxItem { Content = panel, Tag = entry, Padding = new Thickness(4) };
    }

    // ── Events ──────────────────────────────────────────────────────

    private void Filter_Changed(object sender, RoutedEventArgs e)
    {
        // These handlers also fire while the window is still constructing, before
        // ImageGrid has been created.
        if (ImageGrid is null) return;
        RefreshGrid();
    }

    private void ImageGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // This is null when the grid has no selection. The name and category editors then keep
        // their previous text.
        _selected = (ImageGrid.SelectedItem as ListBoxItem)?.Tag as ImageLibraryEntry;
        PlaceButton.IsEnabled = _selected is not null;
        if (_selected is not null)
        {
            NameBox.Text = _selected.Name;
            CategoryBox.Text = _selected.Category;
        }
    }

    private void ImageGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Double-click goes through the same path as the button, including replace mode.
        if (_selected is not null) Place_Click(sender, e);
    }

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif|All files|*.*",
            Multiselect = true
        };
        // ShowDialog returns a nullable bool, so cancel and null both return here.
        if (dlg.ShowDialog(this) != true) return;
        ImportFiles(dlg.FileNames);
    }

    private void ImportFiles(string[] paths)
    {
        var imported = 0;
        var duplicate = 0;
        foreach (var path in paths)
        {
            try
            {
                // A file counts as a duplicate when Add leaves the entry count unchanged.
                var before = _library.Entries.Count;
                // New images go into the category from CurrentCategoryOrDefault. A read or Add
                // failure is caught below, and the file is counted in neither total.
                _library.Add(File.ReadAllBytes(path), Path.GetFileNameWithoutExtension(path),
                             CurrentCategoryOrDefault(), Path.GetExtension(path));
                if (_library.Entries.Count > before) imported++; else duplicate++;
            }
            catch (Exception)
            {
                // Not an image, or unreadable — skip it rather than abort the whole import.
            }
        }
        // Categories are rebuilt because an import can create "Uncategorized" for the first time.
        RefreshCategories();
        RefreshGrid();
        // This replaces the count RefreshGrid just wrote. For example, 2 added and 1 skipped gives
        // "Imported 2 images (1 already in library)".
        StatusText.Text = $"Imported {imported} image{(imported != 1 ? "s" : "")}" +
                          (duplicate > 0 ? $" ({duplicate} already in library)" : "");
    }

    private string CurrentCategoryOrDefault()
    {
        var current = (CategoryList.SelectedItem as ListBoxItem)?.Content?.ToString();
        // With no selection, or "All Images" selected, new images go into "Uncategorized".
        return !string.IsNullOrEmpty(current) && current != "All Images" ? current! : "Uncategorized";
    }

    private void Paste_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!Clipboard.ContainsImage())
            {
                StatusText.Text = "No image on the clipboard";
                return;
            }
            var source = Clipboard.GetImage();
            // GetImage can still return null after ContainsImage, so both cases report the same
            // message.
            if (source is null)
            {
                StatusText.Text = "No image on the clipboard";
                return;
            }

            // The clipboard bitmap is encoded to PNG bytes, so it is stored like a file import
            // with a ".png" extension.
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(source));
            using var ms = new MemoryStream();
            encoder.Save(ms);

            // The name comes from local time as month, day and hour.minute. Unlike ImportFiles,
            // this path does not report duplicates.
            _library.Add(ms.ToArray(), $"Pasted {DateTime.Now:MMM d HH.mm}", CurrentCategoryOrDefault(), ".png");
            RefreshCategories();
            RefreshGrid();
            StatusText.Text = "Clipboard image added";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Paste failed: " + ex.Message;
        }
    }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        // Only file drops show the copy cursor, and Handled keeps other handlers from changing the
        // effect.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0) return;
        ImportFiles(paths);
    }

    private void SaveMeta_Click(object sender, RoutedEventArgs e)
    {
        var entry = _selected;
        if (entry is null) return;
        // A blank name keeps the old one, while a blank category becomes "Uncategorized".
        entry.Name = string.IsNullOrWhiteSpace(NameBox.Text) ? entry.Name : NameBox.Text.Trim();
        entry.Category = string.IsNullOrWhiteSpace(CategoryBox.Text) ? "Uncategorized" : CategoryBox.Text.Trim();
        _library.Update(entry);
        RefreshCategories();
        RefreshGrid();
        // This is a second attempt at re-selecting the entry, used only when the refresh left
        // nothing selected.
        if (_selected is null) ReselectEntry(entry.Id);
        StatusText.Text = "Saved '" + entry.Name + "'";
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (_selected is null) return;
        // Any answer other than Yes leaves the library unchanged.
        if (ThemedMessageBox.Show(
                "Delete '" + _selected.Name + "' from the image library?\n\nImages already placed on boards keep their own copy.",
                "Delete Image", MessageBoxButton.YesNo, this) != MessageBoxResult.Yes) return;
        _library.Delete(_selected);
        // Clearing _selected here means RefreshGrid has no deleted id to try to re-select.
        _selected = null;
        PlaceButton.IsEnabled = false;
        RefreshCategories();
        RefreshGrid();
    }

    /// <summary>
    /// Switches the window from "place an image" to "choose a replacement" — the label
    /// and the wording of the status line both change, but the window is the same one.
    /// </summary>
    public void BeginReplace(Action<ImageLibraryEntry> use, string? prompt = null)
    {
        // The button's original content is kept only when nothing is stored yet.
        _placeButtonContent ??= PlaceButton.Content;
        _replace = use;
        PlaceButton.Content = "Use This Image";
        StatusText.Text = prompt ?? "Pick the picture the placed image should show";
    }

    /// <summary>Restores the normal "Place on Board" mode.</summary>
    public void EndReplace()
    {
        // Outside replace mode this returns early, so the status line and button content are left
        // as they are.
        if (_replace is null) return;
        _replace = null;
        PlaceButton.Content = _placeButtonContent;
        StatusText.Text = "";
    }

    private void Place_Click(object sender, RoutedEventArgs e)
    {
        if (_selected is null) return;
        // The callback is copied and cleared before it runs, so the window has left replace mode
        // when it is called. The button label is not restored, because the window closes.
        var replace = _replace;
        if (replace is not null)
        {
            _replace = null;
            replace(_selected);
            Close();
            return;
        }
        // With no subscriber nothing is placed, but the status is still set and the window still
        // closes.
        PlaceRequested?.Invoke(_selected);
        StatusText.Text = "Placed '" + _selected.Name + "' at the center of the board view";
        Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
