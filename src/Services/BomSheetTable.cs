using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using IxdeLor.Helpers;
using IxdeLor.Models;

namespace IxdeLor.Services;

/// <summary>A live bill-of-materials drawing table. It is an ordinary
/// <see cref="SheetTable"/> authored from the same wiring data the Wire/Component
/// lists tabulate: pick a bordered sheet, enable the categories to include, and the
/// aggregate is rebuilt from the data rather than snapshotted into rows.</summary>
public static class BomSheetTable
{
    public const string SourceKey = "bom";

    public static readonly string[] Headers =
        ["ITEM", "PART NUMBER", "DESCRIPTION", "QTY", "UOM", "REFERENCE DESIGNATORS"];

    /// <summary>
    /// There is one alignment per header, in the same order as Headers and the Line fields.
    /// </summary>
    private static readonly string[] Alignments =
        ["Center", "Left", "Left", "Right", "Center", "Left"];

    /// <summary>The part number a line falls back to when no part number is known.</summary>
    public const string NoPartNumber = "(no part number)";

    /// <summary>The longest reference line before the designator list wraps.</summary>
    private const int ReferenceLineLength = 36;

    // The categories a bill of materials tabulates. A formboard has labels but no
    // components, so its categories differ from a schematic's.
    public const string Connectors = "connectors";
    public const string Components = "components";
    public const string Splices = "splices";
    public const string Wire = "wire";
    public const string Labels = "labels";

    public static readonly (string Key, string Name)[] FormboardCategories =
        [(Connectors, "Connectors"), (Splices, "Splices"), (Wire, "Wire"), (Labels, "Labels")];

    public static readonly (string Key, string Name)[] SchematicCategories =
        [(Connectors, "Connectors"), (Components, "Components"), (Splices, "Splices"), (Wire, "Wire")];

    /// <summary>The id of the project sheet a formboard or schematic belongs to, or
    /// null when it (or the project) is unknown.</summary>
    public static Guid? SheetIdOf(Project? project, object? data)
    {
        if (data is null)
            return null;
        // Matching is by reference, so only the sheet holding this exact data object is found.
        return project?.Sheets.FirstOrDefault(s =>
            ReferenceEquals(s.FormboardData, data) || ReferenceEquals(s.SchematicData, data))?.Id;
    }

    /// <summary>The sheet a table's bill of materials is drawn from.
    ///
    /// Returns that sheet when the table is a bill of materials keyed to another
    /// sheet than the one <paramref name="currentData"/> belongs to, and null for an
    /// ordinary table, a bill of materials keyed to the drawn sheet itself, or a bill
    /// of materials with no source set.
    ///
    /// <paramref name="missing"/> is set when the keyed sheet has been deleted or holds
    /// no data.</summary>
    public static FormboardSheet? SourceSheet(Project? project, SheetTable? table,
        object? currentData, out bool missing)
    {
        missing = false;
        // No BomSheetId, or a key equal to the drawn sheet, returns null with missing left false.
        if (table?.BomSheetId is not { } id || (SheetIdOf(project, currentData)) == id)
            return null;

        var sheet = project?.Sheets.FirstOrDefault(s => s.Id == id);
        missing = sheet is null || (sheet.FormboardData is null && sheet.SchematicData is null);
        return missing ? null : sheet;
    }

    /// <summary>The aggregated bill-of-materials lines for a sheet's wiring data.</summary>
    public static List<Line> Lines(FormboardSheet sheet, Project? project)
    {
        if (sheet.FormboardData is { } formboardData)
            return Lines(formboardData);
        return sheet.SchematicData is { } schematicData ? Lines(schematicData, project) : [];
    }

    /// <summary>The categories a bill of materials on a sheet offers, with their
    /// display names.</summary>
    public static (string Key, string Name)[] CategoriesOf(FormboardSheet sheet) =>
        sheet.FormboardData is not null ? FormboardCategories : SchematicCategories;

    /// <summary>Whether an aggregate line of this category is tabulated. <paramref name="category"/>
    /// is a category key, e.g. <see cref="Connectors"/>.</summary>
    public static bool Includes(SheetTable? table, string category) =>
        !(table?.BomExclude?.Contains(category, StringComparer.OrdinalIgnoreCase) ?? false);

