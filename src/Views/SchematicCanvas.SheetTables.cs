using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using IxdeLor.Models;
using IxdeLor.Services;
using IxdeLor.ViewModels;

namespace IxdeLor.Views;

public partial class SchematicCanvas : UserControl
{
    /// <summary>While the sheet is locked (released, or showing the original drawing), every key but Esc is blocked.</summary>
    private bool ReleaseLockBlocksKey(KeyEventArgs e)
    {
        // Showing the original drawing locks keys the same way a release does. Esc stays free so a
        // pending placement can still be cancelled.
        return (_releaseLocked || (_viewModel?.Data.ZukenDrawing?.ShowOriginal ?? false)) && e.Key != Key.Escape;
    }

    /// <summary>
    /// While the sheet is locked, any tool but Select is refused: the tool is set back to Select and the refusal is raised.
    /// </summary>
    private bool RefuseToolForReleaseLock(ref string tool)
    {
        // This refuses only when locked and the tool is not Select. The caller's tool is
        // overwritten through the ref.
        if (!_releaseLocked || tool == "Select")
        {
            return false;
        }
        tool = "Select";
        ReleaseLockRefused?.Invoke(this, EventArgs.Empty);
        return true;
    }

    private void DrawReleaseWatermark(FormboardSheet sheet)
    {
        UIElement? band = ReleaseMarkVisuals.Watermark(sheet, DrawingCanvas.Width, DrawingCanvas.Height, false);
        // Nothing is added when no watermark is returned for this sheet.
        if (band != null)
        {
            TitleBlockLayer.Children.Add(band);
        }
    }

    private void DrawReleaseStamp(FormboardSheet sheet, double tbX, double tbY, double tbWidth)
    {
        UIElement? band = ReleaseMarkVisuals.Stamp(sheet, tbX, tbY, tbWidth);
        if (band != null)
        {
            TitleBlockLayer.Children.Add(band);
        }
    }

    // ── Sheet tables: the Table tool, the pasteable and templated table behind the ruled rectangle ──

    /// <summary>One value per <see cref="SheetTableFields"/> key, looked up where the sheet says them.</summary>
    private IReadOnlyDictionary<string, string> SheetTableFieldValues() => SheetTableFields.ForData(_viewModel?.Data);

    /// <summary>Shows the table editor and returns the edited table, or null when it is cancelled.</summary>
    private SheetTable? ShowSheetTableEditor(SheetTable? existing)
    {
        var editor = new SheetTableEditorDialog(existing, SheetTableFieldValues()) { Owner = Window.GetWindow(this) };
        return editor.ShowDialog() == true ? editor.Table : null;
    }

    /// <summary>The rectangle that carries a table: the same outer bounds <see cref="SheetTableVisual"/> draws, so nothing moves underneath where the user clicked.</summary>
    private void ApplySheetTable(TextAnnotation annotation, SheetTable table)
    {
        var values = SheetTableFieldValues();
        // Field placeholders are resolved against the sheet's current values, so the stored size
        // and plain text match what is drawn.
        var layout = SheetTableLayout.Compute(table, text => SheetTableFields.Resolve(text, values));
        annotation.Table = table;
        annotation.Text = table.PlainText(text => SheetTableFields.Resolve(text, values));
        annotation.Size = new Size2D(layout.OuterWidth, layout.OuterHeight);
    }

    private TextAnnotation NewSheetTableAnnotation(SheetTable table)
    {
        // No padding, radius, rotation, border or fill, so the annotation's rectangle is exactly
        // the table's outer bounds.
        var annotation = new TextAnnotation
        {
            Padding = 0,
            CornerRadius = 0,
            Rotation = 0,
            BorderStyle = BorderStyle.None,
            BackgroundColor = "#00000000",
        };
        ApplySheetTable(annotation, table);
        return annotation;
    }

    /// <summary>
    /// Starts the Table tool: the table is set up in the editor first, then the cursor becomes the crosshair and the next click places the table.
    /// </summary>
    public void BeginInsertTable()
    {
        if (_viewModel == null) return;
        if (_releaseLocked)
        {
            ReleaseLockRefused?.Invoke(this, EventArgs.Empty);
            return;
        }
        // The editor comes before the tool switch, so cancelling it leaves the current tool and
        // cursor untouched.
        var table = ShowSheetTableEditor(null);
        if (table == null) return;

        SetTool("Text");
        _pendingTextAnnotation = NewSheetTableAnnotation(table);
        Cursor = Cursors.Cross;
        ShowToolIndicator("Table — click to place it; Esc to cancel");
    }

