using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using IxdeLor.Models;
using IxdeLor.ViewModels;
using shapes = System.Windows.Shapes;
using MenuItem = System.Windows.Controls.MenuItem;

namespace IxdeLor.Views;

public partial class FormboardCanvas : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Register an undo action for repositioning — called after a drag ends.
    /// </summary>
    private void RegisterMoveUndo(object data, IxdeLor.Models.Point2D oldPos,
        bool tableRides = false, System.Collections.Generic.List<IxdeLor.Services.UndoAction>? riders = null)
    {
        if (_viewModel == null) return;
        // A table's new position is resolved through its owner's anchor and offset rather than
        // read from the table, so it matches what GetTableCenter will restore.
        var (type, id, newPos, desc) = data switch
        {
            IxdeLor.Models.FormboardNode n => (IxdeLor.Services.UndoActionType.MoveNode, n.Id, n.Position, "Move " + n.Designator),
            IxdeLor.Models.FormboardSplice sp => (IxdeLor.Services.UndoActionType.MoveSplice, sp.Id, sp.Position, "Move " + sp.Designator),
            IxdeLor.Models.FormboardLooseEnd le => (IxdeLor.Services.UndoActionType.MoveLooseEnd, le.Id, le.Position, "Move " + le.Designator),
            IxdeLor.Models.BranchNode bn => (IxdeLor.Services.UndoActionType.MoveBranch, bn.Id, bn.Position, "Move branch node"),
            IxdeLor.Models.FormboardAnnotation a => (IxdeLor.Services.UndoActionType.MoveAnnotation, a.Id, a.Position, "Move annotation"),
            IxdeLor.Models.FormboardImage im => (IxdeLor.Services.UndoActionType.MoveImage, im.Id, im.Position, "Move image"),
            IxdeLor.Models.FormboardNote nt => (IxdeLor.Services.UndoActionType.MoveNote, nt.Id, nt.Position, "Move note"),
            IxdeLor.Models.BranchLabel bl => (IxdeLor.Services.UndoActionType.MoveBranchLabel, bl.Id, bl.Position, "Move label"),
            IxdeLor.Models.ConnectionTable ct => (IxdeLor.Services.UndoActionType.MoveTable, ct.Id, GetTableCenter(ct), "Move table"),
            _ => (IxdeLor.Services.UndoActionType.MoveNode, Guid.Empty, oldPos, "")
        };
        // Types without a case map to Guid.Empty and leave the undo history untouched.
        if (id == Guid.Empty) return;

        // A move counts only if either axis shifts by at least 0.5 canvas units, so old (10, 10)
        // and new (10.3, 10.4) register nothing, while new (10.5, 10) does.
        bool moved = Math.Abs(oldPos.X - newPos.X) >= 0.5 || Math.Abs(oldPos.Y - newPos.Y) >= 0.5;

        // No table riders — single-entry path. A move that produced no
        // change registers nothing, so snapping back to the start cell never
        // leaves a phantom undo action behind.
        if (riders == null || riders.Count == 0)
        {
            if (moved) _viewModel.UndoManager.RegisterMove(type, id, oldPos, newPos, desc, tableRides);
            return;
        }

        // Body drag with dependent tables: the element and every riding table
        // undo as ONE unit — one Ctrl+Z puts them all back.
        var batch = _viewModel.UndoManager.BeginBatch();
        // In the batch path the element entry is skipped when it did not move, but the riders are
        // still added and committed, so a drag that only shifted tables remains undoable.
        if (moved)
            batch.Add(new IxdeLor.Services.UndoAction
            {
                Type = type,
                Description = desc,
                Snapshot = new IxdeLor.Services.UndoSnapshot
                {
                    ElementId = id,
                    OldPosition = oldPos,
                    NewPosition = newPos,
                    TableRides = tableRides
                }
            });
        foreach (var rider in riders) batch.Add(rider);
        // The batch takes the dragged element's description, so the combined entry reads as a
        // single move.
        batch.Commit(desc);
    }

    /// <summary>Canvas position of a table's corner: derived from the
    /// anchor of its owning node or splice when it has one, otherwise the
    /// table's own position.</summary>
    private Point2D GetTableCenter(ConnectionTable t)
    {
        // A node owner is checked before a splice owner; if both claim the table id, the node's
        // offset wins.
        var node = _viewModel?.Nodes.FirstOrDefault(n => AutoTableId(n.Id) == t.Id);
        if (node != null)
        {
            var anchor = GetTableAnchor(node);
            // TableOffset is the corner-to-corner vector, so the resolved
            // table position IS the corner the user chose.
            return new Point2D(anchor.X + node.TableOffset.Width, anchor.Y + node.TableOffset.Height);
        }
        var s = _viewModel?.Splices.FirstOrDefault(x => AutoTableId(x.Id) == t.Id);
        // Splice tables measure their offset from the splice position directly, with no
        // image-layout anchor.
        if (s != null) return new Point2D(s.Position.X + s.TableOffset.Width, s.Position.Y + s.TableOffset.Height);
        // Manual / LOOSE tables keep an independent position (no pill anchor).
        return t.Position;
    }

    /// <summary>Canvas position of a node's table attachment pin, derived
    /// from the node's image layout (honouring horizontal flip) without
    /// mutating the node.</summary>
    private Point2D GetTableAnchor(FormboardNode node)
    {
        ResolveNodeImageSource(node, out var source, out var tableAnchor, out var preferredAnchor);
        var box = IxdeLor.Services.HarnessNodeGeometry.DisplayBox(
            node, IxdeLor.Services.HarnessNodeGeometry.AspectOf(source), preferredAnchor);
        double width = box.Item1;
        double height = box.Item2;
        // A horizontal flip mirrors the anchor fraction: 0.2 becomes 0.8, and with a 100-wide box
        // the pin lands (0.5 - 0.8) * 100 = -30 from the node position.
        double x = node.GetFlippedH() ? 1.0 - tableAnchor.X : tableAnchor.X;
        return new Point2D(
            node.Position.X + (0.5 - x) * width,
            node.Position.Y + (0.5 - tableAnchor.Y) * height);
    }

    /// <summary>Places a dependent table's CORNER at the given position,
    /// updating the owning node's or splice's table offset so the table
    /// stays attached to its anchor.</summary>
    private void SetTableCenter(ConnectionTable table, Point2D center)
    {
        // A node-bound table: its corner becomes the anchor's new position.
        var node = _viewModel?.Nodes.FirstOrDefault(n => AutoTableId(n.Id) == table.Id);
        // Both owners are looked up before branching; the node branch takes precedence, matching
        // GetTableCenter.
        var splice = _viewModel?.Splices.FirstOrDefault(s => AutoTableId(s.Id) == table.Id);
        if (node != null)
        {
            var anchor = GetTableAnchor(node);
            // Offset is corner minus anchor, so GetTableCenter returns this same corner: anchor
            // (100, 50) and corner (130, 20) store offset (30, -30).
            node.TableOffset = new Size2D(center.X - anchor.X, center.Y - anchor.Y);
        }
        else if (splice != null)
        {
            // Splice table: the offset is measured from the splice position.
            splice.TableOffset = new Size2D(center.X - splice.Position.X, center.Y - splice.Position.Y);
        }
        // Always written, because tables with no owner keep only this position, and owned tables
        // keep it in step with the offset.
        table.Position = center; // table pos = corner
    }

    // ---- Icon + section-header helpers (Figma / v0 polish) ----

    /// <summary>Glyph-only icon for the leading column of a context-menu item.
    /// Uses the same Segoe Fluent Icons font as the toolbar so glyphs match.</summary>
    private static TextBlock MenuIcon(string glyph, Brush? foreground = null)
    {
        return new CanvasText
        {
            Text = glyph,
            // Segoe Fluent Icons is the Windows 11 set, Segoe MDL2 Assets is
            // its predecessor on Windows 10.
            FontFamily = FontCache.Get("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 14,
            Foreground = foreground ?? (Brush)Application.Current.FindResource("TextSecondary"),
            VerticalAlignment = VerticalAlignment.Center,
            Width = 20,
            TextAlignment = TextAlignment.Center
        };
    }

    /// <summary>Non-interactive section divider used inside the right-click
    /// context menu. Matches the Figma-style "ROUTE / ELEMENTS / DIRECTION"
    /// header pattern: uppercase, tertiary colour, semibold, small font.</summary>
    private static MenuItem MenuSectionHeader(string text)
    {
        // Disabled and not hit-testable, so the header neither highlights nor closes the menu when
        // clicked.
        return new MenuItem
        {
            Header = new CanvasText
            {
                Text = text,
                FontSize = 9,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = (Brush)Application.Current.FindResource("TextTertiary")
            },
            IsEnabled = false,
            Padding = new Thickness(10, 6, 10, 2),
            IsHitTestVisible = false
        };
    }

    private void ShowCanvasContextMenu(Point position)
    {
        var menu = new ContextMenu();
        // Captured once; the menu reflects the selection at the moment it opened.
        int multiCount = TotalMultiSelectionCount;
        // Alignment items, when present, sit above everything else in the menu.
        AppendAlignmentMenuItems(menu);

        // ---- Select All ----
        var selectAllCm = new MenuItem { Header = "Select All", Icon = MenuIcon("\uE8B3"), InputGestureText = "Ctrl+A" };
        selectAllCm.Click += (_, _) => SelectAllElements();
        menu.Items.Add(selectAllCm);

        // ---- Clear Connection Highlights (if any are active) ----
        if (HasConnectionHighlights)
        {
            var clearMi = new MenuItem { Header = "Clear Highlights", InputGestureText = "Esc" };
            clearMi.Click += (_, _) => ClearConnectionHighlights();
            menu.Items.Add(clearMi);
        }

        // ---- Deselect All (if selection active) ----
        if (multiCount > 0)
        {
            var deselectCm = new MenuItem { Header = "Deselect All", Icon = MenuIcon("\uE8E6") };
            deselectCm.Click += (_, _) => { ClearMultiSelection(); RefreshCanvas(); };
            menu.Items.Add(deselectCm);
        }

        menu.Items.Add(new Separator());

        // ---------------- ADD section ----------------
        menu.Items.Add(MenuSectionHeader("ADD"));

        var branchLabelMi = new MenuItem { Header = "Branch Label", Icon = MenuIcon("\uE8AC") };
        // Every placement handler uses the right-click point captured here, not wherever the
        // pointer is when the item is chosen.
        branchLabelMi.Click += (_, _) => PlaceBranchLabel(position);
        menu.Items.Add(branchLabelMi);

        var textMi = new MenuItem { Header = "Text Annotation", Icon = MenuIcon("\uE8D2") };
        textMi.Click += (_, _) => PlaceTextAnnotation(position);
        menu.Items.Add(textMi);

        var noteMi = new MenuItem { Header = "Note", Icon = MenuIcon("\uE70B") };
        noteMi.Click += (_, _) => PlaceNoteAnnotation(position);
        menu.Items.Add(noteMi);

        var insertTable = new MenuItem { Header = "Table...", Icon = MenuIcon("\uE80A") };
        insertTable.Click += (_, _) => InsertSheetTableAt(position);
        menu.Items.Add(insertTable);
        var bomItem = new MenuItem { Header = "Bill of Materials Table", Icon = MenuIcon("\uE9D5") };
        bomItem.Click += (_, _) => InsertBomTableAt(position);
        menu.Items.Add(bomItem);

        if (IxdeLor.Services.SheetTableClipboard.HasTable)
        {
            var pasteTable = new MenuItem { Header = "Paste Table", InputGestureText = "Ctrl+V", Icon = MenuIcon("\uE77F") };
            pasteTable.Click += (_, _) => PasteSheetTable(position);
            menu.Items.Add(pasteTable);
        }

        var imageMi = new MenuItem { Header = "Image...", Icon = MenuIcon("\uEB9F") };
        imageMi.Click += (_, _) =>
        {
            // The point is stored before raising the event so the library handler can place the
            // chosen image where the menu was opened.
            _pendingLibraryPlacePoint = position;
            ImageLibraryRequested?.Invoke(this, EventArgs.Empty);
        };
        menu.Items.Add(imageMi);

        var spliceMi = new MenuItem { Header = "Splice...", Icon = MenuIcon("\uE71B") };
        spliceMi.Click += (_, _) =>
        {
            var dlg = new SpliceWizardDialog { Owner = Window.GetWindow(this) };
            // A cancelled dialog or missing view model adds nothing and skips the refresh.
            if (dlg.ShowDialog() == true && _viewModel != null)
            {
                _viewModel.AddSpliceCommand.Execute(new Point2D(position.X, position.Y));
                // The last splice is taken as the one just added; the count check keeps an empty
                // collection from throwing.
                if (_viewModel.Splices.Count > 0)
                {
                    var added = _viewModel.Splices[^1];
                    added.Type = dlg.SelectedType;
                    // An empty notes field leaves the splice function as the command set it.
                    if (!string.IsNullOrEmpty(dlg.Notes)) added.SpliceFunction = dlg.Notes;
                }
                RefreshCanvas();
            }
        };
        menu.Items.Add(spliceMi);

        var looseMi = new MenuItem { Header = "Loose End (Pigtail)...", Icon = MenuIcon("\uE945") };
        looseMi.Click += (_, _) =>
        {
            // With no view model nothing is added, but the canvas is still refreshed.
            _viewModel?.AddLooseEndCommand.Execute(new Point2D(position.X, position.Y));
            RefreshCanvas();
        };
        menu.Items.Add(looseMi);

        menu.Items.Add(new Separator());

        // ---------------- VIEW section ----------------
        menu.Items.Add(MenuSectionHeader("VIEW"));

        // Only offered when there is a previous view to return to.
        if (_zoomHistory.Count > 0)
        {
            var zoomOut = new MenuItem { Header = "Zoom Out (Previous View)" };
            zoomOut.Click += (_, _) => PopZoomHistory();
            menu.Items.Add(zoomOut);
        }

        var fitMi = new MenuItem { Header = "Fit to View", Icon = MenuIcon("\uE9A6") };
        fitMi.Click += (_, _) => ZoomToFit();
        menu.Items.Add(fitMi);

        var resetMi = new MenuItem { Header = "Reset Zoom (100%)", Icon = MenuIcon("\uE71E") };
        resetMi.Click += (_, _) => ResetView();
        menu.Items.Add(resetMi);

        menu.Items.Add(new Separator());

        var settingsMi = new MenuItem { Header = "Sheet & Formboard Settings...", Icon = MenuIcon("\uE7B8") };
        settingsMi.Click += (_, _) => SheetPropertiesRequested?.Invoke(this, EventArgs.Empty);
        menu.Items.Add(settingsMi);

        menu.IsOpen = true;
    }

    /// <summary>
    /// Select all canvas elements (Ctrl+A).
    /// </summary>
    public void SelectAllElements()
    {
        if (_viewModel == null) return;

        // Ids are added to the existing selection sets without clearing them first.
        foreach (var n in _viewModel.Nodes) _selectedNodes.Add(n.Id);
        foreach (var s in _viewModel.Splices) _selectedSplices.Add(s.Id);
        foreach (var bn in _viewModel.BranchNodes) _selectedBranchNodes.Add(bn.Id);
        foreach (var le in _viewModel.LooseEnds) _selectedLooseEnds.Add(le.Id);
        foreach (var a in _viewModel.Annotations) _selectedAnnotations.Add(a.Id);
        foreach (var img in _viewModel.Images) _selectedImages.Add(img.Id);
        foreach (var nt in _viewModel.Notes) _selectedNotes.Add(nt.Id);
        foreach (var arr in _viewModel.Arrows) _selectedArrows.Add(arr.Id);
        // Shapes that are print pages are never selected.
        foreach (var sh in _viewModel.Shapes)
            if (!Services.PrintPages.IsPage(sh)) _selectedShapes.Add(sh.Id);
        foreach (var dim in _viewModel.Dimensions) _selectedDimensions.Add(dim.Id);

        RefreshCanvas();
    }
}
