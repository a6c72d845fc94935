/*
 * Writes a connector's connection table into the DXF drawing as text rows inside a framed box,
 * with a footer naming the connector; the view model overload passes its board data to the main
 * Export.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxdeLor.Models;
using IxdeLor.ViewModels;

namespace IxdeLor.Services
{
    public partial class DXFExportService
    {
        /// <summary>Writes the board open in the formboard editor.</summary>
        public void Export(FormboardViewModel viewModel, string filePath) => Export(viewModel.Data, filePath);

        partial void WriteConnectionTable(DxfWriter dxf, FormboardData data, FormboardNode node, double text)
        {
            // There is one row per wire end at the node, and the destination is read from that
            // wire's other end; numeric pins sort by value, and the rest follow in ordinal order:
            // 2, 10, -, A.
            var rows = HarnessTables.ConnectorEndpoints(data.Wires, node.Id)
                .Select(e => (pin: e.pin?.Number ?? "-", dest: HarnessTables.ConnectionDestination(e.wire, !e.start),
                              wire: e.wire.WireId ?? "", color: e.wire.Color ?? "", gauge: e.wire.Gauge ?? ""))
                .OrderBy(r => int.TryParse(r.pin, out var n) ? n : int.MaxValue).ThenBy(r => r.pin, StringComparer.Ordinal)
                .ToList();
            if (rows.Count == 0) return;

            // Table rows are laid out in sheet points so they sit under the connector at any scale.
            double rowPts = text / dxf.Scale * 1.6;
            // Text height is in drawing units, so dividing it by the scale gives sheet points: at
            // 2.5 mm and a scale of 25.4/72, a row is about 11.3 points and a column about 56.7.
            double colPts = text / dxf.Scale * 8;
            // The five columns and all rows, including the header and footer, are centred on the
            // node position shifted by its table offset.
            var origin = new Point2D(node.Position.X + node.TableOffset.Width - colPts * 2.5,
                node.Position.Y + node.TableOffset.Height - rowPts * (rows.Count + 2) / 2);
            var lines = new List<string[]> { new[] { "PIN", "TO", "WIRE", "COLOR", "GAUGE" } };
            lines.AddRange(rows.Select(r => new[] { r.pin, r.dest, r.wire, r.color, r.gauge }));
            for (int i = 0; i < lines.Count; i++)
                for (int c = 0; c < lines[i].Length; c++)
                    dxf.Text(_config.TablesLayer, new Point2D(origin.X + c * colPts, origin.Y + i * rowPts), text * 0.8,
                        lines[i][c], centered: false);
            // The frame is one row taller than the lines, so the footer fits below them.
            double width = colPts * 5, height = rowPts * (lines.Count + 1);
            var top = new Point2D(origin.X - rowPts * 0.3, origin.Y - rowPts * 0.8);
            dxf.Polyline(_config.TablesLayer, new List<Point2D>
            {
                top, new(top.X + width, top.Y), new(top.X + width, top.Y + height), new(top.X, top.Y + height)
            }, true);
            dxf.Text(_config.TablesLayer, new Point2D(top.X + width / 2, top.Y + height - rowPts * 0.5), text * 0.8,
                new ConnectionTableFooter(node.Designator, node.EffectivePartNumber, node.Function).Text);
        }
    }
}
