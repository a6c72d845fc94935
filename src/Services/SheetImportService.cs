using System;
using System.Collections.Generic;
using System.Linq;
using IxdeLor.Models;

namespace IxdeLor.Services
{
    /// <summary>
    /// Copies sheets between projects: the Add Sheets... import, Duplicate Sheet and a new
    /// revision all clone a sheet through here, so a copy never shares objects with its source.
    /// </summary>
    public static class SheetImportService
    {
        /// <summary>What one imported sheet brought with it.</summary>
        public sealed class ImportResult
        {
            public FormboardSheet Sheet { get; init; } = null!;
            public int ConnectorsAdded { get; init; }
            public int TemplatesAdded { get; init; }
            public int WireTypesAdded { get; init; }
        }

        /// <summary>
        /// The name itself when no sheet of the project carries it (case ignored), else the first
        /// free "name (2)", "name (3)" ...
        /// </summary>
        public static string UniqueSheetName(Project project, string name)
        {
            var baseName = string.IsNullOrWhiteSpace(name) ? "Sheet" : name.Trim();
            var taken = new HashSet<string>(project.Sheets.Select(s => s.Name), StringComparer.OrdinalIgnoreCase);
            if (!taken.Contains(baseName)) return baseName;
            for (int n = 2; ; n++)
            {
                var candidate = $"{baseName} ({n})";
                if (!taken.Contains(candidate)) return candidate;
            }
        }

        /// <summary>
        /// A deep copy of the sheet under a new id and name. Everything inside keeps its ids, so
        /// the copy's wires still point at the copy's own connectors.
        /// </summary>
        public static FormboardSheet CloneSheet(FormboardSheet source, string name)
        {
            var clone = ProjectFileService.DeepCopy(source);
            clone.Id = Guid.NewGuid();
            clone.Name = name;
            clone.IsActive = false;
            clone.CreatedAt = DateTime.Now;
            clone.ModifiedAt = clone.CreatedAt;
            return clone;
        }

        /// <summary>One line on what a sheet holds, for the import picker.</summary>
        public static string Describe(FormboardSheet sheet)
        {
            if (sheet.FormboardData is { } fb)
                return $"Formboard · {Count(fb.Nodes.Count, "connector")}, {Count(fb.Wires.Count, "wire")}, {Count(fb.Splices.Count, "splice")}";
            if (sheet.SchematicData is { } sch)
                return $"Schematic · {Count(sch.Symbols.Count, "symbol")}, {Count(sch.Wires.Count, "wire")}";
            return sheet.SheetType + " · empty";
        }

        /// <summary>
        /// Copies <paramref name="sheet"/> of <paramref name="source"/> into
        /// <paramref name="target"/> under a free name. The connector records and embedded
        /// templates the sheet uses come along when the target lacks them, and a formboard keeps
        /// the wire-type definitions its wires name even when they were stored on another
        /// formboard of the source.
        /// </summary>
        public static ImportResult ImportSheet(Project target, Project source, FormboardSheet sheet)
        {
            var copy = CloneSheet(sheet, UniqueSheetName(target, sheet.Name));
            var symbols = copy.SchematicData?.Symbols ?? new List<SymbolInstance>();
            var nodes = copy.FormboardData?.Nodes ?? new List<FormboardNode>();

            var connectorIds = symbols.Where(s => s.ConnectorId.HasValue).Select(s => s.ConnectorId!.Value)
                .Concat(nodes.Where(n => n.Connector != null).Select(n => n.Connector.Id))
                .ToHashSet();
            int connectorsAdded = 0;
            foreach (var connector in source.Connectors.Where(c => connectorIds.Contains(c.Id)))
            {
                if (target.Connectors.Any(c => c.Id == connector.Id)) continue;
                target.Connectors.Add(ProjectFileService.DeepCopy(connector));
                connectorsAdded++;
            }

            var templateIds = symbols.Where(s => s.TemplateId.HasValue).Select(s => s.TemplateId!.Value)
                .Concat(nodes.Where(n => n.TemplateId.HasValue).Select(n => n.TemplateId!.Value))
                .ToHashSet();
            int templatesAdded = 0;
            foreach (var template in source.EmbeddedSymbolTemplates.Where(t => templateIds.Contains(t.Id)))
            {
                if (target.EmbeddedSymbolTemplates.Any(t => t.Id == template.Id)) continue;
                target.EmbeddedSymbolTemplates.Add(ProjectFileService.DeepCopy(template));
                templatesAdded++;
            }

            int wireTypesAdded = 0;
            if (copy.FormboardData is { } board)
            {
                var used = board.Wires.Where(w => w.WireTypeId.HasValue).Select(w => w.WireTypeId!.Value).ToHashSet();
                used.ExceptWith(board.WireTypes.Select(t => t.Id));
                var donors = source.Sheets.Where(s => s.FormboardData != null)
                    .SelectMany(s => s.FormboardData!.WireTypes);
                foreach (var type in donors.Where(t => used.Remove(t.Id)))
                {
                    board.WireTypes.Add(ProjectFileService.DeepCopy(type));
                    wireTypesAdded++;
                }
            }

            target.Sheets.Add(copy);
            target.ModifiedAt = DateTime.Now;
            return new ImportResult
            {
                Sheet = copy,
                ConnectorsAdded = connectorsAdded,
                TemplatesAdded = templatesAdded,
                WireTypesAdded = wireTypesAdded
            };
        }

        private static string Count(int n, string noun) => $"{n} {noun}{(n == 1 ? "" : "s")}";
    }
}
