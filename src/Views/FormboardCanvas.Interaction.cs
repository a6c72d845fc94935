/*
 * Handles per-node interactions on the formboard canvas. It syncs every placement of a part number
 * to one canonical connector, updates the shared library and re-resolves wire pins against it. It
 * stores label offsets as per-part or app-wide defaults and copies them to sibling placements as
 * one undo batch. It builds the label-layout and extra-view context menus, and it adds, removes
 * and edits extra connector views through undo actions whose callbacks redraw the canvas. It also
 * sets image scale across a selection. The shared state is _viewModel (its nodes, wires, undo
 * manager and unsaved flag), the ConnectorLibraryService singleton and _selectedNodes, and most
 * edits end by setting HasUnsavedChanges and calling RefreshCanvas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using IxdeLor.Models;
using IxdeLor.Services;
using UndoAction = IxdeLor.Services.UndoAction;
using IxdeLor.ViewModels;

namespace IxdeLor.Views;

/// <summary>
/// Node interaction features: part-number library sync, per-part label layout
/// defaults, the "Also show" extra views menu, and whole-selection connector size.
/// </summary>
public partial class FormboardCanvas
{
    /// <summary>
    /// Makes every placed node with this part number show the canonical master-library
    /// connector - the library connector matching the part number when present, otherwise
    /// the most fully illustrated connector among the placed copies (photo views beat
    /// wireframes / drawings; pin count breaks ties). The canonicalized connector replaces
    /// the library copy. Wires keep their connections: each wire end on a changed node
    /// is resolved against the canonical connector's pins.
    /// Returns how many placed nodes changed.
    /// </summary>
    internal int SyncConnectorPartAcrossProject(string partNumber, bool preferLibrary = false)
    {
        // Returns 0 for a missing view model or a blank part number, so callers read the result as
        // nothing changed.
        if (_viewModel == null || string.IsNullOrWhiteSpace(partNumber)) return 0;
        ConnectorLibraryService svc = ConnectorLibraryService.Instance;
        // Matching is case-insensitive on EffectivePartNumber, and nodes without a connector are
        // skipped; with no match the library is left untouched.
        List<FormboardNode> placed = _viewModel.Nodes
            .Where(n => n.Connector != null && string.Equals(n.EffectivePartNumber, partNumber, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (placed.Count == 0) return 0;

        // Only the first library entry with this part number is considered.
        Connector library = svc.Connectors.FirstOrDefault(c =>
            string.Equals(c.PartNumber, partNumber, StringComparison.OrdinalIgnoreCase));
        // The library entry goes in first. OrderByDescending is stable, so on a score tie the
        // library wins, and after it the placed copies win in Nodes order.
        var candidates = new List<Connector>();
        if (library != null) candidates.Add(library);
        candidates.AddRange(placed.Select(n => n.Connector));

        // Example: Main and Front images with 12 pins score 110012, while Front, Side and
        // Isometric with 40 pins score 30040. A Main image outranks any mix of other views, and
        // pin count decides only between equal image sets.
        static int Score(Connector c)
            => (c.HasViewImage(ConnectorViewType.Main) ? 100000 : 0)
             + (c.HasViewImage(ConnectorViewType.Front) ? 10000 : 0)
             + (c.HasViewImage(ConnectorViewType.Side) ? 10000 : 0)
             + (c.HasViewImage(ConnectorViewType.Isometric) ? 10000 : 0)
             + (c.PinConfiguration?.Count ?? 0);

        // preferLibrary: the user deliberately chose the library row - its own art wins.
        Connector canonical = preferLibrary && library != null
            ? library
            : candidates.OrderByDescending(Score).First();

        // The library changes only when the winner is not already the library object. An existing
        // entry is replaced in place at its index, otherwise the winner is appended, and then the
        // library is persisted.
        if (!ReferenceEquals(library, canonical))
        {
            if (library != null)
            {
                int idx = svc.Connectors.IndexOf(library);
                if (idx >= 0) svc.Connectors[idx] = canonical;
                else svc.Connectors.Add(canonical);
            }
            else
            {
                svc.Connectors.Add(canonical);
            }
            svc.Save();
        }

        int resynced = 0;
        foreach (FormboardNode node in placed)
        {
            // A node counts as changed when it held a different connector object, even one with
            // the same Id.
            bool changed = !ReferenceEquals(node.Connector, canonical);
            node.Connector = canonical;

            // Every wire is scanned for each node, and a wire with both ends on this node has both
            // pins re-resolved.
            foreach (var wire in _viewModel.Wires)
            {
                if (wire.StartNode?.Id == node.Id)
                {
                    ConnectorPin resolved = ResolvePinForConnector(canonical, wire.StartPin!);
                    // A pin that resolves to a different object also marks the node changed, so a
                    // node already on the canonical connector can still be counted.
                    changed |= !ReferenceEquals(resolved, wire.StartPin);
                    wire.StartPin = resolved;
                }
                if (wire.EndNode?.Id == node.Id)
                {
                    ConnectorPin resolved = ResolvePinForConnector(canonical, wire.EndPin!);
                    changed |= !ReferenceEquals(resolved, wire.EndPin);
                    wire.EndPin = resolved;
                }
            }

            // Only changed nodes are re-measured and counted in the returned total.
            if (changed)
            {
                // New art size: force the next arrangement pass to re-measure this node.
                node.DisplaySizeKey = null;
                PrecomputeNodeDimensions(node);
                resynced++;
            }
        }

        // The canonical entry may be brand new to this app pass; drop its analysis cache
        // so pin octant detection reads the real pixels.
        foreach (ConnectorViewType view in Enum.GetValues(typeof(ConnectorViewType)))
            ImageContentAnalyzer.Invalidate($"{canonical.Id}:{view}");

        // The project is flagged dirty only when a node changed; the library save above happens
        // separately.
        if (resynced > 0) _viewModel.HasUnsavedChanges = true;
        return resynced;
    }

    /// <summary>
    /// Forces the library entry's art to win when one exists. Returns false when the node has no
    /// connector or no placement changed.
    /// </summary>
    private bool UpdateNodeConnectorFromLibrary(FormboardNode node)
        => node.Connector != null && SyncConnectorPartAcrossProject(node.EffectivePartNumber, preferLibrary: true) > 0;

    /// <summary>The connector-library entry a node's snapshot points at: by id, then by part number.</summary>
    internal static Connector? ResolveLibraryConnector(Connector snapshot)
    {
        // Lookup by Id comes first. The part-number fallback runs only when the snapshot has a
        // non-blank part number.
        if (snapshot == null) return null;
        var library = ConnectorLibraryService.Instance.Connectors;
        return library.FirstOrDefault(c => c.Id == snapshot.Id)
            ?? (string.IsNullOrWhiteSpace(snapshot.PartNumber) ? null
                : library.FirstOrDefault(c => string.Equals(c.PartNumber, snapshot.PartNumber, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>Whether two placed nodes are the same part: same connector, or same part number.</summary>
    private bool IsSamePart(FormboardNode a, FormboardNode b)
        => a.Connector != null && b.Connector != null &&
           (a.Connector.Id == b.Connector.Id ||
            (!string.IsNullOrWhiteSpace(a.EffectivePartNumber) &&
             string.Equals(a.EffectivePartNumber, b.EffectivePartNumber, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Every connector snapshot that represents this node's part: its own project
    /// snapshot, the library entry it points at, and the snapshots of any other
    /// placed node of the same part.
    /// </summary>
    private List<Connector> ConnectorSnapshotsForPart(FormboardNode node)
    {
        var result = new List<Connector>();
        // Skips nulls and entries already collected, so a node whose snapshot is also the library
        // entry adds it once.
        void Add(Connector? c) { if (c != null && !result.Contains(c)) result.Add(c); }
        Add(node.Connector);
        // Callers check node.Connector for null before reaching here.
        Add(ResolveLibraryConnector(node.Connector!));
        if (_viewModel != null)
            foreach (FormboardNode other in _viewModel.Nodes)
                if (other.Id != node.Id && IsSamePart(node, other)) Add(other.Connector);
        return result;
    }

    /// <summary>
    /// Writes the node's three offsets into every snapshot of the part, so the library entry and
    /// other placements' copies carry the same default.
    /// </summary>
    internal void SaveNodeLabelLayoutAsPartDefault(FormboardNode node)
    {
        if (node.Connector == null) return;
        foreach (Connector c in ConnectorSnapshotsForPart(node))
        {
            c.DefaultDesignatorOffset = node.DesignatorOffset;
            c.DefaultPartNumberOffset = node.PartNumberOffset;
            c.DefaultManufacturerOffset = node.ManufacturerOffset;
        }
        QueueLibrarySave();
    }

    /// <summary>
    /// Nulling the defaults on every snapshot of the part means later placements no longer pick up
    /// a per-part layout.
    /// </summary>
    internal void ForgetPartLabelLayout(FormboardNode node)
    {
        if (node.Connector == null) return;
        foreach (Connector c in ConnectorSnapshotsForPart(node))
        {
            c.DefaultDesignatorOffset = null;
            c.DefaultPartNumberOffset = null;
            c.DefaultManufacturerOffset = null;
        }
        QueueLibrarySave();
    }

    internal int ApplyNodeLabelLayoutToSiblings(FormboardNode node)
    {
        if (_viewModel == null || node.Connector == null) return 0;
        // Siblings exclude the node itself and match by connector Id or by non-blank part number.
        var siblings = _viewModel.Nodes.Where(n => n.Id != node.Id && IsSamePart(node, n)).ToList();
        if (siblings.Count == 0) return 0;

        // One batch lets a single undo revert every sibling's label shift together.
        BatchUndoCollector batch = _viewModel.UndoManager.BeginBatch();
        foreach (FormboardNode sibling in siblings)
        {
            RegisterLabelShift(batch, sibling.Id, "designator", sibling.DesignatorOffset, node.DesignatorOffset);
            RegisterLabelShift(batch, sibling.Id, "partnumber", sibling.PartNumberOffset, node.PartNumberOffset);
            RegisterLabelShift(batch, sibling.Id, "manufacturer", sibling.ManufacturerOffset, node.ManufacturerOffset);
            // The shifts are registered before copying, because they read each sibling's current
            // offsets as the starting point.
            ConnectorLabelLayout.CopyOffsets(node, sibling);
        }
        // The commit description embeds the sibling count and the part number.
        batch.Commit($"Apply label layout to {siblings.Count} × {node.EffectivePartNumber}");
        _viewModel.HasUnsavedChanges = true;
        return siblings.Count;
    }

    private static void RegisterLabelShift(BatchUndoCollector batch, Guid nodeId, string kind, Size2D from, Size2D to)
    {
        // Records a delta rather than absolute offsets. Example: moving from (10,-5) to (12,-5)
        // stores (2,0), while a change under 0.01 on both axes records nothing.
        double dx = to.Width - from.Width, dy = to.Height - from.Height;
        if (Math.Abs(dx) < 0.01 && Math.Abs(dy) < 0.01) return;
        batch.Add(new UndoAction
        {
            Type = UndoActionType.MoveLabel,
            Description = "Move label",
            Snapshot = new UndoSnapshot { ElementId = nodeId, SegmentKey = kind, NewPosition = new Point2D(dx, dy) }
        });
    }

    /// <summary>
    /// Gives a freshly placed node the right label spacing (measured now, since
    /// this runs before the first arrangement pass) and its arrangement from the
    /// connector's saved default, else the app-wide layout setting.
    /// </summary>
    internal void PrepareNewNodeLabels(FormboardNode node)
    {
        // Dimensions are computed first so that ApplyDefaults works from this node's current size.
        PrecomputeNodeDimensions(node);
        ConnectorLabelLayout.ApplyDefaults(node);
    }

    private void SetStatus(string message)
    {
        // Does nothing when the control is not in a window or the window's DataContext is not a
        // MainViewModel.
        if (System.Windows.Window.GetWindow(this)?.DataContext is MainViewModel vm)
            vm.StatusMessage = message;
    }

    // ------------------------------------------------------------------
    // Node context menu: label layout, extra views
    // ------------------------------------------------------------------

    private MenuItem BuildLabelLayoutMenu(FormboardNode node)
    {
        var menu = new MenuItem { Header = "Label Layout" };
        string partNumber = node.EffectivePartNumber;
        // A blank part number shows as "This Part" in headers and status text.
        string partLabel = string.IsNullOrWhiteSpace(partNumber) ? "This Part" : partNumber;

        var saveDefault = new MenuItem { Header = "Save as Default for " + partLabel };
        saveDefault.ToolTip = "Every future placement of this part starts with the labels arranged like this one.";
        saveDefault.Click += (s, e) =>
        {
            SaveNodeLabelLayoutAsPartDefault(node);
            SetStatus("Label layout saved for " + partLabel);
        };
        menu.Items.Add(saveDefault);

        var saveAll = new MenuItem { Header = "Save as Default for All Connectors" };
        saveAll.ToolTip = "New placements of any part without its own saved layout use this arrangement, scaled to the connector's size.";
        saveAll.Click += (s, e) =>
        {
            var settings = ConnectorLabelLayoutSettings.Current;
            ConnectorLabelLayout.CaptureAsAppDefault(node, settings);
            settings.Save();
            SetStatus("Label layout saved as the default for all connectors");
        };
        menu.Items.Add(saveAll);

        // The sibling count is taken when the menu is built, and the apply item is disabled when
        // it is zero.
        int siblingCount = _viewModel?.Nodes.Count(n => n.Id != node.Id && IsSamePart(node, n)) ?? 0;
        var applyAll = new MenuItem { Header = $"Apply to All Placements of {partLabel} ({siblingCount})" };
        applyAll.IsEnabled = siblingCount > 0;
        applyAll.ToolTip = "Moves the labels on every other placement of this part to match this one.";
        applyAll.Click += (s, e) =>
        {
            int moved = ApplyNodeLabelLayoutToSiblings(node);
            RefreshCanvas();
            SetStatus($"Label layout applied to {moved} placement(s) of {partLabel}");
        };
        menu.Items.Add(applyAll);

        menu.Items.Add(new Separator());

        var reset = new MenuItem { Header = "Reset Label Positions" };
        reset.ToolTip = "Returns this connector's labels to the app default and forgets the part's saved layout.";
        reset.Click += (s, e) =>
        {
            // The batch is null without a view model; the labels are still reset, but no undo
            // entry is recorded.
            BatchUndoCollector? batch = _viewModel?.UndoManager.BeginBatch();
            // The old offsets are captured before re-measuring, so the undo deltas span the whole
            // reset.
            var old = (node.DesignatorOffset, node.PartNumberOffset, node.ManufacturerOffset);
            PrecomputeNodeDimensions(node);
            ConnectorLabelLayout.ApplyAppDefault(node);
            if (batch != null)
            {
                RegisterLabelShift(batch, node.Id, "designator", old.Item1, node.DesignatorOffset);
                RegisterLabelShift(batch, node.Id, "partnumber", old.Item2, node.PartNumberOffset);
                RegisterLabelShift(batch, node.Id, "manufacturer", old.Item3, node.ManufacturerOffset);
                batch.Commit("Reset label positions");
            }
            // Forgetting the part default happens outside the undo batch, so undo restores
            // positions but not the cleared per-part layout.
            ForgetPartLabelLayout(node);
            RefreshCanvas();
        };
        menu.Items.Add(reset);

        var forgetAll = new MenuItem { Header = "Forget All-Connector Default" };
        // Enabled only while an all-connector layout is saved.
        forgetAll.IsEnabled = ConnectorLabelLayoutSettings.Current.HasLayout;
        forgetAll.ToolTip = "Clears the saved all-connector arrangement; new placements use the built-in layout.";
        forgetAll.Click += (s, e) =>
        {
            var settings = ConnectorLabelLayoutSettings.Current;
            settings.Clear();
            settings.Save();
            SetStatus("All-connector label default cleared");
        };
        menu.Items.Add(forgetAll);

        return menu;
    }

    // ------- Extra views -------

    private void DrawExtraView(FormboardNode node, ConnectorExtraView extra, Point2D primaryCenter)
    {
        HarnessNodeImage view = HarnessNodeGeometry.ResolveExtraView(node, extra, primaryCenter);
        // Views that resolve to no image are not drawn.
        if (view.Image == null) return;
        var container = new Canvas
        {
            Background = Brushes.Transparent,
            Width = view.Width,
            Height = view.Height,
            FocusVisualStyle = null,
            Cursor = Cursors.SizeAll,
            Tag = new ExtraViewTag { Node = node, View = extra }
        };
        // The container is centred on the resolved label centre.
        Canvas.SetLeft(container, view.LabelCenter.X - view.Width / 2);
        Canvas.SetTop(container, view.LabelCenter.Y - view.Height / 2);
        var transform = new TransformGroup();
        // Both transforms pivot on the container's centre, and the flip is added before the
        // rotation.
        if (extra.FlipH)
            transform.Children.Add(new ScaleTransform(-1, 1, view.Width / 2, view.Height / 2));
        if (extra.Rotation != 0)
            transform.Children.Add(new RotateTransform(extra.Rotation, view.Width / 2, view.Height / 2));
        if (transform.Children.Count > 0)
            container.RenderTransform = transform;

        var img = new CanvasImage { Source = view.Image, Width = view.Width, Height = view.Height, Stretch = Stretch.Uniform };
        // Additional args (true) in this call are passed unnamed and are not documented by this
        // code.
        FormboardTheme.SetConnectorImage(img, true);
        container.Children.Add(img);
        container.MouseEnter += Element_MouseEnter;
        container.MouseLeave += Element_MouseLeave;
        // The context menu is built only when first needed, through the factory lambda.
        AttachLazyContextMenu(container, () => CreateExtraViewContextMenu(node, extra));
        ConnectorsLayer.Children.Add(container);
    }

    private ContextMenu CreateExtraViewContextMenu(FormboardNode node, ConnectorExtraView extra)
    {
        var menu = new ContextMenu();
        var title = new MenuItem { Header = Connector.ViewDisplayName(extra.ViewType) + " view of " + node.Designator, IsEnabled = false, FontWeight = FontWeights.SemiBold };
        menu.Items.Add(title);
        menu.Items.Add(new Separator());

        var flip = new MenuItem { Header = extra.FlipH ? "Flip Back" : "Flip Horizontally" };
        // Flipping is its own inverse, so undo and redo run the same toggle.
        flip.Click += (s, e) => EditExtraView(node, extra, "Flip extra view",
            v => v.FlipH = !v.FlipH,
            v => v.FlipH = !v.FlipH);
        menu.Items.Add(flip);

        var rotate = new MenuItem { Header = "Rotate 90°" };
        // Undo adds 270 modulo 360, which is the same as subtracting 90. Example: 0 goes to 90,
        // and undo gives (90+270)%360 = 0.
        rotate.Click += (s, e) => EditExtraView(node, extra, "Rotate extra view",
            v => v.Rotation = (v.Rotation + 90) % 360,
            v => v.Rotation = (v.Rotation + 270) % 360);
        menu.Items.Add(rotate);

        var bigger = new MenuItem { Header = "Larger" };
        // Each step multiplies by 1.25 and undo divides. Example: 1.0 goes to 1.25, then 1.5625.
        bigger.Click += (s, e) => EditExtraView(node, extra, "Resize extra view",
            v => v.Scale *= 1.25,
            v => v.Scale /= 1.25);
        menu.Items.Add(bigger);

        var smaller = new MenuItem { Header = "Smaller" };
        smaller.Click += (s, e) => EditExtraView(node, extra, "Resize extra view",
            v => v.Scale /= 1.25,
            v => v.Scale *= 1.25);
        menu.Items.Add(smaller);

        var matchScale = new MenuItem { Header = "Match Primary Size" };
        // The old scale is captured when the menu opens. Undo restores that value, while apply
        // reads node.ImageScale at click and redo time.
        double oldScale = extra.Scale;
        matchScale.Click += (s, e) => EditExtraView(node, extra, "Resize extra view",
            v => v.Scale = node.ImageScale,
            v => v.Scale = oldScale);
        menu.Items.Add(matchScale);

        menu.Items.Add(new Separator());

        var remove = new MenuItem { Header = "Remove This View" };
        remove.Click += (s, e) => RemoveExtraView(node, extra);
        menu.Items.Add(remove);

        return menu;
    }

    private void ToggleExtraView(FormboardNode node, ConnectorViewType viewType)
    {
        if (_viewModel == null) return;
        // Showing a view type that is already present removes it instead, so the command toggles.
        ConnectorExtraView? existing = node.ExtraViews.FirstOrDefault(x => x.ViewType == viewType);
        if (existing != null)
        {
            RemoveExtraView(node, existing);
            return;
        }

        // A new view starts at the primary image's scale and is skipped if it resolves to no
        // image.
        var extra = new ConnectorExtraView { ViewType = viewType, Scale = node.ImageScale };
        HarnessNodeImage fresh = HarnessNodeGeometry.ResolveExtraView(node, extra, node.Position);
        if (fresh.Image == null) return;

        // Dock to the right of the primary symbol, clear of every existing flag.
        double d = node.RenderedHalfWidth;
        // Takes the furthest right edge reached by the primary half-width or any existing view,
        // using rotated bounds. Example: half-width 40 and an existing view at offset 60 with
        // width 30 give d = 75; a new 50-wide view then sits at 75+25+16 = 116.
        foreach (ConnectorExtraView e in node.ExtraViews)
        {
            HarnessNodeImage ei = HarnessNodeGeometry.ResolveExtraView(node, e, node.Position);
            Rect b = new RotateTransform(e.Rotation).TransformBounds(new Rect(-ei.Width / 2, -ei.Height / 2, ei.Width, ei.Height));
            d = Math.Max(d, e.Offset.Width + b.Right);
        }
        extra.Offset = new Size2D(d + fresh.Width / 2 + 16, 0);
        // Apply doubles as the redo callback, and Revert removes the same instance.
        void Apply() { node.ExtraViews.Add(extra); RefreshCanvas(); }
        void Revert() { node.ExtraViews.Remove(extra); RefreshCanvas(); }
        Apply();

        _viewModel.UndoManager.RegisterAction(new UndoAction
        {
            Type = UndoActionType.WorkbenchEdit,
            Description = "Show " + Connector.ViewDisplayName(viewType) + " view of " + node.Designator,
            UndoCallback = Revert,
            RedoCallback = Apply
        });
        _viewModel.HasUnsavedChanges = true;
    }

    private void RemoveExtraView(FormboardNode node, ConnectorExtraView extra)
    {
        if (_viewModel == null) return;
        // The index is kept so undo reinserts the view at its original position. A view not in the
        // list is ignored.
        int index = node.ExtraViews.IndexOf(extra);
        if (index < 0) return;
        void Apply() { node.ExtraViews.Remove(extra); RefreshCanvas(); }
        void Revert() { node.ExtraViews.Insert(index, extra); RefreshCanvas(); }
        Apply();

        _viewModel.UndoManager.RegisterAction(new UndoAction
        {
            Type = UndoActionType.WorkbenchEdit,
            Description = "Remove " + Connector.ViewDisplayName(extra.ViewType) + " view of " + node.Designator,
            UndoCallback = Revert,
            RedoCallback = Apply
        });
        _viewModel.HasUnsavedChanges = true;
    }

    private void EditExtraView(FormboardNode node, ConnectorExtraView extra,
        string description, Action<ConnectorExtraView> apply, Action<ConnectorExtraView> revert)
    {
        if (_viewModel == null) return;
        // The edit runs immediately, and the same delegate is reused for redo.
        apply(extra);
        RefreshCanvas();
        _viewModel.UndoManager.RegisterAction(new UndoAction
        {
            Type = UndoActionType.WorkbenchEdit,
            Description = description + " (" + node.Designator + ")",
            UndoCallback = () => { revert(extra); RefreshCanvas(); },
            RedoCallback = () => { apply(extra); RefreshCanvas(); }
        });
        _viewModel.HasUnsavedChanges = true;
    }

    // ------- Whole-selection connector size -------

    private List<FormboardNode> ConnectorSizeTargets(FormboardNode node)
    {
        // Right-clicking a member of a multi-selection applies to the whole selection.
        if (_viewModel == null || !_selectedNodes.Contains(node.Id)) return new List<FormboardNode> { node };
        // Targets follow Nodes order, not selection order.
        return _viewModel.Nodes.Where(n => _selectedNodes.Contains(n.Id)).ToList();
    }

    private void SetConnectorSize(List<FormboardNode> targets, double scale)
    {
        bool changed = false;
        foreach (FormboardNode node in targets)
        {
            // Uses exact comparison and updates only nodes whose scale differs. No undo action is
            // registered here.
            if (node.ImageScale != scale)
            {
                node.ImageScale = scale;
                changed = true;
            }
        }
        // When no node changed, nothing is flagged dirty and the canvas is not redrawn.
        if (!changed) return;
        if (_viewModel != null) _viewModel.HasUnsavedChanges = true;
        RefreshCanvas();
    }
}
