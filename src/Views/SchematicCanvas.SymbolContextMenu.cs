/*
 * Builds the right-click menu for one schematic symbol, and finds where a wire's start or end sits
 * on the canvas. CreateSymbolContextMenu adds its groups in a fixed order: wire-corner items,
 * rotation, size, arrange, alignment (when the symbol is selected), connector-image alignment,
 * appearance, show toggles, change connector, image submenu, splice type, duplicate, properties,
 * library actions and delete. Each click handler changes the symbol or view model and then calls
 * RefreshCanvas to redraw. Several handlers call SaveUndoState before changing anything. Target
 * lists and flags are computed when the menu is built, so handlers act on the selection as it was
 * when the menu opened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
        /// Builds a new menu on every call; nothing is cached between right-clicks. Which items
        /// appear depends on the symbol's type, its pins, whether it has a linked library
        /// connector, and the current selection.
        /// </summary>
        private ContextMenu CreateSymbolContextMenu(SymbolInstance symbol)
        {
            var menu = new ContextMenu();
            // Whatever AppendSelectionWireCornerItems adds goes at the very top, ahead of every
            // symbol-specific item.
            AppendSelectionWireCornerItems(menu);

            var rotateItem = new MenuItem { Header = "Rotate 90°" };
            rotateItem.Click += (s, e) =>
            {
                // The modulo wraps the angle back into 0–359 when it starts in that range. For
                // example, 270 + 90 = 360 becomes 0.
                symbol.Rotation = (symbol.Rotation + 90) % 360;
                RefreshCanvas();
            };
            menu.Items.Add(rotateItem);

            var rotate180 = new MenuItem { Header = "Rotate 180°" };
            rotate180.Click += (s, e) =>
            {
                // Same wrap as the 90° case. For example, 270 + 180 = 450 becomes 90.
                symbol.Rotation = (symbol.Rotation + 180) % 360;
                RefreshCanvas();
            };
            menu.Items.Add(rotate180);

            menu.Items.Add(CreateSymbolSizeMenu(symbol));

            menu.Items.Add(new Separator());

            var arrangeItem = new MenuItem { Header = "Arrange" };
            var bringFrontItem = new MenuItem { Header = "Bring to Front" };
            // With no view model, the null-conditional call does nothing and the click only
            // redraws.
            bringFrontItem.Click += (s, e) => { _viewModel?.BringSymbolToFront(symbol.Id); RefreshCanvas(); };
            arrangeItem.Items.Add(bringFrontItem);
            var sendBackItem = new MenuItem { Header = "Send to Back" };
            sendBackItem.Click += (s, e) => { _viewModel?.SendSymbolToBack(symbol.Id); RefreshCanvas(); };
            arrangeItem.Items.Add(sendBackItem);
            menu.Items.Add(arrangeItem);

            // When the symbol is part of the selection, the alignment items
            // are moved into this same menu.
            if (_viewModel != null
                && (_viewModel.SelectedSymbolIds.Contains(symbol.Id) || _viewModel.SelectedSymbol == symbol))
            {
                // A throwaway ContextMenu serves as a scratch container for
                // AppendAlignmentMenuItems. Its true result means items were added and should be
                // moved over.
                var alignMenu = new ContextMenu();
                if (AppendAlignmentMenuItems(alignMenu))
                {
                    // ToList takes a snapshot, because Items cannot be modified while it is being
                    // enumerated. Each item is removed from the scratch menu before it is added
                    // here, because a WPF element can have only one logical parent. Only MenuItems
                    // are moved; any separators stay behind in the scratch menu.
                    foreach (var item in alignMenu.Items.OfType<MenuItem>().ToList())
                    {
                        alignMenu.Items.Remove(item);
                        menu.Items.Add(item);
                    }
                }
            }

            // "Align Connector Images" applies to every targeted connector
            // that shows a connector image, not just the one under the cursor.
            var alignImagesMenu = BuildAlignConnectorImagesMenu(
                GetContextTargets(symbol).Where(t => t.Type == SymbolType.Connector && t.ShowConnectorImage).ToList());
            // A null result means there is nothing to align, so no item is added.
            if (alignImagesMenu != null)
            {
                menu.Items.Add(alignImagesMenu);
            }

            // Appearance: paint the built-in or saved looks onto this
            // connector/block, and (when more than one is selected) onto
            // every other connector/block the selection contains.
            if (_viewModel != null)
            {
                // Connectors and custom blocks count as one family for appearance purposes. Other
                // types, such as splices, never receive styles from this menu.
                static bool IsConnFamily(SymbolInstance t) =>
                    t.Type == SymbolType.Connector || t.Type == SymbolType.CustomBlock;

                var appearanceTargets = new List<SymbolInstance>();
                // Selected ids that no longer match any symbol are skipped, and so are selected
                // symbols outside the family.
                foreach (var id in _viewModel.SelectedSymbolIds)
                {
                    var inst = _viewModel.Symbols.FirstOrDefault(x => x.Id == id);
                    if (inst != null && IsConnFamily(inst)) appearanceTargets.Add(inst);
                }
                // The id check prevents adding the right-clicked symbol twice when it is also
                // selected. If it is outside the family, it is left out, but selected connectors
                // and blocks still get the menu.
                if (IsConnFamily(symbol) && !appearanceTargets.Any(t => t.Id == symbol.Id))
                {
                    appearanceTargets.Add(symbol); // right-clicked one is always included
                }

                if (appearanceTargets.Count > 0)
                {
                    // The count in the header tells the user how many components a click will
                    // restyle. For example, three targets give "Appearance (3 components)".
                    var appearanceMenu = new MenuItem
                    {
                        Header = appearanceTargets.Count > 1
                            ? $"Appearance ({appearanceTargets.Count} components)"
                            : "Appearance"
                    };

                    // The list of style names follows the right-clicked symbol's type, even when
                    // the targets mix connectors and blocks. Any type other than CustomBlock gets
                    // ConnectorStyle names.
                    var builtInStyles = symbol.Type == SymbolType.CustomBlock
                        ? Enum.GetNames(typeof(BlockStyle))
                        : Enum.GetNames(typeof(ConnectorStyle));
                    foreach (var styleName in builtInStyles)
                    {
                        // Each handler keeps its own style name, so every item applies the style
                        // it shows.
                        var captured = styleName;
                        var item = new MenuItem
                        {
                            Header = styleName,
                            IsCheckable = true,
                            IsChecked = appearanceTargets.All(t => GetEditState(t) == captured)
                        };
                        item.Click += (s, e) =>
                        {
                            // One undo snapshot is taken before the loop, so a single undo reverts
                            // every target at once.
                            _viewModel?.SaveUndoState();
                            foreach (var t in appearanceTargets) ApplyEditStateToSymbol(t, captured);
                            RefreshCanvas();
                        };
                        appearanceMenu.Items.Add(item);
                    }

                    // Only saved styles aimed at connectors or blocks are listed, sorted by name
                    // without regard to case so the order is stable.
                    var savedStyles = IxdeLor.Services.ConnectorLibraryService.Instance.SavedComponentStyles
                        .Where(st => st.TargetType == SymbolType.Connector || st.TargetType == SymbolType.CustomBlock)
                        .OrderBy(st => st.Name, StringComparer.OrdinalIgnoreCase)
                        .ToList();
                    if (savedStyles.Count > 0)
                    {
                        appearanceMenu.Items.Add(new Separator());
                        // This disabled, bold item acts as a heading for the saved styles below
                        // it.
                        appearanceMenu.Items.Add(new MenuItem
                        {
                            Header = "Saved Styles",
                            IsEnabled = false,
                            FontWeight = FontWeights.SemiBold
                        });
                        foreach (var savedStyle in savedStyles)
                        {
                            var capturedStyle = savedStyle;
                            var item = new MenuItem { Header = savedStyle.Name };
                            item.Click += (s, e) =>
                            {
                                _viewModel?.SaveUndoState();
                                // The edit-state key comes from the saved style's own target type,
                                // not from each target's type. A CustomBlock style uses its
                                // BlockStyle name; any other style uses its ConnectorStyle name.
                                var stateKey = capturedStyle.TargetType == SymbolType.CustomBlock
                                    ? capturedStyle.BlockStyle.ToString()
                                    : capturedStyle.ConnectorStyle.ToString();
                                foreach (var t in appearanceTargets)
                                {
                                    ApplyEditStateToSymbol(t, stateKey);
                                    t.BodyFillColor = capturedStyle.BodyFillColor;
                                    t.BodyBorderColor = capturedStyle.BodyBorderColor;
                                    t.BodyBorderWidth = capturedStyle.BodyBorderWidth;
                                    t.PinStyle = capturedStyle.PinStyle;
                                    t.LabelFontSize = capturedStyle.LabelFontSize;
                                    // A blank font family keeps each target's current font. The
                                    // colours, border width, pin style and font size above are
                                    // overwritten on every click.
                                    if (!string.IsNullOrWhiteSpace(capturedStyle.LabelFontFamily))
                                        t.LabelFontFamily = capturedStyle.LabelFontFamily;
                                }
                                RefreshCanvas();
                            };
                            appearanceMenu.Items.Add(item);
                        }
                    }

                    menu.Items.Add(appearanceMenu);
                }
            }

            // Show — per-item toggles; connectors and custom blocks share the behavior.
            if (symbol.Type == SymbolType.Connector || symbol.Type == SymbolType.CustomBlock)
            {
                var showMenu = new MenuItem { Header = "Show" };

                // A part number counts as present if Value is non-empty or a "partNumber" key
                // exists, even when that key holds an empty string.
                bool hasPartNumber = !string.IsNullOrEmpty(symbol.Value)
                    || symbol.CustomProperties.ContainsKey("partNumber");
                var showPartMenuitem = new MenuItem
                {
                    Header = "Part Number",
                    IsCheckable = true,
                    IsChecked = _showComponentValues && hasPartNumber
                };
                showPartMenuitem.Click += (s, e) =>
                {
                    _viewModel?.SaveUndoState();
                    // To hide, a non-empty Value is moved into the "partNumber" property and Value
                    // is blanked, so the number is kept but no longer drawn. For example, Value
                    // "X" becomes partNumber "X" and Value "". When Value is already empty, the
                    // stored key is removed instead. To show, the stored number is copied back
                    // only if Value is empty.
                    if (_showComponentValues && hasPartNumber)
                    {
                        if (!string.IsNullOrEmpty(symbol.Value))
                        {
                            symbol.CustomProperties["partNumber"] = symbol.Value;
                            symbol.Value = "";
                        }
                        else
                            symbol.CustomProperties.Remove("partNumber");
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(symbol.Value)
                            && symbol.CustomProperties.TryGetValue("partNumber", out var storedPn))
                            symbol.Value = storedPn;
                    }
                    RefreshCanvas();
                };
                showMenu.Items.Add(showPartMenuitem);

                var showMfrMenuItem = new MenuItem
                {
                    Header = "Manufacturer",
                    IsCheckable = true,
                    IsChecked = symbol.ShowManufacturer
                };
                showMfrMenuItem.Click += (s, e) =>
                {
                    _viewModel?.SaveUndoState();
                    // This toggles only the right-clicked symbol, not the rest of the selection.
                    symbol.ShowManufacturer = !symbol.ShowManufacturer;
                    RefreshCanvas();
                };
                showMenu.Items.Add(showMfrMenuItem);

                // Without a non-empty "notes" property, the item is disabled, but its check mark
                // still reflects ShowNotes.
                var hasNotes = symbol.CustomProperties.TryGetValue("notes", out var notesVal)
                    && !string.IsNullOrEmpty(notesVal);
                var showNotesMenuItem = new MenuItem
                {
                    Header = "Notes",
                    IsCheckable = true,
                    IsChecked = symbol.ShowNotes,
                    IsEnabled = hasNotes
                };
                showNotesMenuItem.Click += (s, e) =>
                {
                    _viewModel?.SaveUndoState();
                    symbol.ShowNotes = !symbol.ShowNotes;
                    RefreshCanvas();
                };
                showMenu.Items.Add(showNotesMenuItem);

                if (symbol.Type == SymbolType.Connector)
                {
                    // Unlike the other show toggles, this one applies to every connector that
                    // GetContextTargets returns.
                    var imageTargets = GetContextTargets(symbol).Where(t => t.Type == SymbolType.Connector).ToList();
                    var showImageMenuItem = new MenuItem
                    {
                        Header = imageTargets.Count > 1
                            ? $"Connector Image ({imageTargets.Count} connectors)"
                            : "Connector Image",
                        IsCheckable = true,
                        IsChecked = symbol.ShowConnectorImage
                    };
                    showImageMenuItem.Click += (s, e) =>
                    {
                        _viewModel?.SaveUndoState();
                        // The new value comes from the right-clicked connector and is applied to
                        // every target, so a mixed selection ends up in one state. For example, if
                        // the clicked connector shows its image, every target is hidden.
                        var newValue = !symbol.ShowConnectorImage;
                        foreach (var target in imageTargets)
                        {
                            target.ShowConnectorImage = newValue;
                            // Link the library connector by part number — the
                            // custom part-number property first, then the value.
                            if (newValue && !target.ConnectorId.HasValue)
                            {
                                string? pn = null;
                                if (target.CustomProperties.TryGetValue("partNumber", out var libPn) && !string.IsNullOrWhiteSpace(libPn))
                                    pn = libPn;
                                else if (!string.IsNullOrWhiteSpace(target.Value))
                                    pn = target.Value;
                                if (!string.IsNullOrWhiteSpace(pn))
                                {
                                    // The trimmed part number is compared to library part numbers
                                    // without regard to case, and the first match wins. With no
                                    // match, the target stays unlinked but still has
                                    // ShowConnectorImage set.
                                    var match = ConnectorLibraryService.Instance.Connectors.FirstOrDefault(c =>
                                        string.Equals(c.PartNumber, pn.Trim(), StringComparison.OrdinalIgnoreCase));
                                    if (match != null)
                                        target.ConnectorId = match.Id;
                                }
                            }
                        }
                        RefreshCanvas();
                    };
                    showMenu.Items.Add(showImageMenuItem);
                }

                menu.Items.Add(showMenu);
                menu.Items.Add(new Separator());
            }

            // "Change Connector..." — only for connectors that have pins.
            if (symbol.Type == SymbolType.Connector && symbol.Pins.Count > 0)
            {
                var changeConnectorItem = new MenuItem { Header = "Change Connector…" };
                // Offered only for connectors with at least one pin; the change itself happens
                // entirely in ChangeConnectorForSymbol.
                changeConnectorItem.Click += (s, e) => ChangeConnectorForSymbol(symbol);
                menu.Items.Add(changeConnectorItem);
                menu.Items.Add(new Separator());
            }

            // Connector Image submenu — only when a library connector is actually
            // linked (ConnectorId set).
            if (symbol.ConnectorId.HasValue)
            {
                // A linked connector can still produce no submenu, and then nothing is added.
                var imageSubmenu = BuildConnectorImageSubmenu(symbol);
                if (imageSubmenu != null)
                {
                    menu.Items.Add(imageSubmenu);
                }
            }

            if (symbol.Type == SymbolType.Splice)
            {
                var spliceTypeMenu = new MenuItem { Header = "Splice Type" };
                // There is one checkable item per SpliceType value, labelled with its display
                // name, and only the current type is checked.
                foreach (SpliceType spliceType in Enum.GetValues(typeof(SpliceType)))
                {
                    var itemName = spliceType.DisplayName();
                    var item = new MenuItem
                    {
                        Header = itemName,
                        IsCheckable = true,
                        IsChecked = symbol.SpliceType == spliceType
                    };
                    var capturedType = spliceType;
                    item.Click += (s, e) =>
                    {
                        if (_viewModel != null) _viewModel.SaveUndoState();
                        symbol.SpliceType = capturedType;
                        RefreshCanvas();
                    };
                    spliceTypeMenu.Items.Add(item);
                }
                menu.Items.Add(spliceTypeMenu);
                menu.Items.Add(new Separator());
            }

            var duplicateMenuItem = new MenuItem { Header = DuplicateTool };
            duplicateMenuItem.Click += (s, e) =>
            {
                if (_viewModel != null)
                {
                    // DuplicateSelectedCommand acts on the selected symbol, so the right-clicked
                    // symbol is made the selection first.
                    _viewModel.SelectedSymbol = symbol;
                    _viewModel.DuplicateSelectedCommand.Execute(null);
                    RefreshCanvas();
                }
            };
            menu.Items.Add(duplicateMenuItem);

            menu.Items.Add(new Separator());

            var propertiesItem = new MenuItem { Header = "Properties..." };
            propertiesItem.Click += (s, e) =>
            {
                OpenSymbolProperties(symbol);
            };
            menu.Items.Add(propertiesItem);

            if (symbol.Type == SymbolType.Connector)
            {
                // The three library actions appear only when ResolveLibraryConnector finds a
                // library entry for this connector.
                var library = ResolveLibraryConnector(symbol);
                if (library != null)
                {
                    var editLibraryItem = new MenuItem { Header = "Edit in Connector Library..." };
                    editLibraryItem.Click += (s, e) => EditSchematicConnectorInLibrary(library);
                    menu.Items.Add(editLibraryItem);

                    var updateProjectItem = new MenuItem { Header = "Update in Project" };
                    // "Update in Project" passes the right-clicked symbol, while "Update All"
                    // takes no argument.
                    updateProjectItem.Click += (s, e) => UpdateSelectedSchematicConnectors(symbol);
                    menu.Items.Add(updateProjectItem);

                    var updateAllItem = new MenuItem { Header = "Update All Connectors in Project" };
                    updateAllItem.Click += (s, e) => UpdateAllSchematicConnectors();
                    menu.Items.Add(updateAllItem);
                }
            }

            menu.Items.Add(new Separator());

            // Like duplicate, delete sets the right-clicked symbol as the selection before running
            // the command.
            var deleteItem = new MenuItem { Header = DeleteTool };
            deleteItem.Click += (s, e) =>
            {
                if (_viewModel != null)
                {
                    _viewModel.SelectedSymbol = symbol;
                    _viewModel.DeleteSelectedCommand.Execute(null);
                    RefreshCanvas();
                }
            };
            menu.Items.Add(deleteItem);

            // The caller is responsible for attaching and opening the returned menu.
            return menu;
        }

        // Position of the wire's start or end, taken from its symbol pin (or symbol) or its splice.
        private Point2D? ResolveWireEndpoint(WireConnection wire, bool start)
        {
            // Without a view model there are no symbols or splices to look in, so the result is
            // null.
            if (_viewModel == null) return null;
            var symbolId = start ? wire.FromSymbolId : wire.ToSymbolId;
            var pinId = start ? wire.FromPinId : wire.ToPinId;
            var spliceId = start ? wire.FromSpliceId : wire.ToSpliceId;

            // When a symbol id is set, it takes priority over the splice id for that end.
            if (symbolId.HasValue)
            {
                var sym = _viewModel.Symbols.FirstOrDefault(s => s.Id == symbolId.Value);
                // A symbol id that matches no symbol returns null at once, without falling back to
                // the splice.
                if (sym == null) return null;
                var pin = pinId.HasValue ? sym.Pins.FirstOrDefault(p => p.Id == pinId.Value) : null;
                // If the pin id is unset or matches no pin, the symbol's own Position is used
                // instead of a pin position.
                return pin != null ? sym.AbsolutePinPosition(pin) : sym.Position;
            }
            if (spliceId.HasValue)
            {
                var sp = _viewModel.Splices.FirstOrDefault(s => s.Id == spliceId.Value);
                if (sp != null) return sp.Position;
            }
            // The result is null when neither id is set, or when the splice id matches no splice.
            return null;
        }
    }
}
