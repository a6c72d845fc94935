/*
 * A WPF dialog that changes chosen fields on several connectors in one step. The constructor
 * removes duplicate targets, fills each editable combo's suggestions from the whole library, and
 * pre-fills each field with the value all targets share, or leaves it blank when they differ.
 * Apply_Click checks every ticked field and builds a list of change actions with matching summary
 * lines. If any ticked field is invalid, it returns before anything is changed. After the user
 * confirms, the actions are applied to the targets and to same-Id entries in the recent and
 * favourite lists, the library is saved, and Applied, ChangedCount and ChangedPartNumbers report
 * the result to the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using IxdeLor.Models;
using IxdeLor.Services;

namespace IxdeLor.Views
{
    /// <summary>
    /// Bulk "Edit Selected" for the connector library. Changes whatever the user ticked: each
    /// ticked row applies the value to every selected connector. Unticked rows — including
    /// everything left blank — are left alone, so one part's own data is never wiped by
    /// accident.
    /// </summary>
    public partial class ConnectorBulkEditDialog : Window
    {
        /// <summary>
        /// Shared library instance; the suggestion lists and the recent and favourite lookups in
        /// Apply_Click both read from it.
        /// </summary>
        readonly ConnectorLibraryService _library = ConnectorLibraryService.Instance;
        /// <summary>
        /// Deduplicated with Connector's default equality, so a connector passed twice is counted
        /// and edited once.
        /// </summary>
        readonly List<Connector> _targets;

        /// <summary>
        /// Set only after a confirmed apply and save; it stays false on cancel or on a validation
        /// stop.
        /// </summary>
        public bool Applied { get; private set; }
        /// <summary>
        /// The number of targets, whether or not each connector's values actually differed.
        /// </summary>
        public int ChangedCount { get; private set; }

        /// <summary>
        /// Part numbers of the connectors that changed.
        /// </summary>
        public List<string> ChangedPartNumbers { get; } = new();

        public ConnectorBulkEditDialog(IEnumerable<Connector> targets)
        {
            InitializeComponent();

            _targets = targets.Distinct().ToList();
            HeaderTitle.Text = $"Edit {_targets.Count} Connectors";

            // Blank part numbers get a placeholder so the list shows no empty entries.
            var parts = _targets.Select(c => string.IsNullOrWhiteSpace(c.PartNumber)
                ? "(no part number)" : c.PartNumber).ToList();
            // Shows at most 12 names: with 15 selected, the first 12 appear, followed by " … and 3
            // more".
            TargetsText.Text = "Selected: " + string.Join(", ", parts.Take(12))
                + (parts.Count > 12 ? $" … and {parts.Count - 12} more" : "");

            // Suggestions come from every connector in the library, not only the selected ones.
            ManufacturerBox.ItemsSource = Distinct(c => c.Manufacturer);
            SeriesBox.ItemsSource = Distinct(c => c.Series);
            TerminationBox.ItemsSource = Distinct(c => c.Termination);
            SourceBox.ItemsSource = Distinct(c => c.Source);

            // Start with the shared value showing for each field, so a tick means
            // "change it from here" rather than a blind overwrite.
            ManufacturerBox.Text = Common(c => c.Manufacturer) ?? "";
            SeriesBox.Text = Common(c => c.Series) ?? "";
            TerminationBox.Text = Common(c => c.Termination) ?? "";
            SourceBox.Text = Common(c => c.Source) ?? "";
            // When the types differ, Common returns null and SelectByContent leaves the combo with
            // no selection.
            SelectByContent(TypeCombo, Common(c => c.Type));
            // A blank gender maps to "(none)" so it matches that combo item; ComboText maps it
            // back to "".
            SelectByContent(GenderCombo, Common(c => string.IsNullOrWhiteSpace(c.Gender) ? "(none)" : c.Gender));
            SelectByContent(MountingCombo, Common(c => string.IsNullOrWhiteSpace(c.MountingType) ? "(none)" : c.MountingType));

            // A pitch of zero or less shows as blank. All at 2.54 shows "2.54"; mixed values give
            // null and an empty box.
            var pitch = Common(c => c.Pitch > 0 ? c.Pitch.ToString(CultureInfo.InvariantCulture) : "");
            PitchBox.Text = pitch ?? "";

            var rows = Common(c => c.Rows > 0 ? c.Rows.ToString(CultureInfo.InvariantCulture) : "");
            RowsBox.Text = rows ?? "";

            var seal = Common(c => c.IsSealed ? "Yes" : "No");
            SelectByContent(SealedCombo, seal);

            DescriptionBox.Text = Common(c => c.Description) ?? "";

            StatusText.Text = $"{_targets.Count} connectors will be updated.";
        }

        /// <summary>
        /// Skips blank values and removes duplicates ignoring case, so "Molex" and "molex" give one
        /// entry, then sorts alphabetically.
        /// </summary>
        private List<string> Distinct(Func<Connector, string?> pick)
            => _library.Connectors.Select(pick)
                .Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v!)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(v => v, StringComparer.OrdinalIgnoreCase)
                .ToList();

        /// <summary>The value every selected connector shares, or null when they differ.</summary>
        private string? Common(Func<Connector, string?> pick)
        {
            // Null counts as "" and the comparison is case-sensitive, so "abc" and "ABC" count as
            // different. An empty target list also gives null.
            var values = _targets.Select(pick).Select(v => v ?? "")
                .Distinct(StringComparer.Ordinal).ToList();
            return values.Count == 1 ? values[0] : null;
        }

        private static void SelectByContent(ComboBox combo, string? content)
        {
            // Clears first, so a differing or unmatched value shows no selection rather than a
            // leftover one.
            combo.SelectedIndex = -1;
            if (content == null) return;
            foreach (ComboBoxItem item in combo.Items)
            {
                if (string.Equals(item.Content?.ToString(), content, StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedItem = item;
                    return;
                }
            }
        }

        /// <summary>
        /// Returns null when nothing is selected and "" for "(none)"; Gender, Mounting and Sealed
        /// rely on that difference.
        /// </summary>
        private static string? ComboText(ComboBox combo)
        {
            var text = (combo.SelectedItem as ComboBoxItem)?.Content?.ToString();
            return text == "(none)" ? "" : text;
        }

        /// <summary>
        /// Trims entries, drops empty ones and removes duplicates ignoring case, so " a, b ,,A"
        /// gives ["a", "b"].
        /// </summary>
        private static List<string> SplitTags(string text)
            => text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // ---------------------------------------------------------------------

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            // Validate first, then change nothing — the library has no undo.
            var ops = new List<Action<Connector>>();
            // Kept in step with ops, one line per ticked field, for the confirmation text.
            var summary = new List<string>();

            // Each block captures its own validated value in the action, so later edits to the
            // controls do not affect it.
            if (ChangeManufacturer.IsChecked == true)
            {
                var v = ManufacturerBox.Text.Trim();
                if (v.Length == 0) { StatusText.Text = "Enter a manufacturer, or untick it."; return; }
                ops.Add(c => c.Manufacturer = v);
                summary.Add("Manufacturer → " + v);
            }
            if (ChangeType.IsChecked == true)
            {
                var v = ComboText(TypeCombo);
                // IsNullOrEmpty rejects both no selection and a "(none)" item, so a type is always
                // required.
                if (string.IsNullOrEmpty(v)) { StatusText.Text = "Choose a type, or untick it."; return; }
                ops.Add(c => c.Type = v);
                summary.Add("Type → " + v);
            }
            if (ChangeSeries.IsChecked == true)
            {
                var v = SeriesBox.Text.Trim();
                // A blank series clears the field to null. Description stores "" instead of null.
                ops.Add(c => c.Series = v.Length == 0 ? null : v);
                summary.Add("Series → " + (v.Length == 0 ? "(cleared)" : v));
            }
            if (ChangeGender.IsChecked == true)
            {
                var v = ComboText(GenderCombo);
                // Gender keeps "" for "(none)", while Mounting stores null for it.
                if (v == null) { StatusText.Text = "Choose a gender, or untick it."; return; }
                ops.Add(c => c.Gender = v);
                summary.Add("Gender → " + (v.Length == 0 ? "(none)" : v));
            }
            if (ChangeMounting.IsChecked == true)
            {
                var v = ComboText(MountingCombo);
                if (v == null) { StatusText.Text = "Choose a mounting type, or untick it."; return; }
                ops.Add(c => c.MountingType = v.Length == 0 ? null : v);
                summary.Add("Mounting → " + (v.Length == 0 ? "(none)" : v));
            }
            if (ChangeTermination.IsChecked == true)
            {
                var v = TerminationBox.Text.Trim();
                ops.Add(c => c.Termination = v.Length == 0 ? null : v);
                summary.Add("Termination → " + (v.Length == 0 ? "(cleared)" : v));
            }
            if (ChangeSource.IsChecked == true)
            {
                var v = SourceBox.Text.Trim();
                ops.Add(c => c.Source = v.Length == 0 ? null : v);
                summary.Add("Source → " + (v.Length == 0 ? "(cleared)" : v));
            }
            if (ChangePitch.IsChecked == true)
            {
                // Parses with invariant culture, so "2,54" is rejected. Negative values fail and 0
                // is accepted.
                if (!double.TryParse(PitchBox.Text.Trim(), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out var v) || v < 0)
                { StatusText.Text = "Pitch must be a number of millimetres (0 clears it)."; return; }
                ops.Add(c => c.Pitch = v);
                summary.Add($"Pitch → {v} mm");
            }
            if (ChangeRows.IsChecked == true)
            {
                if (!int.TryParse(RowsBox.Text.Trim(), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out var v) || v < 0)
                { StatusText.Text = "Rows must be a whole number (0 clears it)."; return; }
                ops.Add(c => c.Rows = v);
                summary.Add($"Rows → {v}");
            }
            if (ChangeSealed.IsChecked == true)
            {
                var v = ComboText(SealedCombo);
                if (v == null) { StatusText.Text = "Choose sealed Yes or No, or untick it."; return; }
                // Anything other than "Yes" gives false.
                var sealedValue = v == "Yes";
                ops.Add(c => c.IsSealed = sealedValue);
                summary.Add("Sealed → " + v);
            }
            if (ChangeDescription.IsChecked == true)
            {
                var v = DescriptionBox.Text.Trim();
                ops.Add(c => c.Description = v);
                summary.Add("Description → " + (v.Length == 0 ? "(cleared)" : v));
            }
            if (ChangeAddTags.IsChecked == true)
            {
                var tags = SplitTags(AddTagsBox.Text);
                if (tags.Count == 0) { StatusText.Text = "Enter the tags to add, or untick it."; return; }
                // Creates the tag list if it is missing and adds only tags not already present,
                // ignoring case.
                ops.Add(c => { c.Tags ??= new List<string>(); foreach (var t in tags) if (!c.Tags.Contains(t, StringComparer.OrdinalIgnoreCase)) c.Tags.Add(t); });
                summary.Add("Add tags: " + string.Join(", ", tags));
            }
            if (ChangeRemoveTags.IsChecked == true)
            {
                var tags = SplitTags(RemoveTagsBox.Text);
                if (tags.Count == 0) { StatusText.Text = "Enter the tags to remove, or untick it."; return; }
                // A connector with null Tags is left unchanged.
                ops.Add(c => c.Tags?.RemoveAll(t => tags.Contains(t, StringComparer.OrdinalIgnoreCase)));
                summary.Add("Remove tags: " + string.Join(", ", tags));
            }

            // Reached only when every ticked field passed validation.
            if (ops.Count == 0)
            {
                StatusText.Text = "Tick at least one field to change.";
                return;
            }

            var confirm = ThemedMessageBox.Show(
                $"Apply to {_targets.Count} connector{(_targets.Count != 1 ? "s" : "")}?\n\n{string.Join("\n", summary)}\n\nThe library has no undo for this.",
                "Edit Connectors", MessageBoxButton.OKCancel, this);
            // Cancelling the confirmation leaves the dialog open and nothing changed.
            if (confirm != MessageBoxResult.OK) return;

            // The recent and favourite lists may hold separate objects with a target's Id; those
            // get the same changes so they stay in step.
            var ids = _targets.Select(c => c.Id).ToHashSet();
            var all = _targets
                .Concat(_library.RecentConnectors.Where(c => ids.Contains(c.Id)))
                .Concat(_library.FavoriteConnectors.Where(c => ids.Contains(c.Id)))
                .Distinct().ToList();

            // One timestamp is taken so every edited connector gets the same UpdatedAt.
            var now = DateTime.Now;
            foreach (var c in all)
            {
                foreach (var op in ops) op(c);
                c.UpdatedAt = now;
            }
            // Saved once, after all changes are in memory.
            _library.Save();

            Applied = true;
            ChangedCount = _targets.Count;
            // Blank part numbers are skipped and duplicates are removed ignoring case.
            ChangedPartNumbers.AddRange(_targets.Select(c => c.PartNumber)
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Distinct(StringComparer.OrdinalIgnoreCase));
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Applied stays false, so the caller sees that nothing was changed.
            DialogResult = false;
            Close();
        }
    }
}
