using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using IxdeLor.Models;
using IxdeLor.Services;

namespace IxdeLor.Views
{
    public partial class SchematicCanvas
    {
        /// <summary>
        /// Handles wire tool click: either start a new wire or complete an existing one.
        /// </summary>
        private void HandleWireToolClick(Point rawPos, Point snappedPos)
        {
            if (_viewModel == null)
                return;

            // Hit tests use the raw cursor position. Free starts and waypoints use the snapped
            // one.
            var hitPoint = new Point2D(rawPos.X, rawPos.Y);

            if (!_isDrawingWire)
            {
                // Not drawing — try to start a new wire from a pin (bounding-box hit)
                var pinHit = _viewModel.FindPinAtPosition(hitPoint, 20.0);
                if (pinHit.HasValue)
                {
                    // Splices, junctions and test points may carry several wires. Any other pin
                    // accepts only one.
                    var (symbol, pin) = pinHit.Value;

                    // Block starting a new wire from an already-connected non-splice pin
                    if (symbol.Type != SymbolType.Splice &&
                        symbol.Type != SymbolType.Junction &&
                        symbol.Type != SymbolType.TestPoint &&
                        _viewModel.IsPinConnected(symbol.Id, pin.Id))
                        return;

                    // The wire starts exactly at the pin, not at the click, which may be up to the
                    // hit tolerance away.
                    var absPos = symbol.AbsolutePinPosition(pin);
                    var start = new Point(absPos.X, absPos.Y);

                    _isDrawingWire = true;
                    _wireStartSymbolId = symbol.Id;
                    _wireStartPinId = pin.Id;
                    _wirePoints.Clear();
                    _wirePoints.Add(start);
                    WirePreview.Points.Clear();
                    WirePreview.Points.Add(start);
                    WirePreview.Visibility = Visibility.Visible;

                    // Diagram views: the first move picks the axis.
                    if (symbol.CustomProperties.ContainsKey("pinDiagramView"))
                    {
                        _segmentDirectionLocked = true;
                        _wireAxisFloating = true;   // first move picks the axis
                        return;
                    }

                    // Orientation includes the symbol's rotation. The first segment must leave the
                    // pin along that axis.
                    var pinOrient = GetEffectivePinOrientation(pin, symbol.Rotation);
                    if (pinOrient == PinOrientation.Right || pinOrient == PinOrientation.Left)
                    {
                        // Horizontal pin → first segment MUST be horizontal
                        _segmentDirectionLocked = true;
                        _lastWirePreviewIsHorizontal = true;
                    }
                    else if (pinOrient == PinOrientation.Up || pinOrient == PinOrientation.Down)
                    {
                        // Vertical pin → first segment MUST be vertical
                        _segmentDirectionLocked = true;
                        _lastWirePreviewIsHorizontal = false;
                    }
                    else
                    {
                        // No fixed pin direction: the first move picks the axis.
                        _segmentDirectionLocked = true;
                        _wireAxisFloating = true;
                    }
                }
                else
                {
                    // Check if clicking on an existing splice marker to start from it.
                    var spliceWire = _viewModel.FindSpliceAtPosition(hitPoint, 30.0);
                    if (spliceWire != null)
                    {
                        var spliceStart = new Point(spliceWire.Position.X, spliceWire.Position.Y);
                        _isDrawingWire = true;
                        _wireStartSymbolId = spliceWire.Id;
                        _wireStartPinId = null;
                        _wirePoints.Clear();
                        _wirePoints.Add(spliceStart);
                        WirePreview.Points.Clear();
                        WirePreview.Points.Add(spliceStart);
                        WirePreview.Visibility = Visibility.Visible;

                        _segmentDirectionLocked = true;
                        _wireAxisFloating = true;   // will pick horizontal or vertical on first move
                    }
                    else
                    {
                        // Free start — no connection point; starts at the snapped position.
                        _isDrawingWire = true;
                        _wireStartSymbolId = null;
                        _wireStartPinId = null;
                        _wirePoints.Clear();
                        _wirePoints.Add(snappedPos);
                        WirePreview.Points.Clear();
                        WirePreview.Points.Add(snappedPos);
                        WirePreview.Visibility = Visibility.Visible;
                        _segmentDirectionLocked = true;
                        _wireAxisFloating = true;  // picks horizontal vs vertical from the first drag direction
                    }
                }
            }
            else
            {
                // Already drawing — try to complete at a pin (bounding-box hit)
                var endHit = _viewModel.FindPinAtPosition(hitPoint, 20.0);

                if (endHit.HasValue)
                {
                    // Ending on the start pin would make a zero-length loop.
                    var (endSymbol, endPin) = endHit.Value;

                    // Block ending on the same pin we started from
                    if (endSymbol.Id == _wireStartSymbolId && endPin.Id == _wireStartPinId)
                        return;

                    // Block completing onto an already-connected non-splice pin
                    if (endSymbol.Type != SymbolType.Splice &&
                        endSymbol.Type != SymbolType.Junction &&
                        endSymbol.Type != SymbolType.TestPoint &&
                        _viewModel.IsPinConnected(endSymbol.Id, endPin.Id))
                        return;

                    var absPos = endSymbol.AbsolutePinPosition(endPin);
                    CompleteWireToPin(endSymbol.Id, endPin.Id, new Point(absPos.X, absPos.Y));
                    return;
                }

                if (_hoveredWireForSplice.HasValue && _hoveredWireSegmentIndex.HasValue)
                {
                    // Check if there's an existing Splice Marker nearby to connect to
                    // (not just the hovered wire). Must run BEFORE CreateSpliceOnWire,
                    // otherwise we'd split the wire at the cursor next to an existing marker.
                    var existingMarker = _viewModel.FindSpliceAtPosition(hitPoint, 25.0);
                    // A marker within 25 takes priority over splitting the hovered wire. The
                    // starting splice is excluded so the wire cannot close on itself.
                    if (existingMarker != null && existingMarker.Id != _wireStartSymbolId)
                    {
                        CompleteWireToPin(existingMarker.Id, null,
                            new Point(existingMarker.Position.X, existingMarker.Position.Y));
                        return;
                    }

                    // Create a splice on the hovered wire, THEN connect to it
                    var spliceAt = new Point2D(snappedPos.X, snappedPos.Y);
                    var splice = _viewModel.CreateSpliceOnWire(_hoveredWireForSplice.Value, spliceAt, _hoveredWireSegmentIndex.Value);
                    // If no splice could be created, the click falls through to the nearby-splice
                    // and waypoint handling below.
                    if (splice != null)
                    {
                        // Complete the wire to the newly created splice
                        CompleteWireToPin(splice.Id, null,
                            new Point(splice.Position.X, splice.Position.Y), madeSplice: true);
                        return;
                    }
                }

                // Check if there's an existing splice/junction nearby to connect to.
                // Prevent completing onto the same splice the wire started from.
                var nearbySplice = _viewModel.FindSpliceAtPosition(hitPoint, 30.0);
                // The starting splice is excluded here as well. Without a splice the click only
                // adds a waypoint and the wire stays open.
                if (nearbySplice != null && nearbySplice.Id != _wireStartSymbolId)
                {
                    CompleteWireToPin(nearbySplice.Id, null,
                        new Point(nearbySplice.Position.X, nearbySplice.Position.Y));
                }
                else if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
                {
                    // Shift held: add the click as a waypoint without orthogonal routing.
                    _wirePoints.Add(snappedPos);
                }
                else
                {
                    AddOrthogonalWaypoint(snappedPos);
                }
            }
        }