    // ── Bill of Materials tables: the same table object, listed from the sheet ──

    /// <summary>
    /// The Bill of Materials table listed from the sheet, filtered and styled by <paramref name="style"/> when given,
    /// or null when the drawing has nothing to list or the sheet it was copied from is gone.
    /// </summary>
    private SheetTable? BuildBomTable(SheetTable? style = null)
    {
        var data = _viewModel?.Data;
        if (data == null) return null;
        // listed off the drawing the table was copied from when that sheet is still in the project, otherwise off this one
        var project = SheetTableFields.ProjectSource?.Invoke();
        // When the copied-from sheet is missing, this stops with a message rather than listing the
        // wrong sheet.
        var source = BomSheetTable.SourceSheet(project, style, data, out bool sourceMissing);
        if (sourceMissing)
        {
            ThemedMessageBox.Show("The sheet this Bill of Materials was copied from is no longer in the project, so it cannot be listed again. The table is left as it is.",
                "Bill of Materials Table", MessageBoxButton.OK, Window.GetWindow(this));
            return null;
        }
        var lines = source != null
            ? BomSheetTable.Lines(source, project)
            : BomSheetTable.Lines(data, project);
        if (lines.Count == 0)
        {
            ThemedMessageBox.Show("This schematic has no connectors, components, splices or wires to list yet.", "Bill of Materials Table",
                MessageBoxButton.OK, Window.GetWindow(this));
            return null;
        }
        // Rows are filtered by the style's exclusions before building. A null style lists every
        // category.
        var table = BomSheetTable.Build(BomSheetTable.Filter(lines, style), style);
        SheetTableVisual.AutoFitColumns(table, SheetTableFieldValues());
        return table;
    }

    /// <summary>
    /// Starts the Bill of Materials tool: the list is read off the sheet as it is then, then
    /// the cursor becomes the crosshair and the next click places the table. Update it after the drawing changes.
    /// </summary>
    public void BeginInsertBomTable()
    {
        if (_viewModel == null) return;
        if (_releaseLocked)
        {
            ReleaseLockRefused?.Invoke(this, EventArgs.Empty);
            return;
        }
        var table = BuildBomTable();
        if (table == null) return;

        SetTool("Text");
        _pendingTextAnnotation = NewSheetTableAnnotation(table);
        Cursor = Cursors.Cross;
        ShowToolIndicator("Bill of Materials — click to place it; Esc to cancel");
    }

    /// <summary>Ticks or unticks one kind of row in a Bill of Materials table, then lists the table again from the sheet.</summary>
    private void SetBomCategoryIncluded(TextAnnotation annotation, string category, bool included)
    {
        // This does nothing when the table is not a Bill of Materials or the category is already
        // in the requested state, so there is no relist and no undo entry.
        if (!BomSheetTable.IsBom(annotation.Table) || BomSheetTable.Includes(annotation.Table!, category) == included)
            return;
        // the annotation keeps the old exclusions until the relisted table replaces it; the style carries the new ones
        var oldExclude = annotation.Table!.BomExclude;
        BomSheetTable.SetIncluded(annotation.Table!, category, included);
        var newExclude = annotation.Table!.BomExclude;
        var style = annotation.Table!.Clone();
        annotation.Table!.BomExclude = oldExclude;
        style.BomExclude = newExclude;
        ApplyBomTable(annotation, style);
    }

    private void InsertBomTableAt(Point position)
    {
        if (_viewModel == null || BuildBomTable() is not { } table) return;

        var annotation = NewSheetTableAnnotation(table);
        annotation.Position = new Point2D(position.X, position.Y);
        _viewModel.AddTextAnnotationDirect(annotation);
        RefreshCanvas();
    }

    private void UpdateBomTable(TextAnnotation annotation)
    {
        if (BomSheetTable.IsBom(annotation.Table)) ApplyBomTable(annotation, annotation.Table!);
    }

