namespace IxdeLor.Services;

/// The platform's own keyboard map and a list of tips for every
/// inspector. The keys and tips are kept here rather than in the view models.
public static class InspectorGuides
{
    /// <summary>
    /// Shortcuts shared by both canvases: project handling, zoom and pan.
    /// </summary>
    private static readonly ShortcutGroup Everywhere = new("Project and view",
    [
        new Shortcut("Ctrl+S", "Save"),
        new Shortcut("Ctrl+O", "Open a project"),
        new Shortcut("Ctrl+N", "New project"),
        new Shortcut("Ctrl+W", "Close the project"),
        new Shortcut("Ctrl+0", "Zoom to fit"),
        new Shortcut("Ctrl + / -", "Zoom in / out"),
        new Shortcut("Wheel", "Zoom at the pointer"),
        new Shortcut("Middle drag", "Pan"),
        new Shortcut("F11", "Detach the canvas"),
        new Shortcut("Ctrl+Shift+K", "Project Workbench")
    ]);

    /// <summary>
    /// The drawing window's keyboard map.
    /// </summary>
    public static IReadOnlyList<ShortcutGroup> Formboard { get; } =
    [
        new("Tools",
        [
            new Shortcut("T", "Text"),
            new Shortcut("D", "Dimension"),
            new Shortcut("A", "Arrow"),
            new Shortcut("L", "Label on a wire"),
            new Shortcut("P", "Paint attributes"),
            new Shortcut("V / H", "Paint in a vertical / horizontal line"),
            new Shortcut("Z", "Marquee zoom: drag a box"),
            new Shortcut("Shift+Z", "Back to the previous view"),
            new Shortcut("Esc", "Cancel the tool")
        ]),
        new("Editing",
        [
            new Shortcut("Ctrl+Z / Y", "Undo / redo"),
            new Shortcut("Ctrl+A", "Select all"),
            new Shortcut("Ctrl+C / X / V", "Copy / cut / paste"),
            new Shortcut("Ctrl+D", "Duplicate"),
            new Shortcut("Delete", "Delete the selection"),
            new Shortcut("Arrows", "Nudge 1 point (Shift: 10)"),
            new Shortcut("← / →", "Rotate a connector before placing it")
        ]),
        new("Mouse",
        [
            new Shortcut("Shift+drag", "Line up with other items"),
            new Shortcut("Ctrl+drag", "Snap to the grid"),
            new Shortcut("Double-click", "A table row opens Edit Connection"),
            new Shortcut("Alt+← / →", "Previous / next row in Edit Connection")
        ]),
        Everywhere
    ];

    /// <summary>
    /// The schematic editor's keyboard map. It has no copy, cut or paste,
    /// so the lists differ on purpose.
    /// </summary>
    public static IReadOnlyList<ShortcutGroup> Schematic { get; } =
    [
        new("Tools",
        [
            new Shortcut("W or C", "Wire"),
            new Shortcut("N", "Net name"),
            new Shortcut("T", "Text"),
            new Shortcut("I", "Place an image"),
            new Shortcut("P", "Paint attributes"),
            new Shortcut("V / H", "Paint in a vertical / horizontal line"),
            new Shortcut("Z", "Marquee zoom: drag a box"),
            new Shortcut("Shift+Z", "Back to the previous view"),
            new Shortcut("F", "Fit the sheet in the window"),
            new Shortcut("Esc", "Cancel the tool")
        ]),
        new("Editing",
        [
            new Shortcut("Ctrl+Z / Y", "Undo / redo"),
            new Shortcut("Ctrl+A", "Select all"),
            new Shortcut("Ctrl+D", "Duplicate"),
            new Shortcut("R", "Rotate the selection"),
            new Shortcut("Delete", "Delete the selection"),
            new Shortcut("← / →", "Turn a symbol before placing it"),
            new Shortcut("↑ / ↓", "Placing: upright / upside down")
        ]),
        Everywhere
    ];

    /// <summary>
    /// Tips from the drawing.
    /// </summary>
    public static IReadOnlyList<string> FormboardTips { get; } =
    [
        "Hold Shift while dragging a connector, splice or table. Guide lines appear and the item snaps onto them, so rows and columns line up without measuring.",
        "Double-click a row in a connection table to edit that connection, then use the arrows at the top (or Alt+Left / Alt+Right) to walk through the rest of the connector without closing the window.",
        "Press Z and drag a box around the area you want to see. Shift+Z takes you back to the view you came from.",
        "Arrow keys nudge the selection one point at a time. Hold Shift to move ten.",
        "While placing a connector, the Left and Right arrow keys rotate it before you click.",
        "Ctrl+D duplicates whatever is selected, which is quicker than copy and paste for repeated splices and notes.",
        "Sheet Settings > Drawing Status can put a scale bar (1 in / 25 mm) on the sheet, so a printout can be checked with a ruler.",
        "PDF export and Print both let you leave the DRAFT watermark off for one export without changing the drawing's status.",
        "The Project Workbench (Ctrl+Shift+K) traces a circuit across every sheet, reviews the project for missing data, and keeps recovery checkpoints.",
        "File > Settings changes the theme and the zoom sounds for this computer. Apply lets you try them before you save.",
        "Right-click this sidebar and choose Configure Cards to add wire search, review findings, sheet counts, notes and more.",
        "F11 detaches the canvas into its own window, which is handy on a second monitor."
    ];

    /// <summary>
    /// Tips from the schematic editor.
    /// </summary>
    public static IReadOnlyList<string> SchematicTips { get; } =
    [
        "Press W or C to start a wire without reaching for the toolbar. Esc drops the tool.",
        "While placing a symbol, the arrow keys turn it: Left and Right step a quarter turn, Up is upright, Down is upside down.",
        "Press P to paint attributes onto wires. Hold V or H while painting to keep the labels in a vertical or horizontal line.",
        "Press Z and drag a box around the area you want to see. Shift+Z takes you back, and F fits the whole sheet.",
        "R rotates the selection, and Ctrl+D duplicates it with its wires still connected.",
        "N places a net name, T places text and I places an image.",
        "The Project Workbench (Ctrl+Shift+K) traces a circuit across every sheet, reviews the project for missing data, and keeps recovery checkpoints.",
        "File > Settings changes the theme and the zoom sounds for this computer. Apply lets you try them before you save.",
        "Right-click this sidebar and choose Configure Cards to add wire search, review findings, sheet counts, notes and more.",
        "F11 detaches the canvas into its own window, which is handy on a second monitor."
    ];

    /// <summary>One chord and what it does. Immutable, so two reads are equal.</summary>
    public sealed record Shortcut(string Keys, string Does);

    /// <summary>A titled group of shortcuts, so a long map stays scannable.</summary>
    public sealed record ShortcutGroup(string Title, IReadOnlyList<Shortcut> Items);
}
