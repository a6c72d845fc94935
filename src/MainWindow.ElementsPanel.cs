/*
 * Rebuilds the Elements side panel from the formboard view model, one section each for connectors,
 * wires, wire functions, splices, branch nodes, branch labels, wire coverings and notes. Each
 * section filters its items by the search text, sorts them, records the filtered count in
 * _elementsSectionCounts and, only when that section is visible, fills its list with rows whose
 * click sets a selection id on _viewModel. A signature of the model and search lets repeat calls
 * return before any list is touched. UpdateElementsSectionVisibility runs last, after every count
 * is written. SplitDesignator supplies stem and number sort keys, and RenumberByPrefix applies
 * names from DesignatorOrder.Renumber and counts the changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using IxdeLor.Models;
using IxdeLor.Services;
using IxdeLor.ViewModels;
using QRCoder;
using PdfSharpCore.Drawing;
using System.Text.RegularExpressions;

namespace IxdeLor;

public partial class MainWindow : Window
{
    // ── Elements panel refresh ───────────────────────────────────────────

    private void RefreshElementsPanel()
    {
        // The view model may be null; every section checks for that before reading from it.
        FormboardViewModel? fv = _viewModel?.FormboardViewModel;
        // The search is trimmed and lowercased once here, and each filter lowercases its fields
        // with ToLowerInvariant before Contains, so matching is a case-insensitive substring test;
        // an empty string means no filter.
        string search = ElementsSearchBox?.Text?.Trim().ToLowerInvariant() ?? "";
        bool searchingNow = !string.IsNullOrEmpty(search);
        // The early return skips clearing and rebuilding every list, so the panel changes only
        // when ElementsPanelSignature yields a different string for this view model and search.
        string signature = ElementsPanelSignature(fv, search);
        if (signature == _elementsPanelSignature) return;
        // The new signature is stored before building, so the next call with the same inputs
        // returns at once.
        _elementsPanelSignature = signature;

        // Connectors (nodes)
        ElementsConnectorsList.Children.Clear();
        if (fv != null)
        {
            // AsEnumerable gives a sequence type that the filtering Where can be assigned back to.
            var nodesSource = (fv.Nodes.AsEnumerable());
            if (!string.IsNullOrEmpty(search))
                nodesSource = nodesSource.Where(n =>
                    (n.Designator?.ToLowerInvariant().Contains(search) == true) ||
                    (n.EffectivePartNumber?.ToLowerInvariant().Contains(search) == true));
            // Connectors sort by their leading prefix, ignoring case, and then in
            // DesignatorOrder.Natural order within each prefix.
            var nodesOrdered = nodesSource
                .OrderBy(n => DesignatorOrder.LeadPrefix(n.Designator), StringComparer.OrdinalIgnoreCase)
                .ThenBy(n => n.Designator, DesignatorOrder.Natural)
                .ToList();
            // The count is written even when the section is collapsed, so the counts always
            // reflect the filtered totals.
            _elementsSectionCounts["connectors"] = nodesOrdered.Count;
            if (ElementsSectionVisible("connectors"))
            foreach (FormboardNode node in nodesOrdered)
            {
                // Every wire is scanned for each connector; a wire with both ends on this
                // connector still counts once because the two tests are joined by OR.
                int wireCount = fv.Wires.Count(w => (w.SourceNodeId == node.Id) || (w.TargetNodeId == node.Id));
                FormboardNode capturedNode = node;
                // The badge is left off when no wire touches the connector; clicking selects the
                // node and clears any wire selection.
                var row = CreateElementRow(node.Designator, node.EffectivePartNumber,
                    wireCount > 0 ? wireCount.ToString() : null,
                    () => { _viewModel!.ElementsSelectedNodeId = capturedNode.Id; _viewModel.ElementsSelectedWireId = null; },
                    CreateElementRowContextMenu(node.Id, "node"));
                ElementsConnectorsList.Children.Add(row);
            }
            // The empty-state text tells "nothing placed" apart from "nothing matches the search".
            if (nodesOrdered.Count == 0 && ElementsSectionVisible("connectors"))
                ElementsConnectorsList.Children.Add(CreateEmptyLabel(string.IsNullOrEmpty(search) ? "No connectors placed" : "No matching connectors"));
        }

        // Wires
        ElementsWiresList.Children.Clear();
        if (fv != null)
        {
            var wiresSource = fv.Wires.AsEnumerable();
            if (!string.IsNullOrEmpty(search))
                wiresSource = wiresSource.Where(w =>
                    (w.WireId?.ToLowerInvariant().Contains(search) == true) ||
                    (w.Color?.ToLowerInvariant().Contains(search) == true) ||
                    (w.Gauge?.ToLowerInvariant().Contains(search) == true) ||
                    (w.WireFunction?.ToLowerInvariant().Contains(search) == true));
            // Wires sort by stem, then number, then full WireId. For W10, W2 and W, the stem "W"
            // ties, 2 comes before 10, and W, having no number, maps to int.MaxValue and sorts
            // last.
            var wiresOrdered = wiresSource
                .OrderBy(w => SplitDesignator(w.WireId).Stem, StringComparer.OrdinalIgnoreCase)
                .ThenBy(w => SplitDesignator(w.WireId).Number ?? int.MaxValue)
                .ThenBy(w => w.WireId, StringComparer.OrdinalIgnoreCase)
                .ToList();
            _elementsSectionCounts["wires"] = wiresOrdered.Count;
            if (ElementsSectionVisible("wires"))
            foreach (FormboardWire wire in wiresOrdered)
            {
                string fromDesignator = FormatWireEnd(wire, true);
                string toDesignator = FormatWireEnd(wire, false);
                string detail = fromDesignator + " → " + toDesignator;
                // Gauge, colour and function are each appended after a " · " separator only when
                // non-empty, so absent fields leave no stray separators.
                if (!string.IsNullOrEmpty(wire.Gauge)) detail += " · " + wire.Gauge;
                if (!string.IsNullOrEmpty(wire.Color)) detail += " · " + wire.Color;
                if (!string.IsNullOrEmpty(wire.WireFunction)) detail += " · " + wire.WireFunction;
                FormboardWire capturedWire = wire;
                // A wire without a WireId is shown as "Wire " plus the first six characters of its
                // Guid.
                var row = CreateElementRow(wire.WireId ?? "Wire " + wire.Id.ToString().Substring(0, 6), detail, null,
                    () => { _viewModel!.ElementsSelectedWireId = capturedWire.Id; _viewModel.ElementsSelectedNodeId = null; },
                    CreateElementRowContextMenu(wire.Id, "wire"));
                ElementsWiresList.Children.Add(row);
            }
            if (wiresOrdered.Count == 0 && ElementsSectionVisible("wires"))
                ElementsWiresList.Children.Add(CreateEmptyLabel(string.IsNullOrEmpty(search) ? "No wires placed" : "No matching wires"));
        }

        // Functions
        ElementsFunctionsList.Children.Clear();
        if (fv != null)
        {
            // Wires are grouped by trimmed function text, ignoring case, so " Power" and "power"
            // fall into one group; wires with blank functions are left out.
            var functionGroups = fv.Wires.Where(w => !string.IsNullOrWhiteSpace(w.WireFunction))
                .GroupBy(w => w.WireFunction!.Trim(), StringComparer.OrdinalIgnoreCase);
            // The search is tested against the function name only, not against the wires in the
            // group.
            if (!string.IsNullOrEmpty(search))
                functionGroups = functionGroups.Where(g => g.Key.ToLowerInvariant().Contains(search));
            var functionsOrdered = functionGroups.OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase).ToList();
            _elementsSectionCounts["functions"] = functionsOrdered.Count;
            if (ElementsSectionVisible("functions"))
            foreach (var group in functionsOrdered)
            {
                // These ids are ordered by wire number, then WireId; clicking the row selects only
                // the first of them.
                List<Guid> wireIds = group.OrderBy(w => SplitDesignator(w.WireId).Number ?? int.MaxValue).ThenBy(w => w.WireId, StringComparer.OrdinalIgnoreCase).Select(w => w.Id).ToList();
                // The preview lists at most six WireIds in number order, and an ellipsis follows
                // when the group has more than six.
                string preview = string.Join(", ", group.OrderBy(w => SplitDesignator(w.WireId).Number ?? int.MaxValue).Select(w => w.WireId).Take(6));
                if (group.Count() > 6) preview += ", …";
                string func = group.Key;
                // A group with one wire W3 reads "1 wire: W3" with badge "1"; larger groups use
                // the plural.
                var row = CreateElementRow(func, $"{group.Count()} wire{(group.Count() == 1 ? "" : "s")}: {preview}",
                    group.Count().ToString(),
                    () => { _viewModel!.ElementsSelectedWireId = wireIds.Count > 0 ? wireIds[0] : null; _viewModel.ElementsSelectedNodeId = null; },
                    null);
                ElementsFunctionsList.Children.Add(row);
            }
            if (functionsOrdered.Count == 0 && ElementsSectionVisible("functions"))
                ElementsFunctionsList.Children.Add(CreateEmptyLabel(string.IsNullOrEmpty(search) ? "No wire functions set" : "No matching functions"));
        }

        // Splices
        ElementsSplicesList.Children.Clear();
        if (fv != null)
        {
            var splicesSource = fv.Splices.AsEnumerable();
            if (!string.IsNullOrEmpty(search))
                splicesSource = splicesSource.Where(s =>
                    (s.Designator?.ToLowerInvariant().Contains(search) == true) ||
                    (s.PartNumber?.ToLowerInvariant().Contains(search) == true));
            // Splices sort as connectors do, with a final case-insensitive designator comparison
            // as tie-break.
            var splicesOrdered = splicesSource
                .OrderBy(s => DesignatorOrder.LeadPrefix(s.Designator), StringComparer.OrdinalIgnoreCase)
                .ThenBy(s => s.Designator, DesignatorOrder.Natural)
                .ThenBy(s => s.Designator, StringComparer.OrdinalIgnoreCase)
                .ToList();
            _elementsSectionCounts["splices"] = splicesOrdered.Count;
            if (ElementsSectionVisible("splices"))
            foreach (FormboardSplice splice in splicesOrdered)
            {
                int conns = splice.Connections.Count;
                FormboardSplice capturedSplice = splice;
                // Selecting a splice clears both the node and the wire selection.
                var row = CreateElementRow(splice.Designator, splice.PartNumber, conns > 0 ? conns.ToString() : null,
                    () => { _viewModel!.ElementsSelectedSpliceId = capturedSplice.Id; _viewModel.ElementsSelectedNodeId = null; _viewModel.ElementsSelectedWireId = null; },
                    CreateElementRowContextMenu(splice.Id, "splice"));
                ElementsSplicesList.Children.Add(row);
            }
            if (splicesOrdered.Count == 0 && ElementsSectionVisible("splices"))
                ElementsSplicesList.Children.Add(CreateEmptyLabel(string.IsNullOrEmpty(search) ? "No splices placed" : "No matching splices"));
        }

        // Branch nodes
        ElementsBranchNodesList.Children.Clear();
        if (fv != null)
        {
            var branchesSource = fv.BranchNodes.AsEnumerable();
            if (!string.IsNullOrEmpty(search))
                branchesSource = branchesSource.Where(b => (b.Name?.ToLowerInvariant().Contains(search) == true));
            // Branches sort by Name with the default string comparer, not the ordinal ignore-case
            // comparer used elsewhere.
            var branchesOrdered = branchesSource.OrderBy(b => b.Name).ToList();
            _elementsSectionCounts["branches"] = branchesOrdered.Count;
            if (ElementsSectionVisible("branches"))
            foreach (BranchNode branch in branchesOrdered)
            {
                // The index comes from the full list rather than the filtered one, so an unnamed
                // third branch is shown as "B3" whether or not a search is active.
                int idx = fv.BranchNodes.IndexOf(branch);
                string displayName = !string.IsNullOrEmpty(branch.Name) ? branch.Name : $"B{idx + 1}";
                // The wire reference stays empty when the branch has no parent wire id or that
                // wire is not found.
                FormboardWire? parentWire = branch.ParentWireId.HasValue ? fv.Wires.FirstOrDefault(w => w.Id == branch.ParentWireId.Value) : null;
                string wireRef = parentWire != null ? "Wire: " + parentWire.WireId : "";
                BranchNode capturedBranch = branch;
                var row = CreateElementRow(displayName, wireRef, null,
                    () => _viewModel!.ElementsSelectedBranchId = capturedBranch.Id,
                    CreateElementRowContextMenu(branch.Id, "branch"));
                ElementsBranchNodesList.Children.Add(row);
            }
            if (branchesOrdered.Count == 0 && ElementsSectionVisible("branches"))
                ElementsBranchNodesList.Children.Add(CreateEmptyLabel(string.IsNullOrEmpty(search) ? "No branch nodes" : "No matching branches"));
        }

        // Labels (branch labels only; not node labels)
        ElementsLabelsList.Children.Clear();
        // Labels live on fv.Data, so this section needs both the view model and its Data.
        if (fv?.Data != null)
        {
            var labelsSource = fv.Data.BranchLabels.AsEnumerable();
            if (!string.IsNullOrEmpty(search))
                labelsSource = labelsSource.Where(l =>
                    (l.Name?.ToLowerInvariant().Contains(search) == true) ||
                    (l.Designator?.ToLowerInvariant().Contains(search) == true) ||
                    (l.BradyPartNumber?.ToLowerInvariant().Contains(search) == true));
            var labelsOrdered = labelsSource
                .OrderBy(l => SplitDesignator(l.Designator ?? "").Stem, StringComparer.OrdinalIgnoreCase)
                .ThenBy(l => SplitDesignator(l.Designator ?? "").Number ?? int.MaxValue)
                .ThenBy(l => l.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            _elementsSectionCounts["labels"] = labelsOrdered.Count;
            if (ElementsSectionVisible("labels"))
            foreach (BranchLabel label in labelsOrdered)
            {
                // Newlines in the name become spaces so the row stays on one line.
                string displayText = (label.Name ?? "").Replace('\n', ' ');
                // The heading is the designator, else the name, else "(label)". For designator L1,
                // name MAIN and part number X, the heading is L1 and the info reads "MAIN · X".
                string designator = !string.IsNullOrEmpty(label.Designator) ? label.Designator : (displayText.Length > 0 ? displayText : "(label)");
                // The name goes into the info only when it is not already the heading.
                string info = displayText.Length > 0 && designator != displayText ? displayText : "";
                if (!string.IsNullOrEmpty(label.BradyPartNumber)) info += (info.Length > 0 ? " · " : "") + label.BradyPartNumber;
                // With no name or part number to show, the info falls back to the label style:
                // "Sleeve" or otherwise "Hanging tag".
                if (info.Length == 0) info = label.LabelStyle == "Sleeve" ? "Sleeve" : "Hanging tag";
                BranchLabel capturedLabel = label;
                var row = CreateElementRow(designator, info, null,
                    () => { _viewModel!.ElementsSelectedBranchLabelId = capturedLabel.Id; _viewModel.ElementsSelectedNodeLabelId = null; },
                    CreateElementRowContextMenu(label.Id, "label"));
                ElementsLabelsList.Children.Add(row);
            }
            if (labelsOrdered.Count == 0 && ElementsSectionVisible("labels"))
                ElementsLabelsList.Children.Add(CreateEmptyLabel(string.IsNullOrEmpty(search) ? "No labels placed" : "No matching labels"));
        }

        // Wire coverings
        ElementsCoveringsList.Children.Clear();
        if (fv?.Data != null)
        {
            // Coverings are stored as lists under segment keys; this flattens them into one entry
            // per covering, each carrying its key and resolved wire.
            var coveringsSource = new List<(string Key, WireCovering Covering, FormboardWire? Wire)>();
            foreach (var kvp in fv.Data.SegmentCoverings)
            {
                // A key of the form "wireGuid:segment" resolves to its wire; any other key leaves
                // the wire null, and the raw key is shown instead.
                string[] parts = kvp.Key.Split(':');
                FormboardWire? wire = null;
                if (parts.Length == 2 && Guid.TryParse(parts[0], out Guid wGuid))
                    wire = fv.Wires.FirstOrDefault(w => w.Id == wGuid);
                foreach (WireCovering c in kvp.Value)
                    coveringsSource.Add((kvp.Key, c, wire));
            }
            // The search matches the wire's WireId or the lowercased raw key.
            if (!string.IsNullOrEmpty(search))
                coveringsSource = coveringsSource.Where(x =>
                    (x.Wire?.WireId?.ToLowerInvariant().Contains(search) == true) ||
                    (x.Key.ToLowerInvariant().Contains(search))).ToList();
            _elementsSectionCounts["coverings"] = coveringsSource.Count;
            if (ElementsSectionVisible("coverings"))
            {
                foreach (var item in coveringsSource)
                {
                    string segKey = item.Key;
                    WireCovering cov = item.Covering;
                    FormboardWire? wire = item.Wire;
                    string wireName = IxdeLor.Models.WireCovering.GetDisplayName(cov.Type);
                    string[] parts = segKey.Split(':');
                    // For a resolved wire W5 with key "guid:2", the info reads "Wire: W5, Seg 2".
                    string info = wire != null ? "Wire: " + wire.WireId + ", Seg " + (parts.Length == 2 ? parts[1] : "0") : segKey;
                    WireCovering capturedCov = cov;
                    string capturedSegKey = segKey;
                    var row = CreateElementRow(wireName, info, null,
                        () => _viewModel!.ElementsSelectedCoveringSegmentKey = capturedSegKey,
                        CreateElementRowContextMenu(capturedCov.Id, "covering"));
                    ElementsCoveringsList.Children.Add(row);
                }
                if (coveringsSource.Count == 0 && ElementsSectionVisible("coverings"))
                    ElementsCoveringsList.Children.Add(CreateEmptyLabel(string.IsNullOrEmpty(search) ? "No wire coverings" : "No matching coverings"));
            }
        }
        else
        {
            // Without Data, this placeholder is added whether or not the section is visible, and
            // the count is forced to zero.
            ElementsCoveringsList.Children.Add(CreateEmptyLabel("No wire coverings"));
            _elementsSectionCounts["coverings"] = 0;
        }

        // Notes
        ElementsNotesList.Children.Clear();
        if (fv != null)
        {
            var notesSource = fv.Notes.AsEnumerable();
            if (!string.IsNullOrEmpty(search))
                notesSource = notesSource.Where(n =>
                    (n.Text?.ToLowerInvariant().Contains(search) == true));
            // Notes keep their model order; no sorting is applied.
            var notes = notesSource.ToList();
            _elementsSectionCounts["notes"] = notes.Count;
            if (ElementsSectionVisible("notes"))
            {
                foreach (FormboardNote note in notes)
                {
                    // Only the first line of the trimmed text is kept, with a trailing carriage
                    // return removed. A 45-character line becomes its first 37 characters plus
                    // "...", which is 40 in all.
                    string noteText = string.IsNullOrWhiteSpace(note.Text) ? "(empty note)" : note.Text.Trim().Split('\n')[0].TrimEnd('\r');
                    if (noteText.Length > 40) noteText = noteText.Substring(0, 37) + "...";
                    FormboardNote capturedNote = note;
                    // The position is rounded to whole units by the F0 format.
                    var row = CreateElementRow(noteText, $"Position: ({note.Position.X:F0}, {note.Position.Y:F0})", null,
                        () => _viewModel!.ElementsSelectedNoteId = capturedNote.Id,
                        CreateElementRowContextMenu(note.Id, "note"));
                    ElementsNotesList.Children.Add(row);
                }
                if (notes.Count == 0 && ElementsSectionVisible("notes"))
                    ElementsNotesList.Children.Add(CreateEmptyLabel(string.IsNullOrEmpty(search) ? "No notes added" : "No matching notes"));
            }
        }
        else
        {
            // With no view model, the notes list still gets its placeholder, and its count is set
            // to zero.
            ElementsNotesList.Children.Add(CreateEmptyLabel("No notes added"));
            _elementsSectionCounts["notes"] = 0;
        }

        // This runs after every section has written its count, so visibility is decided from the
        // current figures.
        UpdateElementsSectionVisibility();
    }

    /// <summary>Splits a designator into stem and trailing number (e.g. P20 → ("P", 20), H103 → ("H", 103)) for sort order.</summary>
    private static (string Stem, int? Number) SplitDesignator(string designator)
    {
        // Null or empty input gives an empty stem and no number, which number-based sorts above
        // place last.
        if (string.IsNullOrEmpty(designator)) return ("", null);
        // The lazy stem and trailing digits split off only the final run of digits. For example,
        // "A1B22" gives ("A1B", 22), "123" gives ("", 123) and "P" gives ("P", null). A digit run
        // too large for int gives no number.
        var m = Regex.Match(designator, @"^(.*?)(\d+)$");
        // With no trailing digits, the whole designator is the stem.
        if (!m.Success) return (designator, null);
        return (m.Groups[1].Value, int.TryParse(m.Groups[2].Value, out int number) ? number : (int?)null);
    }

    /// <summary>
    /// Renumbers items per designator prefix group and applies the new names.
    /// Returns how many items actually changed.
    /// </summary>
    private static int RenumberByPrefix<T>(IEnumerable<T> items, Func<T, string?> getName, Action<T, string> setName)
    {
        // Renamed counts only items whose name actually changes.
        var renamed = 0;
        foreach (var (item, name) in DesignatorOrder.Renumber(items, getName))
        {
            // The comparison is ordinal, so a difference in case alone counts as a change; items
            // whose name already matches are neither reassigned nor counted.
            if (!string.Equals(getName(item), name, StringComparison.Ordinal))
            {
                setName(item, name);
                renamed++;
            }
        }
        // A zero result means every item already carried its renumbered name.
        return renamed;
    }
}
