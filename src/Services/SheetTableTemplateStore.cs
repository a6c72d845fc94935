/*
 * Keeps named sheet tables as one JSON list in a file under the app storage root, read whole and
 * rewritten whole on each change. Names match without regard to case, so saving replaces any
 * template with the same name.
 */
namespace IxdeLor.Services;

using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using IxdeLor.Models;

/// <summary>
/// Saved paper tables, kept together in one JSON file.
/// </summary>
public static class SheetTableTemplateStore
{
    private static string _path = Path.Combine(AppStorage.Root, "table_templates.json");

    internal static void UsePath(string path)
    {
        _path = path;
    }

    /// <summary>
    /// Read errors are logged and yield an empty list.
    /// </summary>
    public static List<SheetTable> Load()
    {
        try
        {
            return LoadExisting();
        }
        catch (System.Exception ex)
        {
            LogService.Error(nameof(SheetTableTemplateStore), "Could not read table templates", ex);
            return new List<SheetTable>();
        }
    }

    public static void Save(SheetTable table)
    {
        var copy = table.Clone().Normalize();
        // An unreadable or invalid file throws here, so saving never replaces templates it could not read.
        var all = LoadExisting();
        // The replaced entry moves to the end of the list.
        all.RemoveAll(t => string.Equals(t.Name, copy.Name, System.StringComparison.OrdinalIgnoreCase));
        all.Add(copy);
        Write(all);
    }

    public static void Delete(string name)
    {
        // Delete uses the error-swallowing Load. With an unreadable file nothing matches, nothing
        // is removed, and the file is not rewritten.
        var all = Load();
        if (all.RemoveAll(t => string.Equals(t.Name, name, System.StringComparison.OrdinalIgnoreCase)) > 0)
        {
            Write(all);
        }
    }

    private static List<SheetTable> LoadExisting()
    {
        if (!File.Exists(_path))
        {
            return new List<SheetTable>();
        }
        var all = JsonConvert.DeserializeObject<List<SheetTable>>(File.ReadAllText(_path)) ?? new List<SheetTable>();
        // A missing file or a JSON null gives an empty list. Null entries are dropped and every
        // template is normalised.
        return all.Where(t => t != null).Select(t => t.Normalize()).ToList();
    }

    private static void Write(List<SheetTable> tables)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        AtomicFile.WriteAllText(_path, JsonConvert.SerializeObject(tables, Formatting.Indented));
    }
}