        /// <summary>
        /// Completes wire to a specific symbol (and optional pin), then switches back to the Select tool.
        /// </summary>
        private void CompleteWireToPin(Guid toSymbolId, Guid? toPinId, Point endPoint, bool madeSplice = false, bool open90Degree = true)
        {
            // The wire needs at least its start point before it can be completed.
            if (_viewModel == null || _wirePoints.Count < 1)
                return;

            var lastPoint = _wirePoints[_wirePoints.Count - 1];

            // Unless Shift is held or the caller asks for a straight end, an end more than 2px off
            // the last point gets an elbow on the current axis so the final segments stay
            // orthogonal. Example: last point (100,50), end (160,80), horizontal → elbow (160,50),
            // then (160,80).
            if (open90Degree && (Keyboard.Modifiers & ModifierKeys.Shift) == 0 &&
                (Math.Abs(lastPoint.X - endPoint.X) > 2 || Math.Abs(lastPoint.Y - endPoint.Y) > 2))
            {
                if (_lastWirePreviewIsHorizontal)
                    _wirePoints.Add(new Point(endPoint.X, lastPoint.Y));
                else
                    _wirePoints.Add(new Point(lastPoint.X, endPoint.Y));
            }

            _wirePoints.Add(endPoint);
            // Cleanup runs after the elbow and endpoint are added, so duplicates and collinear
            // points from that step are removed too.
            CleanupWirePath(_wirePoints);

            var path2D = _wirePoints.ConvertAll(p => new Point2D(p.X, p.Y));
            var wire = _viewModel.CreateWireWithConnections(
                _wireStartSymbolId, _wireStartPinId,
                toSymbolId, toPinId,
                path2D);

            if (wire != null)
            {
                // Inheritance runs before the dialog, so the tech sees the inherited values and
                // can change them.
                InheritWirePropertiesFromSplice(wire);
            }

            // Drawing state is reset and the tool switched before the modal dialog opens. A cancel
            // then has to restore the Wire tool explicitly.
            ResetWireDrawingState();
            SetTool("Select");
            RefreshCanvas();

            // Open the wire editor so the tech can label the newly-created connection
            // immediately. Cancelling the dialog undoes the wire.
            if (wire != null)
            {
                // Captured before the dialog so that only a function the tech actually changed
                // gets propagated.
                var priorFunction = wire.Function;
                var dlg = new SchematicWirePropertiesDialog(wire) { Owner = Window.GetWindow(this) };
                if (dlg.ShowDialog() == true && dlg.WasApplied)
                {
                    // Only fan the function out when it changed, introduces no
                    // conflict or mismatch, and the wire joins an unnamed net.
                    bool introducesConflict =
                        _viewModel.FindSignalConflict(wire) != null ||
                        _viewModel.FindSignalNameMismatch(wire) != null;
                    // This runs only after the conflict and mismatch checks. If the function
                    // spread across the net first, the new name would stay on every connected wire
                    // even after WarnOnSignalConflict removes this wire.
                    if (wire.Function != priorFunction && !introducesConflict
                        && _viewModel.JoinsUnnamedNet(wire))
                        PropagateFunctionThroughSplices(wire);
                    RefreshCanvas();
                    // When this click split a hovered wire to create the splice, two steps are
                    // discarded so the splice is removed along with the wire. Otherwise only the
                    // wire's own step is taken back.
                    WarnOnSignalConflict(wire, offerRemoval: true,
                        stepsToTakeBack: madeSplice ? 2 : 1);
                }
                else
                {
                    // One undo reverses the wire created above, and a second one removes the splice
                    // this click split off a hovered wire. Drawing stays in Wire mode so the
                    // tech can retry.
                    _viewModel.Undo();       // tech discarded - roll back the wire
                    if (madeSplice)
                        _viewModel.Undo();   // and the splice created on the hovered wire
                    SetTool("Wire");          // keep drawing mode — they may want to try again
                    RefreshCanvas();
                }
            }
        }

