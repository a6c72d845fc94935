/*
 * Builds the schematic canvas's right-click menus: a background menu with alignment, wire
 * corner-style, select-all, wire-redraw, delete and sheet-settings entries, and a size submenu for
 * symbols. The fillet, redraw and size-preset actions call SaveUndoState on the view model before
 * changing anything and RefreshCanvas afterward, so each change can be undone and is redrawn.
 * Click handlers close over lists that are resolved when the menu is built, so they act on the
 * selection as it was when the menu was created. Size presets also raise SymbolSizeChanged after
 * the canvas refreshes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using IxdeLor.Models;
using IxdeLor.Services;
using IxdeLor.ViewModels;

namespace IxdeLor.Views
{
    public partial class SchematicCanvas : UserControl
    {
        /// <summary>
        /// Adds Fillet and Un-Fillet entries plus a trailing separator, and returns false without
        /// adding anything when there is no view model, no selected wire ids, or no selected id
        /// that matches a wire.
        /// </summary>
        private bool AppendSelectionWireCornerItems(ContextMenu menu)
        {
            if (_viewModel == null || _viewModel.SelectedWireIds.Count == 0)
                return false;

            // Selected ids with no matching wire are dropped here.
            var targets = _viewModel.Wires
                .Where(w => _viewModel.SelectedWireIds.Contains(w.Id))
                .ToList();
            if (targets.Count == 0)
                return false;

            // For example, one target gives " (1 wire)" and three give " (3 wires)".
            string suffix = $" ({targets.Count} wire{(targets.Count == 1 ? "" : "s")})";

            // Shown checked only when every target already has that style, so a mixed selection
            // leaves both entries unchecked.
            var fillet = new MenuItem
            {
                Header = "Fillet Corners" + suffix,
                IsCheckable = true,
                IsChecked = targets.All(w => w.CornerStyle == CornerStyle.Filleted)
            };
            fillet.Click += (s, e) =>
            {
                // The snapshot is taken once before the loop, so the whole batch is saved as a
                // single undo state.
                _viewModel.SaveUndoState();
                foreach (var w in targets)
                    SetWireCornerStyle(w, CornerStyle.Filleted);
                RefreshCanvas();
            };
            menu.Items.Add(fillet);

            var sharp = new MenuItem
            {
                Header = "Un-Fillet Corners" + suffix,
                IsCheckable = true,
                IsChecked = targets.All(w => w.CornerStyle == CornerStyle.Sharp)
            };
            sharp.Click += (s, e) =>
            {
                _viewModel.SaveUndoState();
                foreach (var w in targets)
                    SetWireCornerStyle(w, CornerStyle.Sharp);
                RefreshCanvas();
            };
            menu.Items.Add(sharp);

            menu.Items.Add(new Separator());
            return true;
        }

        private void EnsureBackgroundContextMenu()
        {
            // The flag makes repeated calls attach the menu builder only once.
            if (_backgroundMenuAttached) return;
            _backgroundMenuAttached = true;

            AttachLazyContextMenu(DrawingCanvas, () =>
            {
                if (_viewModel == null) return null;
                // No menu is built outside the Select tool or while a symbol or connector
                // placement is pending.
                if (_currentTool != "Select" || _placementMode != null || _connectorPlacementMode != null)
                    return null;

                var menu = new ContextMenu();

                AppendAlignmentMenuItems(menu);
                AppendSelectionWireCornerItems(menu);
                var selectAll = new MenuItem { Header = "Select All", InputGestureText = "Ctrl+A" };
                selectAll.Click += (s, e) => SelectAll();
                menu.Items.Add(selectAll);

                AppendRedrawWiresItems(menu);
                // Delete Selected is offered only when the view model reports a multi-selection.
                if (_viewModel.HasMultiSelection)
                {
                    var deleteSelected = new MenuItem { Header = "Delete Selected", InputGestureText = "Del" };
                    deleteSelected.Click += (s, e) => DeleteSelected();
                    menu.Items.Add(deleteSelected);
                }

                menu.Items.Add(new Separator());
                var sheetSettingsItem = new MenuItem { Header = "Sheet & Canvas Settings..." };
                sheetSettingsItem.Click += (s, e) => SheetPropertiesRequested?.Invoke(this, EventArgs.Empty);
                menu.Items.Add(sheetSettingsItem);

                return menu;
            });
        }

        /// <summary>
        /// Adds nothing, not even the separator, when there is no schematic data or the sheet has
        /// no wires.
        /// </summary>
        private void AppendRedrawWiresItems(ContextMenu menu)
        {
            var data = GetSchematicData();
            if (data == null || data.Wires.Count == 0)
                return;

            // For example, with 2 diagonal wires the header reads "Redraw 2 Diagonal Wires"; with
            // none, only Redraw All is offered.
            int diagonalCount = data.Wires.Count(SchematicWireRouter.IsDiagonal);

            menu.Items.Add(new Separator());

            if (diagonalCount > 0)
            {
                var redrawDiagonal = new MenuItem
                {
                    Header = $"Redraw {diagonalCount} Diagonal Wire{(diagonalCount == 1 ? "" : "s")}"
                };
                redrawDiagonal.Click += (s, e) => RedrawWires(onlyDiagonal: true);
                menu.Items.Add(redrawDiagonal);
            }

            var redrawAll = new MenuItem { Header = "Redraw All Wires…" };
            redrawAll.Click += (s, e) =>
            {
                // Redrawing every wire runs only after a Yes answer; the wire count in the prompt
                // comes from the data fetched when the menu was built.
                var answer = ThemedMessageBox.Show(
                    $"Replace the route of all {data.Wires.Count} wires on this sheet with clean orthogonal routes?\n\n" +
                    "Hand-routed wires are redrawn too. This can be undone.",
                    "Redraw All Wires",
                    MessageBoxButton.YesNo,
                    Window.GetWindow(this));
                if (answer == MessageBoxResult.Yes)
                    RedrawWires(onlyDiagonal: false);
            };
            menu.Items.Add(redrawAll);
        }

        private void RedrawWires(bool onlyDiagonal)
        {
            var data = GetSchematicData();
            if (data == null || _viewModel == null) return;

            _viewModel.SaveUndoState();
            // The cast gives the conditional a delegate type so that null can be its other branch;
            // null is passed when every wire is to be rerouted.
            SchematicWireRouter.RouteAll(data, onlyDiagonal ? (Func<WireConnection, bool>)SchematicWireRouter.IsDiagonal : null);
            RefreshCanvas();
        }

        public event EventHandler SymbolSizeChanged;

        private MenuItem CreateSymbolSizeMenu(SymbolInstance symbol)
        {
            // Targets the clicked symbol alone unless it belongs to a selection of more than one
            // symbol, in which case every selected symbol is targeted.
            var targets = new List<SymbolInstance> { symbol };
            if (_viewModel != null && _viewModel.SelectedSymbolIds.Count > 1
                && _viewModel.SelectedSymbolIds.Contains(symbol.Id))
            {
                targets = _viewModel.Symbols.Where(x => _viewModel.SelectedSymbolIds.Contains(x.Id)).ToList();
            }

            // The label is "Block" only if every target is a Connector or CustomBlock; for
            // example, three blocks give "Block Size (3 blocks)".
            bool blocksOnly = targets.All(x => x.Type == SymbolType.Connector ||
                                               x.Type == SymbolType.CustomBlock);
            string noun = blocksOnly ? "Block" : "Symbol";

            var sizeMenu = new MenuItem
            {
                Header = targets.Count > 1 ? $"{noun} Size ({targets.Count} {noun.ToLowerInvariant()}s)" : noun + " Size"
            };

            var presets = new (string label, double value)[]
            {
                ("50%", 0.5), ("75%", 0.75), ("100%", 1.0), ("125%", 1.25),
                ("150%", 1.5), ("200%", 2.0), ("300%", 3.0)
            };

            foreach (var (label, value) in presets)
            {
                // A preset is checked only when every target's scale is within 0.005 of it, so
                // 1.249 still counts as 125% while a mixed-size selection checks nothing.
                var item = new MenuItem
                {
                    Header = label,
                    IsCheckable = true,
                    IsChecked = targets.All(x => Math.Abs(x.SymbolScale - value) < 0.005)
                };
                double captured = value;
                item.Click += (s, e) =>
                {
                    _viewModel.SaveUndoState();
                    _viewModel.SetSymbolScale(targets, captured, scaleWires: false);
                    RefreshCanvas();
                    SymbolSizeChanged?.Invoke(this, EventArgs.Empty);
                };
                sizeMenu.Items.Add(item);
            }

            sizeMenu.Items.Add(new Separator());
            bool singleMode = targets.All(x => x.SizeMode == SymbolSizeMode.Single);
            // The current value comes from the clicked symbol, shown as a whole percent (1.5 gives
            // "150%"), and appears only when every target uses the Single size mode.
            var customItem = new MenuItem
            {
                Header = singleMode ? $"Custom… (currently {symbol.SymbolScale * 100:F0}%)" : "Custom…"
            };
            customItem.Click += (s, e) => ShowCustomSizeDialog(targets);
            sizeMenu.Items.Add(customItem);
            return sizeMenu;
        }
    }
}