    /// <summary>
    /// Relists a Bill of Materials table from the sheet, using <paramref name="style"/> for its look and its include list.
    /// </summary>
    private void ApplyBomTable(TextAnnotation annotation, SheetTable style)
    {
        if (_viewModel == null || BuildBomTable(style) is not { } table) return;
        // The undo state is saved only after the relist succeeded, so a refused or empty relist
        // leaves no undo entry.
        _viewModel.SaveUndoState();
        ApplySheetTable(annotation, table);
        RefreshCanvas();
    }

    /// <summary>The id of the sheet on screen - what the Bill of Materials lists and where the copy is taken from.</summary>
    private Guid? CurrentSheetId() => BomSheetTable.SheetIdOf(SheetTableFields.ProjectSource?.Invoke(), _viewModel?.Data);

    /// <summary>The sheet a Bill of Materials table was copied from when that sheet is still in the project, otherwise null.</summary>
    private FormboardSheet? BomSourceSheet(SheetTable table) =>
        BomSheetTable.SourceSheet(SheetTableFields.ProjectSource?.Invoke(), table, _viewModel?.Data, out _);

    /// <summary>The single table selected on the sheet, or null when the selection is anything else.</summary>
    private TextAnnotation? SelectedSheetTable()
    {
        var vm = _viewModel;
        // This needs exactly one annotation selected and no symbols or wires. If that annotation
        // has no table, the result is null.
        if (vm == null || vm.SelectedAnnotationIds?.Count != 1 || vm.SelectedSymbolIds.Count != 0 || vm.SelectedWireIds.Count != 0)
            return null;
        return vm.Annotations.FirstOrDefault(a => a.Table != null && vm.SelectedAnnotationIds.Contains(a.Id));
    }

    private void CopySheetTable(TextAnnotation annotation)
    {
        // The source sheet id and position are stored with the table for pasting later.
        if (annotation.Table != null)
            SheetTableClipboard.Set(annotation.Table, CurrentSheetId(), annotation.Position);
    }

    private void DeleteSheetTable(TextAnnotation annotation)
    {
        if (_viewModel == null) return;
        // Undo is saved before removal. The table leaves the view-model list, the data and the
        // selection, so it neither redraws nor stays selected.
        _viewModel.SaveUndoState();
        _viewModel.Annotations.Remove(annotation);
        _viewModel.Data.TextAnnotations.Remove(annotation);
        _viewModel.SelectedAnnotationIds.Remove(annotation.Id);
        RefreshCanvas();
    }

    /// <summary>Pastes the clipboard table, with <paramref name="at"/> as its top-left corner when there is one (Paste Here), otherwise where it was copied from.</summary>
    private bool PasteSheetTable(Point? at = null)
    {
        if (_viewModel == null || !SheetTableClipboard.HasTable) return false;
        if (_releaseLocked)
        {
            ReleaseLockRefused?.Invoke(this, EventArgs.Empty);
            return true;   // clipboard consumed - do not fall through to paste a symbol someone else copied
        }

        // The current sheet id goes with the request. A null table returns false so the caller can
        // try other paste kinds.
        var table = SheetTableClipboard.ForPaste(CurrentSheetId(), out var copiedAt);
        if (table == null) return false;

        var annotation = NewSheetTableAnnotation(table);
        // Paste Here uses the clicked point as the top-left corner; a plain paste reuses the
        // copied position.
        annotation.Position = at is { } point ? new Point2D(point.X, point.Y) : copiedAt;
        _viewModel.AddTextAnnotationDirect(annotation);
        RefreshCanvas();
        return true;
    }

    private void InsertSheetTableAt(Point position)
    {
        if (_viewModel == null) return;
        var table = ShowSheetTableEditor(null);
        if (table == null) return;

        var annotation = NewSheetTableAnnotation(table);
        annotation.Position = new Point2D(position.X, position.Y);
        _viewModel.AddTextAnnotationDirect(annotation);
        RefreshCanvas();
    }

    private void EditSheetTable(TextAnnotation annotation)
    {
        if (_viewModel == null || annotation.Table == null) return;
        var edited = ShowSheetTableEditor(annotation.Table);
        if (edited == null) return;
        _viewModel.SaveUndoState();
        ApplySheetTable(annotation, edited);
        RefreshCanvas();
    }

