/*
 * Shows a branch node's name, position and optional distance constraint for editing, and on OK
 * writes them back to the node. The constructor fills the controls and then looks up the parent
 * wire's length through the optional view model. That length is cached in _wireLength and used
 * later to show the length, to turn quick-position fractions into distances and to place the node
 * along the wire. OK validates the distance, stores or clears the constraint, moves the node, and
 * closes with a true result.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using IxdeLor.Models;
using IxdeLor.ViewModels;

namespace IxdeLor.Views;

public partial class BranchNodePropertiesDialog : Window
{
    private readonly BranchNode _node;
    /// <summary>
    /// Optional; without it no wire length is found, so the node is never repositioned.
    /// </summary>
    private readonly FormboardViewModel? _viewModel;
    /// <summary>
    /// Parent wire length in the wire's own units, or 0 when no parent wire was found;
    /// QuickPos_Click and ApplyPositionFromConstraint both rely on this cached value.
    /// </summary>
    private double _wireLength;

    public BranchNodePropertiesDialog(BranchNode node, FormboardViewModel? viewModel = null)
    {
        // Must run first so the named controls exist before LoadNodeData writes to them.
        InitializeComponent();
        _node = node;
        _viewModel = viewModel;
        LoadNodeData();
        CalculateWireLength();
    }
    
    private void LoadNodeData()
    {
        NameBox.Text = _node.Name;
        PosXBox.Text = _node.Position.X.ToString("F1");
        PosYBox.Text = _node.Position.Y.ToString("F1");
        
        if (_node.DimensionConstraint != null)
        {
            DistanceBox.Text = _node.DimensionConstraint.Distance.ToString("F1");
            // The index order here must match the order of the ComboBoxItems whose Tags OK_Click
            // reads back, or a saved reference point would reload as a different one.
            ReferenceCombo.SelectedIndex = _node.DimensionConstraint.ReferencePoint switch
            {
                BranchReferencePoint.FromLeft => 0,
                BranchReferencePoint.FromRight => 1,
                BranchReferencePoint.FromStart => 2,
                BranchReferencePoint.FromEnd => 3,
                _ => 0
            };
        }
        else
        {
            // Writing "0" means that pressing OK without editing clears the constraint, because
            // OK_Click only keeps distances above zero.
            DistanceBox.Text = "0";
        }
    }
    
    private void CalculateWireLength()
    {
        _wireLength = 0;
        if (_viewModel != null && _node.ParentWireId.HasValue)
        {
            var wire = _viewModel.Wires.FirstOrDefault(w => w.Id == _node.ParentWireId.Value);
            if (wire != null)
            {
                _wireLength = wire.CalculatedLength;
            }
        }
        
        if (_wireLength > 0)
        {
            var isImperial = _viewModel?.Data.LengthUnit == LengthUnit.Imperial;
            if (isImperial)
            {
                // Divides by 72 units per inch, so a length of 720 shows as "10.00 in".
                WireLengthText.Text = $"Wire length: {_wireLength / 72:F2} in";
            }
            else
            {
                // Converts through inches to millimetres, so 720 becomes 10 × 25.4 = "254.0 mm".
                WireLengthText.Text = $"Wire length: {_wireLength / 72 * 25.4:F1} mm";
            }
        }
        else
        {
            WireLengthText.Text = "No parent wire assigned";
        }
    }
    
    private void QuickPos_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag is read as a fraction of the wire length; for example, a Tag of 0.25 on
        // a 720-long wire puts 180.0 in DistanceBox.
        if (sender is Button btn && btn.Tag is string tag && double.TryParse(tag, out var percent))
        {
            if (_wireLength > 0)
            {
                var distance = _wireLength * percent;
                DistanceBox.Text = distance.ToString("F1");
            }
        }
    }
    
    private void OK_Click(object sender, RoutedEventArgs e)
    {
        _node.Name = NameBox.Text;
        _node.Label = NameBox.Text;
        
        // Unparsable text, zero or a negative value all remove the constraint instead of storing
        // one.
        if (double.TryParse(DistanceBox.Text, out var distance) && distance > 0)
        {
            var refPoint = BranchReferencePoint.FromLeft;
            // Uses FromLeft when nothing is selected or the Tag is not one of the four known
            // names.
            if (ReferenceCombo.SelectedItem is ComboBoxItem item && item.Tag is string tag)
            {
                refPoint = tag switch
                {
                    "FromLeft" => BranchReferencePoint.FromLeft,
                    "FromRight" => BranchReferencePoint.FromRight,
                    "FromStart" => BranchReferencePoint.FromStart,
                    "FromEnd" => BranchReferencePoint.FromEnd,
                    _ => BranchReferencePoint.FromLeft
                };
            }
            
            _node.DimensionConstraint = new BranchDimensionConstraint
            {
                ReferencePoint = refPoint,
                Distance = distance
            };
            
            // The constraint is stored before this call, so it is kept even when the wire lookup
            // below fails and the position is left unchanged.
            ApplyPositionFromConstraint(refPoint, distance);
        }
        else
        {
            _node.DimensionConstraint = null;
        }
        
        DialogResult = true;
    }
    
    private void ApplyPositionFromConstraint(BranchReferencePoint refPoint, double distance)
    {
        // Each early return here leaves the node's current position untouched.
        if (_viewModel == null || !_node.ParentWireId.HasValue) return;
        
        var wire = _viewModel.Wires.FirstOrDefault(w => w.Id == _node.ParentWireId.Value);
        if (wire == null) return;
        if (wire.StartNode == null || wire.EndNode == null) return;

        var start = wire.StartNode.Position;
        var end = wire.EndNode.Position;

        // FromRight and FromEnd count back from the far end; on a 720-long wire a distance of 180
        // gives a target of 540.
        var targetDistance = refPoint switch
        {
            BranchReferencePoint.FromRight => _wireLength - distance,
            BranchReferencePoint.FromEnd => _wireLength - distance,
            _ => distance
        };
        
        if (_wireLength <= 0) return;
        
        // The clamped fraction is only used by the straight start-to-end fallback below; the
        // waypoint walk uses the unclamped targetDistance.
        var percent = Math.Clamp(targetDistance / _wireLength, 0, 1);
        
        // With at least two waypoints the node is placed along the polyline; for segments of 100
        // and 200 and a target of 150, the second segment is hit and localT = 50 / 200 = 0.25.
        if (wire.Waypoints.Count >= 2)
        {
            var totalDist = 0.0;
            for (int i = 0; i < wire.Waypoints.Count - 1; i++)
            {
                var p1 = wire.Waypoints[i];
                var p2 = wire.Waypoints[i + 1];
                var segmentLen = Math.Sqrt(Math.Pow(p2.X - p1.X, 2) + Math.Pow(p2.Y - p1.Y, 2));
                
                if (totalDist + segmentLen >= targetDistance)
                {
                    var localT = (targetDistance - totalDist) / segmentLen;
                    _node.Position = new Point2D(
                        p1.X + (p2.X - p1.X) * localT,
                        p1.Y + (p2.Y - p1.Y) * localT
                    );
                    return;
                }
                totalDist += segmentLen;
            }
        }
        
        // Reached when there are fewer than two waypoints or the target lies beyond the summed
        // waypoint length; in that case the node is interpolated on the straight line between the
        // wire's end nodes.
        _node.Position = new Point2D(
            start.X + (end.X - start.X) * percent,
            start.Y + (end.Y - start.Y) * percent
        );
    }
    
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
