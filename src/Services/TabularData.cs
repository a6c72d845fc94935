namespace IxdeLor.Services;
using System.Collections.Generic;
using ClosedXML.Excel;

/// <summary>One table of data; headers and rows are parallel.</summary>
public class TabularSection
{
    public string Name { get; set; } = "";
    public List<string> Headers { get; set; } = new();
    /// <summary>
    /// Each row lines up with Headers by index.
    /// </summary>
    public List<List<string>> Rows { get; set; } = new();

    /// <summary>Column that supplies the row colour, or -1 for none.</summary>
    public int ColorColumn { get; set; } = -1;

    /// <summary>Column that stripes the table, or -1 for none.</summary>
    public int StripeColumn { get; set; } = -1;
}

/// <summary>A titled set of tables.</summary>
public class AppendedTableSet
{
    /// <summary>
    /// The caller's list is kept, not copied, so later changes to it show here.
    /// </summary>
    public AppendedTableSet(string title, List<TabularSection> sections)
    {
        Title = title;
        Sections = sections;
    }

    public string Title { get; }
    public List<TabularSection> Sections { get; }
}
