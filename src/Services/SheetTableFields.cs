using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using IxdeLor.Models;

namespace IxdeLor.Services;

/// <summary>
/// Project fields a sheet table can show: "{DrawingNumber}" in a cell is replaced by the sheet's
/// drawing number wherever the table is drawn or printed.
/// </summary>
public static class SheetTableFields
{
    /// <summary>The open project; set by the main view model.</summary>
    public static Func<Project?>? ProjectSource { get; set; }

    /// <summary>Every field, as (id written in braces, label shown in the editor).</summary>
    public static readonly IReadOnlyList<(string Id, string Label)> All = new[]
    {
        ("ProjectName", "Project name"),
        ("Description", "Description"),
        ("DrawingNumber", "Drawing number"),
        ("Revision", "Revision"),
        ("DrawnBy", "Drawn by"),
        ("CheckedBy", "Checked by"),
        ("ApprovedBy", "Approved by"),
        ("Date", "Date"),
        ("SheetName", "Sheet name"),
        ("SheetNumber", "Sheet number"),
        ("SheetTotal", "Sheet total"),
        ("Company", "Company"),
        ("Author", "Author"),
        ("Customer", "Customer"),
    };

    private static readonly Regex Token = new(@"\{([A-Za-z]+)\}", RegexOptions.Compiled);

    /// <summary>Field values from a title block, its sheet and the project; absent parts give empty values.</summary>
    public static IReadOnlyDictionary<string, string> For(Project? project, FormboardSheet? sheet, TitleBlockData? titleBlock)
    {
        string Pick(string? first, string? second) => !string.IsNullOrWhiteSpace(first) ? first! : second ?? "";
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["ProjectName"] = Pick(titleBlock?.ProjectName, project?.Name),
            ["Description"] = Pick(titleBlock?.Description, project?.Description),
            ["DrawingNumber"] = titleBlock?.DrawingNumber ?? "",
            ["Revision"] = titleBlock?.Revision ?? "",
            ["DrawnBy"] = Pick(titleBlock?.DrawnBy, project?.Author),
            ["CheckedBy"] = titleBlock?.CheckedBy ?? "",
            ["ApprovedBy"] = titleBlock?.ApprovedBy ?? "",
            ["Date"] = titleBlock != null ? titleBlock.DateCreated.ToString("d", CultureInfo.CurrentCulture) : "",
            ["SheetName"] = sheet?.Name ?? "",
            ["SheetNumber"] = Pick(titleBlock?.SheetNumber, SheetIndex(project, sheet)),
            ["SheetTotal"] = Pick(titleBlock?.SheetTotal, project?.Sheets.Count.ToString(CultureInfo.InvariantCulture)),
            ["Company"] = project?.Company ?? "",
            ["Author"] = project?.Author ?? "",
            ["Customer"] = project?.Customer?.Name ?? "",
        };
        return values;
    }

    /// <summary>Field values for the sheet holding this formboard or schematic data in the open project.</summary>
    public static IReadOnlyDictionary<string, string> ForData(object? data)
    {
        var project = ProjectSource?.Invoke();
        var sheet = data == null ? null : project?.Sheets.FirstOrDefault(s =>
            ReferenceEquals(s.FormboardData, data) || ReferenceEquals(s.SchematicData, data));
        var titleBlock = data switch
        {
            FormboardData board => board.TitleBlock,
            SchematicData schematic => schematic.TitleBlockData,
            _ => null,
        };
        return For(project, sheet, titleBlock);
    }

    /// <summary>Replaces each known {Field} in the text; unknown braces are left as typed.</summary>
    public static string Resolve(string? text, IReadOnlyDictionary<string, string>? values)
    {
        if (string.IsNullOrEmpty(text) || values == null || text.IndexOf('{') < 0) return text ?? "";
        return Token.Replace(text, m =>
            values.TryGetValue(m.Groups[1].Value, out var value)
                ? value
                : values.FirstOrDefault(kv => kv.Key.Equals(m.Groups[1].Value, StringComparison.OrdinalIgnoreCase)).Value ?? m.Value);
    }

    private static string? SheetIndex(Project? project, FormboardSheet? sheet)
    {
        if (project == null || sheet == null) return null;
        int index = project.Sheets.IndexOf(sheet);
        return index < 0 ? null : (index + 1).ToString(CultureInfo.InvariantCulture);
    }
}