        /// <summary>
        /// Builds the text for an attribute template. CustomText just returns text;
        /// Combined joins wire properties with the template's separator, skipping
        /// empty values; otherwise the single wire property is used.
        /// </summary>
        private static string ResolveTemplateText(WireAttributeTemplate template, WireConnection wire)
        {
            if (template.ValueSource == AttributeValueSource.CustomText)
                return template.CustomText;

            if (template.ValueSource == AttributeValueSource.Combined)
            {
                var parts = template.CombinedProperties
                    .Select(p => GetWirePropertyValue(p, wire))
                    .Where(v => !string.IsNullOrEmpty(v));
                // Empty values are dropped before joining so separators never double up. Example:
                // "Red", "", "18" with "-" → "Red-18".
                return string.Join(template.Separator, parts);
            }

            return GetWirePropertyValue(template.WireProperty, wire);
        }

        /// <summary>
        /// Shows the mismatch warning. offerRemoval=true (a NEW wire) takes the wire
        /// back out right away. offerRemoval=false (an existing wire) just warns and
        /// lets the user keep it.
        /// </summary>
        public void WarnOnSignalConflict(WireConnection wire, bool offerRemoval = true, int stepsToTakeBack = 1)
        {
            // A wire whose warning was acknowledged once is never checked again.
            if (_viewModel == null || wire.SignalMismatchBypassed)
                return;

            // Different non-empty signals on the two ends = a short circuit. Checked for
            // new and existing wires alike.
            var conflict = _viewModel.FindSignalConflict(wire);
            // The "looks similar" name check only applies to new wires.
            if (conflict == null && offerRemoval)
                conflict = _viewModel.FindSignalNameMismatch(wire);
            if (conflict == null)
                return;

            if (offerRemoval)
            {
                // The wire is taken back before the message is shown, so the refreshed canvas
                // already shows the diagram without it.
                _viewModel.DiscardLastSteps(stepsToTakeBack);
                RefreshCanvas();
                ThemedMessageBox.Show(
                    "This wire was not added because it would join two different signals: "
                    + conflict + ".",
                    "Short Circuit",
                    MessageBoxButton.OK,
                    Window.GetWindow(this));
                return;
            }

            ThemedMessageBox.Show(
                "Possible short circuit: " + conflict + ".",
                "Signal Mismatch",
                MessageBoxButton.OK,
                Window.GetWindow(this));
            // Acknowledge once so the same wire doesn't warn again.
            wire.SignalMismatchBypassed = true;
            MarkModified();
        }

