// Stand-in for Google.Cloud.Firestore (the Firestore client library, which is not served on NuGet,
// and the hosted database behind it), with only the members the program calls. Documents are
// really stored on this machine: one JSON file a document, in folders that follow the document
// paths, under the folder named by IXDELOR_FIRESTORE_DIR (default
// %LocalAppData%\IxdeLor\LocalFirestore), one folder a project id. FirestoreData and
// FirestoreProperty attributes and IFirestoreConverter<T> converters are honoured both ways.
using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Json.Nodes;

namespace Google.Cloud.Firestore;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
public sealed class FirestoreDataAttribute : Attribute
{
    /// <summary>An IFirestoreConverter&lt;T&gt; that writes and reads the whole value.</summary>
    public Type? ConverterType { get; set; }
}

[AttributeUsage(AttributeTargets.Property)]
public sealed class FirestorePropertyAttribute : Attribute
{
    public FirestorePropertyAttribute() { }
    public FirestorePropertyAttribute(string name) => Name = name;
    public string? Name { get; }
}

public interface IFirestoreConverter<T>
{
    object ToFirestore(T value);
    T FromFirestore(object value);
}

/// <summary>A point in time in UTC.</summary>
public readonly struct Timestamp : IEquatable<Timestamp>
{
    private readonly long _ticks;
    private Timestamp(long ticks) => _ticks = ticks;

    public static Timestamp FromDateTime(DateTime dateTime) => dateTime.Kind == DateTimeKind.Utc
        ? new Timestamp(dateTime.Ticks)
        : throw new ArgumentException("Conversion from DateTime to Timestamp requires the DateTime kind to be Utc", nameof(dateTime));

    public DateTime ToDateTime() => new(_ticks, DateTimeKind.Utc);
    public bool Equals(Timestamp other) => _ticks == other._ticks;
    public override bool Equals(object? obj) => obj is Timestamp other && Equals(other);
    public override int GetHashCode() => _ticks.GetHashCode();
    public override string ToString() => ToDateTime().ToString("O", CultureInfo.InvariantCulture);
}

public sealed class SetOptions
{
    private SetOptions(bool merge) => Merge = merge;
    internal bool Merge { get; }
    /// <summary>Fields in the value replace the stored ones; maps are merged field by field.</summary>
    public static SetOptions MergeAll { get; } = new(true);
}

public sealed class FirestoreDbBuilder
{
    public string? ProjectId { get; set; }

    public Task<FirestoreDb> BuildAsync(CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(ProjectId))
            throw new InvalidOperationException("No ProjectId was set.");
        var root = Environment.GetEnvironmentVariable("IXDELOR_FIRESTORE_DIR") is { Length: > 0 } dir
            ? dir
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxdeLor", "LocalFirestore");
        return Task.FromResult(new FirestoreDb(ProjectId, Path.Combine(root, FirestoreDb.FileName(ProjectId))));
    }
}

public sealed class FirestoreDb
{
    // One lock a database folder, shared by every FirestoreDb on it, so transactions run one at a time.
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> _transactionLocks = new(StringComparer.OrdinalIgnoreCase);

    internal FirestoreDb(string projectId, string folder)
    {
        ProjectId = projectId;
        Folder = folder;
    }

    public string ProjectId { get; }
    internal string Folder { get; }

    public CollectionReference Collection(string path) => new(this, path.Trim('/'));

    /// <summary>
    /// Runs the callback with every other transaction on this database held off; its writes are
    /// applied together once it returns, and none of them if it throws.
    /// </summary>
    public async Task<T> RunTransactionAsync<T>(Func<Transaction, Task<T>> callback, CancellationToken cancellationToken = default)
    {
        var gate = _transactionLocks.GetOrAdd(Folder, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken);
        try
        {
            var transaction = new Transaction(this);
            var result = await callback(transaction);
            transaction.Commit();
            return result;
        }
        finally
        {
            gate.Release();
        }
    }

    internal static string FileName(string segment) => Uri.EscapeDataString(segment);

    private string DocumentFile(string path) =>
        Path.Combine(new[] { Folder }.Concat(path.Split('/').Select(FileName)).ToArray()) + ".json";

    internal string CollectionFolder(string path) =>
        Path.Combine(new[] { Folder }.Concat(path.Split('/').Select(FileName)).ToArray());

    internal DocumentSnapshot Read(DocumentReference reference, string[]? fields = null)
    {
        var file = DocumentFile(reference.Path);
        Dictionary<string, object?>? data = null;
        if (File.Exists(file))
        {
            data = FirestoreValues.DecodeMap(JsonNode.Parse(File.ReadAllText(file))!["fields"]!.AsObject());
            if (fields != null) data = data.Where(kv => fields.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);
        }
        return new DocumentSnapshot(reference, data);
    }

