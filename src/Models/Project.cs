using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxdeLor.Models
{
    /// <summary>
    /// A harness project: its sheets, the connectors and templates it carries, and its metadata.
    /// Saved as one .vhproj file through ProjectFileService.
    /// </summary>
    public class Project
    {
        /// <summary>The file format this version writes and reads.</summary>
        public const int CurrentFormatVersion = 1;

        /// <summary>
        /// Set once at start-up; every formboard sheet made by <see cref="CreateSheet"/> passes
        /// through it, so new boards start with the user's table style.
        /// </summary>
        public static Action<FormboardData>? NewFormboardDefaults { get; set; }

        public int FormatVersion { get; set; } = CurrentFormatVersion;
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = "Untitled Project";
        public string Author { get; set; } = string.Empty;
        public string Company { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public ProjectCustomer? Customer { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public DateTime ModifiedAt { get; set; } = DateTime.Now;
        /// <summary>Where the project was last saved or opened; empty for a new project.</summary>
        public string FilePath { get; set; } = string.Empty;

        public List<FormboardSheet> Sheets { get; set; } = new();
        public Guid? ActiveSheetId { get; set; }

        /// <summary>Connector definitions the project carries, so it opens on machines without them.</summary>
        public List<Connector> Connectors { get; set; } = new();
        public List<SymbolTemplate> EmbeddedSymbolTemplates { get; set; } = new();
        /// <summary>The project's own badge style; null means the library's.</summary>
        public LabelBadgeStyle? EmbeddedLabelBadge { get; set; }
        /// <summary>Linked pinout-manager project files (stored relative to the project file where possible).</summary>
        public List<string> PinoutProjectFiles { get; set; } = new();
        public ProjectSettings Settings { get; set; } = new();
        public HarnessWorkflowSettings IxdeLorWorkflow { get; set; } = new();

        /// <summary>The sheet named by ActiveSheetId, else the first sheet, else null.</summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public FormboardSheet? ActiveSheet =>
            Sheets.FirstOrDefault(s => s.Id == ActiveSheetId) ?? Sheets.FirstOrDefault();

        /// <summary>
        /// Adds a sheet of the given type with empty content and makes it the active one. Without a
        /// name it is called "Sheet n", n being the new sheet count.
        /// </summary>
        public FormboardSheet CreateSheet(SheetType type, string? name = null)
        {
            var sheet = new FormboardSheet
            {
                Name = string.IsNullOrWhiteSpace(name) ? $"Sheet {Sheets.Count + 1}" : name,
                SheetType = type
            };
            if (type == SheetType.Schematic)
                sheet.SchematicData = new SchematicData();
            else
            {
                sheet.FormboardData = new FormboardData { ProjectName = Name };
                NewFormboardDefaults?.Invoke(sheet.FormboardData);
            }
            Sheets.Add(sheet);
            ActiveSheetId = sheet.Id;
            return sheet;
        }

        /// <summary>
        /// Removes the sheet with this id. When it was the active one, the sheet that took its
        /// place in the list (or the new last sheet) becomes active; none when no sheet is left.
        /// </summary>
        public bool RemoveSheet(Guid sheetId)
        {
            int index = Sheets.FindIndex(s => s.Id == sheetId);
            if (index < 0) return false;
            Sheets.RemoveAt(index);
            if (ActiveSheetId == sheetId)
                ActiveSheetId = Sheets.Count == 0 ? null : Sheets[Math.Min(index, Sheets.Count - 1)].Id;
            return true;
        }
    }

    /// <summary>Customer details shown on the project information page.</summary>
    public class ProjectCustomer
    {
        public string Name { get; set; } = string.Empty;
        public string Contact { get; set; } = string.Empty;
        public string Phone { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;

        /// <summary>True while every field is blank.</summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public bool IsEmpty => new[] { Name, Contact, Phone, Email, Address }.All(string.IsNullOrWhiteSpace);
    }

    /// <summary>Project-wide settings.</summary>
    public class ProjectSettings
    {
        /// <summary>Wire colour code used for abbreviations on every sheet.</summary>
        public ColorCodeStandard ColorCodeStandard { get; set; }
    }
}
