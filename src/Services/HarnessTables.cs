using IxdeLor.Models;

namespace IxdeLor.Services;

/// <summary>
/// Shared tabular projections of a harness that more than one page displays: the bill of
/// materials, the connection list, and the project information block. Built in one place so
/// every page that shows them gets the same rows.
/// </summary>
public static partial class HarnessTables
{
    /// <summary>Multiply a length measured in internal units (1/72 inch) by this to get the
    /// document's chosen wiring-length unit, and return the suffix used in column headers.</summary>
    public static (double factor, string suffix) LengthUnitInfo(LengthUnit unit) => unit switch
    {
        LengthUnit.Inches => (1.0 / 72.0, "in"),
        LengthUnit.Feet => (1.0 / 864.0, "ft"),
        LengthUnit.Centimeters => (2.54 / 72.0, "cm"),
        _ => (25.4 / 72.0, "mm"),
    };

    /// <summary>The pin label a wire occupies on a splice: the one stored on the wire, else the
    /// splice connection recorded for the wire's Id, else the given ordinal.</summary>
    internal static string SplicePin(FormboardWire wire, FormboardSplice splice, bool start, int ordinal)
    {
        var existing = start ? wire.StartSplicePin : wire.EndSplicePin;
        if (string.IsNullOrEmpty(existing))
            existing = splice.Connections.FirstOrDefault(c => c.WireId == wire.Id)?.PinLabel;
        // The ordinal is used only when both the wire's stored label and the splice's recorded
        // label are missing or empty.
        return !string.IsNullOrEmpty(existing) ? existing! : ordinal.ToString();
    }

    /// <summary>True when the harness has any wires, connectors or splices.</summary>
    public static bool HasContent(FormboardData? fb) =>
        fb != null && (fb.Wires.Count > 0 || fb.Nodes.Count > 0 || fb.Splices.Count > 0);

