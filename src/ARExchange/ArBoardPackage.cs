/*
 * Packages one formboard sheet's project JSON with a SHA-256 fingerprint of its printed geometry
 * and a marker-grid description, so a later project revision can be checked against the sheet that
 * was printed. Create builds a package, optionally carrying over an earlier package's board ID,
 * baseline, print name and markers. Read and Parse load a package from JSON. Create, Parse and
 * Encode all run Validate, which recomputes the project hash and the geometry hash and rejects any
 * mismatch. Geometry normalises $id/$ref references, property order, ID order and number precision
 * so that equal layouts hash the same.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IxdeLor.ARExchange
{
    public sealed class ArBoardPackage
    {
        public int FormatVersion = 1;
        public string BoardId, SheetId, Name, CreatedUtc, PrintName, PrintGeometrySha256, ProjectSha256;
        public int Revision;
        public string ProjectJson, MarkerJson;
        /// <summary>
        /// 64 &lt;&lt; 20 is 67,108,864. Read compares it with file bytes, Parse and ParseObject
        /// with string characters, and Encode with UTF-8 bytes.
        /// </summary>
        public const int MaxBytes = 64 << 20;
        public static ArBoardPackage Read(string path)
        {
            var file = new FileInfo(path);
            if (!file.Exists || file.Length > MaxBytes) throw new InvalidDataException("AR package is missing or exceeds 64 MB.");
            return Parse(File.ReadAllText(path));
        }
        public static ArBoardPackage Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json) || json.Length > MaxBytes) throw new InvalidDataException("Invalid AR package size.");
            // TypeNameHandling.None stops $type entries from choosing the created type, and
            // MaxDepth caps nesting. The public fields are filled straight from JSON, so Validate
            // is what rejects a package whose hashes do not match its content.
            var result = JsonConvert.DeserializeObject<ArBoardPackage>(json, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None, MaxDepth = 128 }) ?? throw new InvalidDataException("Empty AR package.");
            result.Validate(); return result;
        }
        public string Encode()
        {
            Validate();
            string result = JsonConvert.SerializeObject(this, Formatting.Indented);
            if (Encoding.UTF8.GetByteCount(result) > MaxBytes) throw new InvalidDataException("AR package exceeds 64 MB.");
            return result;
        }
        /// <summary>
        /// When previous is given, its board ID, baseline hash, print name and markers are kept and
        /// Revision goes up by one (3 becomes 4); printedProjectJson is only hashed when previous
        /// is null. The closing Validate then requires projectJson to reproduce that baseline, so
        /// only edits outside the hashed geometry are accepted.
        /// </summary>
        public static ArBoardPackage Create(string projectJson, string printedProjectJson, string sheetId, string markerJson, string printName, ArBoardPackage previous = null)
        {
            previous?.Validate();
            var sheet = FindSheet(projectJson, sheetId, true);
            string baseline = previous?.PrintGeometrySha256 ?? Geometry(printedProjectJson, sheetId, markerJson);
            if (previous != null && previous.SheetId != sheetId) throw new InvalidDataException("Choose an AR package for this same sheet.");
            // checked makes an overflow past int.MaxValue throw instead of wrapping to a negative
            // revision.
            var result = new ArBoardPackage { BoardId = previous?.BoardId ?? Guid.NewGuid().ToString("D"), Revision = checked((previous?.Revision ?? 0) + 1), SheetId = sheetId, Name = (string)sheet["Name"] ?? "Formboard", CreatedUtc = DateTime.UtcNow.ToString("O"), PrintName = previous?.PrintName ?? printName, PrintGeometrySha256 = baseline, ProjectJson = projectJson, ProjectSha256 = Hash(projectJson), MarkerJson = previous?.MarkerJson ?? markerJson };
            result.Validate(); return result;
        }
        public void Validate()
        {
            // Header fields are checked first, then the single-sheet rule, then the project hash,
            // then geometry, so a damaged package is reported as damaged rather than as a changed
            // layout. CreatedUtc only has to parse as a date.
            if (FormatVersion != 1 || !Guid.TryParse(BoardId, out _) || Revision < 1 || string.IsNullOrWhiteSpace(SheetId) || string.IsNullOrWhiteSpace(Name) || Name.Length > 200 || string.IsNullOrWhiteSpace(PrintName) || PrintName.Length > 240 || !DateTimeOffset.TryParse(CreatedUtc, out _)) throw new InvalidDataException("Unsupported or incomplete AR package.");
            FindSheet(ProjectJson, SheetId, true);
            if (Hash(ProjectJson) != ProjectSha256) throw new InvalidDataException("AR package is incomplete or damaged. Export it again.");
            if (Geometry(ProjectJson, SheetId, MarkerJson) != PrintGeometrySha256) throw new InvalidDataException("The harness layout differs from the printed baseline. Connector positions, routes, scale or marker geometry changed. Use the project matching this print, or establish a new baseline after reprinting.");
        }
        public static string Hash(string text)
        {
            if (text == null) throw new InvalidDataException("Missing package content.");
            using var sha = SHA256.Create();
            // Yields 64 lowercase hex characters.
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// The project may sit at the root or under "project", and Sheets may be a plain array or
        /// an object wrapping it in "$values". With single set, the project must hold exactly one
        /// sheet; Geometry calls it without that rule.
        /// </summary>
        public static JObject FindSheet(string json, string id, bool single = false)
        {
            var root = ParseObject(json);
            var project = root["project"] as JObject ?? root;
            var sheets = project["Sheets"] as JArray ?? project["Sheets"]?["$values"] as JArray;
            if (sheets == null || (single && sheets.Count != 1)) throw new InvalidDataException("Export exactly one formboard sheet per AR package.");
            var sheet = sheets.OfType<JObject>().FirstOrDefault(s => (string)s["Id"] == id);
            if (sheet == null || (string)sheet["SheetType"] != "Formboard" || !(sheet["FormboardData"] is JObject)) throw new InvalidDataException("The printed project does not contain this formboard sheet.");
            return sheet;
        }
        public static JObject Markers(string json, double width, double height)
        {
            var m = ParseObject(json);
            double w = Number(m, "SheetWidthPts"), h = Number(m, "SheetHeightPts"), spacing = Number(m, "GridSpacingPts"), size = Number(m, "MarkerSizePts");
            // Sheet sizes must agree within 0.01 pt and lie between 72 and 14400 pt, and each
            // marker must be smaller than the grid spacing.
            if ((int?)m["FormatVersion"] != 1 || (string)m["Dictionary"] != "DICT_6X6_250" || (int?)m["IdModulo"] != 200 || Math.Abs(w - width) > .01 || Math.Abs(h - height) > .01 || w < 72 || h < 72 || w > 14400 || h > 14400 || spacing < 36 || size < 10 || size >= spacing) throw new InvalidDataException("The PDF marker grid must match this sheet at actual size (DICT_6X6_250, 1:1). Choose the .armarkers.json saved with the printed PDF.");
            // One marker per grid line including both edges. For 612 x 792 pt with 72 pt spacing:
            // 612/72 = 8.5 gives 9 columns and 792/72 = 11 gives 12 rows, 108 markers. The small
            // epsilon keeps an exact multiple that divides to 10.9999999 from losing a line.
            int cols = (int)Math.Floor(w / spacing + .000001) + 1, rows = (int)Math.Floor(h / spacing + .000001) + 1;
            // At most 200 markers, so IDs taken modulo 200 never repeat on one sheet.
            if ((int?)m["Cols"] != cols || (int?)m["Rows"] != rows || cols < 2 || rows < 2 || cols * rows > 200) throw new InvalidDataException("This marker grid is inconsistent or reuses marker IDs. AR packages currently require at most 200 unique grid markers.");
            return m;
        }
        /// <summary>
        /// The marker grid as the PDF export prints it and Markers reads it back: one marker per
        /// grid line including both edges, IDs wrapping at 200. Sizes in points.
        /// </summary>
        public static string MarkerGrid(double width, double height, double spacing, double size) =>
            new JObject { ["FormatVersion"] = 1, ["Dictionary"] = "DICT_6X6_250", ["SheetWidthPts"] = width, ["SheetHeightPts"] = height, ["GridSpacingPts"] = spacing, ["MarkerSizePts"] = size, ["Cols"] = (int)Math.Floor(width / spacing + .000001) + 1, ["Rows"] = (int)Math.Floor(height / spacing + .000001) + 1, ["IdModulo"] = 200 }.ToString(Formatting.Indented);
        public static string Geometry(string json, string sheetId, string markerJson)
        {
            var root = ParseObject(json); var sheet = FindSheet(json, sheetId);
            // Maps every $id in the whole document to its object. A duplicate $id makes
            // ToDictionary throw.
            var refs = root.DescendantsAndSelf().OfType<JObject>().Where(o => o["$id"] != null).ToDictionary(o => (string)o["$id"], o => o, StringComparer.Ordinal);
            // Follows $ref links, drops $-prefixed properties, sorts properties ordinally and
            // rounds numbers to six decimals as decimal. As a result, 10.0000004 and 10 produce
            // the same token. Past depth 100 it throws, which also ends $ref cycles.
            JToken Clean(JToken t, int depth = 0)
            {
                if (depth > 100) throw new InvalidDataException("Circular or excessive project references.");
                if (t == null) return JValue.CreateNull();
                if (t is JObject o)
                {
                    if (o["$ref"] != null) { if (!refs.TryGetValue((string)o["$ref"], out var target)) throw new InvalidDataException("Broken project reference."); return Clean(target, depth + 1); }
                    return new JObject(o.Properties().Where(p => !p.Name.StartsWith("$", StringComparison.Ordinal)).OrderBy(p => p.Name, StringComparer.Ordinal).Select(p => new JProperty(p.Name, Clean(p.Value, depth + 1))));
                }
                if (t is JArray a) return new JArray(a.Select(x => Clean(x, depth + 1)));
                if (t.Type == JTokenType.Float || t.Type == JTokenType.Integer) { double d = (double)t; if (double.IsNaN(d) || double.IsInfinity(d)) throw new InvalidDataException("Invalid geometry coordinate."); return new JValue((decimal)Math.Round(d, 6)); }
                return t.DeepClone();
            }
            // Keeps only the named properties, in sorted order, after following one $ref on the
            // source; a missing property becomes null.
            JObject P(JToken source, string names)
            {
                if (source?["$ref"] != null) source = refs[(string)source["$ref"]];
                return new JObject(names.Split(' ').OrderBy(n => n, StringComparer.Ordinal).Select(n => new JProperty(n, Clean(source?[n]))));
            }
            // Missing lists count as empty. Items need non-blank, distinct Ids and are sorted by
            // Id, so reordering items in the file leaves the hash unchanged.
            JArray List(JToken source, string names)
            {
                var items = source as JArray ?? source?["$values"] as JArray ?? new JArray();
                var list = items.Select(v => P(v, names)).ToList();
                if (list.Any(v => string.IsNullOrWhiteSpace((string)v["Id"])) || list.Select(v => (string)v["Id"]).Distinct().Count() != list.Count) throw new InvalidDataException("Geometry contains missing or duplicate instance IDs.");
                return new JArray(list.OrderBy(v => (string)v["Id"], StringComparer.Ordinal));
            }
            var markers = Markers(markerJson, Number(sheet, "Width"), Number(sheet, "Height"));
            var data = sheet["FormboardData"];
            // An absent Scale passes; a present one must be within 1e-6 of 1.
            if (data["Scale"] != null && Math.Abs((double)data["Scale"] - 1.0) > .000001) throw new InvalidDataException("AR updates require a 1:1 formboard scale.");
            var nodes = List(data["Nodes"], "Id Position Rotation AutoRotate IsFlippedHorizontally ImageScale SelectedViewType");
            if (nodes.Count == 0) throw new InvalidDataException("The formboard has no placed connectors.");
            foreach (var n in nodes) if (!(n["Position"] is JObject)) throw new InvalidDataException("A connector position is missing.");
            // Checks the raw wire list: each wire needs at least two RoutePoints.
            foreach (var w in data["Wires"] as JArray ?? data["Wires"]?["$values"] as JArray ?? new JArray()) { var r = w["RoutePoints"] as JArray; if (r == null || r.Count < 2) throw new InvalidDataException("Save the printed formboard project with its sampled wire routes before exporting for AR."); }
            // Only these fields feed the hash; other project properties can change without
            // breaking the baseline.
            var payload = new JObject { ["Sheet"] = P(sheet, "Id Width Height"), ["Grid"] = P(markers, "Dictionary SheetWidthPts SheetHeightPts GridSpacingPts MarkerSizePts Cols Rows IdModulo"), ["Settings"] = P(data, "Scale StubOutLength"), ["Nodes"] = nodes, ["Wires"] = List(data["Wires"], "Id RoutePoints Waypoints IsSpline SegmentSplines SegmentLengthConstraints CalculatedLength"), ["Branches"] = List(data["BranchNodes"], "Id Position Diameter"), ["Splices"] = List(data["Splices"], "Id Position Rotation") };
            // Formatting.None gives compact output, so indentation cannot alter the hash.
            return Hash(payload.ToString(Formatting.None));
        }
        static JObject ParseObject(string text)
        {
            if (string.IsNullOrWhiteSpace(text) || text.Length > MaxBytes) throw new InvalidDataException("Missing or oversized AR data.");
            // DateParseHandling.None keeps date-like strings as written, so they hash unchanged.
            // Duplicate property names are rejected rather than silently overwritten.
            using var reader = new JsonTextReader(new StringReader(text)) { MaxDepth = 128, DateParseHandling = DateParseHandling.None };
            return JObject.Load(reader, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
        }
        static double Number(JObject value, string key)
        {
            // Requires a JSON number; a numeric string is rejected.
            if (value[key] == null || (value[key].Type != JTokenType.Float && value[key].Type != JTokenType.Integer)) throw new InvalidDataException("Missing numeric geometry: " + key);
            double d = (double)value[key]; if (double.IsNaN(d) || double.IsInfinity(d)) throw new InvalidDataException("Invalid geometry: " + key); return d;
        }
    }
}
