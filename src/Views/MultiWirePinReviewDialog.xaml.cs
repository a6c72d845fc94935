using Microsoft.Win32;
using IxdeLor.Models;
using IxdeLor.Services;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;

namespace IxdeLor.Views
{
    /// <summary>
    /// Lets the user decide, per pin, whether a cavity that ended up holding
    /// several wires is really a splice, or a mis-read double crimp.
    ///
    /// The dialog does not change the data: every decision (convert, or delete
    /// a wire) goes into <see cref="ToConvert"/>/<see cref="ToDelete"/> and the
    /// caller applies them.  Cancelling leaves both empty.
    /// </summary>
    public partial class MultiWirePinReviewDialog : Window
    {
        // -- view model rows ------------------------------------------------

        private sealed class Row : INotifyPropertyChanged
        {
            public MultiWirePin Group { get; }
            public string PinText { get; }
            public List<WireRow> Wires { get; }
            public Visibility ShowVisibility { get; set; } = Visibility.Collapsed;

            /// <summary>
            /// Every pin starts ticked for conversion, so applying without changes converts every
            /// eligible pin.
            /// </summary>
            private bool _convert = true;
            public bool Convert
            {
                get => _convert;
                set { if (_convert == value) return; _convert = value; Notify(nameof(Convert)); }
            }

            /// <summary>
            /// Starts true and is recomputed only after a wire checkbox click. Convert keeps its
            /// own value while this is false, so restoring a wire restores the earlier choice.
            /// </summary>
            private bool _canConvert = true;
            public bool CanConvert
            {
                get => _canConvert;
                private set { if (_canConvert == value) return; _canConvert = value; Notify(nameof(CanConvert)); }
            }

            public int RemainingCount => Wires.Count(w => !w.Delete);
            public bool WillConvert => Convert && CanConvert;

            public Row(MultiWirePin group)
            {
                Group = group;
                PinText = group.Node.Designator + "." + group.PinNumber;
                Wires = group.Wires.Select(w => new WireRow(w, group)).ToList();
            }

            public void RefreshCanConvert() => CanConvert = RemainingCount > 1;

            private void Notify(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            public event PropertyChangedEventHandler PropertyChanged;
        }

        private sealed class WireRow : INotifyPropertyChanged
        {
            public FormboardWire Wire { get; }
            public string Text { get; }

            // Wires that share an id are really one split wire - deleting one
            // of them cannot leave the other behind, so ticking one ticks all.
            public List<WireRow> Siblings { get; set; }

            private bool _delete;
            public bool Delete
            {
                get => _delete;
                set
                {
                    if (_delete == value) return;
                    _delete = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Delete)));
                    // Notify before cascading. Siblings includes this row, hence the
                    // ReferenceEquals skip. The early return on an unchanged value ends the mutual
                    // recursion.
                    if (Siblings != null)
                        foreach (var s in Siblings) if (!ReferenceEquals(s, this)) s.Delete = value;
                }
            }

            public WireRow(FormboardWire wire, MultiWirePin group)
            {
                Wire = wire;
                // Pads WireId to 6 and the far end to 10 characters, and the Consolas font in the
                // template keeps those columns aligned. For example, "W12" becomes "W12   ".
                Text = $"{wire.WireId,-6} → {MultiWirePinService.FarEnd(wire, group.Node, group.PinNumber),-10}"
                     + (string.IsNullOrWhiteSpace(wire.WireFunction) ? "" : "  " + wire.WireFunction)
                     + (string.IsNullOrWhiteSpace(wire.Gauge) ? "" : "  " + wire.Gauge);
            }

