/*
 * Turns a branch label's stored JSON content rows into display lines by replacing brace tokens
 * with data about the wire the label sits on. LabelRow carries one row to and from JSON and keeps
 * any properties it does not model through its Source object. Rows and SetRows read and write a
 * BranchLabel's ContentElements, and SetRows clears RenderedLines. Refresh walks every label,
 * calls Context to gather wire, connector and bundle values, then calls ResolvedLines to build the
 * ResolvedLabelLine entries it stores in RenderedLines. When a label is not live, its text rows
 * take their text from the frozen Name instead of being resolved again.
 */
using System.Globalization;
using Newtonsoft.Json.Linq;
using IxdeLor.Models;

namespace IxdeLor.Services;

/// <summary>
/// One content row of a label: either a text template or a QR code or barcode whose template
/// resolves to the data that gets encoded.
/// </summary>
public sealed class LabelRow
{
    public const string Text = "text";
    public const string QrCode = "qrCode";
    public const string Barcode = "barcode";

    public Guid Id { get; set; } = Guid.NewGuid();
    public string Kind { get; set; } = Text;
    public string Template { get; set; } = "";
    public double? FontSize { get; set; }
    public string? FontWeight { get; set; }
    public string? TextColor { get; set; }
    public string Alignment { get; set; } = "center";
    public double CodeSize { get; set; } = 28;
    /// <summary>
    /// The JSON object the row was read from; ToJson starts from a clone of it, so properties this
    /// class does not model survive a save.
    /// </summary>
    public JObject? Source { get; set; }

    /// <summary>
    /// Any Kind other than Text counts as a code row, including values that FromJson would not
    /// produce.
    /// </summary>
    public bool IsCode => Kind != Text;

    public static string KindName(string kind) => kind switch
    {
        QrCode => "QR code",
        Barcode => "Barcode (Code 128)",
        _ => "Text"
    };

    public JObject ToJson()
    {
        // The deep clone leaves Source untouched, and Source is still the element inside the
        // label's ContentElements.
        JObject o = Source != null ? (JObject)Source.DeepClone() : new JObject();
        // The Id is written in lowercase; FromJson accepts any case because Guid.TryParse does.
        o["Id"] = Id.ToString().ToLowerInvariant();
        o["Kind"] = Kind;
        o["Template"] = Template;
        o["Alignment"] = Alignment;
        o["CodeSize"] = CodeSize;
        // Optional values are removed rather than written as null, so clearing FontSize also drops
        // any FontSize carried over from Source.
        Set(o, "FontSize", FontSize.HasValue ? new JValue(FontSize.Value) : null);
        Set(o, "FontWeight", FontWeight != null ? new JValue(FontWeight) : null);
        Set(o, "TextColor", TextColor != null ? new JValue(TextColor) : null);
        return o;
    }

    private static void Set(JObject o, string key, JToken? value)
    {
        if (value == null)
        {
            o.Remove(key);
        }
        else
        {
            o[key] = value;
        }
    }

    /// <summary>
    /// Returns null for anything that is not an object with a string Template, and Rows skips those
    /// entries. An unknown Kind becomes Text, and a non-numeric FontSize or CodeSize is ignored,
    /// with CodeSize falling back to 28. An unparsable Id keeps the new Guid from the initializer.
    /// </summary>
    public static LabelRow? FromJson(JToken? token)
    {
        if (token is not JObject j || j["Template"]?.Type != JTokenType.String)
        {
            return null;
        }

        var row = new LabelRow
        {
            Kind = (string?)j["Kind"] switch
            {
                QrCode => QrCode,
                Barcode => Barcode,
                _ => Text
            },
            Template = (string?)j["Template"] ?? "",
            FontSize = Number(j["FontSize"]),
            FontWeight = j["FontWeight"]?.Type == JTokenType.String ? (string?)j["FontWeight"] : null,
            TextColor = j["TextColor"]?.Type == JTokenType.String ? (string?)j["TextColor"] : null,
            Alignment = (string?)j["Alignment"] ?? "center",
            CodeSize = Number(j["CodeSize"]) ?? 28,
            Source = j
        };
        if (Guid.TryParse((string?)j["Id"], out Guid id))
        {
            row.Id = id;
        }

        return row;
    }

