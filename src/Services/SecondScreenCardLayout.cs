using System;
using System.Collections.Generic;
using System.Linq;

namespace IxdeLor.Services;

/// <summary>Order/visibility state for the second-screen card menus (the
/// "move cards up or down and toggle them" list). Pure so the list
/// arithmetic is unit-testable apart from the dialog.</summary>
public sealed class SecondScreenCardLayout
{
    /// <summary>
    /// By default a card is visible and in the left column.
    /// </summary>
    public sealed record Card(string Id, string Title,
        bool StandardVisible = true, bool StandardRight = false);

    public IReadOnlyList<Card> Catalog { get; }
    public List<string> Order { get; private set; } = new();
    public HashSet<string> Hidden { get; private set; } = new();
    public HashSet<string> Right { get; private set; } = new();

    public SecondScreenCardLayout(IReadOnlyList<Card> catalog, string? storage = null)
    {
        Catalog = catalog;
        Read(storage);
    }

    public string Title(string id) =>
        Catalog.FirstOrDefault(card => card.Id == id)?.Title ?? id;

    /// <summary>Unknown or duplicate ids are dropped; cards missing from a
    /// saved layout are appended, hidden when they are hidden by default or
    /// when no catalog card defaults to the right column.</summary>
    private void Read(string? storage)
    {
        Order = new List<string>();
        Hidden = new HashSet<string>();
        Right = new HashSet<string>();
        bool missingFile = string.IsNullOrEmpty(storage);
        // Storage looks like "wires:L,gauges:R|gauges": id:column pairs in display order, then
        // hidden ids after the bar. Null or empty text yields no entries, so every catalog card is
        // appended below with its defaults.
        string[] halves = (storage ?? "").Split('|');
        foreach (var entry in halves[0].Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var pair = entry.Split(':');
            // Ids not in the catalog are dropped. A repeated id keeps its first position and
            // column.
            if (Catalog.All(card => card.Id != pair[0]) || Order.Contains(pair[0]))
                continue;
            Order.Add(pair[0]);
            // An entry with no column uses the card's default. Any column text other than "R"
            // means left.
            if (pair.Length > 1 ? pair[1] == "R"
                                : Catalog.First(card => card.Id == pair[0]).StandardRight)
                Right.Add(pair[0]);
        }
        // Hidden ids count only for cards already kept in Order.
        if (halves.Length > 1)
            foreach (var id in halves[1].Split(',', StringSplitOptions.RemoveEmptyEntries))
                if (Order.Contains(id)) Hidden.Add(id);
        // Appended cards go after all saved ones, in catalog order.
        foreach (var card in Catalog.Where(card => !Order.Contains(card.Id)))
        {
            Order.Add(card.Id);
            if (card.StandardRight) Right.Add(card.Id);
            if (!card.StandardVisible || (!missingFile && WasSingleColumn))
                Hidden.Add(card.Id);
        }
    }

    // True when no card in the catalog defaults to the right column.
    private bool WasSingleColumn => Catalog.All(card => !card.StandardRight);

    /// <summary>“Order” plus “|” plus the hidden card ids.</summary>
    public string Storage =>
        string.Join(",", Order.Select(id => id + ":" + (Right.Contains(id) ? "R" : "L"))) +
        "|" + string.Join(",", Order.Where(Hidden.Contains));

    /// <summary>
    /// Compares serialized text against a fresh default layout, so order, columns and hidden set
    /// must all match.
    /// </summary>
    public bool IsStandard => Storage == new SecondScreenCardLayout(Catalog).Storage;
    public void Reset() => Read(null);

    public List<string> Visible => Order.Where(id => !Hidden.Contains(id)).ToList();
    public List<string> VisibleIn(bool right) => Visible.Where(id => Right.Contains(id) == right).ToList();
    public void SetVisible(string id, bool visible)
    {
        // Ids are not checked against the catalog. Storage writes only hidden ids that are in
        // Order.
        if (visible) Hidden.Remove(id); else Hidden.Add(id);
    }

    public void SetRight(string id, bool right)
    {
        if (right) Right.Add(id); else Right.Remove(id);
    }

    /// <summary>Swap with the neighboring visible card (up or down) in the
    /// same column without rewriting hidden cards. Reports whether there was
    /// room to move.</summary>
    public bool Move(string id, int step, bool apply = true)
    {
        // Neighbors are counted only among visible cards in this card's own column.
        var visible = VisibleIn(Right.Contains(id));
        int at = visible.IndexOf(id), to = at + step;
        // With apply false this only reports whether the move is possible. A hidden card returns
        // false because it is not in the visible list.
        if (at < 0 || to < 0 || to >= visible.Count) return false;
        // Only the two cards trade slots in Order, so hidden and other-column cards between them
        // stay put: moving B up in [A, h, B] gives [B, h, A]. Both index targets are evaluated
        // before either assignment.
        if (apply)
            (Order[Order.IndexOf(id)], Order[Order.IndexOf(visible[to])]) =
                (Order[Order.IndexOf(visible[to])], Order[Order.IndexOf(id)]);
        return true;
    }

    /// <summary>Swap with the neighboring card in the COMPLETE order.
    /// This lets drag-and-drop place a visible card above or below a hidden
    /// card, then show it in that exact place.</summary>
    public bool MoveInList(string id, int step, bool apply = true)
    {
        // Hidden cards and both columns count here, so a step of 1 can land next to a hidden card.
        int at = Order.IndexOf(id), to = at + step;
        if (at < 0 || to < 0 || to >= Order.Count) return false;
        if (apply)
            (Order[at], Order[to]) = (Order[to], Order[at]);
        return true;
    }
}

