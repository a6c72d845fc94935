using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using IxdeLor.Models;

namespace IxdeLor.Services;

/// <summary>
/// The "house" style for new notes, stored as JSON in AppStorage.Root. It can be captured from
/// a note and painted onto others.
/// </summary>
public class NoteStyleDefaults
{
    /// <summary>
    /// Enums are written by name, so the border style appears as text in the file.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private static NoteStyleDefaults? _current;
    public static string DefaultPath => Path.Combine(AppStorage.Root, "note_defaults.json");

    /// <summary>Loaded once per session; falls back to the built-in defaults when the file is absent or unreadable.</summary>
    public static NoteStyleDefaults Current
    {
        // Read from disk only on first access. Assigning replaces the cached value but does not
        // save it.
        get => _current ??= Load(DefaultPath);
        set => _current = value;
    }

    public static NoteStyleDefaults Load(string path)
    {
        try
        {
            // Any read or parse failure, or a JSON null, yields the built-in look. A file missing
            // some properties keeps the built-in values for those.
            if (File.Exists(path))
                return JsonSerializer.Deserialize<NoteStyleDefaults>(File.ReadAllText(path), Json) ?? new NoteStyleDefaults();
        }
        catch (Exception)
        {
        }
        return new NoteStyleDefaults();
    }

    public void Save(string path)
    {
        // Creates the folder first, so saving works before it exists.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, Json));
    }

    /// <summary>A copy, so the panel can edit without mutating the live <c>Current</c> until OK.</summary>
    public NoteStyleDefaults Clone() => (NoteStyleDefaults)MemberwiseClone();

    /// <summary>Capture a note's look into a defaults record.</summary>
    public static NoteStyleDefaults From(FormboardNote note) => new()
    {
        BackgroundColor = note.BackgroundColor,
        BorderColor = note.BorderColor,
        BorderWidth = note.BorderWidth,
        BorderStyle = note.BorderStyle,
        TextColor = note.TextColor,
        FontSize = note.FontSize,
        CornerRadius = note.CornerRadius,
    };

    /// <summary>Paint a note with this look. Label formatting is left alone.</summary>
    public void ApplyTo(FormboardNote note)
    {
        note.BackgroundColor = BackgroundColor;
        note.BorderColor = BorderColor;
        note.BorderWidth = BorderWidth;
        note.BorderStyle = BorderStyle;
        note.TextColor = TextColor;
        note.FontSize = FontSize;
        note.CornerRadius = CornerRadius;
    }

    // Built-in look used until a style has been captured.
    public string BackgroundColor { get; set; } = "#FFFFCC";
    public string BorderColor { get; set; } = "#E6D85C";
    public double BorderWidth { get; set; } = 1;
    public NoteBorderStyle BorderStyle { get; set; } = NoteBorderStyle.Solid;
    public string TextColor { get; set; } = "#000000";
    public double FontSize { get; set; } = 14;
    public double CornerRadius { get; set; } = 4;

    // The note dialog's names for the colours; the stored names above are what the file holds.
    [JsonIgnore] public string BackgroundHex { get => BackgroundColor; set => BackgroundColor = value; }
    [JsonIgnore] public string BorderHex { get => BorderColor; set => BorderColor = value; }
    [JsonIgnore] public string TextHex { get => TextColor; set => TextColor = value; }
}