    /// <summary>
    /// Only JSON Integer and Float tokens count, so a numeric string such as "12" gives null.
    /// </summary>
    private static double? Number(JToken? t) =>
        t != null && (t.Type == JTokenType.Float || t.Type == JTokenType.Integer)
            ? (double)t
            : null;
}

/// <summary>
/// A render-ready line holds a row's formatting plus its resolved text; one text row can produce
/// several of these when its text is split on '|'.
/// </summary>
public sealed class ResolvedLabelLine
{
    public string Kind { get; init; } = LabelRow.Text;
    public string Text { get; init; } = "";
    public double? FontSize { get; init; }
    public string? FontWeight { get; init; }
    public string? TextColor { get; init; }
    public string Alignment { get; init; } = "center";
    public double CodeSize { get; init; } = 28;
    public bool IsCode => Kind != LabelRow.Text;
}

/// <summary>
/// Holds the values substituted for the tokens. Every string starts empty, so a token with no data
/// resolves to nothing.
/// </summary>
public sealed class LabelTokenContext
{
    /// <summary>
    /// Fixed example values for previewing templates. Each read returns a new instance, with Date
    /// formatted as the current culture's short date.
    /// </summary>
    public static LabelTokenContext Sample => new()
    {
        Destination = "J3",
        From = "J1",
        To = "J3",
        FromPin = "2",
        ToPin = "6",
        WireId = "W001",
        WireIds = { "W001", "W002" },
        WireCount = 2,
        Function = "IGN SW",
        Gauge = "18 AWG",
        Color = "Red/Blue",
        Length = "24.00\"",
        PartNumber = "6189-0099",
        Manufacturer = "SUMITOMO",
        LabelDesignator = "LBL1",
        Project = "Harness",
        Sheet = "Formboard",
        Date = DateTime.Now.ToString("d", CultureInfo.CurrentCulture)
    };

    public string Destination = "";
    public string From = "";
    public string To = "";
    public string FromPin = "";
    public string ToPin = "";
    public string WireId = "";
    public List<string> WireIds = new();
    public int WireCount;
    public string Function = "";
    public string Gauge = "";
    public string Color = "";
    public string Length = "";
    public string PartNumber = "";
    public string Manufacturer = "";
    public string LabelDesignator = "";
    public string Project = "";
    public string Sheet = "";
    public string Date = "";
}

public static class LabelContent
{
    /// <summary>
    /// Entries that FromJson rejects are dropped without notice, so the result can be shorter than
    /// ContentElements.
    /// </summary>
    public static List<LabelRow> Rows(BranchLabel label)
    {
        if (label.ContentElements == null)
        {
            return new List<LabelRow>();
        }

        return label.ContentElements
            .Select(LabelRow.FromJson)
            .Where(r => r != null)
            .Select(r => r!)
            .ToList();
    }

    public static void SetRows(BranchLabel label, IReadOnlyCollection<LabelRow> rows)
    {
        // A null or empty list stores null, so UsesRows reports false and ResolvedLines falls back
        // to Name. RenderedLines is cleared so that output built from the old rows is not kept.
        label.ContentElements = rows == null || rows.Count == 0
            ? null
            : new JArray(rows.Select(r => r.ToJson()));
        label.RenderedLines = null;
    }

    public static bool UsesRows(BranchLabel label) =>
        label.ContentElements is { Count: > 0 };

    /// <summary>
    /// A label whose LiveContent flag is missing counts as live.
    /// </summary>
    public static bool IsLive(BranchLabel label) => label.LiveContent ?? true;