            public event PropertyChangedEventHandler PropertyChanged;
        }

        // -- state ----------------------------------------------------------

        public List<FormboardWire> ToDelete { get; private set; } = new List<FormboardWire>();
        public List<MultiWirePin> ToConvert { get; private set; } = new List<MultiWirePin>();

        // When true the dialog is a floating companion window and Apply
        // reports back through the Applied event instead of DialogResult.
        private bool _floating;
        private List<Row> _rows = new List<Row>();
        private bool _afterImport;
        private string _sheetName;

        /// <summary>
        /// Fired with the group of the row whose "Show on Canvas" button was
        /// clicked.
        /// </summary>
        public event System.Action<MultiWirePin> ShowOnCanvas;

        /// <summary>
        /// Turns on the per-row "Show on Canvas" buttons.
        /// </summary>
        public void OfferShowOnCanvas()
        {
            foreach (var r in _rows)
                r.ShowVisibility = Visibility.Visible;
        }

        /// <summary>
        /// Shows this dialog as a modeless floating window.  Fires
        /// <see cref="Applied"/> after a successful apply and closes; "Later"
        /// just closes.
        /// </summary>
        public void ShowFloating()
        {
            _floating = true;
            ShowInTaskbar = false;
            Show();
        }

        /// <summary>Fired when a floating dialog applied its decisions.</summary>
        public event System.Action Applied;

        public MultiWirePinReviewDialog(
            System.Collections.Generic.IReadOnlyList<MultiWirePin> groups,
            bool afterImport,
            string sheetName = null)
        {
            InitializeComponent();
            _afterImport = afterImport;
            _sheetName = sheetName;
            Load(groups);
        }

        /// <summary>
        /// Loads (or reloads) the detection groups into the dialog.  Any rows
        /// that had already been exposed to canvas navigation stay exposed
        /// after a reload.
        /// </summary>
        public void Reload(System.Collections.Generic.IReadOnlyList<MultiWirePin> groups) => Load(groups);

        private void Load(System.Collections.Generic.IReadOnlyList<MultiWirePin> groups)
        {
            // Captured before _rows is replaced, so a reload keeps the Show on Canvas buttons.
            bool exposed = _rows.Any(r => r.ShowVisibility == Visibility.Visible);
            bool afterImport = _afterImport;
            string sheetName = _sheetName;
            _rows = groups.Select(g => new Row(g)).ToList();
            // Set before ItemsSource is assigned, because ShowVisibility raises no change
            // notification.
            if (exposed)
                foreach (var r in _rows) r.ShowVisibility = Visibility.Visible;
            RowsList.ItemsSource = _rows;

            // Tie the duplicate copies of one split wire together (see
            // WireRow.Siblings).
            foreach (var byId in _rows.SelectMany(r => r.Wires).GroupBy(w => w.Wire.Id))
            {
                var copies = byId.ToList();
                if (copies.Count > 1)
                    foreach (var c in copies) c.Siblings = copies;
            }

            string where = string.IsNullOrWhiteSpace(sheetName) ? "this sheet" : "\"" + sheetName + "\"";
            HeadlineText.Text = groups.Count == 1
                ? "1 pin on " + where + " carries more than one wire"
                : $"{groups.Count} pins on {where} carry more than one wire";

            // The StartsWith check keeps Reload from prefixing the sentence twice.
            if (afterImport && !ExplanationText.Text.StartsWith("The imported data"))
                ExplanationText.Text = "The imported data puts more than one wire on these cavities. " + ExplanationText.Text;

            UpdateSummary();
        }

        private void UpdateSummary()
        {
            int converting = _rows.Count(r => r.WillConvert);
            int deleting = _rows.Sum(r => r.Wires.Count(w => w.Delete));
            // A pin left with a single wire counts in neither converting nor keptCrimps.
            int keptCrimps = _rows.Count(r => !r.WillConvert && r.RemainingCount > 1);

            var parts = new List<string>();
            if (converting > 0) parts.Add($"{converting} pin{(converting == 1 ? "" : "s")} will become splices");
            if (deleting > 0) parts.Add($"{deleting} wire{(deleting == 1 ? "" : "s")} will be deleted");
            if (keptCrimps > 0) parts.Add($"{keptCrimps} kept as double crimp{(keptCrimps == 1 ? "" : "s")}");

            SummaryText.Text = parts.Count == 0
                ? "Nothing selected: the pins stay as they are."
                : string.Join(", ", parts) + ".";

            ApplyButton.Content = parts.Count == 0 ? "Keep As Is" : "Apply";

            // Refresh the header checkbox without re-triggering its handler.
            int eligible = _rows.Count(r => r.CanConvert);
            int checkedCount = _rows.Count(r => r.CanConvert && r.Convert);
            // Indeterminate when only some eligible rows are ticked: 3 eligible with 1 ticked
            // gives null. IsThreeState=False limits only the user, so code may still set null.
            // Setting IsChecked from code raises no Click.
            AllCheck.IsChecked = eligible == 0 ? false : (checkedCount == eligible ? true : (checkedCount == 0 ? false : (bool?)null));
        }

        private void AllCheck_Click(object sender, RoutedEventArgs e)
        {
            bool value = AllCheck.IsChecked == true;
            // Clicking from the indeterminate state ticks everything, since a two-state CheckBox
            // goes from null to true. Rows that cannot convert are set too, and WillConvert
            // ignores them.
            foreach (var r in _rows) r.Convert = value;
            UpdateSummary();
        }

        private void RowCheck_Click(object sender, RoutedEventArgs e) => UpdateSummary();

        private void WireCheck_Click(object sender, RoutedEventArgs e)
        {
            // Every row is refreshed, because a tick cascades to sibling copies in other rows.
            foreach (var r in _rows) r.RefreshCanConvert();
            UpdateSummary();
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            // Sibling copies are ticked together and sit in several rows, so only one wire per Id
            // is kept.
            ToDelete = _rows
                .SelectMany(r => r.Wires.Where(w => w.Delete).Select(w => w.Wire))
                .GroupBy(w => w.Id)
                .Select(g => g.First())
                .ToList();
            // Builds new groups holding only the surviving wires, leaving r.Group untouched.
            ToConvert = _rows
                .Where(r => r.WillConvert)
                .Select(r => new MultiWirePin
                {
                    Node = r.Group.Node,
                    PinNumber = r.Group.PinNumber,
                    Wires = r.Wires.Where(w => !w.Delete).Select(w => w.Wire).ToList(),
                })
                .ToList();

            // WPF throws when DialogResult is set on a window opened with Show(), so the floating
            // path reports through Applied and closes itself.
            if (_floating)
            {
                Applied?.Invoke();
                Close();
                return;
            }

            DialogResult = true;
        }

        private void ShowOnCanvas_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is System.Windows.FrameworkElement fe)) return;
            // Inside the row template, the button's DataContext is the Row.
            if (!(fe.DataContext is Row row)) return;
            ShowOnCanvas?.Invoke(row.Group);
        }

        private void Later_Click(object sender, RoutedEventArgs e)
        {
            if (_floating) { Close(); return; }
            // ToDelete and ToConvert stay the empty lists they started as.
            DialogResult = false;
        }
    }
}