    /// <summary>The lines whose category the table includes.</summary>
    public static List<Line> Filter(IEnumerable<Line> lines, SheetTable table) =>
        lines.Where(line => Includes(table, line.Category)).ToList();

    /// <summary>Include or exclude one category, recording only exclusions.</summary>
    public static void SetIncluded(SheetTable table, string category, bool included)
    {
        // Any existing entry for the category is removed first, ignoring case, so repeated
        // exclusions never duplicate. An empty list is stored as null, and Includes reads null as
        // "include all".
        var exclude = (table.BomExclude ?? []).Where(key =>
            !string.Equals(key, category, StringComparison.OrdinalIgnoreCase)).ToList();
        if (!included)
            exclude.Add(category);

        table.BomExclude = exclude.Count == 0 ? null : exclude;
    }

    public static bool IsBom(SheetTable? table) => table?.Source == SourceKey;

    /// <summary>
    /// Blank part numbers all display as the same placeholder.
    /// </summary>
    private static string Part(string? partNumber) =>
        string.IsNullOrWhiteSpace(partNumber) ? NoPartNumber : partNumber.Trim();

    /// <summary>Aggregated bill-of-materials lines for a formboard, one per row of its
    /// bill-of-materials sections.</summary>
    public static List<Line> Lines(FormboardData fb)
    {
        var lines = new List<Line>();
        var wireUnit = HarnessTables.LengthUnitInfo(fb.LengthUnit).suffix.ToUpperInvariant();
        foreach (var section in HarnessTables.Bom(fb))
        {
            foreach (var row in section.Rows)
            {
                // Short rows read missing cells as empty, so a truncated row still yields a line.
                string Cell(int index) => index < row.Count ? row[index] ?? "" : "";
                // Sections with any other name produce no lines.
                switch (section.Name)
                {
                    case "Connectors": // qty | part # | manufacturer | description | positions | references
                        var description = Cell(3).Trim();
                        // Without a description, the line is built from the manufacturer and
                        // position count. For example, no manufacturer and 4 positions give
                        // "4-position connector".
                        if (description.Length == 0)
                            description = string.Join(" ",
                                new[] { Cell(2).Trim(), Cell(4).Trim().Length > 0 ? Cell(4).Trim() + "-position connector" : "Connector" }
                                    .Where(part => part.Length > 0));
                        lines.Add(new Line(Part(Cell(1)), description, Cell(0), "EA", References(Cell(5).Split(',')), Connectors));
                        break;
                    case "Splices":
                        // With an empty type cell, the trim leaves just "Splice".
                        lines.Add(new Line(Part(Cell(2)), (("Splice, " + Cell(1)).TrimEnd([' ', ',']) ), Cell(0), "EA",
                            References(Cell(3).Split(',')), Splices));
                        break;
                    case "Wire": // gauge | colour | stripe | wire count | length
                        // For wire rows, the quantity is the length cell and the reference column
                        // holds the wire count as text.
                        var measure = string.IsNullOrWhiteSpace(Cell(2)) ? Cell(1) : Cell(1) + "/" + Cell(2);
                        var dimension = string.Join(" ", new[] { Cell(0).Trim(), measure.Trim() }.Where(part => part.Length > 0));
                        lines.Add(new Line(dimension.Length == 0 ? "Wire" : dimension, "Wire", Cell(4), wireUnit,
                            Cell(3) == "1" ? "1 wire" : $"{Cell(3)} wires", Wire));
                        break;
                    case "Labels":
                        var labelCaption = Cell(3).Trim().Length > 0 ? Cell(3).Trim()
                            : Cell(2).Trim().Length > 0 ? "Label, " + Cell(2).Trim() : "Label";
                        lines.Add(new Line(Cell(1), labelCaption, Cell(0), "EA", References(Cell(5).Split(',')), Labels));
                        break;
                }
            }
        }
        return lines;
    }

    private static string ColourName(string colour, string? stripe)
    {
        var main = ColourAbbreviation(colour);
        var second = ColourAbbreviation(stripe);
        return second.Length == 0 ? main : main + "/" + second;
    }

