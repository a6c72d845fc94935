/*
 * Handles pointer presses, hover feedback and context menus for the canvas's notes, branch labels,
 * wires and other formboard items, and turns wire colour names into hex colours and three-letter
 * abbreviations. Each press handler reads the model object from the sender's Tag, updates the
 * local selection sets and the view model, and marks the event handled so parent elements do not
 * also react. Most press handlers act only under the "Select" tool, and several skip reselecting
 * while a drag is in progress. Menu actions change the model directly or through the view model,
 * mark the sheet unsaved where needed, and then call RefreshCanvas to rebuild the drawing. Colour
 * lookups go through a static cache, so InvalidateWireColorHexCache must run after a colour is
 * edited.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Markup;
using Microsoft.Win32;
using IxdeLor.Models;
using IxdeLor.Services;
using IxdeLor.ViewModels;
using Path = System.IO.Path;
using Segment = IxdeLor.Models.FormboardWireSegment;

namespace IxdeLor.Views
{
    /// <summary>
    /// Formboard Canvas for visual harness diagram viewing and editing
    /// </summary>
    public partial class FormboardCanvas : UserControl
    {
        /// <summary>
        /// Builds a fresh menu for one note each time it is called; every handler captures that
        /// note, so the menu only acts on the note it was built for.
        /// </summary>
        private ContextMenu CreateNoteContextMenu(FormboardNote note)
        {
            ContextMenu menu = new ContextMenu();

            // Alignment first, at the top of the menu.
            AppendAlignmentMenuItems(menu);

            MenuItem editItem = new MenuItem { Header = "Edit Note..." };
            editItem.Click += (s, e) => EditNote(note);
            menu.Items.Add(editItem);

            // Each entry writes its hex straight onto the note and redraws; unlike the border
            // colour, this change is not passed through RecordSheetEdit.
            MenuItem bgColorMenu = new MenuItem { Header = "Background Color" };
            var colors = new[] {
                ("#FFFFCC", "Yellow"),
                ("#CCFFCC", "Green"),
                ("#CCCCFF", "Blue"),
                ("#CCFFFF", "Cyan"),
                ("#FFCCCC", "Pink"),
                ("#FFFFFF", "White"),
                ("#FFE0CC", "Orange")
            };
            foreach (var (hex, name) in colors)
            {
                MenuItem colorItem = new MenuItem { Header = name };
                string capturedColor = hex;
                colorItem.Click += (s, e) => { note.BackgroundColor = capturedColor; RefreshCanvas(); };
                bgColorMenu.Items.Add(colorItem);
            }
            menu.Items.Add(bgColorMenu);

            MenuItem borderColorItem = new MenuItem { Header = "Border Color..." };
            borderColorItem.Click += (s, e) =>
            {
                // The picker opens on the note's current border colour. Nothing changes unless the
                // dialog returns true with a non-blank hex.
                var picker = new ColorPickerDialog(note.BorderColor) { Owner = Window.GetWindow(this) };
                if (picker.ShowDialog() == true && !string.IsNullOrWhiteSpace(picker.SelectedHex))
                {
                    // The assignment goes through RecordSheetEdit under the name "Note Border
                    // Color", so the change is recorded as a sheet edit. With no view model,
                    // nothing is assigned, but the canvas still redraws.
                    _viewModel?.RecordSheetEdit("Note Border Color", () => note.BorderColor = picker.SelectedHex!);
                    RefreshCanvas();
                }
            };
            menu.Items.Add(borderColorItem);

            MenuItem defaultItem = new MenuItem { Header = "Set as Default for New Notes" };
            defaultItem.Click += (s, e) =>
            {
                // The note's own style becomes the default for new notes.
                try
                {
                    // Current is set only after Save returns, so a failed save leaves the
                    // in-memory defaults unchanged and only logs the error; the user gets no
                    // message.
                    NoteStyleDefaults defaults = NoteStyleDefaults.From(note);
                    defaults.Save(NoteStyleDefaults.DefaultPath);
                    NoteStyleDefaults.Current = defaults;
                }
                catch (Exception ex) { LogService.Error("NoteDefaults", "Could not save the note defaults", ex); }
            };
            menu.Items.Add(defaultItem);

            menu.Items.Add(new Separator());

            MenuItem duplicateItem = new MenuItem { Header = "Duplicate" };
            duplicateItem.Click += (s, e) => DuplicateNote(note, 20);
            menu.Items.Add(duplicateItem);

            MenuItem deleteItem = new MenuItem { Header = "Delete", Foreground = Brushes.DarkRed };
            deleteItem.Click += (s, e) =>
            {
                // The id leaves the local selection set before the view model deletes the note, so
                // the set never holds the id of a removed note when the canvas redraws.
                _selectedNotes.Remove(note.Id);
                _viewModel?.DeleteNote(note);
                RefreshCanvas();
            };
            menu.Items.Add(deleteItem);

            return menu;
        }

        private void Note_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only a left press with the Select tool on an element tagged with a note is handled;
            // any other press falls through unhandled to other handlers.
            if (e.ChangedButton == MouseButton.Left && _currentTool == "Select" && sender is FrameworkElement element && element.Tag is FormboardNote note)
            {
                // A sheet-table body is a Note too; route the press to the
                // table instead of dragging the note.
                if (note.Table != null && SelectSheetTableOnPress(note, e))
                {
                    e.Handled = true;
                    return;
                }

                // If the note has no table, or SelectSheetTableOnPress returns false, the press
                // starts an ordinary drag from the canvas position.
                Point dragStartPos = GetCanvasPosition(e);
                StartDrag(element, note, dragStartPos);
                e.Handled = true;
            }
        }

        // Resolves a wire colour name (or hex string) to a hex colour,
        // caching the result per name.
        internal static string GetWireColorHex(string? colorName)
        {
            // Null and empty names skip the cache. Both resolve through the built-in table's null
            // entry, so they give "#000000".
            if (string.IsNullOrEmpty(colorName))
            {
                return WireColorHexSwitch(null);
            }

            // The cache is keyed by the name exactly as passed, so a name is resolved once until
            // InvalidateWireColorHexCache clears it.
            if (_wireColorHexCache.TryGetValue(colorName, out var cached))
            {
                return cached;
            }

            string resolved = WireColorHexSwitch(colorName);
            _wireColorHexCache[colorName] = resolved;
            return resolved;
        }

        // Drops the cached hexes, so a wire already on the canvas repaints
        // in an edited colour rather than the one cached when it was first drawn.
        internal static void InvalidateWireColorHexCache()
        {
            _wireColorHexCache.Clear();
        }

        /// <summary>
        /// True only for names in the built-in table, e.g. "Light Blue" or "grey"; a hex string or
        /// a library-only name gives false.
        /// </summary>
        internal static bool IsBuiltInWireColorName(string colorName)
            => BuiltInWireColorHex(colorName) != null;

        // The colour's built-in hex, ignoring any customisation.
        internal static string? StandardWireColorHex(string? colorName)
            => colorName == null ? null : BuiltInWireColorHex(colorName);

        /// <summary>
        /// Resolution order: built-in hex with any owner customisation taking priority, then a
        /// literal "#..." name, then the wire colour library, then black. For example, "Red" gives
        /// "#FF373B" unless CustomisedHex returns a replacement; "#123456" is returned unchanged;
        /// an unknown "Mauve" takes the library's hex, or "#000000" if the library has none.
        /// </summary>
        private static string WireColorHexSwitch(string? colorName)
        {
            string? builtIn = BuiltInWireColorHex(colorName);

            // An owner's customisation displaces the colour's built-in hex.
            if (builtIn != null && colorName != null)
            {
                string? customised = Helpers.WireColorCatalog.CustomisedHex(colorName, builtIn);
                if (customised != null)
                {
                    return customised;
                }
            }

            string? resolved = builtIn
                ?? (colorName?.StartsWith("#") == true ? colorName : null);

            // An owner-added colour resolves through the wire colour library.
            if (resolved == null)
            {
                resolved = Helpers.WireColorCatalog.LibraryHex(colorName) ?? "#000000";
            }

            return resolved;
        }

        /// <summary>
        /// Matching ignores case because of ToLower. Null maps to black, and an unlisted name maps
        /// to null so callers can try other sources.
        /// </summary>
        private static string? BuiltInWireColorHex(string? colorName) => colorName?.ToLower() switch
        {
            null => "#000000",
            "black" => "#000000",
            "white" => "#F2F2F2",
            "red" => "#FF373B",
            "green" => "#33C758",
            "blue" => "#0088FF",
            "yellow" => "#FFCC00",
            "orange" => "#FF8D28",
            "purple" => "#CB30E0",
            "pink" => "#FF66B2",
            "brown" => "#996633",
            "gray" or "grey" => "#8E8E93",
            "violet" => "#8000FF",
            "tan" => "#D2B48C",
            "navy" => "#000080",
            "gold" => "#FFD700",
            "silver" => "#C0C0C0",
            "teal" => "#008080",
            "light green" or "lightgreen" => "#90EE90",
            "light blue" or "lightblue" => "#ADD8E6",
            _ => null,
        };

        /// <summary>
        /// Shares most names with the built-in hex table but not the light green and light blue
        /// entries. Those, and any other unlisted name, take their first three characters in upper
        /// case. For example, "light green" gives "LIG", "Maroon" gives "MAR", "ab" gives "AB" and
        /// null gives "---".
        /// </summary>
        private string GetColorAbbreviation(string? colorName) => colorName?.ToLower() switch
        {
            "black" => "BLK",
            "white" => "WHT",
            "red" => "RED",
            "green" => "GRN",
            "blue" => "BLU",
            "yellow" => "YEL",
            "orange" => "ORG",
            "purple" => "PUR",
            "pink" => "PNK",
            "brown" => "BRN",
            "gray" or "grey" => "GRY",
            "violet" => "VIO",
            "tan" => "TAN",
            "navy" => "NVY",
            "gold" => "GLD",
            "silver" => "SLV",
            "teal" => "TEA",
            _ => colorName?.Length >= 3 ? colorName.Substring(0, 3).ToUpper() : colorName?.ToUpper() ?? "---"
        };

        private void FormboardNode_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only replace the selection when the pressed node isn't already
            // in it, so a multi-selection survives the drag.
            if (sender is Canvas canvas && canvas.Tag is FormboardNode node)
            {
                // The selection changes only when no drag is running and the node is not already
                // selected. The press is marked handled in every case, and no tool check applies
                // here.
                if (!_isDragging && !_selectedNodes.Contains(node.Id))
                {
                    ClearMultiSelection();
                    _selectedNodes.Add(node.Id);
                    _viewModel?.SelectNode(node);
                }
                e.Handled = true;
            }
        }

        private void FormboardWire_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_currentTool != "Select") return;

            if (sender is FrameworkElement element && element.Tag is FormboardWire wire)
            {
                // Any multi-selection is dropped first, so a wire press always leaves only that
                // wire selected before RefreshSelection redraws the highlights.
                ClearMultiSelection();

                _viewModel?.SelectWire(wire);
                e.Handled = true;
                RefreshSelection();
            }
        }

        private void Annotation_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement element && element.Tag is FormboardAnnotation annotation)
            {
                // The annotation is selected before a double-click opens its editor, so the edited
                // annotation is also the selected one.
                if (!_selectedAnnotations.Contains(annotation.Id))
                {
                    ClearMultiSelection();
                    _selectedAnnotations.Add(annotation.Id);
                    _viewModel?.SelectAnnotation(annotation);
                }

                // The first press of a double-click already selected the annotation, so the second
                // press only opens the editor.
                if (e.ClickCount == 2)
                {
                    EditAnnotation(annotation);
                }

                e.Handled = true;
            }
        }

        private void BranchLabel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only a press with the left button held is handled here.
            if (e.LeftButton != MouseButtonState.Pressed) return;

            if (sender is FrameworkElement element && element.Tag is BranchLabel label)
            {
                // A plain click does not open the label - dragging it is the
                // common gesture; only a double-click opens the editor.
                if (e.ClickCount == 2)
                {
                    ShowBranchLabelEditor(label);
                }
                e.Handled = true;
            }
        }

        // Builds the token context a label's text is resolved against.
        internal LabelTokenContext LabelTokenContextFor(BranchLabel label)
            => LabelContent.Context(label, _viewModel?.Data,
                _viewModel?.Data?.ProjectName, LabelSheetName?.Invoke());

        // Which sheet this canvas is showing.
        public System.Func<string?>? LabelSheetName { get; set; }

        // The one place a BranchLabelEditor is opened, so double-click and the
        // context menu's "Edit..." edit the label the same way. Any drag left
        // over is dropped before the dialog opens.
        private void ShowBranchLabelEditor(BranchLabel label)
        {
            // Attribute labels never reach the text editor; they go to the font dialog, and the
            // drag state is left untouched.
            if (label.IsAttribute)
            {
                ShowAttributeLabelFont(label);
                return;
            }

            // All three drag fields are cleared together so no drag target stays active through
            // the modal dialog and the mouse events that follow it.
            _isDragging = false;
            _dragTarget = null;
            _dragTargetData = null;

            // TokenContext is passed as a method, so the dialog can resolve label tokens against
            // the current data each time it needs them.
            var dialog = new BranchLabelEditorDialog(label, false) { Owner = Window.GetWindow(this), TokenContext = LabelTokenContextFor };

            // Every live edit or revert marks the sheet unsaved. The dialog's flag only says whether
            // it was a revert, so it never clears HasUnsavedChanges.
            dialog.LiveChanged += _ =>
            {
                if (_viewModel != null) _viewModel.HasUnsavedChanges = true;
            };
            dialog.Applied += () => RefreshCanvas();

            dialog.ShowDialog();

            // Deletion is only reported by the dialog; the label is removed after the dialog
            // closes, and the canvas is redrawn either way.
            if (dialog.WasDeleted) _viewModel?.DeleteBranchLabel(label);

            RefreshCanvas();
        }

        private ContextMenu CreateBranchLabelContextMenu(BranchLabel label)
        {
            ContextMenu menu = new ContextMenu();

            MenuItem editItem = new MenuItem { Header = "Edit..." };
            editItem.Click += (s, e) => ShowBranchLabelEditor(label);
            menu.Items.Add(editItem);
            // The stored style names are "Sleeve" and "Flag", while the menu text says "Hanging
            // Tag". Any style other than "Sleeve" is offered as convertible to a sleeve.
            MenuItem convertItem = new MenuItem { Header = label.LabelStyle == "Sleeve" ? "Convert to Hanging Tag" : "Convert to Sleeve" };
            convertItem.Click += (s, e) =>
            {
                label.LabelStyle = label.LabelStyle == "Sleeve" ? "Flag" : "Sleeve";
                // StyleId is cleared so the label no longer counts as carrying a library style
                // once its shape has changed.
                label.StyleId = null;
                // A label with a placed leader line keeps its position; one without a leader line,
                // or without an end point for it, is snapped back onto its bundle.
                if (!label.ShowLeaderLine || label.LeaderLineEndPoint == null)
                {
                    SnapSleeveToBundle(label, false);
                }
                if (_viewModel != null)
                {
                    _viewModel.HasUnsavedChanges = true;
                }
                RefreshCanvas();
            };
            menu.Items.Add(convertItem);

            // Applying a style copies it onto the label. A checked entry marks
            // the style the label already carries.
            ObservableCollection<BranchLabelStyle> styles =
                ConnectorLibraryService.Instance.BranchLabelStyles;
            // ReferenceEquals ticks an entry only when it is the same style instance that
            // CurrentOf returned, not merely an equal-looking copy.
            BranchLabelStyle? current = BranchLabelStyle.CurrentOf(label, styles);
            MenuItem applyItem = new MenuItem
            {
                Header = current == null ? "Apply Style" : $"Apply Style  ({current.Name})",
            };
            foreach (BranchLabelStyle style in styles)
            {
                BranchLabelStyle capturedStyle = style;
                MenuItem styleItem = new MenuItem { Header = style.Name, IsChecked = ReferenceEquals(style, current) };
                styleItem.Click += (s, e) =>
                {
                    // Applying a style can change the label's style, so it goes through the same
                    // snap rule and unsaved flag as the convert action.
                    capturedStyle.ApplyTo(label);
                    if (!label.ShowLeaderLine || label.LeaderLineEndPoint == null)
                    {
                        SnapSleeveToBundle(label, false);
                    }
                    if (_viewModel != null)
                    {
                        _viewModel.HasUnsavedChanges = true;
                    }
                    RefreshCanvas();
                };
                applyItem.Items.Add(styleItem);
            }
            // The separator is added only when at least one style entry exists, so an empty style
            // list does not open with a stray divider.
            if (applyItem.Items.Count > 0) applyItem.Items.Add(new Separator());
            MenuItem designerItem = new MenuItem { Header = "Label Designer..." };
            designerItem.Click += (s, e) =>
            {
                // Straight to the styles panel.
                var designer = new LabelsWindow("Styles")
                {
                    Owner = Window.GetWindow(this),
                };
                // The designer is modal, and the canvas redraws after it closes because styles
                // edited there may change how labels look.
                designer.ShowDialog();
                RefreshCanvas();
            };
            applyItem.Items.Add(designerItem);
            menu.Items.Add(applyItem);
            menu.Items.Add(new Separator());
            MenuItem rotateLeftItem = new MenuItem { Header = "Rotate Left 45°" };
            rotateLeftItem.Click += (s, e) =>
            {
                // Rotation is not wrapped, so repeated clicks go past ±360; three left turns from
                // 0 give -135.
                label.Rotation -= 45;
                _viewModel?.UpdateBranchLabel(label);
                // The redraw is queued on the dispatcher, so it runs after the click handling has
                // finished rather than inside it.
                Dispatcher.BeginInvoke((Action)RefreshCanvas);
            };
            menu.Items.Add(rotateLeftItem);
            MenuItem rotateRightItem = new MenuItem { Header = "Rotate Right 45°" };
            rotateRightItem.Click += (s, e) =>
            {
                label.Rotation += 45;
                _viewModel?.UpdateBranchLabel(label);
                Dispatcher.BeginInvoke((Action)RefreshCanvas);
            };
            menu.Items.Add(rotateRightItem);
            MenuItem resetRotationItem = new MenuItem { Header = "Reset Rotation" };
            resetRotationItem.Click += (s, e) =>
            {
                // Reset sets an absolute 0, whatever the accumulated rotation was.
                label.Rotation = 0;
                _viewModel?.UpdateBranchLabel(label);
                Dispatcher.BeginInvoke((Action)RefreshCanvas);
            };
            menu.Items.Add(resetRotationItem);
            menu.Items.Add(new Separator());
            MenuItem deleteItem = new MenuItem { Header = "Delete", Foreground = new SolidColorBrush(Colors.Red) };
            // Delete asks for no confirmation, and the redraw is deferred in the same way as the
            // rotation actions.
            deleteItem.Click += (s, e) => { _viewModel?.DeleteBranchLabel(label); Dispatcher.BeginInvoke((Action)RefreshCanvas); };
            menu.Items.Add(deleteItem);

            return menu;
        }

        private void Connector_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_currentTool == "Select" && sender is Canvas canvas && canvas.Tag is FormboardConnector connector)
            {
                // During a drag the press is still marked handled, but selection is left alone so
                // the drag is not disturbed.
                if (!_isDragging)
                {
                    _viewModel?.SelectConnector(connector);
                }
                e.Handled = true;
            }
        }

        private void Node_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_currentTool == "Select" && sender is Canvas canvas && canvas.Tag is BranchNode node)
            {
                if (!_isDragging)
                {
                    _viewModel?.SelectBranchNode(node);
                }
                e.Handled = true;
            }
        }

        private void Splice_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_currentTool == "Select" && sender is Canvas canvas && canvas.Tag is FormboardSplice splice)
            {
                if (!_isDragging)
                {
                    _viewModel?.SelectSplice(splice);
                }
                e.Handled = true;
            }
        }

        private void LooseEnd_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_currentTool == "Select" && sender is Canvas canvas && canvas.Tag is FormboardLooseEnd looseEnd)
            {
                if (!_isDragging)
                {
                    _viewModel?.SelectLooseEnd(looseEnd);
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Unlike the other item handlers, a segment press selects even while a drag is running,
        /// and only a Polyline sender tagged with a segment is handled.
        /// </summary>
        private void Segment_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_currentTool == "Select" && sender is Polyline polyline && polyline.Tag is Segment segment)
            {
                _viewModel?.SelectSegment(segment);
                e.Handled = true;
            }
        }

        private void Element_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender is FrameworkElement element)
            {
                // The hand cursor appears only under the Select tool, where a press on the element
                // has an effect.
                element.Cursor = _currentTool == "Select" ? Cursors.Hand : Cursors.Arrow;
            }
        }

        private void Element_MouseLeave(object sender, MouseEventArgs e)
        {
            if (sender is FrameworkElement element)
            {
                element.Cursor = Cursors.Arrow;
            }
        }

        private void Wire_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender is Shape shape)
            {
                shape.Cursor = _currentTool == "Select" ? Cursors.Hand : Cursors.Arrow;
                // A merged segment thickens by one unit over its own drawn width, e.g. a width of
                // 2.5 becomes 3.5; any other wire shape takes a fixed thickness of 3.
                if (shape.Tag is MergedWireSegmentTag mergedSeg)
                {
                    shape.StrokeThickness = SegmentLineWidth(mergedSeg.Segment) + 1.0;
                }
                else
                {
                    shape.StrokeThickness = 3;
                }
            }
        }

        private void Wire_MouseLeave(object sender, MouseEventArgs e)
        {
            if (sender is Shape shape)
            {
                shape.Cursor = Cursors.Arrow;
                // Merged segments return to their computed width. A plain wire returns to 3 if it
                // is the selected wire and 2 otherwise, so a hovered wire looks the same as a
                // selected one.
                if (shape.Tag is MergedWireSegmentTag mergedSeg)
                {
                    shape.StrokeThickness = SegmentLineWidth(mergedSeg.Segment);
                }
                else
                {
                    bool isSelected = shape.Tag is FormboardWire wire && _viewModel?.SelectedWire?.Id == wire.Id;
                    shape.StrokeThickness = isSelected ? 3 : 2;
                }
            }
        }

        private void Tool_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is RadioButton radioButton && radioButton.Tag is string tool)
            {
                // The tool name comes from the radio button's Tag. Any operation in progress is
                // then cancelled, so an operation begun under the old tool does not continue under
                // the new one.
                _currentTool = tool;
                CancelCurrentOperation();
            }
        }

        /// <summary>
        /// Any caller can read this, but only this class can set it.
        /// </summary>
        public bool HarnessOnlyRender { get; private set; }
    }
}