    /// <summary>The project information block: the project's name and description, then the
    /// customer's details, then today's date. Empty fields are left out.</summary>
    public static List<TabularSection> ProjectInfo(Project project)
    {
        var section = new TabularSection
        {
            Name = "Project Information",
            Headers = new List<string> { "Field", "Details" }
        };
        // A missing customer is treated as empty, so all the customer rows are left out rather
        // than failing.
        var customer = project.Customer ?? new ProjectCustomer();
        AddBlockField("Project", project.Name);
        AddBlockField("Description", project.Description);
        AddBlockField("Customer", customer.Name);
        AddBlockField("Contact", customer.Contact);
        AddBlockField("Phone", customer.Phone);
        AddBlockField("Email", customer.Email);
        AddBlockField("Address", customer.Address);
        // The date is taken from the local clock each time the table is built, not from the
        // project.
        AddBlockField("Date", DateTime.Now.ToString("MMMM d, yyyy"));
        return new List<TabularSection> { section };

        void AddBlockField(string field, string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            // Multi-line values become one row per non-blank line, and only the first row carries
            // the field name. For example, "Line A\n\nLine B" gives two rows, "Address | Line A"
            // and " | Line B".
            var lines = value.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None)
                             .Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            for (int i = 0; i < lines.Count; i++)
                section.Rows.Add(new List<string> { i == 0 ? field : "", lines[i] });
        }
    }

    /// <summary>The connection list: one row per wire, ordered by wire ID. When any wire came from
    /// an imported drawing, an extra "Length basis" column shows where each length came from.</summary>
    public static List<TabularSection> ConnectionList(FormboardData fb)
    {
        // For example, 720 internal units at 25.4/72 give 254 mm.
        var (factor, suffix) = LengthUnitInfo(fb.LengthUnit);
        var hasSource = fb.Wires.Any(w => w.ZukenSource != null);
        var section = new TabularSection
        {
            Name = "Connections",
            Headers = new List<string>
            {
                "Wire ID", "From", "From Pin", "To", "To Pin", "Color", "Stripe", "Gauge", "Function",
                "Length (" + suffix + ")"
            },
            ColorColumn = 5, StripeColumn = 6
        };
        // This column exists only if at least one wire is imported. Every row then gets a matching
        // extra cell below.
        if (hasSource) section.Headers.Add("Length basis");
        // Numeric IDs sort by value, so "2" comes before "10". Non-numeric IDs sort after them,
        // ordered by text, ignoring case.
        foreach (var wire in fb.Wires.OrderBy(w => int.TryParse(w.WireId, out var n) ? n : int.MaxValue)
                                     .ThenBy(w => w.WireId, StringComparer.OrdinalIgnoreCase))
        {
            var (from, fromPin) = WireEndpoint(wire, true);
            var (to, toPin) = WireEndpoint(wire, false);
            var row = new List<string>
            {
                wire.WireId ?? "",
                from, fromPin,
                to, toPin,
                wire.Color ?? "", wire.StripeColor ?? "", wire.Gauge ?? "", wire.WireFunction ?? "",
                !double.IsFinite(wire.CalculatedLength) ? "Unresolved"
                    : (wire.CalculatedLength * factor).ToString(wire.ZukenSource != null ? "0.######" : "F1")
            };
            // Drawn wires, and imported ones with no status, get the default basis text.
            if (hasSource) row.Add(wire.ZukenSource?.LengthStatus ?? "Drawing / user constraints");
            section.Rows.Add(row);
        }
        return new List<TabularSection> { section };
    }

    /// <summary>The bill of materials: connectors grouped by part number and manufacturer, each
    /// with a quantity and a designator list, then splices, wire totals and branch labels. Items
    /// placed from the same imported device are counted once.</summary>
    public static List<TabularSection> Bom(FormboardData fb)
    {
        var (factor, suffix) = LengthUnitInfo(fb.LengthUnit);
        var sections = new List<TabularSection>();
        var section = new TabularSection
        {
            Name = "Connectors",
            Headers = new List<string> { "Qty", "Part Number", "Manufacturer", "Description", "Positions", "Ref Designators" }
        };
        // Nodes from the same imported project and device collapse to the first one, so the device
        // is counted once. Other nodes are kept apart by their Id.
        foreach (var g in fb.Nodes.DistinctBy(n =>
                     n.ZukenSource is { } source ? $"{source.Project}|{source.DeviceId}" : n.Id.ToString())
                 .GroupBy(n => (n.EffectivePartNumber ?? "", n.Connector?.Manufacturer ?? ""))
                 .OrderBy(g => g.Key.Item2, StringComparer.OrdinalIgnoreCase)
                 .ThenBy(g => g.Key.Item1, StringComparer.OrdinalIgnoreCase))
        {
            // Description and positions come from the first node in the group. Other nodes with
            // the same part number and manufacturer are assumed to match.
            var first = g.First();
            section.Rows.Add(new List<string>
            {
                g.Count().ToString(),
                g.Key.Item1,
                g.Key.Item2,
                first.Connector?.Description ?? "",
                first.Connector?.Positions ?? "",
                string.Join(", ", g.Select(n => n.Designator).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
            });
        }
        // The connectors section is always added, even with no nodes, so its headers still appear.
        // The other sections appear only when they have items.
        sections.Add(section);
        if (fb.Splices.Count > 0)
        {
            var spliceBom = new TabularSection
            {
                Name = "Splices",
                Headers = new List<string> { "Qty", "Type", "Part Number", "Ref Designators" }
            };
            // Groups are sorted only by type. Groups with equal types keep the order of their
            // first splice.
            foreach (var group in fb.Splices
                .DistinctBy(s => s.ZukenSource is { } source ? $"{source.Project}|{source.DeviceId}" : s.Id.ToString())
                .GroupBy(s => (s.Type.DisplayName(), s.PartNumber ?? ""))
                .OrderBy(g => g.Key.Item1, StringComparer.OrdinalIgnoreCase))
            {
                spliceBom.Rows.Add(new List<string>
                {
                    group.Count().ToString(),
                    group.Key.Item1,
                    group.Key.Item2,
                    string.Join(", ", group.Select(s => s.Designator)
                        .OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
                });
            }
            sections.Add(spliceBom);
        }
        if (fb.Wires.Count > 0)
        {
            var wireBom = new TabularSection
            {
                Name = "Wire",
                Headers = new List<string> { "Gauge", "Color", "Stripe", "Wire Count", "Total Length (" + suffix + ")" },
                ColorColumn = 1, StripeColumn = 2,
            };

            // One row per (Gauge, Color, Stripe) combination with the number of wires sharing it
            // and their total length.
            foreach (var g in fb.Wires
                .GroupBy(w => (w.Gauge ?? "", w.Color ?? "", w.StripeColor ?? ""))
                .OrderBy(g => g.Key.Item1, StringComparer.OrdinalIgnoreCase)
                .ThenBy(g => g.Key.Item2, StringComparer.OrdinalIgnoreCase))
            {
                wireBom.Rows.Add(new List<string>
                {
                    g.Key.Item1,
                    g.Key.Item2,
                    g.Key.Item3,
                    g.Count().ToString(),
                    g.Any(w => !double.IsFinite(w.CalculatedLength)) ? "Unresolved"
                        : (g.Sum(w => w.CalculatedLength * factor)).ToString(g.Any(w => w.ZukenSource != null) ? "0.######" : "F1"),
                });
            }
            sections.Add(wireBom);
        }
        if (fb.BranchLabels.Count > 0)
        {
            // One row per label part number rather than one row per label, with the catalog's
            // series, description and printers for that part.
            var catalog = ConnectorLibraryService.Instance;
            var labelBom = new TabularSection
            {
                Name = "Labels",
                Headers = new List<string> { "Qty", "Part Number", "Series", "Description", "Printers", "Ref Designators" }
            };
            foreach (var group in fb.BranchLabels
                .GroupBy(l => l.BradyPartNumber ?? "")
                .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
            {
                // The part number must match exactly, including case. An unknown part leaves the
                // catalog columns blank.
                var part = catalog.LabelCatalogParts.FirstOrDefault(p => p.PartNumber == group.Key);
                labelBom.Rows.Add(new List<string>
                {
                    group.Count().ToString(),
                    group.Key.Length > 0 ? group.Key : "(custom size)",
                    part?.Series ?? "",
                    part?.Description ?? "",
                    part?.Printers ?? "",
                    string.Join(", ", group.Select(l => l.Designator)
                        .Where(d => !string.IsNullOrEmpty(d)).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
                });
            }
            sections.Add(labelBom);
        }
        return sections;
    }
}