    internal void Write(DocumentReference reference, Dictionary<string, object?> fields, bool merge)
    {
        if (merge && Read(reference).Fields is { } stored) fields = FirestoreValues.Merge(stored, fields);
        var file = DocumentFile(reference.Path);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temp, new JsonObject { ["fields"] = FirestoreValues.EncodeMap(fields) }.ToJsonString());
        File.Move(temp, file, overwrite: true);
    }

    internal void Delete(DocumentReference reference) => File.Delete(DocumentFile(reference.Path));
}

public class Query
{
    private readonly string[]? _fields;

    internal Query(FirestoreDb database, string path, string[]? fields)
    {
        Database = database;
        Path = path;
        _fields = fields;
    }

    public FirestoreDb Database { get; }
    /// <summary>The path of the collection, relative to the database root.</summary>
    public string Path { get; }

    /// <summary>Only the named top-level fields come back in each document.</summary>
    public Query Select(params string[] fieldPaths) => new(Database, Path, fieldPaths);

    public Task<QuerySnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default)
    {
        var folder = Database.CollectionFolder(Path);
        var documents = !Directory.Exists(folder)
            ? new List<DocumentSnapshot>()
            : Directory.GetFiles(folder)
                .Where(f => f.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                .Select(f => Uri.UnescapeDataString(System.IO.Path.GetFileNameWithoutExtension(f)))
                .OrderBy(id => id, StringComparer.Ordinal)
                .Select(id => Database.Read(new DocumentReference(Database, Path + "/" + id), _fields))
                .Where(d => d.Exists)
                .ToList();
        return Task.FromResult(new QuerySnapshot(documents));
    }
}

public sealed class CollectionReference : Query
{
    internal CollectionReference(FirestoreDb database, string path) : base(database, path, null) { }

    public string Id => Path[(Path.LastIndexOf('/') + 1)..];

    public DocumentReference Document(string path) => new(Database, Path + "/" + path.Trim('/'));
}

public sealed class DocumentReference
{
    internal DocumentReference(FirestoreDb database, string path)
    {
        Database = database;
        Path = path;
    }

    public FirestoreDb Database { get; }
    public string Path { get; }
    public string Id => Path[(Path.LastIndexOf('/') + 1)..];

    public CollectionReference Collection(string path) => new(Database, Path + "/" + path.Trim('/'));

    public Task<DocumentSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(Database.Read(this));

    public Task SetAsync(object documentData, SetOptions? options = null, CancellationToken cancellationToken = default)
    {
        Database.Write(this, FirestoreValues.ToDocument(documentData), options?.Merge == true);
        return Task.CompletedTask;
    }

    public Task DeleteAsync(CancellationToken cancellationToken = default)
    {
        Database.Delete(this);
        return Task.CompletedTask;
    }
}

public sealed class DocumentSnapshot
{
    internal DocumentSnapshot(DocumentReference reference, Dictionary<string, object?>? fields)
    {
        Reference = reference;
        Fields = fields;
    }

    internal Dictionary<string, object?>? Fields { get; }
    public DocumentReference Reference { get; }
    public string Id => Reference.Id;
    public bool Exists => Fields != null;

    /// <summary>Reads a field (dotted paths reach into maps) as T; false when it is absent.</summary>
    public bool TryGetValue<T>(string path, out T value)
    {
        value = default!;
        object? current = Fields;
        foreach (var part in path.Split('.'))
        {
            if (current is not Dictionary<string, object?> map || !map.TryGetValue(part, out current)) return false;
        }
        value = (T)FirestoreValues.FromValue(current, typeof(T))!;
        return true;
    }

    /// <summary>The whole document as T; default for a document that does not exist.</summary>
    public T ConvertTo<T>() => Fields == null ? default! : (T)FirestoreValues.FromValue(Fields, typeof(T))!;
}

public sealed class QuerySnapshot
{
    internal QuerySnapshot(IReadOnlyList<DocumentSnapshot> documents) => Documents = documents;
    public IReadOnlyList<DocumentSnapshot> Documents { get; }
    public int Count => Documents.Count;
}

/// <summary>
/// Reads go straight to the store and must all come before the first write; writes wait for the
/// callback to finish.
/// </summary>
public sealed class Transaction
{
    private readonly FirestoreDb _database;
    private readonly List<Action> _writes = new();

    internal Transaction(FirestoreDb database) => _database = database;

    public Task<DocumentSnapshot> GetSnapshotAsync(DocumentReference documentReference, CancellationToken cancellationToken = default)
    {
        if (_writes.Count > 0)
            throw new InvalidOperationException("Firestore transactions require all reads to be executed before all writes.");
        return Task.FromResult(_database.Read(documentReference));
    }

