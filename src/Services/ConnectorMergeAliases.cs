using System.Linq;

namespace IxdeLor.Services;

/// <summary>
/// The id-redirect map from retired entries to their surviving entries, stored under
/// <see cref="FieldName"/>.
/// </summary>
public static class ConnectorMergeAliases
{
    public const string FieldName = "connectorMergeAliases";

    /// <summary>
    /// Follows the chain from <paramref name="id"/> to its surviving target. Returns null on
    /// a cycle.
    /// </summary>
    public static Guid? Resolve(Guid id, IReadOnlyDictionary<Guid, Guid> aliases)
    {
        var seen = new HashSet<Guid>();
        var current = id;
        // An id with no alias resolves to itself.
        while (aliases.TryGetValue(current, out var next))
        {
            // The check runs before each step, so A→B→A returns null once A comes round again.
            if (!seen.Add(current))
                return null;
            current = next;
        }
        return current;
    }

    /// <summary>Decodes the Firestore map, dropping malformed keys and values outright.</summary>
    public static Dictionary<Guid, Guid> Decode<TValue>(
        IReadOnlyDictionary<string, TValue>? map)
    {
        var result = new Dictionary<Guid, Guid>();
        if (map == null)
            return result;
        foreach (var (key, raw) in map)
        {
            // Self-mappings are dropped. Keys differing only in case parse to one Guid, and the
            // last one wins.
            if (Guid.TryParse(key, out var retired) &&
                Guid.TryParse(raw?.ToString(), out var survivor) &&
                retired != survivor)
            {
                result[retired] = survivor;
            }
        }
        return result;
    }

    public static Dictionary<string, string> Encode(IReadOnlyDictionary<Guid, Guid> aliases)
    {
        // Decode accepts any case; Encode always writes uppercase dashed strings.
        return aliases.ToDictionary(
            kv => kv.Key.ToString("D").ToUpperInvariant(),
            kv => kv.Value.ToString("D").ToUpperInvariant());
    }
}