public static class SecondScreenCards
{
    /// <summary>
    /// These ids are the text saved in storage strings. Renaming one makes saved layouts drop it on
    /// read and re-append it with its defaults.
    /// </summary>
    public const string Wires = "wires", TotalLength = "totalLength",
                        Gauges = "gauges", TopColors = "topColors",
                        Connectors = "connectors", Splices = "splices",
                        LongestWire = "longestWire", MultiWirePins = "multiWirePins",
                        MissingGauge = "missingGauge", SignalLocator = "signalLocator",
                        ComponentPalette = "componentPalette",
                        ConnectorLibrary = "connectorLibrary", OtherEnd = "otherEnd",
                        ConnectorCard = "connector", Library = "library",
                        Review = "review", FindWire = "findWire", Notes = "notes",
                        Actions = "actions", Status = "status";

    private static string _path = System.IO.Path.Combine(AppStorage.Root, "second-screen-cards.json");

    /// <summary>Retarget the shared layouts (tests, and other storage
    /// roots). Every menu holds a snapshot, so cached ones are dropped.</summary>
    public static void UseFile(string path)
    {
        _path = path;
        // Cached layouts were read from the old path. Clearing the cache makes the next Load read
        // the new file.
        _shared.Clear();
    }

    /// <summary>Fires after a menu changes and saves the shared layout, so an
    /// open second screen rewires without being reopened.</summary>
    public static event Action? Changed;
    /// <summary>
    /// Holds one instance per key, so every Load for a key returns the same object and edits from
    /// any menu are seen by all.
    /// </summary>
    private static readonly Dictionary<string, SecondScreenCardLayout> _shared = new();

    private static SecondScreenCardLayout Shared(string key,
        IReadOnlyList<SecondScreenCardLayout.Card> catalog)
    {
        if (!_shared.TryGetValue(key, out var layout))
            _shared[key] = layout = new SecondScreenCardLayout(
                catalog, ReadAll().GetValueOrDefault(key));
        return layout;
    }

    private static System.Collections.Generic.Dictionary<string, string?> ReadAll()
    {
        try
        {
            // A missing, unreadable or malformed file, or one holding JSON null, yields an empty
            // map and so default layouts.
            if (System.IO.File.Exists(_path))
                return Newtonsoft.Json.JsonConvert
                    .DeserializeObject<System.Collections.Generic.Dictionary<string, string?>>(
                        System.IO.File.ReadAllText(_path)) ?? new();
        }
        catch (Exception)
        {
        }
        return new();
    }

    /// <summary>Write one layout under its catalog's key, keeping the other
    /// layouts in the file, then notify listeners.</summary>
    public static void Save(SecondScreenCardLayout layout)
    {
        try
        {
            // Re-reading first keeps the other keys' layouts written by earlier saves.
            var all = ReadAll();
            // The key is picked by reference to the catalog instances below. A layout built from
            // any other list saves under "toolbox".
            all[ReferenceEquals(layout.Catalog, WorkstationCatalog) ? "workstation"
                : ReferenceEquals(layout.Catalog, WorkstationPanelCatalog) ? "workstationPanels"
                : "toolbox"] = layout.Storage;
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_path)!);
            System.IO.File.WriteAllText(_path,
                Newtonsoft.Json.JsonConvert.SerializeObject(all, Newtonsoft.Json.Formatting.Indented));
        }
        catch (Exception)
        {
        }
        // Listeners are notified even when the write failed.
        Changed?.Invoke();
    }

    /// <summary>The tester design-workstation cards.</summary>
    public static SecondScreenCardLayout LoadWorkstation() =>
        Shared("workstation", WorkstationCatalog);

    public static SecondScreenCardLayout LoadWorkstationPanels() =>
        Shared("workstationPanels", WorkstationPanelCatalog);

    /// <summary>The workstation's toolbox cards.</summary>
    public static SecondScreenCardLayout LoadToolbox() => Shared("toolbox", ToolboxCatalog);

    /// <summary>The workstation summary cards: one column, default order;
    /// the first four are visible by default.</summary>
    public static IReadOnlyList<SecondScreenCardLayout.Card> WorkstationCatalog { get; } =
        new SecondScreenCardLayout.Card[]
        {
            new(Wires, "Wires"),
            new(TotalLength, "Total Length"),
            new(Gauges, "Gauges"),
            new(TopColors, "Top Colors"),
            new(Connectors, "Connectors", false),
            new(Splices, "Splices", false),
            new(LongestWire, "Longest Wire", false),
            new(MultiWirePins, "Multi-Wire Pins", false),
            new(MissingGauge, "Wires Without Gauge", false),
        };

    /// <summary>The designer panel cards — Other End / Connector / Library /
    /// Review visible, Find a Wire / Notes / Actions / Status hidden by
    /// default.</summary>
    public static IReadOnlyList<SecondScreenCardLayout.Card> WorkstationPanelCatalog { get; } =
        new SecondScreenCardLayout.Card[]
        {
            new(OtherEnd, "Other End of the Wire"),
            new(ConnectorCard, "Connector"),
            new(Library, "Connector Library"),
            new(Review, "Review Findings"),
            new(FindWire, "Find a Wire", false),
            new(Notes, "Project Notes", false),
            new(Actions, "Quick Actions", false),
            new(Status, "Drawing Status", false),
        };

    /// <summary>The toolbox cards: Signal Locator and Component Palette ship
    /// visible, and the Connector Library sits in the right column.</summary>
    public static IReadOnlyList<SecondScreenCardLayout.Card> ToolboxCatalog { get; } =
        new SecondScreenCardLayout.Card[]
        {
            new(SignalLocator, "Signal Locator"),
            new(ComponentPalette, "Component Palette"),
            new(ConnectorLibrary, "Connector Library", StandardRight: true),
        };
}
