/*
 * Draws the non-wire annotations of the formboard onto their own layers. Dimension lines go into
 * DimensionsLayer as a dashed line with end ticks and a rotated distance label. Splice dots and
 * loose-end copper bars go into SplicesLayer, and their designator labels go into
 * AnnotationsLayer. Splice connection tables are handed to DrawConnectionTable. Each Draw method
 * builds new WPF elements from the model's position, size and label offset, and tags most of them
 * with the model or a tag wrapper so other handlers can identify them. Loose-end bars take their
 * angle from the merged wire path, and RefreshLooseEndDirections re-reads that path to rotate the
 * existing bars in place.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using IxdeLor.Models;
using IxdeLor.ViewModels;

namespace IxdeLor.Views;

/// <summary>
/// Drawing for the "line art" — everything that is NOT the per-wire rendering:
/// dimension lines + labels, splices (markers + designator labels),
/// and loose ends. These all live here so the main canvas file stays
/// focused on the wire/node rendering pipeline.
/// </summary>
public partial class FormboardCanvas
{
    // ===== Dimension lines & labels =====

    private void DrawBranchDimensionLine(BranchNode node)
    {
        // Nothing is drawn unless the node has both a dimension constraint and a parent wire,
        // because the dimension is measured from one end of that parent wire.
        if (node.DimensionConstraint == null || node.ParentWireId == null) return;

        var parentWire = _viewModel?.GetWireById(node.ParentWireId);
        if (parentWire == null) return;

        Point2D refPoint;
        // A ReferencePoint left at its default value is treated the same as FromStart, so only an
        // explicit other value measures from the wire's end node.
        if (node.DimensionConstraint.ReferencePoint == BranchReferencePoint.FromStart
            || node.DimensionConstraint.ReferencePoint == default)
        {
            // A missing reference node aborts drawing instead of falling back to the other end of
            // the wire.
            if (parentWire.StartNode == null) return;
            refPoint = parentWire.StartNode.Position;
        }
        else
        {
            if (parentWire.EndNode == null) return;
            refPoint = parentWire.EndNode.Position;
        }

        var fromPt = new Point(refPoint.X, refPoint.Y);
        var toPt = new Point(node.Position.X, node.Position.Y);

        var dx = toPt.X - fromPt.X;
        var dy = toPt.Y - fromPt.Y;
        var length = Math.Sqrt(dx * dx + dy * dy);
        // When the node sits on its reference point the direction is undefined, and the normal
        // below would divide by nearly zero, so nothing is drawn.
        if (length < 0.001) return;

        // Unit normal to the line, used to draw the end ticks across it. For example, dx=10 and
        // dy=0 give length 10 and normal (0,1), so the ticks are vertical.
        var nx = -dy / length;
        var ny = dx / length;

        // Each tick extends 10 units to either side of the line, for a total tick length of 20.
        const double endMarkerHalf = 10.0;

        // A single brush of semi-transparent black (alpha 180) is shared by the dashed line and
        // both ticks.
        var dimLine = new System.Windows.Media.SolidColorBrush(
            Color.FromArgb(180, 0, 0, 0));

        // The line ignores the mouse, and its BranchDimensionLineTag marks it as belonging to this
        // node's dimension.
        var mainLine = new Line
        {
            X1 = fromPt.X, Y1 = fromPt.Y,
            X2 = toPt.X, Y2 = toPt.Y,
            Stroke = dimLine,
            StrokeThickness = 1,
            StrokeDashArray = new System.Windows.Media.DoubleCollection { 5, 3 },
            IsHitTestVisible = false,
            Tag = new BranchDimensionLineTag { Node = node }
        };
        DimensionsLayer.Children.Add(mainLine);

        var fromMarker = new Line
        {
            X1 = fromPt.X - nx * endMarkerHalf, Y1 = fromPt.Y - ny * endMarkerHalf,
            X2 = fromPt.X + nx * endMarkerHalf, Y2 = fromPt.Y + ny * endMarkerHalf,
            Stroke = dimLine,
            StrokeThickness = 2,
            IsHitTestVisible = false,
            Tag = new BranchDimensionLineTag { Node = node }
        };
        DimensionsLayer.Children.Add(fromMarker);

        var toMarker = new Line
        {
            X1 = toPt.X - nx * endMarkerHalf, Y1 = toPt.Y - ny * endMarkerHalf,
            X2 = toPt.X + nx * endMarkerHalf, Y2 = toPt.Y + ny * endMarkerHalf,
            Stroke = dimLine,
            StrokeThickness = 2,
            IsHitTestVisible = false,
            Tag = new BranchDimensionLineTag { Node = node }
        };
        DimensionsLayer.Children.Add(toMarker);

        var midX = (fromPt.X + toPt.X) / 2;
        var midY = (fromPt.Y + toPt.Y) / 2;

        // The label sits at the midpoint of the line, moved by the constraint's stored
        // LabelOffset.
        midX += node.DimensionConstraint.LabelOffset.Width;
        midY += node.DimensionConstraint.LabelOffset.Height;

        // The label shows the stored Distance, not the measured canvas length. If there is no view
        // model, inch formatting is used. In inches, 12.5 becomes 12.50" with two decimals; in
        // millimetres, 304.8 becomes "305 mm".
        var displayValue = (_viewModel?.Data.LengthUnit ?? LengthUnit.Inch) == LengthUnit.Inch
            ? $"{node.DimensionConstraint.Distance:F2}\""
            : $"{node.DimensionConstraint.Distance:F0} mm";

        var labelBg = new Border
        {
            Child = new CanvasText
            {
                Text = displayValue,
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.Black,
                Padding = new Thickness(6, 3, 6, 3),
            },
            Background = Brushes.Transparent,
        };

        // Measuring with unbounded space fills DesiredSize before layout runs, so the label can be
        // centred on the midpoint in the next two lines.
        labelBg.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

        Canvas.SetLeft(labelBg, midX - labelBg.DesiredSize.Width / 2);
        Canvas.SetTop(labelBg, midY - labelBg.DesiredSize.Height / 2);
        labelBg.IsHitTestVisible = false;

        // The label is rotated to follow the line direction (dx, dy) through
        // FormboardLabelGeometry.ReadableAngle.
        RotateWireLabel(labelBg, Services.FormboardLabelGeometry.ReadableAngle(dx, dy));
        DimensionsLayer.Children.Add(labelBg);
    }

    // ===== Splices =====

    private Path CreateDiamondPath(double cx, double cy, double radius)
    {
        // Builds a closed, filled rhombus whose vertices lie radius away from the centre, in the
        // order top, right, bottom, left. For example, cx=50, cy=50 and radius=5 give (50,45),
        // (55,50), (50,55) and (45,50). IsClosed supplies the last edge back to the top. No stroke
        // or fill is set, so the caller must style the Path.
        var geometry = new PathGeometry();
        var figure = new PathFigure
        {
            StartPoint = new Point(cx, cy - radius),
            IsClosed = true,
            IsFilled = true,
        };
        figure.Segments.Add(new LineSegment(new Point(cx + radius, cy), isStroked: true));
        figure.Segments.Add(new LineSegment(new Point(cx, cy + radius), isStroked: true));
        figure.Segments.Add(new LineSegment(new Point(cx - radius, cy), isStroked: true));
        geometry.Figures.Add(figure);

        return new Path { Data = geometry };
    }

    /// <summary>
    /// Every menu action changes the node directly and then calls RefreshCanvas, so the canvas is
    /// redrawn from the updated model.
    /// </summary>
    private ContextMenu CreateBranchNodeContextMenu(BranchNode node)
    {
        var menu = new ContextMenu();

        var editLabelItem = new MenuItem { Header = "Edit Label..." };
        editLabelItem.Click += (s, e) =>
        {
            // A modal dialog is built in code and owned by the window that contains this canvas,
            // so it opens centred over that window.
            var dialog = new Window
            {
                Title = "Edit Branch Node Label",
                Width = 300,
                Height = 150,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Window.GetWindow(this),
                ResizeMode = ResizeMode.NoResize
            };

            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(new CanvasText { Text = "Label:", Margin = new Thickness(0, 0, 0, 8) });

            var textBox = new TextBox
            {
                Text = node.DisplayLabel,
                Padding = new Thickness(8, 4, 8, 4),
                Background = Brushes.White,
                Foreground = new SolidColorBrush(Color.FromRgb(0x1D, 0x1D, 0x1F)),
                CaretBrush = Brushes.Black,
            };
            panel.Children.Add(textBox);

            var buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0)
            };

            var okButton = new Button { Content = "OK", Width = 80, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
            // OK sets DialogResult to true, which closes the dialog. Cancel relies on IsCancel to
            // close it with a false result.
            okButton.Click += (s2, e2) => { dialog.DialogResult = true; };
            var cancelButton = new Button { Content = "Cancel", Width = 80, IsCancel = true };
            buttonPanel.Children.Add(okButton);
            buttonPanel.Children.Add(cancelButton);
            panel.Children.Add(buttonPanel);

            dialog.Content = panel;

            if (dialog.ShowDialog() == true)
            {
                // Name follows the new label only when it was non-empty and equal to DisplayLabel,
                // so a Name that differs from the label is kept. Empty text is still accepted as
                // the label.
                if (!string.IsNullOrEmpty(node.Name) && node.Name == node.DisplayLabel)
                    node.Name = textBox.Text;
                node.Label = textBox.Text;
                RefreshCanvas();
            }
        };
        menu.Items.Add(editLabelItem);

        var colorItem = new MenuItem { Header = "Color" };
        // Colours are stored on the node as hex strings; the names are only shown as menu headers.
        foreach (var (color, name) in new[]
        {
            ("#FF6600", "Orange"), ("#007ACC", "Blue"), ("#28A745", "Green"),
            ("#DC3545", "Red"), ("#6C757D", "Gray"), ("#000000", "Black")
        })
        {
            var colorOption = new MenuItem { Header = name };
            var capturedColor = color;
            colorOption.Click += (s, e) => { node.Color = capturedColor; RefreshCanvas(); };
            colorItem.Items.Add(colorOption);
        }
        menu.Items.Add(colorItem);

        var sizeItem = new MenuItem { Header = "Size" };
        int[] sizes = [10, 15, 20, 25, 30];
        foreach (var size in sizes)
        {
            var sizeOption = new MenuItem { Header = $"{size} px", IsCheckable = true };
            // An option shows a check mark when Diameter is within 1 of its size. A diameter of
            // 14.5 checks 15 px, while 12.5 is 2.5 away from both 10 and 15, so nothing is
            // checked.
            sizeOption.IsChecked = Math.Abs(node.Diameter - size) < 1;
            var capturedSize = size;
            sizeOption.Click += (s, e) => { node.Diameter = capturedSize; RefreshCanvas(); };
            sizeItem.Items.Add(sizeOption);
        }
        menu.Items.Add(sizeItem);

        var dimensionItem = new MenuItem
        {
            Header = node.DimensionConstraint != null ? "Edit Dimension..." : "Set Dimension..."
        };
        dimensionItem.Click += (s, e) =>
        {
            var dialog = new BranchDimensionEditorDialog(node, _viewModel!)
            {
                Owner = Window.GetWindow(this)
            };

            if (dialog.ShowDialog() == true)
            {
                // WasRemoved clears the constraint, and anything else replaces it with the
                // dialog's result. Either way the data is flagged as having unsaved changes.
                if (dialog.WasRemoved)
                    node.DimensionConstraint = null;
                else
                    node.DimensionConstraint = dialog.ResultConstraint;

                _viewModel.HasUnsavedChanges = true;
                RefreshCanvas();
            }
        };
        menu.Items.Add(dimensionItem);

        menu.Items.Add(new Separator());

        var propsItem = new MenuItem { Header = "Properties...", FontWeight = FontWeights.SemiBold };
        propsItem.Click += (s, e) =>
        {
            var dialog = new BranchNodePropertiesDialog(node, _viewModel!)
            {
                Owner = Window.GetWindow(this)
            };
            if (dialog.ShowDialog() == true)
                RefreshCanvas();
        };
        menu.Items.Add(propsItem);
        menu.Items.Add(new Separator());

        var deleteItem = new MenuItem { Header = "Delete Branch Node", Foreground = Brushes.DarkRed };
        deleteItem.Click += (s, e) =>
        {
            // Removal is delegated to the view model; the canvas is then redrawn without the node.
            _viewModel?.DeleteBranchNode(node);
            RefreshCanvas();
        };
        menu.Items.Add(deleteItem);

        return menu;
    }

    /// <summary>
    /// The marker is drawn only when ShowSpliceSymbol is set, but the connection table below is
    /// checked independently, so a table can appear without a marker.
    /// </summary>
    private void DrawSplice(FormboardSplice splice)
    {
        // Splice marker.
        if (splice.ShowSpliceSymbol)
        {
            var r = splice.Size / 2;
            // The transparent hit area is 10 units wider than the symbol, which leaves a 5-unit
            // margin on each side. For example, Size 8 gives an 18×18 square centred on the splice
            // position.
            var hitSize = splice.Size + 10;

            var parent = new Canvas
            {
                Background = Brushes.Transparent,
                Width = hitSize,
                Height = hitSize
            };

            Canvas.SetLeft(parent, splice.Position.X - hitSize / 2);
            Canvas.SetTop(parent, splice.Position.Y - hitSize / 2);

            var ownerCenterX = hitSize / 2;
            var ownerCenterY = hitSize / 2;

            // The visible marker is a filled black circle with diameter equal to Size, centred
            // inside the hit area.
            var diamond = new Ellipse
            {
                Width = splice.Size,
                Height = splice.Size,
                Fill = Brushes.Black,
                Stroke = Brushes.Black,
                StrokeThickness = 1
            };

            Canvas.SetLeft(diamond, ownerCenterX - r);
            Canvas.SetTop(diamond, ownerCenterY - r);

            parent.Children.Add(diamond);
            // Mouse and hover handlers identify the splice through the parent's Tag. The context
            // menu is built only when it is first needed.
            parent.Tag = splice;
            parent.MouseDown += Splice_MouseDown;
            parent.MouseEnter += Element_MouseEnter;
            parent.MouseLeave += Element_MouseLeave;
            AttachLazyContextMenu(parent, () => CreateSpliceContextMenu(splice));

            SplicesLayer.Children.Add(parent);

            // A non-positive LabelFontSize falls back to 10. Only the exact string "Bold" gives
            // bold; any other value gives SemiBold.
            var labelText = new CanvasText
            {
                Text = splice.Designator,
                FontSize = splice.LabelFontSize > 0 ? splice.LabelFontSize : 10,
                FontWeight = splice.LabelFontWeight == "Bold" ? FontWeights.Bold : FontWeights.SemiBold,
                FontFamily = FontCache.Get(splice.LabelFontFamily ?? "Ubuntu Mono"),
                Foreground = System.Windows.Media.Brushes.Black,
                Padding = new Thickness(4, 2, 4, 2),
                Background = Brushes.Transparent,
                Tag = new SpliceDesignatorTag { Splice = splice }
            };

            labelText.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

            // The label is centred on the splice position plus LabelOffset, using the measured
            // size of the text.
            var labelX = splice.Position.X + splice.LabelOffset.Width - labelText.DesiredSize.Width / 2;
            var labelY = splice.Position.Y + splice.LabelOffset.Height - labelText.DesiredSize.Height / 2;

            Canvas.SetLeft(labelText, labelX);
            Canvas.SetTop(labelText, labelY);

            AttachLazyContextMenu(labelText, () => CreateSpliceContextMenu(splice));

            AnnotationsLayer.Children.Add(labelText);
        }

        // Connection table (native FormboardCanvas rendering).
        if (splice.ShowConnectionTable && _viewModel != null && !HarnessOnlyRender)
        {
            // The table's position is the splice position plus TableOffset, recomputed on every
            // draw.
            var tableOffset = new Point2D(
                splice.Position.X + splice.TableOffset.Width,
                splice.Position.Y + splice.TableOffset.Height);

            // Prefer the materialized auto-table view model (editable/persisted). Fall back to an
            // ephemeral one built from the spec so the splice table survives even before/without
            // materialization.
            var view = FindMaterializedAutoTable(splice.Id);
            // An existing materialized table is kept, but its position and connector fields are
            // overwritten from the splice, so changes to the splice show up in it.
            if (view != null)
            {
                view.Position = tableOffset;
                view.SpliceId = splice.Id;
                view.ConnectorDesignator = splice.Designator;
                view.ConnectorPartNumber = splice.PartNumber;
                view.ConnectorFunction = splice.SpliceFunction;
            }
            else
            {
                // With no materialized table, a new one is built from the current data on each
                // draw.
                view = Services.ConnectionTablePresentation.Create(_viewModel.Data, null, splice, null);
                view.Position = tableOffset;
            }

            // In either case the splice keeps a reference to the table that was just drawn.
            splice.Table = view;
            DrawConnectionTable(view);
        }
    }

    // ===== Loose ends =====

    private static System.Windows.Media.SolidColorBrush CreateFrozenBrush(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        // A frozen brush cannot be changed afterwards and can be shared by many elements and
        // threads.
        brush.Freeze();
        return brush;
    }

    // Loose-end hit target = size*2.6 + 10.
    internal static double LooseEndHitSize(FormboardLooseEnd le) => le.Size * 2.6 + 10;

    /// <summary>
    /// Outward lead-in angle for the endpoint on this loose end, from the merged wire path.
    /// </summary>
    private double LooseEndDirection(FormboardLooseEnd looseEnd)
    {
        // The first wire that starts or ends at this loose end decides the direction. If no wire
        // matches, the angle is 0, so the bar points along +X.
        var wire = _viewModel?.Wires.FirstOrDefault(w =>
            w.StartLooseEnd?.Id == looseEnd.Id || w.EndLooseEnd?.Id == looseEnd.Id);
        if (wire == null) return 0;

        // The cached merged segments are reused when available; otherwise they are computed here.
        var mergedSegments = _currentMergedSegments ?? ComputeMergedSegments();
        var path = GetMergedWireVisualPath(wire, mergedSegments, 20);
        // The boolean picks which end of the path to measure. If EndpointOutwardAngle returns
        // null, 0 is used.
        return IxdeLor.Services.WireGeometry.EndpointOutwardAngle(path,
            wire.StartLooseEnd?.Id == looseEnd.Id) ?? 0;
    }

    /// <summary>Refreshes copper bar angles from the current merged render path (called after re-route).</summary>
    private void RefreshLooseEndDirections()
    {
        // Only canvases tagged with a loose end are updated; splice canvases carry the splice as
        // their Tag and are skipped. Only the Angle of the existing rotations changes, so the bar
        // and the inner line keep their rotation centres and no elements are rebuilt.
        foreach (var lc in SplicesLayer.Children.OfType<Canvas>())
        {
            if (lc.Tag is not FormboardLooseEnd le) continue;

            var angle = LooseEndDirection(le);
            foreach (var shape in lc.Children.OfType<Shape>())
            {
                if (shape.RenderTransform is RotateTransform rt)
                    rt.Angle = angle;
            }
        }
    }

    private void DrawLooseEnd(FormboardLooseEnd looseEnd)
    {
        // A hidden symbol skips the whole loose end, including its label.
        if (!looseEnd.ShowSymbol) return;

        var dirAngle = LooseEndDirection(looseEnd);

        // Copper-bar symbol aligned with the cable.
        var barLen = looseEnd.Size * 1.3;      // along the cable
        // The bar is 1.3×Size long and at least 3.5 thick. Size 10 gives a 13×3.8 bar; Size 6
        // gives 7.8 long and 3.5 thick, because 0.38×6 = 2.28 is below the minimum.
        var barThick = Math.Max(3.5, looseEnd.Size * 0.38); // across
        // The hit area is Size×2.6+10; for example, Size 10 gives a 36×36 square centred on the
        // loose-end position.
        var hitSize = LooseEndHitSize(looseEnd);

        var parent = new Canvas
        {
            Background = Brushes.Transparent,
            Width = hitSize,
            Height = hitSize
        };

        Canvas.SetLeft(parent, looseEnd.Position.X - hitSize / 2);
        Canvas.SetTop(parent, looseEnd.Position.Y - hitSize / 2);

        var centerX = hitSize / 2;
        var centerY = hitSize / 2;

        var bar = new Rectangle
        {
            Width = barLen,
            Height = barThick,
            RadiusX = barThick / 2,
            RadiusY = barThick / 2,
            Fill = LooseEndCopperFill,
            Stroke = LooseEndCopperStroke,
            StrokeThickness = 1
        };
        // The bar's left edge is placed at the centre and it rotates about its left-middle point.
        // The bar therefore always starts at the loose-end point and extends outward along the
        // angle.
        bar.RenderTransformOrigin = new Point(0, 0.5);
        bar.RenderTransform = new RotateTransform(dirAngle);

        Canvas.SetLeft(bar, centerX);
        Canvas.SetTop(bar, centerY - barThick / 2);
        parent.Children.Add(bar);

        // Inner cable line
        var innerLine = new Line
        {
            X1 = centerX + barLen * 0.2, Y1 = centerY,
            X2 = centerX + barLen * 0.85, Y2 = centerY,
            Stroke = LooseEndCopperStroke,
            StrokeThickness = 0.8
        };
        innerLine.RenderTransformOrigin = new Point(0, 0);
        // The inner line runs from 20% to 85% of the bar length and rotates about the same centre
        // point, so it stays inside the bar.
        innerLine.RenderTransform = new RotateTransform(dirAngle, centerX, centerY);
        innerLine.IsHitTestVisible = false;
        parent.Children.Add(innerLine);

        if (_viewModel?.SelectedLooseEnd?.Id == looseEnd.Id)
        {
            // The selection ring has a radius of barLen+4 around the loose-end point, so it
            // encloses the bar at any angle.
            var selRing = new Ellipse
            {
                Width = barLen * 2 + 8, Height = barLen * 2 + 8,
                Stroke = FormboardTheme.SelectionStroke,
                StrokeThickness = 1.5,
                StrokeDashArray = new System.Windows.Media.DoubleCollection { 3, 2 },
                Fill = Brushes.Transparent,
                IsHitTestVisible = false
            };
            Canvas.SetLeft(selRing, centerX - barLen - 4);
            Canvas.SetTop(selRing, centerY - barLen - 4);
            parent.Children.Add(selRing);
        }

        // As with splices, handlers identify the loose end through the parent's Tag, and the
        // context menu is built only when first needed.
        parent.Tag = looseEnd;
        parent.MouseDown += LooseEnd_MouseDown;
        parent.MouseEnter += Element_MouseEnter;
        parent.MouseLeave += Element_MouseLeave;
        AttachLazyContextMenu(parent, () => CreateLooseEndContextMenu(looseEnd));

        SplicesLayer.Children.Add(parent);

        // Designator label
        if (!looseEnd.ShowLabel || HarnessOnlyRender) return;

        // The SizeAll cursor and the LooseEndLabelTag mark the label as its own element, separate
        // from the symbol's canvas.
        var labelText = new CanvasText
        {
            Text = looseEnd.Designator,
            FontSize = looseEnd.LabelFontSize > 0 ? looseEnd.LabelFontSize : 10,
            FontWeight = looseEnd.LabelFontWeight == "Bold" ? FontWeights.Bold : FontWeights.SemiBold,
            FontFamily = FontCache.Get(looseEnd.LabelFontFamily ?? "Ubuntu Mono"),
            Foreground = System.Windows.Media.Brushes.Black,
            Padding = new Thickness(4, 2, 4, 2),
            Background = Brushes.Transparent,
            Cursor = System.Windows.Input.Cursors.SizeAll,
            Tag = new LooseEndLabelTag { LooseEnd = looseEnd }
        };

        labelText.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

        Canvas.SetLeft(labelText,
            looseEnd.Position.X + looseEnd.LabelOffset.Width - labelText.DesiredSize.Width / 2);
        Canvas.SetTop(labelText,
            looseEnd.Position.Y + looseEnd.LabelOffset.Height - labelText.DesiredSize.Height / 2);

        // The label's own menu offers only to hide the label, which is done through
        // SetLooseEndLabelVisible.
        AttachLazyContextMenu(labelText, () =>
        {
            var menu = new ContextMenu();
            var toggleItem = new MenuItem { Header = "Hide Label" };
            toggleItem.Click += (s, e) => SetLooseEndLabelVisible(looseEnd, false);
            menu.Items.Add(toggleItem);
            return menu;
        });

        AnnotationsLayer.Children.Add(labelText);
    }
}
