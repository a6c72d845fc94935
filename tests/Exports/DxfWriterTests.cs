using IxdeLor.Models;
using IxdeLor.Services;
using Xunit;

namespace IxdeLor.Tests.Exports;

public class DxfWriterTests
{
    /// <summary>The file as (group code, value) pairs.</summary>
    private static List<(int Code, string Value)> Pairs(string dxf)
    {
        var lines = dxf.Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
        return Enumerable.Range(0, lines.Length / 2)
            .Select(i => (int.Parse(lines[2 * i].Trim()), lines[2 * i + 1])).ToList();
    }

    /// <summary>Each entity of the ENTITIES section with its group pairs.</summary>
    private static List<(string Type, List<(int Code, string Value)> Groups)> Entities(string dxf)
    {
        var pairs = Pairs(dxf);
        int start = pairs.FindIndex(p => p == (2, "ENTITIES")) + 1;
        var result = new List<(string, List<(int, string)>)>();
        for (int i = start; pairs[i] != (0, "ENDSEC"); i++)
        {
            if (pairs[i].Code == 0) result.Add((pairs[i].Value, new()));
            else result[^1].Item2.Add(pairs[i]);
        }
        return result;
    }

    private static double Num(List<(int Code, string Value)> groups, int code, int nth = 0) =>
        double.Parse(groups.Where(g => g.Code == code).ElementAt(nth).Value, System.Globalization.CultureInfo.InvariantCulture);

    [Fact]
    public void EntitiesComeBackInMillimetresWithTheSheetTheRightWayUp()
    {
        // 72 points to the inch: one point is 25.4/72 mm.
        var dxf = new DxfWriter("AC1015", 25.4 / 72.0);
        dxf.AddLayer("WIRES", 1);
        dxf.AddLayer("SPLICES", 5);
        dxf.Line("WIRES", new Point2D(0, 0), new Point2D(72, 144));
        dxf.Polyline("WIRES", new List<Point2D> { new(0, 0), new(72, 0), new(72, 72) }, closed: true);
        dxf.Circle("SPLICES", new Point2D(144, 72), 36);
        dxf.Text("TEXT", new Point2D(72, 72), 2.5, "J1 – Ø");

        var text = dxf.ToString();
        var entities = Entities(text);
        Assert.Equal(new[] { "LINE", "LWPOLYLINE", "CIRCLE", "TEXT" }, entities.Select(e => e.Type));

        var line = entities[0].Groups;
        Assert.Contains((8, "WIRES"), line);
        Assert.Equal(25.4, Num(line, 11), 6);
        Assert.Equal(-50.8, Num(line, 21), 6);

        var polyline = entities[1].Groups;
        Assert.Equal(3, (int)Num(polyline, 90));
        Assert.Equal(1, (int)Num(polyline, 70));
        Assert.Equal(-25.4, Num(polyline, 20, 2), 6);

        var circle = entities[2].Groups;
        Assert.Contains((8, "SPLICES"), circle);
        Assert.Equal(12.7, Num(circle, 40), 6);

        var label = entities[3].Groups;
        Assert.Contains((1, "J1 \\U+2013 \\U+00D8"), label);
        Assert.Equal(2.5, Num(label, 40), 6);

        var pairs = Pairs(text);
        Assert.Contains((1, "AC1015"), pairs);
        int layer = pairs.IndexOf((2, "SPLICES"));
        Assert.Contains((62, "5"), pairs.Skip(layer).Take(4));
        Assert.Equal((0, "EOF"), pairs[^1]);
    }

    [Fact]
    public void R12PolylinesAreWrittenAsVertices()
    {
        var dxf = new DxfWriter("AC1009", 1);
        dxf.Polyline("WIRES", new List<Point2D> { new(0, 0), new(10, 0), new(10, 10) }, closed: false);

        var entities = Entities(dxf.ToString());
        Assert.Equal(new[] { "POLYLINE", "VERTEX", "VERTEX", "VERTEX", "SEQEND" }, entities.Select(e => e.Type));
        Assert.DoesNotContain(entities.SelectMany(e => e.Groups), g => g.Code == 100);
        Assert.Equal(-10, Num(entities[3].Groups, 20), 6);
    }
}
