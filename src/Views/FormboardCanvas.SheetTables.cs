/*
 * Creates, edits, copies and redraws sheet tables (both user-built layout tables and Bill of
 * Materials tables) that sit on the formboard as notes, and also holds the undo/redo buttons, zoom
 * controls and wire helpers for finding twist partners. A table comes from the editor dialog, the
 * Bill of Materials builder or the table clipboard. PlaceSheetTable then wraps it in a new note,
 * or ReplaceNoteTable swaps it into an existing one. In both paths the note's text and size come
 * from SheetTableNoteState, so they match what DrawSheetTableNote renders. Each change ends with
 * RefreshCanvas, which redraws the board from the view model.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Win32;
using IxdeLor.ViewModels;
using IxdeLor.Models;
using IxdeLor.Services;
using WpfPath = System.Windows.Shapes.Path;
using WpfRectangle = System.Windows.Shapes.Rectangle;
using WpfImage = System.Windows.Controls.Image;
using WpfCursors = System.Windows.Input.Cursors;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;

namespace IxdeLor.Views
{
    public partial class FormboardCanvas : UserControl
    {
        // === TABLE TOOL ===

        private (string text, IxdeLor.Models.Size2D size) SheetTableNoteState(IxdeLor.Models.SheetTable table)
        {
            // Field values are read once and used for both the layout and the plain text, so the
            // measured size and the stored text agree.
            var values = SheetTableFieldValues();
            var layout = IxdeLor.Services.SheetTableLayout.Compute(table, text => IxdeLor.Services.SheetTableFields.Resolve(text, values));
            // The note's Text is a plain rendering of the table with fields resolved, and its Size
            // is the layout's outer box; callers hand both to AddNote or ReplaceNoteTable
            // together.
            return (table.PlainText(text => IxdeLor.Services.SheetTableFields.Resolve(text, values)),
                new IxdeLor.Models.Size2D(layout.OuterWidth, layout.OuterHeight));
        }

        /// <summary>
        /// Passing null opens the editor for a new table, and passing a table opens it for editing.
        /// The result is null when the dialog is closed without confirming, and every caller treats
        /// null as "change nothing".
        /// </summary>
        private IxdeLor.Models.SheetTable ShowSheetTableEditor(IxdeLor.Models.SheetTable existing)
        {
            var dialog = new SheetTableEditorDialog(existing, SheetTableFieldValues()) { Owner = Window.GetWindow(this) };
            return dialog.ShowDialog() == true ? dialog.Table : null;
        }

        /// <summary>Starts placing a new layout table; it is put down with the next click.</summary>
        public void BeginInsertTable()
        {
            if (_viewModel == null) return;
            // On a released drawing the refusal is reported through ReleaseLockRefused and no
            // editor is opened.
            if (_releaseLocked) { ReleaseLockRefused?.Invoke(this, EventArgs.Empty); return; }

            // The editor is shown before the tool changes, so cancelling it leaves the current
            // tool and state untouched.
            var table = ShowSheetTableEditor(null);
            if (table == null) return;

            // The tool switches to Note and the finished table is held in _pendingSheetTable; the
            // indicator tells the user how to place it or cancel.
            SetTool("Note");
            _pendingSheetTable = table;
            ShowToolIndicator("Table — click to place it; Esc to cancel");
        }

        /// <summary>
        /// Unlike BeginInsertTable, this places the edited table straight at the given point, with
        /// no pending step.
        /// </summary>
        private void InsertSheetTableAt(System.Windows.Point position)
        {
            if (_viewModel == null) return;
            var table = ShowSheetTableEditor(null);
            if (table != null) PlaceSheetTable(position, table);
        }

        /// <summary>
        /// Builds the Bill of Materials table from the sheet, or from the sheet the table was copied from.
        /// </summary>
        private IxdeLor.Models.SheetTable BuildBomTable(IxdeLor.Models.SheetTable style = null)
        {
            var data = _viewModel?.Data;
            // With no view model or board data there is nothing to list, so null is returned.
            if (data == null) return null;

            // The project may be null when no ProjectSource is set or it yields nothing;
            // SourceSheet and SheetIdOf receive that null as is.
            var project = IxdeLor.Services.SheetTableFields.ProjectSource?.Invoke();
            // SourceSheet chooses which sheet the rows come from, using the style table's recorded
            // origin. The out flag "lost" is set when that origin can no longer be found; the user
            // is told, and null keeps the existing table as it was.
            var source = IxdeLor.Services.BomSheetTable.SourceSheet(project, style, data, out var lost);
            if (lost)
            {
                ThemedMessageBox.Show("The sheet this Bill of Materials was copied from is no longer in the project, so it cannot be listed again. The table is left as it is.",
                    "Bill of Materials Table", MessageBoxButton.OK, Window.GetWindow(this));
                return null;
            }

            // When a source sheet was found, its rows are listed from the project; otherwise they
            // come from this board's own data.
            var lines = source != null
                ? IxdeLor.Services.BomSheetTable.Lines(source, project)
                : IxdeLor.Services.BomSheetTable.Lines(data);
            // An empty list gives a message and null, so no empty table is ever placed or swapped
            // in.
            if (lines.Count == 0)
            {
                ThemedMessageBox.Show("This formboard has no connectors, splices, wires or labels to list yet.",
                    "Bill of Materials Table", MessageBoxButton.OK, Window.GetWindow(this));
                return null;
            }

            // Filter applies the style's choices (such as the categories turned off through
            // SetBomCategoryIncluded), and Build applies its look. Style is null for a brand-new
            // table. Columns are then fitted to the resolved text.
            var rendering = IxdeLor.Services.BomSheetTable.Build(
                IxdeLor.Services.BomSheetTable.Filter(lines, style), style);
            SheetTableVisual.AutoFitColumns(rendering, SheetTableFieldValues());
            return rendering;
        }

        /// <summary>Starts placing the Bill of Materials table of this formboard.</summary>
        public void BeginInsertBomTable()
        {
            if (_viewModel == null) return;
            // The same release-lock rule as BeginInsertTable applies.
            if (_releaseLocked) { ReleaseLockRefused?.Invoke(this, EventArgs.Empty); return; }

            // BuildBomTable has already shown a message when it returns null, so this just
            // returns.
            var table = BuildBomTable();
            if (table == null) return;

            SetTool("Note");
            _pendingSheetTable = table;
            ShowToolIndicator("Bill of Materials — click to place it; Esc to cancel");
        }

        /// <summary>Lists, or leaves out, one kind of item in a table, and redraws it from the sheet.</summary>
        private void SetBomCategoryIncluded(IxdeLor.Models.FormboardNote note, string category, bool included)
        {
            // The note keeps its current exclusions; the copy carries the new ones into the rebuilt table.
            if (!IxdeLor.Services.BomSheetTable.IsBom(note.Table)
                || IxdeLor.Services.BomSheetTable.Includes(note.Table, category) == included) return;

            // SetIncluded changes the note's own table. The earlier and new BomExclude values are
            // captured around that call, so they can be put on the right tables below.
            var before = note.Table.BomExclude;
            IxdeLor.Services.BomSheetTable.SetIncluded(note.Table, category, included);
            var after = note.Table.BomExclude;

            // The clone carries the new exclusions as the style for the rebuild. The note's table
            // gets its earlier value back, so if BuildBomTable returns null the note still shows
            // what it did before.
            var style = note.Table.Clone();
            note.Table.BomExclude = before;
            style.BomExclude = after;
            ApplyBomTable(note, style);
        }

        private void InsertBomTableAt(System.Windows.Point position)
        {
            // Places the Bill of Materials directly at the point, with no pending step.
            var table = BuildBomTable();
            if (table != null) PlaceSheetTable(position, table);
        }

        /// <summary>Lists the sheet's parts again, in the styling this table was last made with.</summary>
        private void UpdateBomTable(IxdeLor.Models.FormboardNote note)
        {
            // The table passed is its own style, so the rebuilt rows keep its look and exclusions;
            // tables that are not Bill of Materials are ignored.
            if (IxdeLor.Services.BomSheetTable.IsBom(note.Table)) ApplyBomTable(note, note.Table);
        }

        private void ApplyBomTable(IxdeLor.Models.FormboardNote note, IxdeLor.Models.SheetTable style)
        {
            if (_viewModel == null) return;
            // A null result (source sheet lost, or nothing to list) leaves the note untouched.
            var table = BuildBomTable(style);
            if (table == null) return;

            var state = SheetTableNoteState(table);
            // Text and size are recomputed for the new table so the note's stored state matches
            // the new row count.
            _viewModel.ReplaceNoteTable(note, table, state.text, state.size);
            RefreshCanvas();
        }

        /// <summary>
        /// This is the id of this board's sheet within the project; it tags copies and lets a paste
        /// tell which sheet it lands on.
        /// </summary>
        private Guid? CurrentSheetId() => IxdeLor.Services.BomSheetTable.SheetIdOf(IxdeLor.Services.SheetTableFields.ProjectSource?.Invoke(), _viewModel?.Data);

        /// <summary>
        /// The lost flag is discarded: callers only want a sheet name for the menu or its
        /// categories, and fall back when the result is null.
        /// </summary>
        private IxdeLor.Models.FormboardSheet BomSourceSheet(IxdeLor.Models.SheetTable table) =>
            IxdeLor.Services.BomSheetTable.SourceSheet(IxdeLor.Services.SheetTableFields.ProjectSource?.Invoke(), table, _viewModel?.Data, out _);

        private void CopySheetTable(IxdeLor.Models.FormboardNote note)
        {
            if (note.Table == null) return;
            // The sheet id and position travel with the table, so a later paste can be placed
            // where it was copied from.
            IxdeLor.Services.SheetTableClipboard.Set(note.Table, CurrentSheetId(), note.Position);
            _clipboardElement = null;
        }

        /// <summary>
        /// Pastes the copied table onto the current sheet, at the given point or where it was copied from.
        /// </summary>
        private bool PasteSheetTable(System.Windows.Point? at = null)
        {
            // False means there was nothing to paste, so the caller can handle the press another
            // way.
            if (_viewModel == null || !IxdeLor.Services.SheetTableClipboard.HasTable) return false;
            // On a released drawing the paste counts as handled (true) even though nothing is
            // placed.
            if (_releaseLocked) { ReleaseLockRefused?.Invoke(this, EventArgs.Empty); return true; }

            // ForPaste is given the current sheet id and yields the table plus the position it was
            // copied at. A null table is treated as nothing pasted.
            var table = IxdeLor.Services.SheetTableClipboard.ForPaste(CurrentSheetId(), out var positionOnSheet);
            if (table == null) return false;

            // An explicit point wins; otherwise the stored position is used, e.g. a table copied
            // at (120, 80) with no point is placed at the position ForPaste returns for it.
            PlaceSheetTable(at ?? new System.Windows.Point(positionOnSheet.X, positionOnSheet.Y), table);
            return true;
        }

        /// <summary>
        /// Puts a sheet table down where it was clicked, as a note, and selects it.
        /// </summary>
        private void PlaceSheetTable(System.Windows.Point position, IxdeLor.Models.SheetTable table)
        {
            if (_viewModel == null) return;

            var state = SheetTableNoteState(table);
            // A new table note gets fixed styling (white paper, dark grey border, black text,
            // square corners, no padding), whatever the defaults for plain notes are.
            var note = new IxdeLor.Models.FormboardNote
            {
                Table = table,
                Text = state.text,
                Size = state.size,
                Position = new IxdeLor.Models.Point2D(position.X, position.Y),
                BackgroundColor = "#FFFFFF",
                BorderColor = "#303030",
                TextColor = "#000000",
                CornerRadius = 0,
                Padding = 0
            };

            // "Add table" is the description passed to AddNote with the new note.
            _viewModel.AddNote(note, "Add table");
            // The selection is cleared first, so only the new table ends up selected.
            ClearMultiSelection();
            _selectedNotes.Add(note.Id);
            RefreshCanvas();
        }

        private void EditSheetTable(IxdeLor.Models.FormboardNote note)
        {
            if (_viewModel == null || note.Table == null) return;
            // The editor works from the note's current table; cancelling returns null and the note
            // is left as it was.
            var table = ShowSheetTableEditor(note.Table);
            if (table == null) return;

            var state = SheetTableNoteState(table);
            _viewModel.ReplaceNoteTable(note, table, state.text, state.size);
            RefreshCanvas();
        }

        /// <summary>Adds a deep copy of a note (plain or table), keeping its styling.</summary>
        private void DuplicateNote(IxdeLor.Models.FormboardNote note, double offset = 20)
        {
            if (_viewModel == null) return;

            // The new note copies the styling fields but not Id. A table is cloned, so editing the
            // copy does not change the original. The default offset of 20 moves a note at (100,
            // 50) to (120, 70).
            _viewModel.AddNote(new IxdeLor.Models.FormboardNote
            {
                Text = note.Text,
                Position = new IxdeLor.Models.Point2D(note.Position.X + offset, note.Position.Y + offset),
                Size = new IxdeLor.Models.Size2D(note.Size.Width, note.Size.Height),
                FontSize = note.FontSize,
                FontFamily = note.FontFamily,
                FontWeight = note.FontWeight,
                TextColor = note.TextColor,
                BackgroundColor = note.BackgroundColor,
                BorderStyle = note.BorderStyle,
                BorderColor = note.BorderColor,
                BorderWidth = note.BorderWidth,
                CornerRadius = note.CornerRadius,
                Padding = note.Padding,
                TextAlignment = note.TextAlignment,
                Opacity = note.Opacity,
                Rotation = note.Rotation,
                Table = note.Table?.Clone()
            }, note.Table != null ? "Duplicate table" : "Duplicate note");

            RefreshCanvas();
        }

        private void DrawSheetTableNote(IxdeLor.Models.FormboardNote note)
        {
            var table = note.Table;
            // SyncTwistCallout runs on the table before layout, so the layout measures the table
            // as that call leaves it.
            SyncTwistCallout(table);
            var values = SheetTableFieldValues();
            var layout = IxdeLor.Services.SheetTableLayout.Compute(table, text => IxdeLor.Services.SheetTableFields.Resolve(text, values));
            // The size is measured again on every draw and written back to the note, so changes in
            // resolved field text are reflected in the note's bounds.
            note.Size = new IxdeLor.Models.Size2D(layout.OuterWidth, layout.OuterHeight);

            var surface = SheetTableVisual.Build(table, layout, "FormboardAnnotationPaperBrush");
            surface.Opacity = note.Opacity;
            System.Windows.Controls.Canvas.SetLeft(surface, note.Position.X);
            System.Windows.Controls.Canvas.SetTop(surface, note.Position.Y);
            // Tag links the visual back to its note, and the shared note and hover handlers are
            // attached.
            surface.Tag = note;
            surface.MouseDown += Note_MouseDown;
            surface.MouseEnter += Element_MouseEnter;
            surface.MouseLeave += Element_MouseLeave;
            // The context menu is only built when first opened, from the note as it is then.
            AttachLazyContextMenu(surface, () => CreateSheetTableContextMenu(note));

            AnnotationsLayer.Children.Add(surface);
        }

        /// <summary>
        /// Right-click menu for a sheet table. Built when it is opened.
        /// </summary>
        private System.Windows.Controls.ContextMenu CreateSheetTableContextMenu(IxdeLor.Models.FormboardNote note)
        {
            var menu = new System.Windows.Controls.ContextMenu();
            // Alignment items come first, followed by the table-specific items.
            AppendAlignmentMenuItems(menu);

            if (IxdeLor.Services.BomSheetTable.IsBom(note.Table))
            {
                // The prominent action
                var update = new System.Windows.Controls.MenuItem
                {
                    Header = BomSourceSheet(note.Table) is { } source
                        ? $"Update Bill of Materials (from {source.Name})"
                        : "Update Bill of Materials",
                    FontWeight = FontWeights.SemiBold,
                    ToolTip = "List the parts on this formboard as they are now. The table keeps its look and position."
                };
                update.Click += (_, _) => UpdateBomTable(note);
                menu.Items.Add(update);

                var categories = new System.Windows.Controls.MenuItem
                {
                    Header = "Include in Bill of Materials",
                    ToolTip = "Untick a kind of item to leave it out of this table. The rows are listed again from the formboard."
                };
                // The category list follows the source sheet when one resolves; otherwise the
                // formboard's standard categories are used.
                var parts = BomSourceSheet(note.Table) is { } part
                    ? IxdeLor.Services.BomSheetTable.CategoriesOf(part)
                    : IxdeLor.Services.BomSheetTable.FormboardCategories;
                foreach (var (key, title) in parts)
                {
                    // StaysOpenOnClick lets several categories be toggled in one visit. Each
                    // toggle rebuilds the table at once.
                    var item = new System.Windows.Controls.MenuItem
                    {
                        Header = title,
                        IsCheckable = true,
                        IsChecked = IxdeLor.Services.BomSheetTable.Includes(note.Table, key),
                        StaysOpenOnClick = true
                    };
                    // For a checkable item, WPF has already flipped IsChecked by the time Click
                    // runs, so the new state is what gets passed.
                    item.Click += (_, _) => SetBomCategoryIncluded(note, key, item.IsChecked);
                    categories.Items.Add(item);
                }
                menu.Items.Add(categories);
            }

            var edit = new System.Windows.Controls.MenuItem
            {
                Header = "Edit Table...",
                FontWeight = IxdeLor.Services.BomSheetTable.IsBom(note.Table) ? FontWeights.Normal : FontWeights.SemiBold
            };
            edit.Click += (_, _) => EditSheetTable(note);
            menu.Items.Add(edit);

            var fit = new System.Windows.Controls.MenuItem { Header = "Fit Columns to Text" };
            fit.Click += (_, _) =>
            {
                if (_viewModel == null || note.Table == null) return;
                // Columns are fitted on a clone, and the clone replaces the table, so the note's
                // table is never changed in place.
                var fitted = note.Table.Clone();
                SheetTableVisual.AutoFitColumns(fitted, SheetTableFieldValues());
                var state = SheetTableNoteState(fitted);
                _viewModel.ReplaceNoteTable(note, fitted, state.text, state.size);
                RefreshCanvas();
            };
            menu.Items.Add(fit);

            var saveTemplate = new System.Windows.Controls.MenuItem { Header = "Save as Template..." };
            saveTemplate.Click += (_, _) =>
            {
                if (note.Table == null) return;
                var dialog = new InputDialog("Save as Template", "Template name:", note.Table.Name) { Owner = Window.GetWindow(this) };
                // A cancelled dialog or a blank name saves nothing.
                if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.InputText)) return;

                var template = note.Table.Clone();
                // The template gets the trimmed name; the note's own table keeps its name.
                template.Name = dialog.InputText.Trim();
                try
                {
                    IxdeLor.Services.SheetTableTemplateStore.Save(template);
                }
                catch (Exception ex)
                {
                    // A failed save is only logged; the user sees no message.
                    IxdeLor.Services.LogService.Error("FormboardCanvas", "Could not save table template", ex);
                }
            };
            menu.Items.Add(saveTemplate);

            menu.Items.Add(new Separator());

            var copy = new System.Windows.Controls.MenuItem
            {
                Header = "Copy",
                InputGestureText = "Ctrl+C",
                ToolTip = "Copy this table. Paste it on this sheet or any other sheet of the project."
            };
            copy.Click += (_, _) => CopySheetTable(note);
            menu.Items.Add(copy);

            var cut = new System.Windows.Controls.MenuItem
            {
                Header = "Cut",
                InputGestureText = "Ctrl+X",
                ToolTip = "Take this table off the sheet, ready to paste on another one."
            };
            cut.Click += (_, _) =>
            {
                // Cut is a copy followed by the same steps as Delete. The id is dropped from the
                // selection before the note is deleted.
                CopySheetTable(note);
                _selectedNotes.Remove(note.Id);
                _viewModel?.DeleteNote(note);
                RefreshCanvas();
            };
            menu.Items.Add(cut);

            var duplicate = new System.Windows.Controls.MenuItem { Header = "Duplicate" };
            duplicate.Click += (_, _) => DuplicateNote(note);
            menu.Items.Add(duplicate);

            var delete = new System.Windows.Controls.MenuItem
            {
                Header = "Delete",
                Foreground = Brushes.DarkRed
            };
            delete.Click += (_, _) =>
            {
                _selectedNotes.Remove(note.Id);
                _viewModel?.DeleteNote(note);
                RefreshCanvas();
            };
            menu.Items.Add(delete);

            return menu;
        }

        /// <summary>
        /// Pressing a table selects it. Returns true when the press was handled here
        /// (opening the editor), false otherwise.
        /// </summary>
        private bool SelectSheetTableOnPress(IxdeLor.Models.FormboardNote note, MouseButtonEventArgs e)
        {
            // A double-click returns true so the caller stops handling the press after opening the
            // editor.
            if (e.ClickCount == 2) // A double-click edits the table
            {
                EditSheetTable(note);
                return true;
            }

            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control) // Ctrl-click adds to the selection
            {
                // Remove returns false when the id was not selected, so a Ctrl-click toggles the
                // table in or out of the selection.
                if (!_selectedNotes.Remove(note.Id))
                    _selectedNotes.Add(note.Id);
            }
            else if (!_selectedNotes.Contains(note.Id) || TotalMultiSelectionCount <= 1) // A plain press selects just this one
            {
                // A press on a table that is already part of a larger selection leaves that
                // selection as it is; otherwise only this table stays selected.
                ClearMultiSelection();
                _selectedNotes.Add(note.Id);
            }
            return false;
        }

        /// <summary>
        /// Centers position (in image/sheet coordinates) on the view, at the current zoom level.
        /// </summary>
        public void CenterOnPosition(Point2D position)
        {
            var viewWidth = CanvasContainer.ActualWidth;
            var viewHeight = CanvasContainer.ActualHeight;
            // Until the container has a size, no pan can be computed, so nothing is changed.
            if (viewWidth <= 0 || viewHeight <= 0) return;

            // Example: an 800 by 600 view at zoom 2 with position (100, 50) gives a pan of (200,
            // 200). The point then lands at 100·2+200 = 400 and 50·2+200 = 300, the middle of the
            // view.
            PanTransform.X = (viewWidth / 2) - (position.X * _zoom);
            PanTransform.Y = (viewHeight / 2) - (position.Y * _zoom);
        }

        private void EditTableFooter(ConnectionTable table)
        {
            if (_viewModel == null) return;
            var current = IxdeLor.Services.ConnectionTablePresentation.Read(_viewModel.Data, table);
            // The dialog starts from the current footer and checks each designator through
            // ValidateDesignator against the board data before accepting it.
            var dialog = new ConnectionTableFooterDialog(
                current,
                value => IxdeLor.Services.ConnectionTablePresentation.ValidateDesignator(_viewModel.Data, table, value))
            { Owner = Window.GetWindow(this) };
            // Only a confirmed dialog changes anything.
            if (dialog.ShowDialog() == true) ApplyTableFooter(table, dialog.Footer);
        }

        private void ApplyTableFooter(ConnectionTable table, IxdeLor.Services.ConnectionTableFooter after)
        {
            if (_viewModel == null) return;
            var before = IxdeLor.Services.ConnectionTablePresentation.Read(_viewModel.Data, table);
            // An unchanged footer applies nothing and records no undo step.
            if (before == after) return;
            var node = _viewModel.Data.Nodes.FirstOrDefault(candidate => candidate.ConnectionTableId == table.Id);
            // The node's PartNumberOverride is recorded before the footer is set, so undo can put
            // it back.
            var oldOverride = node?.PartNumberOverride;
            SetTableFooter(table, after, false);
            // Each callback looks the node up again by ConnectionTableId when it runs, instead of
            // keeping the one found now. Undo restores the old footer and override; redo reapplies
            // the new footer and clears the override to null. Both callbacks update LastModified
            // and redraw.
            _viewModel.UndoManager.RegisterAction(new IxdeLor.Services.UndoAction
            { Type = IxdeLor.Services.UndoActionType.UpdateConnection, Description = "Edit table footer", UndoCallback = () => { var target = _viewModel.Data.Nodes.FirstOrDefault(candidate => candidate.ConnectionTableId == table.Id); SetTableFooter(table, before, true); if (target != null) target.PartNumberOverride = oldOverride; _viewModel.Data.LastModified = DateTime.UtcNow; RefreshCanvas(); }, RedoCallback = () => { var target = _viewModel.Data.Nodes.FirstOrDefault(candidate => candidate.ConnectionTableId == table.Id); SetTableFooter(table, after, true); if (target != null) target.PartNumberOverride = null; _viewModel.Data.LastModified = DateTime.UtcNow; RefreshCanvas(); } });
        }

        private void Undo_Click(object sender, RoutedEventArgs e)
        {
            var drawsBefore = FullDrawCount;
            // Through the main view model, as Edit > Undo: it honours a released drawing's lock and
            // tells the workbench of the change. The host window first, then the application main
            // window (a floated or detached canvas); the board undone is this canvas's own.
            var main = Window.GetWindow(this) as MainWindow ?? Application.Current?.MainWindow as MainWindow;
            // The second argument is false here for undo; Redo_Click passes true.
            if (_viewModel != null) (main?.DataContext as MainViewModel)?.UndoFormboard(_viewModel, false);
            // The change notice redraws the board after the whole undo; redraw here only if it
            // did not.
            if (FullDrawCount == drawsBefore) RefreshCanvas();
        }

        private void Redo_Click(object sender, RoutedEventArgs e)
        {
            var drawsBefore = FullDrawCount;
            var main = Window.GetWindow(this) as MainWindow ?? Application.Current?.MainWindow as MainWindow;
            if (_viewModel != null) (main?.DataContext as MainViewModel)?.UndoFormboard(_viewModel, true);
            // Same rule as Undo_Click.
            if (FullDrawCount == drawsBefore) RefreshCanvas();
        }

        // === Zoom Controls ===

        private void ZoomIn_Click(object sender, RoutedEventArgs e)
        {
            var center = new System.Windows.Point(DrawingCanvas.ActualWidth / 2, DrawingCanvas.ActualHeight / 2);
            // Each step multiplies or divides by 1.25 within MinZoom and MaxZoom, e.g. 1.0 → 1.25
            // → 1.5625 going in, and 1.0 → 0.8 going out, keeping the canvas centre fixed.
            var newZoom = Math.Clamp(_zoom * 1.25, MinZoom, MaxZoom);
            ApplyZoom(newZoom, center);
        }

        private void ZoomOut_Click(object sender, RoutedEventArgs e)
        {
            var center = new System.Windows.Point(DrawingCanvas.ActualWidth / 2, DrawingCanvas.ActualHeight / 2);
            var newZoom = Math.Clamp(_zoom / 1.25, MinZoom, MaxZoom);
            ApplyZoom(newZoom, center);
        }

        private void ZoomReset_Click(object sender, RoutedEventArgs e)
        {
            // Reset does not go through ApplyZoom: it sets scale 1 and pan 0, so the view returns
            // to the canvas origin rather than staying centred.
            _zoom = 1.0;
            ZoomTransform.ScaleX = 1.0;
            ZoomTransform.ScaleY = 1.0;
            PanTransform.X = 0;
            PanTransform.Y = 0;
            ZoomDisplay.Text = "100%";
        }

        /// <summary>Zooms to newZoom, keeping center (in canvas coordinates) where it is on screen.</summary>
        private void ApplyZoom(double newZoom, System.Windows.Point center)
        {
            // Changes under 0.001 are skipped, e.g. a zoom button pressed at a clamp limit, where
            // the clamped value equals the current zoom.
            if (Math.Abs(newZoom - _zoom) < 0.001) return;

            // The screen point under center is found with the old scale and pan, and the new pan
            // keeps it there. Example: center (400, 300), scale 1, pan 0 gives screen (400, 300);
            // at 1.25 the pan becomes (400−500, 300−375) = (−100, −75).
            var screenX = center.X * ZoomTransform.ScaleX + PanTransform.X;
            var screenY = center.Y * ZoomTransform.ScaleY + PanTransform.Y;

            _zoom = newZoom;
            ZoomTransform.ScaleX = _zoom;
            ZoomTransform.ScaleY = _zoom;
            PanTransform.X = screenX - center.X * _zoom;
            PanTransform.Y = screenY - center.Y * _zoom;
            // The percentage is rounded to a whole number, e.g. 1.5625 shows "156%".
            ZoomDisplay.Text = $"{_zoom * 100:F0}%";
        }

        // === Helpers ===

        /// <summary>What one end of a wire is attached to: a loose end, a splice or a node.</summary>
        private static Guid? EndOwner(IxdeLor.Models.FormboardWire wire, bool start)
        {
            // A loose end is checked first, then a splice, then a node; null means that end has
            // none of these.
            if (start)
                return wire.StartLooseEnd?.Id ?? wire.StartSplice?.Id ?? wire.StartNode?.Id;
            return wire.EndLooseEnd?.Id ?? wire.EndSplice?.Id ?? wire.EndNode?.Id;
        }

        /// <summary>
        /// The wires that share an end with this one and are not twisted yet, in wire number order.
        /// </summary>
        private List<IxdeLor.Models.FormboardWire> TwistPartners(IxdeLor.Models.FormboardWire wire)
        {
            if (_viewModel == null) return new List<IxdeLor.Models.FormboardWire>();

            // Null owners are dropped, so two wires that both have a free end never match on that
            // end.
            var owners = new[] { EndOwner(wire, true), EndOwner(wire, false) }
                .Where(id => id.HasValue)
                .ToHashSet();

            // A partner must be a different wire, not already in a twisted pair, and share at
            // least one end owner with this wire.
            return _viewModel.Wires
                .Where(other => other.Id != wire.Id
                    && _viewModel.TwistedPairOf(other.Id) == null
                    && (owners.Contains(EndOwner(other, true)) || owners.Contains(EndOwner(other, false))))
                .OrderBy(other => int.TryParse(other.WireId, out var number) ? number : int.MaxValue)
                .ThenBy(other => other.WireId, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }
}
