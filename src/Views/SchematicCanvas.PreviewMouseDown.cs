/*
 * Routes each mouse press on the schematic canvas through one ordered chain of checks, and the
 * first branch that applies claims the press, usually by marking it handled and returning. The
 * order is: zoom gestures, the release lock, middle-button panning and the original-view block;
 * then twisted-pair picking, placement rotation and edit tools; then the select tool, which tries
 * handles, labels, Shift cycling, splices, the visual tree under the cursor and finally plain
 * bounds tests. A press that begins a drag records the start point and pre-drag snapshots in
 * fields, sets a drag flag and captures the mouse; nothing in this method moves anything.
 * Selection state is split between the view model's id collections and the canvas's own label and
 * connector-image selections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using IxdeLor.Models;
using IxdeLor.Services;

namespace IxdeLor.Views
{
    public partial class SchematicCanvas : UserControl
    {
        /// <summary>
        /// Preview mouse-down on the canvas: zoom gestures, panning, twisted-pair
        /// picking, placement rotation, edit tools and select-tool hit testing.
        /// </summary>
        private void Canvas_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Every press gives the canvas keyboard focus, including presses handled below.
            Focus();
            // Right-click during MarqueeZoom steps back one zoom level and
            // returns to Select.
            if (e.ChangedButton == MouseButton.Right && _currentTool == "MarqueeZoom" && !_isMarqueeZooming)
            {
                // This branch only runs while no marquee rectangle is being drawn
                // (_isMarqueeZooming is false), so a right press in the middle of a marquee falls
                // through to the checks below. It also comes before the release-lock check, so it
                // is reached even when that lock is on.
                PopZoomHistory();
                IxdeLor.Services.ZoomSounds.PlayZoomOut();
                SetTool("Select");
                // Sets the same flag the left+right chord sets below, so both gestures leave an
                // identical marker for the right-button release that follows this press.
                _suppressNextRightUp = true;
                e.Handled = true;
                return;
            }

            // Hard read-only lock: block ALL mouse input on the canvas (pan,
            // zoom, select) until the schematic is Released (unlocked to All).
            if (BlockedByReleaseLock(e))
            {
                // Everything below this point, including panning and chord zoom, is reached only
                // when BlockedByReleaseLock returns false.
                e.Handled = true;
                return;
            }

            // Detects a chord in either order: whichever button goes down second is ChangedButton,
            // and the first one still reports Pressed. For example, holding left and then pressing
            // right gives ChangedButton == Right with LeftButton == Pressed.
            if (((e.ChangedButton == MouseButton.Right && e.LeftButton == MouseButtonState.Pressed) ||
                 (e.ChangedButton == MouseButton.Left && e.RightButton == MouseButtonState.Pressed)) &&
                !_isPanning && !_isDragging && !_isDraggingShape)
            {
                // Left+right chord zooms to fit width (not while panning or dragging)
                _isSelecting = false;
                // The first button of the chord may have started a rubber-band selection, so the
                // flag is cleared and the rectangle is hidden and shrunk to zero size before the
                // zoom.
                SelectionRect.Visibility = Visibility.Collapsed;
                SelectionRect.Width = 0;
                SelectionRect.Height = 0;
                _suppressNextRightUp = true;
                ZoomToFitWidth();
                e.Handled = true;
                return;
            }

            // Middle button: pan
            if (e.ChangedButton == MouseButton.Middle && e.ButtonState == MouseButtonState.Pressed)
            {
                // The start point is taken relative to this control rather than DrawingCanvas,
                // together with the current pan offset. Panning is handled before the
                // original-view check, so it still works while that view is shown.
                _isPanning = true;
                _lastMousePosition = e.GetPosition(this);
                _panStart = new Point(PanTransform.X, PanTransform.Y);
                // Capture is taken on the control itself; the drag branches further down capture
                // on DrawingCanvas instead.
                CaptureMouse();
                e.Handled = true;
                return;
            }

            // Block all canvas interaction while in Original view mode.
            var z = _viewModel?.Data.ZukenDrawing;
            // Once the original view is on, every press other than panning, chord zoom and the
            // marquee zoom-out stops here. That includes edit tools and selection.
            if (z != null && z.ShowOriginal)
            {
                e.Handled = true;
                return;
            }

            // Twisted-pair pick mode.
            if (_twistedPairPickMode && _twistedPairSourceWire != null)
            {
                // Tests the right button's state, not ChangedButton, so any press made while the
                // right button is held cancels pick mode without pairing anything.
                if (e.RightButton == MouseButtonState.Pressed)
                {
                    _twistedPairPickMode = false;
                    _twistedPairSourceWire = null;
                    DrawingCanvas.Cursor = Cursors.Arrow;
                    e.Handled = true;
                    return;
                }
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    var pt = e.GetPosition(DrawingCanvas);
                    var target = new Point2D(pt.X, pt.Y);
                    // Searches within 12 canvas units of the click. If the click misses every
                    // wire, hits the source wire itself, or hits a wire that already has a
                    // TwistedPairGroupId, no group is created, but pick mode still ends below.
                    var hit = _viewModel?.HitTestWire(target, 12.0);
                    if (hit != null && hit.Id != _twistedPairSourceWire.Id)
                    {
                        // Refuse to add a wire that's already paired — would silently nest groups.
                        if (hit.TwistedPairGroupId == null)
                        {
                            var grp = _viewModel?.CreateTwistedPair(new List<Guid>
                            {
                                _twistedPairSourceWire.Id,
                                hit.Id
                            });
                            // The canvas is redrawn only when CreateTwistedPair returns a group; a
                            // null result leaves the drawing as it was.
                            if (grp != null) RefreshCanvas();
                        }
                    }
                    // Reached for any left press in pick mode, whether or not a pair was made, so
                    // each pick attempt is a single click.
                    _twistedPairPickMode = false;
                    _twistedPairSourceWire = null;
                    DrawingCanvas.Cursor = Cursors.Arrow;
                    e.Handled = true;
                    return;
                }
            }

            // Right-click: rotate symbol or connector preview
            if (e.RightButton == MouseButtonState.Pressed)
            {
                if (_placementMode != null)
                {
                    // Each right press turns the preview by a quarter turn and wraps at a full
                    // turn. For example, 270 gives (270 + 90) % 360 = 0. Symbol placement is
                    // checked first, so only one preview rotates per press.
                    _placementRotation = (_placementRotation + 90) % 360;
                    RefreshCanvas();
                    e.Handled = true;
                    return;
                }
                if (_connectorPlacementMode != null)
                {
                    _connectorPlacementRotation = (_connectorPlacementRotation + 90) % 360;
                    RefreshCanvas();
                    e.Handled = true;
                    return;
                }
            }

            // Edit tools apply their per-tool click behavior.
            if (e.LeftButton == MouseButtonState.Pressed && IsEditTool(_currentTool))
            {
                // The position is converted to DrawingCanvas coordinates, and every left press
                // under an edit tool ends here, whatever lies under the cursor.
                ApplyEditToolAt(e.GetPosition(DrawingCanvas));
                e.Handled = true;
                return;
            }

            // Default select-tool behavior
            if (e.LeftButton == MouseButtonState.Pressed && _currentTool == "Select")
            {
                // All select-tool hit tests below use this DrawingCanvas-relative point, converted
                // to Point2D where the view model needs it.
                var pos1 = e.GetPosition(DrawingCanvas);

                // Clear previous connector-image selections ONLY for clicks without Ctrl held.
                // This preserves multi-selection workflows: Ctrl+click adds to existing selection.
                if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                {
                    // Without Ctrl, connector-image selection is cleared at once. Component-label
                    // selection is only flagged for clearing, and the label branches below reset
                    // that flag when the press lands on a label.
                    _selectedConnectorImageSymbolId = null;
                    _selectedConnectorImageSymbolIds.Clear();
                    _pendingLabelSelectionClear = true;
                }

                // ── 1. Check if an existing selection handle or connector grip was grabbed ──
                if (CheckResizeHandleHit(pos1, e)) return;

                // Counts only symbols, wires and annotations; dimensions and images are left out.
                // For example, one selected symbol plus one selected wire gives 2, which skips the
                // label check.
                int totalSelected = (_viewModel?.SelectedSymbolIds.Count ?? 0) +
                                    (_viewModel?.SelectedWireIds.Count ?? 0) +
                                    (_viewModel?.SelectedAnnotationIds.Count ?? 0);

                // ── 2. Label hit test (single selection only) — DEFERRED clear ──
                // With at most one item selected, a left-click on a designator or
                // attribute value moves only the label just clicked. With more than
                // one item selected (totalSelected > 1) this label check is skipped,
                // so the selected group keeps its multi-label behaviour; don't change
                // that multi-selection path.
                if (_viewModel != null && totalSelected <= 1)
                {
                    // Check label hit FIRST against the actual hit-tested visual
                    // and walk up its parents looking for a label tag.
                    var hitVisual = HitVisibleVisual(pos1);
                    if (hitVisual != null)
                    {
                        DependencyObject? node = hitVisual;
                        // Walks from the hit visual up through its parents and stops at
                        // DrawingCanvas. At each level a pin label tag is tested before a
                        // component label tag.
                        while (node != null && node != DrawingCanvas)
                        {
                            if (node is FrameworkElement fe && fe.Tag is PinLabelTag hpl)
                            {
                                // The press landed on a label, so the deferred clear set above is
                                // cancelled.
                                _pendingLabelSelectionClear = false;
                                _isDraggingPinLabel = true;
                                _pinLabelDragMovedPastThreshold = false;
                                _dragPinLabelSymbol = hpl.Symbol;
                                _dragPinLabel = hpl.Pin;
                                _dragPinLabelElement = fe;
                                _pinLabelDragStart = pos1;
                                _pinLabelOriginalOffset = hpl.Pin.LabelOffset;
                                // Stores the element's canvas position with the pin's current
                                // label offset removed. For example, Left 150 with LabelOffset.X
                                // 30 gives a base X of 120.
                                _pinLabelElementBase = new Point(Canvas.GetLeft(fe) - hpl.Pin.LabelOffset.X,
                                                                 Canvas.GetTop(fe) - hpl.Pin.LabelOffset.Y);
                                DrawingCanvas.CaptureMouse();
                                e.Handled = true;
                                return;
                            }

                            if (node is FrameworkElement fe2 && fe2.Tag is ComponentLabelTag clHit)
                            {
                                var hsym = clHit.Symbol;
                                var hlt = clHit.LabelType;
                                // A component label is identified by the pair of its symbol id and
                                // its label type string, and this key is what
                                // _selectedComponentLabels holds.
                                var hKey = (hsym.Id, hlt);
                                bool isMulti = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);

                                // Option B: a plain click on an unselected label that
                                // sits on the component body bubbles up to the
                                // symbol-body handler instead of latching onto the label.
                                if (!isMulti
                                    && !Keyboard.Modifiers.HasFlag(ModifierKeys.Alt)
                                    && !_selectedComponentLabels.Contains(hKey)
                                    && LabelSitsOnBody(fe2, hsym))
                                {
                                    // Skipping the label moves the walk to the parent. If no other
                                    // label tag is found further up, the loop ends and the
                                    // symbol-body handling further down takes the press.
                                    node = VisualTreeHelper.GetParent(node);
                                    continue;
                                }

                                // Defer clear until mouse-up so a Ctrl+drag on an
                                // already-multi-selected label doesn't wipe the peers.
                                _pendingLabelSelectionClear = false;

                                if (isMulti)
                                {
                                    // Remove returns false when the key was absent, and in that
                                    // case the key is added, so one Ctrl+click toggles the label
                                    // in or out. No drag starts in this case.
                                    if (!_selectedComponentLabels.Remove(hKey))
                                        _selectedComponentLabels.Add(hKey);
                                    RefreshComponentLabelHighlightsDirect();
                                    e.Handled = true;
                                    return;
                                }

                                // A plain click on a label that is already selected keeps the
                                // whole label selection, so every selected label can be dragged
                                // together.
                                if (!_selectedComponentLabels.Contains(hKey))
                                {
                                    // Replace multi-selection with just this single label.
                                    // Also clear symbol / wire / annotation selections
                                    // so the click doesn't mix label and body selection UI.
                                    _selectedComponentLabels.Clear();
                                    _selectedComponentLabels.Add(hKey);
                                    _viewModel.SelectedSymbolIds.Clear();
                                    _viewModel.SelectedWireIds.Clear();
                                    _viewModel.SelectedAnnotationIds.Clear();
                                    _viewModel.SelectedDimensionIds.Clear();
                                    _viewModel.SelectedWireLabelIds.Clear();
                                    _viewModel.SelectedSymbol = null;
                                    _viewModel.SelectedWire = null;
                                }
                                // From here the press is a label drag. The snap frame, the
                                // original offset and the offsets of every co-selected label are
                                // captured now, before any movement.
                                _isDraggingComponentLabel = true;
                                _labelDragMovedPastThreshold = false;
                                _dragLabelSymbol = hsym;
                                _draggedLabelType = hlt;
                                _labelDragStart = pos1;
                                // Capture this label's snap-aware frame so
                                // _dragSnapTargets (built lazily on first drag move) knows
                                // exactly which rect the user started dragging. Frame stays
                                // unchanged for the whole drag (labels don't resize on drag).
                                _labelSnapStartRect = ComponentLabelBounds(hsym.Id, hlt);
                                _dragSnapTargets = null;
                                // Picks the offset field that matches the label type; any type
                                // other than Designator, Manufacturer or Notes falls through to
                                // ValueOffset.
                                _labelOriginalOffset = hlt == "Designator" ? hsym.LabelOffset
                                                       : hlt == "Manufacturer" ? hsym.ManufacturerLabelOffset()
                                                       : hlt == "Notes" ? hsym.NotesOffset
                                                       : hsym.ValueOffset;
                                // Snapshot initial offsets for ALL co-selected labels so
                                // multi-drag applies the same delta to every one of them.
                                _multiLabelDragInitialOffsets.Clear();
                                foreach (var key in _selectedComponentLabels)
                                {
                                    // Each selected label's symbol is looked up by id; a key whose
                                    // symbol is no longer in Symbols gets no snapshot.
                                    var labelSym = _viewModel.Symbols
                                        .FirstOrDefault(x => x.Id == key.SymbolId);
                                    if (labelSym != null)
                                        _multiLabelDragInitialOffsets[key] = GetComponentLabelOffset(labelSym, key.LabelType);
                                }
                                DrawingCanvas.CaptureMouse();
                                e.Handled = true;
                                // Highlights are refreshed after capture and after the press is
                                // marked handled, and only the label highlights are redrawn rather
                                // than the whole canvas.
                                RefreshComponentLabelHighlightsDirect();
                                return;
                            }
                            node = VisualTreeHelper.GetParent(node);
                        }
                    }
                }

                // Shift+click: cycle selection (topmost → next → next → topmost)
                bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
                // Shift cycles only when Ctrl is not held, so Ctrl+Shift goes to the normal
                // selection logic. When CycleSelectionAt returns false the press continues below.
                if (!ctrl && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) && _viewModel != null)
                {
                    if (CycleSelectionAt(new Point2D(pos1.X, pos1.Y)))
                    {
                        e.Handled = true;
                        return;
                    }
                    // Nothing to cycle — fall through to normal selection logic below
                }

                {
                    if (_viewModel != null)
                    {
                        var pos = new Point2D(pos1.X, pos1.Y);

                        // Splices are only hit-tested where no annotation lies
                        // under the cursor; an annotation there takes the click.
                        SymbolInstance? spliceHit = null;
                        // The splice search uses a 20-unit radius, which is wider than the 12-unit
                        // wire and waypoint radii used further down.
                        if (_viewModel.FindAnnotationAtPosition(pos) == null)
                        {
                            spliceHit = _viewModel.FindSpliceAtPosition(pos, 20.0);
                        }
                        if (spliceHit != null)
                        {
                            // Select the splice symbol
                            if (!ctrl)
                            {
                                // With Ctrl, the splice is added to the existing selection and
                                // never toggled off. Without Ctrl, it replaces the symbol, wire,
                                // annotation and dimension selections.
                                _viewModel.SelectedSymbolIds.Clear();
                                _viewModel.SelectedWireIds.Clear();
                                _viewModel.SelectedAnnotationIds.Clear();
                                _viewModel.SelectedDimensionIds.Clear();
                            }
                            // Wire label selection is cleared in both cases, Ctrl or not.
                            _viewModel.SelectedWireLabelIds.Clear();
                            _viewModel.SelectedSymbolIds.Add(spliceHit.Id);
                            _viewModel.SelectedSymbol = spliceHit;
                            _viewModel.SelectedWire = null;
                            // Set up drag snapshots
                            _multiDragInitialPositions.Clear();
                            _multiDragInitialWireWaypoints.Clear();
                            _multiDragInitialAnnotationPositions.Clear();
                            _multiDragInitialWireLabelOffsets.Clear();
                            foreach (var id in _viewModel.SelectedSymbolIds)
                            {
                                var s = _viewModel.Symbols.FirstOrDefault(si => si.Id == id);
                                if (s != null)
                                    _multiDragInitialPositions[id] = s.Position;
                            }
                            // The undo state is saved at the press, before any movement, so even a
                            // click that never moves the splice records an undo step.
                            _viewModel.SaveUndoState();
                            _isDragging = true;
                            _dragSymbol = spliceHit;
                            _symbolDragEngaged = false;
                            _dragStart = pos1;
                            _dragOriginalPosition = spliceHit.Position;
                            _isDraggingComponentLabel = false;
                            DrawingCanvas.CaptureMouse();
                            e.Handled = true;
                            RefreshCanvas();
                            return;
                        }
                    }

                    // Use visible visual hit-test (skips Tag=null wire-joint
                    // ellipses that would shadow the label under varying Z-order).
                    DependencyObject? visibleVisual = HitVisibleVisual(pos1);
                    // When no visible element lies under the cursor, the method returns here
                    // without marking the press handled, and the bounds-based fallback at the end
                    // is not reached.
                    if (visibleVisual == null) return;

                    // Walks upward from the hit element. Untagged elements are skipped, and a tag
                    // of a type none of the branches recognise also moves the walk to the parent,
                    // so the first recognised tag wins.
                    for (DependencyObject? check = visibleVisual; check != null && check != DrawingCanvas; check = VisualTreeHelper.GetParent(check))
                    {
                        if (!(check is FrameworkElement fe) || fe.Tag == null) continue;

                        // --- Symbol (component) body click ---
                        // Also handle connector images on click (find their parent symbol)
                        SymbolInstance? clickedSymbol = null;
                        bool isConnectorImageClick = false;

                        if (fe.Tag is SymbolInstance symInst)
                        {
                            clickedSymbol = symInst;
                        }
                        else if (fe.Tag is ValueTuple<string, SymbolInstance> tagged && tagged.Item1 == "ConnectorImage")
                        {
                            clickedSymbol = tagged.Item2;
                            isConnectorImageClick = true;
                        }

                        if (clickedSymbol != null)
                        {
                            var symbol = clickedSymbol;
                            // Double-click (Left, ClickCount==2, no modifiers) on a
                            // connector body opens its properties.
                            if (!isConnectorImageClick
                                && symbol.Type == SymbolType.Connector
                                && e.ChangedButton == MouseButton.Left
                                && e.ClickCount == 2
                                && Keyboard.Modifiers == ModifierKeys.None)
                            {
                                e.Handled = true;
                                _viewModel.SelectedSymbolIds.Clear();
                                _viewModel.SelectedSymbolIds.Add(symbol.Id);
                                OpenSymbolProperties(symbol);
                                RefreshCanvas();
                                return;
                            }
                            // Single-click on a connector image: select it and start
                            // an image drag.
                            if (isConnectorImageClick && !ctrl)
                            {
                                // A plain image click clears every view-model selection, so image
                                // selection and body selection do not show at the same time.
                                _viewModel.SelectedSymbolIds.Clear();
                                _viewModel.SelectedWireIds.Clear();
                                _viewModel.SelectedAnnotationIds.Clear();
                                _viewModel.SelectedDimensionIds.Clear();
                                _viewModel.SelectedWireLabelIds.Clear();
                                _viewModel.SelectedSymbol = null;
                                _viewModel.SelectedWire = null;
                                // Left-drag an image MUST move the WHOLE CO-SELECTED SET
                                // that was already toggled into the selection via ctrl+click. Never
                                // replace that set. Snapshot every currently-selected image id's
                                // offset so the block-move applies the same delta to every one.
                                _multiImageDragOriginalOffsets.Clear();
                                if (_selectedConnectorImageSymbolIds.Count > 1
                                    && _selectedConnectorImageSymbolIds.Contains(symbol.Id))
                                {
                                    foreach (var selId in _selectedConnectorImageSymbolIds)
                                    {
                                        var selSym = _viewModel.Symbols.FirstOrDefault(x => x.Id == selId);
                                        if (selSym != null) _multiImageDragOriginalOffsets[selId] = selSym.ConnectorImageOffset;
                                    }
                                }
                                else
                                {
                                    _selectedConnectorImageSymbolIds.Clear();
                                    _selectedConnectorImageSymbolIds.Add(symbol.Id);
                                }
                                // The clicked image becomes the primary selected image whichever
                                // set-up path ran above.
                                _selectedConnectorImageSymbolId = symbol.Id;

                                // No undo state is saved here. The pending flag is set instead,
                                // unlike the body drag, which saves at the press.
                                _connectorImageDragUndoPending = true;
                                _isDraggingConnectorImage = true;
                                _connectorImageDragSymbol = symbol;
                                _connectorImageDragStart = pos1;
                                _connectorImageOriginalOffset = symbol.ConnectorImageOffset;
                                _lastConnectorImageDragPos = pos1;
                                _dragConnectorImageElement = fe;
                                DrawingCanvas.CaptureMouse();
                                e.Handled = true;
                                RefreshConnectorImageHighlightsDirect();
                                return;
                            }
                            // Ctrl-click on a connector image toggles multi-selection.
                            if (isConnectorImageClick && ctrl)
                            {
                                if (_selectedConnectorImageSymbolIds.Contains(symbol.Id))
                                    _selectedConnectorImageSymbolIds.Remove(symbol.Id);
                                else
                                    _selectedConnectorImageSymbolIds.Add(symbol.Id);
                                // After the toggle, the primary image is the clicked one if it is
                                // still selected; otherwise it is the first remaining id.
                                // FirstOrDefault yields the default Guid for an empty set, and the
                                // check turns that into null.
                                _selectedConnectorImageSymbolId = _selectedConnectorImageSymbolIds.Contains(symbol.Id)
                                    ? symbol.Id
                                    : _selectedConnectorImageSymbolIds.FirstOrDefault() is Guid g && g != Guid.Empty
                                        ? g : (Guid?)null;
                                e.Handled = true;
                                RefreshConnectorImageHighlightsDirect();
                                return;
                            }
                            // Explicit Ctrl on component body (non-image)
                            if (ctrl)
                            {
                                // Ctrl on a body toggles only the symbol id; wires, annotations
                                // and dimensions stay selected.
                                if (_viewModel.SelectedSymbolIds.Contains(symbol.Id))
                                {
                                    _viewModel.SelectedSymbolIds.Remove(symbol.Id);
                                }
                                else
                                {
                                    _viewModel.SelectedSymbolIds.Add(symbol.Id);
                                }
                                _viewModel.SelectedSymbol = symbol;
                                _viewModel.SelectedWire = null;
                                e.Handled = true;
                                RefreshCanvas();
                                return;
                            }
                            // Plain click on component symbol, NOT a connector image:
                            // preserve multi-selection when clicking on a symbol that
                            // is already part of the selection (enables drag of all).
                            // Clear only when the click is on a symbol NOT in the selection.
                            {
                                // Clicking a symbol that is already selected keeps the rest of the
                                // selection so the whole group can be dragged. Clicking an
                                // unselected one first clears symbols, wires, annotations and
                                // dimensions.
                                if (!_viewModel.SelectedSymbolIds.Contains(symbol.Id))
                                {
                                    _viewModel.SelectedSymbolIds.Clear();
                                    _viewModel.SelectedWireIds.Clear();
                                    _viewModel.SelectedAnnotationIds.Clear();
                                    _viewModel.SelectedDimensionIds.Clear();
                                }
                                _viewModel.SelectedWireLabelIds.Clear(); // component body click clears wire grip dots
                                _viewModel.SelectedSymbolIds.Add(symbol.Id);
                                _viewModel.SelectedSymbol = symbol;
                                _viewModel.SelectedWire = null;
                                // Set up multi-drag snapshots for all selected items
                                _multiDragInitialPositions.Clear();
                                _multiDragInitialWireWaypoints.Clear();
                                _multiDragInitialAnnotationPositions.Clear();
                                _multiDragInitialWireLabelOffsets.Clear();
                                _multiDragInitialImagePositions.Clear();
                                _multiDragInitialDimensionPositions.Clear();
                                foreach (var id in _viewModel.SelectedSymbolIds)
                                {
                                    var s = _viewModel.Symbols.FirstOrDefault(si => si.Id == id);
                                    if (s != null)
                                        _multiDragInitialPositions[id] = s.Position;
                                }
                                // Each wire's waypoints are copied into a new list of new Point2D
                                // values, so the snapshot is separate from the wire's own waypoint
                                // list.
                                foreach (var id in _viewModel.SelectedWireIds)
                                {
                                    var w = _viewModel.Wires.FirstOrDefault(wr => wr.Id == id);
                                    if (w != null)
                                        _multiDragInitialWireWaypoints[id] = w.Waypoints.Select(wp => new Point2D(wp.X, wp.Y)).ToList();
                                }
                                foreach (var id in _viewModel.SelectedAnnotationIds)
                                {
                                    var a = _viewModel.Annotations.FirstOrDefault(ann => ann.Id == id);
                                    if (a != null)
                                        _multiDragInitialAnnotationPositions[id] = a.Position;
                                }
                                // Image positions come from GetSchematicData; when that returns
                                // null, no image snapshots are taken.
                                var sd = GetSchematicData();
                                if (sd != null)
                                {
                                    foreach (var id in _viewModel.SelectedImageIds)
                                    {
                                        var img = sd.Images.FirstOrDefault(i => i.Id == id);
                                        if (img != null)
                                            _multiDragInitialImagePositions[id] = img.Position;
                                    }
                                }
                                // A dimension is recorded as its start and end pair, since it has
                                // two positions rather than one.
                                foreach (var id in _viewModel.SelectedDimensionIds)
                                {
                                    var dim = _viewModel.Dimensions.FirstOrDefault(d => d.Id == id);
                                    if (dim != null)
                                        _multiDragInitialDimensionPositions[id] = (dim.Start, dim.End);
                                }
                                // The undo state is saved after the snapshots and before the drag
                                // flags are set, so it holds the pre-drag state.
                                _viewModel.SaveUndoState();
                                _isDragging = true;
                                _dragTarget = fe;
                                _dragSymbol = symbol;
                                _symbolDragEngaged = false;
                                _dragStart = pos1;
                                _dragOriginalPosition = symbol.Position;
                                _isDraggingComponentLabel = false;
                                _isDraggingConnectorImage = false;
                                // All other drag kinds are switched off so only the body drag is
                                // active for this press.
                                _isDraggingWireLabel = false;
                                _isDraggingAutoWireLabel = false;
                                _isDraggingAttrLabel = false;
                                _isDraggingTwistedPairLabel = false;
                                DrawingCanvas.CaptureMouse();
                                e.Handled = true;
                                RefreshCanvas();
                                return;
                            }
                        }

                        // --- Component-label clicks are handled in the label block
                        // above, before the body-drag path; labels are not
                        // re-inspected here.

                        // --- Wire click ---
                        if (fe.Tag is WireConnection wire)
                        {
                            // Collects the wires that are selected before this click changes
                            // anything: the primary wire first, then the other selected ids
                            // without repeating it. This list is what the wire-only redraw below
                            // receives.
                            var hitWires = new List<WireConnection>();
                            if (_viewModel.SelectedWire != null)
                                hitWires.Add(_viewModel.SelectedWire);
                            foreach (var wid in _viewModel.SelectedWireIds)
                            {
                                var w = _viewModel.Wires.FirstOrDefault(x => x.Id == wid);
                                if (w != null && w.Id != _viewModel.SelectedWire?.Id)
                                    hitWires.Add(w);
                            }

                            // Computed before the selection is changed, so it describes the
                            // selection the click started from.
                            bool wireHasBody = _viewModel.SelectedSymbol != null
                                || _viewModel.SelectedSymbolIds.Count > 0
                                || _viewModel.SelectedAnnotationIds.Count > 0
                                || _viewModel.SelectedDimensionIds.Count > 0
                                || _viewModel.SelectedImageIds.Count > 0;

                            // A wire-only selection without any twisted pair redraws
                            // just the wire selection visuals instead of the whole canvas.
                            bool wireOnlySelection = !wireHasBody
                                && wire.TwistedPairGroupId == null
                                && hitWires.All(w => w.TwistedPairGroupId == null);

                            // Unlike totalSelected above, this count includes images and
                            // dimensions. For example, one wire plus one image gives 2.
                            int totalSelCount = _viewModel.SelectedSymbolIds.Count
                                              + _viewModel.SelectedWireIds.Count
                                              + _viewModel.SelectedAnnotationIds.Count
                                              + _viewModel.SelectedImageIds.Count
                                              + _viewModel.SelectedDimensionIds.Count;

                            // Plain left-click on a MULTI-SELECTED wire does NOT switch
                            // into an individual wire drag. Dispatch to StartSelectionDrag (the same
                            // path the body drag uses) so the whole co-selected set moves in one
                            // operation.
                            if (!ctrl && totalSelCount > 1 && _viewModel.SelectedWireIds.Contains(wire.Id))
                            {
                                // The group drag goes through StartSelectionDrag anchored on the
                                // first listed symbol that is selected. If no symbol is selected,
                                // for example with only two wires selected, the press falls
                                // through and the plain-click path replaces the selection with
                                // this wire.
                                var bodySym = _viewModel.Symbols
                                    .FirstOrDefault(s => _viewModel.SelectedSymbolIds.Contains(s.Id));
                                if (bodySym != null)
                                {
                                    StartSelectionDrag(bodySym, pos1);
                                    e.Handled = true;
                                    return;
                                }
                            }

                            // Ctrl+click wire: add/remove from selection
                            if (ctrl)
                            {
                                if (_viewModel.SelectedWireIds.Contains(wire.Id))
                                    _viewModel.SelectedWireIds.Remove(wire.Id);
                                else
                                    _viewModel.SelectedWireIds.Add(wire.Id);
                            }
                            else
                            {
                                // A plain wire click replaces the symbol, annotation and dimension
                                // selections with just this wire; wire label ids are left as they
                                // are.
                                _viewModel.SelectedSymbolIds.Clear();
                                _viewModel.SelectedWireIds.Clear();
                                _viewModel.SelectedAnnotationIds.Clear();
                                _viewModel.SelectedDimensionIds.Clear();
                                _viewModel.SelectedWireIds.Add(wire.Id);
                            }
                            _viewModel.SelectedWire = wire;
                            _viewModel.SelectedSymbol = null; // wire-only selection: no symbol highlight

                            // Straighten 3-collinear-point zigzag artifacts on the pre-drag
                            // waypoint list so the immediately-entered drag doesn't spawn a
                            // draggable marker on a 0.5 mm stair-step that no longer renders.
                            // No-op on SPLINE-saved wires; 0.5 mm threshold.
                            var mousePos = new Point2D(pos1.X, pos1.Y);
                            // Returns the number of waypoints removed; only a non-zero count
                            // triggers a redraw of this one wire.
                            if (!wire.IsSpline
                                && IxdeLor.Services.WireRouteEditing.RemoveRedundantWaypoints(wire.Waypoints, 0.5) > 0)
                            {
                                UpdateWireVisualDirect(wire);
                            }

                            // A waypoint found within 12 units counts only if it belongs to the
                            // clicked wire. A waypoint on another wire sends the press to the
                            // segment test instead.
                            var wpResult = _viewModel.FindWaypointAtPosition(mousePos, 12.0);
                            if (wpResult.HasValue && wpResult.Value.Item1.Id == wire.Id)
                            {
                                int wpIdx = wpResult.Value.Item2;
                                // Only draggable for middle waypoints
                                if (wpIdx > 0 && wpIdx < wire.Waypoints.Count - 1)
                                {
                                    _wireDragUndoPending = true; // defer undo until actual move
                                    _isDraggingWaypoint = true;
                                    _dragWire = wire;
                                    _dragWaypointIndex = wpIdx;
                                    _waypointOriginalPosition = wire.Waypoints[wpIdx];
                                    _wireSegmentDragStart = pos1;
                                    DrawingCanvas.CaptureMouse();
                                }
                            }
                            else
                            {
                                // Segment drag — move an entire bent segment by dragging it
                                var segIdx = _viewModel.HitTestSegmentOnWire(wire, mousePos, 24.0);
                                if (segIdx.HasValue)
                                {
                                    int si = segIdx.Value;
                                    _wireDragUndoPending = true; // defer undo until actual move
                                    _isDraggingWireSegment = true;
                                    _dragWire = wire;
                                    _dragSegmentIndex = si;
                                    _wireSegmentOriginalWp1 = wire.Waypoints[si];
                                    _wireSegmentOriginalWp2 = wire.Waypoints[si + 1];
                                    _wireSegmentDragStart = pos1;
                                    DrawingCanvas.CaptureMouse();
                                }
                            }

                            // Handled is set whether or not a waypoint or segment drag started, so
                            // a plain wire click never reaches the image or fallback tests.
                            e.Handled = true;
                            if (wireOnlySelection)
                            {
                                // Ensure the hit wire is in the list for the redraw
                                if (!hitWires.Any(w => w.Id == wire.Id))
                                    hitWires.Add(wire);
                                // A wire-only, non-twisted selection gets a targeted redraw of the
                                // old and new selected wires; any other case redraws the whole
                                // canvas.
                                RedrawWireSelectionVisuals(hitWires);
                            }
                            else
                                RefreshCanvas();
                            return;
                        }

                        // --- Shape annotation click (drag support for rect) ---
                        var shapeAnn = fe.Tag as ShapeAnnotation;
                        if (shapeAnn != null)
                        {
                            // Shape drags save undo at the press and do not change the selection.
                            _viewModel?.SaveUndoState();
                            _isDraggingShape = true;
                            _dragShape = shapeAnn;
                            _dragShapeVisual = fe;
                            _shapeDragStart = pos1;
                            _shapeOrigStart = shapeAnn.Start;
                            _shapeOrigEnd = shapeAnn.End;
                            DrawingCanvas.CaptureMouse();
                            e.Handled = true;
                            return;
                        }

                        // --- Text annotation click (fallback if no symbol hit) ---
                        var ann = fe.Tag as TextAnnotation;
                        if (ann != null)
                        {
                            // Double-click → open edit dialog
                            if (e.ClickCount == 2)
                            {
                                e.Handled = true;
                                OpenAnnotationEditDialog(ann);
                                return;
                            }

                            // Ctrl toggles the annotation and keeps other selections; a plain
                            // click makes it the only selected item.
                            if (ctrl)
                            {
                                if (_viewModel.SelectedAnnotationIds.Contains(ann.Id))
                                    _viewModel.SelectedAnnotationIds.Remove(ann.Id);
                                else
                                    _viewModel.SelectedAnnotationIds.Add(ann.Id);
                            }
                            else
                            {
                                _viewModel.SelectedSymbolIds.Clear();
                                _viewModel.SelectedWireIds.Clear();
                                _viewModel.SelectedAnnotationIds.Clear();
                                _viewModel.SelectedDimensionIds.Clear();
                                _viewModel.SelectedAnnotationIds.Add(ann.Id);
                            }
                            _isDraggingAnnotation = true;
                            _dragAnnotation = ann;
                            _annotationDragStart = pos1;
                            _annotationOriginalPosition = ann.Position;
                            // Records every selected annotation's position, including the clicked
                            // one, so a multi-annotation drag starts from known points.
                            _multiAnnotationDragPositions.Clear();
                            foreach (var id in _viewModel.SelectedAnnotationIds)
                            {
                                var a = _viewModel.Annotations.FirstOrDefault(x => x.Id == id);
                                if (a != null)
                                    _multiAnnotationDragPositions[id] = a.Position;
                            }
                            DrawingCanvas.CaptureMouse();
                            e.Handled = true;
                            RefreshCanvas();
                            return;
                        }

                        // --- Schematic image click ---
                        if (fe.Tag is SchematicImage imageTag)
                        {
                            _selectedImageId = imageTag.Id;
                            // The canvas's own image id is set first; ClearAllSelections then
                            // clears the view-model selections, and undo is saved before the drag
                            // begins.
                            _viewModel?.ClearAllSelections(); // Deselect any symbols/wires/annotations
                            _viewModel?.SaveUndoState();
                            _isDraggingImage = true;
                            _dragImage = imageTag;
                            _imageDragStart = pos1;
                            _imageOriginalPosition = imageTag.Position;
                            _dragImageElement = fe;

                            // Also capture the selection outline rect on the image
                            // layers. Outline is a Rectangle placed 2px left of the
                            // image, so detect siblings whose Canvas.Left == image.Canvas.Left - 2.
                            _dragImageExtras = new System.Collections.Generic.List<FrameworkElement>();
                            _lastImageDragPos = pos1;
                            // Searches all three image layers; a layer that is null is skipped.
                            var imgLayers = new Canvas?[] { ImagesBelowWiresLayer, ImagesAboveWiresLayer, ImagesLayer };
                            foreach (var layer in imgLayers)
                            {
                                if (layer == null) continue;
                                foreach (FrameworkElement child in layer.Children)
                                {
                                    if (child == fe) continue;
                                    if (child is Rectangle rect)
                                    {
                                        double rl = Canvas.GetLeft(rect);
                                        double il = Canvas.GetLeft(fe);
                                        // Matches any rectangle whose left edge lies within 1 unit
                                        // of two units left of the image. For example, an image at
                                        // Left 100 matches rectangles with Left strictly between
                                        // 97 and 99.
                                        if (Math.Abs(rl - (il - 2.0)) < 1.0)
                                            _dragImageExtras.Add(rect);
                                    }
                                }
                            }
                            // Also capture the resize handles that live in InteractionLayer
                            // with Tag = ("ImageResize", image, handle).
                            foreach (FrameworkElement child in InteractionLayer.Children)
                            {
                                // Resize handles are matched by their ("ImageResize", image,
                                // handle) tuple tag and by image id, so handles of other images
                                // are left out.
                                if (child.Tag is ValueTuple<string, SchematicImage, ResizeHandle> ht
                                    && ht.Item1 == "ImageResize" && ht.Item2.Id == imageTag.Id)
                                    _dragImageExtras.Add(child);
                            }

                            DrawingCanvas.CaptureMouse();
                            e.Handled = true;
                            return;
                        }
                    }

                    // ── 7. Fallback hit tests by bounds ──
                    if (_viewModel != null)
                    {
                        // Pick the topmost symbol whose bounds (with a small margin)
                        // contain the click.
                        SymbolInstance? onSymbol = null;
                        // The symbol list is scanned in reverse, so a later symbol wins over an
                        // earlier one that overlaps it. The search stops at the first hit.
                        foreach (var sym in _viewModel.Symbols.AsEnumerable().Reverse())
                        {
                            var s = GetSymbolSize(sym);
                            // The rectangle is centred on the symbol's position and widened by 5
                            // units on each side. For example, position (100, 50) with size 40 ×
                            // 20 covers x 75–125 and y 35–65.
                            var symRect = new Rect(
                                sym.Position.X - s.Width / 2 - 5,
                                sym.Position.Y - s.Height / 2 - 5,
                                s.Width + 10, s.Height + 10);
                            if (symRect.Contains(pos1)) { onSymbol = sym; break; }
                        }

                        if (onSymbol != null)
                        {
                            // Ctrl+click: toggle this symbol in/out of the selection
                            // WITHOUT clearing other items. Mirrors the dim and wire
                            // ctrl-toggle behaviour so the user gets a consistent
                            // multi-toggle affordance across every selectable type.
                            if (ctrl)
                            {
                                // Ctrl toggles the symbol and still makes it the selected symbol.
                                // The press then ends with a redraw and no drag.
                                if (_viewModel.SelectedSymbolIds.Contains(onSymbol.Id))
                                    _viewModel.SelectedSymbolIds.Remove(onSymbol.Id);
                                else
                                    _viewModel.SelectedSymbolIds.Add(onSymbol.Id);
                                _viewModel.SelectedSymbol = onSymbol;
                                _viewModel.SelectedWire = null;
                                e.Handled = true;
                                RefreshCanvas();
                                return;
                            }

                            // This mirrors the visual-hit body path: a symbol that is already
                            // selected keeps the group; any other symbol replaces the selection.
                            if (!_viewModel.SelectedSymbolIds.Contains(onSymbol.Id))
                            {
                                _viewModel.SelectedSymbolIds.Clear();
                                _viewModel.SelectedWireIds.Clear();
                                _viewModel.SelectedAnnotationIds.Clear();
                                _viewModel.SelectedDimensionIds.Clear();
                            }
                            _viewModel.SelectedSymbolIds.Add(onSymbol.Id);
                            _viewModel.SelectedSymbol = onSymbol;
                            _viewModel.SelectedWire = null;

                            // Set up drag snapshots
                            _multiDragInitialPositions.Clear();
                            _multiDragInitialWireWaypoints.Clear();
                            _multiDragInitialAnnotationPositions.Clear();
                            _multiDragInitialWireLabelOffsets.Clear();
                            _multiDragInitialImagePositions.Clear();
                            _multiDragInitialDimensionPositions.Clear();
                            foreach (var id in _viewModel.SelectedSymbolIds)
                            {
                                var s = _viewModel.Symbols.FirstOrDefault(si => si.Id == id);
                                if (s != null)
                                    _multiDragInitialPositions[id] = s.Position;
                            }
                            foreach (var id in _viewModel.SelectedWireIds)
                            {
                                var w = _viewModel.Wires.FirstOrDefault(wr => wr.Id == id);
                                if (w != null)
                                    _multiDragInitialWireWaypoints[id] = w.Waypoints.Select(wp => new Point2D(wp.X, wp.Y)).ToList();
                            }
                            foreach (var id in _viewModel.SelectedAnnotationIds)
                            {
                                var a = _viewModel.Annotations.FirstOrDefault(ann => ann.Id == id);
                                if (a != null)
                                    _multiDragInitialAnnotationPositions[id] = a.Position;
                            }
                            var sd = GetSchematicData();
                            if (sd != null)
                            {
                                foreach (var id in _viewModel.SelectedImageIds)
                                {
                                    var img = sd.Images.FirstOrDefault(i => i.Id == id);
                                    if (img != null)
                                        _multiDragInitialImagePositions[id] = img.Position;
                                }
                            }
                            foreach (var id in _viewModel.SelectedDimensionIds)
                            {
                                var dim = _viewModel.Dimensions.FirstOrDefault(d => d.Id == id);
                                if (dim != null)
                                    _multiDragInitialDimensionPositions[id] = (dim.Start, dim.End);
                            }
                            // Undo is saved after the snapshots, as in the visual-hit body path.
                            // Unlike that path, this one sets no _dragTarget and does not redraw
                            // the canvas before returning.
                            _viewModel.SaveUndoState();
                            _isDragging = true;
                            _dragSymbol = onSymbol;
                            _symbolDragEngaged = false;
                            _dragStart = pos1;
                            _dragOriginalPosition = onSymbol.Position;
                            _isDraggingComponentLabel = false;
                            _isDraggingConnectorImage = false;
                            _isDraggingWireLabel = false;
                            _isDraggingAutoWireLabel = false;
                            _isDraggingAttrLabel = false;
                            _isDraggingTwistedPairLabel = false;
                            DrawingCanvas.CaptureMouse();
                            e.Handled = true;
                            return;
                        }

                        // Check text annotation bounds
                        TextAnnotation? onAnnotation = null;
                        // Annotations are scanned in reverse as well. Their Position is the
                        // top-left corner of the rectangle, not its centre as for symbols.
                        foreach (var ann in _viewModel.Annotations.AsEnumerable().Reverse())
                        {
                            var annRect = new Rect(ann.Position.X, ann.Position.Y, ann.Size.Width, ann.Size.Height);
                            if (annRect.Contains(pos1)) { onAnnotation = ann; break; }
                        }

                        // A press that misses every symbol and annotation rectangle is left
                        // unhandled here.
                        if (onAnnotation != null)
                        {
                            if (ctrl)
                            {
                                if (_viewModel.SelectedAnnotationIds.Contains(onAnnotation.Id))
                                    _viewModel.SelectedAnnotationIds.Remove(onAnnotation.Id);
                                else
                                    _viewModel.SelectedAnnotationIds.Add(onAnnotation.Id);
                            }
                            else
                            {
                                _viewModel.SelectedSymbolIds.Clear();
                                _viewModel.SelectedWireIds.Clear();
                                _viewModel.SelectedAnnotationIds.Clear();
                                _viewModel.SelectedDimensionIds.Clear();
                                _viewModel.SelectedAnnotationIds.Add(onAnnotation.Id);
                            }
                            _isDraggingAnnotation = true;
                            _dragAnnotation = onAnnotation;
                            _annotationDragStart = pos1;
                            _annotationOriginalPosition = onAnnotation.Position;
                            _multiAnnotationDragPositions.Clear();
                            foreach (var id in _viewModel.SelectedAnnotationIds)
                            {
                                var a = _viewModel.Annotations.FirstOrDefault(x => x.Id == id);
                                if (a != null)
                                    _multiAnnotationDragPositions[id] = a.Position;
                            }
                            // This fallback saves undo after snapshotting the annotation positions
                            // and then redraws the canvas.
                            _viewModel.SaveUndoState();
                            DrawingCanvas.CaptureMouse();
                            e.Handled = true;
                            RefreshCanvas();
                            return;
                        }
                    }
                }
            }
        }
    }
}