        /// <summary>
        /// When a new wire connects to a splice, inherit properties from
        /// the other wires connected to that splice.
        /// </summary>
        private void InheritWirePropertiesFromSplice(WireConnection newWire)
        {
            if (_viewModel == null) return;

            WireConnection? source = null;

            // Find the splice node (From or To endpoint)
            foreach (var spliceId in new[] { newWire.FromSymbolId, newWire.ToSymbolId })
            {
                if (spliceId == null) continue;

                var symbol = _viewModel.Symbols.FirstOrDefault(s => s.Id == spliceId);
                if (symbol == null) continue;

                // A splice or junction can pass on properties from any other wire attached to it,
                // whatever the pin.
                if (symbol.Type == SymbolType.Splice || symbol.Type == SymbolType.Junction)
                {
                    // Direct chain: wire started/ended on a splice.
                    source = _viewModel.Wires.FirstOrDefault(w =>
                        w.Id != newWire.Id &&
                        ((w.FromSymbolId == spliceId) || (w.ToSymbolId == spliceId)));
                }
                else
                {
                    // Regular connection point — another wire on the same pin
                    // passes on its configuration.
                    var connPinId = spliceId == newWire.FromSymbolId ? newWire.FromPinId : newWire.ToPinId;
                    // A splice endpoint carries no pin id. For a pin endpoint without one there is
                    // nothing to match, so this endpoint yields no source.
                    if (connPinId != null)
                    {
                        source = _viewModel.Wires.FirstOrDefault(w =>
                            w.Id != newWire.Id &&
                            (w.FromSymbolId == spliceId && w.FromPinId == connPinId ||
                             w.ToSymbolId == spliceId && w.ToPinId == connPinId));
                    }
                }

                // The first endpoint that yields a source wins, and From is checked before To.
                if (source != null) break;
            }

            if (source == null) return;

            // Inherit function label and mirror it onto splice markers at either end.
            if (!string.IsNullOrEmpty(source.Function))
            {
                newWire.Function = source.Function;
                foreach (var symId in new[] { newWire.FromSymbolId, newWire.ToSymbolId })
                {
                    if (symId == null) continue;
                    var sym = _viewModel.Symbols.FirstOrDefault(s => s.Id == symId);
                    if (sym != null && (sym.Type == SymbolType.Splice || sym.Type == SymbolType.Junction))
                        sym.FunctionLabel = source.Function;
                }
            }

            // Inherit color only if the new wire has none (or the default black)
            if (!string.IsNullOrEmpty(source.Color) && string.IsNullOrEmpty(newWire.Color.Replace("#000000", "")))
                newWire.Color = source.Color;

            // Stripe color when set; stripe pattern always.
            if (!string.IsNullOrEmpty(source.StripeColor))
                newWire.StripeColor = source.StripeColor;
            // Copied even when the source's pattern is empty, unlike the stripe color above.
            newWire.StripePattern = source.StripePattern;

            if (!string.IsNullOrEmpty(source.Gauge))
                newWire.Gauge = source.Gauge;

            if (!string.IsNullOrEmpty(source.Signal))
                newWire.Signal = source.Signal;
            // "Signal" is not copied, so a more specific type already on the new wire is kept.
            if (!string.IsNullOrEmpty(source.SignalType) && source.SignalType != "Signal")
                newWire.SignalType = source.SignalType;

            if (!string.IsNullOrEmpty(source.Label))
                newWire.Label = source.Label;

            // Inherit shaping + applied wire type so a wire extended off a
            // shaped wire keeps the same shape.
            newWire.CornerStyle = source.CornerStyle;
            if (source.WireTypeId != null)
                newWire.WireTypeId = source.WireTypeId;
        }