    /// <summary>
    /// Both a newline and '|' separate rows, so "A", a newline, then "B|C" gives three text rows:
    /// A, B and C.
    /// </summary>
    public static List<LabelRow> RowsFromText(string? text) =>
        (text ?? "").Replace("\n", "|").Split('|').Select(t => new LabelRow { Template = t }).ToList();

    /// <summary>
    /// Tokens and their descriptions. Resolve keeps its own value table, so a new token has to be
    /// added to both lists.
    /// </summary>
    public static readonly (string Token, string Description)[] Tokens =
    {
        ("{DEST}", "Where this leg goes (connector, splice or branch)"),
        ("{WIRE}", "Wire number"),
        ("{WIRES}", "All wire numbers in the bundle"),
        ("{COUNT}", "Number of wires in the bundle"),
        ("{FROM}", "Wire start connector"),
        ("{FROM.PIN}", "Wire start pin"),
        ("{TO}", "Wire end connector"),
        ("{TO.PIN}", "Wire end pin"),
        ("{FUNCTION}", "Wire function"),
        ("{GAUGE}", "Wire gauge"),
        ("{COLOR}", "Wire color (with stripe)"),
        ("{LENGTH}", "Wire cut length"),
        ("{PART}", "Destination connector part number"),
        ("{MFR}", "Destination connector manufacturer"),
        ("{LBL}", "This label's designator (LBL#)"),
        ("{PROJECT}", "Project name"),
        ("{SHEET}", "Sheet name"),
        ("{DATE}", "Today's date")
    };

    /// <summary>
    /// Replaces each token without regard to case, in one pass per token and in table order; a null
    /// template gives an empty string. For example, "{wire} to {TO}.{to.pin}" with WireId W001, To
    /// J3 and ToPin 6 gives "W001 to J3.6".
    /// </summary>
    public static string Resolve(string? template, LabelTokenContext c)
    {
        (string Token, string Value)[] values =
        {
            ("{DEST}", c.Destination),
            ("{WIRES}", string.Join(", ", c.WireIds)),
            ("{WIRE}", c.WireId),
            ("{COUNT}", c.WireCount.ToString(CultureInfo.InvariantCulture)),
            ("{FROM.PIN}", c.FromPin),
            ("{TO.PIN}", c.ToPin),
            ("{FROM}", c.From),
            ("{TO}", c.To),
            ("{FUNCTION}", c.Function),
            ("{GAUGE}", c.Gauge),
            ("{COLOR}", c.Color),
            ("{LENGTH}", c.Length),
            ("{PART}", c.PartNumber),
            ("{MFR}", c.Manufacturer),
            ("{LBL}", c.LabelDesignator),
            ("{PROJECT}", c.Project),
            ("{SHEET}", c.Sheet),
            ("{DATE}", c.Date)
        };
        string text = template ?? "";
        foreach ((string token, string value) in values)
        {
            text = text.Replace(token, value, StringComparison.OrdinalIgnoreCase);
        }

        return text;
    }

    /// <summary>
    /// Copies every formatting property from the row. The text is passed in separately because one
    /// row can produce several lines.
    /// </summary>
    private static ResolvedLabelLine Line(LabelRow row, string text) => new()
    {
        Kind = row.Kind,
        Text = text,
        FontSize = row.FontSize,
        FontWeight = row.FontWeight,
        TextColor = row.TextColor,
        Alignment = row.Alignment,
        CodeSize = row.CodeSize
    };

