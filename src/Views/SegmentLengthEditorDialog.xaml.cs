/*
 * Edits either one segment of a formboard wire (its length, angle constraint and the wire's end
 * insertion depths) or, in leg mode, a whole leg's length and those depths. Each constructor picks
 * the mode and measures the current length in points, then LoadSegmentInfo fills the controls,
 * converting between points (1/72 inch) and the board's inch or millimeter display unit. In leg
 * mode Apply_Click writes insertion depths straight to the wire and only records the requested
 * length in LegTargetLengthPoints for the opener to read. In segment mode it stores the
 * constraints, may move a splice or node endpoint so the segment takes the new length and angle,
 * and adds before/after wire snapshots and any move to one undo batch.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using IxdeLor.Models;
using IxdeLor.Services;
using UndoAction = IxdeLor.Services.UndoAction;
using IxdeLor.ViewModels;

namespace IxdeLor.Views;

public partial class SegmentLengthEditorDialog : Window
{
    /// <summary>
    /// The wire being edited; Apply_Click changes it in place.
    /// </summary>
    private readonly FormboardWire _wire;
    /// <summary>
    /// Segment i runs from point i to point i+1 of GetAllPoints; in leg mode this is the leg's
    /// first segment.
    /// </summary>
    private readonly int _segmentIndex;
    private readonly FormboardViewModel _viewModel;
    /// <summary>
    /// Straight-line length in points, summed over all segments in leg mode; stays 0 when the
    /// segment index has no following point.
    /// </summary>
    private readonly double _currentSegmentLength;
    private readonly LengthUnit _unit;

    // In leg mode the editor edits a whole wire leg (one designator's run of segments between
    // its branch node and connector) rather than a single segment: the length box sets the
    // leg's total length. Angle constraints don't apply to a leg and are hidden in this mode.
    private readonly bool _legMode;
    /// <summary>
    /// Key into the wire's LegLengthConstraints.
    /// </summary>
    private readonly int _legIndex;
    /// <summary>
    /// First segment of the leg, inclusive.
    /// </summary>
    private readonly int _legStart;
    /// <summary>
    /// Exclusive end: segments _legStart through _legEnd - 1 form the leg, so the count shown is
    /// _legEnd - _legStart.
    /// </summary>
    private readonly int _legEnd;
    private readonly string _legDescription = "";

    /// <summary>
    /// Null unless a leg-mode Apply read a positive length differing from the summed leg length by
    /// more than 0.01 pt.
    /// </summary>
    public double? LegTargetLengthPoints { get; private set; }

    /// <summary>
    /// Leg-mode constructor: with start 2 and end 5 it sums segments 2, 3 and 4, stopping early if
    /// the wire runs out of points.
    /// </summary>
    public SegmentLengthEditorDialog(FormboardWire wire, int legIndex, int legStartSegment, int legEndSegment,
        string legDescription, FormboardViewModel viewModel)
    {
        InitializeComponent();

        _wire = wire;
        _viewModel = viewModel;
        _unit = viewModel.Data.LengthUnit;
        _legMode = true;
        _legIndex = legIndex;
        _legStart = legStartSegment;
        _legEnd = legEndSegment;
        _legDescription = legDescription;
        _segmentIndex = legStartSegment;

        var allPoints = wire.GetAllPoints();
        for (var i = legStartSegment; i < legEndSegment && i + 1 < allPoints.Count; i++)
            _currentSegmentLength += allPoints[i].DistanceTo(allPoints[i + 1]);

        LoadSegmentInfo();
    }

    /// <summary>
    /// Single-segment constructor; an index at or past the last point leaves the current length at
    /// 0.
    /// </summary>
    public SegmentLengthEditorDialog(FormboardWire wire, int segmentIndex, FormboardViewModel viewModel)
    {
        InitializeComponent();

        _wire = wire;
        _segmentIndex = segmentIndex;
        _viewModel = viewModel;
        _unit = viewModel.Data.LengthUnit;

        var allPoints = wire.GetAllPoints();
        if (segmentIndex < allPoints.Count - 1)
            _currentSegmentLength = allPoints[segmentIndex].DistanceTo(allPoints[segmentIndex + 1]);

        LoadSegmentInfo();
    }

    // 1 pt = 1/72 inch, 1 inch = 25.4 mm.
    private double PointsToDisplay(double pts) => _unit == LengthUnit.Inches ? pts / 72.0 : pts / 72.0 * 25.4;
    /// <summary>
    /// Inverse of PointsToDisplay: 10 mm becomes 10 / 25.4 * 72, about 28.35 pt.
    /// </summary>
    private double DisplayToPoints(double val) => _unit == LengthUnit.Inches ? val * 72.0 : val / 25.4 * 72.0;
    private string UnitSuffix => _unit == LengthUnit.Inches ? "in" : "mm";
    /// <summary>
    /// Two decimals for inches, one for millimeters; all boxes are filled with this format.
    /// </summary>
    private string UnitFormat => _unit == LengthUnit.Inches ? "F2" : "F1";
    /// <summary>
    /// Reproduces the text the insertion boxes are filled with, so Apply_Click can tell an edited
    /// box from one left as loaded.
    /// </summary>
    private string InsertionText(double depth) => depth > 0 ? PointsToDisplay(depth).ToString(UnitFormat) : "0";

    private void LoadSegmentInfo()
    {
        WireIdText.Text = "Wire ID: " + _wire.WireId;
        SegmentIndexText.Text = _legMode
            ? $"Leg: {_legDescription} ({_legEnd - _legStart} segments)"
            : $"Segment: {_segmentIndex + 1} of {_wire.Waypoints.Count + 1}";
        WireColorText.Text = "Color: " + _wire.Color;

        if (_legMode)
        {
            Title = "Wire Leg Properties";
            HeaderText.Text = "Wire Leg Properties";
            LengthHintText.Text = "Sets the length of the whole leg from branch node to connector; its waypoints are scaled to match.";
            // Angle constraints are segment-specific; a leg is edited as one span.
            AngleSection.Visibility = Visibility.Collapsed;
        }

        var currentDisplay = PointsToDisplay(_currentSegmentLength);
        CurrentLengthText.Text = "Current Length: " + currentDisplay.ToString(UnitFormat) + " " + UnitSuffix;
        LengthSectionLabel.Text = "NEW LENGTH (" + (_unit == LengthUnit.Inches ? "inches" : "millimeters") + ")";
        LengthUnitText.Text = UnitSuffix;

        // Prefill the length box: for a leg of a wire that preserves measured route lengths,
        // show the measured leg length; otherwise show the target constraint or the current length.
        if (_legMode && _wire.PreserveMeasuredRouteLengths)
        {
            // The measured span length replaces both the prefill and the "current" line for such
            // wires.
            var measured = LengthService.MeasuredSpanLength(_wire, _wire.GetAllPoints(), _legStart, _legEnd);
            LengthBox.Text = PointsToDisplay(measured).ToString(UnitFormat);
            CurrentLengthText.Text = "Measured Length: " + PointsToDisplay(measured).ToString(UnitFormat) + " " + UnitSuffix;
        }
        else if (_legMode && _wire.LegLengthConstraints.TryGetValue(_legIndex, out var legLen) && legLen > 0)
        {
            LengthBox.Text = PointsToDisplay(legLen).ToString(UnitFormat);
        }
        else if (!_legMode && _wire.SegmentLengthConstraints.TryGetValue(_segmentIndex, out var currentTarget))
        {
            LengthBox.Text = PointsToDisplay(currentTarget).ToString(UnitFormat);
        }
        else
        {
            LengthBox.Text = currentDisplay.ToString(UnitFormat);
        }

        // Angle constraints are in degrees; 0, 90, 180 and 270 map to their radio buttons and any
        // other value goes to the custom box.
        if (!_legMode && _wire.SegmentAngleConstraints.TryGetValue(_segmentIndex, out var constraint))
        {
                 if (constraint == 0) AngleHorizontalRight.IsChecked = true;
            else if (constraint == 180) AngleHorizontalLeft.IsChecked = true;
            else if (constraint == 90) AngleVerticalDown.IsChecked = true;
            else if (constraint == 270) AngleVerticalUp.IsChecked = true;
            else
            {
                AngleCustom.IsChecked = true;
                CustomAnglePanel.Visibility = Visibility.Visible;
                CustomAngleBox.Text = constraint.ToString("F1");
            }
        }

        // Each endpoint label falls back from node designator to splice designator to a literal
        // word.
        var startLabel = _wire.StartNode?.Designator ?? _wire.StartSplice?.Designator ?? "Start";
        var endLabel = _wire.EndNode?.Designator ?? _wire.EndSplice?.Designator ?? "End";
        StartEndpointLabel.Text = startLabel + ":";
        EndEndpointLabel.Text = endLabel + ":";
        StartInsertionUnit.Text = UnitSuffix;
        EndInsertionUnit.Text = UnitSuffix;

        // Zero or negative depths show as "0", matching InsertionText.
        StartInsertionBox.Text = _wire.StartInsertionDepth > 0 ? PointsToDisplay(_wire.StartInsertionDepth).ToString(UnitFormat) : "0";
        EndInsertionBox.Text = _wire.EndInsertionDepth > 0 ? PointsToDisplay(_wire.EndInsertionDepth).ToString(UnitFormat) : "0";
    }

    private void AngleCustom_Click(object sender, RoutedEventArgs e)
    {
        // Shows the custom angle box only while the custom option is checked.
        CustomAnglePanel.Visibility = AngleCustom.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Applies the edits and closes the dialog; in segment mode an undo entry is recorded only when
    /// something changed.
    /// </summary>
    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        if (_legMode)
        {
            // Insertion depths are applied to the wire directly and are not recorded for undo.
            if (StartInsertionBox.Text != InsertionText(_wire.StartInsertionDepth) && double.TryParse(StartInsertionBox.Text, out var sLegIns))
                _wire.StartInsertionDepth = DisplayToPoints(sLegIns);
            if (EndInsertionBox.Text != InsertionText(_wire.EndInsertionDepth) && double.TryParse(EndInsertionBox.Text, out var eLegIns))
                _wire.EndInsertionDepth = DisplayToPoints(eLegIns);
            // Only a positive parsed length counts, and it must differ from the summed geometric
            // length by more than 0.01 pt.
            if (double.TryParse(LengthBox.Text, out var legDisplay) && legDisplay > 0)
            {
                var targetPoints = DisplayToPoints(legDisplay);
                if (Math.Abs(targetPoints - _currentSegmentLength) > 0.01)
                    LegTargetLengthPoints = targetPoints;
            }
            DialogResult = true;
            return;
        }

        var allPoints = _wire.GetAllPoints();
        // A segment with no end point closes the dialog without changing anything.
        if (_segmentIndex >= allPoints.Count - 1)
        {
            DialogResult = true;
            return;
        }

        var pA = allPoints[_segmentIndex];
        var pB = allPoints[_segmentIndex + 1];

        var currentLength = pA.DistanceTo(pB);
        // Current direction in radians, kept as the new angle when no constraint is chosen.
        var currentAngle = Math.Atan2(pB.Y - pA.Y, pB.X - pA.X);

        double newLength = currentLength;
        bool lengthChanged = false;
        // Text that does not parse leaves the length unchanged.
        if (double.TryParse(LengthBox.Text, out var displayedLength))
        {
            newLength = DisplayToPoints(displayedLength);
            lengthChanged = Math.Abs(newLength - currentLength) > 0.01;
        }

        double newAngle = currentAngle;
        bool angleChanged = false;
        double? newAngleConstraint = null;

        // Choosing None counts as a change only when a constraint exists to remove.
        if (AngleNone.IsChecked == true)
        {
            if (_wire.SegmentAngleConstraints.ContainsKey(_segmentIndex))
                angleChanged = true;
        }
        else
        {
            // A custom choice whose text does not parse keeps this default of 0 degrees.
            double angDeg = 0;
                 if (AngleHorizontalRight.IsChecked == true) angDeg = 0;
            else if (AngleHorizontalLeft.IsChecked == true) angDeg = 180;
            else if (AngleVerticalDown.IsChecked == true) angDeg = 90;
            else if (AngleVerticalUp.IsChecked == true) angDeg = 270;
            else if (AngleCustom.IsChecked == true && double.TryParse(CustomAngleBox.Text, out var customAngle))
                angDeg = customAngle;

            newAngleConstraint = angDeg;
            newAngle = angDeg * Math.PI / 180.0;

            // A constraint set where none existed always counts as a change.
            if (_wire.SegmentAngleConstraints.TryGetValue(_segmentIndex, out var existingAngle))
                angleChanged = Math.Abs(existingAngle - angDeg) > 0.01;
            else
                angleChanged = true;
        }

        // A box left as loaded keeps its stored depth rather than the rounded text.
        bool startEdited = StartInsertionBox.Text != InsertionText(_wire.StartInsertionDepth);
        bool endEdited = EndInsertionBox.Text != InsertionText(_wire.EndInsertionDepth);

        // With nothing changed the dialog closes with no undo entry and without marking unsaved
        // changes.
        if (!lengthChanged && !angleChanged && !startEdited && !endEdited)
        {
            DialogResult = true;
            return;
        }

        // Captured before insertion depths, constraints and endpoint positions change, so undo can
        // restore the prior wire.
        var oldWireState = System.Text.Json.JsonSerializer.Serialize(_wire);

        // Unparsable depth text leaves the stored depth as it was.
        if (startEdited && double.TryParse(StartInsertionBox.Text, out var sIns))
            _wire.StartInsertionDepth = DisplayToPoints(sIns);
        if (endEdited && double.TryParse(EndInsertionBox.Text, out var eIns))
            _wire.EndInsertionDepth = DisplayToPoints(eIns);
        Point2D? oldEndpointPos = null;
        Point2D? oldSplicePos = null;
        FormboardNode? movedEndpointNode = null;
        FormboardSplice? movedSplice = null;

        // An existing length constraint stays when the length was not changed by more than 0.01
        // pt.
        if (lengthChanged)
        {
            _wire.SegmentLengthConstraints[_segmentIndex] = newLength;
        }

        if (AngleNone.IsChecked == true)
            _wire.SegmentAngleConstraints.Remove(_segmentIndex);
        else if (newAngleConstraint != null)
            _wire.SegmentAngleConstraints[_segmentIndex] = newAngleConstraint.Value;

        // Endpoints move only for a nonzero segment whose length or angle changed.
        if (currentLength > 0.001 && (lengthChanged || angleChanged))
        {
            // A splice position takes precedence over a node position for each end.
            var sp = _wire.StartSplice?.Position ?? _wire.StartNode?.Position;
            var ep = _wire.EndSplice?.Position ?? _wire.EndNode?.Position;

            // An end is locked when the segment point lies within 1 pt on each axis of the wire's
            // endpoint.
            bool startLocked = sp != null && Math.Abs(pA.X - sp.Value.X) < 1.0 && Math.Abs(pA.Y - sp.Value.Y) < 1.0;
            bool endLocked = ep != null && Math.Abs(pB.X - ep.Value.X) < 1.0 && Math.Abs(pB.Y - ep.Value.Y) < 1.0;

            // Start locked: the start endpoint is placed newLength back from pB along the new
            // angle; with pB at (100, 0), length 72 and angle 0 it lands at (28, 0).
            if (startLocked && !endLocked)
            {
                var newPosB = new Point2D(
                    pB.X - newLength * Math.Cos(newAngle),
                    pB.Y - newLength * Math.Sin(newAngle));

                if (_wire.StartSplice != null)
                {
                    oldSplicePos = _wire.StartSplice.Position;
                    movedSplice = _wire.StartSplice;
                    _wire.StartSplice.Position = newPosB;
                }
                else if (_wire.StartNode != null)
                {
                    oldEndpointPos = _wire.StartNode.Position;
                    movedEndpointNode = _wire.StartNode;
                    _wire.StartNode.Position = newPosB;
                }
            }
            else if (!startLocked && endLocked)
            {
                // End locked: the end endpoint is placed newLength forward from pA along the new
                // angle.
                var newPosA = new Point2D(
                    pA.X + newLength * Math.Cos(newAngle),
                    pA.Y + newLength * Math.Sin(newAngle));

                if (_wire.EndSplice != null)
                {
                    oldSplicePos = _wire.EndSplice.Position;
                    movedSplice = _wire.EndSplice;
                    _wire.EndSplice.Position = newPosA;
                }
                else if (_wire.EndNode != null)
                {
                    oldEndpointPos = _wire.EndNode.Position;
                    movedEndpointNode = _wire.EndNode;
                    _wire.EndNode.Position = newPosA;
                }
            }
            else if (startLocked && endLocked)
            {
                // Both locked: the end splice is preferred, then the start splice, then the end
                // node; the start node is not moved here.
                var newPosA = new Point2D(
                    pA.X + newLength * Math.Cos(newAngle),
                    pA.Y + newLength * Math.Sin(newAngle));
                var newPosB = new Point2D(
                    pB.X - newLength * Math.Cos(newAngle),
                    pB.Y - newLength * Math.Sin(newAngle));

                if (_wire.EndSplice != null)
                {
                    oldSplicePos = _wire.EndSplice.Position;
                    movedSplice = _wire.EndSplice;
                    _wire.EndSplice.Position = newPosA;
                }
                else if (_wire.StartSplice != null)
                {
                    oldSplicePos = _wire.StartSplice.Position;
                    movedSplice = _wire.StartSplice;
                    _wire.StartSplice.Position = newPosB;
                }
                else if (_wire.EndNode != null)
                {
                    oldEndpointPos = _wire.EndNode.Position;
                    movedEndpointNode = _wire.EndNode;
                    _wire.EndNode.Position = newPosA;
                }
            }
        }

        // Captured after the depths, constraints and endpoint move, so the snapshot pair spans the
        // whole edit.
        var newWireState = System.Text.Json.JsonSerializer.Serialize(_wire);

        // The wire snapshot and any endpoint move go into one batch committed under a single
        // description.
        var batch = _viewModel.UndoManager.BeginBatch();
        batch.Add(new UndoAction
        {
            Type = UndoActionType.ModifyWire,
            Description = $"Edit segment constraint",
            Snapshot = new UndoSnapshot
            {
                ElementId = _wire.Id,
                OldState = oldWireState,
                NewState = newWireState
            }
        });

        // A node move is recorded only when one of the branches above moved a node.
        if (movedEndpointNode != null && oldEndpointPos != null)
        {
            batch.Add(new UndoAction
            {
                Type = UndoActionType.MoveNode,
                Description = $"Move {movedEndpointNode.Designator}",
                Snapshot = new UndoSnapshot
                {
                    ElementId = movedEndpointNode.Id,
                    OldPosition = oldEndpointPos,
                    NewPosition = movedEndpointNode.Position
                }
            });
        }

        // Likewise a splice move is recorded only when a splice was repositioned.
        if (movedSplice != null && oldSplicePos != null)
        {
            batch.Add(new UndoAction
            {
                Type = UndoActionType.MoveSplice,
                Description = $"Move {movedSplice.Designator}",
                Snapshot = new UndoSnapshot
                {
                    ElementId = movedSplice.Id,
                    OldPosition = oldSplicePos,
                    NewPosition = movedSplice.Position
                }
            });
        }

        batch.Commit("Edit segment constraint");

        // Flags the board as modified once the batch is committed.
        _viewModel.HasUnsavedChanges = true;
        DialogResult = true;
    }

    /// <summary>
    /// Closes without applying; in leg mode LegTargetLengthPoints stays null.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