    public void Set(DocumentReference documentReference, object documentData, SetOptions? options = null)
    {
        var fields = FirestoreValues.ToDocument(documentData);
        _writes.Add(() => _database.Write(documentReference, fields, options?.Merge == true));
    }

    public void Delete(DocumentReference documentReference) => _writes.Add(() => _database.Delete(documentReference));

    internal void Commit()
    {
        foreach (var write in _writes) write();
    }
}

/// <summary>
/// Turns .NET values into stored values (null, string, bool, long, double, byte[], Timestamp,
/// List&lt;object&gt; and Dictionary&lt;string, object&gt;) and back, and stored values into JSON.
/// </summary>
internal static class FirestoreValues
{
    public static Dictionary<string, object?> ToDocument(object data) =>
        ToValue(data) as Dictionary<string, object?>
        ?? throw new ArgumentException($"A document must be a map, not {data.GetType().Name}.", nameof(data));

    public static object? ToValue(object? value)
    {
        switch (value)
        {
            case null: return null;
            case string or bool or byte[] or Timestamp: return value;
            case DateTime dateTime: return Timestamp.FromDateTime(dateTime.ToUniversalTime());
            case DateTimeOffset offset: return Timestamp.FromDateTime(offset.UtcDateTime);
            case Enum: return Convert.ToInt64(value, CultureInfo.InvariantCulture);
            case sbyte or byte or short or ushort or int or uint or long: return Convert.ToInt64(value, CultureInfo.InvariantCulture);
            case ulong unsigned: return checked((long)unsigned);
            case float or double or decimal: return Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }
        var type = value.GetType();
        var data = type.GetCustomAttribute<FirestoreDataAttribute>();
        if (data?.ConverterType != null)
            return ToValue(ConverterMethod(type, "ToFirestore").Invoke(Converter(data.ConverterType), new[] { value }));
        if (data != null)
            return Properties(type).ToDictionary(p => p.name, p => ToValue(p.property.GetValue(value)));
        switch (value)
        {
            case IDictionary dictionary:
                var map = new Dictionary<string, object?>();
                foreach (DictionaryEntry entry in dictionary)
                    map[entry.Key as string ?? throw new ArgumentException("Map keys must be strings.")] = ToValue(entry.Value);
                return map;
            case IEnumerable sequence:
                return sequence.Cast<object?>().Select(ToValue).ToList();
        }
        throw new ArgumentException($"Unable to create converter for type {type.FullName}");
    }

    public static object? FromValue(object? raw, Type target)
    {
        if (target == typeof(object)) return raw;
        var underlying = Nullable.GetUnderlyingType(target);
        if (raw == null)
            return !target.IsValueType || underlying != null
                ? null
                : throw new ArgumentException($"Unable to convert a null value to {target.Name}");
        target = underlying ?? target;
        var data = target.GetCustomAttribute<FirestoreDataAttribute>();
        if (data?.ConverterType != null)
            return ConverterMethod(target, "FromFirestore").Invoke(Converter(data.ConverterType), new[] { raw });
        if (target == typeof(string) || target == typeof(bool) || target == typeof(byte[]) || target == typeof(Timestamp))
            return target.IsInstanceOfType(raw) ? raw : throw Mismatch(raw, target);
        if (target == typeof(DateTime)) return raw is Timestamp t ? t.ToDateTime() : throw Mismatch(raw, target);
        if (target.IsEnum) return Enum.ToObject(target, Convert.ToInt64(raw, CultureInfo.InvariantCulture));
        if (target.IsPrimitive || target == typeof(decimal))
            return raw is long or double ? Convert.ChangeType(raw, target, CultureInfo.InvariantCulture) : throw Mismatch(raw, target);
        if (raw is Dictionary<string, object?> map)
        {
            if (DictionaryValueType(target) is { } valueType)
            {
                var result = (IDictionary)Activator.CreateInstance(target.IsInterface
                    ? typeof(Dictionary<,>).MakeGenericType(typeof(string), valueType) : target)!;
                foreach (var (key, item) in map) result[key] = FromValue(item, valueType);
                return result;
            }
            if (data != null)
            {
                var result = Activator.CreateInstance(target)!;
                foreach (var (name, property) in Properties(target))
                    if (map.TryGetValue(name, out var item)) property.SetValue(result, FromValue(item, property.PropertyType));
                return result;
            }
        }
        if (raw is List<object?> list && ListElementType(target) is { } elementType)
        {
            if (target.IsArray)
            {
                var array = Array.CreateInstance(elementType, list.Count);
                for (int i = 0; i < list.Count; i++) array.SetValue(FromValue(list[i], elementType), i);
                return array;
            }
            var result = (IList)Activator.CreateInstance(target.IsInterface ? typeof(List<>).MakeGenericType(elementType) : target)!;
            foreach (var item in list) result.Add(FromValue(item, elementType));
            return result;
        }
        throw Mismatch(raw, target);
    }

