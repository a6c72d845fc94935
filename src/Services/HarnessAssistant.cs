using System.IO;
using IxdeLor.Models;
using UglyToad.PdfPig;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;

namespace IxdeLor.Services;

/// <summary>One reviewed pin row, with the source reference and transcript line it came from.</summary>
public sealed record HarnessExtractedPin(string Pin, string Signal, string Source, int Line);

/// <summary>The text read from a local document page.</summary>
public sealed record HarnessAssistantReading(string Source, string Text);

/// <summary>
/// Turns a local pin table (PDF page or pasted CSV/TSV) into connector pins. Everything runs on
/// this PC; nothing is sent anywhere.
/// </summary>
public static class HarnessAssistant
{
    /// <summary>
    /// Reads one page of a PDF, or one picture (a page of a multi-page TIFF), as text, one table
    /// row a line, with cells separated by tabs where the words stand apart.
    /// </summary>
    public static Task<HarnessAssistantReading> ReadLocalAsync(string path, int page) =>
        !Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase) ? ReadImageAsync(path, page) : Task.Run(() =>
    {
        using var document = PdfDocument.Open(path);
        if (page < 1 || page > document.NumberOfPages)
            throw new InvalidOperationException($"Choose a page from 1 to {document.NumberOfPages}.");
        // PDF y grows upward, so rows are read from the largest y down.
        var words = document.GetPage(page).GetWords().Where(w => !string.IsNullOrWhiteSpace(w.Text))
            .OrderByDescending(w => w.BoundingBox.Bottom)
            .Select(w => new PlacedWord(w.Text, w.BoundingBox.Left, w.BoundingBox.Right, w.BoundingBox.Width, w.BoundingBox.Bottom, w.BoundingBox.Height));
        return new HarnessAssistantReading($"{Path.GetFileName(path)} p.{page}", Transcript(words));
    });

    /// <summary>Reads a picture with Windows' own text recognizer (Windows.Media.Ocr) in the languages of the user's profile.</summary>
    private static async Task<HarnessAssistantReading> ReadImageAsync(string path, int page)
    {
        var file = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(path));
        using var stream = await file.OpenAsync(FileAccessMode.Read);
        var decoder = await BitmapDecoder.CreateAsync(stream);
        if (page < 1 || page > decoder.FrameCount)
            throw new InvalidOperationException($"Choose a page from 1 to {decoder.FrameCount}.");
        var frame = await decoder.GetFrameAsync((uint)(page - 1));
        using var bitmap = await frame.GetSoftwareBitmapAsync();
        var engine = OcrEngine.TryCreateFromUserProfileLanguages()
            ?? throw new InvalidOperationException("Windows has no text recognition language installed. Add a language with its optical character recognition feature, or transcribe the pin table into the text box.");
        var result = await engine.RecognizeAsync(bitmap);
        // Image y grows downward, so rows are read from the smallest y down.
        var words = result.Lines.SelectMany(l => l.Words).Where(w => !string.IsNullOrWhiteSpace(w.Text))
            .Select(w => new PlacedWord(w.Text, w.BoundingRect.X, w.BoundingRect.X + w.BoundingRect.Width, w.BoundingRect.Width, w.BoundingRect.Y + w.BoundingRect.Height, w.BoundingRect.Height))
            .OrderBy(w => w.Bottom);
        return new HarnessAssistantReading(decoder.FrameCount > 1 ? $"{Path.GetFileName(path)} p.{page}" : Path.GetFileName(path), Transcript(words));
    }

    /// <summary>A word read off a page, with its box in page units.</summary>
    private readonly record struct PlacedWord(string Text, double Left, double Right, double Width, double Bottom, double Height);

    /// <summary>The words, given in reading order of their rows, as tab-separated rows.</summary>
    private static string Transcript(IEnumerable<PlacedWord> words)
    {
        var lines = new List<List<PlacedWord>>();
        // Words whose baselines lie within half a word height belong to one row.
        foreach (var word in words)
        {
            var row = lines.LastOrDefault();
            if (row != null && Math.Abs(row[0].Bottom - word.Bottom) <= Math.Max(1, row[0].Height / 2)) row.Add(word);
            else lines.Add(new() { word });
        }
        var text = new System.Text.StringBuilder();
        foreach (var row in lines)
        {
            var ordered = row.OrderBy(w => w.Left).ToList();
            for (int i = 0; i < ordered.Count; i++)
            {
                if (i > 0)
                {
                    // A gap wider than two average characters starts a new cell.
                    var previous = ordered[i - 1];
                    var charWidth = previous.Width / Math.Max(1, previous.Text.Length);
                    text.Append(ordered[i].Left - previous.Right > 2 * charWidth ? '\t' : ' ');
                }
                text.Append(ordered[i].Text);
            }
            text.AppendLine();
        }
        return text.ToString();
    }

    /// <summary>
    /// Reads the transcript as a table whose header row names a Pin and a Signal column. Cells are
    /// split on tabs, else commas, else semicolons. Rows without a pin are skipped; Line is the
    /// 1-based transcript line.
    /// </summary>
    public static List<HarnessExtractedPin> Parse(string text, string source)
    {
        var lines = (text ?? "").Replace("\r\n", "\n").Split('\n');
        int pinColumn = -1, signalColumn = -1;
        var pins = new List<HarnessExtractedPin>();
        for (int i = 0; i < lines.Length; i++)
        {
            if (string.IsNullOrWhiteSpace(lines[i])) continue;
            var cells = Cells(lines[i]);
            if (pinColumn < 0)
            {
                pinColumn = Array.FindIndex(cells, c => c.Equals("Pin", StringComparison.OrdinalIgnoreCase));
                signalColumn = Array.FindIndex(cells, c => c.Equals("Signal", StringComparison.OrdinalIgnoreCase));
                if (pinColumn < 0 || signalColumn < 0) pinColumn = signalColumn = -1;
                continue;
            }
            var pin = pinColumn < cells.Length ? cells[pinColumn] : "";
            if (pin.Length == 0) continue;
            pins.Add(new HarnessExtractedPin(pin, signalColumn < cells.Length ? cells[signalColumn] : "", source?.Trim() ?? "", i + 1));
        }
        if (pinColumn < 0) throw new InvalidOperationException("Add a header row with Pin and Signal columns.");
        return pins;
    }

    private static string[] Cells(string line)
    {
        char separator = line.Contains('\t') ? '\t' : line.Contains(',') ? ',' : ';';
        return line.Split(separator).Select(c => c.Trim().Trim('"').Trim()).ToArray();
    }

    /// <summary>
    /// Adds a connector with the reviewed pins to the project and places one instance of it on the
    /// active sheet, under a free J designator.
    /// </summary>
    public static void Insert(HarnessSnapshot snapshot, IReadOnlyList<HarnessExtractedPin> pins, string partNumber)
    {
        if (pins.Count == 0) throw new InvalidOperationException("Extract and review the pin rows first.");
        if (string.IsNullOrWhiteSpace(partNumber)) throw new InvalidOperationException("Enter the connector's part number.");
        var sheet = HarnessOperations.Active(snapshot);
        var sources = string.Join("; ", pins.Select(p => p.Source).Where(s => s.Length > 0).Distinct());
        var connector = new Connector
        {
            PartNumber = partNumber.Trim(),
            Positions = pins.Count.ToString(),
            Description = sources.Length > 0 ? "Pin table from " + sources : "Pin table",
            PinConfiguration = pins.Select(p => new ConnectorPin { Number = p.Pin, Name = p.Signal, Description = $"{p.Source} line {p.Line}".Trim() }).ToList(),
        };
        snapshot.Project.Connectors.Add(connector);
        if (sheet.SchematicData is { } schematic)
        {
            var names = schematic.Symbols.Select(s => s.Designator).Concat(schematic.Splices.Select(s => s.Name));
            schematic.Symbols.Add(new SymbolInstance
            {
                Type = SymbolType.Connector,
                ConnectorId = connector.Id,
                Designator = WireIdentityPolicy.Unique(NextDesignator(names), names),
                Value = connector.PartNumber,
                Position = new Point2D(100, 100),
                Pins = pins.Select(p => new PinInstance { Number = p.Pin, Name = p.Signal }).ToList(),
            });
        }
        else if (sheet.FormboardData is { } board)
        {
            var names = board.Nodes.Select(n => n.Designator).Concat(board.Splices.Select(s => s.Designator)).Concat(board.LooseEnds.Select(l => l.Designator));
            board.Nodes.Add(new FormboardNode
            {
                Connector = HarnessSnapshot.Copy(connector),
                Designator = WireIdentityPolicy.Unique(NextDesignator(names), names),
                Position = new Point2D(100, 100),
            });
        }
        else throw new InvalidOperationException("The selected sheet has no drawing data.");
    }

    /// <summary>The first J number above every J designator in use, for example J3 after J1 and J2.</summary>
    private static string NextDesignator(IEnumerable<string> names)
    {
        int highest = 0;
        foreach (var name in names)
            if (name != null && name.Length > 1 && (name[0] == 'J' || name[0] == 'j') && int.TryParse(name[1..], out var n)) highest = Math.Max(highest, n);
        return "J" + (highest + 1);
    }
}
