using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using IxdeLor.Models;

namespace IxdeLor.Services
{
    /// <summary>
    /// Builds the DXF text: HEADER, the LTYPE and LAYER tables, and the entities. From AC1015 on
    /// every record carries a handle and its subclass markers, and polylines are LWPOLYLINEs;
    /// R12 (AC1009) gets plain POLYLINE/VERTEX/SEQEND records.
    /// </summary>
    internal sealed class DxfWriter
    {
        private readonly string _version;
        private readonly bool _modern;
        private readonly List<(string Name, int Color)> _layers = new();
        private readonly StringBuilder _entities = new();
        private int _handle = 0x100;

        public double Scale { get; }

        public DxfWriter(string version, double scale)
        {
            _version = string.IsNullOrWhiteSpace(version) ? "AC1015" : version;
            _modern = string.CompareOrdinal(_version, "AC1015") >= 0;
            Scale = scale;
        }

        public void AddLayer(string name, int color)
        {
            // Layers named twice (or left empty) are written once; entities then share them.
            if (name.Length > 0 && !_layers.Any(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase)))
                _layers.Add((name, color));
        }

        public void Line(string layer, Point2D a, Point2D b)
        {
            Entity("LINE", layer, "AcDbLine");
            Coord(10, a);
            Coord(11, b);
        }

        public void Circle(string layer, Point2D center, double radius)
        {
            Entity("CIRCLE", layer, "AcDbCircle");
            Coord(10, center);
            Pair(40, Num(radius * Scale));
        }

        public void Polyline(string layer, List<Point2D> points, bool closed)
        {
            if (points.Count < 2) return;
            if (_modern)
            {
                Entity("LWPOLYLINE", layer, "AcDbPolyline");
                Pair(90, points.Count.ToString(CultureInfo.InvariantCulture));
                Pair(70, closed ? "1" : "0");
                foreach (var p in points)
                {
                    Pair(10, Num(p.X * Scale));
                    Pair(20, Num(-p.Y * Scale));
                }
                return;
            }
            Entity("POLYLINE", layer, null);
            Pair(66, "1");
            Pair(10, "0.0"); Pair(20, "0.0"); Pair(30, "0.0");
            Pair(70, closed ? "1" : "0");
            foreach (var p in points)
            {
                Entity("VERTEX", layer, null);
                Coord(10, p);
            }
            Entity("SEQEND", layer, null);
        }

        /// <summary>One TEXT record, centred on the point unless told otherwise.</summary>
        public void Text(string layer, Point2D at, double height, string text, bool centered = true)
        {
            Entity("TEXT", layer, "AcDbText");
            Coord(10, at);
            Pair(40, Num(height));
            Pair(1, Escape(text));
            if (centered)
            {
                Pair(72, "1");
                Coord(11, at);
            }
            if (_modern) Pair(100, "AcDbText");
            if (centered) Pair(73, "2");
        }

        /// <summary>Multi-line text as one TEXT record per line, going down the sheet.</summary>
        public void TextLines(string layer, Point2D at, double height, string text)
        {
            var lines = text.Replace("\r\n", "\n").Split('\n');
            double step = height * 1.5 / Scale;
            for (int i = 0; i < lines.Length; i++)
                if (lines[i].Trim().Length > 0)
                    Text(layer, new Point2D(at.X, at.Y + i * step), height, lines[i].Trim(), centered: false);
        }

        private void Entity(string type, string layer, string? subclass)
        {
            Pair(0, type);
            if (_modern)
            {
                Pair(5, (_handle++).ToString("X", CultureInfo.InvariantCulture));
                Pair(100, "AcDbEntity");
            }
            Pair(8, layer.Length > 0 ? layer : "0");
            if (_modern && subclass != null) Pair(100, subclass);
        }

        private void Coord(int code, Point2D p)
        {
            Pair(code, Num(p.X * Scale));
            Pair(code + 10, Num(-p.Y * Scale));
            Pair(code + 20, "0.0");
        }

        private void Pair(int code, string value) => Pair(_entities, code, value);

        private static void Pair(StringBuilder sb, int code, string value)
        {
            sb.Append(code.ToString(CultureInfo.InvariantCulture).PadLeft(3)).Append("\r\n");
            sb.Append(value).Append("\r\n");
        }

        private static string Num(double value) =>
            (double.IsFinite(value) ? value : 0).ToString("0.0#####", CultureInfo.InvariantCulture);

        /// <summary>Text on one line, non-ASCII characters as \U+XXXX escapes.</summary>
        private static string Escape(string text)
        {
            var sb = new StringBuilder();
            foreach (var ch in text.Replace("\r", " ").Replace("\n", " "))
                sb.Append(ch < 128 ? ch.ToString() : $"\\U+{(int)ch:X4}");
            return sb.ToString();
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            Pair(sb, 0, "SECTION"); Pair(sb, 2, "HEADER");
            Pair(sb, 9, "$ACADVER"); Pair(sb, 1, _version);
            // 4 = millimetres.
            Pair(sb, 9, "$INSUNITS"); Pair(sb, 70, "4");
            if (_modern) { Pair(sb, 9, "$HANDSEED"); Pair(sb, 5, (_handle + _layers.Count + 8).ToString("X")); }
            Pair(sb, 0, "ENDSEC");

            int handle = _handle;
            Pair(sb, 0, "SECTION"); Pair(sb, 2, "TABLES");
            Pair(sb, 0, "TABLE"); Pair(sb, 2, "LTYPE");
            if (_modern) { Pair(sb, 5, (handle++).ToString("X")); Pair(sb, 100, "AcDbSymbolTable"); }
            Pair(sb, 70, "1");
            Pair(sb, 0, "LTYPE");
            if (_modern) { Pair(sb, 5, (handle++).ToString("X")); Pair(sb, 100, "AcDbSymbolTableRecord"); Pair(sb, 100, "AcDbLinetypeTableRecord"); }
            Pair(sb, 2, "CONTINUOUS"); Pair(sb, 70, "0"); Pair(sb, 3, "Solid line");
            Pair(sb, 72, "65"); Pair(sb, 73, "0"); Pair(sb, 40, "0.0");
            Pair(sb, 0, "ENDTAB");
            Pair(sb, 0, "TABLE"); Pair(sb, 2, "LAYER");
            if (_modern) { Pair(sb, 5, (handle++).ToString("X")); Pair(sb, 100, "AcDbSymbolTable"); }
            Pair(sb, 70, (_layers.Count + 1).ToString(CultureInfo.InvariantCulture));
            foreach (var (name, color) in _layers.Prepend(("0", 7)))
            {
                Pair(sb, 0, "LAYER");
                if (_modern) { Pair(sb, 5, (handle++).ToString("X")); Pair(sb, 100, "AcDbSymbolTableRecord"); Pair(sb, 100, "AcDbLayerTableRecord"); }
                Pair(sb, 2, name); Pair(sb, 70, "0");
                Pair(sb, 62, color.ToString(CultureInfo.InvariantCulture)); Pair(sb, 6, "CONTINUOUS");
            }
            Pair(sb, 0, "ENDTAB");
            Pair(sb, 0, "ENDSEC");

            Pair(sb, 0, "SECTION"); Pair(sb, 2, "ENTITIES");
            sb.Append(_entities);
            Pair(sb, 0, "ENDSEC");
            Pair(sb, 0, "EOF");
            return sb.ToString();
        }
    }
}
