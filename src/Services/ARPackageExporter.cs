using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using IxdeLor.ARExchange;
using IxdeLor.Models;

namespace IxdeLor.Services;

/// <summary>
/// Writes the active formboard sheet as an AR package (.vhar): the sheet as a one-sheet project,
/// the marker grid the PDF export prints on it, and the printed baseline the headset checks the
/// harness layout against.
/// </summary>
public static class ARPackageExporter
{
    /// <summary>Marker grid of the PDF export's defaults: a 3 in grid of 50 pt markers.</summary>
    private static string MarkerJson(FormboardSheet sheet)
    {
        var defaults = new PdfExportOptions();
        return ArBoardPackage.MarkerGrid(sheet.Width, sheet.Height,
            defaults.ARGridSpacingInches * 72.0, defaults.ARMarkerSizePts);
    }

    /// <summary>A name usable as a file name: invalid characters become '_'.</summary>
    public static string SafeFileName(string? name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string((name ?? "").Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
        return safe.Length > 0 ? safe : "IxdeLor";
    }

    /// <summary>
    /// The formboard view only: the current layout is its own baseline, so the package matches a
    /// board printed from this project as it is now.
    /// </summary>
    public static ArBoardPackage Export(Project project, string filePath)
    {
        var sheet = FormboardSheetOf(project);
        var json = OneSheetProject(project, sheet);
        var package = ArBoardPackage.Create(json, json, sheet.Id.ToString(), MarkerJson(sheet), SafeFileName(project.Name));
        AtomicFile.WriteAllText(filePath, package.Encode(), new UTF8Encoding(false));
        return package;
    }

    /// <summary>
    /// The digital twin: the saved project file is the printed baseline, so later revisions of
    /// the board can be sent against the same print.
    /// </summary>
    public static ArBoardPackage ExportDigitalTwin(Project project, string? savedFilePath, string filePath)
    {
        if (string.IsNullOrWhiteSpace(savedFilePath) || !File.Exists(savedFilePath))
            throw new InvalidOperationException("Save the project before exporting a digital twin.");
        var sheet = FormboardSheetOf(project);
        var printed = File.ReadAllText(savedFilePath, Encoding.UTF8);
        var package = ArBoardPackage.Create(OneSheetProject(project, sheet), printed, sheet.Id.ToString(),
            MarkerJson(sheet), Path.GetFileNameWithoutExtension(savedFilePath));
        AtomicFile.WriteAllText(filePath, package.Encode(), new UTF8Encoding(false));
        return package;
    }

    /// <summary>The active sheet when it is a formboard, else the project's only formboard sheet.</summary>
    private static FormboardSheet FormboardSheetOf(Project project)
    {
        if (project.ActiveSheet is { SheetType: SheetType.Formboard, FormboardData: not null } active)
            return active;
        var boards = project.Sheets.Where(s => s.SheetType == SheetType.Formboard && s.FormboardData != null).ToList();
        return boards.Count == 1 ? boards[0] : throw new InvalidOperationException("Open a formboard sheet first.");
    }

    /// <summary>
    /// The sheet alone in a copy of the project, with display sizes and sampled wire routes filled
    /// in so the package carries the printed geometry. The copy keeps the sheet's Id.
    /// </summary>
    private static string OneSheetProject(Project project, FormboardSheet sheet)
    {
        var copy = HarnessSnapshot.Copy(sheet);
        var single = new Project { Id = project.Id, Name = project.Name, Sheets = new List<FormboardSheet> { copy } };
        ProjectFileService.CaptureDisplaySizes(single, ConnectorLibraryService.Instance.GetSymbolTemplate);
        ProjectFileService.ComputeWireRoutePoints(single);
        return ProjectFileService.Serialize(single);
    }
}
