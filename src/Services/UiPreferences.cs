namespace IxdeLor.Services;

using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

/// <summary>
/// Small remembered interface choices (an expander left open, a start-up window switched off),
/// kept by key in ui_preferences.json under AppStorage.Root.
/// </summary>
public static class UiPreferences
{
    private static readonly string _path = Path.Combine(AppStorage.Root, "ui_preferences.json");
    private static Dictionary<string, bool>? _values;

    private static Dictionary<string, bool> Values => _values ??= Load(_path);

    public static bool GetBool(string key, bool defaultValue)
        => Values.TryGetValue(key, out var value) ? value : defaultValue;

    /// <summary>Stores the value and writes the file; a failed write keeps the value for this session.</summary>
    public static void SetBool(string key, bool value)
    {
        Values[key] = value;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            AtomicFile.WriteAllText(_path, JsonSerializer.Serialize(Values));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static Dictionary<string, bool> Load(string path)
    {
        try
        {
            if (File.Exists(path) && JsonSerializer.Deserialize<Dictionary<string, bool>>(File.ReadAllText(path)) is { } stored)
                return stored;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        return new Dictionary<string, bool>();
    }
}
