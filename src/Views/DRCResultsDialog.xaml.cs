/*
 * Runs design-rule checks against either a schematic or a formboard view model and lists the
 * resulting violations, filtered by severity checkboxes. Each constructor stores one model,
 * creates a checker and runs it at once. RunCheck replaces the cached violation list, and
 * UpdateDisplay rebuilds the list, the counts and the visibility from it after a rerun or a
 * checkbox change. Double-clicking a row raises NavigateToViolation with the selected violation
 * for the owner to act on.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IxdeLor.Services;
using IxdeLor.ViewModels;

namespace IxdeLor.Views
{
    /// <summary>
    /// Results dialog/panel for Design Rule Check, shows categorized violations.
    /// </summary>
    public partial class DRCResultsDialog : Window
    {
        public event EventHandler<DRCViolation>? NavigateToViolation;

        private readonly FormboardViewModel? _formboard;
        private readonly SchematicViewModel? _schematic;
        private readonly DesignRulesChecker _checker;
        private List<DRCViolation> _allViolations = new();

        public DRCResultsDialog(FormboardViewModel formboard)
        {
            InitializeComponent();
            _formboard = formboard;
            _checker = new DesignRulesChecker();
            RunCheck();
        }

        public DRCResultsDialog(SchematicViewModel schematic)
        {
            InitializeComponent();
            _schematic = schematic;
            _checker = new DesignRulesChecker();
            RunCheck();
        }

        private void RunCheck()
        {
            // Only the constructor taking a schematic sets _schematic, so its presence selects the
            // schematic checks; otherwise the formboard checks run.
            _allViolations = _schematic != null
                ? _checker.RunSchematicChecks(_schematic)
                : _checker.RunAllChecks(_formboard);
            UpdateDisplay();
        }

        private void UpdateDisplay()
        {
            // Apply filters
            var filtered = _allViolations.Where(v =>
                !(v.Severity == DRCSeverity.Error && ShowErrors.IsChecked != true) &&
                !(v.Severity == DRCSeverity.Warning && ShowWarnings.IsChecked != true) &&
                !(v.Severity == DRCSeverity.Info && ShowInfo.IsChecked != true)
            ).ToList();

            ViolationsList.ItemsSource = filtered;

            // Update summary
            var errorCount = _allViolations.Count(v => v.Severity == DRCSeverity.Error);
            var warningCount = _allViolations.Count(v => v.Severity == DRCSeverity.Warning);
            var infoCount = _allViolations.Count(v => v.Severity == DRCSeverity.Info);

            SummaryText.Text = _allViolations.Count == 0
                ? "All checks passed"
                : $"{errorCount} error(s), {warningCount} warning(s), {infoCount} info";

            FilterCountText.Text = $"Showing {filtered.Count} of {_allViolations.Count}";

            NoViolationsText.Visibility = filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            ViolationsList.Visibility = filtered.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            LastRunText.Text = _checker.LastCheckDate.HasValue
                ? $"Last check: {_checker.LastCheckDate.Value:HH:mm:ss}"
                : "";
        }

        private void Filter_Changed(object sender, RoutedEventArgs e)
        {
            // _allViolations already holds an empty list from its initializer before the
            // constructor body runs, so the _checker test is what returns early until the
            // constructor assigns it.
            if (_allViolations == null || _checker == null) return; // During construction
            UpdateDisplay();
        }

        private void Rerun_Click(object sender, RoutedEventArgs e) => RunCheck();

        private void Violation_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (ViolationsList.SelectedItem is DRCViolation violation)
            {
                NavigateToViolation?.Invoke(this, violation);
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