    private void DrawSheetTableAnnotation(TextAnnotation annotation)
    {
        // The callout is synced before the layout, because syncing can rewrite the table's lines.
        // The layout is recomputed on every draw, so the size follows field values that have
        // changed since placement.
        SyncTwistCallout(annotation);
        var table = annotation.Table!;
        var values = SheetTableFieldValues();
        var layout = SheetTableLayout.Compute(table, text => SheetTableFields.Resolve(text, values));
        annotation.Size = new Size2D(layout.OuterWidth, layout.OuterHeight);
        bool selected = _viewModel?.SelectedAnnotationIds.Contains(annotation.Id) == true;

        var border = new Border
        {
            Tag = annotation,
            Child = SheetTableVisual.Build(table, layout, "CanvasAnnotationPaperBrush"),
            BorderThickness = new Thickness(2),
            BorderBrush = selected ? GetCachedBrush(91, 155, 213) : Brushes.Transparent,
            Margin = new Thickness(-2),
            Opacity = annotation.Opacity,
        };
        Canvas.SetLeft(border, annotation.Position.X);
        Canvas.SetTop(border, annotation.Position.Y);
        // The menu is built when first opened, so the Update header names the source sheet as it
        // is then.
        AttachLazyContextMenu(border, () => CreateSheetTableContextMenu(annotation));
        AnnotationsLayer.Children.Add(border);
    }

    private ContextMenu CreateSheetTableContextMenu(TextAnnotation annotation)
    {
        var menu = new ContextMenu();

        if (BomSheetTable.IsBom(annotation.Table))
        {
            // relisting reads the sheet the table was copied from, so the item names it
            var sourced = BomSourceSheet(annotation.Table!);
            var update = new MenuItem
            {
                Header = sourced != null ? $"Update Bill of Materials (from {sourced.Name})" : "Update Bill of Materials",
                FontWeight = FontWeights.SemiBold,
                ToolTip = "List the parts on this schematic as they are now. The table keeps its look and position.",
            };
            update.Click += (_, _) => UpdateBomTable(annotation);
            menu.Items.Add(update);

            var include = new MenuItem
            {
                Header = "Include in Bill of Materials",
                ToolTip = "Untick a kind of item to leave it out of this table. The rows are listed again from the schematic.",
            };
            // A sourced table offers the source sheet's categories rather than the fixed schematic
            // set.
            var options = sourced != null ? BomSheetTable.CategoriesOf(sourced) : BomSheetTable.SchematicCategories;
            foreach (var (key, name) in options)
            {
                var checkBox = new MenuItem
                {
                    Header = name,
                    IsCheckable = true,
                    IsChecked = BomSheetTable.Includes(annotation.Table!, key),
                    StaysOpenOnClick = true,
                };
                // The click has already toggled IsChecked, so the new state is passed.
                // StaysOpenOnClick lets several kinds be changed in turn, each one relisting.
                checkBox.Click += (_, _) => SetBomCategoryIncluded(annotation, key, checkBox.IsChecked);
                include.Items.Add(checkBox);
            }
            menu.Items.Add(include);
        }

        var edit = new MenuItem
        {
            Header = "Edit Table...",
            FontWeight = BomSheetTable.IsBom(annotation.Table) ? FontWeights.Normal : FontWeights.SemiBold,
        };
        edit.Click += (_, _) => EditSheetTable(annotation);
        menu.Items.Add(edit);

        var fit = new MenuItem { Header = "Fit Columns to Text" };
        fit.Click += (_, _) =>
        {
            if (_viewModel == null || annotation.Table == null) return;
            // Fitting works on a clone, so the undo snapshot taken next still holds the unfitted
            // table.
            var table = annotation.Table.Clone();
            SheetTableVisual.AutoFitColumns(table, SheetTableFieldValues());
            _viewModel.SaveUndoState();
            ApplySheetTable(annotation, table);
            RefreshCanvas();
        };
        menu.Items.Add(fit);

        var template = new MenuItem { Header = "Save as Template..." };
        template.Click += (_, _) =>
        {
            if (annotation.Table == null) return;
            var prompt = new InputDialog("Save as Template", "Template name:", annotation.Table.Name) { Owner = Window.GetWindow(this) };
            // A cancelled prompt or a blank name saves nothing; the stored name is trimmed.
            if (prompt.ShowDialog() != true || string.IsNullOrWhiteSpace(prompt.InputText)) return;
            var saved = annotation.Table.Clone();
            saved.Name = prompt.InputText.Trim();
            try
            {
                SheetTableTemplateStore.Save(saved);
            }
            catch (Exception ex)
            {
                LogService.Error("SchematicCanvas", "Could not save table template", ex);
            }
        };
        menu.Items.Add(template);

        var arrange = new MenuItem { Header = "Arrange" };
        var bringFront = new MenuItem { Header = "Bring to Front" };
        bringFront.Click += (_, _) => { _viewModel?.BringAnnotationToFront(annotation.Id); RefreshCanvas(); };
        arrange.Items.Add(bringFront);
        var sendBack = new MenuItem { Header = "Send to Back" };
        sendBack.Click += (_, _) => { _viewModel?.SendAnnotationToBack(annotation.Id); RefreshCanvas(); };
        arrange.Items.Add(sendBack);
        menu.Items.Add(arrange);

        menu.Items.Add(new Separator());

        var copy = new MenuItem
        {
            Header = "Copy",
            InputGestureText = "Ctrl+C",
            ToolTip = "Copy this table. Paste it on this sheet or any other sheet of the project.",
        };
        copy.Click += (_, _) => CopySheetTable(annotation);
        menu.Items.Add(copy);

        var cut = new MenuItem
        {
            Header = "Cut",
            InputGestureText = "Ctrl+X",
            ToolTip = "Take this table off the sheet, ready to paste on another one.",
        };
        // Copy runs before delete so the clipboard holds the table that is being removed.
        cut.Click += (_, _) => { CopySheetTable(annotation); DeleteSheetTable(annotation); };
        menu.Items.Add(cut);

        var duplicate = new MenuItem { Header = DuplicateTool };
        duplicate.Click += (_, _) => { if (_viewModel != null) { _viewModel.SaveUndoState(); _viewModel.DuplicateAnnotation(annotation); RefreshCanvas(); } };
        menu.Items.Add(duplicate);

        var delete = new MenuItem { Header = DeleteTool };
        delete.Click += (_, _) => DeleteSheetTable(annotation);
        menu.Items.Add(delete);

        return menu;
    }