    /// <summary>Aggregated bill-of-materials lines for a schematic's connectors and components.</summary>
    public static List<Line> Lines(SchematicData schematic, Project? project)
    {
        var lines = new List<Line>();
        // Grouping by id before building the dictionary tolerates duplicate connector ids, keeping
        // the first, where a direct ToDictionary would throw.
        var parts = (project?.Connectors ?? [])
            .GroupBy(connector => connector.Id)
            .ToDictionary(group => group.Key, group => group.First());

        // Connectors are grouped by their project part, falling back to the symbol's
        // own value.
        foreach (var group in schematic.Symbols
            .Where(symbol => symbol.Type == SymbolType.Connector || symbol.ConnectorId is not null)
            .Select(symbol => new { Symbol = symbol, Connector = symbol.ConnectorId is { } id && parts.TryGetValue(id, out var connector) ? connector : null })
            .GroupBy(item => (PartNumber: (item.Connector?.PartNumber ?? item.Symbol.Value ?? "").Trim(), Manufacturer: (item.Connector?.Manufacturer ?? "").Trim()))
            .OrderBy(group => group.Key.Manufacturer, StringComparer.OrdinalIgnoreCase)
            .ThenBy(group => group.Key.PartNumber, StringComparer.OrdinalIgnoreCase))
        {
            var part = group.First().Connector;
            var description = (part?.Description ?? "").Trim();
            if (description.Length == 0)
                description = string.Join(" ", new[]
                {
                    group.Key.Manufacturer,
                    string.IsNullOrWhiteSpace(part?.Positions) ? "Connector" : part.Positions.Trim() + "-position connector"
                }.Where(part => part.Length > 0));
            lines.Add(new Line(Part(group.Key.PartNumber), description, group.Count().ToString(), "EA",
                References(group.Select(item => item.Symbol.Designator)), Connectors));
        }

        foreach (var group in schematic.Symbols
            .Where(symbol => symbol.Type != SymbolType.Connector
                && symbol.ConnectorId is null
                && !string.IsNullOrWhiteSpace(symbol.Value))
            .GroupBy(symbol => (symbol.Type, Value: symbol.Value.Trim()))
            .OrderBy(group => group.Key.Type.ToString(), StringComparer.OrdinalIgnoreCase)
            .ThenBy(group => group.Key.Value, StringComparer.OrdinalIgnoreCase))
        {
            // A PascalCase type name gains a space at each lower-to-upper boundary, so AbCd
            // becomes "Ab Cd".
            lines.Add(new Line(group.Key.Value, Regex.Replace(group.Key.Type.ToString(), "([a-z])([A-Z])", "$1 $2"),
                group.Count().ToString(), "EA",
                References(group.Select(symbol => symbol.Designator)), Components));
        }

        if (schematic.Splices.Count > 0)
            lines.Add(new Line(NoPartNumber, "Splice", schematic.Splices.Count.ToString(), "EA",
                References(schematic.Splices.Select(splice => splice.Name)), Splices));

        foreach (var group in schematic.Wires
            .GroupBy(wire => ((wire.Gauge ?? "").Trim(), ColourName(wire.Color, wire.StripeColor)))
            .OrderBy(group => group.Key.Item1, StringComparer.OrdinalIgnoreCase)
            .ThenBy(group => group.Key.Item2, StringComparer.OrdinalIgnoreCase))
        {
            var description = string.Join(" ", new[] { group.Key.Item1, group.Key.Item2 }.Where(part => part.Length > 0));
            lines.Add(new Line(description.Length == 0 ? "Wire" : description, "Wire", group.Count().ToString(), "EA",
                group.Count() == 1 ? "1 wire" : $"{group.Count()} wires", Wire));
        }
        return lines;
    }

