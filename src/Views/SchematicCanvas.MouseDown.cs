/*
 * Routes a mouse press on the schematic canvas to the action of the active tool. A left press
 * first tries to drop a pending image. Otherwise it snaps the point to the grid and dispatches on
 * the current tool name: selecting, placing symbols or connectors, two-click dimensions and
 * shapes, marquee zoom, net naming or attribute painting. A right press either ends the wire being
 * drawn on a pin or splice, or shows a wire-end menu. When the canvas is idle in Select mode, a
 * right press shows the canvas menu instead, unless an element under the cursor has its own.
 * Two-click tools keep their first point in fields such as _isDrawingShape, so the second press
 * depends on the first having set them.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using IxdeLor.Models;
using IxdeLor.Services;
namespace IxdeLor.Views
{
    public partial class SchematicCanvas
    {
        private void Canvas_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Position in DrawingCanvas coordinates; hit tests, selection and marquee rectangles
            // and painting use it unsnapped, while placement uses the grid-snapped copy.
            var rawPos = e.GetPosition(DrawingCanvas);

            // Place pending image on left-click
            if (e.LeftButton == MouseButtonState.Pressed && _pendingImageData != null)
            {
                // Handling returns only when placement succeeds; a failed attempt falls through to
                // the normal tool handling below.
                if (TryPlacePendingImage(rawPos))
                {
                    e.Handled = true;
                    return;
                }
            }

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                var snapped = SnapToGridAlways(rawPos);

                switch (_currentTool)
                {
                    case "Select":
                        // If a connector is armed, place it at the click position
                        if (_connectorPlacementMode != null)
                        {
                            // The snapped point is passed through ApplyPlacementAlignment before
                            // the connector is placed.
                            var snappedConnPos = ApplyPlacementAlignment(snapped, null);
                            // Prefers the window that hosts this control and falls back to the
                            // application's main window; if neither is a MainWindow, nothing is
                            // placed, but the preview still moves.
                            var topLevelConn = (Window.GetWindow(this) as MainWindow)
                                            ?? Application.Current.MainWindow as MainWindow;
                            topLevelConn?.PlaceConnectorOnSchematic(
                                _connectorPlacementMode,
                                new Point2D(snappedConnPos.X, snappedConnPos.Y));

                            _connectorPlacementPreviewPos = snappedConnPos;
                            RefreshCanvas();
                            break; // don't start a selection rect
                        }
                        // While an item or annotation drag is in progress, the press leaves the
                        // selection alone.
                        if (_isDragging || _isDraggingAnnotation) break;
                        if (_viewModel != null)
                        {
                            // Converts an 8-pixel screen radius to canvas units and clamps it to
                            // 3..24: zoom 2 gives 4, zoom 0.25 gives 32 clamped to 24, and zoom 4
                            // gives 2 raised to 3; Math.Max avoids dividing by zero.
                            var hitR = Math.Clamp(8.0 / Math.Max(_zoom, 0.01), 3.0, 24.0);
                            var hit  = HitTestClosestWire(new Point2D(rawPos.X, rawPos.Y), hitR);
                            // A wire hit selects only that wire and ends handling, so no
                            // rubber-band selection starts.
                            if (hit.HasValue)
                            {
                                _viewModel.ClearAllSelections();
                                _selectedImageId       = null;
                                _viewModel.SelectedWire = hit.Value.Item1;
                                RefreshCanvas();
                                break;
                            }
                        }
                        // A press on empty space clears all selections and starts a zero-sized
                        // selection rectangle at the unsnapped press point.
                        if (_viewModel != null)
                        {
                            _viewModel.ClearAllSelections();
                            _selectedImageId = null;
                            RefreshCanvas();
                        }
                        _isSelecting    = true;
                        _selectionStart = rawPos;
                        SelectionRect.Visibility = Visibility.Visible;
                        Canvas.SetLeft(SelectionRect, rawPos.X);
                        Canvas.SetTop(SelectionRect, rawPos.Y);
                        SelectionRect.Width  = 0;
                        SelectionRect.Height = 0;
                        break;

                    case "Wire":
                        HandleWireToolClick(rawPos, snapped);
                        break;

                    case "Symbol":
                        if (_viewModel != null)
                        {
                            // The rotation is captured before placement and written back
                            // afterwards, so the next placement uses the same rotation even if the
                            // placement calls change it.
                            var placementRotation = _placementRotation;
                            var snappedSymbolPos = ApplyPlacementAlignment(snapped, null);
                            var placementDraft = PlacementDraft;
                            if (placementDraft != null)
                            {
                                placementDraft.Rotation = placementRotation;
                                _viewModel.PlaceDraft(placementDraft,
                                    new Point2D(snappedSymbolPos.X, snappedSymbolPos.Y));
                                // The designator is cleared after a draft is placed so the next
                                // copy does not reuse it; listeners are notified only when
                                // something was actually cleared.
                                if (!string.IsNullOrWhiteSpace(placementDraft.Designator))
                                {
                                    placementDraft.Designator = string.Empty;
                                    PlacementDraftChanged?.Invoke(this, EventArgs.Empty);
                                }
                            }
                            else
                            {
                                // The rotation is applied to whatever SelectedSymbol is after the
                                // command runs. Re-entering placement mode with the selected type
                                // keeps the tool armed for further clicks.
                                _viewModel.AddSymbolCommand.Execute(
                                    new Point2D(snappedSymbolPos.X, snappedSymbolPos.Y));
                                if (_viewModel.SelectedSymbol != null)
                                    _viewModel.SelectedSymbol.Rotation = placementRotation;

                                EnterPlacementMode(_viewModel.SelectedSymbolType);
                            }
                            _placementRotation = placementRotation;
                            RefreshCanvas();
                        }
                        break;

                    case "Text":
                        // Text is one-shot: the tool returns to Select whether or not an
                        // annotation was pending.
                        if (_pendingTextAnnotation != null && _viewModel != null)
                        {
                            _pendingTextAnnotation.Position = new Point2D(snapped.X, snapped.Y);
                            _viewModel.AddTextAnnotationDirect(_pendingTextAnnotation);
                            _pendingTextAnnotation = null;
                            RefreshCanvas();
                        }
                        SetTool("Select");
                        break;

                    case "Splice":
                        // Splice is also one-shot; with no view model, the canvas still refreshes
                        // and the tool still switches.
                        _viewModel?.AddSpliceCommand.Execute(new Point2D(snapped.X, snapped.Y));
                        RefreshCanvas();
                        SetTool("Select");
                        break;

                    case "Dimension":
                        // The first press anchors the start and shows a zero-length preview. The
                        // second press hides the preview and commits.
                        if (!_isDrawingDimension)
                        {
                            _isDrawingDimension = true;
                            _dimensionStartPoint = snapped;
                            DimensionPreview.X1 = snapped.X;
                            DimensionPreview.Y1 = snapped.Y;
                            DimensionPreview.X2 = snapped.X;
                            DimensionPreview.Y2 = snapped.Y;
                            DimensionPreview.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            _isDrawingDimension = false;
                            DimensionPreview.Visibility = Visibility.Collapsed;
                            var p1 = new Point2D(_dimensionStartPoint.X, _dimensionStartPoint.Y);
                            var p2 = new Point2D(snapped.X, snapped.Y);
                            // Dimensions of 5 units or less are discarded: from (0,0) to (3,4) the
                            // distance is exactly 5, so nothing is added.
                            if (p1.DistanceTo(p2) > 5.0)
                            {
                                _viewModel?.AddDimension(p1, p2);
                                RefreshCanvas();
                            }
                            SetTool("Select");
                        }
                        break;

                    // Pending images are placed by the check at the top, so a press that reaches
                    // here just returns to Select.
                    case "Image":
                        SetTool("Select");
                        break;

                    case "ShapeLine":
                    case "ShapeRectangle":
                    case "ShapeEllipse":
                        if (!_isDrawingShape)
                        {
                            _isDrawingShape = true;
                            _shapeStartPoint = snapped;
                            UpdateShapePreview(snapped);
                        }
                        else
                        {
                            _isDrawingShape = false;
                            RemoveShapePreview();
                            var p1 = new Point2D(_shapeStartPoint.X, _shapeStartPoint.Y);
                            var p2 = new Point2D(snapped.X, snapped.Y);
                            // A shape is kept if either axis moves more than 4 units: a 10-by-0
                            // line is kept, a 3-by-3 drag is dropped. Kind is the tool name
                            // without its "Shape" prefix, so "ShapeEllipse" gives "Ellipse".
                            if (Math.Abs(p2.X - p1.X) > 4 || Math.Abs(p2.Y - p1.Y) > 4)
                            {
                                var data = GetSchematicData();
                                if (data != null)
                                {
                                    // The undo state is saved before the shape is added directly
                                    // to the data, so undo restores the state from before the
                                    // shape.
                                    _viewModel?.SaveUndoState();
                                    data.Shapes.Add(new ShapeAnnotation
                                    {
                                        Kind  = _currentTool.Substring("Shape".Length),
                                        Start = p1,
                                        End   = p2
                                    });
                                    MarkModified();
                                    RefreshCanvas();
                                }
                            }
                            SetTool("Select");
                        }
                        break;

                    case "MarqueeZoom":
                        // The marquee starts at the unsnapped point with zero size.
                        _isMarqueeZooming = true;
                        _marqueeZoomStart = rawPos;
                        MarqueeZoomRect.Visibility = Visibility.Visible;
                        Canvas.SetLeft(MarqueeZoomRect, rawPos.X);
                        Canvas.SetTop(MarqueeZoomRect, rawPos.Y);
                        MarqueeZoomRect.Width = 0; MarqueeZoomRect.Height = 0;
                        break;

                    case "NetName":
                        HandleNetNameClick(new Point2D(rawPos.X, rawPos.Y));
                        break;

                    case "PaintAttributes":
                        // Each press starts a fresh paint stroke by clearing the wire segments and
                        // label anchors painted so far. A locked axis constraint keeps its
                        // coordinate; an unlocked one moves to the cursor.
                        _isPaintDragging = true;
                        _paintArmedByKey = false; // mouse click path handled this click
                        _paintedWireSegments.Clear();
                        _paintedLabelAnchors.Clear();
                        // Reset constraint to cursor position — fresh paint session
                        if (!_isVerticalConstraint) _verticalConstraintX = rawPos.X;
                        if (!_isHorizontalConstraint) _horizontalConstraintY = rawPos.Y;
                        PaintWireAtPosition(new Point2D(rawPos.X, rawPos.Y));
                        break;
                }
            }

            // Pins within 20 units are checked before splices within 30, so a nearby pin wins.
            // Both paths return, so the canvas menu below never appears while a wire is being
            // drawn.
            if (e.RightButton == MouseButtonState.Pressed && _isDrawingWire)
            {
                var pos = new Point2D(rawPos.X, rawPos.Y);
                var pinHit = _viewModel?.FindPinAtPosition(pos, 20);
                if (pinHit.HasValue)
                {
                    var (sym, pin) = pinHit.Value;
                    var abs = sym.AbsolutePinPosition(pin);
                    // The wire ends on the pin's absolute position, not on the clicked point.
                    CompleteWireToPin(sym.Id, pin.Id, new Point(abs.X, abs.Y), open90Degree: false);
                    return;
                }
                var spliceHit = _viewModel?.FindSpliceAtPosition(pos, 30.0);
                if (spliceHit != null)
                {
                    // A splice whose id matches the wire's start id is skipped, so the press falls
                    // through to the wire-end menu.
                    if (spliceHit.Id != _wireStartSymbolId)
                    {
                        CompleteWireToPin(spliceHit.Id, null,
                            new Point(spliceHit.Position.X, spliceHit.Position.Y),
                            open90Degree: false);
                        return;
                    }
                }
                ShowWireEndContextMenu(rawPos);
                return;
            }

            // Right-click on empty canvas: show canvas context menu
            if (e.RightButton == MouseButtonState.Pressed && !_isDrawingWire && _currentTool == "Select" && !_placementMode.HasValue && _connectorPlacementMode == null)
            {
                // Check the hit element and its nearest ancestors for an explicit context menu
                bool hasExplicitMenu = false;
                var hitTestResult = e.OriginalSource as DependencyObject;
                if (hitTestResult is DependencyObject dep)
                {
                    var dependent = dep;
                    // Checks the hit element and at most four ancestors for an assigned
                    // ContextMenu; if one is found, the canvas menu is not shown.
                    for (int i = 0; i < 5 && dependent != null; i++)
                    {
                        if (dependent is FrameworkElement fe && fe.ContextMenu is not null)
                        {
                            hasExplicitMenu = true;
                            break;
                        }
                        dependent = System.Windows.Media.VisualTreeHelper.GetParent(dependent);
                    }
                }
                if (!hasExplicitMenu)
                    ShowCanvasContextMenu(rawPos);
            }
        }

        /// <summary>
        /// Created on first use and cached in _edgeScroller. Each scroll step subtracts the offset
        /// from the pan, then raises a synthetic mouse move so drag feedback is recomputed under
        /// the new pan.
        /// </summary>
        private EdgeAutoScroller EdgeScroller =>
            _edgeScroller ??= new EdgeAutoScroller(offset =>
            {
                PanTransform.X -= offset.X;
                PanTransform.Y -= offset.Y;
                Canvas_MouseMove(this, new MouseEventArgs(Mouse.PrimaryDevice, 0)); // trigger drag update
            });
    }
}
