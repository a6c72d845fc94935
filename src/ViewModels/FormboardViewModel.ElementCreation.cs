/*
 * Adds and deletes the formboard's elements: connector nodes, splices, loose ends, branch nodes,
 * wires, waypoints, annotations, labels, connector rectangles and segments. Most adders build the
 * model object, put it in the matching `_formboardData` list and in the view-facing collection of
 * the same name, set `HasUnsavedChanges`, select it, and often register an `UndoAction`. The two
 * lists must stay in step, because deletes remove the object from both. Undo snapshots hold the
 * element's Id, sometimes with its JSON and that of affected wires. When a node, loose end or
 * connector rectangle is deleted, the wires or segments that reference it are removed too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxdeLor.Models;
using IxdeLor.Services;

namespace IxdeLor.ViewModels
{
    /// <summary>
    /// ViewModel for the Formboard (visual harness schematic layout) view.
    /// </summary>
    public partial class FormboardViewModel : ObservableObject
    {
        /// <summary>
        /// Add a connector as a visual node.
        /// </summary>
        public FormboardNode AddNode(Connector connector, Point2D position)
        {
            // A connector's own scale is used only if it is positive and differs from 1.0 by more
            // than 0.001. Otherwise `DefaultConnectorScale` is used. For example, 1.5 gives 1.5,
            // while 1.0, 1.0005, 0 and -2 all fall back to the default. A stored scale of exactly
            // 1.0 therefore counts as unset.
            double designScale = connector.DefaultImageScale > 0 && Math.Abs(connector.DefaultImageScale - 1.0) > 0.001
                ? connector.DefaultImageScale
                : DefaultConnectorScale;
            // The designator is generated before `_nextConnectorNumber` is bumped further down.
            // The node also picks up the view-wide table-visibility default.
            var node = new FormboardNode
            {
                Connector = connector,
                Position = position,
                SelectedViewType = connector.GetDefaultViewType(),
                Designator = GenerateDesignator("J"),
                ImageScale = designScale,
                ShowConnectionTable = DefaultShowConnectionTables
            };

            // Rendered dimensions follow the image scale
            node.RenderedHalfWidth = 45.0 * designScale;
            // Height uses the same 45-unit base as width, so the node's box is square. A scale of
            // 2.0 gives half-sizes of 90, so the node spans 180 by 180.
            node.RenderedHalfHeight = 45.0 * designScale;

            // Auto-layout pin labels
            ConnectorLabelLayout.ApplyDefaults(node);

            // The node is added to the persisted data and to the bound collection. Later deletes
            // remove it from both, so both adds are needed.
            _formboardData.Nodes.Add(node);
            Nodes.Add(node);
            // The connector counter is advanced only after `GenerateDesignator` has run for this
            // node.
            _nextConnectorNumber++;
            HasUnsavedChanges = true;
            SelectNode(node);

            // The snapshot records only the new node's Id, with no serialized state.
            UndoManager.RegisterAction(new UndoAction
            {
                Type = UndoActionType.AddNode,
                Description = $"Add {node.Designator}",
                Snapshot = new UndoSnapshot { ElementId = node.Id }
            });

            return node;
        }

        /// <summary>
        /// Add a splice node.
        /// </summary>
        [RelayCommand]
        private void AddSplice(Point2D position)
        {
            // The splice type comes from the formboard-wide default held in `_formboardData`.
            var splice = new FormboardSplice
            {
                Position = position,
                Designator = GenerateDesignator("SP"),
                Type = _formboardData.DefaultSpliceType
            };
            _formboardData.Splices.Add(splice);
            Splices.Add(splice);
            // Adding a splice here registers no undo action, unlike adding a node or a loose end.
            _nextSpliceNumber++;
            HasUnsavedChanges = true;
            SelectSplice(splice);
        }

        /// <summary>
        /// Convert a multi-wire pin group into a splice. Each wire endpoint touching
        /// the chosen connector pin moves to the central splice; a short pigtail wire
        /// keeps the connector pin on the schematic. Registered on the undo stack so
        /// the user can revert in one action.
        /// </summary>
        public PinToSpliceConversion? ConvertPinToSplice(MultiWirePin group)
        {
            // Each wire in the group is serialized to JSON and keyed by Id before the service
            // changes its endpoints. This is the state that undo restores. `ToDictionary` throws
            // if two wires in the group share an Id.
            var before = group.Wires.ToDictionary(w => w.Id, w => System.Text.Json.JsonSerializer.Serialize(w));
            // Here the new splice and pigtail are added only to the bound collections. The undo
            // and redo callbacks below remove them from, and re-add them to,
            // `_formboardData.Splices` and `Wires`.
            var result = MultiWirePinService.ConvertToSplice(_formboardData, group);
            Splices.Add(result.Splice);
            Wires.Add(result.Pigtail);
            // This is a second snapshot of the same wires, taken after conversion, so redo can
            // reapply the splice endpoints.
            var after = group.Wires.ToDictionary(w => w.Id, w => System.Text.Json.JsonSerializer.Serialize(w));
            HasUnsavedChanges = true;

            UndoManager.RegisterAction(new UndoAction
            {
                Type = UndoActionType.AddSplice,
                Description = $"Convert {group.Label} to splice {result.Splice.Designator}",
                Snapshot = new UndoSnapshot
                {
                    ElementId = result.Splice.Id,
                    AffectedWireStates = before
                },
                UndoCallback = () =>
                {
                    // Only the six endpoint fields are copied back from each snapshot. Other wire
                    // properties keep their current values. A wire that is no longer in
                    // `_formboardData.Wires`, or whose JSON deserializes to null, is skipped.
                    foreach (var (id, json) in before)
                    {
                        var w = _formboardData.Wires.FirstOrDefault(x => x.Id == id);
                        if (w == null) continue;
                        var revert = System.Text.Json.JsonSerializer.Deserialize<FormboardWire>(json);
                        if (revert == null) continue;
                        w.StartNode = revert.StartNode;
                        w.EndNode = revert.EndNode;
                        w.StartSplice = revert.StartSplice;
                        w.EndSplice = revert.EndSplice;
                        w.StartPin = revert.StartPin;
                        w.EndPin = revert.EndPin;
                    }
                    // The splice and pigtail are removed by Id rather than by reference.
                    _formboardData.Splices.RemoveAll(x => x.Id == result.Splice.Id);
                    _formboardData.Wires.RemoveAll(x => x.Id == result.Pigtail.Id);
                },
                RedoCallback = () =>
                {
                    // This mirrors the undo loop but uses the post-conversion snapshot, so the
                    // same endpoint fields are set to their splice-side values.
                    foreach (var (id, json) in after)
                    {
                        var w = _formboardData.Wires.FirstOrDefault(x => x.Id == id);
                        if (w == null) continue;
                        var apply = System.Text.Json.JsonSerializer.Deserialize<FormboardWire>(json);
                        if (apply == null) continue;
                        w.StartNode = apply.StartNode;
                        w.EndNode = apply.EndNode;
                        w.StartSplice = apply.StartSplice;
                        w.EndSplice = apply.EndSplice;
                        w.StartPin = apply.StartPin;
                        w.EndPin = apply.EndPin;
                    }
                    // The same splice and pigtail instances returned by the service are re-added,
                    // so their Ids still match the undo snapshot.
                    _formboardData.Splices.Add(result.Splice);
                    _formboardData.Wires.Add(result.Pigtail);
                }
            });

            return result;
        }

        /// <summary>
        /// Add a loose end where one or more wires are terminated.
        /// </summary>
        [RelayCommand]
        private void AddLooseEnd(Point2D position)
        {
            // This is the user-command path. It selects the new loose end and registers undo,
            // which `AddLooseEndAt` does not.
            var le = new FormboardLooseEnd
            {
                Position = position,
                Designator = GenerateDesignator("LE")
            };
            _formboardData.LooseEnds.Add(le);
            LooseEnds.Add(le);
            _nextLooseEndNumber++;
            // The counter is copied into `_formboardData`, so the saved data carries the next
            // loose-end number along with the elements.
            _formboardData.NextLooseEndNumber = _nextLooseEndNumber;
            HasUnsavedChanges = true;
            SelectLooseEnd(le);

            // The new loose end's JSON goes into `OldState`. In contrast, `AddDimension`,
            // `AddArrow` and `AddShape` put theirs in `NewState`.
            UndoManager.RegisterAction(new UndoAction
            {
                Type = UndoActionType.AddLooseEnd,
                Description = $"Add loose end {le.Designator}",
                Snapshot = new UndoSnapshot
                {
                    ElementId = le.Id,
                    OldState = System.Text.Json.JsonSerializer.Serialize(le)
                }
            });
        }

        /// <summary>
        /// Add a loose end programmatically (used when wire drawing auto-creates one).
        /// Does not register undo by itself.
        /// </summary>
        public FormboardLooseEnd AddLooseEndAt(Point2D position)
        {
            // This has the same construction and counter handling as `AddLooseEnd`, but it leaves
            // selection unchanged. The caller must fold it into its own undo step if one is
            // wanted.
            var le = new FormboardLooseEnd
            {
                Position = position,
                Designator = GenerateDesignator("LE")
            };
            _formboardData.LooseEnds.Add(le);
            LooseEnds.Add(le);
            _nextLooseEndNumber++;
            _formboardData.NextLooseEndNumber = _nextLooseEndNumber;
            HasUnsavedChanges = true;
            return le;
        }

        /// <summary>
        /// Add a branch node as a visual point.
        /// </summary>
        [RelayCommand]
        private void AddBranchNode(Point2D position)
        {
            // `Name` and `Label` each get their own `GenerateDesignator` call. No branch counter
            // is advanced in this method.
            var branch = new BranchNode
            {
                Position = position,
                Name = GenerateDesignator("BN"),
                Label = GenerateDesignator("BN")
            };
            // Branch nodes are kept in both lists, like the other elements.
            _formboardData.BranchNodes.Add(branch);
            BranchNodes.Add(branch);
            HasUnsavedChanges = true;
            SelectBranchNode(branch);

            // The branch node's JSON is stored as `OldState`, with its Id, for undo.
            UndoManager.RegisterAction(new UndoAction
            {
                Type = UndoActionType.AddBranch,
                Description = $"Add branch node {branch.Name}",
                Snapshot = new UndoSnapshot
                {
                    ElementId = branch.Id,
                    OldState = System.Text.Json.JsonSerializer.Serialize(branch)
                }
            });
        }

        /// <summary>
        /// Add a wire connecting two nodes.
        /// </summary>
        public FormboardWire AddWire(FormboardNode startNode, FormboardNode endNode, ConnectorPin? startPin = null, ConnectorPin? endPin = null)
        {
            // The new wire starts with the view's default color and gauge. Its route fields are
            // filled below only when a matching wire already exists.
            var wire = new FormboardWire
            {
                WireId = GenerateWireId(),
                StartNode = startNode,
                EndNode = endNode,
                StartPin = startPin,
                EndPin = endPin,
                Color = DefaultWireColor,
                Gauge = DefaultWireGauge
            };

            // If a wire already exists between these two nodes, copy its spline state and route
            var duplicatePair = Wires.FirstOrDefault(w =>
                (w.StartNode?.Id == startNode.Id && w.EndNode?.Id == endNode.Id) ||
                (w.StartNode?.Id == endNode.Id && w.EndNode?.Id == startNode.Id));
            // The pair check ignores direction and uses the first matching wire in `Wires`. When
            // there is no match, the wire starts with whatever waypoints and segment splines
            // `FormboardWire` initializes.
            if (duplicatePair != null)
            {
                wire.IsSpline = duplicatePair.IsSpline;
                // In the same direction, the waypoints and spline flags are copied into new
                // collections. Editing the new wire's route then leaves the existing wire's route
                // unchanged.
                if (duplicatePair.StartNode?.Id == startNode.Id)
                {
                    wire.Waypoints = new List<Point2D>(duplicatePair.Waypoints);
                    wire.SegmentSplines = new Dictionary<int, bool>(duplicatePair.SegmentSplines);
                }
                else
                {
                    // Opposite direction: reverse the route and re-index the segments
                    var reversed = new List<Point2D>(duplicatePair.Waypoints);
                    // The reversed copy lists the same points from the new wire's start to its
                    // end. The original list is not reversed.
                    reversed.Reverse();
                    wire.Waypoints = reversed;
                    // N waypoints make N+1 segments, and segment k becomes segment count-1-k. With
                    // 2 waypoints there are 3 segments, so keys 0, 1 and 2 map to 2, 1 and 0.
                    int segmentCount = duplicatePair.Waypoints.Count + 1;
                    wire.SegmentSplines = duplicatePair.SegmentSplines.ToDictionary(kvp => segmentCount - 1 - kvp.Key, kvp => kvp.Value);
                }
            }

            // Insertion depths are copied from the nodes once, at creation. A later change to a
            // node's `InsertionDepthPts` does not reach this wire through this code.
            wire.StartInsertionDepth = startNode.InsertionDepthPts;
            wire.EndInsertionDepth = endNode.InsertionDepthPts;

            _formboardData.Wires.Add(wire);
            Wires.Add(wire);
            HasUnsavedChanges = true;
            SelectWire(wire);

            // Like `AddNode`, the undo snapshot holds only the new wire's Id.
            UndoManager.RegisterAction(new UndoAction
            {
                Type = UndoActionType.AddWire,
                Description = $"Add wire {wire.WireId}",
                Snapshot = new UndoSnapshot { ElementId = wire.Id }
            });

            return wire;
        }

        /// <summary>
        /// Create a test layout with 3 connectors and a branch via waypoint for testing branch-merge.
        /// Wire 1: J2 pin1 → J4 pin1 (through the branch point)
        /// Wire 2: J3 pin1 → J4 pin2 (through the same branch point)
        /// </summary>
        public void CreateBranchMergeTestLayout()
        {
            // Clear existing data
            _formboardData.Nodes.Clear();
            // Only nodes, wires, branch nodes, splices, dimensions and annotations are cleared.
            // Loose ends, arrows, shapes, labels, connector rectangles and segments are left as
            // they are.
            _formboardData.Wires.Clear();
            _formboardData.BranchNodes.Clear();
            _formboardData.Splices.Clear();
            _formboardData.Dimensions.Clear();
            _formboardData.Annotations.Clear();
            // `LoadFromData` is called after clearing and before any element is added.
            LoadFromData();

            // Create a test connector with pins
            var testConnector = new Connector
            {
                PartNumber = "TEST-2P",
                Type = "Sealed",
                Positions = "2",
                Description = "Test 2-pin",
                PinConfiguration = new List<ConnectorPin>
                {
                    new ConnectorPin { Number = "1", Name = "Pin 1" },
                    new ConnectorPin { Number = "2", Name = "Pin 2" }
                }
            };

            // Place 3 connectors spread across canvas
            var nodeJ2 = AddNode(testConnector, new Point2D(300, 400));
            // All three nodes share one `testConnector` instance. Each `AddNode` call advances the
            // connector counter, selects the node and pushes an undo action.
            var nodeJ4 = AddNode(testConnector, new Point2D(1100, 400));
            var nodeJ3 = AddNode(testConnector, new Point2D(700, 750));

            // Wire 1: J2 pin1 → J4 pin1 (creates a trunk from left to right)
            var wire1 = AddWire(nodeJ2, nodeJ4, testConnector.Pins[0], testConnector.Pins[0]);

            // Add a branch point at the middle of wire 1 via waypoint
            var branchPos = new Point2D(700, 400);
            // The waypoint is appended directly rather than through `AddWaypointToWire`. No
            // `TotalWireLength` notification or unsaved flag is raised for this step.
            wire1.Waypoints.Add(branchPos);

            // Add the branch node
            var branchNode = new BranchNode
            {
                Position = branchPos,
                Name = "BN1",
                Label = "BN1",
                ParentWireId = wire1.Id
            };
            // The branch node is added to both lists directly, so, unlike `AddBranchNode`, no undo
            // action is registered for it. `ParentWireId` ties it to wire 1.
            _formboardData.BranchNodes.Add(branchNode);
            BranchNodes.Add(branchNode);

            // Wire 2: J3 pin1 → J4 pin2 — this merges into the route ending at J4.
            // The two wires sharing the same destination will merge as they approach.
            var wire2 = AddWire(nodeJ3, nodeJ4, testConnector.Pins[0], testConnector.Pins[1]);
            // Wire 2 runs J3 to J4 and wire 1 runs J2 to J4. They share only one end, so `AddWire`
            // finds no duplicate pair and copies no route. This line gives wire 2 the shared point
            // itself.
            wire2.Waypoints.Add(branchPos);

            // Register the branch connection
            branchNode.ConnectedBranches.Add(wire2.Id);

            // The layout is flagged as changed and the selection left by the last `AddWire` is
            // dropped.
            HasUnsavedChanges = true;
            ClearSelection();
        }

        /// <summary>
        /// Add a waypoint to a wire at a given position.
        /// </summary>
        public void AddWaypointToWire(FormboardWire wire, Point2D position, int? insertIndex = null)
        {
            // An index equal to or past the end appends, as does a missing index. With 3
            // waypoints, index 1 inserts between the first and second points, while index 3 or 7
            // appends. A negative index passes this check, and `List.Insert` then throws
            // `ArgumentOutOfRangeException`.
            if (insertIndex.HasValue && insertIndex.Value < wire.Waypoints.Count)
            {
                wire.Waypoints.Insert(insertIndex.Value, position);
            }
            else
            {
                wire.Waypoints.Add(position);
            }
            HasUnsavedChanges = true;
            // Length observers are told that the total may have changed. Adding a waypoint
            // registers no undo action.
            OnPropertyChanged(nameof(TotalWireLength));
        }

        /// <summary>
        /// Add a dimension annotation.
        /// </summary>
        public void AddDimension(Point2D start, Point2D end)
        {
            // Any `LengthUnit` other than `Millimeters` is labelled "in".
            var dim = new DimensionAnnotation
            {
                Start = start,
                End = end,
                Units = LengthUnit == LengthUnit.Millimeters ? "mm" : "in"
            };
            _formboardData.Dimensions.Add(dim);
            Dimensions.Add(dim);

            // An add is recorded as null `OldState` with the new JSON in `NewState`. Deletes below
            // use the reverse pattern.
            UndoManager.RegisterAction(new UndoAction
            {
                Type = UndoActionType.AddDimension,
                Description = "Add dimension",
                Snapshot = new UndoSnapshot
                {
                    ElementId = dim.Id,
                    OldState = null,
                    NewState = JsonSerializer.Serialize(dim)
                }
            });
            HasUnsavedChanges = true;
        }

        /// <summary>
        /// Delete a dimension annotation.
        /// </summary>
        public void DeleteDimension(DimensionAnnotation dimension)
        {
            // The dimension is serialized before removal, so the snapshot holds its last state.
            string oldState = JsonSerializer.Serialize(dimension);
            _formboardData.Dimensions.Remove(dimension);
            Dimensions.Remove(dimension);

            UndoManager.RegisterAction(new UndoAction
            {
                Type = UndoActionType.DeleteDimension,
                Description = "Delete dimension",
                Snapshot = new UndoSnapshot
                {
                    ElementId = dimension.Id,
                    OldState = oldState,
                    NewState = null
                }
            });
            HasUnsavedChanges = true;
        }

        /// <summary>
        /// Add an arrow annotation.
        /// </summary>
        public void AddArrow(Point2D start, Point2D end)
        {
            // Arrows follow the same add pattern as dimensions.
            var arrow = new ArrowAnnotation { Start = start, End = end };
            _formboardData.Arrows.Add(arrow);
            Arrows.Add(arrow);

            UndoManager.RegisterAction(new UndoAction
            {
                Type = UndoActionType.AddArrow,
                Description = "Add arrow",
                Snapshot = new UndoSnapshot
                {
                    ElementId = arrow.Id,
                    OldState = null,
                    NewState = JsonSerializer.Serialize(arrow)
                }
            });
            HasUnsavedChanges = true;
        }

        /// <summary>
        /// Add a shape annotation (rectangle or ellipse).
        /// </summary>
        public void AddShape(ShapeAnnotation shape)
        {
            // The caller builds the shape, including its kind and geometry. This method only
            // stores it and records undo.
            _formboardData.Shapes.Add(shape);
            Shapes.Add(shape);

            UndoManager.RegisterAction(new UndoAction
            {
                Type = UndoActionType.AddShape,
                Description = "Add shape",
                Snapshot = new UndoSnapshot
                {
                    ElementId = shape.Id,
                    OldState = null,
                    NewState = JsonSerializer.Serialize(shape)
                }
            });
            HasUnsavedChanges = true;
        }

        /// <summary>
        /// Delete a shape annotation.
        /// </summary>
        public void DeleteShape(ShapeAnnotation shape)
        {
            // The shape is serialized before it leaves either list, so undo has its full state.
            string oldState = JsonSerializer.Serialize(shape);
            _formboardData.Shapes.Remove(shape);
            Shapes.Remove(shape);

            UndoManager.RegisterAction(new UndoAction
            {
                Type = UndoActionType.DeleteShape,
                Description = "Delete shape",
                Snapshot = new UndoSnapshot
                {
                    ElementId = shape.Id,
                    OldState = oldState,
                    NewState = null
                }
            });
            HasUnsavedChanges = true;
        }

        /// <summary>
        /// Delete an arrow annotation.
        /// </summary>
        public void DeleteArrow(ArrowAnnotation arrow)
        {
            // This is the same delete pattern as shapes and dimensions: serialize first, remove
            // from both lists, then record JSON as `OldState` with null `NewState`.
            string oldState = JsonSerializer.Serialize(arrow);
            _formboardData.Arrows.Remove(arrow);
            Arrows.Remove(arrow);

            UndoManager.RegisterAction(new UndoAction
            {
                Type = UndoActionType.DeleteArrow,
                Description = "Delete arrow",
                Snapshot = new UndoSnapshot
                {
                    ElementId = arrow.Id,
                    OldState = oldState,
                    NewState = null
                }
            });
            HasUnsavedChanges = true;
        }

        /// <summary>
        /// Add a text annotation.
        /// </summary>
        public FormboardAnnotation AddAnnotation(Point2D position, string text = "")
        {
            // Text annotations get no designator and register no undo action here. The new
            // annotation is selected so it can be edited right away.
            var annotation = new FormboardAnnotation
            {
                Position = position,
                Text = text
            };
            _formboardData.Annotations.Add(annotation);
            Annotations.Add(annotation);
            HasUnsavedChanges = true;
            SelectAnnotation(annotation);
            return annotation;
        }

        /// <summary>
        /// Add a branch label (text placed near a wire path).
        /// </summary>
        public BranchLabel AddBranchLabel(Point2D position, string name = "")
        {
            // Branch labels get an "LBL" designator but are neither selected nor registered for
            // undo.
            var label = new BranchLabel
            {
                Position = position,
                Name = name,
                Designator = GenerateDesignator("LBL")
            };
            _formboardData.BranchLabels.Add(label);
            BranchLabels.Add(label);
            HasUnsavedChanges = true;
            return label;
        }

        /// <summary>
        /// Update a branch label's properties.
        /// </summary>
        public void UpdateBranchLabel(BranchLabel updated)
        {
            // The whole object is swapped by Id in both lists. Any other reference to the old
            // instance keeps the old values. If the Id is in neither list, nothing is added.
            var idx = _formboardData.BranchLabels.FindIndex(l => l.Id == updated.Id);
            if (idx >= 0) _formboardData.BranchLabels[idx] = updated;

            // The bound list is searched by hand for the first matching Id. Assigning by index
            // replaces the item in place instead of removing and re-adding it.
            var uiIdx = -1;
            for (int i = 0; i < BranchLabels.Count; i++)
                if (BranchLabels[i].Id == updated.Id) { uiIdx = i; break; }
            if (uiIdx >= 0) BranchLabels[uiIdx] = updated;
            HasUnsavedChanges = true;
        }

        /// <summary>
        /// Delete a branch label.
        /// </summary>
        public void DeleteBranchLabel(BranchLabel label)
        {
            // Matching is by Id, so a copy carrying the same Id also deletes the stored label.
            _formboardData.BranchLabels.RemoveAll(l => l.Id == label.Id);
            var uiLabel = BranchLabels.FirstOrDefault(l => l.Id == label.Id);
            if (uiLabel != null) BranchLabels.Remove(uiLabel);
            HasUnsavedChanges = true;
        }

        /// <summary>
        /// Add a connector rectangle node.
        /// </summary>
        [RelayCommand]
        private void AddConnector(Point2D position)
        {
            // This creates a standalone connector rectangle, which is kept in `Connectors`, not a
            // catalogue-backed `FormboardNode`.
            var connector = new FormboardConnector
            {
                Position = position,
                Designator = GenerateDesignator("J"),
                Description = "New Connector"
            };
            // Add default 4 pins on left side
            for (int i = 1; i <= 4; i++)
            {
                // The four pins sit 10 units left of the rectangle's edge and run downward 15
                // units apart. With an assumed width of 100 and height of 80, x is -60 and y is
                // -30, -15, 0 and 15.
                connector.Pins.Add(new FormboardPin
                {
                    Number = i.ToString(),
                    RelativePosition = new Point2D(-connector.Width / 2 - 10, -connector.Height / 2 + 10 + (i - 1) * 15)
                });
            }
            _formboardData.Connectors.Add(connector);
            Connectors.Add(connector);
            HasUnsavedChanges = true;
            SelectConnector(connector);
        }

        /// <summary>
        /// Add a wire segment from a drawn path.
        /// </summary>
        [RelayCommand]
        private void AddSegment(List<Point2D> path)
        {
            // A path of zero or one point is ignored, so every stored segment has at least one
            // span.
            if (path.Count < 2) return;

            var segment = new FormboardWireSegment
            {
                Path = path,
                Length = CalculatePathLength(path)
            };
            // Endpoints are resolved before the segment is stored, so it enters both lists already
            // linked.
            ConnectSegmentEndpoints(segment);
            _formboardData.Segments.Add(segment);
            Segments.Add(segment);
            HasUnsavedChanges = true;
            SelectSegment(segment);
        }

        /// <summary>
        /// Delete selected element.
        /// </summary>
        [RelayCommand]
        private void DeleteSelected()
        {
            // Only the first non-null selection in this order is deleted: node, wire, splice,
            // loose end, branch node, annotation, connector, segment. The node branch removes
            // wires inline and registers no undo, unlike `DeleteNode`.
            if (SelectedNode != null)
            {
                // Remove wires connected to this node
                var connectedWires = Wires.Where(w => w.StartNode?.Id == SelectedNode.Id || w.EndNode?.Id == SelectedNode.Id).ToList();
                // The wire list is copied with `ToList` first, because removing items from `Wires`
                // while enumerating the query would throw.
                foreach (var wire in connectedWires)
                {
                    _formboardData.Wires.Remove(wire);
                    Wires.Remove(wire);
                }
                _formboardData.Nodes.Remove(SelectedNode);
                Nodes.Remove(SelectedNode);
            }
            else if (SelectedWire != null)
            {
                DeleteWire(SelectedWire);
            }
            else if (SelectedSplice != null)
            {
                DeleteSplice(SelectedSplice);
            }
            else if (SelectedLooseEnd != null)
            {
                DeleteLooseEnd(SelectedLooseEnd);
            }
            else if (SelectedBranchNode != null)
            {
                DeleteBranchNode(SelectedBranchNode);
            }
            else if (SelectedAnnotation != null)
            {
                DeleteAnnotation(SelectedAnnotation);
            }
            else if (SelectedConnector != null)
            {
                // Remove segments connected to this connector
                var connectedSegments = Segments.Where(s => s.StartNodeId == SelectedConnector.Id || s.EndNodeId == SelectedConnector.Id).ToList();
                // As with nodes, segments that reference the connector rectangle are removed
                // before the rectangle itself.
                foreach (var seg in connectedSegments)
                {
                    _formboardData.Segments.Remove(seg);
                    Segments.Remove(seg);
                }
                _formboardData.Connectors.Remove(SelectedConnector);
                Connectors.Remove(SelectedConnector);
            }
            else if (SelectedSegment != null)
            {
                DeleteSegment(SelectedSegment);
            }

            // The selection is cleared and the length is re-announced even when nothing was
            // selected.
            ClearSelection();
            HasUnsavedChanges = true;
            OnPropertyChanged(nameof(TotalWireLength));
        }

        public void DeleteNode(FormboardNode node)
        {
            // The shared helper receives the wire filter for this node's ends and the undo type.
            DeleteTableOwner(node, node.Id, node.Designator, Nodes,
                _formboardData.Nodes,
                w => w.StartNode?.Id == node.Id || w.EndNode?.Id == node.Id,
                UndoActionType.DeleteNode);
        }

        public void DeleteLooseEnd(FormboardLooseEnd looseEnd)
        {
            // Connected wires are collected into a list before anything is removed.
            var connectedWires = Wires.Where(w => w.StartLooseEnd?.Id == looseEnd.Id || w.EndLooseEnd?.Id == looseEnd.Id).ToList();
            var oldState = System.Text.Json.JsonSerializer.Serialize(looseEnd);

            // The undo action is registered while the loose end and its wires are still intact.
            // The snapshot holds the loose end's JSON and each attached wire's JSON keyed by Id.
            UndoManager.RegisterAction(new UndoAction
            {
                Type = UndoActionType.DeleteLooseEnd,
                Description = $"Delete {looseEnd.Designator}",
                Snapshot = new UndoSnapshot
                {
                    ElementId = looseEnd.Id,
                    OldState = oldState,
                    AffectedWireStates = connectedWires.ToDictionary(w => w.Id, w => System.Text.Json.JsonSerializer.Serialize(w))
                }
            });

            // Wires ending at the loose end are deleted, not detached, and then the loose end
            // itself is removed.
            foreach (var wire in connectedWires)
            {
                _formboardData.Wires.Remove(wire);
                Wires.Remove(wire);
            }

            _formboardData.LooseEnds.Remove(looseEnd);
            LooseEnds.Remove(looseEnd);
            HasUnsavedChanges = true;
        }

        public void DeleteSplice(FormboardSplice splice)
        {
            // Splices go through the same helper as nodes, matching wires by splice rather than by
            // node at either end.
            DeleteTableOwner(splice, splice.Id, splice.Designator, Splices,
                _formboardData.Splices,
                w => w.StartSplice?.Id == splice.Id || w.EndSplice?.Id == splice.Id,
                UndoActionType.DeleteSplice);
        }
    }
}
