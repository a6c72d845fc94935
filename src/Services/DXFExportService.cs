/*
 * Builds a DXF drawing of a formboard in a DxfWriter and writes it to a file in one step. The
 * writer is created with a scale from sheet points to millimetres, and all layers are registered
 * first. Each element kind is then written only when its switch in the configuration is on, in a
 * fixed order: wires, coverings, connectors and loose ends, splices, branch labels, annotations,
 * dimensions, connection tables and the title block. Covering geometry comes from CoveringPaths,
 * tables from WriteConnectionTable, and mid-path label positions from PointAlong.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using IxdeLor.Models;

namespace IxdeLor.Services
{
    /// <summary>
    /// Writes a formboard as an ASCII DXF drawing: wires as polylines, coverings and connectors as
    /// their outlines, splices as circles, labels and tables as text, dimensions as lines with their
    /// value, and the title block, each element type on its own layer.
    /// Drawing units are millimetres; sheet points (1/72 in) are converted and the Y axis is
    /// flipped, so the drawing reads the same way up as on screen.
    /// </summary>
    public partial class DXFExportService
    {
        /// <summary>
        /// Layer names, colours, switches, text height, scale and DXF version are all read from
        /// this configuration on every export.
        /// </summary>
        private readonly DXFExportConfiguration _config;

        public DXFExportService(DXFExportConfiguration config)
        {
            _config = config;
        }

        /// <summary>Writes the board to <paramref name="filePath"/>.</summary>
        public void Export(FormboardData data, string filePath)
        {
            // 25.4 / 72 is millimetres per sheet point, so at a ScaleFactor of 1 a 72-point line
            // comes out 25.4 mm long, and at 2 it comes out 50.8 mm.
            var dxf = new DxfWriter(_config.DxfVersion, 25.4 / 72.0 * _config.ScaleFactor);
            // Every layer is registered before any entity is written, whether or not its elements
            // are exported.
            dxf.AddLayer(_config.WiresLayer, _config.WiresColor);
            dxf.AddLayer(_config.ConnectorsLayer, _config.ConnectorsColor);
            dxf.AddLayer(_config.TextLayer, _config.TextColor);
            dxf.AddLayer(_config.DimensionsLayer, _config.DimensionsColor);
            dxf.AddLayer(_config.SplicesLayer, _config.SplicesColor);
            dxf.AddLayer(_config.TablesLayer, _config.TablesColor);
            dxf.AddLayer(_config.AnnotationsLayer, _config.AnnotationsColor);
            dxf.AddLayer(_config.TitleBlockLayer, _config.TitleBlockColor);
            dxf.AddLayer(_config.CoveringsLayer, _config.CoveringsColor);
            // Text heights are given in drawing units, so they are not scaled with the geometry.
            double text = _config.TextHeight;

            if (_config.ExportWires)
            {
                foreach (var wire in data.Wires)
                {
                    // Wires with fewer than two visual points get neither a line nor a label; a
                    // wire id sits halfway along the drawn wire.
                    var points = wire.GetVisualPoints(data.StubOutLength);
                    if (points.Count >= 2) dxf.Polyline(_config.WiresLayer, points, false);
                    if (_config.ExportLabels && points.Count >= 2 && !string.IsNullOrEmpty(wire.WireId))
                        dxf.Text(_config.TextLayer, PointAlong(points, 0.5), text * 0.8, wire.WireId);
                }
            }

            if (_config.ExportCoverings)
            {
                // Each covering's outline along the stretch of wire it covers, at its drawn width.
                var merged = MergedSegmentService.Compute(data.Wires, data.BranchNodes, data.StubOutLength);
                // The merged segments are computed once for the whole board and shared by every
                // wire's covering lookup.
                foreach (var wire in data.Wires)
                    foreach (var (covering, path, bundleMm) in CoveringPaths.Of(wire, data, merged))
                    {
                        // The outline is closed around the covered stretch, and the covering's
                        // label sits at the stretch's midpoint, moved by its label offset.
                        dxf.Polyline(_config.CoveringsLayer,
                            CoveringPaths.Outline(path, CoveringPaths.HalfWidth(covering, bundleMm)), true);
                        if (!_config.ExportLabels || !covering.ShowLabel || string.IsNullOrWhiteSpace(covering.Label)) continue;
                        var mid = PointAlong(path, 0.5);
                        dxf.Text(_config.TextLayer, new Point2D(mid.X + covering.LabelOffset.Width,
                            mid.Y + covering.LabelOffset.Height), text * 0.8, covering.Label);
                    }
            }

            if (_config.ExportConnectors)
            {
                foreach (var node in data.Nodes)
                {
                    // The outline is the node's drawn extent, turned with the node.
                    double hw = node.RenderedHalfWidth, hh = node.RenderedHalfHeight;
                    // Each corner is rotated about the node position: at 90° with half sizes 10
                    // and 5, corner (-10, -5) lands at (5, -10) from the centre.
                    double a = node.Rotation * Math.PI / 180.0;
                    var corners = new[] { (-hw, -hh), (hw, -hh), (hw, hh), (-hw, hh) }
                        .Select(c => new Point2D(
                            node.Position.X + c.Item1 * Math.Cos(a) - c.Item2 * Math.Sin(a),
                            node.Position.Y + c.Item1 * Math.Sin(a) + c.Item2 * Math.Cos(a)))
                        .ToList();
                    dxf.Polyline(_config.ConnectorsLayer, corners, true);
                    if (_config.ExportLabels && node.ShowDesignator && !string.IsNullOrEmpty(node.Designator))
                        dxf.Text(_config.TextLayer, new Point2D(node.Position.X + node.DesignatorOffset.Width,
                            node.Position.Y + node.DesignatorOffset.Height), text, node.Designator);
                }
                foreach (var looseEnd in data.LooseEnds)
                {
                    // Loose ends go on the connector layer as circles whose diameter is their
                    // size.
                    dxf.Circle(_config.ConnectorsLayer, looseEnd.Position, looseEnd.Size / 2);
                    if (_config.ExportLabels && looseEnd.ShowLabel && !string.IsNullOrEmpty(looseEnd.Designator))
                        dxf.Text(_config.TextLayer, new Point2D(looseEnd.Position.X + looseEnd.LabelOffset.Width,
                            looseEnd.Position.Y + looseEnd.LabelOffset.Height), text, looseEnd.Designator);
                }
            }

            if (_config.ExportSplices)
            {
                foreach (var splice in data.Splices)
                {
                    dxf.Circle(_config.SplicesLayer, splice.Position, splice.Size / 2);
                    // Splices are labelled whenever labels are exported and they have a
                    // designator; no per-splice switch is checked here.
                    if (_config.ExportLabels && !string.IsNullOrEmpty(splice.Designator))
                        dxf.Text(_config.TextLayer, new Point2D(splice.Position.X + splice.LabelOffset.Width,
                            splice.Position.Y + splice.LabelOffset.Height), text, splice.Designator);
                }
            }

            if (_config.ExportLabels)
            {
                foreach (var label in data.BranchLabels)
                {
                    // A branch label shows its designator, or else its name, and nothing when both
                    // are empty.
                    var caption = string.IsNullOrEmpty(label.Designator) ? label.Name : label.Designator;
                    if (!string.IsNullOrEmpty(caption)) dxf.Text(_config.TextLayer, label.Position, text, caption);
                }
            }

            if (_config.ExportAnnotations)
            {
                foreach (var annotation in data.Annotations.Where(a => !string.IsNullOrWhiteSpace(a.Text)))
                    dxf.TextLines(_config.AnnotationsLayer, annotation.Position, text, annotation.Text);
                // Notes that hold a table are left out, as are blank ones.
                foreach (var note in data.Notes.Where(n => n.Table is null && !string.IsNullOrWhiteSpace(n.Text)))
                    dxf.TextLines(_config.AnnotationsLayer, note.Position, text, note.Text);
                foreach (var arrow in data.Arrows)
                    dxf.Polyline(_config.AnnotationsLayer, ArrowPath.Points(arrow), false);
                // Shapes that are print pages are not drawn; lines go out as lines, equal-sided
                // ellipses as circles, and every other shape, including an unequal ellipse, as the
                // rectangle of its bounds.
                foreach (var shape in data.Shapes.Where(s => !PrintPages.IsPage(s)))
                {
                    if (shape.Kind == "Line")
                    {
                        dxf.Line(_config.AnnotationsLayer, shape.Start, shape.End);
                        continue;
                    }
                    var (x, y, w, h) = ShapeFixtures.Bounds(shape);
                    if (shape.Kind == "Ellipse" && Math.Abs(w - h) < 0.001)
                        dxf.Circle(_config.AnnotationsLayer, new Point2D(x + w / 2, y + h / 2), w / 2);
                    else
                        dxf.Polyline(_config.AnnotationsLayer, new List<Point2D>
                            { new(x, y), new(x + w, y), new(x + w, y + h), new(x, y + h) }, true);
                }
            }

            if (_config.ExportDimensions)
            {
                foreach (var dim in data.Dimensions)
                {
                    // The dimension line sits Offset away from the measured span, on the flipped
                    // side when the dimension is flipped, with an extension line from each end.
                    double angle = Math.Atan2(dim.End.Y - dim.Start.Y, dim.End.X - dim.Start.X);
                    double flip = dim.IsFlipped ? -1.0 : 1.0;
                    // (-sin, cos) is the left normal of the measured span: from (0,0) to (100,0)
                    // with offset 20, the dimension line runs from (0,20) to (100,20), or from
                    // (0,-20) to (100,-20) when flipped.
                    double nx = -Math.Sin(angle) * dim.Offset * flip, ny = Math.Cos(angle) * dim.Offset * flip;
                    var ds = new Point2D(dim.Start.X + nx, dim.Start.Y + ny);
                    var de = new Point2D(dim.End.X + nx, dim.End.Y + ny);
                    dxf.Line(_config.DimensionsLayer, dim.Start, ds);
                    dxf.Line(_config.DimensionsLayer, dim.End, de);
                    dxf.Line(_config.DimensionsLayer, ds, de);
                    // A null display text leaves the dimension without a label.
                    var label = dim.DisplayText ?? "";
                    if (label.Length > 0)
                        dxf.Text(_config.DimensionsLayer, new Point2D((ds.X + de.X) / 2 + dim.LabelOffset.Width,
                            (ds.Y + de.Y) / 2 + dim.LabelOffset.Height), text, label);
                }
            }

            if (_config.ExportTables)
            {
                // Tables are written only for nodes that show one and carry a connector.
                foreach (var node in data.Nodes.Where(n => n.ShowConnectionTable && n.Connector != null))
                    WriteConnectionTable(dxf, data, node, text);
            }

            if (_config.ExportTitleBlock)
                WriteTitleBlock(dxf, data, text);

            // Encoding.ASCII writes any character outside ASCII as a question mark.
            File.WriteAllText(filePath, dxf.ToString(), Encoding.ASCII);
        }

        /// <summary>
        /// The connector's pin-to-destination rows as a text table below the connector. Written in
        /// DXFExportService.ConnectionTables: its footer's file (ConnectionTablePresentation) rests on HarnessNodeGeometry
        /// (WPF imaging), and this file builds without it.
        /// </summary>
        partial void WriteConnectionTable(DxfWriter dxf, FormboardData data, FormboardNode node, double text);

        /// <summary>The title block in the sheet's lower right corner, 400 × 100 points like the PDF's.</summary>
        private void WriteTitleBlock(DxfWriter dxf, FormboardData data, double text)
        {
            // A custom sheet is kept in the board's unit: inches, else millimetres, as the canvas sizes it.
            double perUnit = data.LengthUnit == LengthUnit.Inches ? 72 : 72 / 25.4;
            // A custom sheet of 300 × 200 mm becomes about 850.4 × 566.9 points; every other size
            // comes from the PDF size table.
            var (w, h) = data.PrintSize == FormboardPrintSize.Custom
                ? (data.CustomWidth * perUnit, data.CustomHeight * perUnit)
                : PrintSizeHelper.GetPdfSizePoints(data.PrintSize);
            // Paper sizes are stored short side first.
            if (data.Orientation == SheetOrientation.Landscape) (w, h) = (Math.Max(w, h), Math.Min(w, h));
            // The 400 × 100 block is set 20 points in from the right and bottom edges.
            double x = w - 420, y = h - 120;
            dxf.Polyline(_config.TitleBlockLayer, new List<Point2D>
                { new(x, y), new(x + 400, y), new(x + 400, y + 100), new(x, y + 100) }, true);
            // The dividers at 30, 55 and 75 points down separate the project name, the drawn-by
            // and date row, the drawing number and revision row, and the description.
            dxf.Line(_config.TitleBlockLayer, new Point2D(x, y + 30), new Point2D(x + 400, y + 30));
            dxf.Line(_config.TitleBlockLayer, new Point2D(x, y + 55), new Point2D(x + 400, y + 55));
            dxf.Line(_config.TitleBlockLayer, new Point2D(x, y + 75), new Point2D(x + 400, y + 75));
            var tb = data.TitleBlock;
            // A blank project name in the title block falls back to the board's project name.
            string project = string.IsNullOrWhiteSpace(tb.ProjectName) ? data.ProjectName : tb.ProjectName;
            dxf.Text(_config.TitleBlockLayer, new Point2D(x + 10, y + 20), text * 1.4, project.ToUpperInvariant(), centered: false);
            dxf.Text(_config.TitleBlockLayer, new Point2D(x + 5, y + 48), text * 0.8, "DRAWN BY: " + tb.DrawnBy, centered: false);
            dxf.Text(_config.TitleBlockLayer, new Point2D(x + 205, y + 48), text * 0.8,
                "DATE: " + tb.DateCreated.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), centered: false);
            dxf.Text(_config.TitleBlockLayer, new Point2D(x + 5, y + 70), text * 0.8, "DRAWING NO: " + tb.DrawingNumber, centered: false);
            dxf.Text(_config.TitleBlockLayer, new Point2D(x + 305, y + 70), text * 0.8, "REV: " + tb.Revision, centered: false);
            dxf.Text(_config.TitleBlockLayer, new Point2D(x + 5, y + 93), text * 0.8, "DESCRIPTION: " + tb.Description, centered: false);
        }

        /// <summary>The point at fraction t of the path's length.</summary>
        private static Point2D PointAlong(List<Point2D> path, double t)
        {
            double total = 0;
            for (int i = 0; i + 1 < path.Count; i++) total += path[i].DistanceTo(path[i + 1]);
            double target = total * t;
            // Zero-length segments are passed over; on (0,0),(10,0),(10,30) at t 0.5, the target
            // of 20 passes the first segment with 10 left and lands at (10,10).
            for (int i = 0; i + 1 < path.Count; i++)
            {
                double len = path[i].DistanceTo(path[i + 1]);
                if (len > 0 && target <= len)
                    return new Point2D(path[i].X + (path[i + 1].X - path[i].X) * target / len,
                                       path[i].Y + (path[i + 1].Y - path[i].Y) * target / len);
                target -= len;
            }
            // Reached when every segment has zero length or when rounding leaves the target just
            // past the last segment.
            return path[^1];
        }
    }
}