    /// <summary>Compact designators: T1–T8 stays a range; a non-consecutive T2 and
    /// T4 stay two entries; list breaks before line endings, not mid-reference.</summary>
    public static string References(IEnumerable<string> designators)
    {
        // A trailing run of up to nine digits counts as a number, so int.Parse cannot overflow. A
        // run with a leading zero, such as T01, keeps its whole text as the prefix and is neither
        // numbered nor ranged. Within a prefix, unnumbered entries sort first because their number
        // is taken as -1.
        var parts = designators.Select(d => (d ?? "").Trim()).Where(d => d.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(d => Regex.Match(d, @"^(.*?)(\d+)$") is { Success: true } match
                && match.Groups[2].Value.Length <= 9
                && (match.Groups[2].Value.Length == 1 || match.Groups[2].Value[0] != '0')
                    ? (Original: d, Prefix: match.Groups[1].Value,
                        Number: int.Parse(match.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture))
                    : (Original: d, Prefix: d, Number: (int?)null))
            .OrderBy(x => x.Prefix, StringComparer.OrdinalIgnoreCase).ThenBy(x => x.Number ?? -1).ToList();
        var tokens = new List<string>();
        for (var i = 0; i < parts.Count; i++)
        {
            var j = i;
            // An unnumbered entry never starts a run. A run continues only while the next number
            // is exactly one higher and the prefix matches without regard to case, the same way
            // the list was sorted.
            while (parts[i].Number is { } start && j + 1 < parts.Count &&
                parts[j + 1].Number == start + (j - i) + 1 && string.Equals(parts[j + 1].Prefix, parts[i].Prefix, StringComparison.OrdinalIgnoreCase))
                j++;
            // Only runs of three or more collapse into a range. For example, T1, T2, T3, T5 gives
            // "T1–T3, T5", while T1, T2 stays "T1, T2".
            if (j - i >= 2)
                tokens.Add(parts[i].Original + "–" + parts[j].Original);
            else
                for (var k = i; k <= j; k++)
                    tokens.Add(parts[k].Original);
            // This skips the entries already consumed by the run, and the loop's i++ moves on to
            // the next unconsumed one.
            i = j;
        }

        var lines = new List<string>();
        var line = "";
        foreach (var token in tokens)
        {
            var next = line.Length == 0 ? token : line + ", " + token;
            // A break is made only once the line holds a token, so a single token longer than 36
            // characters still goes on a line by itself. Each broken line keeps a trailing comma.
            if (line.Length > 0 && next.Length > ReferenceLineLength)
            {
                lines.Add(line + ",");
                line = token;
            }
            else line = next;
        }
        if (line.Length > 0)
            lines.Add(line);
        return string.Join("\n", lines);
    }

    /// <summary>A hex colour's palette abbreviation, or the value itself when it is not
    /// a known hex colour.</summary>
    internal static string ColourAbbreviation(string? value)
    {
        value = (value ?? "").Trim();
        if (!value.StartsWith('#'))
            return value;
        // When no palette entry matches the hex value, the value itself is returned.
        return WireColorAbbreviations.Palette.FirstOrDefault(entry =>
            string.Equals(entry.Hex, value, StringComparison.OrdinalIgnoreCase)).Name ?? value;
    }

    /// <summary>A bill of materials kept in an existing table's place: its look and
    /// geometry carry across, and the aggregate's own columns replace the old ones.</summary>
    public static SheetTable Build(IReadOnlyList<Line> lines, SheetTable? style = null)
    {
        // A cloned style keeps its own title and name. The columns, source, header row and
        // alignments below are always overwritten.
        var table = style?.Clone() ?? new SheetTable { Title = "BILL OF MATERIALS", FontSize = 9, RowHeight = 16 };
        if (style is null)
            table.Name = "Bill of Materials";

        table.Source = SourceKey;
        table.HeaderRow = true;
        table.LabelColumn = false;
        table.ColumnAlignments = [.. Alignments];
        table.Rows = [[.. Headers]];

        // Item numbers are zero-padded to at least two digits and widen with the count. For
        // example, 9 lines give 01 to 09, and 120 lines give 001 to 120.
        var digits = Math.Max(2, lines.Count.ToString().Length);
        for (var i = 0; i < lines.Count; i++)
            table.Rows.Add([
                (i + 1).ToString(new string('0', digits)),
                lines[i].PartNumber,
                lines[i].Description,
                lines[i].Quantity,
                lines[i].Unit,
                lines[i].References
            ]);

        // Content-fit columns: glyphs at a typical width-to-size ratio plus padding,
        // widest cell per column (wrapped lines measured separately).
        table.ColumnWidths = [.. Enumerable.Range(0, Headers.Length).Select(column =>
            Math.Max(12, Math.Ceiling(table.Rows.SelectMany(row => row[column].Split('\n'))
                .Max(text => text.Length) * table.FontSize * 0.56 + 12)))];
        return table.Normalize();
    }

    public sealed record Line(string PartNumber, string Description, string Quantity, string Unit,
        string References, string Category = "");
}
