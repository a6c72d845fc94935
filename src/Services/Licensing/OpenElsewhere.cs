using System.Text.Json;

namespace IxdeLor.Services.Licensing;

/// <summary>
/// Another machine that has a project open: the signed-in account behind it, which computer,
/// and since when. The machine name is held as a <b>distinct displayable entry</b>; it is never
/// folded into the sign-in email to name the account.
/// </summary>
public sealed record OpenElsewhere(
    string MachineName,
    string Email,
    string FileName,
    string Platform,
    DateTime OpenedAtUtc)
{
    /// <summary>A machine may hold the file open in several tabs; one row is enough.</summary>
    public string Key => $"{MachineName}\n{Email}";

    public string Describe(DateTime nowLocal)
    {
        var local = OpenedAtUtc.ToLocalTime();
        // On the same calendar day only the short time is shown; on any other day the short date
        // and time are shown, both in the current culture.
        var opened = local.Date == nowLocal.Date ? local.ToString("t") : local.ToString("g");
        // An empty email leaves just the machine name, so no empty parentheses appear.
        return $"{(Email.Length > 0 ? $"{MachineName} ({Email})" : MachineName)} since {opened}";
    }

    /// <summary>
    /// Parse a <c>projectPresence</c> response. The server caps the list, but parse defensively
    /// anyway; a malformed entry is skipped rather than failing the whole call.
    /// </summary>
    public static IReadOnlyList<OpenElsewhere> Parse(string json)
    {
        var result = new List<OpenElsewhere>();
        // Null or empty input gives an empty list rather than an exception.
        if (string.IsNullOrEmpty(json)) return result;
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Any other top-level shape gives an empty list. The expected shape is a root object
            // with a "result" object that holds an "others" array.
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("result", out var root)
                || root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("others", out var others)
                || others.ValueKind != JsonValueKind.Array)
                return result;
            foreach (var o in others.EnumerateArray())
            {
                if (o.ValueKind != JsonValueKind.Object) continue;
                var name = Text(o, "machineName", 80);
                // An entry with no usable machine name can't be shown, so it is skipped.
                if (name.Length == 0) continue;
                // An unguarded conversion throws for what a response can carry
                // (NaN/Infinity, values out of range); a network response must not make this throw.
                var ms = o.TryGetProperty("openedAtMs", out var mNode)
                         && mNode.ValueKind == JsonValueKind.Number
                         && mNode.TryGetDouble(out var m) && m >= 0 && m < 253402300800000.0
                    ? (long)m : 0;
                // A missing, non-numeric or out-of-bounds timestamp becomes 0, the Unix epoch,
                // instead of dropping the entry.
                result.Add(new OpenElsewhere(name,
                    Text(o, "email", 254), Text(o, "fileName", 200), Text(o, "platform", 20),
                    // The bound above already keeps the value in range; the clamp is a local guard.
                    DateTimeOffset.FromUnixTimeMilliseconds(Math.Clamp(ms, 0, 253402300799999L))
                        .UtcDateTime));
                // At most 10 entries are kept, whatever the server sends.
                if (result.Count == 10) break;
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            // A failure while parsing returns an empty list, dropping entries already read.
            result.Clear();
        }
        return result;
    }

    static string Text(JsonElement parent, string name, int max)
    {
        if (!parent.TryGetProperty(name, out var n) || n.ValueKind != JsonValueKind.String) return "";
        // Control characters and Unicode line and paragraph separators become spaces, so no value
        // can split a row of the prompt. The result is then trimmed and cut to max, e.g. a
        // 300-char email keeps its first 254.
        var s = new string(n.GetString()!.Select(c =>
            char.IsControl(c) || c == '\u2028' || c == '\u2029' ? ' ' : c).ToArray()).Trim();
        return s.Length <= max ? s : s[..max];
    }

    /// <summary>
    /// The open-conflict prompt body.
    /// </summary>
    public static string OpenPrompt(string fileName, IReadOnlyList<OpenElsewhere> others, DateTime nowLocal)
        => $"'{fileName}' is already open on:\n\n"
           + string.Join("\n", others.Select(o => "    " + o.Describe(nowLocal)))
           + "\n\nIf both of you save, the later save replaces the earlier one.\n\nYes — open it anyway\nNo — open a separate copy (saved under a new name)\nCancel — don't open it";
}