    /// <summary>
    /// Handles three cases. With no valid rows, it shows Name (or else Designator) split on
    /// newlines as plain lines. For a label that is not live and has a Name, code rows are still
    /// resolved but text rows take Name's lines in order. Otherwise every row is resolved, and each
    /// text row is split on '|' into several lines.
    /// </summary>
    public static List<ResolvedLabelLine> ResolvedLines(BranchLabel label, LabelTokenContext context)
    {
        List<LabelRow> rows = Rows(label);
        var lines = new List<ResolvedLabelLine>();
        if (rows.Count == 0)
        {
            // Name takes precedence over Designator, and when both are empty the text falls back
            // to the literal "Label".
            string fallback = !string.IsNullOrEmpty(label.Name) ? label.Name! : label.Designator;
            if (string.IsNullOrEmpty(fallback))
            {
                fallback = "Label";
            }

            lines.AddRange(fallback.Split('\n').Select(t => new ResolvedLabelLine { Text = t }));
            return lines;
        }

        if (!IsLive(label) && !string.IsNullOrEmpty(label.Name))
        {
            // Frozen text is matched to text rows by position: the nth text row gets the nth line
            // of Name, and code rows do not count. Extra text rows get empty text, lines of Name
            // beyond the text rows are dropped, and a '|' inside a frozen line is not split.
            string[] frozen = label.Name.Split('\n');
            int n = 0;
            foreach (LabelRow row in rows)
            {
                if (row.IsCode)
                {
                    lines.Add(Line(row, Resolve(row.Template, context)));
                }
                else
                {
                    lines.Add(Line(row, n < frozen.Length ? frozen[n++] : ""));
                }
            }

            return lines;
        }

        foreach (LabelRow row in rows)
        {
            string resolved = Resolve(row.Template, context);
            if (row.IsCode)
            {
                lines.Add(Line(row, resolved));
            }
            else
            {
                // A '|' in the template or in a substituted value starts a new line with the same
                // formatting; code rows are never split.
                lines.AddRange(resolved.Split('|').Select(piece => Line(row, piece)));
            }
        }

        return lines;
    }

    /// <summary>
    /// Code lines are left out, so QR and barcode data never appear in the plain text.
    /// </summary>
    public static string PlainText(IEnumerable<ResolvedLabelLine> lines) =>
        string.Join("\n", lines.Where(l => !l.IsCode).Select(l => l.Text));

    /// <summary>
    /// Labels without rows have RenderedLines cleared. Each of the others is rebuilt from a context
    /// built for that label alone, so it reflects its own wire.
    /// </summary>
    public static void Refresh(FormboardData? data, string? projectName, string? sheetName)
    {
        if (data?.BranchLabels == null)
        {
            return;
        }

        foreach (BranchLabel label in data.BranchLabels)
        {
            if (!UsesRows(label))
            {
                label.RenderedLines = null;
                continue;
            }

            label.RenderedLines = ResolvedLines(label, Context(label, data, projectName, sheetName));
        }
    }