        /// <summary>Walks every wire whose net touches sourceWire and copies the
        /// source's function onto each wire and onto the splice markers along the way.
        /// Splices are transparent, so the walk continues through them.
        /// Visited-set guards against loops.</summary>
        public void PropagateFunctionThroughSplices(WireConnection sourceWire)
        {
            if (_viewModel == null) return;
            // The source is seeded as visited, so it is never re-queued or rewritten.
            var visited = new HashSet<Guid> { sourceWire.Id };
            var queue = new Queue<WireConnection>();
            queue.Enqueue(sourceWire);

            while (queue.Count > 0)
            {
                WireConnection current = queue.Dequeue();
                foreach (var symbolId in new[] { current.FromSymbolId, current.ToSymbolId })
                {
                    if (symbolId == null) continue;
                    var sym = _viewModel.Symbols.FirstOrDefault(s => s.Id == symbolId);
                    if (sym == null) continue;
                    // Only splices and junctions carry the walk onward. A component pin ends it,
                    // so functions don't spread through components.
                    if (sym.Type == SymbolType.Splice || sym.Type == SymbolType.Junction)
                    {
                        sym.FunctionLabel = sourceWire.Function;
                        // Every other wire on this splice belongs to the same net.
                        var spliceId = symbolId.Value;
                        // The matches are copied to a list before the loop assigns Function to
                        // them and queues them.
                        foreach (var connectedWire in _viewModel.Wires.Where(w =>
                            (w.FromSymbolId == spliceId || w.ToSymbolId == spliceId)).ToList())
                        {
                            // A wire reached through two splices, or around a loop, is processed
                            // only once.
                            if (!visited.Add(connectedWire.Id)) continue;
                            connectedWire.Function = sourceWire.Function;
                            queue.Enqueue(connectedWire);
                        }
                    }
                }
            }
        }

        private static void CleanupWirePath(List<Point> path)
        {
            if (path.Count < 3)
                return;

            // Iterates backwards so RemoveAt does not shift points that haven't been checked yet.
            // Of two points within 1px on both axes, the earlier one is kept, so the start point
            // always survives.
            for (int i = path.Count - 1; i >= 1; i--)
            {
                if (Math.Abs(path[i].X - path[i - 1].X) < 1.0 &&
                    Math.Abs(path[i].Y - path[i - 1].Y) < 1.0)
                {
                    path.RemoveAt(i);
                }
            }

            // Only interior points are candidates, so both endpoints stay fixed. Example:
            // (0,0),(50,0.4),(100,0) loses its middle point. With fewer than three points left,
            // the loop does not run.
            for (int i = path.Count - 2; i >= 1; i--)
            {
                var prev = path[i - 1];
                var curr = path[i];
                var next = path[i + 1];

                // Drop middle points that lie on a straight run (within 1px), so
                // near-coincident waypoints don't leave sliver segments.
                bool prevAligned = Math.Abs(prev.Y - curr.Y) < 1.0 && Math.Abs(curr.Y - next.Y) < 1.0;
                bool vertAligned = Math.Abs(prev.X - curr.X) < 1.0 && Math.Abs(curr.X - next.X) < 1.0;

                if (prevAligned || vertAligned)
                    path.RemoveAt(i);
            }
        }