    // ── Twisted-pair callout: the table behind a pair's shield terminations and twist rate ──

    /// <summary>The canvas menu item that places a "Twisted Pair #n" callout table on the sheet.</summary>
    private MenuItem CreatePlaceTwistCalloutItem(TwistedPairGroup group)
    {
        var item = new MenuItem
        {
            Header = $"Place Twisted Pair #{TwistedPairCallout.NumberOf(group.Designator)} Callout",
            ToolTip = "Click the sheet where the callout should go. It lists the pair's connections and twist rate (set by Twist Density).",
        };
        item.Click += (_, _) => BeginPlaceTwistCallout(group);
        return item;
    }

    /// <summary>Builds the Twisted Pair callout as it stands - pair, shield and twist rate - or null when nothing is wired yet.</summary>
    private SheetTable? BuildTwistCallout(TwistedPairGroup group)
    {
        if (_viewModel == null) return null;
        var lines = TwistedPairCallout.Lines(group, _viewModel.Data);
        // An empty listing means nothing to place, so the tool is not started.
        if (lines.Count == 0) return null;
        var table = TwistedPairCallout.Build(group.Id, TwistedPairCallout.NumberOf(group.Designator), lines, TwistedPairCallout.TurnsPerFoot(group));
        SheetTableVisual.AutoFitColumns(table, SheetTableFieldValues());
        return table;
    }

    private void BeginPlaceTwistCallout(TwistedPairGroup group)
    {
        if (_viewModel == null) return;
        if (_releaseLocked)
        {
            ReleaseLockRefused?.Invoke(this, EventArgs.Empty);
            return;
        }
        var table = BuildTwistCallout(group);
        if (table == null) return;

        SetTool("Text");
        _pendingTextAnnotation = NewSheetTableAnnotation(table);
        Cursor = Cursors.Cross;
        ShowToolIndicator($"Twisted Pair #{TwistedPairCallout.NumberOf(group.Designator)} callout — click to place it; Esc to cancel");
    }

