/*
 * Carries out the schematic canvas's edit tools: delete, rotate and duplicate of the current
 * selection, click-to-apply of an armed tool, marquee zoom, net naming of a wire, choosing the
 * wire paint template, and drawing alignment guides. PerformEditTool takes copies of the selected
 * ids from the view model, plus the canvas's own _selectedImageId, and checks that the tool has
 * something to act on. It then saves an undo state, changes the schematic data and view-model
 * collections, and redraws. ApplyEditToolAt clears the selection, selects the single item under
 * the cursor and hands it to PerformEditTool. DuplicateSelection gives the copies new ids for
 * symbols, pins, wires and labels, so no copy points back at an original.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IxdeLor.Models;
using IxdeLor.Services;
using IxdeLor.ViewModels;
using System.Windows.Documents;

namespace IxdeLor.Views
{
    public partial class SchematicCanvas : UserControl
    {
        /// <summary>
        /// Returns the view model's selected image ids plus the canvas's own single
        /// _selectedImageId, which ApplyEditToolAt sets apart from the view model; the set drops
        /// the duplicate when both hold the same id.
        /// </summary>
        private HashSet<Guid> EditingImageIds()
        {
            HashSet<Guid> set = new(_viewModel.SelectedImageIds);
            Guid id;

            Guid? selectedImageId = _selectedImageId;
            if (selectedImageId.HasValue)
            {
                id = selectedImageId.GetValueOrDefault();
                set.Add(id);
            }

            return set;
        }

        public bool PerformEditTool(string tool)
        {
            // Returning false leaves everything unchanged, and ApplyEditToolAt then keeps the tool
            // armed and only redraws instead of switching back to Select.
            if (_viewModel == null || IsReleaseLocked) return false;
            var schematic = GetSchematicData();
            if (schematic == null) return false;
            var symbols = EditingSymbolIds();
            var wires = EditingWireIds();
            // These are copies, so the sets stay fixed while the view-model selection collections
            // are cleared or changed below.
            var annotations = new HashSet<Guid>(_viewModel.SelectedAnnotationIds);
            var images = EditingImageIds();
            var labels = new HashSet<Guid>(_viewModel.SelectedWireLabelIds);
            var dimensions = new HashSet<Guid>(_viewModel.SelectedDimensionIds);

            // Delete accepts any of the six kinds. Rotate counts only the kinds it turns, so a
            // selection of only wires or dimensions does nothing. Duplicate is never passed
            // dimensions and does its own empty check.
            switch (tool)
            {
                case DeleteTool:
                    if (symbols.Count + wires.Count + annotations.Count + images.Count +
                        labels.Count + dimensions.Count == 0) return false;
                    break;
                case RotateTool:
                    if (symbols.Count + annotations.Count + images.Count + labels.Count == 0) return false;
                    break;
                case DuplicateTool:
                    return DuplicateSelection(schematic, symbols, wires, annotations, images, labels);
                default:
                    return false;
            }

            // == DELETE ==
            if (tool == DeleteTool)
            {
                // The undo snapshot is taken before any mutation, so undo restores the state from
                // before the first removal.
                _viewModel.SaveUndoState();
                // Wire labels and images are removed here directly, because the code below leaves
                // only the remaining kinds to DeleteSelectedCore.
                if (labels.Count > 0)
                    foreach (var w in _viewModel.Wires)
                        w.Labels.RemoveAll(l => labels.Contains(l.Id));
                // Images exist only in schematic.Images, which has no view-model collection, so
                // this single removal is enough.
                if (images.Count > 0)
                    schematic.Images.RemoveAll(i => images.Contains(i.Id));
                // The image and label selections are cleared so no removed item stays selected.
                _selectedImageId = null;
                _viewModel.SelectedImageIds.Clear();
                _viewModel.SelectedWireLabelIds.Clear();
                _viewModel.DeleteSelectedCore();
                RefreshCanvas();
                return true;
            }

            // == ROTATE (symbols, annotations, images, wire labels) ==
            _viewModel.SaveUndoState();
            // Each step adds 90 degrees and wraps at 360; for example 270 becomes (270 + 90) % 360
            // = 0.
            foreach (var s in _viewModel.Symbols.Where(s => symbols.Contains(s.Id)))
                s.Rotation = (s.Rotation + 90) % 360;
            foreach (var a in _viewModel.Annotations.Where(a => annotations.Contains(a.Id)))
                a.Rotation = (a.Rotation + 90) % 360;
            foreach (var i in schematic.Images.Where(i => images.Contains(i.Id)))
                i.Rotation = (i.Rotation + 90) % 360;
            if (labels.Count > 0)
                foreach (var w in _viewModel.Wires)
                    foreach (var l in w.Labels.Where(l => labels.Contains(l.Id)))
                        l.Rotation = (l.Rotation + 90) % 360;

            // Keep wires attached to rotated symbols: re-dock their endpoints to the rotated pins.
            foreach (var w in _viewModel.Wires.Where(w =>
                (w.FromSymbolId.HasValue && symbols.Contains(w.FromSymbolId.Value)) ||
                (w.ToSymbolId.HasValue && symbols.Contains(w.ToSymbolId.Value))))
                SnapWireEndpoints(w);

            // Wire endpoints are re-docked only after the rotations, so SnapWireEndpoints sees the
            // new symbol orientation.
            _viewModel.NotifySelectionChanged();
            RefreshCanvas();
            return true;
        }

        /// <summary>
        /// Duplicate tool: copies the current selection (symbols, wires and their labels, annotations,
        /// images) as a new group offset by <see cref="DuplicateOffset"/> and leaves the copy selected.
        /// </summary>
        private bool DuplicateSelection(SchematicData data, HashSet<Guid> symbols, HashSet<Guid> wires,
            HashSet<Guid> annotations, HashSet<Guid> images, HashSet<Guid> labels)
        {
            // With nothing to copy it returns false before saving an undo state, so no empty undo
            // entry is recorded.
            if (symbols.Count + wires.Count + annotations.Count + images.Count + labels.Count == 0)
                return false;
            var vm = _viewModel;
            vm.SaveUndoState();
            // Every copied position is shifted by DuplicateOffset on both axes; with an offset of
            // 20, (100, 50) becomes (120, 70).
            Point2D offset(Point2D p) => new(p.X + DuplicateOffset, p.Y + DuplicateOffset);

            // Both maps go from an original id to its copy's id. The wire loop uses them to
            // re-point endpoints at the copied symbols and pins.
            var symbolMap = new Dictionary<Guid, Guid>();
            var pinMap = new Dictionary<Guid, Guid>();
            var newSymbols = new List<SymbolInstance>();
            foreach (var src in data.Symbols.Where(s => symbols.Contains(s.Id)).ToList())
            {
                // Deep cloning lets the pin changes below touch only the copy, not the source
                // symbol's pins.
                var copy = DeepClone(src);
                copy.Id = Guid.NewGuid();
                symbolMap[src.Id] = copy.Id;
                copy.Position = offset(src.Position);
                // A new designator is generated only when the source had one, so unnamed symbols
                // stay unnamed.
                if (!string.IsNullOrEmpty(src.Designator))
                    copy.Designator = vm.GenerateDesignator(src.Type);   // keep every designator unique
                // Each copied pin gets a fresh id and starts disconnected. MarkPinConnected
                // reconnects it only if a copied wire lands on it.
                foreach (var pin in copy.Pins)
                {
                    Guid newPinId = Guid.NewGuid();
                    pinMap[pin.Id] = newPinId;
                    pin.Id = newPinId;
                    pin.IsConnected = false;
                    pin.ConnectedWireId = null; // pasted group is not wired to the original
                }
                newSymbols.Add(copy);
            }

            var newAnnotations = new List<TextAnnotation>();
            foreach (var src in data.TextAnnotations.Where(a => annotations.Contains(a.Id)).ToList())
            {
                var copy = DeepClone(src);
                copy.Id = Guid.NewGuid();
                copy.Position = offset(src.Position);
                newAnnotations.Add(copy);
            }

            var newImages = new List<SchematicImage>();
            foreach (var src in data.Images.Where(i => images.Contains(i.Id)).ToList())
            {
                var copy = DeepClone(src);
                copy.Id = Guid.NewGuid();
                copy.Position = offset(src.Position);
                newImages.Add(copy);
            }

            // Wires: endpoints remap to the copied symbols and pins; ends outside the selection are dropped.
            var newWires = new List<WireConnection>();
            var selectedWires = data.Wires.Where(w => wires.Contains(w.Id)).ToList();
            // Asks for one new wire number per selected wire, based on the numbers already in the
            // view model.
            var newNumbers = WireIdentityPolicy.NextNumbers(vm.Wires.Select(w => w.WireId), selectedWires.Count);

            foreach (var src in selectedWires)
            {
                var copy = DeepClone(src);
                copy.Id = Guid.NewGuid();
                // newWires.Count equals the loop index, because each pass adds exactly one wire,
                // so each copy takes the next unused number.
                copy.WireId = newNumbers[newWires.Count];
                copy.TwistedPairGroupId = null;  // the pasted copy is not a member of the original group
                copy.FromSpliceId = null;        // pasted wire is not part of the original splice structure
                copy.ToSpliceId = null;
                copy.Waypoints = src.Waypoints.Select(offset).ToList();
                // An end is kept only if its symbol was duplicated too, and a pin is mapped only
                // when its symbol end survived. A wire from selected symbol A, pin P, to
                // unselected symbol B gets From = A′/P′ and To = null, leaving a free end at the
                // offset waypoints.
                copy.FromSymbolId = src.FromSymbolId.HasValue && symbolMap.TryGetValue(src.FromSymbolId.Value, out var ns) ? ns : null;
                copy.FromPinId = copy.FromSymbolId.HasValue && src.FromPinId.HasValue && pinMap.TryGetValue(src.FromPinId.Value, out var np) ? np : null;
                copy.ToSymbolId = src.ToSymbolId.HasValue && symbolMap.TryGetValue(src.ToSymbolId.Value, out var ts) ? ts : null;
                copy.ToPinId = copy.ToSymbolId.HasValue && src.ToPinId.HasValue && pinMap.TryGetValue(src.ToPinId.Value, out var np2) ? np2 : null;
                // Labels travelling with a copied wire get new ids and shifted positions.
                foreach (var lbl in copy.Labels) { lbl.Id = Guid.NewGuid(); lbl.Position = offset(lbl.Position); }
                // Only the new symbols are searched, so pins of the original symbols are never
                // marked.
                MarkPinConnected(newSymbols, copy.FromSymbolId, copy.FromPinId, copy.Id);
                MarkPinConnected(newSymbols, copy.ToSymbolId, copy.ToPinId, copy.Id);
                newWires.Add(copy);
            }

            // Selected labels on wires outside the selection are copied onto the same wire, offset.
            var duplicatedLabelIds = new HashSet<Guid>();
            // Wires that are themselves selected are skipped because their labels were already
            // copied with the wire. ToList snapshots the matches because the loop adds to the same
            // Labels list.
            if (labels.Count > 0)
                foreach (var w in data.Wires.Where(w => !wires.Contains(w.Id)))
                    foreach (var lbl in w.Labels.Where(l => labels.Contains(l.Id)).ToList())
                    {
                        var copy = DeepClone(lbl);
                        copy.Id = Guid.NewGuid();
                        copy.Offset = offset(lbl.Offset);
                        w.Labels.Add(copy);
                        duplicatedLabelIds.Add(copy.Id);
                    }

            // Commit the copies.
            foreach (var s in newSymbols) { data.Symbols.Add(s); vm.Symbols.Add(s); }
            foreach (var a in newAnnotations) { data.TextAnnotations.Add(a); vm.Annotations.Add(a); }
            foreach (var i in newImages) data.Images.Add(i);
            foreach (var w in newWires) { data.Wires.Add(w); vm.Wires.Add(w); }

            // Leave the duplicates selected.
            vm.ClearAllSelections();
            _selectedImageId = null;
            foreach (var s in newSymbols) vm.SelectedSymbolIds.Add(s.Id);
            foreach (var w in newWires) vm.SelectedWireIds.Add(w.Id);
            foreach (var a in newAnnotations) vm.SelectedAnnotationIds.Add(a.Id);
            foreach (var i in newImages) vm.SelectedImageIds.Add(i.Id);
            foreach (var lid in duplicatedLabelIds) vm.SelectedWireLabelIds.Add(lid);
            // The single-item properties are set only when the copy is exactly one symbol, or
            // exactly one wire, and nothing else. Duplicating one symbol and one wire sets
            // neither.
            if (newSymbols.Count == 1 && newWires.Count + newAnnotations.Count + newImages.Count + duplicatedLabelIds.Count == 0)
                vm.SelectedSymbol = newSymbols[0];
            else if (newWires.Count == 1 && newSymbols.Count + newAnnotations.Count + newImages.Count + duplicatedLabelIds.Count == 0)
                vm.SelectedWire = newWires[0];
            vm.NotifySelectionChanged();
            RefreshCanvas();
            return true;
        }

        /// <summary>Marks a copied symbol's pin as connected to the duplicated wire.</summary>
        private static void MarkPinConnected(List<SymbolInstance> symbols, Guid? symbolId, Guid? pinId, Guid wireId)
        {
            // Does nothing when either end id is missing, or when the symbol or pin is not among
            // the given copies.
            if (symbolId == null || pinId == null) return;
            var sym = symbols.FirstOrDefault(x => x.Id == symbolId);
            var pin = sym?.Pins.FirstOrDefault(p => p.Id == pinId);
            if (pin != null)
            {
                pin.IsConnected = true;
                pin.ConnectedWireId = wireId;
            }
        }

        /// <summary>
        /// Selects the item under the click (walking up the visual tree, then falling back to the
        /// closest wire) and applies the armed edit tool to it. Returns to Select when the tool acted.
        /// </summary>
        private void ApplyEditToolAt(Point position)
        {
            if (_viewModel == null) return;
            // The tool is read first, and the selection is cleared, so the tool acts only on the
            // clicked item.
            var tool = _currentTool;
            _viewModel.ClearAllSelections();
            _selectedImageId = null;
            var selected = false;
            // The walk starts at the hit visual and climbs toward DrawingCanvas. The first element
            // with a recognized Tag wins, so the innermost tagged element decides.
            for (DependencyObject? visual = HitVisibleVisual(position);
                 visual != null && visual != DrawingCanvas;
                 visual = VisualTreeHelper.GetParent(visual))
            {
                if (visual is not System.Windows.FrameworkElement element)
                    continue;

                switch (element.Tag)
                {
                    case WireLabelTag labelTag:
                        _viewModel.SelectedWireLabelIds.Add(labelTag.Label.Id);
                        selected = true;
                        break;
                    // Clicking a component label selects its owning symbol, so the tool acts on
                    // the symbol itself.
                    case ComponentLabelTag labelTag:
                        _viewModel.SelectedSymbol = labelTag.Symbol;
                        selected = true;
                        break;
                    case SymbolInstance symbol:
                        _viewModel.SelectedSymbol = symbol;
                        selected = true;
                        break;
                    case TextAnnotation annotation:
                        _viewModel.SelectedAnnotationIds.Add(annotation.Id);
                        selected = true;
                        break;
                    case SchematicImage image:
                        _selectedImageId = image.Id;
                        selected = true;
                        break;
                    case WireConnection wire:
                        _viewModel.SelectedWire = wire;
                        selected = true;
                        break;
                }
                if (selected) break;
            }

            if (!selected)
            {
                // Converts 8 screen pixels to canvas units and clamps the result to 3–24. Zoom 2
                // gives 4; zoom 4 gives 2, raised to 3; zoom 0.25 gives 32, capped at 24. The .01
                // floor avoids dividing by zero.
                var tolerance = Math.Clamp(8 / Math.Max(_zoom, .01), 3, 24);
                var hit = HitTestClosestWire(new Point2D(position.X, position.Y), tolerance);
                if (hit.HasValue)
                {
                    _viewModel.SelectedWire = hit.Value.Item1;
                    selected = true;
                }
            }

            // PerformEditTool runs only when something was selected. If it fails, the redraw shows
            // the cleared or new selection.
            if (selected && PerformEditTool(tool))
                SetTool("Select");
            else
                RefreshCanvas();
        }

        /// <summary>
        /// Zooms to/from the marquee. Zoom In fits it to the view; Zoom Out scales the zoom by the
        /// marquee's share of the visible area. Both center the view on the marquee.
        /// Saves the pre-zoom state first (see PushZoomHistory).
        /// </summary>
        private void PerformMarqueeZoom(Point start, Point end, bool zoomOut)
        {
            PushZoomHistory();
            // Normalizes the rectangle so a drag in any direction gives a positive width and
            // height.
            var rect = new Rect(Math.Min(start.X, end.X), Math.Min(start.Y, end.Y),
                                Math.Abs(end.X - start.X), Math.Abs(end.Y - start.Y));
            double viewWidth = CanvasContainer.ActualWidth;
            double viewHeight = CanvasContainer.ActualHeight;
            // A zero-size view or marquee leaves zoom and pan unchanged.
            if (viewWidth <= 0 || viewHeight <= 0 || rect.Width <= 0 || rect.Height <= 0) return;

            if (zoomOut)
            {
                // These are the canvas units currently visible. The marquee's share of them scales
                // the zoom: a 1000-pixel view at zoom 2 shows 500 units, so a 250-unit marquee
                // gives factor 0.5 and a new zoom of 1.
                double currentViewWidth = viewWidth / _zoom;
                double currentViewHeight = viewHeight / _zoom;
                double factorX = rect.Width / currentViewWidth;
                double factorY = rect.Height / currentViewHeight;
                // The larger axis ratio is used, so the zoom drops less. The 0.01 floor stops a
                // tiny marquee from driving the zoom toward zero before clamping.
                double factor = Math.Max(factorX, factorY);
                if (factor < 0.01) factor = 0.01;
                double newZoom = Math.Clamp(_zoom * factor, MinZoom, MaxZoom);

                double centerX = rect.Left + rect.Width / 2;
                double centerY = rect.Top + rect.Height / 2;
                _zoom = newZoom;
                ZoomTransform.ScaleX = _zoom;
                ZoomTransform.ScaleY = _zoom;
                // Pan = −center × zoom + half the view, which puts the marquee center at the
                // middle of the view.
                PanTransform.X = -centerX * _zoom + viewWidth / 2;
                PanTransform.Y = -centerY * _zoom + viewHeight / 2;
            }
            else
            {
                double scaleX = viewWidth / rect.Width;
                double scaleY = viewHeight / rect.Height;
                // The smaller scale makes the whole marquee fit. A 1000×600 view and a 200×200
                // marquee give min(5, 3) = 3.
                double newZoom = Math.Min(scaleX, scaleY);
                newZoom = Math.Clamp(newZoom, MinZoom, MaxZoom);

                double centerX = rect.Left + rect.Width / 2;
                double centerY = rect.Top + rect.Height / 2;
                _zoom = newZoom;
                ZoomTransform.ScaleX = _zoom;
                ZoomTransform.ScaleY = _zoom;
                PanTransform.X = -centerX * _zoom + viewWidth / 2;
                PanTransform.Y = -centerY * _zoom + viewHeight / 2;
            }
            // Shows the zoom as a whole percentage; zoom 1.5 shows "150%".
            ZoomDisplay.Text = $"{_zoom * 100:F0}%";
        }

        private void HandleNetNameClick(Point2D position)
        {
            if (_viewModel == null) return;

            // Uses a hit tolerance of 10 and shows a message instead of a dialog when no wire is
            // near.
            var wire = _viewModel.HitTestWire(position, 10);
            if (wire == null)
            {
                ThemedMessageBox.Show(
                    "No wire found at click position.\nClick directly on a wire to assign a net name.",
                    "Net Name",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var dialog = new NetNameInputDialog(string.IsNullOrEmpty(wire.Signal) ? "" : wire.Signal);
            dialog.Owner = Window.GetWindow(this);
            if (dialog.ShowDialog() == true)
            {
                // Signal is assigned even when the name is empty, which clears the wire's net
                // name.
                wire.Signal = dialog.NetName;

                if (!string.IsNullOrEmpty(dialog.NetName))
                {
                    // Only the first Signal label is updated. A new one is added at the middle of
                    // segment 0, offset 15 units up.
                    var existing = wire.Labels.Find(l => l.LabelType == WireLabelType.Signal);
                    if (existing != null)
                    {
                        existing.Text = dialog.NetName;
                    }
                    else
                    {
                        wire.Labels.Add(new WireLabel
                        {
                            Text = dialog.NetName,
                            LabelType = WireLabelType.Signal,
                            SegmentIndex = 0,
                            PositionT = 0.5,
                            Offset = new Point2D(0, -15),
                            FontSize = 10,
                            IsVisible = true
                        });
                    }
                }
                else
                {
                    // An empty name removes every Signal label. Nothing is redrawn if the dialog
                    // is cancelled.
                    wire.Labels.RemoveAll(l => l.LabelType == WireLabelType.Signal);
                }

                RefreshCanvas();
            }
        }

        private void DuplicateSelected()
        {
            if (_viewModel == null) return;
            // Runs the view model's command rather than DuplicateSelection, so this path is
            // separate from the Duplicate tool.
            _viewModel.DuplicateSelectedCommand.Execute(null);
            RefreshCanvas();
        }

        private void EnsurePaintTemplateSelected()
        {
            // An existing choice is kept. Otherwise the fallbacks are, in order: the library's
            // default template id, a template named "Function" in any case, the first library
            // template, and the first built-in default. A default id that matches nothing falls
            // through to the next step.
            if (_selectedPaintTemplate != null)
                return;

            var library = ConnectorLibraryService.Instance;
            if (library.DefaultWireAttributeTemplateId is Guid defId)
                _selectedPaintTemplate = library.WireAttributeTemplates.FirstOrDefault(t => t.Id == defId);

            _selectedPaintTemplate ??= library.WireAttributeTemplates.FirstOrDefault(t =>
                string.Equals(t.Name, "Function", StringComparison.OrdinalIgnoreCase));
            // The field can still be null if both the library and the built-in defaults are empty.
            _selectedPaintTemplate ??= library.WireAttributeTemplates.FirstOrDefault()
                ?? WireAttributeTemplate.DefaultTemplates.FirstOrDefault();
        }

        public void ArmPaintTool()
        {
            EnsurePaintTemplateSelected();
            // Arming from here sets the sticky flag, while the dialog path in ActivatePaintMode
            // clears it.
            _stickyPaintMode = true;
            SetTool("PaintAttributes");
        }

        public void ActivatePaintMode()
        {
            var dialog = new WireAttributeEditorDialog(_selectedPaintTemplate);
            dialog.Owner = Window.GetWindow(this);
            // Painting starts only if the dialog is confirmed, asked to start painting and returns
            // a template. Otherwise an active paint tool is turned back to Select.
            if (dialog.ShowDialog() == true && dialog.StartPainting && dialog.PaintTemplate != null)
            {
                _selectedPaintTemplate = dialog.PaintTemplate;
                _stickyPaintMode = false;
                SetTool("PaintAttributes");
            }
            else if (_currentTool == "PaintAttributes")
            {
                SetTool("Select");
            }
        }

        private void ShowVerticalGuide(double canvasX)
        {
            VerticalGuide.X1 = canvasX;
            VerticalGuide.Y1 = 0;
            VerticalGuide.X2 = canvasX;
            // The line spans the canvas height. 10000 is used while the canvas has no measured
            // height yet, since ActualHeight is 0 then.
            VerticalGuide.Y2 = DrawingCanvas.ActualHeight > 0 ? DrawingCanvas.ActualHeight : 10000;
            VerticalGuide.Visibility = Visibility.Visible;
        }

        private void HideVerticalGuide()
        {
            VerticalGuide.Visibility = Visibility.Collapsed;
        }

        private void ShowHorizontalGuide(double canvasY)
        {
            HorizontalGuide.X1 = 0;
            HorizontalGuide.Y1 = canvasY;
            // Same rule as the vertical guide: the full canvas width, or 10000 before layout.
            HorizontalGuide.X2 = DrawingCanvas.ActualWidth > 0 ? DrawingCanvas.ActualWidth : 10000;
            HorizontalGuide.Y2 = canvasY;
            HorizontalGuide.Visibility = Visibility.Visible;
        }

        private void HideHorizontalGuide()
        {
            HorizontalGuide.Visibility = Visibility.Collapsed;
        }
    }
}