    private static ArgumentException Mismatch(object raw, Type target) =>
        new($"Unable to convert a value of type {raw.GetType().Name} to {target.Name}");

    private static IEnumerable<(string name, PropertyInfo property)> Properties(Type type) =>
        type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Select(p => (attribute: p.GetCustomAttribute<FirestorePropertyAttribute>(), property: p))
            .Where(p => p.attribute != null)
            .Select(p => (p.attribute!.Name ?? p.property.Name, p.property));

    private static readonly ConcurrentDictionary<Type, object> _converters = new();

    private static object Converter(Type converterType) =>
        _converters.GetOrAdd(converterType, t => Activator.CreateInstance(t, nonPublic: true)!);

    private static MethodInfo ConverterMethod(Type valueType, string name) =>
        typeof(IFirestoreConverter<>).MakeGenericType(valueType).GetMethod(name)!;

    private static Type? DictionaryValueType(Type type)
    {
        if (!type.IsGenericType) return null;
        var definition = type.GetGenericTypeDefinition();
        var arguments = type.GetGenericArguments();
        return (definition == typeof(Dictionary<,>) || definition == typeof(IDictionary<,>) || definition == typeof(IReadOnlyDictionary<,>))
               && arguments[0] == typeof(string) ? arguments[1] : null;
    }

    private static Type? ListElementType(Type type)
    {
        if (type.IsArray) return type.GetElementType();
        if (!type.IsGenericType) return null;
        var definition = type.GetGenericTypeDefinition();
        return definition == typeof(List<>) || definition == typeof(IList<>) || definition == typeof(IEnumerable<>)
               || definition == typeof(IReadOnlyList<>) || definition == typeof(ICollection<>) || definition == typeof(IReadOnlyCollection<>)
            ? type.GetGenericArguments()[0] : null;
    }

    public static Dictionary<string, object?> Merge(Dictionary<string, object?> stored, Dictionary<string, object?> incoming)
    {
        var result = new Dictionary<string, object?>(stored);
        foreach (var (key, value) in incoming)
            result[key] = value is Dictionary<string, object?> inner && result.TryGetValue(key, out var old) && old is Dictionary<string, object?> oldMap
                ? Merge(oldMap, inner) : value;
        return result;
    }

    public static JsonObject EncodeMap(Dictionary<string, object?> map)
    {
        var json = new JsonObject();
        foreach (var (key, value) in map) json[key] = Encode(value);
        return json;
    }

    private static JsonNode Encode(object? value) => value switch
    {
        null => new JsonObject { ["nullValue"] = null },
        string s => new JsonObject { ["stringValue"] = s },
        bool b => new JsonObject { ["booleanValue"] = b },
        long l => new JsonObject { ["integerValue"] = l.ToString(CultureInfo.InvariantCulture) },
        double d => new JsonObject { ["doubleValue"] = d.ToString("R", CultureInfo.InvariantCulture) },
        byte[] bytes => new JsonObject { ["bytesValue"] = Convert.ToBase64String(bytes) },
        Timestamp t => new JsonObject { ["timestampValue"] = t.ToString() },
        List<object?> list => new JsonObject { ["arrayValue"] = new JsonArray(list.Select(Encode).ToArray()) },
        Dictionary<string, object?> map => new JsonObject { ["mapValue"] = EncodeMap(map) },
        _ => throw new ArgumentException($"Not a stored value: {value.GetType().Name}")
    };

    public static Dictionary<string, object?> DecodeMap(JsonObject json) =>
        json.ToDictionary(kv => kv.Key, kv => Decode(kv.Value!.AsObject()));

    private static object? Decode(JsonObject json)
    {
        var (kind, node) = json.First();
        return kind switch
        {
            "nullValue" => null,
            "stringValue" => node!.GetValue<string>(),
            "booleanValue" => node!.GetValue<bool>(),
            "integerValue" => long.Parse(node!.GetValue<string>(), CultureInfo.InvariantCulture),
            "doubleValue" => double.Parse(node!.GetValue<string>(), CultureInfo.InvariantCulture),
            "bytesValue" => Convert.FromBase64String(node!.GetValue<string>()),
            "timestampValue" => Timestamp.FromDateTime(DateTime.Parse(node!.GetValue<string>(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)),
            "arrayValue" => node!.AsArray().Select(n => Decode(n!.AsObject())).ToList(),
            "mapValue" => DecodeMap(node!.AsObject()),
            _ => throw new FormatException($"Unknown stored value kind '{kind}'.")
        };
    }
}
