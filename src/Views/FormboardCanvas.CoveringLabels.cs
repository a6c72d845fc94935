/*
 * Draws the formboard's covering overlays, covering labels, segment length text, connectors and
 * branch nodes onto the canvas layers. The hit area and the label both work on the part of the
 * wire path between the covering's start and end offsets, taken from GetCoveredSubPath. The hit
 * area goes on CoveringTarget and the label on AnnotationsLayer. Both open the same lazily built
 * context menu. Its actions change the covering directly or through the view model, and each ends
 * with RefreshCanvas so the drawing is rebuilt from the model. Connectors and nodes are centred on
 * their model position and keep the model object in Tag for the shared mouse handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using IxdeLor.Models;
using IxdeLor.Services;
using IxdeLor.ViewModels;

namespace IxdeLor.Views;

public partial class FormboardCanvas : UserControl, System.Windows.Markup.IComponentConnector
{
    /// <summary>
    /// Adds an optional selection highlight and a transparent, wide polyline that receives clicks
    /// and context-menu requests along the covered part of one segment's path.
    /// </summary>
    private void DrawCoveringHitArea(
        FormboardWire wire,
        int segmentIndex,
        WireCovering covering,
        List<Point2D> points)
    {
        // Fewer than two points give no line to draw, so nothing is added.
        if (points.Count < 2)
            return;

        // The sub-path can come back shorter than two points, for example when the offsets cover
        // no length, and then nothing is drawn.
        var coveredPath = GetCoveredSubPath(points, covering.StartOffset, covering.EndOffset);
        if (coveredPath.Count < 2)
            return;

        // Selection is matched by Id, not by reference, so the highlight survives a redraw that
        // builds new covering objects.
        bool isSelected = _selectedCoveringId == covering.Id;

        // Physical outer diameter, only for covering types that use one.
        // When the size has no nominal bore, the bundle diameter is used.
        double? odPoints = null;
        // odPoints stays null for covering types without a physical diameter, and the width rules
        // below then fall back to Thickness.
        if (CoveringDimensions.UsesPhysicalDiameter(covering.Type))
        {
            // The bundle diameter is passed only when the size has no nominal bore; otherwise 0 is
            // passed in its place.
            double? bore = IxdeLor.Services.CoveringFitService.NominalInches(covering.Size);
            odPoints = CoveringDimensions.DiameterPoints(covering.Type, covering.Size,
                bore == null ? GetCoveringBundleDiameterMm(wire, covering.LegIndex) : 0);
        }

        if (isSelected)
        {
            // Highlight width is the outer diameter plus 2, or Thickness × 14, but never under 14:
            // Thickness 0.5 gives 7, raised to 14, and an outer diameter of 20 gives 22.
            double selectWidth = Math.Max(
                odPoints.HasValue ? odPoints.Value + 2 : covering.Thickness * 14,
                14);
            // The highlight ignores hit testing, and it is added before the hit line, so clicks
            // reach the hit line on top.
            var highlight = new Polyline
            {
                Stroke = FormboardTheme.SelectionStroke,
                StrokeThickness = selectWidth,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Opacity = 0.4,
                IsHitTestVisible = false
            };

            foreach (var pt in coveredPath)
                highlight.Points.Add(new System.Windows.Point(pt.X, pt.Y));

            CoveringTarget.Children.Add(highlight);
        }

        // The bundle diameter is looked up only when a physical diameter applies, and 0 is passed
        // otherwise; the result is kept at least 10 wide so thin coverings stay clickable.
        double hitWidth = Math.Max(
            CoveringSelectionWidth(covering, odPoints != null
                ? GetCoveringBundleDiameterMm(wire, covering.LegIndex) : 0), 10);
        // A Transparent brush, unlike a null one, is still hit-testable in WPF, so the invisible
        // stroke catches clicks over its full width.
        var hitLine = new Polyline
        {
            Stroke = Brushes.Transparent,
            StrokeThickness = hitWidth,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            Cursor = Cursors.Hand,
            Tag = new CoveringHitTag
            {
                Wire = wire,
                SegmentIndex = segmentIndex,
                Covering = covering
            }
        };

        foreach (var pt in coveredPath)
            hitLine.Points.Add(new System.Windows.Point(pt.X, pt.Y));

        hitLine.MouseLeftButtonDown += (s, e) =>
        {
            // With any tool other than Select the event is left unhandled and goes on to the other
            // handlers.
            if (_currentTool != "Select") return;
            // The position is taken in DrawingCanvas coordinates, and ClickCount is forwarded so
            // HandleCoveringPress can tell single presses from double-clicks.
            var p = e.GetPosition(DrawingCanvas);
            HandleCoveringPress((CoveringHitTag)hitLine.Tag,
                new Point2D(p.X, p.Y), e.ClickCount);
            e.Handled = true;
        };

        // The menu is built only when it is requested, using the wire, segment and covering
        // captured at draw time.
        AttachLazyContextMenu(hitLine, () => CreateCoveringLabelContextMenu(wire, segmentIndex, covering));

        CoveringTarget.Children.Add(hitLine);
    }

    /// <summary>
    /// Places the covering's label text at the point halfway along the covered path's length,
    /// shifted by the stored LabelOffset.
    /// </summary>
    private void DrawCoveringLabel(
        FormboardWire wire,
        int segmentIndex,
        WireCovering covering,
        List<Point2D> points)
    {
        // A missing or whitespace-only label means no label element at all.
        if (points.Count < 2 || string.IsNullOrWhiteSpace(covering.Label))
            return;

        var coveredPath = GetCoveredSubPath(points, covering.StartOffset, covering.EndOffset);
        if (coveredPath.Count < 2)
            return;

        // Calculate the midpoint of the run for label placement
        double totalLength = 0;
        // Sums the length of every piece of the polyline to get the full run length.
        for (int i = 0; i < coveredPath.Count - 1; i++)
            totalLength += coveredPath[i].DistanceTo(coveredPath[i + 1]);

        double targetLength = totalLength / 2;
        double accumulated = 0;
        // Used as the start value in case the walk below never reaches the halfway length.
        Point2D midPoint = coveredPath[0];

        // Walks the pieces until the halfway length falls inside one: with pieces of 30 and 50,
        // the total is 80 and the target is 40. The first piece gives 30 < 40, so 30 is carried
        // over. The second gives 80 ≥ 40 with t = (40 − 30) / 50 = 0.2.
        for (int i = 0; i < coveredPath.Count - 1; i++)
        {
            double segLen = coveredPath[i].DistanceTo(coveredPath[i + 1]);
            if (accumulated + segLen >= targetLength)
            {
                double t = (targetLength - accumulated) / segLen;
                midPoint = Lerp(coveredPath[i], coveredPath[i + 1], t);
                break;
            }
            accumulated += segLen;
        }

        // The offset moves the label away from the midpoint, while the midpoint itself is kept in
        // the tag.
        double labelX = midPoint.X + covering.LabelOffset.Width;
        double labelY = midPoint.Y + covering.LabelOffset.Height;

        // Create a label pill with the covering name
        var labelText = new CanvasText
        {
            Text = covering.Label,
            FontSize = 10,
            FontWeight = FontWeights.Medium,
            Foreground = new SolidColorBrush(Colors.Black),
            Padding = new Thickness(4, 2, 4, 2)
        };
        // Measuring with unbounded space gives the text's natural size, which is used to centre it
        // on the label point.
        labelText.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
        double textWidth = labelText.DesiredSize.Width;
        double textHeight = labelText.DesiredSize.Height;

        // The transparent background makes the whole padded area clickable. The tag stores ids
        // rather than object references.
        var pill = new Border
        {
            Background = Brushes.Transparent,
            Child = labelText,
            Tag = new CoveringLabelTag
            {
                WireId = wire.Id,
                SegmentIndex = segmentIndex,
                CoveringId = covering.Id,
                MidPoint = midPoint
            }
        };

        // Double-click edits the covering.
        pill.MouseLeftButtonDown += (s, e) =>
        {
            if (e.ClickCount == 2)
            {
                // The double-click looks the wire and covering up again by id through the view
                // model instead of using the captured objects. If either is gone, nothing happens.
                var tag = (CoveringLabelTag)pill.Tag;
                var w = _viewModel?.GetWireById(tag.WireId);
                if (w != null)
                {
                    var covs = _viewModel?.GetCoveringsForSegment(w, tag.SegmentIndex);
                    var cov = covs?.FirstOrDefault(c => c.Id == tag.CoveringId);
                    if (cov != null)
                    {
                        var dialog = new CoveringEditorDialog(cov)
                        {
                            Owner = Window.GetWindow(this)
                        };
                        PrepareCoveringDialog(dialog, w, cov.LegIndex);
                        // Only a confirmed dialog changes anything: it either removes the covering
                        // or writes back the edited copy, then redraws. Cancelling leaves the
                        // model untouched.
                        if (dialog.ShowDialog() == true)
                        {
                            if (dialog.WasDeleted)
                                _viewModel?.RemoveSegmentCovering(w, tag.SegmentIndex, cov.Id);
                            else
                                _viewModel?.UpdateSegmentCovering(w, tag.SegmentIndex, dialog.Covering);
                            RefreshCanvas();
                        }
                    }
                }
                // Only double-clicks are marked handled, so single clicks keep going to other
                // handlers.
                e.Handled = true;
            }
        };

        AttachLazyContextMenu(pill, () =>
            CreateCoveringLabelContextMenu(wire, segmentIndex, covering));

        // Resolve label angle: follow the wire or use the explicit rotation
        if (covering.LabelFollowWireAngle)
        {
            // When the label follows the wire, its angle comes from the covered path. Otherwise
            // the stored LabelRotation is applied as is.
            AlignWireLabel(pill, coveredPath, labelX, labelY, false);
        }
        else
        {
            RotateWireLabel(pill, covering.LabelRotation);
        }

        // Subtracting half the measured size centres the text on the label point.
        Canvas.SetLeft(pill, labelX - textWidth / 2);
        Canvas.SetTop(pill, labelY - textHeight / 2);
        AnnotationsLayer.Children.Add(pill);
    }

    /// <summary>
    /// Builds the menu shared by a covering's hit area and label. Every action ends with
    /// RefreshCanvas so the canvas shows the changed covering.
    /// </summary>
    private ContextMenu CreateCoveringLabelContextMenu(FormboardWire wire, int segmentIndex, WireCovering covering)
    {
        var menu = new ContextMenu();
        // Menu labels use the covering type's display name.
        var typeName = WireCovering.GetDisplayName(covering.Type);

        var editItem = new MenuItem { Header = $"Edit {typeName}..." };
        editItem.Click += (_, _) =>
        {
            var dialog = new CoveringEditorDialog(covering)
            {
                Owner = Window.GetWindow(this)
            };
            PrepareCoveringDialog(dialog, wire, covering.LegIndex);
            if (dialog.ShowDialog() == true)
            {
                if (dialog.WasDeleted)
                    _viewModel?.RemoveSegmentCovering(wire, segmentIndex, covering.Id);
                else
                    _viewModel?.UpdateSegmentCovering(wire, segmentIndex, dialog.Covering);
                RefreshCanvas();
            }
        };
        menu.Items.Add(editItem);

        // The checkable item mirrors ShowLabel, and a click flips the flag on the covering object
        // itself before marking the document unsaved.
        var showLabelItem = new MenuItem
        {
            Header = covering.ShowLabel ? "Hide Label" : "Show Label",
            IsCheckable = true,
            IsChecked = covering.ShowLabel
        };
        showLabelItem.Click += (_, _) =>
        {
            covering.ShowLabel = !covering.ShowLabel;
            _viewModel.HasUnsavedChanges = true;
            RefreshCanvas();
        };
        menu.Items.Add(showLabelItem);

        menu.Items.Add(new Separator());

        var rotateLeftItem = new MenuItem { Header = "Rotate Left 45°" };
        rotateLeftItem.Click += (_, _) =>
        {
            // The new angle starts from the label's current angle, not from LabelRotation, so a
            // label that follows the wire at 30° becomes an explicit −15°. Clearing the follow
            // flag makes the explicit rotation take effect.
            covering.LabelRotation = CoveringLabelAngle(covering, wire) - 45;
            covering.LabelFollowWireAngle = false;
            if (_viewModel != null) _viewModel.HasUnsavedChanges = true;
            RefreshCanvas();
        };
        menu.Items.Add(rotateLeftItem);

        var rotateRightItem = new MenuItem { Header = "Rotate Right 45°" };
        rotateRightItem.Click += (_, _) =>
        {
            covering.LabelRotation = CoveringLabelAngle(covering, wire) + 45;
            covering.LabelFollowWireAngle = false;
            if (_viewModel != null) _viewModel.HasUnsavedChanges = true;
            RefreshCanvas();
        };
        menu.Items.Add(rotateRightItem);

        var alignWireItem = new MenuItem { Header = "Align to Wire" };
        alignWireItem.Click += (_, _) =>
        {
            // LabelRotation is left as it is, but DrawCoveringLabel ignores it while the follow
            // flag is set.
            covering.LabelFollowWireAngle = true;
            if (_viewModel != null) _viewModel.HasUnsavedChanges = true;
            RefreshCanvas();
        };
        menu.Items.Add(alignWireItem);

        // Reset is offered only when the label is rotated or following the wire. It sets an
        // explicit angle of zero.
        if (covering.LabelFollowWireAngle || covering.LabelRotation != 0)
        {
            var resetRotItem = new MenuItem { Header = "Reset Rotation" };
            resetRotItem.Click += (_, _) =>
            {
                covering.LabelRotation = 0;
                covering.LabelFollowWireAngle = false;
                if (_viewModel != null) _viewModel.HasUnsavedChanges = true;
                RefreshCanvas();
            };
            menu.Items.Add(resetRotItem);
        }

        menu.Items.Add(new Separator());

        var removeItem = new MenuItem { Header = $"Delete {typeName}", Foreground = Brushes.Red };
        removeItem.Click += (_, _) =>
        {
            // Deletes at once without the editor dialog.
            _viewModel?.RemoveSegmentCovering(wire, segmentIndex, covering.Id);
            RefreshCanvas();
        };
        menu.Items.Add(removeItem);

        return menu;
    }

    /// <summary>
    /// Writes the segment's length beside the straight midpoint between its first and last path
    /// points, not at the midpoint along its length. The path must have at least one point.
    /// </summary>
    private void DrawSegmentDimension(FormboardWireSegment segment)
    {
        var start = segment.Path[0];
        var end = segment.Path[^1];

        // Position at the midpoint of segment, relative to canvas
        var mid = new System.Windows.Point((start.X + end.X) / 2, (start.Y + end.Y) / 2);

        // F1 keeps one decimal, so a Length of 123.456 shows as "123.5 mm".
        var text = new CanvasText
        {
            Text = $"{segment.Length:F1} mm",
            FontSize = 10,
            Foreground = Brushes.Black,
            Padding = new Thickness(2)
        };

        // DimensionOffset shifts the text off the midpoint, and the same shifted point is given to
        // AlignWireLabel.
        Canvas.SetLeft(text, mid.X + segment.DimensionOffset.X);
        Canvas.SetTop(text, mid.Y + segment.DimensionOffset.Y);

        AlignWireLabel(text, segment.Path,
            mid.X + segment.DimensionOffset.X, mid.Y + segment.DimensionOffset.Y, true);

        DimensionsLayer.Children.Add(text);
    }

    /// <summary>
    /// Builds a connector as a small canvas centred on its position, holding the body, the text and
    /// the pin markers.
    /// </summary>
    private void DrawConnector(FormboardConnector connector)
    {
        var element = new Canvas
        {
            Background = Brushes.Transparent,
            Width = connector.Width,
            Height = connector.Height
        };
        Canvas.SetLeft(element, connector.Position.X - connector.Width / 2);
        Canvas.SetTop(element, connector.Position.Y - connector.Height / 2);

        // The rotation turns about the element's centre, and a zero rotation adds no transform at
        // all.
        if (connector.Rotation != 0)
        {
            element.RenderTransform = new RotateTransform(connector.Rotation);
            element.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
        }

        var body = new Rectangle
        {
            Width = connector.Width,
            Height = connector.Height,
            Stroke = new SolidColorBrush(ColorFromHex(connector.BorderColor)),
            StrokeThickness = 2,
            Fill = new SolidColorBrush(ColorFromHex(connector.FillColor)),
            RadiusX = 4,
            RadiusY = 4
        };
        Canvas.SetLeft(body, 0);
        Canvas.SetTop(body, 0);
        element.Children.Add(body);

        var designatorText = new CanvasText
        {
            Text = connector.Designator,
            FontSize = 12,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.Black
        };
        Canvas.SetLeft(designatorText, 4);
        Canvas.SetTop(designatorText, 2);
        element.Children.Add(designatorText);

        var partText = new CanvasText
        {
            Text = connector.PartNumber,
            FontSize = 9,
            Foreground = Brushes.Gray
        };
        Canvas.SetLeft(partText, 4);
        Canvas.SetTop(partText, 16);
        element.Children.Add(partText);

        var halfW = connector.Width / 2;
        var halfH = connector.Height / 2;
        // Pin positions are measured from the connector's centre. Each 8-wide dot is moved back by
        // 4 to centre it, and the pin number sits 6 right of the centre and 6 up. A pin with a
        // connected wire id is green; any other pin is red.
        foreach (var pin in connector.Pins)
        {
            var dot = new Ellipse
            {
                Width = 8,
                Height = 8,
                Fill = pin.ConnectedWireId != null ? Brushes.Green : Brushes.Red,
                Stroke = Brushes.Black,
                StrokeThickness = 1
            };
            Canvas.SetLeft(dot, halfW + pin.RelativePosition.X - 4);
            Canvas.SetTop(dot, halfH + pin.RelativePosition.Y - 4);
            element.Children.Add(dot);

            var numText = new CanvasText
            {
                Text = pin.Number,
                FontSize = 8,
                Foreground = Brushes.Black
            };
            Canvas.SetLeft(numText, halfW + pin.RelativePosition.X + 6);
            Canvas.SetTop(numText, halfH + pin.RelativePosition.Y - 6);
            element.Children.Add(numText);
        }

        // The connector is kept in Tag so the shared mouse handlers can tell which model object
        // was hit.
        element.Tag = connector;
        element.MouseDown += Connector_MouseDown;
        element.MouseEnter += Element_MouseEnter;
        element.MouseLeave += Element_MouseLeave;

        ConnectorsLayer.Children.Add(element);
    }

    /// <summary>
    /// Draws a branch node as nested diamonds in a box of Diameter + 6 centred on the node. For
    /// Diameter 10 the box is 16, the outer diamond's half-size is 7, the main one's 5 and the
    /// inner one's 3.5.
    /// </summary>
    private void DrawBranchNode(BranchNode node)
    {
        double r = node.Diameter;
        var sz = r + 6;
        var element = new Canvas
        {
            Background = Brushes.Transparent,
            Width = sz,
            Height = sz
        };
        Canvas.SetLeft(element, node.Position.X - sz / 2);
        Canvas.SetTop(element, node.Position.Y - sz / 2);

        double cx = sz / 2, cy = sz / 2;
        double halfD = r / 2;

        // Diamond shape centered on node.Position
        var outerPath = CreateDiamondPath(cx, cy, halfD + 2);
        // An alpha of 40 makes the outer diamond a faint dark halo around the black diamond.
        outerPath.Fill = new SolidColorBrush(Color.FromArgb(40, 0, 0, 0));
        element.Children.Add(outerPath);

        var diamond = CreateDiamondPath(cx, cy, halfD);
        diamond.Fill = Brushes.Black;
        diamond.Stroke = Brushes.Black;
        diamond.StrokeThickness = 1;
        element.Children.Add(diamond);

        var inner = CreateDiamondPath(cx, cy, halfD * 0.7);
        inner.Fill = Brushes.White;
        element.Children.Add(inner);

        var center = new Ellipse { Width = 4, Height = 4, Fill = Brushes.Black };
        Canvas.SetLeft(center, cx - 2);
        Canvas.SetTop(center, cy - 2);
        element.Children.Add(center);

        // Node label, positioned above the node
        if (!string.IsNullOrEmpty(node.DisplayLabel))
        {
            // The label goes straight onto NodesLayer instead of into the node's canvas, and its
            // drag cursor and tag give it its own handling. Its bottom edge sits 4 above the
            // diamond's top, before LabelOffset is added.
            var nodeText = node.DisplayLabel;
            var label = new CanvasText
            {
                Text = nodeText,
                FontSize = node.LabelFontSize,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.Black,
                Background = Brushes.Transparent,
                Cursor = Cursors.SizeAll,
                Tag = new BranchNodeLabelTag { Node = node }
            };
            label.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            var labelWidth = label.DesiredSize.Width;
            var labelHeight = label.DesiredSize.Height;
            Canvas.SetLeft(label, node.Position.X + node.LabelOffset.X - labelWidth / 2);
            Canvas.SetTop(label, node.Position.Y - halfD - 4 - labelHeight + node.LabelOffset.Y);
            NodesLayer.Children.Add(label);
        }

        element.Tag = node;
        element.MouseDown += Node_MouseDown;
        element.MouseEnter += Element_MouseEnter;
        element.MouseLeave += Element_MouseLeave;
        // The node's context menu is built only on request, like the covering menus.
        AttachLazyContextMenu(element, () => CreateBranchNodeContextMenu(node));
        NodesLayer.Children.Add(element);

        // Draw dimension line if this node has a constraint and dimensions are shown
        if (node.DimensionConstraint != null && _showDimensions)
            DrawBranchDimensionLine(node);
    }
}
