/*
 * Builds the formboard side panels: a wire-coverings list rebuilt from the segment coverings, and
 * the Elements panel's category switching, section expand/collapse, debounced search and change
 * signature. Category and header clicks change the shared `_elementsCategory` and
 * `_elementsSectionExpanded` state and then call `RefreshElementsPanel`. Search keystrokes restart
 * a 250 ms timer, so that refresh runs only once typing pauses. `UpdateElementsSectionVisibility`
 * syncs section headers and dividers to the current category. `ElementsPanelSignature` folds the
 * search, the category, the expand states and every list's contents into one string that differs
 * whenever any of them differs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using CommunityToolkit.Mvvm.DependencyInjection;
using IxdeLor.Models;
using IxdeLor.ViewModels;
using IxdeLor.Views;
using DrawingPoint = System.Windows.Point;

namespace IxdeLor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds the whole list from scratch on every call; the delete handler below calls it again
    /// after changing the data.
    /// </summary>
    private void RefreshCoveringsList()
    {
        // Children are cleared before the null check, so the list is left empty when no formboard
        // data is loaded.
        CoveringsList.Children.Clear();
        
        var fb = _viewModel?.FormboardViewModel;
        if (fb?.Data == null) return;

        var segmentCoverings = fb.Data.SegmentCoverings;
        
        // An empty dictionary shows a placeholder instead of the summary and rows.
        if (segmentCoverings.Count == 0)
        {
            CoveringsList.Children.Add(new TextBlock
            {
                Text = "No wire coverings",
                FontSize = 11,
                Foreground = (System.Windows.Media.Brush)FindResource("TextSecondary"),
                Margin = new System.Windows.Thickness(4, 8, 4, 4)
            });
            return;
        }

        // Coverings are counted across all segments, while segments are counted by key; e.g. two
        // keys holding 3 and 1 coverings give "4 coverings on 2 segments".
        var totalCovering = segmentCoverings.Values.Sum(list => list.Count);
        CoveringsList.Children.Add(new Border
        {
            Background = (System.Windows.Media.Brush)FindResource("SurfaceTertiary"),
            CornerRadius = new System.Windows.CornerRadius(6),
            Padding = new System.Windows.Thickness(8),
            Margin = new System.Windows.Thickness(0, 0, 0, 8),
            Child = new TextBlock
            {
                Text = $"{totalCovering} covering{(totalCovering != 1 ? "s" : "")} on {segmentCoverings.Count} segment{(segmentCoverings.Count != 1 ? "s" : "")}",
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = (System.Windows.Media.Brush)FindResource("TextPrimary")
            }
        });

        // Produces one row per covering rather than per segment, so a segment with several
        // coverings yields several rows sharing the same key.
        foreach (var kvp in segmentCoverings) 
        {
            var segmentKey = kvp.Key;
            var coverings = kvp.Value;
            foreach (var cov in coverings)
            { 
                var row = new Grid();
                // The auto column holds the colour swatch, and the star column gives the
                // description the remaining width.
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });

                // Color swatch
                var swatch = new System.Windows.Controls.Border
                {
                    Width = 14,
                    Height = 14,
                    CornerRadius = new System.Windows.CornerRadius(3),
                    Background = new System.Windows.Media.SolidColorBrush(FormboardCanvas.ColorFromHexStatic(cov.Color)),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new System.Windows.Thickness(0, 0, 8, 0)
                };
                System.Windows.Controls.Grid.SetColumn(swatch, 0);
                row.Children.Add(swatch);

                // Description
                var descPanel = new StackPanel();
                descPanel.Children.Add(new TextBlock
                {
                    Text = WireCovering.GetDisplayName(cov.Type),
                    FontSize = 12,
                    FontWeight = System.Windows.FontWeights.Medium,
                    Foreground = (System.Windows.Media.Brush)FindResource("TextPrimary")
                });

                // Wire label (resolve GUID if possible)
                var parts = segmentKey.Split(':');
                
                // Segment keys are parsed as "<wire Guid>:<segment>". A key that doesn't split
                // into exactly two parts, or whose first part isn't a Guid, gets no second line at
                // all.
                if (parts.Length == 2 && Guid.TryParse(parts[0], out var wireGuid))
                {
                    // The lookup matches on the wire's Guid `Id` but displays its `WireId`; if no
                    // wire matches, the raw key is shown instead.
                    var wire = fb.Wires.FirstOrDefault(w => w.Id == wireGuid);
                    descPanel.Children.Add(new TextBlock
                    {
                        Text = wire != null ? $"Wire: {wire.WireId}, Seg {parts[1]}" : segmentKey,
                        FontSize = 10,
                        Foreground = (System.Windows.Media.Brush)FindResource("TextSecondary")
                    });
                }
                
                System.Windows.Controls.Grid.SetColumn(descPanel, 1);
                row.Children.Add(descPanel);

                // Make row clickable - zoom to segment
                var rowBorder = new System.Windows.Controls.Border
                {
                    Child = row,
                    Padding = new System.Windows.Thickness(8, 6, 8, 6),
                    CornerRadius = new System.Windows.CornerRadius(4),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Background = System.Windows.Media.Brushes.Transparent
                };

                // Capture variables for the closure
                var capturedKey = segmentKey;
                
                // The key is re-parsed and the wire looked up again at click time, so a wire
                // removed since the row was built simply makes the click do nothing.
                rowBorder.MouseLeftButtonDown += (s, ev) =>
                {
                    // Zoom to the segment midpoint
                    var keyParts = capturedKey.Split(':');
                    if (keyParts.Length == 2 && Guid.TryParse(keyParts[0], out var wId))
                    {
                        var wire = fb.Wires.FirstOrDefault(wire => wire.Id == wId);
                        if (wire?.StartNode != null && wire.EndNode != null)
                        {
                            // Centres on the midpoint between the wire's start and end node
                            // positions, not on a point within the segment; e.g. nodes at (0,0)
                            // and (100,40) give (50,20).
                            var midpoint = new Point2D(
                                (wire.StartNode.Position.X + wire.EndNode.Position.X) / 2,
                                (wire.StartNode.Position.Y + wire.EndNode.Position.Y) / 2
                            );
                            FormboardCanvas?.CenterOnPosition(midpoint);
                            FormboardCanvas?.RefreshCanvas();
                        }
                    }
                };

                // Hover applies a faint blue tint with a low alpha, and `MouseLeave` restores the
                // transparent background. A transparent rather than null background keeps the
                // whole row hit-testable.
                rowBorder.MouseEnter += (s, ev) => ((System.Windows.Controls.Border)s).Background =
                    new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromArgb(0x0D, 0x00, 0x7A, 0xFF));
                rowBorder.MouseLeave += (s, ev) => ((System.Windows.Controls.Border)s).Background = System.Windows.Media.Brushes.Transparent;

                // Context menu for delete
                var contextMenu = new System.Windows.Controls.ContextMenu();
                // The covering Id and segment key are copied per iteration, so each menu item
                // deletes its own covering.
                var capturedCovId = cov.Id;
                var capturedSegKey = segmentKey;
                var deleteItem = new System.Windows.Controls.MenuItem
                {
                    Header = $"Delete {WireCovering.GetDisplayName(cov.Type)}",
                    Foreground = System.Windows.Media.Brushes.Red
                };
                // Removes every covering with the captured Id from that segment's list. It drops
                // the key once the list is empty, so the summary's segment count and the panel
                // signature don't include empty segments.
                deleteItem.Click += (s, ev) =>
                {
                    if (fb.Data.SegmentCoverings.TryGetValue(capturedSegKey, out var coverings))
                    {
                        coverings.RemoveAll(c => c.Id == capturedCovId);
                        if (coverings.Count == 0)
                            fb.Data.SegmentCoverings.Remove(capturedSegKey);
                    }
                    // After editing the data it marks the formboard dirty, redraws the canvas and
                    // rebuilds this list, which discards the row that was just clicked.
                    fb.HasUnsavedChanges = true;
                    FormboardCanvas?.RefreshCanvas();
                    RefreshCoveringsList();
                };
                contextMenu.Items.Add(deleteItem);
                rowBorder.ContextMenu = contextMenu;

                CoveringsList.Children.Add(rowBorder);
            }
        }
    }

    /// <summary>
    /// A section belongs to the current category only if its key appears in that category's key
    /// array; an unknown category hides every section.
    /// </summary>
    private bool ElementsSectionShown(string key) =>
        ElementsCategorySections.TryGetValue(_elementsCategory, out var keys) &&
        Array.IndexOf(keys, key) >= 0;

    /// <summary>
    /// Whether a section's rows are built: it belongs to the current category and is expanded, or
    /// a search is running (a search opens every section that has matches).
    /// </summary>
    private bool ElementsSectionVisible(string key) =>
        ElementsSectionShown(key) &&
        ((_elementsSectionExpanded.TryGetValue(key, out var open) && open) ||
         !string.IsNullOrEmpty(ElementsSearchBox?.Text?.Trim()));

    /// <summary>
    /// Clicks whose Tag isn't a known category are ignored. Clicking the category already selected
    /// returns early and skips the rebuild.
    /// </summary>
    private void ElementsCategory_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element || element.Tag is not string category ||
            !ElementsCategorySections.ContainsKey(category))
            return;

        if (_elementsCategory == category) return;
        _elementsCategory = category;
        RefreshElementsPanel();
    }

    /// <summary>
    /// Replaces the list's RenderTransform, then fades it from 0 to 1 while sliding it down 6 px
    /// over 150 ms. Only the slide is eased; the fade is linear.
    /// </summary>
    private static void AnimateSectionOpen(UIElement list)
    {
        var shift = new TranslateTransform(0, -6);
        list.RenderTransform = shift;
        list.Opacity = 0;
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        list.BeginAnimation(UIElement.OpacityProperty,
            new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150)));
        shift.BeginAnimation(TranslateTransform.YProperty,
            new System.Windows.Media.Animation.DoubleAnimation(-6, 0, TimeSpan.FromMilliseconds(150))
            {
                EasingFunction = ease
            });
    }

    /// <summary>
    /// Only keys already present in `_elementsSectionExpanded` toggle, so that dictionary must be
    /// seeded with every section key for headers to respond.
    /// </summary>
    private void ElementsSectionHeader_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement element || element.Tag is not string key ||
            !_elementsSectionExpanded.ContainsKey(key))
            return;

        _elementsSectionExpanded[key] = !_elementsSectionExpanded[key];
        RefreshElementsPanel();
    }

    private void UpdateElementsSectionVisibility()
    {
        // Whitespace-only text counts as not searching, matching the trimmed test in
        // `ElementsSectionVisible`.
        bool searching = !string.IsNullOrEmpty(ElementsSearchBox?.Text?.Trim());
        void ApplySection(string key, TextBlock chevron, TextBlock count, Panel list) =>
            UpdateElementsSectionHeader(key, chevron, count, list, searching);
        // Each of the eight section keys is paired with its own chevron, count and list controls;
        // a new section needs its own line here.
        ApplySection("connectors", ElementsChevronConnectors, ElementsCountConnectors, ElementsConnectorsList);
        ApplySection("wires", ElementsChevronWires, ElementsCountWires, ElementsWiresList);
        ApplySection("functions", ElementsChevronFunctions, ElementsCountFunctions, ElementsFunctionsList);
        ApplySection("splices", ElementsChevronSplices, ElementsCountSplices, ElementsSplicesList);
        ApplySection("branches", ElementsChevronBranches, ElementsCountBranches, ElementsBranchNodesList);
        ApplySection("labels", ElementsChevronLabels, ElementsCountLabels, ElementsLabelsList);
        ApplySection("coverings", ElementsChevronCoverings, ElementsCountCoverings, ElementsCoveringsList);
        ApplySection("notes", ElementsChevronNotes, ElementsCountNotes, ElementsNotesList);

        // Hide an orphaned divider that has no section visible after it.
        bool anyShown = false;
        // Within the host, Borders with a string Tag are sections and Borders with a null Tag are
        // dividers. A divider is judged only by the section directly after it.
        var children = ElementsSectionsHost.Children;
        for (int i = 0; i < children.Count; i++)
        {
            if (children[i] is not Border border || border.Tag is not string key) continue;

            bool shown = ElementsSectionShown(key);
            border.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;

            // A divider is visible only if the next section is shown and some earlier section was
            // shown. For example, hidden A, divider, shown B leaves the divider collapsed, because
            // `anyShown` is still false when B is checked.
            if (i > 0 && children[i - 1] is Border above && above.Tag is null)
                above.Visibility = shown && anyShown ? Visibility.Visible : Visibility.Collapsed;

            // `anyShown` is updated after the divider check, so it reflects only sections before
            // the current one.
            anyShown |= shown;
        }
    }

    private void ElementsSearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Uses the untrimmed text, so whitespace alone still shows the clear button even though no
        // search runs.
        bool hasText = !string.IsNullOrEmpty(ElementsSearchBox.Text);
        ElementsSearchClear.Visibility = hasText ? Visibility.Visible : Visibility.Collapsed;

        // The timer is created lazily, once; its Tick stops it first so each countdown refreshes
        // the panel only one time.
        if (_elementsSearchTimer == null)
        {
            _elementsSearchTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(250)
            };
            _elementsSearchTimer.Tick += (s, args) =>
            {
                _elementsSearchTimer!.Stop();
                RefreshElementsPanel();
            };
        }

        // Stopping and restarting on every keystroke resets the countdown, so the refresh fires
        // 250 ms after the last change.
        _elementsSearchTimer.Stop();
        _elementsSearchTimer.Start();
    }

    /// <summary>
    /// Setting the text raises `TextChanged`, which hides the clear button and schedules the
    /// refresh; focus returns to the box for further typing.
    /// </summary>
    private void ElementsSearchClear_Click(object sender, MouseButtonEventArgs e)
    {
        ElementsSearchBox.Text = string.Empty;
        ElementsSearchBox.Focus();
    }

    /// <summary>
    /// The header holds the search text, the category, the view model's identity hash and each
    /// section's expand state as key plus '+' or '-'. `RuntimeHelpers.GetHashCode` ignores any
    /// `GetHashCode` override, so a different view model instance changes the signature.
    /// </summary>
    private string ElementsPanelSignature(FormboardViewModel? fb, string search)
    {
        var sb = new StringBuilder();
        sb.Append(search).Append('|')
          .Append(_elementsCategory).Append('|')
          .Append(fb == null ? 0 : RuntimeHelpers.GetHashCode(fb)).Append('|');
        foreach (var kvp in _elementsSectionExpanded)
            sb.Append(kvp.Key).Append(kvp.Value ? '+' : '-');

        // With no view model, only the header is returned.
        if (fb == null) return sb.ToString();

        // List contents and settings
        sb.Append("\nN");
        foreach (var node in fb.Nodes)
            sb.Append(node.Id).Append(';').Append(node.Designator).Append(';')
              .Append(node.EffectivePartNumber).Append(';').Append(node.Location).Append('\n');
        sb.Append('W');
        // Each wire endpoint appends node id, pin number, splice id and splice pin with no
        // separator between them; null parts contribute nothing.
        foreach (var wire in fb.Wires)
            sb.Append(wire.Id).Append(';').Append(wire.WireId).Append(';')
              .Append(wire.StartNode?.Id).Append(wire.StartPin?.Number).Append(wire.StartSplice?.Id).Append(wire.StartSplicePin).Append(';')
              .Append(wire.EndNode?.Id).Append(wire.EndPin?.Number).Append(wire.EndSplice?.Id).Append(wire.EndSplicePin).Append(';')
              .Append(wire.Gauge).Append(';').Append(wire.Color).Append(';').Append(wire.WireFunction).Append('\n');
        sb.Append('S');
        foreach (var splice in fb.Splices)
            sb.Append(splice.Id).Append(';').Append(splice.Designator).Append(';')
              .Append(splice.PartNumber).Append(';').Append(splice.Type).Append('\n');
        sb.Append('B');
        foreach (var node in fb.BranchNodes)
            sb.Append(node.Id).Append(';').Append(node.Name).Append(';').Append(node.Label).Append('\n');
        sb.Append('L');
        foreach (var label in fb.BranchLabels)
            sb.Append(label.Id).Append(';').Append(label.Designator).Append(';')
              .Append(label.Name).Append(';').Append(label.BradyPartNumber).Append(';')
              .Append(label.LabelStyle).Append('\n');
        sb.Append('C');
        // Each covering is appended under its segment key and terminated by a comma, so adding,
        // deleting or editing a covering changes the string.
        foreach (var kvp in fb.Data.SegmentCoverings)
        {
            sb.Append(kvp.Key).Append(':');
            foreach (var cov in kvp.Value)
                sb.Append(cov.Id).Append(';').Append(cov.Type).Append(';').Append(cov.Size).Append(';')
                  .Append(cov.Label).Append(';').Append(cov.PartNumber).Append(';').Append(cov.Material).Append(',');
            sb.Append('\n');
        }

        sb.Append('T');
        // Notes contribute only Id and text, so other note properties don't affect the signature.
        foreach (var note in fb.Notes)
            sb.Append(note.Id).Append(';').Append(note.Text).Append('\n');

        return sb.ToString();
    }
}