        /// <summary>
        /// Add a waypoint keeping the wire orthogonal. While the segment direction
        /// is locked, a corner is inserted along the current axis and the axis
        /// alternates for the next segment; a floating axis is first picked from
        /// the larger drag component. Without a lock the click is added directly
        /// and the direction is locked from the drag.
        /// </summary>
        private void AddOrthogonalWaypoint(Point snappedPos)
        {
            if (_wirePoints.Count == 0)
                return;

            var lastPoint = _wirePoints[_wirePoints.Count - 1];
            double dx = snappedPos.X - lastPoint.X;
            double dy = snappedPos.Y - lastPoint.Y;

            if (_segmentDirectionLocked)
            {
                if (_wireAxisFloating)
                {
                    // Ties go horizontal, so an exact diagonal drag starts horizontally.
                    _lastWirePreviewIsHorizontal = Math.Abs(dx) >= Math.Abs(dy);
                    _wireAxisFloating = false;
                }

                // The corner follows the current axis first. Example: last (100,100), click
                // (180,140), horizontal → corner (180,100), then (180,140), and the next segment
                // starts vertical.
                var corner = _lastWirePreviewIsHorizontal
                    ? new Point(snappedPos.X, lastPoint.Y)
                    : new Point(lastPoint.X, snappedPos.Y);
                // The corner is skipped when it lies within 2px of the last point, i.e. the click
                // is already straight off the last point on the other axis.
                if (Math.Abs(corner.X - lastPoint.X) > 2.0 || Math.Abs(corner.Y - lastPoint.Y) > 2.0)
                    _wirePoints.Add(corner);
                _wirePoints.Add(snappedPos);
                // The axis flips after every waypoint, even when no corner was added.
                _lastWirePreviewIsHorizontal = !_lastWirePreviewIsHorizontal;
            }
            else
            {
                // Unlocked case: the click is taken as-is and the axis of this drag becomes the
                // current one.
                _wirePoints.Add(snappedPos);
                _segmentDirectionLocked = true;
                _lastWirePreviewIsHorizontal = Math.Abs(dx) >= Math.Abs(dy);
            }

            // The preview is rebuilt from the whole point list, so it always matches _wirePoints.
            WirePreview.Points.Clear();
            foreach (var pt in _wirePoints)
                WirePreview.Points.Add(pt);
        }

        /// <summary>
        /// Show context menu when user clicks in empty space while drawing a wire.
        /// Offers: place a loose end, end the wire here (unattached), or cancel.
        /// </summary>
        private void ShowWireEndContextMenu(Point position)
        {
            var menu = new ContextMenu();

            // "Place Loose End" — drop a short pigtail ending at the cursor and
            // finish the wire into it.
            var placeLooseItem = new MenuItem
            {
                Header = "Place Loose End",
                InputGestureText = "Shift: align",
                ToolTip = "Hold Shift while clicking to align the new pigtail's tip with your existing loose ends"
            };
            placeLooseItem.Click += (s, e) => PlaceLooseEndAtWireEnd(position);
            menu.Items.Add(placeLooseItem);

            // End unattached (at cursor)
            var endHereItem = new MenuItem { Header = "End Wire Here (unattached)" };
            endHereItem.Click += (s, e) =>
            {
                // Ending unattached snaps with the always-on grid, not the Ctrl-only one.
                var snapped = SnapToGridAlways(position);
                FinishWire(snapped);
            };
            menu.Items.Add(endHereItem);

            menu.Items.Add(new Separator());

            // Cancel
            var cancelItem = new MenuItem { Header = "Cancel Wire" };
            cancelItem.Click += (s, e) =>
            {
                ResetWireDrawingState();
                RefreshCanvas();
            };
            menu.Items.Add(cancelItem);

            menu.IsOpen = true;
        }

