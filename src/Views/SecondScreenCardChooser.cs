using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using IxdeLor.Services;

namespace IxdeLor.Views;

/// <summary>
/// A lightweight in-app "which cards, in what order" chooser for the
/// second-screen per-part layouts — checkboxes to show/hide, Up/Down to
/// reorder (and move between columns when two-column is on). Every change
/// is saved straight away.
/// </summary>
public static class SecondScreenCardChooser
{
    /// <summary>
    /// Opens a popup under the anchor. Every edit is saved at once and `changed` runs after each
    /// save. StaysOpen is false, so a click outside closes it.
    /// </summary>
    public static void Show(
        UIElement anchor,
        SecondScreenCardLayout layout,
        string title,
        bool columns,
        Action changed)
    {
        var rows   = new StackPanel();
        var reset  = new Button
        {
            Content             = "Reset",
            Padding             = new Thickness(12, 4, 12, 4),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin              = new Thickness(0, 8, 0, 0),
        };

        // Saves the layout, tells the caller and redraws the list.
        void Commit()
        {
            // Saving comes before `changed` so the caller reads the persisted layout. Rebuild
            // comes last so the arrows' enabled state reflects the new order.
            SecondScreenCards.Save(layout);
            changed();
            Rebuild();
        }

        void Rebuild()
        {
            rows.Children.Clear();
            var order = layout.Order.ToArray();
            for (int i = 0; i < order.Length; i++)
            {
                // The local copy makes each row's handlers act on their own card.
                string id = order[i];                // capture for the delegates

                var row = new DockPanel
                {
                    Margin   = new Thickness(0, 2, 0, 2),
                    LastChildFill = true,
                };

                // Order controls sit at the far right of the row, after the
                // checkbox.
                var down = Arrow("\uE70D", "Move down", layout.MoveInList(id, 1, false));
                // With apply false, MoveInList only reports whether the move is possible, which
                // sets the arrow's enabled state. With true, it performs the move.
                down.Click += (_, _) => { layout.MoveInList(id, 1, apply: true);  Commit(); };
                // Right-docked children stack inward in the order they are added: Down is
                // outermost, then Up, then the column combo.
                DockPanel.SetDock(down, Dock.Right); row.Children.Add(down);

                var up = Arrow("\uE70E", "Move up", layout.MoveInList(id, -1, false));
                up.Click += (_, _) => { layout.MoveInList(id, -1, apply: true); Commit(); };
                DockPanel.SetDock(up, Dock.Right); row.Children.Add(up);

                // Column choice (Left/Right) lives in the same row as the
                // order controls.
                if (columns)
                {
                    var side = new ComboBox
                    {
                        Width    = 76,
                        Margin   = new Thickness(8, 0, 6, 0),
                        FontSize = 11,
                    };
                    side.Items.Add("Left");
                    side.Items.Add("Right");
                    // The initial selection is set before SelectionChanged is subscribed, so
                    // opening the popup doesn't trigger a save.
                    side.SelectedIndex = layout.Right.Contains(id) ? 1 : 0;
                    side.SelectionChanged += (_, _) =>
                    {
                        layout.SetRight(id, side.SelectedIndex == 1);
                        Commit();
                    };
                    DockPanel.SetDock(side, Dock.Right); row.Children.Add(side);
                }

                // Tick on the far LEFT — the user's eye goes here first to
                // toggle visibility, with the rarely-used Up/Down/Side on
                // the right where they don't compete for attention.
                var tick = new CheckBox
                {
                    Content           = layout.Title(id),
                    IsChecked         = !layout.Hidden.Contains(id),
                    VerticalAlignment = VerticalAlignment.Center,
                    FontSize          = 12,
                };
                tick.SetResourceReference(Control.ForegroundProperty, "TextPrimary");
                tick.Click += (_, _) =>
                {
                    layout.SetVisible(id, tick.IsChecked == true);
                    Commit();
                };
                // Added last so LastChildFill gives the checkbox the rest of the row.
                row.Children.Add(tick);

                rows.Children.Add(row);
            }

            // Reset is re-evaluated on every rebuild and is enabled only while the layout differs
            // from the standard one.
            reset.IsEnabled = !layout.IsStandard;
        }

        // Attached once, outside Rebuild, because the same button is reused across rebuilds;
        // attaching it inside would stack handlers.
        reset.Click += (_, _) => { layout.Reset(); Commit(); };

        var panel = new StackPanel { Margin = new Thickness(14) };
        // The width depends on whether columns are wanted (two-column
        // per-part cards) or omitted (a flat list).
        panel.MinWidth = columns ? 360 : 280;
        var headline = new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold };
        headline.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
        panel.Children.Add(headline);
        var sub = new TextBlock
        {
            Text       = columns
                ? "Tick the cards to show and pick a column. Use the arrows to change the order."
                : "Tick the cards to show. Use the arrows to change the order.",
            FontSize    = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin     = new Thickness(0, 3, 0, 8),
            // Cap the sub to the panel's minimum width so it wraps
            // inside the panel.
            MaxWidth   = columns ? 360 : 280,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        sub.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
        panel.Children.Add(sub);
        panel.Children.Add(rows);
        panel.Children.Add(reset);

        // AllowsTransparency lets the Border's rounded corners show.
        var popup = new Popup
        {
            PlacementTarget  = anchor,
            Placement        = PlacementMode.Bottom,
            StaysOpen        = false,
            AllowsTransparency = true,
            Child            = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(8),
                Child           = panel,
            },
            VerticalOffset   = 4,
        };
        // The popup is its own window, so resources resolve from the app.
        ((Border)popup.Child).SetResourceReference(Border.BackgroundProperty, "SurfaceSecondary");
        ((Border)popup.Child).SetResourceReference(Border.BorderBrushProperty, "SeparatorBrush");

        // The rows are built before opening so the popup measures its full content.
        Rebuild();
        popup.IsOpen = true;
    }

    // Small icon button used for the Up/Down order controls.
    internal static Button Arrow(string glyph, string tip, bool enabled) => new Button
    {
        Content   = new TextBlock
        {
            Text       = glyph,
            FontFamily = new System.Windows.Media.FontFamily(
                             "Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize   = 10,
        },
        Width       = 24,
        Height      = 22,
        Margin      = new Thickness(2, 0, 0, 0),
        ToolTip     = tip,
        IsEnabled   = enabled,
        Padding     = new Thickness(0),
    };
}
