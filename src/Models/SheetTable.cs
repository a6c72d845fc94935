using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxdeLor.Models
{
    /// <summary>
    /// A user-built table placed on an output sheet.
    ///
    /// Deliberately simple: a plain grid of cells, each just text. At least one
    /// row and one column always remain (<see cref="Normalize()"/> makes that true).
    /// </summary>
    public class SheetTable
    {
        /// <summary>Display name of the table.</summary>
        public string Name { get; set; } = "Table";
        /// <summary>
        /// May be null after loading; Normalize turns null into an empty string, and PlainText
        /// leaves out a blank title.
        /// </summary>
        public string? Title { get; set; } = string.Empty;

        /// <summary>Width of each column, in pixels.</summary>
        public List<double> ColumnWidths { get; set; } = new List<double>();

        /// <summary>Alignment per column - "Left", "Center" or "Right".</summary>
        public List<string> ColumnAlignments { get; set; } = new List<string>();

        /// <summary>
        /// The cell text, row-major. <c>Rows[r][c]</c> is the cell in row <c>r</c>,
        /// column <c>c</c>; every row holds exactly <see cref="ColumnCount"/> cells
        /// (<see cref="Normalize()"/> makes that true).
        /// </summary>
        public List<List<string>> Rows { get; set; } = new List<List<string>>();

        public double FontSize { get; set; } = 10;
        public string? FontFamily { get; set; } = "Ubuntu Mono";
        public double RowHeight { get; set; } = 20;
        public bool HeaderRow { get; set; } = false;
        public bool LabelColumn { get; set; } = false;
        public bool ShowGridLines { get; set; } = true;
        public bool AlternateRows { get; set; } = false;
        public bool AllCaps { get; set; } = false;

        // All colors as #RRGGBB hex strings.
        public string? TextColor { get; set; } = "#000000";
        public string? BackgroundColor { get; set; } = "#FFFFFF";
        public string? HeaderBackgroundColor { get; set; } = "#E0E0E0";
        public string? HeaderTextColor { get; set; } = "#000000";
        public string? BorderColor { get; set; } = "#303030";
        public double BorderWidth { get; set; } = 1.0;

        /// <summary>
        /// Path to the source file the table was imported from. <c>null</c> when
        /// there isn't one.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string? Source { get; set; }

        /// <summary>
        /// Reference designators to leave off a BOM table. <c>null</c> when nothing
        /// has been excluded.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<string>? BomExclude { get; set; }

        /// <summary>
        /// The BOM sheet this table reads its contents from. <c>null</c> when none
        /// has been assigned yet.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public System.Guid? BomSheetId { get; set; }

        /// <summary>Columns on the table, i.e. the width of every row.</summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public int ColumnCount => ColumnWidths.Count;

        /// <summary>
        /// Floor used by Normalize: a zero, negative, NaN or infinite width becomes this value, not
        /// the 120 default.
        /// </summary>
        public const double MinColumnWidth = 12.0;

        /// <summary>Alignment of a column's cells, defaulting to left.</summary>
        public string Alignment(int column) =>
            column < ColumnAlignments.Count && !string.IsNullOrWhiteSpace(ColumnAlignments[column])
                ? ColumnAlignments[column]
                : "Left";

        /// <summary>
        /// Text of a cell, or an empty string for any cell that doesn't exist.
        /// </summary>
        public string Cell(int row, int column) =>
            row < Rows.Count && column < Rows[row].Count ? Rows[row][column] ?? string.Empty : string.Empty;

        /// <summary>
        /// Repair anything missing or assembled out of order: at least one row and
        /// one column, no column narrower than <see cref="MinColumnWidth"/>, every
        /// row padded with empty cells or trimmed to the column count, and sane
        /// font size, row height and border width.
        /// </summary>
        public SheetTable Normalize()
        {
            ColumnWidths ??= new List<double>();
            ColumnAlignments ??= new List<string>();
            Rows ??= new List<List<string>>();

            // Columns are repaired first because the row pass below pads and trims every row to
            // this count.
            if (ColumnWidths.Count == 0) ColumnWidths.Add(120);
            for (int c = 0; c < ColumnWidths.Count; c++)
                if (!double.IsFinite(ColumnWidths[c]) || ColumnWidths[c] < MinColumnWidth)
                    ColumnWidths[c] = MinColumnWidth;

            // A table with no rows gets one, which the loop below fills with empty cells.
            if (Rows.Count == 0) Rows.Add(new List<string>());

            for (int r = 0; r < Rows.Count; r++)
            {
                // A null row is replaced and written back, so after this loop no row and no cell
                // is null.
                var row = Rows[r] ?? new List<string>();
                while (row.Count < ColumnWidths.Count) row.Add(string.Empty);
                if (row.Count > ColumnWidths.Count) row.RemoveRange(ColumnWidths.Count, row.Count - ColumnWidths.Count);
                for (int c = 0; c < row.Count; c++) row[c] ??= string.Empty;
                Rows[r] = row;
            }

            // Extra alignments are cut to match the columns; missing ones are not added, and
            // Alignment falls back to "Left" for them.
            if (ColumnAlignments.Count > ColumnWidths.Count)
                ColumnAlignments.RemoveRange(ColumnWidths.Count, ColumnAlignments.Count - ColumnWidths.Count);

            // Non-finite or too-small values fall back to the defaults; a zero border width is
            // kept.
            if (!double.IsFinite(FontSize) || FontSize < 4) FontSize = 10;
            if (!double.IsFinite(RowHeight) || RowHeight < 6) RowHeight = 20;
            if (!double.IsFinite(BorderWidth) || BorderWidth < 0) BorderWidth = 1;
            Title ??= string.Empty;

            Name = string.IsNullOrWhiteSpace(Name) ? "Table" : Name;
            return this;
        }

        /// <summary>
        /// Every list is copied, rows one by one, so editing the clone's cells, widths or
        /// exclusions never changes this table.
        /// </summary>
        public SheetTable Clone() => new SheetTable
        {
            Name = Name,
            Title = Title,
            Source = Source,
            BomExclude = BomExclude is null ? null : new List<string>(BomExclude),
            BomSheetId = BomSheetId,
            ColumnWidths = new List<double>(ColumnWidths),
            ColumnAlignments = new List<string>(ColumnAlignments),
            Rows = Rows.Select(r => new List<string>(r)).ToList(),
            HeaderRow = HeaderRow,
            LabelColumn = LabelColumn,
            FontSize = FontSize,
            FontFamily = FontFamily,
            RowHeight = RowHeight,
            ShowGridLines = ShowGridLines,
            AlternateRows = AlternateRows,
            AllCaps = AllCaps,
            TextColor = TextColor,
            BackgroundColor = BackgroundColor,
            HeaderBackgroundColor = HeaderBackgroundColor,
            HeaderTextColor = HeaderTextColor,
            BorderColor = BorderColor,
            BorderWidth = BorderWidth
        };

        /// <summary>Tab-separated text of every cell, for copying into a spreadsheet.</summary>
        public string PlainText(Func<string, string>? resolve = null)
        {
            resolve ??= s => s;
            var lines = new List<string>();
            // The title becomes its own first line only when it has visible text.
            if (!string.IsNullOrWhiteSpace(Title)) lines.Add(resolve(Title!));
            foreach (var row in Rows)
            {
                // Carriage returns are dropped and line feeds become spaces, so each row stays on
                // one line: "A\r\nB" comes out as "A B".
                lines.Add(string.Join("\t", row.Select(c => resolve(c ?? string.Empty).Replace("\r", "").Replace("\n", " "))));
            }
            return string.Join("\n", lines);
        }

        /// <summary>An empty <paramref name="rows"/> x <paramref name="columns"/> grid of blank cells.</summary>
        public static SheetTable Blank(int rows = 3, int columns = 3, double columnWidth = 100)
        {
            var table = new SheetTable();
            // Math.Max keeps at least one column and one row, so Blank(0, 0) still gives a 1 x 1
            // table.
            for (int c = 0; c < Math.Max(1, columns); c++) table.ColumnWidths.Add(columnWidth);
            for (int r = 0; r < Math.Max(1, rows); r++)
                table.Rows.Add(Enumerable.Repeat(string.Empty, table.ColumnWidths.Count).ToList());
            return table;
        }

        /// <summary>A two column label / value table, one field per row.</summary>
        private static SheetTable Fields(string name, string title, params (string Label, string Value)[] rows)
        {
            var table = new SheetTable { Name = name, Title = title, LabelColumn = true };
            // Label column 96 plus value column 204 gives a table 300 wide.
            table.ColumnWidths.Add(96);
            table.ColumnWidths.Add(204);
            foreach (var (label, value) in rows)
                table.Rows.Add(new List<string> { label, value });
            return table;
        }

        /// <summary>
        /// New instances are built on every call, so a caller can edit a preset without affecting
        /// later calls.
        /// </summary>
        public static List<SheetTable> Presets()
        {
            var revision = new SheetTable { Name = "Revision History", Title = "REVISIONS", HeaderRow = true };
            // Widths add up to 350, the same total as the notes table below (26 + 324).
            revision.ColumnWidths.AddRange(new[] { 36.0, 70, 190, 54 });
            revision.ColumnAlignments.AddRange(new[] { "Center", "Center", "Left", "Center" });
            revision.Rows.Add(new List<string> { "REV", "DATE", "DESCRIPTION", "BY" });
            // Braced names are stored as plain cell text here; in PlainText they pass through the
            // resolve function like any other cell.
            revision.Rows.Add(new List<string> { "{Revision}", "{Date}", "", "{DrawnBy}" });
            revision.Rows.Add(new List<string> { "", "", "", "" });
            revision.Rows.Add(new List<string> { "", "", "", "" });

            var notes = new SheetTable { Name = "General Notes", Title = "NOTES", HeaderRow = false };
            notes.ColumnWidths.AddRange(new[] { 26.0, 324 });
            notes.ColumnAlignments.AddRange(new[] { "Center", "Left" });
            // The narrow first column numbers the note rows 1 to 4.
            for (int i = 1; i <= 4; i++) notes.Rows.Add(new List<string> { i.ToString(), "" });

            var blank = Blank(3, 3, 100);
            blank.Name = "Blank Table";

            return new List<SheetTable>
            {
                Fields("Customer Information", "CUSTOMER",
                    ("CUSTOMER", "{Customer}"),
                    ("CONTACT", "{CustomerContact}"),
                    ("PHONE", "{CustomerPhone}"),
                    ("EMAIL", "{CustomerEmail}"),
                    ("ADDRESS", "{CustomerAddress}")),

                Fields("Project Information", "PROJECT",
                    ("PROJECT", "{Project}"),
                    ("DESCRIPTION", "{ProjectDescription}"),
                    ("CUSTOMER", "{Customer}"),
                    ("DRAWING NO.", "{DrawingNumber}"),
                    ("REVISION", "{Revision}"),
                    ("DRAWN BY", "{DrawnBy}"),
                    ("DATE", "{Date}"),
                    ("SHEET", "{Sheet} OF {SheetTotal}")),

                revision,
                notes,
                blank
            };
        }
    }
}
