/*
 * Builds the inspector sidebar as a vertical stack of foldable cards, all created in code from an
 * InspectorCardContext. Show clears the panel and rebuilds every card listed in
 * InspectorCards.Shown whose scope fits the current sheet, wrapping a body chosen by id in the
 * common Card frame. Fold state, order, hiding and notes text are read from and written back
 * through InspectorCards, while the bodies take their data and click callbacks from the context
 * and hand actions back to the host. Some state outlives a rebuild: the search text and a
 * pending-notes flush delegate are kept per instance, and the tip position is static.
 */
namespace IxdeLor.Views;

using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using IxdeLor.Models;
using IxdeLor.Services;
using IxdeLor.ViewModels;
using H = System.Windows.HorizontalAlignment;
using V = System.Windows.VerticalAlignment;
using O = System.Windows.Controls.Orientation;

/// <summary>
/// The inspector's cards, built in code. A card is a rounded panel with a
/// header you can fold and a body.
/// </summary>
public sealed class InspectorCardsView : StackPanel
{
    /// <summary>
    /// A comma-separated family list, so WPF uses the first of the two fonts it can find for the
    /// glyph text built by Icon.
    /// </summary>
    private const string IconFont = "Segoe Fluent Icons, Segoe MDL2 Assets";

    // Results shown in the card. The user can open the review, which shows everything.
    private const int FindLimit = 8;
    /// <summary>
    /// Review findings shown before the card switches to an "and N more" note.
    /// </summary>
    private const int FindingLimit = 5;
    /// <summary>
    /// Recent projects listed; any further entries in the context's list are simply not shown.
    /// </summary>
    private const int RecentLimit = 6;

    /// <summary>
    /// The most recent context, kept so Show can compare projects and so each card's "Configure
    /// Cards…" menu item reaches the current host, even after a rebuild.
    /// </summary>
    private InspectorCardContext _context;
    /// <summary>
    /// Set by NotesBody to save the notes box at once. Show and the Unloaded handler call it before
    /// the box is discarded, so text still waiting on the save timer is written.
    /// </summary>
    private System.Action _flushNotes;
    /// <summary>
    /// The search text, kept on the instance so a rebuild recreates the find box with what the user
    /// had typed.
    /// </summary>
    private string _findText = "";

    public InspectorCardsView()
    {
        // The notes card saves on a short timer while the user types.
        // If the view goes away before that timer fires, the most recent
        // characters would be lost without anyone knowing. Writing them out
        // here is cheap and makes the notes trustworthy.
        Unloaded += (_, _) => _flushNotes?.Invoke();
    }

    /// <summary>
    /// Builds the cards. Callers pass the project as well as the sheet so the
    /// project cards still appear on schematic pages.
    ///
    /// <para>Rebuilding wipes whatever the user had typed in the search box, so</para>
    /// <para>when keyboard focus is already inside this panel and the project is</para>
    /// <para>the same, the call is ignored unless forced.</para>
    /// </summary>
    public void Show(InspectorCardContext context, bool force = false)
    {
        // A rebuild is skipped only when all of these hold: not forced, keyboard focus is inside
        // the panel, a previous context exists, and the project object is the same one. A change
        // of sheet within the same project does not rebuild while the user is typing here.
        if (!force && IsKeyboardFocusWithin && _context != null && _context.Project == context.Project)
            return;

        // Flushing before Children.Clear saves the old notes box's pending text. The delegate is
        // then cleared, so only a notes card built in this pass can register a new one.
        _flushNotes?.Invoke();
        _flushNotes = null;
        _context = context;
        Children.Clear();

        // Cards whose scope is Both always pass. Other cards pass only when their scope matches
        // the kind of sheet, so a schematic-only card is skipped on a formboard.
        var scope = context.IsFormboard ? InspectorCardScope.Formboard : InspectorCardScope.Schematic;
        foreach (var id in InspectorCards.Shown)
        {
            var info = InspectorCards.Info(id);
            // Ids with no registered info are dropped silently rather than shown as an empty card.
            if (info is null || info.Scope != InspectorCardScope.Both && info.Scope != scope) continue;
            Children.Add(Card(info, Body(id, context)));
        }

        // Only cards have been added at this point, so zero children means every shown card was
        // filtered out or the shown list is empty.
        if (Children.Count == 0)
            Children.Add(Note("No cards are shown. Add shortcuts, tips, wire search and more from Configure Cards.", center: true));

        // The configure link is added after the cards and is a TextBlock, so it never appears in
        // ShownCardIds, which only reads Border children.
        var manage = Link("Configure cards…", () => context.ConfigureCards?.Invoke());
        manage.HorizontalAlignment = H.Center;
        manage.Margin = new Thickness(0, 2, 0, 6);
        manage.ToolTip = "Choose which cards appear here and in what order. You can also right-click the sidebar.";
        Children.Add(manage);
    }