        /// <summary>
        /// Ends the in-progress wire at a free cursor position by dropping a
        /// loose-end pigtail and completing the wire into it. With Shift held,
        /// the tip is aligned on the wire's axis with the nearest existing
        /// loose end's tip.
        /// </summary>
        private void PlaceLooseEndAtWireEnd(Point rawPos)
        {
            const double STUB = 14;
            if (_viewModel == null || !_isDrawingWire) return;

            var snapped = SnapToGridAlways(rawPos);

            // The wire's last segment travels in ONE axis: the cross axis is taken
            // from the previous point and the pigtail points along the travel direction.
            double autoAngle = 0;
            if (_wirePoints.Count > 0)
            {
                var prev = _wirePoints[_wirePoints.Count - 1];
                double dx = snapped.X - prev.X;
                double dy = snapped.Y - prev.Y;

                // A locked direction takes precedence; otherwise the larger drag component
                // decides. The cross coordinate is then copied from the previous point, so the
                // last segment is straight.
                bool rightwardIsHorizontal = _segmentDirectionLocked
                    ? _lastWirePreviewIsHorizontal
                    : Math.Abs(dx) >= Math.Abs(dy);

                if (rightwardIsHorizontal)
                {
                    snapped = new Point(snapped.X, prev.Y);
                    autoAngle = dx >= 0 ? 0 : 180;
                }
                else
                {
                    snapped = new Point(prev.X, snapped.Y);
                    // WPF's y axis grows downward, so a downward run gives 90 and an upward one
                    // 270.
                    autoAngle = dy >= 0 ? 90 : 270;
                }

                // Auto-align on the wire's travel axis only — the tip's axis
                // coordinate must match an existing loose end's.
                if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
                {
                    // Find closest existing loose end along the drag direction
                    double bestAxisDist = double.MaxValue;
                    double bestSnapCoord = 0;
                    bool foundSnap = false;

                    foreach (var s in _viewModel.Symbols)
                    {
                        if (s.Type != SymbolType.LooseEnd) continue;

                        // Compute this loose end's TIP position (where its wire stub begins)
                        double r = s.Rotation * Math.PI / 180.0;
                        // The tip is the base minus STUB (14) along the rotation. It shares STUB
                        // with the placement below, so Shift-alignment lines up with real tips.
                        double tipX = s.Position.X - STUB * Math.Cos(r);
                        double tipY = s.Position.Y - STUB * Math.Sin(r);

                        // Project onto the axis we care about
                        double candidate = rightwardIsHorizontal ? tipX : tipY;
                        double snapCoord = rightwardIsHorizontal ? snapped.X : snapped.Y;
                        double axisDist = Math.Abs(snapCoord - candidate);

                        // The nearest tip is measured on the travel axis only. Loose ends far away
                        // on the cross axis can still win.
                        if (axisDist < bestAxisDist)
                        {
                            bestAxisDist = axisDist;
                            bestSnapCoord = candidate;
                            foundSnap = true;
                        }
                    }

                    // Snap onto the same axis only — the cross axis keeps the
                    // mouse position
                    if (foundSnap)
                    {
                        snapped = rightwardIsHorizontal
                            ? new Point(bestSnapCoord, snapped.Y)
                            : new Point(snapped.X, bestSnapCoord);
                    }
                }
            }

            // Compute the PIGTAIL BASE position so that the pigtail's TIP lands
            // exactly at `snapped`.
            double theta = autoAngle * Math.PI / 180.0;
            double dxTip = -STUB * Math.Cos(theta);
            double dyTip = -STUB * Math.Sin(theta);
            // The base is the tip pushed back along the angle by STUB. Example: angle 0 and tip
            // (200,100) give base (214,100); angle 90 and tip (200,100) give base (200,114).
            var baseAt = new Point2D(snapped.X - dxTip, snapped.Y - dyTip);
            var looseEnd = _viewModel.PlaceLooseEnd(baseAt, autoAngle);
            var looseEndPin = looseEnd.Pins.FirstOrDefault();
            if (looseEndPin != null)
            {
                CompleteWireToPin(looseEnd.Id, looseEndPin.Id, snapped);
            }
            else
            {
                // A loose end without a pin cannot take a connection, so the wire ends unattached
                // at the tip instead.
                FinishWire(snapped);
            }
            RefreshCanvas();
        }

        private void ResetWireDrawingState()
        {
            _isDrawingWire = false;
            _wireStartSymbolId = null;
            _wireStartPinId = null;
            _wirePoints.Clear();
            WirePreview.Points.Clear();
            WirePreview.Visibility = Visibility.Collapsed;
            PinHoverHighlight.Visibility = Visibility.Collapsed;
            // Clearing the hover state keeps the next wire from splitting a wire hovered during
            // this one.
            _hoveredWireForSplice = null;
            _hoveredWireSegmentIndex = null;
            // _lastWirePreviewIsHorizontal is not cleared here. Every start path either sets it or
            // marks the axis floating.
            _segmentDirectionLocked = false;
            _wireAxisFloating = false;
        }

        /// <summary>
        /// Compute the effective direction a wire exits a pin, taking symbol rotation
        /// into account.
        /// </summary>
        private static PinOrientation GetEffectivePinOrientation(PinInstance pin, double symbolRotation)
        {
            return SchematicWireRouter.EffectivePinOrientation(pin, symbolRotation);
        }