    /// <summary>
    /// Keeps a placed callout true to its pair - the lines follow a rename, a new connection or a shield going on.
    /// </summary>
    private void SyncTwistCallout(TextAnnotation annotation)
    {
        if (_viewModel == null || annotation.Table is not { } table) return;
        if (TwistedPairCallout.PairIdOf(table) is not { } id) return;
        if (_viewModel.Data.TwistedPairGroups.FirstOrDefault(g => g.Id == id) is not { } group) return;
        var lines = TwistedPairCallout.Lines(group, _viewModel.Data);
        // Nothing is saved to undo here.
        if (lines.Count == 0) return;   // nothing wired any more - keep the last listing until the rate or connections change
        // When Fill reports false, the table is neither refitted nor resized.
        if (!TwistedPairCallout.Fill(table, TwistedPairCallout.NumberOf(group.Designator), lines, TwistedPairCallout.TurnsPerFoot(group))) return;
        SheetTableVisual.AutoFitColumns(table, SheetTableFieldValues());
        // This runs while drawing, so the callout is rewritten in place without an undo state.
        ApplySheetTable(annotation, table);
    }

    public void SetWorkbenchTrace(System.Collections.Generic.IEnumerable<Guid> ids)
    {
        // The trace set is replaced, not added to.
        _workbenchTrace.Clear();
        _workbenchTrace.UnionWith(ids);
        RefreshCanvas();
    }

    public HashSet<HarnessItemKey> WorkbenchSelection(Guid sheet)
    {
        var keys = new HashSet<HarnessItemKey>();
        if (_viewModel == null) return keys;
        add(_viewModel.SelectedSymbolIds, "component");
        add(_viewModel.SelectedWireIds, "wire");
        add(_viewModel.SelectedImageIds, "image");
        add(_viewModel.SelectedAnnotationIds, "annotation");
        // The single selected symbol and wire are added as well. The set drops any duplicates of
        // ids already added.
        var one = _viewModel.SelectedSymbol; if (one != null) keys.Add(new(sheet, one.Id, "component"));
        var wire = _viewModel.SelectedWire; if (wire != null) keys.Add(new(sheet, wire.Id, "wire"));
        add(_selectedConnectorImageSymbolIds, "photo");
        if (_selectedConnectorImageSymbolId is { } photo) keys.Add(new(sheet, photo, "photo"));
        // Each label key carries its second part in the kind, e.g. "label:" followed by that
        // value.
        foreach (var label in _selectedComponentLabels) keys.Add(new(sheet, label.Item1, "label:" + label.Item2));
        return keys;

        void add(IEnumerable<Guid> ids, string kind) { foreach (var id in ids) keys.Add(new(sheet, id, kind)); }
    }

    public void FocusWorkbenchItem(HarnessItemKey key)
    {
        if (_viewModel == null) return;
        // Wires are highlighted, not selected. Symbols are tried before splices, and a key
        // matching neither changes nothing.
        if (key.Kind == "wire") { HighlightWire(key.Item); return; }
        var symbol = _viewModel.Symbols.FirstOrDefault(s => s.Id == key.Item);
        if (symbol != null) { _viewModel.ClearAllSelections(); _viewModel.SelectedSymbol = symbol; _viewModel.SelectedSymbolIds.Add(symbol.Id); CenterOnSymbol(symbol); return; }
        var splice = _viewModel.Splices.FirstOrDefault(s => s.Id == key.Item);
        // Pan = -x·zoom + width/2. For example, x = 100, zoom = 2 and width = 800 give a pan of
        // 200, so the point draws at 100·2 + 200 = 400, the middle.
        if (splice != null) { _viewModel.ClearAllSelections(); PanTransform.X = -splice.Position.X * _zoom + CanvasContainer.ActualWidth / 2; PanTransform.Y = -splice.Position.Y * _zoom + CanvasContainer.ActualHeight / 2; RefreshCanvas(); }
    }

    /// <summary>
    /// This uses the same centering formula as splice focusing, on both axes.
    /// </summary>
    public void CenterViewOnPoint(Point2D point) { PanTransform.X = -point.X * _zoom + CanvasContainer.ActualWidth / 2; PanTransform.Y = -point.Y * _zoom + CanvasContainer.ActualHeight / 2; RefreshCanvas(); }
}
