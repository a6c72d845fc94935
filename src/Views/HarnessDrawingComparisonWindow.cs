/*
 * Builds a window that shows a checkpoint's version of the active sheet beside the current
 * version, each in its own read-only formboard canvas, with a grid of changes spanning both
 * columns underneath. OpenAsync takes the sheet id from the after snapshot, then builds and shows
 * the window. The constructor looks that id up in both snapshots, so a sheet that exists on only
 * one side shows a note there instead of a drawing. The change list comes from
 * HarnessCheckpointStore.Compare over the whole project and is then filtered down to this sheet.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using IxdeLor.Models;
using IxdeLor.Services;
using IxdeLor.ViewModels;

namespace IxdeLor.Views;

/// <summary>
/// Shows the active sheet of a checkpoint next to the same sheet now, with the list of changes
/// on that sheet underneath. Both drawings are read-only copies.
/// </summary>
public sealed class HarnessDrawingComparisonWindow : Window
{
    private HarnessDrawingComparisonWindow(HarnessSnapshot before, HarnessSnapshot after, Guid sheetId)
    {
        Title = "Compare Drawings — IxdeLor";
        Width = 1400; Height = 900;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The sheets are paired by id, not by name, so a renamed sheet still lines up; either
        // lookup is null when the sheet exists on only one side.
        var oldSheet = before.Project.Sheets.FirstOrDefault(s => s.Id == sheetId);
        var newSheet = after.Project.Sheets.FirstOrDefault(s => s.Id == sheetId);

        // Row 0 holds the two headers, row 1 the drawings and row 2 the change grid; rows 1 and 2
        // split the remaining height 3:1.
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.ColumnDefinitions.Add(new ColumnDefinition());
        root.ColumnDefinitions.Add(new ColumnDefinition());
        Content = root;

        AddHeader(root, 0, "Checkpoint: " + (oldSheet?.Name ?? "(sheet not present)"));
        AddHeader(root, 1, "Current: " + (newSheet?.Name ?? "(sheet not present)"));
        AddDrawing(root, 0, oldSheet);
        AddDrawing(root, 1, newSheet);

        // Changes with no key stay in the list along with the changes keyed to this sheet.
        var changes = HarnessCheckpointStore.Compare(before, after)
            .Where(c => c.Key is null || c.Key.Value.Sheet == sheetId).ToList();
        var grid = new DataGrid { ItemsSource = changes, IsReadOnly = true, AutoGenerateColumns = false, Margin = new Thickness(6) };
        // Each column binds to the property of the same name on the change items, and the four
        // columns share the width equally.
        foreach (var field in new[] { "Item", "Field", "Before", "After" })
            grid.Columns.Add(new DataGridTextColumn { Header = field, Binding = new System.Windows.Data.Binding(field), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        Grid.SetRow(grid, 2);
        Grid.SetColumnSpan(grid, 2);
        root.Children.Add(grid);
    }

    private static void AddHeader(Grid root, int column, string text)
    {
        var header = new TextBlock { Text = text, FontWeight = FontWeights.SemiBold, Margin = new Thickness(8, 6, 8, 4) };
        Grid.SetColumn(header, column);
        root.Children.Add(header);
    }

    private static void AddDrawing(Grid root, int column, FormboardSheet? sheet)
    {
        FrameworkElement view;
        // Only a sheet with formboard data gets a canvas, with its own view model and the release
        // lock set; a missing sheet or one without formboard data gets an explanatory note
        // instead.
        if (sheet?.FormboardData is { } board)
        {
            var canvas = new FormboardCanvas();
            canvas.SetViewModel(new FormboardViewModel(HarnessSnapshot.Copy(board)));
            canvas.SetReleaseLock(true, "Comparison copy — read only");
            // Zoom-to-fit waits for Loaded because the canvas has no laid-out size before then.
            canvas.Loaded += (_, _) => canvas.ZoomToFit();
            view = canvas;
        }
        else
        {
            view = new TextBlock
            {
                Text = sheet == null ? "This sheet does not exist on this side." : "Schematic sheets are compared by the change list below.",
                Margin = new Thickness(12), TextWrapping = TextWrapping.Wrap
            };
        }
        var frame = new Border { BorderThickness = new Thickness(1), BorderBrush = System.Windows.Media.Brushes.Gray, Margin = new Thickness(6), Child = view };
        Grid.SetRow(frame, 1);
        Grid.SetColumn(frame, column);
        root.Children.Add(frame);
    }

    /// <summary>Opens the comparison of the current project's active sheet.</summary>
    public static Task OpenAsync(HarnessSnapshot before, HarnessSnapshot after)
    {
        // A snapshot with no active sheet throws here, before any window exists; the method is not
        // async, so the caller gets the exception directly, not a faulted task.
        if (after.ActiveSheetId is not { } sheetId) throw new InvalidOperationException("Select a sheet first.");
        // The owner is whichever application window is active, or null when none is.
        var window = new HarnessDrawingComparisonWindow(before, after, sheetId)
        {
            Owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
        };
        // Show rather than ShowDialog, so the window stays open alongside the main one and the
        // returned task is already complete.
        window.Show();
        return Task.CompletedTask;
    }
}