    /// <summary>
    /// Builds the token values for one label. The wire comes from the label's attachment; failing
    /// that, it is the wire with the nearest segment closer than 40 to the label's position. With
    /// no wire, only the designator, project, sheet and date are filled. The wire's path is split
    /// at the label into a head length and a tail length, and the end nearer the label along the
    /// path supplies DEST, PART and MFR. WIRES lists every wire that shares the label's segment.
    /// </summary>
    public static LabelTokenContext Context(BranchLabel label, FormboardData data,
        string? projectName, string? sheetName)
    {
        var context = new LabelTokenContext
        {
            LabelDesignator = label.Designator ?? "",
            Project = projectName ?? "",
            Sheet = sheetName ?? "",
            Date = DateTime.Now.ToString("d", CultureInfo.CurrentCulture)
        };
        if (data?.Wires == null)
        {
            return context;
        }

        double stub = data.StubOutLength;
        // The attached wire takes precedence; if there is none, or it yields no points, the search
        // below runs instead.
        FormboardWire? wire = BranchLabelAttachment.AttachedWire(label, data.Wires);
        List<Point2D>? points = wire?.GetVisualPoints(stub);
        int segment = -1;
        if (wire == null || points == null)
        {
            // The search starts at 40, so only segments strictly closer than that can win.
            // Recording the winning segment here means the per-wire search further down is
            // skipped.
            double best = 40;
            foreach (FormboardWire w in data.Wires)
            {
                List<Point2D> p = w.GetVisualPoints(stub);
                for (int i = 0; i + 1 < p.Count; i++)
                {
                    double d = DistanceToSegment(label.Position, p[i], p[i + 1]);
                    if (d < best)
                    {
                        best = d;
                        wire = w;
                        points = p;
                        segment = i;
                    }
                }
            }
        }

        if (wire == null || points == null)
        {
            return context;
        }

        // An attached wire has no segment chosen yet, so this picks its segment nearest the label,
        // with no distance limit.
        if (segment < 0)
        {
            double best = double.MaxValue;
            for (int i = 0; i + 1 < points.Count; i++)
            {
                double d = DistanceToSegment(label.Position, points[i], points[i + 1]);
                if (d < best)
                {
                    best = d;
                    segment = i;
                }
            }
        }

        context.WireId = wire.WireId ?? "";
        context.From = EndName(wire.StartNode, wire.StartSplice);
        context.To = EndName(wire.EndNode, wire.EndSplice);
        // A connector pin number takes precedence over a splice pin; if both are missing, the pin
        // is empty.
        context.FromPin = wire.StartPin?.Number ?? wire.StartSplicePin ?? "";
        context.ToPin = wire.EndPin?.Number ?? wire.EndSplicePin ?? "";
        context.Function = wire.WireFunction ?? "";
        context.Gauge = wire.Gauge ?? "";
        // The stripe is appended after a slash, so Red with a Blue stripe gives "Red/Blue";
        // without a stripe, only the base color is used.
        context.Color = string.IsNullOrEmpty(wire.StripeColor)
            ? wire.Color ?? ""
            : wire.Color + "/" + wire.StripeColor;
        // LENGTH stays empty when LengthService returns no length.
        double? length = LengthService.WireLengthPoints(wire);
        if (length.HasValue)
        {
            context.Length = LengthService.FormatPoints(length.Value, data.LengthUnit);
        }

        // head is the path length from the first point to the label, and tail is the length from
        // the label to the last point. On the chosen segment, the label's distance from the
        // segment start is capped at the segment length and split between the two. Example:
        // segments of 50, 30 and 20, with the label 10 along the middle one, give head 60 and tail
        // 40.
        double head = 0;
        double tail = 0;
        if (segment >= 0 && points.Count > 1)
        {
            for (int i = 0; i + 1 < points.Count; i++)
            {
                double d = points[i].DistanceTo(points[i + 1]);
                if (i < segment)
                {
                    head += d;
                }
                else if (i > segment)
                {
                    tail += d;
                }
                else
                {
                    double part = Math.Min(d, points[i].DistanceTo(label.Position));
                    head += part;
                    tail += d - part;
                }
            }
        }

        // With head 60 and tail 40, reversed is true and DEST becomes the To end, the end nearer
        // the label. A tie also picks the To end.
        bool reversed = tail <= head;
        FormboardNode? far = reversed ? wire.EndNode : wire.StartNode;
        string destination = reversed ? context.To : context.From;
        // If the chosen end has no name, the other end and its node are used instead.
        if (string.IsNullOrEmpty(destination))
        {
            far = reversed ? wire.StartNode : wire.EndNode;
            destination = reversed ? context.From : context.To;
        }

        context.Destination = destination;
        // The splice check uses the end chosen by reversed, even when the destination swapped
        // above. PART and MFR are filled only when the node is set and that end is not a splice.
        bool intoSplice = reversed ? wire.EndSplice != null : wire.StartSplice != null;
        if (far != null && !intoSplice)
        {
            context.PartNumber = far.EffectivePartNumber ?? "";
            context.Manufacturer = far.Connector?.Manufacturer ?? "";
        }

        // The bundle holds every wire that has a segment whose endpoints each lie within 5 of the
        // chosen segment's endpoints, in either direction. The break means each wire is counted at
        // most once, and wires with an empty WireId are skipped.
        var bundle = new List<string>();
        if (segment >= 0 && segment + 1 < points.Count)
        {
            Point2D sa = points[segment];
            Point2D sb = points[segment + 1];
            foreach (FormboardWire w in data.Wires)
            {
                // The chosen wire's points are reused instead of being computed again.
                List<Point2D> p = ReferenceEquals(w, wire) ? points : w.GetVisualPoints(stub);
                for (int i = 0; i + 1 < p.Count; i++)
                {
                    if ((Near(p[i], sa) && Near(p[i + 1], sb)) ||
                        (Near(p[i], sb) && Near(p[i + 1], sa)))
                    {
                        if (!string.IsNullOrEmpty(w.WireId))
                        {
                            bundle.Add(w.WireId);
                        }

                        break;
                    }
                }
            }

            static bool Near(Point2D a, Point2D b) => a.DistanceTo(b) < 5;
        }

        // When no segment matched, the wire's own id is used, so WIRES is not empty while WIRE is
        // set.
        if (bundle.Count == 0 && !string.IsNullOrEmpty(context.WireId))
        {
            bundle.Add(context.WireId);
        }

        // Ids are sorted in natural order, so W2 comes before W10. COUNT is at least 1 even when
        // no id was found.
        context.WireIds = bundle.OrderBy(id => id, NaturalComparer.Instance).ToList();
        context.WireCount = Math.Max(bundle.Count, 1);
        return context;
    }

