/*
 * Saves and restores one default style for connection tables as a JSON object in the user's local
 * app data, shared across boards. The property set is found by reflection on FormboardData, so
 * serialising and applying both walk the same list. ResetEveryTable pushes the board's defaults
 * onto each existing table while keeping its top-left corner fixed.
 */
namespace IxdeLor.Services;

using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IxdeLor.Models;

/// <summary>
/// The saved default look for connection tables: every property whose name starts with
/// "ConnectionTable" rides along, so new style properties need no serializer change. The defaults
/// live outside every project, in local app data.
/// </summary>
public static class TableStyleDefaults
{
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "IxdeLor", "table-style-default.json");

    /// <summary>
    /// The ConnectionTables collection also starts with the prefix, so it is excluded by name.
    /// DefaultTableScale is added even though it lacks the prefix.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<PropertyInfo> StyleProperties =>
        typeof(FormboardData).GetProperties().Where(p => p.CanRead && p.CanWrite
            && (p.Name.StartsWith("ConnectionTable", StringComparison.Ordinal) || p.Name == nameof(FormboardData.DefaultTableScale))
            && p.Name != nameof(FormboardData.ConnectionTables));

    public static bool HasSaved => File.Exists(FilePath);

    public static string Serialize(FormboardData style)
    {
        var result = new JObject();
        foreach (var property in StyleProperties)
        {
            result[property.Name] = JToken.FromObject(property.GetValue(style));
        }
        return result.ToString(Formatting.Indented);
    }

    public static void Apply(string json, FormboardData target)
    {
        JObject fields;
        // Text that is not a JSON object leaves target unchanged.
        try { fields = JObject.Parse(json); } catch (JsonException) { return; }

        foreach (var property in StyleProperties)
        {
            var token = fields[property.Name];
            if (token == null) continue;
            try
            {
                // A value that fails to convert is skipped on its own, and a null is never
                // written. One bad or absent entry leaves that property at its current value while
                // the rest still apply.
                var value = token.ToObject(property.PropertyType);
                if (value != null) property.SetValue(target, value);
            }
            catch (Exception ex) when (ex is JsonException or FormatException or InvalidCastException or ArgumentException) { }
        }
    }

    public static void Save(FormboardData style)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, Serialize(style));
    }

    public static void ApplyTo(FormboardData target)
    {
        // With no saved file nothing changes, and read errors are ignored.
        try { if (HasSaved) Apply(File.ReadAllText(FilePath), target); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Every table back to the default look, keeping its top-left corner where it was.</summary>
    public static void ResetEveryTable(FormboardData board)
    {
        foreach (var table in board.ConnectionTables)
        {
            var old = ConnectionTableLayout.Measure(board, table);
            // Position is treated as the table's centre, so the corner is the centre minus half
            // the old size. Example: a 100 by 40 table centred at (200, 100) has its corner at
            // (150, 80); if the reset makes it 120 by 60, the new centre is (210, 110).
            var left = table.Position.X - old.Width / 2;
            var top = table.Position.Y - old.Height / 2;

            table.Scale = board.DefaultTableScale;
            table.UseCustomLayout = false;
            table.FontFamily = board.ConnectionTableFont;
            table.ShowPinNumber = board.ConnectionTableShowPinColumn;
            table.ShowDestination = board.ConnectionTableShowDestinationColumn;
            table.ShowWireNumber = board.ConnectionTableShowWireColumn;
            table.ShowWireColor = board.ConnectionTableShowColorColumn;
            table.ShowWireGauge = board.ConnectionTableShowGaugeColumn;
            table.ShowFunction = board.ConnectionTableShowFunctionColumn;
            table.ShowLength = board.ConnectionTableShowLengthColumn;

            var size = ConnectionTableLayout.Measure(board, table);
            var target = new Point2D(left + size.Width / 2, top + size.Height / 2);
            // The owner is the first set id among splice, loose end and connector.
            var belongsTo = table.SpliceId
                ?? table.LooseEndId
                ?? table.ConnectorId;
            if (belongsTo != Guid.Empty && table.Id == ConnectionTablePresentation.TableId(belongsTo))
            {
                // A table generated for its owner is placed through the presentation.
                ConnectionTablePresentation.Place(board, table, target);
            }
            else
            {
                // Other tables own their own position.
                table.Position = target;
            }
        }
    }
}