    /// <summary>One card on its own, for the customisation view that previews them.</summary>
    public FrameworkElement BuildCard(string id, InspectorCardContext context)
    {
        // An unknown id yields null, and callers must handle that. This does not touch Children.
        // It does replace _context, and building the notes card here also replaces _flushNotes.
        var info = InspectorCards.Info(id);
        if (info is null) return null;
        _context = context;
        return Card(info, Body(id, context));
    }

    /// <summary>The cards on this sheet in order. For tests and for the settings view.</summary>
    public IReadOnlyList<string> ShownCardIds =>
        [.. Children.OfType<Border>().Select(card => card.Tag).OfType<string>()];

    // ---- Markup ----------------------------------------------------------

    private FrameworkElement Body(string id, InspectorCardContext context) => id switch
    {
        "sheet" => SheetBody(context),
        "shortcuts" => ShortcutsBody(context),
        "tips" => TipsBody(context),
        "stats" => StatsBody(context),
        "gauges" => GaugesBody(context),
        "status" => StatusBody(context),
        "find" => FindBody(context),
        "review" => ReviewBody(context),
        "checkpoints" => CheckpointsBody(context),
        "actions" => ActionsBody(context),
        "notes" => NotesBody(context),
        "recent" => RecentBody(context),
        _ => Note(""),
    };

    /// <summary>
    /// The frame shared by all cards: a header row that toggles the body and a right-click menu.
    /// The card id is stored in Tag, which is how ShownCardIds finds cards again.
    /// </summary>
    private Border Card(InspectorCardInfo info, FrameworkElement body)
    {
        var panel = new Border
        {
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 0, 10),
            Tag = info.Id,
        };
        // Resource references rather than fixed brushes, so the card follows the current theme's
        // resources.
        panel.SetResourceReference(Border.BackgroundProperty, "SurfaceSecondary");
        panel.SetResourceReference(Border.BorderBrushProperty, "SeparatorBrush");

        var stack = new StackPanel();
        panel.Child = stack;

        // Header row: icon, title and a chevron showing the fold state.
        var header = new Border
        {
            Background = Brushes.Transparent,
            Padding = new Thickness(12, 9, 10, 9),
            Cursor = Cursors.Hand,
            ToolTip = "Click to fold or unfold. Right-click for more.",
        };
        // The middle star column holds the title and lets it trim with an ellipsis, while the icon
        // and fold glyph keep their natural widths.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var icon = Icon(info.Glyph, 13, "AccentBrush");
        icon.Margin = new Thickness(0, 0, 8, 0);
        grid.Children.Add(icon);

        var title = Text(info.Title, 12, "TextPrimary", FontWeights.SemiBold);
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        Grid.SetColumn(title, 1);
        grid.Children.Add(title);

        // Starts empty. SetCollapsed below fills in the glyph for the stored state.
        var chevron = Icon("", 9, "TextTertiary");
        Grid.SetColumn(chevron, 2);
        grid.Children.Add(chevron);
        header.Child = grid;
        stack.Children.Add(header);

        var bodyHost = new Border { Padding = new Thickness(12, 0, 12, 12), Child = body };
        stack.Children.Add(bodyHost);

        // Keeps body visibility and the glyph in step. All fold changes go through here, both the
        // initial one and clicks.
        void SetCollapsed(bool collapsed)
        {
            bodyHost.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
            chevron.Text = collapsed ? "\uE76C" : "\uE70D";
        }
        // The saved fold state is applied when the card is built, so folds persist across
        // rebuilds.
        SetCollapsed(InspectorCards.IsCollapsed(info.Id));

        header.MouseLeftButtonUp += (_, e) =>
        {
            // A visible body means this click folds it. The new state is stored first, so the next
            // rebuild reproduces it, and is then applied. Handled stops the click from reaching
            // parent elements.
            var folded = bodyHost.Visibility == Visibility.Visible;
            InspectorCards.SetCollapsed(info.Id, folded);
            SetCollapsed(folded);
            e.Handled = true;
        };

        // The right-click menu hides the card or moves it within the shown order.
        var menu = new ContextMenu();
        // These menu actions only change InspectorCards. Any rebuild that follows is not started
        // here.
        menu.Items.Add(MenuItem("Hide This Card", () => InspectorCards.Hide(info.Id)));

