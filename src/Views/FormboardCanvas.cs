/*
 * Builds the right-click menus for loose ends and splices on the formboard canvas, along with the
 * visibility toggles those menus call. Each menu item's handler closes over the model object it
 * was built for and changes that object directly. Several handlers then set the view model's
 * unsaved flag, and most finish by calling RefreshCanvas so the items are rebuilt from model
 * state. The loose-end label toggle and the splice-symbol toggle each register one undo action
 * that replays the change. The bulk targets for splice actions are fixed by SplicesForBulkAction
 * when the menu is built. The designator editor is a modal window built in code, and it writes
 * back only when Save is pressed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using IxdeLor.ViewModels;
using IxdeLor.Models;

namespace IxdeLor.Views
{
    public partial class FormboardCanvas : UserControl
    {
        // ---- Loose end helpers --------------------------------------------------------------

        /// <summary>
        /// Undo-able toggle of a loose end's on-canvas label, mirroring
        /// <see cref="FormboardEllipseItem.ToggleLabel"/> /
        /// <see cref="FormboardRectItem.ToggleLabel"/>.
        ///
        /// RefreshCanvas() rebuilds every item from the resulting model state and
        /// disposes the clicked item, so per-item undo registration there is not
        /// reliable. A single undo action is registered per explicit toggle action instead.
        /// </summary>
        private void SetLooseEndLabelVisible(FormboardLooseEnd looseEnd, bool show)
        {
            // Returning before registering means a click that would not change anything leaves no
            // empty entry on the undo stack. It also returns when there is no view model.
            if (_viewModel == null || looseEnd.ShowLabel == show) return;
            // The change is applied once here. The undo callback applies the opposite value and
            // the redo callback applies the same value again. Both capture only the model object
            // and a bool, never a canvas item.
            ApplyLooseEndLabelVisibility(looseEnd, show);
            _viewModel.UndoManager.RegisterAction(new Services.UndoAction
            {
                Type = Services.UndoActionType.WorkbenchEdit,
                Description = show
                    ? $"Show {looseEnd.Designator} label"
                    : $"Hide {looseEnd.Designator} label",
                UndoCallback = () => ApplyLooseEndLabelVisibility(looseEnd, !show),
                RedoCallback = () => ApplyLooseEndLabelVisibility(looseEnd, show),
            });
        }

        /// <summary>
        /// Context menu for a loose end: summary header, termination/label controls,
        /// and delete.
        /// </summary>
        private ContextMenu CreateLooseEndContextMenu(FormboardLooseEnd looseEnd)
        {
            var menu = new ContextMenu();

            // Info header (non-clickable)
            var header = new MenuItem
            {
                Header   = $"{looseEnd.Designator} — {looseEnd.Termination.DisplayName()}",
                IsEnabled = false,
                FontWeight = FontWeights.SemiBold,
            };
            menu.Items.Add(header);
            menu.Items.Add(new Separator());

            // Termination submenu
            var termMenu = new MenuItem { Header = "Termination" };
            // Each enum value becomes a checkable item, and the termination current when the menu
            // opens is the checked one.
            foreach (LooseEndTermination term in Enum.GetValues<LooseEndTermination>())
            {
                var termItem = new MenuItem
                {
                    Header     = term.DisplayName(),
                    IsCheckable = true,
                    IsChecked   = looseEnd.Termination == term,
                };
                // Each click handler closes over its own copy, so every item assigns its own
                // termination value.
                var capturedTerm = term;
                termItem.Click += (s, e) =>
                {
                    // Termination is written straight to the model and no undo action is
                    // registered. The canvas is then rebuilt so the new termination is drawn.
                    looseEnd.Termination = capturedTerm;
                    if (_viewModel != null) _viewModel.HasUnsavedChanges = true;
                    RefreshCanvas();
                };
                termMenu.Items.Add(termItem);
            }
            menu.Items.Add(termMenu);

            // The header reflects the state when the menu opened. The click handler re-reads
            // ShowLabel, so the toggle always inverts the current value.
            var labelItem = new MenuItem { Header = looseEnd.ShowLabel ? "Hide Label" : "Show Label" };
            labelItem.Click += (s, e) => SetLooseEndLabelVisible(looseEnd, !looseEnd.ShowLabel);
            menu.Items.Add(labelItem);

            menu.Items.Add(new Separator());
            var deleteItem = new MenuItem { Header = $"Delete {looseEnd.Designator}" };
            // With no view model the delete does nothing, but the canvas is still refreshed.
            deleteItem.Click += (s, e) => { _viewModel?.DeleteLooseEnd(looseEnd); RefreshCanvas(); };
            menu.Items.Add(deleteItem);

            return menu;
        }

        /// <summary>
        /// Returns all splices that should be affected by a bulk action starting at
        /// <paramref name="clicked"/>. If a multi-selection of 2+ items is active and the
        /// clicked splice is selected, all selected splices are returned.
        /// Otherwise just the clicked splice is returned.
        /// </summary>
        private List<FormboardSplice> SplicesForBulkAction(FormboardSplice clicked)
        {
            // Example: three splices are selected and the clicked one is among them, so all three
            // are returned. If the clicked splice is not selected, or the multi-selection count is
            // below 2, only the clicked splice is returned.
            if (!IsSpliceSelected(clicked) || TotalMultiSelectionCount < 2 || _viewModel == null)
                return new List<FormboardSplice> { clicked };

            // Only splices in the view model's Splices collection that pass IsSpliceSelected are
            // gathered. The clicked splice is then appended if it was not found there, so it is
            // never left out.
            var work = _viewModel.Splices.Where(IsSpliceSelected).ToList();
            if (!work.Contains(clicked)) work.Add(clicked);
            return work;
        }

        /// <summary>
        /// Applies a symbol-visibility change to every splice in
        /// <paramref name="targets"/>, registering ONE undo action for the whole
        /// bulk toggle (mirrors <see cref="SetLooseEndLabelVisible"/>). No-op if every
        /// splice already matches <paramref name="show"/>.
        /// </summary>
        private void SetSpliceSymbolVisibility(IEnumerable<FormboardSplice> targets, bool show)
        {
            if (_viewModel == null) return;

            // Both flags are captured per splice before anything changes, so undo can restore a
            // mixed starting state exactly. Example: A is shown with its table off and B is hidden
            // with its table on. Showing sets B's symbol on and its table off, and undo puts B
            // back to hidden with its table on.
            var states = targets.Select(sp =>
                (sp, oldShow: sp.ShowSpliceSymbol, oldTable: sp.ShowConnectionTable)).ToList();
            // An empty target list also returns here, because All is true on an empty sequence, so
            // no undo action is registered.
            if (states.All(t => t.oldShow == show)) return;

            // This local function is shared by the first application and by redo, so both paths
            // make the same change.
            void Apply(bool migrateTable)
            {
                foreach (var t in states)
                {
                    t.sp.ShowSpliceSymbol = show;
                    // Showing a symbol while the connection table is on migrates the
                    // table off — the symbol has taken over as the splice's anchor.
                    if (migrateTable && show && t.sp.ShowConnectionTable)
                        t.sp.ShowConnectionTable = false;
                }
                _viewModel.HasUnsavedChanges = true;
                RefreshCanvas();
            }

            // Table migration is requested on both the first apply and the redo path.
            Apply(true);
            _viewModel.UndoManager.RegisterAction(new Services.UndoAction
            {
                Type = Services.UndoActionType.WorkbenchEdit,
                Description = show ? "Show splice symbols" : "Hide splice symbols",
                // Undo restores each splice's exact old on/off state.
                UndoCallback = () =>
                {
                    // Undo writes both saved flags back for every target, including splices whose
                    // state did not change.
                    foreach (var t in states)
                    {
                        t.sp.ShowSpliceSymbol = t.oldShow;
                        t.sp.ShowConnectionTable = t.oldTable;
                    }
                    _viewModel.HasUnsavedChanges = true;
                    RefreshCanvas();
                },
                RedoCallback = () => Apply(true),
            });
        }

        private MenuItem CreateSpliceSymbolVisibilityItem(FormboardSplice splice)
        {
            // Targets are fixed when the menu is built, so a selection change while the menu is
            // open has no effect on them.
            var targets = SplicesForBulkAction(splice);
            var item = new MenuItem
            {
                Header = targets.Count > 1
                    ? $"Show Splice Symbol ({targets.Count} splices)"
                    : "Show Splice Symbol",
                IsCheckable = true,
                IsChecked = splice.ShowSpliceSymbol,
            };
            // A checkable MenuItem flips IsChecked before Click is raised, so IsChecked already
            // holds the state the user asked for.
            item.Click += (_, _) => SetSpliceSymbolVisibility(targets, item.IsChecked);
            return item;
        }

        private ContextMenu CreateSpliceContextMenu(FormboardSplice splice)
        {
            var menu = new ContextMenu();
            // The alignment items are placed at the top of the menu, ahead of the wire management
            // header.
            AppendAlignmentMenuItems(menu);

            // Info header (non-clickable)
            var header = new MenuItem 
            { 
                Header = $"Wire Management",
                IsEnabled = false,
                FontWeight = FontWeights.SemiBold
            };
            menu.Items.Add(header);

            // Get connected wires
            var connectedWires = _viewModel?.Wires.Where(w => 
                splice.Connections.Any(c => c.WireId == w.Id)).ToList() ?? new List<FormboardWire>();

            // Add Branch Node
            var addBranchItem = new MenuItem { Header = "Add Branch Node" };
            addBranchItem.Click += (s, e) =>
            {
                if (connectedWires.Count > 0)
                {
                    var wire = connectedWires[0]; // Default to first connected wire
                    // The branch node goes halfway between the splice and the first wire's start
                    // node. Example: a splice at (100,40) and a start node at (20,0) give (60,20).
                    var pos = new Point2D((splice.Position.X + wire.StartNode.Position.X) / 2, (splice.Position.Y + wire.StartNode.Position.Y) / 2);
                    var branchNode = new Models.BranchNode { Position = pos };
                    // The name comes from the current branch-node count. Example: 4 existing nodes
                    // give "B5".
                    branchNode.Name = $"B{(_viewModel?.BranchNodes.Count ?? 0) + 1}";
                    branchNode.ParentWireId = wire.Id;
                    _viewModel?.BranchNodes.Add(branchNode);
                    RefreshCanvas();
                }
            };
            menu.Items.Add(addBranchItem);

            // Convert to Spline
            var convertSplineItem = new MenuItem { Header = "Convert to Spline" };
            convertSplineItem.Click += (s, e) =>
            {
                // The change applies to every wire in the list captured when the menu opened.
                foreach (var wire in connectedWires) wire.IsSpline = true;
                RefreshCanvas();
            };
            menu.Items.Add(convertSplineItem);

            // Convert to Straight
            var convertStraightItem = new MenuItem { Header = "Convert to Straight" };
            convertStraightItem.Click += (s, e) =>
            {
                foreach (var wire in connectedWires) wire.IsSpline = false;
                RefreshCanvas();
            };
            menu.Items.Add(convertStraightItem);

            // Add Connection
            var addConnItem = new MenuItem { Header = "Add Connection..." };
            addConnItem.Click += (s, e) =>
            {
                if (_viewModel == null) return;
                var dlg = new AddConnectionDialog(splice, _viewModel);
                dlg.Owner = Window.GetWindow(this);
                // The canvas is refreshed only when the dialog is confirmed and it reports a
                // created wire.
                if (dlg.ShowDialog() == true && dlg.CreatedWire != null)
                {
                    RefreshCanvas();
                }
            };
            menu.Items.Add(addConnItem);

            menu.Items.Add(new Separator());

            // Edit Function
            var editFunc = new MenuItem { Header = "Edit Function..." };
            editFunc.Click += (s, e) => ShowEditSpliceFunctionDialog(splice);
            menu.Items.Add(editFunc);

            // Edit Designator
            var editDesignator = new MenuItem { Header = "Edit Designator..." };
            editDesignator.Click += (s, e) => ShowEditSpliceDesignatorDialog(splice);
            menu.Items.Add(editDesignator);

            // Splice Type submenu
            var spliceTypeMenu = new MenuItem { Header = "Splice Type" };
            // One checkable item per splice type; the splice's current type is the checked one.
            foreach (SpliceType type in Enum.GetValues(typeof(SpliceType)))
            {
                var typeItem = new MenuItem
                {
                    Header = type.DisplayName(),
                    IsCheckable = true,
                };
                typeItem.IsChecked = splice.Type == type;
                var capturedType = type;
                typeItem.Click += (s, e) =>
                {
                    splice.Type = capturedType;
                    RefreshCanvas();
                };
                spliceTypeMenu.Items.Add(typeItem);
            }
            spliceTypeMenu.Items.Add(new Separator());
            // The header shows the type the splice had when the menu opened, but the click reads
            // splice.Type at click time.
            var setAsDefaultItem = new MenuItem { Header = $"Set \"{splice.Type.DisplayName()}\" as Default" };
            setAsDefaultItem.Click += (s, e) =>
            {
                if (_viewModel != null)
                {
                    _viewModel.Data.DefaultSpliceType = splice.Type;
                    _viewModel.HasUnsavedChanges = true;
                }
            };
            spliceTypeMenu.Items.Add(setAsDefaultItem);
            menu.Items.Add(spliceTypeMenu);

            // Change Wire Count...
            var changeWireCountItem = new MenuItem { Header = "Change Wire Count..." };
            changeWireCountItem.Click += (s, e) =>
            {
                // The dialog receives the view model with the null-forgiving operator, and the
                // canvas is refreshed only on a true dialog result.
                var dlg = new ChangeSpliceWireCountDialog(splice, _viewModel!) { Owner = Window.GetWindow(this) };
                if (dlg.ShowDialog() == true) RefreshCanvas();
            };
            menu.Items.Add(changeWireCountItem);

            menu.Items.Add(new Separator());

            // Show/Hide Splice Symbol
            var visTargets = SplicesForBulkAction(splice);
            // The symbol and table toggles share this target list, and the count suffix appears
            // only when more than one splice is affected.
            string visSuffix = visTargets.Count > 1 ? $" ({visTargets.Count} splices)" : "";
            var toggleSymbolItem = new MenuItem 
            { 
                Header = (splice.ShowSpliceSymbol ? "Hide Splice Symbol" : "Show Splice Symbol") + visSuffix
            };
            toggleSymbolItem.Click += (s, e) =>
            {
                // Every target is set to the inverse of the clicked splice's state rather than
                // each one being toggled. Example: if the clicked splice is shown, all targets are
                // hidden.
                SetSpliceSymbolVisibility(visTargets, !splice.ShowSpliceSymbol);
            };
            menu.Items.Add(toggleSymbolItem);

            // Show/Hide Connection Table
            var toggleTableItem = new MenuItem 
            { 
                Header = (splice.ShowConnectionTable ? "Hide Connection Table" : "Show Connection Table") + visSuffix
            };
            toggleTableItem.Click += (s, e) =>
            {
                // This toggle registers no undo action. Hiding the table on a splice whose symbol
                // is already hidden turns that symbol on.
                bool show = !splice.ShowConnectionTable;
                foreach (var sp in visTargets)
                {
                    sp.ShowConnectionTable = show;
                    if (!sp.ShowConnectionTable && !sp.ShowSpliceSymbol)
                        sp.ShowSpliceSymbol = true; // fallback: always show at least one graphic
                }
                if (_viewModel != null) _viewModel.HasUnsavedChanges = true;
                RefreshCanvas();
            };
            menu.Items.Add(toggleTableItem);

            // Locating the table is offered only when the clicked splice's table was shown at the
            // time the menu was built.
            if (splice.ShowConnectionTable)
            {
                var locateItem = new MenuItem { Header = "Locate Connection Table" };
                locateItem.Click += (s, e) => LocateOwnerTable(splice.Id, splice.Designator);
                menu.Items.Add(locateItem);
            }

            AppendHighlightConnectionItems(menu, null, splice);

            menu.Items.Add(new Separator());

            // Delete Splice
            var deleteItem = new MenuItem 
            { 
                Header = "Delete Splice",
                Foreground = System.Windows.Media.Brushes.DarkRed
            };
            deleteItem.Click += (s, e) =>
            {
                // A confirmation is asked for only when wires are connected. A splice with no
                // connected wires is deleted straight away.
                if (connectedWires.Count > 0)
                {
                    if (ThemedMessageBox.Show($"Delete splice '{splice.Designator}'?\n\nThis will also remove {connectedWires.Count} connected wire(s).",
                        "Confirm Delete", MessageBoxButton.YesNo, Window.GetWindow(this)) != MessageBoxResult.Yes)
                        return;
                }
                _viewModel?.DeleteSplice(splice);
                RefreshCanvas();
            };
            menu.Items.Add(deleteItem);

            return menu;
        }

        private void ShowEditSpliceDesignatorDialog(FormboardSplice splice)
        {
            // The window is modal, centred on the canvas's window, and cannot be resized.
            var dialog = new Window
            {
                Title = "Edit Splice Designator",
                Width = 350,
                Height = 180,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Window.GetWindow(this),
                ResizeMode = ResizeMode.NoResize
            };

            var stack = new StackPanel { Margin = new Thickness(16) };

            stack.Children.Add(new CanvasText
            {
                Text = "Current: " + splice.Designator,
                FontFamily = FontCache.Get("Consolas"),
                Margin = new Thickness(0, 0, 0, 8)
            });

            stack.Children.Add(new CanvasText
            {
                Text = "Designator:",
                Margin = new Thickness(0, 0, 0, 4),
                FontSize = 11,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x86, 0x86, 0x8B))
            });
            // A null designator appears as an empty box.
            var txtInput = new TextBox
            {
                Text = splice.Designator ?? "",
                Padding = new Thickness(8, 4, 8, 4),
                FontWeight = FontWeights.Bold,
                Background = System.Windows.Media.Brushes.White,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1D, 0x1D, 0x1F)),
                CaretBrush = System.Windows.Media.Brushes.Black
            };
            
            var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
            // IsDefault lets Enter trigger Save. IsCancel lets Escape or the Cancel button close
            // the window with a false result.
            var btnOk = new Button { Content = "Save", Width = 80, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
            // Setting DialogResult closes the modal window and makes ShowDialog return true.
            btnOk.Click += (s, e) => { dialog.DialogResult = true; };
            var btnCancel = new Button { Content = "Cancel", Width = 80, IsCancel = true };

            actions.Children.Add(btnOk);
            actions.Children.Add(btnCancel);

            stack.Children.Add(txtInput);
            stack.Children.Add(actions);

            dialog.Content = stack;
            // The text is written back exactly as typed, and no trimming or checking happens here.
            if (dialog.ShowDialog() == true)
            {
                splice.Designator = txtInput.Text;
                RefreshCanvas();
            }
        }
    }
}
