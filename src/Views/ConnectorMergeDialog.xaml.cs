/*
 * Presents the duplicate connector records as radio-button rows and builds a merge plan from the
 * records, the chosen keeper id and any per-field source choices. Changing the keeper or a field
 * choice rebuilds the plan and regenerates the field review panel from it. The _building flag
 * silences the selection handlers while controls are regenerated. Merge is enabled only when a
 * plan exists, no merge has run yet, and any conflicts have been acknowledged with the reviewed
 * checkbox. A successful merge records MergedKeeperId and locks the dialog, and closing sets
 * DialogResult to whether a merge happened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using IxdeLor.Models;
using IxdeLor.Services;

namespace IxdeLor.Views;

/// <summary>
/// Merges two or more library entries into one comprehensive entry. The user picks
/// the keeper, reviews each conflicting value with its source shown, and confirms.
/// </summary>
public partial class ConnectorMergeDialog : Window
{
    private readonly List<Connector> _records;
    private Guid _keeperId;
    /// <summary>
    /// Maps a field key to the id of the record whose value should win. It is passed into every new
    /// plan and is emptied whenever the keeper changes.
    /// </summary>
    private readonly Dictionary<string, Guid> _choices = new();
    private ConnectorMergePlan? _plan;
    /// <summary>
    /// True while RefreshPlan rebuilds state, so the Checked and SelectionChanged handlers ignore
    /// events raised during that rebuild.
    /// </summary>
    private bool _building;
    private bool _merged;
    /// <summary>
    /// When true, each record row prefixes its own manufacturer so rows that differ only by
    /// manufacturer can be told apart.
    /// </summary>
    private bool _manufacturersDiffer;

    /// <summary>Set when a merge completed. The caller refreshes its list when this is non-null.</summary>
    public Guid? MergedKeeperId { get; private set; }

    public ConnectorMergeDialog(IEnumerable<Connector> records)
    {
        InitializeComponent();

        // The input is copied to a list once. First() and _records[0] need at least one record,
        // because First throws InvalidOperationException on an empty sequence.
        _records = records.ToList();
        // Default keeper is the most complete entry (most diagram views, then most pins).
        _keeperId = _records.OrderByDescending(Score).First().Id;

        var first = _records[0];
        var manufacturers = ConnectorLibraryDuplicates.Manufacturers(_records);
        _manufacturersDiffer = manufacturers.Count > 1;
        // Several manufacturers are shown together, for example "A / B"; an empty list shows the
        // placeholder text.
        var manufacturer = manufacturers.Count == 0 ? "(no manufacturer)" : string.Join(" / ", manufacturers);
        HeaderSubtitle.Text = $"{manufacturer} · {first.PartNumber} — {_records.Count} entries";
        MergeButton.Content = $"Merge {_records.Count} Entries";

        // BuildRecords must run after _keeperId and _manufacturersDiffer are set because it reads
        // both. RefreshPlan then builds the plan and the field panel.
        BuildRecords();
        RefreshPlan();
    }

    /// <summary>more diagrams, then more pin rows, then a non-empty description</summary>
    private static int Score(Connector c) =>
        Enum.GetValues<ConnectorViewType>().Count(c.HasViewImage) * 100
        + (c.PinConfiguration?.Count ?? 0)
        + (string.IsNullOrWhiteSpace(c.Description) ? 0 : 1);

    // ---- The records, with the keeper choice -------------------------------

    private void BuildRecords()
    {
        RecordsPanel.Children.Clear();
        foreach (var c in _records)
        {
            var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Only the front view serves as the thumbnail. Without it, the Auto column collapses
            // and the text moves left.
            var thumb = c.GetImage(ConnectorViewType.Front);
            if (thumb != null)
            {
                var image = new Border
                {
                    Background = Brushes.White,
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(2),
                    Margin = new Thickness(6, 0, 8, 0),
                    VerticalAlignment = VerticalAlignment.Top,
                    Child = new Image { Source = thumb, Width = 56, Height = 56, Stretch = Stretch.Uniform }
                };
                Grid.SetColumn(image, 1);
                row.Children.Add(image);
            }

            var text = new StackPanel();
            text.Children.Add(new TextBlock
            {
                Text = (_manufacturersDiffer
                           ? (string.IsNullOrWhiteSpace(c.Manufacturer) ? "(no manufacturer)" : c.Manufacturer.Trim()) + " · "
                           : "")
                       + $"{c.Type} · {c.Gender} · {c.Positions} pins",
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("TextPrimary")
            });
            if (!string.IsNullOrWhiteSpace(c.Description))
                text.Children.Add(new TextBlock
                {
                    Text = c.Description,
                    FontSize = 11,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = (Brush)FindResource("TextSecondary")
                });
            // Shows the first 8 characters of the Guid's "D" form, uppercased; for example,
            // 3f2a9c1e-… becomes 3F2A9C1E.
            text.Children.Add(new TextBlock
            {
                Text = $"ID {c.Id.ToString("D")[..8].ToUpperInvariant()} · Updated {c.UpdatedAt:g}"
                       + (string.IsNullOrWhiteSpace(c.Source) ? "" : " · " + c.Source),
                FontSize = 10,
                Foreground = (Brush)FindResource("TextTertiary"),
                Margin = new Thickness(0, 2, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });
            Grid.SetColumn(text, 2);
            row.Children.Add(text);

            // The whole row is the radio's content, so a click anywhere on it picks the keeper.
            // The shared GroupName makes the choices exclusive.
            var radio = new RadioButton
            {
                GroupName = "Keeper",
                Tag = c.Id,
                IsChecked = c.Id == _keeperId,
                Content = row,
                Padding = new Thickness(4, 0, 0, 0),
                VerticalContentAlignment = VerticalAlignment.Top,
                Margin = new Thickness(4, 4, 4, 4)
            };
            // The handler is attached after IsChecked is set, so the initial checked state does
            // not raise Keeper_Checked.
            radio.Checked += Keeper_Checked;

            RecordsPanel.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(4),
                Background = c.Id == _keeperId ? (Brush)FindResource("AccentLightBrush") : Brushes.Transparent,
                Child = radio
            });
        }
    }

    private void Keeper_Checked(object sender, RoutedEventArgs e)
    {
        // Ignores events raised during a rebuild, radios without a Guid tag, and re-selection of
        // the current keeper.
        if (_building || sender is not RadioButton { Tag: Guid id } || id == _keeperId) return;
        _keeperId = id;
        _choices.Clear();        // a different keeper resets the conflict choices

        // Only the highlight backgrounds are repainted here. The rows themselves are not rebuilt
        // on a keeper change.
        foreach (var border in RecordsPanel.Children.OfType<Border>())
        {
            var radio = border.Child as RadioButton;
            var isKeeper = radio?.Tag is Guid g && g == _keeperId;
            border.Background = isKeeper ? (Brush)FindResource("AccentLightBrush") : Brushes.Transparent;
        }
        RefreshPlan();
    }

    // ---- The plan -----------------------------------------------------------

    private void RefreshPlan()
    {
        _building = true;
        try
        {
            // The plan's constructor can reject the combination with ConnectorMergeException. In
            // that case the plan becomes null, the message is shown as an error, and the field
            // panel stays empty.
            _plan = new ConnectorMergePlan(_records, _keeperId, _choices);
            ShowStatus(null);
        }
        catch (ConnectorMergeException ex)
        {
            _plan = null;
            ShowStatus(ex.Message, isError: true);
        }

        BuildFields();
        // Every rebuild clears the acknowledgement, so any change of keeper or value must be
        // reviewed again before merging. The checkbox is shown only when the plan has a conflict.
        ReviewedCheck.IsChecked = false;
        ReviewedCheck.Visibility = _plan?.Fields.Any(f => f.IsConflict) == true
            ? Visibility.Visible : Visibility.Collapsed;
        UpdateMergeButton();
        _building = false;
    }

    private void BuildFields()
    {
        FieldsPanel.Children.Clear();
        if (_plan == null) return;

        var conflicts = _plan.Fields.Count(f => f.IsConflict);
        // Fields that are not conflicts are the ones filled from another entry. For example, 5
        // fields with 2 conflicts produce "2 conflicts, 3 filled from other entries".
        var filled = _plan.Fields.Count - conflicts;
        FieldsHeading.Text = _plan.Fields.Count == 0
            ? "Nothing to review — the entries agree"
            : $"Values to review — {conflicts} conflict{(conflicts == 1 ? "" : "s")}, {filled} filled from other entries";

        foreach (var field in _plan.Fields)
        {
            var block = new StackPanel { Margin = new Thickness(0, 6, 0, 8) };
            block.Children.Add(new TextBlock
            {
                Text = field.Title + (field.IsConflict ? " — review conflict" : " — filled from another entry"),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource(field.IsConflict ? "WarningBrush" : "TextPrimary")
            });

            var combo = new ComboBox
            {
                FontSize = 11,
                Padding = new Thickness(6, 4, 6, 4),
                Margin = new Thickness(0, 4, 0, 4),
                Tag = field.Key
            };
            foreach (var option in field.Options)
            {
                // The option label uses only the first line of the summary, cut to 110 characters
                // plus an ellipsis, then the short source id.
                var firstLine = option.Summary.Split('\n')[0];
                if (firstLine.Length > 110) firstLine = firstLine[..110] + "…";
                combo.Items.Add(new ComboBoxItem
                {
                    Content = firstLine + " · ID " + option.Id.ToString("D")[..8].ToUpperInvariant(),
                    Tag = option.Id,
                    IsSelected = option.Id == field.SelectedId
                });
            }
            // SelectionChanged is attached after the items are added with IsSelected already set,
            // so the preselected item does not reach FieldChoice_Changed.
            combo.SelectionChanged += FieldChoice_Changed;
            block.Children.Add(combo);

            // If no option matches SelectedId, the first option's value is previewed instead.
            var chosen = field.Options.FirstOrDefault(o => o.Id == field.SelectedId) ?? field.Options[0];
            // Image data is shown as a picture when it decodes. Otherwise the chosen summary
            // appears in a read-only, scrollable text box.
            var image = DecodePreview(chosen.ImageData);
            if (image != null)
            {
                block.Children.Add(new Border
                {
                    Background = Brushes.White,
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(4),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Child = new Image
                    {
                        Source = image,
                        MaxHeight = 140,
                        MaxWidth = 320,
                        Stretch = Stretch.Uniform
                    }
                });
            }
            else
            {
                block.Children.Add(new TextBox
                {
                    Text = chosen.Summary,
                    IsReadOnly = true,
                    BorderThickness = new Thickness(0),
                    Background = Brushes.Transparent,
                    Padding = new Thickness(0),
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 11,
                    MaxHeight = 120,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Foreground = (Brush)FindResource("TextSecondary")
                });
            }

            FieldsPanel.Children.Add(block);
        }
    }

    /// <summary>
    /// Returns null for missing, empty or undecodable data, which makes the caller fall back to the
    /// text summary.
    /// </summary>
    private static BitmapImage? DecodePreview(byte[]? data)
    {
        if (data == null || data.Length == 0) return null;
        try
        {
            var img = new BitmapImage();
            using var ms = new System.IO.MemoryStream(data);
            img.BeginInit();
            // OnLoad reads the whole stream during EndInit, which lets the using block dispose the
            // MemoryStream as soon as the method returns. DecodePixelWidth 400 limits the memory
            // each preview uses.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.DecodePixelWidth = 400;
            img.StreamSource = ms;
            img.EndInit();
            // Freezing makes the bitmap read-only and usable across threads.
            img.Freeze();
            return img;
        }
        catch
        {
            return null;
        }
    }

    private void FieldChoice_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_building
            || sender is not ComboBox { Tag: string key }
            || (sender as ComboBox)?.SelectedItem is not ComboBoxItem { Tag: Guid sourceId }) return;
        // A later choice for the same key replaces the earlier one. The plan is then rebuilt with
        // the new choice.
        _choices[key] = sourceId;
        RefreshPlan();
    }

    private void ReviewedCheck_Changed(object sender, RoutedEventArgs e) => UpdateMergeButton();

    private void UpdateMergeButton()
    {
        // Review is required only when the plan has a conflict and the reviewed checkbox is not
        // ticked.
        var mustReview = _plan?.Fields.Any(f => f.IsConflict) == true && ReviewedCheck.IsChecked != true;
        MergeButton.IsEnabled = _plan != null && !_merged && !mustReview;
        MergeButton.Opacity = MergeButton.IsEnabled ? 1 : 0.45;
    }

    private void ShowStatus(string? message, bool isError = false)
    {
        StatusText.Text = message ?? "";
        StatusText.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
        StatusText.Foreground = (Brush)FindResource(isError ? "ErrorBrush" : "TextSecondary");
    }

    // ---- Merge --------------------------------------------------------------

    private async void Merge_Click(object sender, RoutedEventArgs e)
    {
        if (_plan == null) return;
        // The current plan is captured before the await, so the merge and MergedKeeperId both use
        // the same plan object.
        var plan = _plan;
        SetBusy(true);
        try
        {
            var summary = await ConnectorMergeService.MergeAsync(plan);
            _merged = true;
            // Setting this tells the caller to refresh its list.
            MergedKeeperId = plan.KeeperId;
            ShowStatus(summary);
            // After a merge, Cancel becomes the way to close, and Merge stays disabled because
            // _merged is set.
            CancelButton.Content = "Done";
            MergeButton.IsEnabled = false;
        }
        catch (ConnectorMergeException ex)
        {
            ShowStatus(ex.Message, isError: true);
        }
        catch (Exception ex)
        {
            // Exceptions other than ConnectorMergeException are reported with a generic prefix
            // plus the line "Nothing was removed."
            ShowStatus("The merge could not be completed: " + ex.Message
                       + "\n\nNothing was removed.", isError: true);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void SetBusy(bool busy)
    {
        ProgressText.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        // Once _merged is true, these panels stay disabled even after busy ends, so the finished
        // merge cannot be edited.
        RecordsPanel.IsEnabled = !busy && !_merged;
        FieldsPanel.IsEnabled = !busy && !_merged;
        ReviewedCheck.IsEnabled = !busy && !_merged;
        CancelButton.IsEnabled = !busy;
        if (busy) { MergeButton.IsEnabled = false; MergeButton.Opacity = 0.45; }
        else UpdateMergeButton();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // DialogResult is true only after a successful merge. Closing before any merge gives
        // false.
        DialogResult = _merged;
        Close();
    }
}
