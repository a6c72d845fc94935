using System.Collections.Generic;
using System.Linq;

namespace IxdeLor.Services;

/// <summary>
/// Per-report page setup: paper size + visibility of layout elements, sections and columns.
/// </summary>
public class ReportPageSettings
{
	public bool ShowLogo { get; set; } = true;
	public bool ShowCompanyName { get; set; } = true;
	public bool ShowTagline { get; set; } = true;
	public bool ShowDate { get; set; } = true;
	public bool ShowTitle { get; set; } = true;
	public bool ShowFooterText { get; set; } = true;
	public bool ShowPageNumbers { get; set; } = true;
	public bool ShowColorPills { get; set; } = true;
	public bool ShadeAlternateRows { get; set; } = true;

	/// <summary>"Letter", "A4" or "Tabloid".</summary>
	public string PaperSize { get; set; } = "Letter";
	/// <summary>
	/// Defaults to false, so new settings lay pages out landscape.
	/// </summary>
	public bool Portrait { get; set; }
	public static readonly string[] PaperSizes = { "Letter", "A4", "Tabloid" };

	/// <summary>Section titles to omit.</summary>
	public List<string> HiddenSections { get; set; } = new();

	/// <summary>Column keys ("Section|Header root") to omit. Stored without "(ft)" suffix so unit changes don't invalidate.</summary>
	public List<string> HiddenColumns { get; set; } = new();

	/// <summary>
	/// Example: ("Connections", "Length (ft)") gives "Connections|Length"; a null header gives
	/// "Connections|".
	/// </summary>
	public static string ColumnKey(string section, string header)
	{
		// Trim the unit tag in parentheses so toggling a hidden Length column survives a unit swap.
		if (header == null) header = "";
		int i = header.IndexOf(" (", System.StringComparison.Ordinal);
		// Requiring i > 0 keeps a header that begins with " (" whole.
		if (i > 0) header = header.Substring(0, i);
		return section + "|" + header;
	}

	/// <summary>
	/// Matching ignores case, and a null section is looked up as "".
	/// </summary>
	public bool ShowsSection(string section) =>
		!HiddenSections.Contains(section ?? "", System.StringComparer.OrdinalIgnoreCase);

	public bool ShowsColumn(string section, string header) =>
		!HiddenColumns.Contains(ColumnKey(section, header), System.StringComparer.OrdinalIgnoreCase);

	/// <summary>Page width/height in PDF points for the configured paper size + orientation.</summary>
	public (double W, double H) PageSizePoints()
	{
		// Matching is case-sensitive; any value other than "A4" or "Tabloid" falls back to Letter.
		var (w, h) = PaperSize switch
		{
			"A4" => (595.0, 842.0),
			"Tabloid" => (792.0, 1224.0),
			_ => (612.0, 792.0)
		};
		// Landscape swaps the sides, so Letter becomes 792 × 612.
		return Portrait ? (w, h) : (h, w);
	}

	/// <summary>
	/// Catalog of toggleable items the user can hide, grouped by report and section.
	/// Headers are listed without the "(ft)" length-unit suffix.
	/// </summary>
	public static readonly (string Group, string Section, string[] Columns)[] Catalog =
	{
		("Connection List", "Connections", new[] { "Wire ID", "From", "From Pin", "To", "To Pin", "Color", "Stripe", "Gauge", "Function", "Length", "Length basis" }),
		("Bill of Materials", "Connectors", new[] { "Qty", "Part Number", "Manufacturer", "Description", "Positions", "Ref Designators" }),
		("Bill of Materials", "Splices",    new[] { "Qty", "Type", "Part Number", "Ref Designators" }),
		("Bill of Materials", "Wire",       new[] { "Gauge", "Color", "Stripe", "Wire Count", "Total Length" }),
		("Bill of Materials", "Labels",     new[] { "Qty", "Part Number", "Series", "Description", "Printers", "Ref Designators" })
	};
}
