using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using IxdeLor.Models;
using IxdeLor.Services;
using UndoAction = IxdeLor.Services.UndoAction;
using IxdeLor.ViewModels;

namespace IxdeLor.Views
{
    public partial class FormboardCanvas
    {
        /// <summary>
        /// Opens a file dialog and sets one image's light- or dark-mode render from the picked
        /// file's raw bytes.
        /// </summary>
        private void ChooseImageAppearance(FormboardImage image, bool isDark)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Choose the image for " + (isDark ? "dark" : "light") + " mode",
                Filter = ImageFileFilter,
            };
            if (dialog.ShowDialog() != true) return;
            try
            {
                byte[] bytes = File.ReadAllBytes(dialog.FileName);

                //  Validate that the bytes decode as an image before applying them.
                using (var ms = new MemoryStream(bytes))
                {
                    var decode = new BitmapImage();
                    decode.BeginInit();
                    // OnLoad makes EndInit decode the whole stream at once, so a file that is not
                    // an image throws here, and the stream can be disposed right after the using
                    // block.
                    decode.CacheOption = BitmapCacheOption.OnLoad;
                    decode.StreamSource = ms;
                    decode.EndInit();
                }

                // Only reached once the decode succeeded. The raw file bytes are stored, not the
                // decoded bitmap.
                UpdateImageAppearance(image, bytes, isDark);
            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show("That file could not be read as an image:\n\n" + ex.Message,
                    "Appearance Image", MessageBoxButton.OK, Window.GetWindow(this));
            }
        }

        /// <summary>
        /// Sets one image's light- or dark-mode appearance (bytes null → remove) and registers
        /// the undo.
        /// </summary>
        private void UpdateImageAppearance(FormboardImage image, byte[] bytes, bool isDark)
        {
            //  The current render for this mode, so an undo restores it.
            byte[] before = isDark ? image.DarkImageData : image.LightImageData;
            // The previous render is captured before applying. A null here means the mode had no
            // render, and undo passes that null back.
            ApplyImageAppearance(image, bytes, isDark);

            // Without a view model the change is still applied but cannot be undone.
            _viewModel?.UndoManager.RegisterAction(new UndoAction
            {
                Type = UndoActionType.UpdateImage,
                Description = (bytes == null
                        ? "Remove " + (isDark ? "dark" : "light") + " mode image"
                        : "Set " + (isDark ? "dark" : "light") + " mode image"),
                Snapshot = new UndoSnapshot { ElementId = image.Id },
                UndoCallback = () =>
                {
                    ApplyImageAppearance(image, before, isDark);
                    // The appearance panel is reloaded only if this image is still the selection.
                    if (_viewModel?.SelectedImage == image) ReloadAppearancePanel(image);
                },
                RedoCallback = () =>
                {
                    ApplyImageAppearance(image, bytes, isDark);
                    if (_viewModel?.SelectedImage == image) ReloadAppearancePanel(image);
                }
            });
        }

        /// <summary>
        /// Remembers one committed wire dimension label so RedrawDimLabels leaves it alone; also
        /// indexed by wire so a drag refresh can retire just the moved wire's labels.
        /// </summary>
        private void RecordDimPosition(Guid wireId, string posKey)
        {
            // Lists are created lazily per wire. A repeated key is added again, not de-duplicated.
            if (!_dimPositionsByWire.TryGetValue(wireId, out var positions))
                _dimPositionsByWire[wireId] = positions = new List<string>();
            positions.Add(posKey);
        }

        /// <summary>
        /// Regenerates the length labels of the wires a drag actually changed, leaving unchanged
        /// wires' labels untouched. Stamps (not point values) pick the wires: a real change
        /// always moves the stamp.
        /// </summary>
        private void RefreshMovedLengthLabels(List<MergedWireSegment> mergedSegments)
        {
            if (_viewModel == null || !_showDimensions || HarnessOnlyRender || _wireStampsAtDragStart == null) return;
            var moved = new List<FormboardWire>();
            foreach (var wire in _viewModel.Wires)
            {
                double stamp = CoveringShapeStamp(wire);
                // The baseline is the stamp from this drag's last label refresh, or failing that
                // the drag-start stamp. A wire missing from both, such as one added during the
                // drag, is skipped.
                if (!(_lengthLabelStamps.TryGetValue(wire.Id, out double last) || _wireStampsAtDragStart.TryGetValue(wire.Id, out last)))
                    continue;
                if (Math.Abs(last - stamp) < 0.001) continue;
                // Move the baseline forward so the next refresh in the same drag only redraws
                // wires that changed again.
                _lengthLabelStamps[wire.Id] = stamp;
                moved.Add(wire);
            }
            if (moved.Count == 0) return;
            var movedIds = moved.Select(w => w.Id).ToHashSet();
            //  Retire the moved wires' old labels from the overlay and forget the positions
            //  they held, so each new label draws at whatever position its segment now has.
            for (int i = DimensionsLayer.Children.Count - 1; i >= 0; i--)
            {
                if (DimensionsLayer.Children[i] is not FrameworkElement fe) continue;
                if (!(fe.Tag is LegDimensionTag ldt && movedIds.Contains(ldt.Wire.Id))
                    && !(fe.Tag is SegmentDimensionTag sdt && movedIds.Contains(sdt.Wire.Id))) continue;
                DimensionsLayer.Children.RemoveAt(i);
            }
            foreach (var wire in moved)
            {
                // Freeing the positions lets the redrawn labels take the slots their old labels
                // held.
                if (_dimPositionsByWire.Remove(wire.Id, out var positions))
                    foreach (var p in positions) _drawnDimPositions.Remove(p);
            }
            var secondaryByWire = ComputeSecondarySegments(mergedSegments);
            foreach (var wire in moved)
            {
                var allPoints = wire.GetAllPoints();
                // A wire with fewer than two points has no segment to label. Its old labels were
                // already removed above, so it ends up with none.
                if (allPoints.Count < 2) continue;
                secondaryByWire.TryGetValue(wire.Id, out var sec);
                // Segment labels are drawn only when the wire asks for them and has no
                // ZukenSource. All other wires get leg labels.
                if (wire.ShowSegmentLengths && wire.ZukenSource == null)
                    DrawWireSegmentDimensionLabels(wire, allPoints, sec, _drawnDimPositions);
                else
                    DrawWireLegDimensionLabels(wire, allPoints, sec, _drawnDimPositions);
            }
        }
        private void SnapshotWireShapes()
        {
            // Cleared at each drag start, so baselines from an earlier drag never carry over.
            _lengthLabelStamps.Clear();   // a fresh label epoch per drag
            // With no view model both baselines are null. RefreshAfterDrag then does a full redraw
            // and RefreshMovedLengthLabels does nothing.
            if (_viewModel == null) { _wireStampsAtDragStart = null; _nodeRotationsAtDragStart = null; return; }
            var stamps = new Dictionary<Guid, double>(_viewModel.Wires.Count);
            foreach (var wire in _viewModel.Wires)
                stamps[wire.Id] = CoveringShapeStamp(wire);
            _wireStampsAtDragStart = stamps;
            // ToDictionary throws if two nodes share an Id.
            _nodeRotationsAtDragStart = _viewModel.Nodes.ToDictionary(n => n.Id, n => n.Rotation);
        }

        /// <summary>Every content layer, bottom to top.</summary>
        private IEnumerable<Canvas> ContentLayers()
        {
            yield return SegmentsLayer; yield return CoveringsLayer; yield return ConnectorsLayer;
            yield return NodesLayer; yield return SplicesLayer; yield return DimensionsLayer; yield return TablesLayer;
            yield return AnnotationsLayer; yield return DesignatorsLayer;
        }

        /// <summary>All visuals on the connector and designator layers.</summary>
        private IEnumerable<UIElement> ConnectorVisuals()
        {
            foreach (UIElement child in ConnectorsLayer.Children) yield return child;
            foreach (UIElement child in DesignatorsLayer.Children) yield return child;
        }


        /// <summary>
        /// Removes every visual whose tag matches from every content layer — the shared
        /// loop behind redrawing a model's changed items.
        /// </summary>
        private void RemoveVisuals(Func<object, bool> tagMatches)
        {
            foreach (var layer in ContentLayers())
            {
                // Walking backwards keeps the remaining indices valid while removing.
                for (int i = layer.Children.Count - 1; i >= 0; i--)
                {
                    if (layer.Children[i] is not FrameworkElement fe) continue;
                    var tag = fe.Tag;
                    // The predicate only ever receives non-null tags.
                    if (tag == null || !tagMatches(tag)) continue;
                    layer.Children.RemoveAt(i);
                }
            }
        }



        internal void RefreshAfterDrag(object dragData)
        {
            if (_viewModel == null) return;
            //  No start stamps or no cached segments: there's no baseline to diff against,
            //  so the incremental path can't produce correct labels. Fall back to the full redraw.
            if (_currentMergedSegments == null || _wireStampsAtDragStart == null)
            {
                RefreshCanvas();
                return;
            }
            // The finally block clears the baselines on every path, so each drag must take a fresh
            // snapshot first.
            try
            {
                var models = CollectDraggedModels(dragData);
                // A null result means the dragged items could not be determined.
                if (models == null) { RefreshCanvas(); return; }
                models.AddRange(_labelsMovedByDrag);
                RefreshAfterDragCore(models);
            }
            catch (Exception ex)
            {
                //  Never let a refresh glitch abort the resume that follows — a full redraw is the
                //  safe fallback.
                LogService.Error(nameof(FormboardCanvas), "Incremental refresh failed; redrawing the canvas", ex);
                RefreshCanvas();
            }
            finally { _wireStampsAtDragStart = null; _nodeRotationsAtDragStart = null; _labelsMovedByDrag = new(); }
        }
        private void RefreshAfterDragCore(List<object> models)
        {
            var vm = _viewModel;
            var clock = Stopwatch.StartNew();
            if (_wireDragOverlay != null) SegmentsLayer.Children.Remove(_wireDragOverlay);   // rebuilt by the redraws
            // Elements hidden for the drag are shown again before the redraws.
            foreach (var el in _hiddenForDrag) el.Visibility = Visibility.Visible;
            _hiddenForDrag.Clear();
            double tRestore = clock.Elapsed.TotalMilliseconds;
            //  Every node's dimensions are recomputed; nodes whose rotation changed are redrawn.
            var rotatedNodes = _nodeRotationsAtDragStart;
            foreach (var node in vm.Nodes) PrecomputeNodeDimensions(node);
            // With no rotation snapshot, every node is redrawn. A node missing from the snapshot
            // is also redrawn, as is one whose rotation moved by more than 0.01.
            foreach (var node in vm.Nodes)
                if (rotatedNodes == null || !rotatedNodes.TryGetValue(node.Id, out var rot) || Math.Abs(rot - node.Rotation) > 0.01)
                    models.Add(node);
            //  Wires whose stamp changed since the drag began, plus any dragged wires, go
            //  through the shared wire redraw.
            var wiresToRedraw = new List<FormboardWire>();
            foreach (var wire in vm.Wires)
            {
                // A wire with no start stamp, such as one created during the drag, is always
                // redrawn.
                if (!_wireStampsAtDragStart.TryGetValue(wire.Id, out var stampAtDrag) ||
                    Math.Abs(stampAtDrag - CoveringShapeStamp(wire)) > 0.001)
                    wiresToRedraw.Add(wire);
            }
            // Dragged wires are redrawn even when their stamp did not change.
            foreach (var fw in models.OfType<FormboardWire>())
                if (!wiresToRedraw.Contains(fw)) wiresToRedraw.Add(fw);
            double tPrepare = clock.Elapsed.TotalMilliseconds;
            // With wires hidden nothing is drawn, but the merged segments are still recomputed so
            // later label refreshes see the new geometry.
            if (_showWires)
                RedrawWires(wiresToRedraw);
            else
            {
                EnsureSplineVisualPaths();
                _currentMergedSegments = ComputeMergedSegments();
            }
            double tWires = clock.Elapsed.TotalMilliseconds;
            //  Redraw changed elements only.
            foreach (var model in models.Distinct().Where(m => m is not FormboardWire)) RedrawElement(model);
            double tElements = clock.Elapsed.TotalMilliseconds;
            // Redraws detach old visuals. Entries whose parts no longer have a parent are dropped
            // before the highlights are rebuilt.
            _selectionStyledText.RemoveAll(stv => stv.SelPart?.Parent == null || stv.BasePart?.Parent == null);
            RefreshSelectionHighlights();
            RecordDrawnSelectionState();

            CanvasRefreshed?.Invoke(this, EventArgs.Empty);
            // Each timing is cumulative milliseconds since the clock started, not the length of
            // one phase. For example, restore=2 prepare=5 means preparing took about 3 ms.
            LastIncrementalProfile = $"restore={tRestore:F0} prepare={tPrepare:F0} wires={tWires:F0} ({_lastRedrawStats}) elements={tElements:F0} finish={clock.Elapsed.TotalMilliseconds:F0}";
        }

        /// <summary>The models a drag actually moved — null when we can't trust it.</summary>
        private List<object> CollectDraggedModels(object dragData)
        {
            var vm = _viewModel;
            var models = new List<object>();
            if (dragData != null)
            {
                var owner = DragOwner(dragData);
                // Drag data of an unrecognised type gives no owner, which forces a full redraw.
                if (owner == null) return null;         // unknown source → full redraw
                models.Add(owner);
            }
            // Selected items are gathered only for a multi-selection. A single drag relies on the
            // owner alone.
            if (TotalMultiSelectionCount > 1)
            {
                //  A sidebar drag with a selection live hands over no model for the selected
                //  items, so fall back to the full redraw.
                if (_sidebarHighlightId != Guid.Empty) return null;
                //  Collect only the dragged items themselves.
                AddIfSelected(_selectedNodes, vm.Nodes, n => n.Id);
                // Designator, part-number and manufacturer selections hold node ids, so they
                // resolve to nodes.
                AddIfSelected(_selectedDesignators.Concat(_selectedPartNumbers).Concat(_selectedManufacturers), vm.Nodes, n => n.Id);
                AddIfSelected(_selectedSplices, vm.Splices, s => s.Id);
                AddIfSelected(_selectedBranchNodes, vm.BranchNodes, b => b.Id);
                AddIfSelected(_selectedLooseEnds, vm.LooseEnds, l => l.Id);
                AddIfSelected(_selectedAnnotations, vm.Annotations, a => a.Id);
                AddIfSelected(_selectedImages, vm.Images, i => i.Id);
                AddIfSelected(_selectedNotes, vm.Notes, n => n.Id);
                AddIfSelected(_selectedDimensions.Concat(_selectedDimensionLabels), vm.Dimensions, d => d.Id);
                AddIfSelected(_selectedArrows, vm.Arrows, a => a.Id);
                AddIfSelected(_selectedShapes, vm.Shapes, s => s.Id);
                //  Selected connection tables map back to their owning node, splice or table.
                foreach (var tableId in _selectedTables)
                {
                    // Auto tables share ids derived from their node or splice. A node match wins
                    // over a splice, and a splice over a standalone table.
                    object tableModel =
                        vm.Nodes.FirstOrDefault(n => AutoTableId(n.Id) == tableId) ??
                        (object)vm.Splices.FirstOrDefault(s => AutoTableId(s.Id) == tableId) ??
                        vm.ConnectionTables.FirstOrDefault(t => t.Id == tableId);
                    if (tableModel != null) models.Add(tableModel);
                }
            }
            return models;

            void AddIfSelected<T>(IEnumerable<Guid> ids, IEnumerable<T> items, Func<T, Guid> idOf) where T : class
            {
                // The same model can be added by several of these calls. The Distinct in
                // RefreshAfterDragCore absorbs the duplicates.
                var wanted = ids.ToHashSet();
                foreach (var item in items)
                    if (item != null && wanted.Contains(idOf(item))) models.Add(item);
            }
        }

        /// <summary>The model element a drag data object stands for — model elements pass
        /// through, tags map back to their owner; anything else yields null.</summary>
        private object DragOwner(object data)
        {
            return data switch
            {
                FormboardNode it => it,
                FormboardSplice it => it,
                BranchNode it => it,
                FormboardLooseEnd it => it,
                FormboardAnnotation it => it,
                FormboardNote it => it,
                FormboardImage it => it,
                BranchLabel it => it,
                DimensionAnnotation it => it,
                ArrowAnnotation it => it,
                ShapeAnnotation it => it,
                ConnectionTable it => it,
                FormboardWire it => it,
                NodeDesignatorTag tag => tag.Node,
                NodePartNumberTag tag => tag.Node,
                NodeManufacturerTag tag => tag.Node,
                ExtraViewTag tag => tag.Node,
                SpliceDesignatorTag tag => tag.Splice,
                BranchNodeLabelTag tag => tag.Node,
                LooseEndLabelTag tag => tag.LooseEnd,
                RevisionFlagTag tag => tag.Shape,
                PrintPageCornerTag tag => tag.Page,
                ImageResizeHandleTag tag => tag.Image,
                BranchDimensionLineTag tag => tag.Node,
                LabelBadgeTag tag => tag.Label,
                DimensionLabelTag tag => tag.Dimension,
                WireLabelTag tag => tag.Wire,
                SegmentDimensionTag tag => tag.Wire,
                LegDimensionTag tag => tag.Wire,
                SplineControlPointTag tag => tag.Wire,
                CoveringLabelTag tag => _viewModel.Wires.FirstOrDefault(w => w.Id == tag.WireId),
                WireCountLabelTag tag => PrimaryWireOf(tag.Segment),
                DiameterLabelTag tag => PrimaryWireOf(tag.Segment),
                _ => null
            };
        }

        private FormboardWire PrimaryWireOf(MergedWireSegment segment)
        {
            // Returns the first listed wire still present in the view model, or null when none
            // are.
            foreach (var id in segment.WireIds)
            {
                var wire = _viewModel.Wires.FirstOrDefault(w => w.Id == id);
                if (wire != null) return wire;
            }
            return null;
        }
    }
}
