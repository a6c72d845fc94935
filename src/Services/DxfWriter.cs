/*
 * Builds a DXF drawing in two stages: the drawing calls write each entity at once into a private
 * buffer as group-code/value line pairs, and AddLayer only collects names and colours. ToString
 * then wraps that buffer in the header, tables, blocks and objects of the chosen version. Every
 * coordinate is multiplied by Scale and its Y negated. In AC1015-and-later output, each entity
 * takes the next handle from a shared counter, and the header's $HANDSEED reads that counter, so
 * ToString belongs after the last drawing call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using IxdeLor.Models;

namespace IxdeLor.Services
{
    /// <summary>
    /// Builds the DXF text (see <see cref="ToString"/> for the sections of each version). From AC1015
    /// on every record carries a handle, its owner's handle and its subclass markers, and polylines
    /// are LWPOLYLINEs; R12 (AC1009) gets plain POLYLINE/VERTEX/SEQEND records.
    /// </summary>
    internal sealed class DxfWriter
    {
        private readonly string _version;
        private readonly bool _modern;
        private readonly List<(string Name, int Color)> _layers = new();
        private readonly StringBuilder _entities = new();
        /// <summary>
        /// Entity handles count up from 0x100 in modern output only, one per Entity call; R12
        /// records carry no handles.
        /// </summary>
        private int _handle = 0x100;

        public double Scale { get; }

        public DxfWriter(string version, double scale)
        {
            _version = string.IsNullOrWhiteSpace(version) ? "AC1015" : version;
            // Versions compare as ordinal strings, so "AC1018" counts as modern and "AC1009" does
            // not.
            _modern = string.CompareOrdinal(_version, "AC1015") >= 0;
            Scale = scale;
        }

        /// <summary>
        /// Names compare case-insensitively and the first colour given for a name is kept.
        /// </summary>
        public void AddLayer(string name, int color)
        {
            // Layers named twice (or left empty) are written once; entities then share them.
            if (name.Length > 0 && !_layers.Any(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase)))
                _layers.Add((name, color));
        }

        public void Line(string layer, Point2D a, Point2D b)
        {
            Entity("LINE", layer, "AcDbLine");
            // The start point goes under codes 10/20/30 and the end point under 11/21/31, through
            // Coord.
            Coord(10, a);
            Coord(11, b);
        }

        public void Circle(string layer, Point2D center, double radius)
        {
            Entity("CIRCLE", layer, "AcDbCircle");
            Coord(10, center);
            // The radius is scaled like the coordinates, whereas Text writes its height unscaled.
            Pair(40, Num(radius * Scale));
        }

        public void Polyline(string layer, List<Point2D> points, bool closed)
        {
            // A polyline with fewer than two points writes nothing at all.
            if (points.Count < 2) return;
            if (_modern)
            {
                Entity("LWPOLYLINE", layer, "AcDbPolyline");
                // Code 90 is the vertex count and flag 70 = 1 closes the outline; vertices are 2D
                // pairs with Y negated as in Coord.
                Pair(90, points.Count.ToString(CultureInfo.InvariantCulture));
                Pair(70, closed ? "1" : "0");
                foreach (var p in points)
                {
                    Pair(10, Num(p.X * Scale));
                    Pair(20, Num(-p.Y * Scale));
                }
                return;
            }
            // In R12 the POLYLINE header's 66 = 1 announces that VERTEX records follow, its 0,0,0
            // location is a placeholder, and SEQEND ends the run.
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
            // Code 10 is the first alignment point; a centred text also needs 72 = 1 and the same
            // point as its second alignment point (11).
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
            // The vertical alignment 73 = 2 comes after the second AcDbText marker, where modern
            // DXF expects it.
            if (centered) Pair(73, "2");
        }

        /// <summary>Multi-line text as one TEXT record per line, going down the sheet.</summary>
        public void TextLines(string layer, Point2D at, double height, string text)
        {
            var lines = text.Replace("\r\n", "\n").Split('\n');
            // Text scales the position again, so the step is divided by Scale first: height 2.5 at
            // Scale 2 gives 1.875 model units, which is 3.75 in the file, i.e. 1.5 × height.
            double step = height * 1.5 / Scale;
            // Blank lines are skipped but still advance i, so they keep their gap; growing Y
            // becomes a falling DXF Y after negation.
            for (int i = 0; i < lines.Length; i++)
                if (lines[i].Trim().Length > 0)
                    Text(layer, new Point2D(at.X, at.Y + i * step), height, lines[i].Trim(), centered: false);
        }

        private void Entity(string type, string layer, string? subclass)
        {
            Pair(0, type);
            if (_modern)
            {
                // Modern entities are owned (330) by the *Model_Space block record, handle 0x20.
                Pair(5, Hex(_handle++));
                Pair(330, Hex(ModelSpace));
                Pair(100, "AcDbEntity");
            }
            // An empty layer name puts the entity on layer 0.
            Pair(8, layer.Length > 0 ? layer : "0");
            if (_modern && subclass != null) Pair(100, subclass);
        }

        private void Coord(int code, Point2D p)
        {
            Pair(code, Num(p.X * Scale));
            // Y is negated to turn the model's downward Y into DXF's upward Y; for code 10 this
            // writes 10/20/30, for 11 it writes 11/21/31, with Z always 0.
            Pair(code + 10, Num(-p.Y * Scale));
            Pair(code + 20, "0.0");
        }

        private void Pair(int code, string value) => Pair(_entities, code, value);

        private static void Pair(StringBuilder sb, int code, string value)
        {
            // Group codes are right-aligned to three characters, and every line ends in CRLF.
            sb.Append(code.ToString(CultureInfo.InvariantCulture).PadLeft(3)).Append("\r\n");
            sb.Append(value).Append("\r\n");
        }

        /// <summary>
        /// NaN and infinities are written as 0; at least one decimal is kept and at most six, so 2
        /// gives "2.0" and 1.23456789 gives "1.234568".
        /// </summary>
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

        // Fixed handles of the 2000/2004 structure; layers take 0x30 on, entities 0x100 on.
        private const int VportTable = 0x10, LtypeTable = 0x12, LayerTable = 0x16, StyleTable = 0x17, ViewTable = 0x19,
            UcsTable = 0x1A, AppidTable = 0x1B, DimstyleTable = 0x1D, BlockRecordTable = 0x1F, ModelSpace = 0x20,
            PaperSpace = 0x21, RootDictionary = 0x26, GroupDictionary = 0x27, FirstLayer = 0x30;

        /// <summary>
        /// Uppercase hex without padding: 0x100 gives "100".
        /// </summary>
        private static string Hex(int handle) => handle.ToString("X", CultureInfo.InvariantCulture);

        /// <summary>
        /// The file. R12 gets HEADER, the LTYPE and LAYER tables and the entities. 2000/2004 get the
        /// structure those versions define: CLASSES; the VPORT, LTYPE, LAYER, STYLE, VIEW, UCS, APPID,
        /// DIMSTYLE and BLOCK_RECORD tables; the *Model_Space and *Paper_Space blocks, which own the
        /// entities; and the OBJECTS section with the root dictionary and its ACAD_GROUP dictionary.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            void P(int code, string value) => Pair(sb, code, value);
            void Section(string name) { P(0, "SECTION"); P(2, name); }
            void Table(string name, int handle, int count)
            {
                P(0, "TABLE"); P(2, name);
                // Table heads are owned by handle 0, and the 70 value is the number of records
                // that follow.
                if (_modern) { P(5, Hex(handle)); P(330, "0"); P(100, "AcDbSymbolTable"); }
                P(70, count.ToString(CultureInfo.InvariantCulture));
                if (_modern && name == "DIMSTYLE") P(100, "AcDbDimStyleTable");
            }
            void Record(string type, int handle, int table, string subclass, string name)
            {
                P(0, type);
                if (_modern)
                {
                    // DIMSTYLE records carry their handle under code 105 instead of 5.
                    P(type == "DIMSTYLE" ? 105 : 5, Hex(handle)); P(330, Hex(table));
                    P(100, "AcDbSymbolTableRecord"); P(100, subclass);
                }
                P(2, name); P(70, "0");
            }
            void Linetype(int handle, string name, string description)
            {
                Record("LTYPE", handle, LtypeTable, "AcDbLinetypeTableRecord", name);
                P(3, description); P(72, "65"); P(73, "0"); P(40, "0.0");
            }
            // BLOCK takes the given handle and ENDBLK the next one (0x22/0x23 for model space,
            // 0x24/0x25 for paper space); 67 = 1 marks paper-space records.
            void Block(int handle, int owner, string name, bool paper)
            {
                P(0, "BLOCK"); P(5, Hex(handle)); P(330, Hex(owner)); P(100, "AcDbEntity");
                if (paper) P(67, "1");
                P(8, "0"); P(100, "AcDbBlockBegin"); P(2, name); P(70, "0");
                P(10, "0.0"); P(20, "0.0"); P(30, "0.0"); P(3, name); P(1, "");
                P(0, "ENDBLK"); P(5, Hex(handle + 1)); P(330, Hex(owner)); P(100, "AcDbEntity");
                if (paper) P(67, "1");
                P(8, "0"); P(100, "AcDbBlockEnd");
            }

            Section("HEADER");
            P(9, "$ACADVER"); P(1, _version);
            // 4 = millimetres.
            P(9, "$INSUNITS"); P(70, "4");
            // The seed is the next unused entity handle, so entities added after ToString are not
            // counted in it.
            if (_modern) { P(9, "$HANDSEED"); P(5, Hex(_handle)); }
            P(0, "ENDSEC");
            if (_modern) { Section("CLASSES"); P(0, "ENDSEC"); }

            Section("TABLES");
            if (_modern)
            {
                Table("VPORT", VportTable, 1);
                Record("VPORT", VportTable + 1, VportTable, "AcDbViewportTableRecord", "*ACTIVE");
                P(10, "0.0"); P(20, "0.0"); P(11, "1.0"); P(21, "1.0"); P(12, "0.0"); P(22, "0.0");
                P(16, "0.0"); P(26, "0.0"); P(36, "1.0"); P(40, "297.0"); P(41, "1.414");
                P(0, "ENDTAB");
            }
            // Modern files list ByBlock, ByLayer and CONTINUOUS (0x13–0x15); R12 lists only
            // CONTINUOUS.
            Table("LTYPE", LtypeTable, _modern ? 3 : 1);
            if (_modern)
            {
                Linetype(LtypeTable + 1, "ByBlock", "");
                Linetype(LtypeTable + 2, "ByLayer", "");
            }
            Linetype(LtypeTable + 3, "CONTINUOUS", "Solid line");
            P(0, "ENDTAB");
            // The count includes layer 0, which is prepended with colour 7; layers then take 0x30,
            // 0x31 and so on in the order they were added.
            Table("LAYER", LayerTable, _layers.Count + 1);
            int layerHandle = FirstLayer;
            foreach (var (name, color) in _layers.Prepend(("0", 7)))
            {
                Record("LAYER", layerHandle++, LayerTable, "AcDbLayerTableRecord", name);
                P(62, color.ToString(CultureInfo.InvariantCulture)); P(6, "CONTINUOUS");
            }
            P(0, "ENDTAB");
            if (_modern)
            {
                Table("STYLE", StyleTable, 1);
                Record("STYLE", StyleTable + 1, StyleTable, "AcDbTextStyleTableRecord", "STANDARD");
                P(40, "0.0"); P(41, "1.0"); P(50, "0.0"); P(71, "0"); P(42, "2.5"); P(3, "txt"); P(4, "");
                P(0, "ENDTAB");
                Table("VIEW", ViewTable, 0); P(0, "ENDTAB");
                Table("UCS", UcsTable, 0); P(0, "ENDTAB");
                Table("APPID", AppidTable, 1);
                Record("APPID", AppidTable + 1, AppidTable, "AcDbRegAppTableRecord", "ACAD");
                P(0, "ENDTAB");
                Table("DIMSTYLE", DimstyleTable, 1);
                Record("DIMSTYLE", DimstyleTable + 1, DimstyleTable, "AcDbDimStyleTableRecord", "STANDARD");
                P(0, "ENDTAB");
                Table("BLOCK_RECORD", BlockRecordTable, 2);
                // Model space's record handle 0x20 is the owner that Entity writes for every
                // modern entity.
                Record("BLOCK_RECORD", ModelSpace, BlockRecordTable, "AcDbBlockTableRecord", "*Model_Space");
                Record("BLOCK_RECORD", PaperSpace, BlockRecordTable, "AcDbBlockTableRecord", "*Paper_Space");
                P(0, "ENDTAB");
            }
            P(0, "ENDSEC");

            if (_modern)
            {
                Section("BLOCKS");
                Block(0x22, ModelSpace, "*Model_Space", false);
                Block(0x24, PaperSpace, "*Paper_Space", true);
                P(0, "ENDSEC");
            }

            Section("ENTITIES");
            // The entity records go in exactly as they were buffered, in call order.
            sb.Append(_entities);
            P(0, "ENDSEC");

            if (_modern)
            {
                Section("OBJECTS");
                // The root dictionary has owner 0 and lists ACAD_GROUP (350) pointing at handle
                // 0x27, which in turn names the root as its owner.
                P(0, "DICTIONARY"); P(5, Hex(RootDictionary)); P(330, "0"); P(100, "AcDbDictionary"); P(281, "1");
                P(3, "ACAD_GROUP"); P(350, Hex(GroupDictionary));
                P(0, "DICTIONARY"); P(5, Hex(GroupDictionary)); P(330, Hex(RootDictionary)); P(100, "AcDbDictionary");
                P(281, "1");
                P(0, "ENDSEC");
            }
            P(0, "EOF");
            return sb.ToString();
        }
    }
}