        /// <summary>
        /// Finalizes the wire at the given endpoint and sends commands to the ViewModel.
        /// </summary>
        private void FinishWire(Point endPoint)
        {
            if (_wirePoints.Count >= 1 && _viewModel != null)
            {
                _wirePoints.Add(endPoint);

                CleanupWirePath(_wirePoints);

                var path2D = _wirePoints.ConvertAll(p => new Point2D(p.X, p.Y));

                // Cleanup can merge the end into the start. If fewer than two points remain, no
                // wire is created.
                if (path2D.Count >= 2)
                {
                    // If starting from a connection point, use the safe method
                    if (_wireStartSymbolId.HasValue)
                    {
                        // The end is resolved like a click would be: a pin first, then a splice
                        // within 30, otherwise unattached.
                        var endHit = _viewModel.FindPinAtPosition(new Point2D(endPoint.X, endPoint.Y), 20.0);
                        Guid? endSymbolId = null;
                        Guid? endPinId = null;

                        if (endHit.HasValue)
                        {
                            endSymbolId = endHit.Value.Item1.Id;
                            endPinId = endHit.Value.Item2.Id;
                        }
                        else
                        {
                            var nearbySpliceCheck = _viewModel.FindSpliceAtPosition(new Point2D(endPoint.X, endPoint.Y), 30.0);
                            if (nearbySpliceCheck != null)
                            {
                                endSymbolId = nearbySpliceCheck.Id;
                                endPinId = null;
                            }
                        }

                        var fromSymbolId = _wireStartSymbolId;
                        var fromPinId = _wireStartPinId;

                        var createdWire = _viewModel.CreateWireWithConnections(fromSymbolId, fromPinId, endSymbolId, endPinId, path2D);
                        if (createdWire != null)
                        {
                            InheritWirePropertiesFromSplice(createdWire);
                            // The signal check needs two attached ends, so an unattached end is
                            // never checked.
                            if (endSymbolId != null)
                                WarnOnSignalConflict(createdWire);
                        }
                    }
                    else
                    {
                        // Free start — no connection point
                        _viewModel.StartWireCommand.Execute(path2D[0]);

                        // Free-start wires go through the command path: the first point starts the
                        // wire, interior points become waypoints, and the last ends it. Property
                        // inheritance and signal checks are not run here.
                        for (int i = 1; i < path2D.Count - 1; i++)
                        {
                            _viewModel.AddWireWaypointCommand.Execute(path2D[i]);
                        }

                        _viewModel.EndWireCommand.Execute(path2D[path2D.Count - 1]);
                    }
                }
            }

            ResetWireDrawingState();
        }

        /// <summary>
        /// Snaps a point to the grid only when snap is enabled and the Ctrl
        /// modifier is held; otherwise the point is returned unchanged.
        /// </summary>
        private Point SnapToGrid(Point point)
        {
            if (!_snapToGrid)
                return point;

            // Unlike SnapToGridAlways, this snaps only while Ctrl is held.
            if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                return point;

            double x = Math.Round(point.X / _gridSpacing) * _gridSpacing;
            double y = Math.Round(point.Y / _gridSpacing) * _gridSpacing;
            return new Point(x, y);
        }

        /// <summary>
        /// Snaps a point to the grid when snap is enabled; when Ctrl is held the
        /// spacing halves so the cursor can target the half-grid sub-divisions.
        /// </summary>
        private Point SnapToGridAlways(Point point)
        {
            if (!_snapToGrid)
                return point;

            double spacing = (Keyboard.Modifiers & ModifierKeys.Control) != 0
                ? _gridSpacing / 2.0
                : _gridSpacing;
            // Math.Round rounds midpoints to even. With spacing 20, 30 → 40 but 50 → 40. With Ctrl
            // held the spacing is 10, so 33 → 30 instead of 40.
            double x = Math.Round(point.X / spacing) * spacing;
            double y = Math.Round(point.Y / spacing) * spacing;
            return new Point(x, y);
        }

        private static Color ColorFromHex(string hex)
        {
            // Unrecognized formats fall back to black.
            hex = hex.TrimStart('#');
            // Six digits are opaque RGB. Eight digits put alpha first, so "#80FF0000" is
            // half-transparent red.
            if (hex.Length == 6)
            {
                byte r = Convert.ToByte(hex.Substring(0, 2), 16);
                byte g = Convert.ToByte(hex.Substring(2, 2), 16);
                byte b = Convert.ToByte(hex.Substring(4, 2), 16);
                return Color.FromRgb(r, g, b);
            }
            if (hex.Length == 8)
            {
                byte a = Convert.ToByte(hex.Substring(0, 2), 16);
                byte r = Convert.ToByte(hex.Substring(2, 2), 16);
                byte g = Convert.ToByte(hex.Substring(4, 2), 16);
                byte b = Convert.ToByte(hex.Substring(6, 2), 16);
                return Color.FromArgb(a, r, g, b);
            }
            return Colors.Black;
        }
    }
}