        var up = MenuItem("Move Up", () => InspectorCards.Move(info.Id, -1));
        var down = MenuItem("Move Down", () => InspectorCards.Move(info.Id, +1));
        menu.Items.Add(up);
        menu.Items.Add(down);
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuItem("Configure Cards…", () => _context?.ConfigureCards?.Invoke()));
        // Enabled states are worked out each time the menu opens, because the order may have
        // changed since the card was built. A card missing from Shown, such as a preview, gets
        // index -1 and both moves are disabled. The first card can only move down, and the last
        // can only move up.
        menu.Opened += (_, _) =>
        {
            var shown = InspectorCards.Shown.ToList();
            var index = shown.IndexOf(info.Id);
            up.IsEnabled = index > 0;
            down.IsEnabled = index >= 0 && index < InspectorCards.Shown.Count - 1;
        };
        panel.ContextMenu = menu;

        return panel;
    }

    /// <summary>
    /// A small wrapper so each menu entry is a single line above. The action runs on every Click.
    /// </summary>
    private static MenuItem MenuItem(string header, System.Action action)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => action();
        return item;
    }

    // ---- Card bodies -----------------------------------------------------

    private FrameworkElement SheetBody(InspectorCardContext context)
    {
        // A blank or missing sheet name falls back to "Untitled sheet". With no sheet at all, the
        // detail line says so instead of showing the type and release name.
        var stack = new StackPanel();
        var name = Text(string.IsNullOrWhiteSpace(context.Sheet?.Name) ? "Untitled sheet" : context.Sheet.Name,
            13, "TextPrimary", FontWeights.SemiBold);
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        stack.Children.Add(name);

        var detail = Text(context.Sheet is null ? "No sheet open"
            : $"{context.Sheet.SheetType} workspace · {DrawingRelease.DisplayName(context.Sheet)}", 11, "TextSecondary");
        detail.Margin = new Thickness(0, 3, 0, 10);
        stack.Children.Add(detail);

        // The label and command both come from the context, so the host decides what the button
        // says and does.
        stack.Children.Add(ActionButton(context.SheetSettingsLabel, context.SheetSettings));
        return stack;
    }

    private FrameworkElement ShortcutsBody(InspectorCardContext context)
    {
        var stack = new StackPanel();
        // Groups are chosen by sheet kind. Each group gets a caption with no top margin when first
        // and 10 otherwise, followed by one row per shortcut.
        var groups = context.IsFormboard ? InspectorGuides.Formboard : InspectorGuides.Schematic;

        foreach (var group in groups)
        {
            stack.Children.Add(Caption(group.Title, stack.Children.Count == 0 ? 0 : 10));
            foreach (var shortcut in group.Items)
            {
                var row = new Grid { Margin = new Thickness(0, 0, 0, 4) };
                // The key column has a minimum width of 84, so descriptions line up across rows
                // even when key labels differ in length.
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MinWidth = 84 });
                row.ColumnDefinitions.Add(new ColumnDefinition());

                var keyBorder = new Border
                {
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(6, 1, 6, 2),
                    HorizontalAlignment = H.Left,
                    VerticalAlignment = V.Top,
                    Margin = new Thickness(0, 0, 8, 0),
                };
                keyBorder.SetResourceReference(Border.BackgroundProperty, "SurfaceTertiary");
                keyBorder.Child = Text(shortcut.Keys, 10.5, "TextPrimary", FontWeights.SemiBold);
                row.Children.Add(keyBorder);

                var what = Text(shortcut.Does, 11.5, "TextSecondary");
                what.TextWrapping = TextWrapping.Wrap;
                what.VerticalAlignment = V.Center;
                Grid.SetColumn(what, 1);
                row.Children.Add(what);

                stack.Children.Add(row);
            }
        }
        return stack;
    }

    private FrameworkElement TipsBody(InspectorCardContext context)
    {
        // The text and counter start empty. The local Show fills them, and the "Next tip" link
        // calls it again after advancing the shared offset.
        var tips = context.IsFormboard ? InspectorGuides.FormboardTips : InspectorGuides.SchematicTips;
        var stack = new StackPanel();

        var tip = Text("", 12, "TextPrimary");
        tip.TextWrapping = TextWrapping.Wrap;
        tip.LineHeight = 17;
        stack.Children.Add(tip);

        var footer = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        var position = Text("", 10.5, "TextTertiary");
        position.VerticalAlignment = V.Center;
        footer.Children.Add(position);

        var next = Link("Next tip", () => { _tipOffset++; Show(); });
        next.HorizontalAlignment = H.Right;
        footer.Children.Add(next);
        stack.Children.Add(footer);

        void Show()
        {
            // The double modulo keeps the index in range even if the offset is negative. For
            // example, with 12 tips and an offset of 40: 40 % 12 = 4, and (4 + 12) % 12 = 4, so
            // the card shows tips[4] labelled "Tip 5 of 12".
            var index = (_tipOffset % tips.Count + tips.Count) % tips.Count;
            tip.Text = tips[index];
            position.Text = $"Tip {index + 1} of {tips.Count}";
        }
        Show();
        return stack;
    }

    private FrameworkElement StatsBody(InspectorCardContext context)
    {
        // Two columns, so tiles fill left to right in pairs. The sheet-count tile is always last.
        var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2 };

        void Tile(string value, string caption)
        {
            var cell = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            cell.Children.Add(Text(value, 16, "TextPrimary", FontWeights.SemiBold));
            cell.Children.Add(Text(caption, 10.5, "TextSecondary"));
            grid.Children.Add(cell);
        }

        // Formboard counts come from the formboard model. The fourth tile sums wire lengths, and
        // wires whose length cannot be worked out are counted instead of breaking the card.
        if (context.IsFormboard && context.Formboard is { } formboard)
        {
            Tile(formboard.Nodes.Count.ToString(), "Connectors");
            Tile(formboard.Wires.Count.ToString(), "Wires");
            Tile(formboard.Splices.Count.ToString(), "Splices");

            var length = 0.0;
            var unresolved = 0;
            foreach (var wire in formboard.Wires)
            {
                double? value = null;
                // A wire is unresolved when the length call throws, returns null or returns a
                // non-finite value. Only resolved wires add to the total. For example, 5 wires
                // with 1 unresolved give a tile captioned "Wire length (1 unresolved)".
                try { value = LengthService.WireLengthPoints(wire); } catch (System.Exception) { }
                if (value is double metres && double.IsFinite(metres)) length += metres;
                else unresolved++;
            }
            Tile(LengthService.FormatPoints(length, formboard.LengthUnit),
                unresolved == 0 ? "Total wire length" : $"Wire length ({unresolved} unresolved)");
        }
        else if (!context.IsFormboard && context.Schematic is { } schematic)
        {
            Tile(schematic.Symbols.Count.ToString(), "Symbols");
            Tile(schematic.Wires.Count.ToString(), "Wires");
            Tile(schematic.Splices.Count.ToString(), "Splices");
        }
        else
        {
            // Returns before the sheet-count tile, so with no matching model the card shows only
            // this note.
            return Note("Open a sheet to see its counts.");
        }

        // A missing project counts as zero sheets.
        var sheets = context.Project?.Sheets.Count ?? 0;
        Tile(sheets.ToString(), "Sheets in the project");
        return grid;
    }

    private FrameworkElement GaugesBody(InspectorCardContext context)
    {
        // The wire list depends on the sheet kind. A missing model gives an empty sequence, which
        // ends in the "No wires" note.
        IEnumerable<string> gauges = context.IsFormboard
            ? context.Formboard?.Wires.Select(w => w.Gauge) ?? []
            : context.Schematic?.Wires.Select(w => w.Gauge) ?? [];

        // Blank gauges are grouped as "Not set" and values are trimmed. Grouping ignores case, so
        // " 0.5" and "0.5" form one row. Rows are sorted by count, largest first, with ties
        // ordered alphabetically.
        var counts = gauges
            .Select(g => string.IsNullOrWhiteSpace(g) ? "Not set" : g.Trim())
            .GroupBy(g => g, System.StringComparer.OrdinalIgnoreCase)
            .Select(group => (Gauge: group.Key, Count: group.Count()))
            .OrderByDescending(g => g.Count)
            .ThenBy(g => g.Gauge, System.StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (counts.Count == 0) return Note("No wires on this sheet yet.");

        var stack = new StackPanel();
        // After sorting, the first row has the largest count and sets the scale for every bar.
        var biggest = counts[0].Count;
        foreach (var (gauge, count) in counts)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 5) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(66) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MinWidth = 26 });

            var label = Text(gauge, 11.5, "TextPrimary");
            label.TextTrimming = TextTrimming.CharacterEllipsis;
            row.Children.Add(label);

            // A proportion bar, filled in the remainder so every row is a fixed width.
            var track = new Grid { VerticalAlignment = V.Center, Margin = new Thickness(4, 0, 6, 0) };
            // The bar sits in the first star column, sized by count, and the second column takes
            // biggest minus count. If biggest is 10 and this row has 3, the split is 3* to 7* and
            // the bar fills 30% of the track. The top row's second column is 0*, so its bar fills
            // the whole track.
            track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(count, GridUnitType.Star) });
            track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(biggest - count, GridUnitType.Star) });
            // The minimum width of 3 keeps a row with a tiny share from showing no bar at all.
            var bar = new Border { Height = 6, CornerRadius = new CornerRadius(3), MinWidth = 3 };
            bar.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
            track.Children.Add(bar);
            Grid.SetColumn(track, 1);
            row.Children.Add(track);

            var number = Text(count.ToString(), 11.5, "TextSecondary", FontWeights.SemiBold);
            number.HorizontalAlignment = H.Right;
            Grid.SetColumn(number, 2);
            row.Children.Add(number);

            stack.Children.Add(row);
        }
        return stack;
    }

    private FrameworkElement StatusBody(InspectorCardContext context)
    {
        var sheet = context.Sheet;
        // Every line below needs a sheet, so a missing sheet gets a note instead of an empty
        // badge.
        if (sheet is null) return Note("Open a sheet to see its drawing status.");

        var stack = new StackPanel();

        var badge = new StackPanel { Orientation = O.Horizontal };
        var dot = new Border
        {
            Width = 8,
            Height = 8,
            CornerRadius = new CornerRadius(4),
            Margin = new Thickness(0, 1, 7, 0),
            VerticalAlignment = V.Center,
        };
        // The badge colour is a string converted with BrushConverter. If it cannot be parsed, the
        // dot uses the theme's tertiary text brush instead of failing the card.
        try { dot.Background = (Brush)new BrushConverter().ConvertFromString(DrawingRelease.BadgeColor(sheet)); }
        catch (System.Exception) { dot.SetResourceReference(Border.BackgroundProperty, "TextTertiary"); }
        badge.Children.Add(dot);
        badge.Children.Add(Text(DrawingRelease.DisplayName(sheet), 13, "TextPrimary", FontWeights.SemiBold));
        stack.Children.Add(badge);

        // Each detail line is added only when it has a value. The lines are joined with newlines,
        // and the fallback sentence is used when all three are empty.
        var detail = new List<string>();
        var revision = DrawingRelease.RevisionOf(sheet);
        if (!string.IsNullOrWhiteSpace(revision)) detail.Add("Revision " + revision);
        var number = DrawingRelease.DrawingNumberOf(sheet);
        if (number.Length > 0) detail.Add("Drawing " + number);
        var released = DrawingRelease.ReleasedSummary(sheet);
        if (released != null && released.Length > 0) detail.Add(released);
        var info = Text(detail.Count == 0 ? "No revision or drawing number yet." : string.Join("\n", detail),
            11, "TextSecondary");
        info.TextWrapping = TextWrapping.Wrap;
        info.Margin = new Thickness(0, 4, 0, 10);
        stack.Children.Add(info);

        stack.Children.Add(ActionButton("Revision Manager…", context.RevisionManager));
        return stack;
    }

    private FrameworkElement FindBody(InspectorCardContext context)
    {
        var stack = new StackPanel();

        // Built from _findText, so a rebuild keeps the query. Each keystroke stores the text and
        // rebuilds the results.
        var box = new TextBox
        {
            Text = _findText,
            FontSize = 12,
            Padding = new Thickness(6, 4, 6, 4),
            ToolTip = "Wire number, signal, function, gauge, colour or connector, on any sheet",
        };
        stack.Children.Add(box);

        var results = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        stack.Children.Add(results);

        void Refresh()
        {
            results.Children.Clear();
            // Whitespace-only input is treated as empty and shows the hint rather than running a
            // search.
            var query = _findText.Trim();
            if (query.Length == 0)
            {
                results.Children.Add(Note("Type a wire number, signal, colour or connector. Every sheet is searched."));
                return;
            }
            // With no index yet there is nothing to search, so the card says so instead of
            // reporting no matches.
            var index = context.Workbench?.Index;
            if (index is null)
            {
                results.Children.Add(Note("The project index is still being built. Try again in a moment."));
                return;
            }

            var matches = index.Search(query);
            if (matches.Count == 0) { results.Children.Add(Note("No wire matches.")); return; }

            // Each row shows colour as "colour/stripe" when a stripe exists, and the signal, or
            // the function if the signal is blank. Blank parts are left out of the " · " detail
            // line. The title starts with the wire number when one is set.
            foreach (var wire in matches.Take(FindLimit))
            {
                var color = string.IsNullOrWhiteSpace(wire.Stripe) ? wire.Color : wire.Color + "/" + wire.Stripe;
                var identity = string.IsNullOrWhiteSpace(wire.Signal) ? wire.Function : wire.Signal;
                var detail = string.Join(" · ", new[] { wire.Gauge, color, identity, wire.SheetName }.Where(part => !string.IsNullOrWhiteSpace(part)));
                var title = string.IsNullOrWhiteSpace(wire.Number) ? wire.FromLabel + " → " + wire.ToLabel
                    : $"{wire.Number}   {wire.FromLabel} → {wire.ToLabel}";
                // Copied into a local per iteration, so each row's click focuses its own wire.
                var key = wire.Key;
                results.Children.Add(Row(title, detail, () => context.Workbench?.Focus(key), "Go to this wire"));
            }
            // For example, 11 matches show 8 rows and a link reading "3 more in the Workbench",
            // which opens the Trace view.
            if (matches.Count > FindLimit)
            {
                var more = Link($"{matches.Count - FindLimit} more in the Workbench", () => context.OpenWorkbench?.Invoke("Trace"));
                more.Margin = new Thickness(6, 4, 0, 0);
                results.Children.Add(more);
            }
        }

        box.TextChanged += (_, _) => { _findText = box.Text; Refresh(); };
        Refresh();
        return stack;
    }

    private FrameworkElement ReviewBody(InspectorCardContext context)
    {
        var stack = new StackPanel();
        // A missing workbench is treated as having no issues.
        var issues = context.Workbench?.Issues ?? System.Array.Empty<HarnessReviewIssue>();

        if (issues.Count == 0)
        {
            // An empty list is ambiguous. A missing index is taken to mean the review has not run,
            // and otherwise it is read as a clean result.
            stack.Children.Add(Note(context.Workbench?.Index is null
                ? "The review has not run yet."
                : "No findings. The review found nothing to fix."));
        }
        else
        {
            // Severity is compared as exact strings. Anything other than "Error" or "Warning"
            // falls into "to review". For example, 2 errors, 1 warning and 3 others give "2 errors
            // · 1 warning · 3 to review".
            var errors = issues.Count(i => i.Severity == "Error");
            var warnings = issues.Count(i => i.Severity == "Warning");
            var headline = new List<string>();
            if (errors > 0) headline.Add(errors == 1 ? "1 error" : $"{errors} errors");
            if (warnings > 0) headline.Add(warnings == 1 ? "1 warning" : $"{warnings} warnings");
            var rest = issues.Count - errors - warnings;
            if (rest > 0) headline.Add($"{rest} to review");

            var summary = Text(string.Join(" · ", headline), 12, "TextPrimary", FontWeights.SemiBold);
            summary.Margin = new Thickness(0, 0, 0, 4);
            stack.Children.Add(summary);

            foreach (var issue in issues.Take(FindingLimit))
            {
                var keys = issue.Keys;
                // The dot colour follows the same three-way split as the headline counts.
                var color = issue.Severity == "Error" ? "ErrorBrush" : issue.Severity == "Warning" ? "WarningBrush" : "TextTertiary";
                // An issue with no keys gets a null action, so Row makes it a plain, non-clickable
                // line with the explanation as its tooltip. Otherwise a click focuses its first
                // key.
                stack.Children.Add(Row(issue.Title, issue.Explanation,
                    keys.Count > 0 ? () => context.Workbench?.Focus(keys[0]) : null,
                    keys.Count > 0 ? "Go to it on the sheet\n" + issue.Explanation : issue.Explanation,
                    color));
            }
            // Only shown when some findings were cut off by the limit.
            if (issues.Count > FindingLimit)
                stack.Children.Add(Note($"and {issues.Count - FindingLimit} more"));
        }

        var open = ActionButton("Open Review…", () => context.OpenWorkbench?.Invoke("Review"));
        open.Margin = new Thickness(0, 8, 0, 0);
        stack.Children.Add(open);
        return stack;
    }

    // ---- Project memory ----------------------------------------------------

    /// <summary>
    /// The checkpoints of this project: the newest one, when it was made, how
    /// many there are, a button to make one now, and a path into the Compare
    /// and Restore view.
    ///
    /// <para>The checkpoints are read off the UI thread, so at first this</para>
    /// <para>reports that it is looking rather than guessing. A project with no</para>
    /// <para>checkpoints gets a sentence about how they are made, because</para>
    /// <para>"0 checkpoints" reads as an error.</para>
    /// </summary>
    private FrameworkElement CheckpointsBody(InspectorCardContext context)
    {
        // Both a workbench and a project are needed, because checkpoints are listed through the
        // workbench and filtered by the project's id.
        var workbench = context.Workbench;
        if (workbench is null || context.Project is not { } project)
            return Note("Open a project to see its checkpoints.");

        var stack = new StackPanel();

        // Placeholder text until Load reports. Both text blocks are filled later through Report.
        var headline = Text("Looking for checkpoints…", 12, "TextPrimary", FontWeights.SemiBold);
        headline.TextWrapping = TextWrapping.Wrap;
        stack.Children.Add(headline);

        var detail = Text("", 11, "TextSecondary");
        detail.TextWrapping = TextWrapping.Wrap;
        detail.Margin = new Thickness(0, 3, 0, 10);
        stack.Children.Add(detail);

        void Report(string first, string second)
        {
            // Queued onto the dispatcher, so it can be called from any thread. The two texts
            // always change together.
            Dispatcher.BeginInvoke(() => { headline.Text = first; detail.Text = second; });
        }

        // Checkpoints from other projects are dropped, and the rest are sorted newest first, so
        // mine[0] is the latest. Any failure, including one from the list call, is caught here and
        // shown as text, since nothing awaits this method.
        async void Load()
        {
            try
            {
                // The checkpoint store is read off the UI thread.
                var mine = (await Task.Run(() => workbench.Checkpoints.List()))
                    .Where(c => c.ProjectId == project.Id)
                    .OrderByDescending(c => c.Created)
                    .ToList();

                if (mine.Count == 0)
                {
                    Report("No checkpoints yet",
                        "A changed project gets one automatically about every minute.");
                    return;
                }

                var newest = mine[0];
                Report(newest.Label, Ago(newest.Created) + " · "
                    + (mine.Count == 1 ? "1 checkpoint" : $"{mine.Count} checkpoints") + " for this project");
            }
            catch (System.Exception e)
            {
                Report("Checkpoints could not be read", e.Message);
            }
        }

        // Built with no action, because the click handler below must await the save and manage the
        // enabled state itself.
        var save = ActionButton("Save Checkpoint Now", null);
        save.Click += async (_, _) =>
        {
            // Disabled while saving so repeated clicks do not start overlapping saves. The finally
            // block re-enables it whether the save worked or threw.
            save.IsEnabled = false;
            try
            {
                await workbench.SaveCheckpointAsync("Saved from the sidebar");
                // Reloads the list so the headline shows the new checkpoint and count.
                Load();
            }
            catch (System.Exception e) { Report("Checkpoint not saved", e.Message); }
            finally { Dispatcher.BeginInvoke(new System.Action(() => save.IsEnabled = true)); }
        };
        stack.Children.Add(save);

        var compare = ActionButton("Compare or Restore…",
            () => context.OpenWorkbench?.Invoke("Revisions"));
        compare.Margin = new Thickness(0, 6, 0, 0);
        stack.Children.Add(compare);

        // The first load starts as the card is built. The card is returned showing the
        // placeholder, and the real text arrives once the list is read.
        Load();
        return stack;
    }

    /// <summary>
    /// The age is measured in UTC after converting the stored time. Whole minutes and hours are
    /// truncated: 45 seconds gives "Just now", 90 minutes gives "1 hour ago", and a day or more
    /// falls back to the local short date and time.
    /// </summary>
    internal static string Ago(System.DateTime created)
    {
        var age = System.DateTime.UtcNow - created.ToUniversalTime();
        if (age < System.TimeSpan.FromMinutes(1)) return "Just now";
        if (age < System.TimeSpan.FromHours(1)) return (int)age.TotalMinutes == 1 ? "1 minute ago" : $"{(int)age.TotalMinutes} minutes ago";
        if (age < System.TimeSpan.FromDays(1)) return (int)age.TotalHours == 1 ? "1 hour ago" : $"{(int)age.TotalHours} hours ago";
        return created.ToLocalTime().ToString("g");
    }

    private FrameworkElement ActionsBody(InspectorCardContext context)
    {
        // The negative outer margins cancel the 3-unit side margins and the 6-unit bottom margin
        // on each button, so the grid's edges line up with the rest of the card.
        var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2, Margin = new Thickness(-3, 0, -3, -6) };

        void Add(string label, System.Action action, string tip)
        {
            var button = ActionButton(label, action);
            button.Margin = new Thickness(3, 0, 3, 6);
            button.ToolTip = tip;
            grid.Children.Add(button);
        }

        Add("Export PDF", context.ExportPdf, "Export this sheet to a PDF");
        Add("Print", context.Print, "Print this sheet");
        Add("Design Check", context.DesignCheck, "Run the Design Rules Check");
        // Passing null asks the host to open the Workbench without naming a view, unlike the other
        // calls here that name "Trace", "Review" or "Revisions".
        Add("Workbench", () => context.OpenWorkbench?.Invoke(null), "Open the Project Workbench (Ctrl+Shift+K)");
        return grid;
    }

    private FrameworkElement NotesBody(InspectorCardContext context)
    {
        var stack = new StackPanel();
        var project = context.Project;
        if (project is null) return Note("Open a project to keep notes for it.");

        // The id is captured now, so every save from this box goes to the project it was built
        // for, even if the context changes later.
        var projectId = project.Id;
        var box = new TextBox
        {
            Text = InspectorCards.NotesFor(projectId),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            MinHeight = 90,
            MaxHeight = 240,
            Padding = new Thickness(6, 5, 6, 5),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalContentAlignment = V.Top,
        };
        stack.Children.Add(box);

        var hint = Note("Saved as you type, on this computer only. It is not part of the project file.");
        hint.Margin = new Thickness(0, 6, 0, 0);
        stack.Children.Add(hint);

        // Save as the user types rather than needing a Save button, debounced
        // so writing every keystroke does not thrash the disk.
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(800) };
        // Stops the timer first, so a flush from losing focus or from Show is not followed by a
        // second save of the same text.
        void Flush()
        {
            timer.Stop();
            InspectorCards.SaveNotes(projectId, box.Text);
        }
        timer.Tick += (_, _) => Flush();
        box.TextChanged += (_, _) => { timer.Stop(); timer.Start(); };
        box.LostKeyboardFocus += (_, _) => Flush();
        // Registers this box's flush with the view, so Show and Unloaded can save text that has
        // not reached the timer yet.
        _flushNotes = Flush;
        return stack;
    }

    private FrameworkElement RecentBody(InspectorCardContext context)
    {
        // An empty list gets a note explaining what will appear, rather than an empty card.
        if (context.RecentFiles.Count == 0) return Note("Projects you open will be listed here.");

        var stack = new StackPanel();
        foreach (var path in context.RecentFiles.Take(RecentLimit))
        {
            // Copied so each row's click opens its own path. The title is the file name without
            // extension, the detail is the folder's name, and the full path is the tooltip.
            var file = path;
            stack.Children.Add(Row(System.IO.Path.GetFileNameWithoutExtension(file),
                System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(file) ?? "") ?? "",
                () => context.OpenRecent?.Invoke(file), file));
        }
        return stack;
    }

    // ---- Small primitives, matching the rest of the app -------------------

    private static TextBlock Text(string text, double size, string brushKey,
        FontWeight? weight = null)
    {
        // The foreground is a resource reference, so every text built here follows theme changes.
        // Weight defaults to normal.
        var block = new TextBlock { Text = text, FontSize = size, FontWeight = weight ?? FontWeights.Normal };
        block.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        return block;
    }

    private static TextBlock Icon(string glyph, double size, string brushKey)
    {
        // Shares Text's resource-based foreground but sets the icon font list, so glyph strings
        // render from the icon font.
        var block = new TextBlock
        {
            Text = glyph,
            FontSize = size,
            FontFamily = new FontFamily(IconFont),
            VerticalAlignment = V.Center,
        };
        block.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        return block;
    }

    private static TextBlock Caption(string text, double top)
    {
        // Captions are upper-cased culture-invariantly. The caller picks the top margin, so the
        // first caption in a card sits flush.
        var block = Text(text.ToUpperInvariant(), 10, "TextTertiary", FontWeights.SemiBold);
        block.Margin = new Thickness(0, top, 0, 6);
        return block;
    }

    private static TextBlock Note(string text, bool center = false)
    {
        var block = Text(text, 11, "TextSecondary");
        block.TextWrapping = TextWrapping.Wrap;
        // Only centred notes get side and bottom margins. Others rely on the layout around them.
        if (center)
        {
            block.TextAlignment = TextAlignment.Center;
            block.Margin = new Thickness(8, 4, 8, 10);
        }
        return block;
    }

    private static Button ActionButton(string label, System.Action action)
    {
        var button = new Button
        {
            Content = label,
            Padding = new Thickness(10, 7, 10, 7),
            HorizontalAlignment = H.Stretch,
        };
        // Appearance comes from the "SidebarActionButton" style resource. With a null action no
        // click handler is attached, so the caller can add its own.
        button.SetResourceReference(StyleProperty, "SidebarActionButton");
        if (action is not null) button.Click += (_, _) => action();
        return button;
    }

    private static TextBlock Link(string text, System.Action action)
    {
        // A transparent background makes the whole text box respond to the mouse, not just the
        // glyphs. The click is marked handled so parent elements do not react to it.
        var link = Text(text, 11, "AccentBrush");
        link.Cursor = Cursors.Hand;
        link.Background = Brushes.Transparent;
        link.MouseEnter += (_, _) => link.TextDecorations = TextDecorations.Underline;
        link.MouseLeave += (_, _) => link.TextDecorations = null;
        link.MouseLeftButtonUp += (_, e) => { action(); e.Handled = true; };
        return link;
    }

    /// <summary>
    /// A clickable row with a title, a detail line, an optional dot, and a
    /// highlight on hover.
    /// </summary>
    private static Border Row(string title, string detail, System.Action action, string tip, string dotBrushKey = null)
    {
        // The negative side margins cancel the padding, so the text lines up with other card
        // content while the hover highlight reaches into the card's padding.
        var border = new Border
        {
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(6, 4, 6, 4),
            Margin = new Thickness(-6, 0, -6, 0),
            Background = Brushes.Transparent,
            ToolTip = string.IsNullOrWhiteSpace(tip) ? null : tip,
        };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());

        // The dot takes the first, auto-width column. Without it that column is empty and the text
        // starts at the left edge.
        if (dotBrushKey != null)
        {
            var dot = new Border
            {
                Width = 7,
                Height = 7,
                CornerRadius = new CornerRadius(3.5),
                Margin = new Thickness(0, 5, 7, 0),
                VerticalAlignment = V.Top,
            };
            dot.SetResourceReference(Border.BackgroundProperty, dotBrushKey);
            grid.Children.Add(dot);
        }

        var text = new StackPanel();
        var titleBlock = Text(title, 11.5, "TextPrimary", FontWeights.SemiBold);
        titleBlock.TextTrimming = TextTrimming.CharacterEllipsis;
        text.Children.Add(titleBlock);
        // The detail line is left out when blank, so single-line rows stay compact.
        if (!string.IsNullOrWhiteSpace(detail))
        {
            var detailBlock = Text(detail, 10.5, "TextSecondary");
            detailBlock.TextTrimming = TextTrimming.CharacterEllipsis;
            text.Children.Add(detailBlock);
        }
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        border.Child = grid;

        // Only rows with an action get the hand cursor, hover highlight and click. Other rows stay
        // static.
        if (action is not null)
        {
            border.Cursor = Cursors.Hand;
            border.MouseEnter += (_, _) => border.SetResourceReference(Border.BackgroundProperty, "SurfaceTertiary");
            border.MouseLeave += (_, _) => border.Background = Brushes.Transparent;
            border.MouseLeftButtonUp += (_, e) => { action(); e.Handled = true; };
        }
        return border;
    }

    /// <summary>
    /// Which tip is showing, kept across rebuilds so the card does not reset
    /// every time the selection changes. Static, because rebuilding the
    /// inspector makes a new instance each time.
    /// </summary>
    private static int _tipOffset = System.DateTime.Now.DayOfYear;
}