    /// <summary>
    /// A splice designator takes precedence over the node designator.
    /// </summary>
    private static string EndName(FormboardNode? node, FormboardSplice? splice) =>
        !string.IsNullOrEmpty(splice?.Designator) ? splice.Designator : node?.Designator ?? "";

    /// <summary>
    /// Projects p onto segment ab and clamps the parameter to the range 0 to 1, so the closest
    /// point stays on the segment; a segment whose squared length is 0.001 or less is treated as
    /// point a. Example: p at (5,3) with a at (0,0) and b at (10,0) gives t 0.5 and a distance of
    /// 3.
    /// </summary>
    private static double DistanceToSegment(Point2D p, Point2D a, Point2D b)
    {
        double dx = b.X - a.X;
        double dy = b.Y - a.Y;
        double length = dx * dx + dy * dy;
        double t = length > 0.001 ? Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / length, 0, 1) : 0;
        double cx = a.X + dx * t;
        double cy = a.Y + dy * t;
        return Math.Sqrt((p.X - cx) * (p.X - cx) + (p.Y - cy) * (p.Y - cy));
    }

    /// <summary>
    /// Compares runs of digits by their numeric value and all other characters without regard to
    /// case.
    /// </summary>
    private sealed class NaturalComparer : IComparer<string>
    {
        public static readonly NaturalComparer Instance = new();

        public int Compare(string? x, string? y)
        {
            x ??= "";
            y ??= "";
            int i = 0, j = 0;
            while (i < x.Length && j < y.Length)
            {
                if (char.IsDigit(x[i]) && char.IsDigit(y[j]))
                {
                    int a = i;
                    int b = j;
                    while (i < x.Length && char.IsDigit(x[i]))
                    {
                        i++;
                    }

                    while (j < y.Length && char.IsDigit(y[j]))
                    {
                        j++;
                    }

                    // Leading zeros are dropped, so the shorter remaining run is the smaller
                    // number, and runs of equal length compare digit by digit. "007" and "7"
                    // compare as equal, and the scan continues after them.
                    string xa = x[a..i].TrimStart('0');
                    string yb = y[b..j].TrimStart('0');
                    if (xa.Length != yb.Length)
                    {
                        return xa.Length.CompareTo(yb.Length);
                    }

                    int n = string.CompareOrdinal(xa, yb);
                    if (n != 0)
                    {
                        return n;
                    }

                    continue;
                }

                int c = char.ToUpperInvariant(x[i]).CompareTo(char.ToUpperInvariant(y[j]));
                if (c != 0)
                {
                    return c;
                }

                i++;
                j++;
            }

            // When one string is a prefix of the other, the one with fewer characters left sorts
            // first.
            return (x.Length - i).CompareTo(y.Length - j);
        }
    }
}
