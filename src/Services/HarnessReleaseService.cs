/*
 * Writes a review package for one captured project revision, and defines the snapshot type that
 * captures it. Export creates a new folder and fills it with a checkpoint, the project file, a
 * drawing and BOM per sheet, wire-based worksheets and a readme. It then writes a manifest of
 * SHA-256 hashes of those files last. HarnessSnapshot holds a reflective deep copy of a project
 * with its symbol templates and label badge style, and can encode it as tagged JSON or decode it
 * back. Its Clone and Same walk the same cached property list, so copying and comparing see the
 * same members.
 */
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IxdeLor.Models;
using IxdeLor.Services.Licensing;
namespace IxdeLor.Services;
public static class HarnessReleaseService
{
    /// <summary>
    /// Every artifact is built from the one snapshot passed in, and the method returns the path of
    /// the folder it created.
    /// </summary>
    public static string Export(HarnessSnapshot snapshot, string revision, string destination)
    {
        TrialLimits.ThrowIfActive("Exporting");
        var safe=SafeName(snapshot.Project.Name+"-"+revision); var root=destination;
        // The folder name joins the sanitized project and revision, the local time to the second,
        // and the first six hex characters of a new GUID, so two exports in the same second get
        // different folders.
        var folder=Path.Combine(root,safe+"-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N")[..6]);
        Directory.CreateDirectory(folder!); var circuit=new HarnessCircuitIndex(snapshot);
        File.WriteAllBytes(Path.Combine(folder!,"Snapshot.vhcheckpoint"),snapshot.Encode());
        AtomicFile.WriteAllText(Path.Combine(folder!,"Project.vhproj"),ProjectFileService.Serialize(snapshot.Project),new UTF8Encoding(false));
        // Sheet files carry a two-digit position prefix counted from one, so a first sheet named
        // "Main" yields "01-Main.pdf" and "01-Main-BOM.csv".
        for(int s=0;s<snapshot.Project.Sheets.Count;s++){var sheet=snapshot.Project.Sheets[s]; ExportDrawing(snapshot,sheet.Id,Path.Combine(folder!,$"{s+1:D2}-{SafeName(sheet.Name)}.pdf"));
            // BOM rows group a sheet's parts by the pair of part number and manufacturer. Three
            // parts sharing that pair give one row with quantity 3 and their designators joined by
            // "; ".
            WriteCsv(Path.Combine(folder!,$"{s+1:D2}-{SafeName(sheet.Name)}-BOM.csv"),["Sheet","Part number","Manufacturer","Quantity","Designators"],circuit.Parts.Where(p=>p.Key.Sheet==sheet.Id).GroupBy(p=>(p.PartNumber,p.Manufacturer)).Select(g=>new[]{sheet.Name,g.Key.PartNumber,g.Key.Manufacturer,g.Count().ToString(),string.Join("; ",g.Select(p=>p.Designator))}));}
        // Drawing length is formatted invariantly to two decimals, so 1234.5 becomes "1234.50",
        // and a missing length becomes empty. The approved cut length column is left blank for
        // someone to fill in.
        WriteCsv(Path.Combine(folder!,"Wire-Cut-Worksheet.csv"),["Sheet","Wire","From","To","Gauge","Base color","Stripe","Drawing length mm","Approved cut length mm","Notes"],
            circuit.Wires.Select(w=>new[]{w.SheetName,w.Number,w.From.Label,w.To.Label,w.Gauge,w.Color,w.Stripe,w.LengthMm?.ToString("F2",CultureInfo.InvariantCulture)??"","","Review required: drawing length excludes approved process allowances."}));
        // Resolved is true only when both wire endpoints are valid, and is written as
        // bool.ToString ("True" or "False").
        WriteCsv(Path.Combine(folder!,"Cavity-Tables.csv"),["Sheet","Wire","From connector","From pin","To connector","To pin","Function","Resolved"],circuit.Wires.Select(w=>new[]{w.SheetName,w.Number,w.From.Designator,w.From.Pin,w.To.Designator,w.To.Pin,w.Function,(w.From.Valid&&w.To.Valid).ToString()}));
        WriteCsv(Path.Combine(folder!,"Labels.csv"),["Sheet","Wire number","From","To","Signal","Function"],circuit.Wires.Select(w=>new[]{w.SheetName,w.Number,w.From.Label,w.To.Label,w.Signal,w.Function}));
        WriteCsv(Path.Combine(folder!,"Continuity-Checklist.csv"),["Sheet","Wire","From","To","Drawing endpoints","Measured result","Tester","Date"],circuit.Wires.Select(w=>new[]{w.SheetName,w.Number,w.From.Label,w.To.Label,w.From.Valid&&w.To.Valid?"Resolved":"UNRESOLVED","","",""}));
        // Each review finding becomes one row, with its item key ids joined by ";".
        WriteCsv(Path.Combine(folder!,"Design-Review.csv"),["Severity","Finding","Details","Item keys"],circuit.Review(snapshot.Project.IxdeLorWorkflow).Select(i=>new[]{i.Severity,i.Title,i.Explanation,string.Join(";",i.Keys.Select(k=>k.Id))}));
        File.WriteAllText(Path.Combine(folder!,"Readme.txt"),$"IxdeLor review package — {revision}\nProject: {snapshot.Project.Name}\nAll artifacts use one captured project revision.\nDrawing lengths are not approved machine cut lengths. Review unresolved findings, termination allowances, process tolerances and test limits before production.\n",new UTF8Encoding(false));
        // Hashing runs before manifest.json exists, so the manifest lists every top-level file
        // written above but not itself. Files are sorted ordinally so the key order is stable.
        var hashes=Directory.GetFiles(folder!).OrderBy(p=>p,StringComparer.Ordinal).ToDictionary(Path.GetFileName,p=>HarnessSnapshot.Digest(File.ReadAllBytes(p!))); AtomicFile.WriteAllText(Path.Combine(folder!,"manifest.json"),JsonConvert.SerializeObject(new{version=1,project=snapshot.ProjectId,revision,exportedUtc=DateTime.UtcNow,sha256=hashes},Formatting.Indented),new UTF8Encoding(false)); return folder!;
    }
    /// <summary>
    /// First throws if no sheet has the given id. The schematic path is taken only when the sheet
    /// is a schematic and has schematic data; every other case is exported as a formboard.
    /// </summary>
    public static void ExportDrawing(HarnessSnapshot snapshot,Guid sheetId,string path)
    { TrialLimits.ThrowIfActive("Exporting"); var sheet=snapshot.Project.Sheets.First(s=>s.Id==sheetId); var exporter=new PdfExportService{SourceSnapshot=snapshot}; var options=new PdfExportOptions{Title=sheet.Name,Author=snapshot.Project.Author,PageSize=FormboardPrintSize.Custom,CustomPageWidthPoints=sheet.Width,CustomPageHeightPoints=sheet.Height,ColorCodeStandard=snapshot.Project.Settings.ColorCodeStandard};
        if(sheet.SheetType==SheetType.Schematic&&sheet.SchematicData is not null) exporter.ExportSchematic(sheet.SchematicData,path,options,sheet.Width,sheet.Height,sheet); else exporter.ExportFormboard(sheet,path,options.FollowSheetView(sheet.FormboardData));
    }
    /// <summary>
    /// Overwrites any existing file and writes UTF-8 with a byte order mark. Every header and cell
    /// is quoted through Csv, so commas and quotes inside values stay in one field.
    /// </summary>
    public static void WriteCsv(string path, IEnumerable<string> headers, IEnumerable<IEnumerable<string>> rows)
    { TrialLimits.ThrowIfActive("Exporting"); using var writer=new StreamWriter(path,false,new UTF8Encoding(true)); writer.WriteLine(string.Join(",",headers.Select(Csv))); foreach(var row in rows) writer.WriteLine(string.Join(",",row.Select(Csv))); }
    /// <summary>
    /// Replaces invalid file-name and control characters with '_', then trims whitespace and
    /// trailing dots. For example "A/B. " becomes "A_B". A blank result becomes "Untitled", and
    /// anything longer is cut to 100 characters.
    /// </summary>
    public static string SafeName(string value)
    {
        var safe = new string([.. value.Select(c =>
            System.IO.Path.GetInvalidFileNameChars().Contains(c) || char.IsControl(c) ? '_' : c)]).Trim().TrimEnd('.');
        return string.IsNullOrWhiteSpace(safe) ? "Untitled" : safe[..Math.Min(100,safe.Length)];
    }
    /// <summary>
    /// Always quotes and doubles embedded quotes, so a"b becomes "a""b"; null becomes an empty
    /// quoted field.
    /// </summary>
    internal static string Csv(string? s) => "\""+(s??"").Replace("\"","\"\"")+"\"";
}
public sealed class HarnessSnapshot
{
    public Project Project { get; }
    public Guid ProjectId=>Project.Id;
    public Guid? ActiveSheetId=>Project.ActiveSheetId;
    public List<SymbolTemplate> Templates { get; set; }=[];
    public LabelBadgeStyle LabelBadge { get; set; } = new();
    /// <summary>
    /// Private, so instances come only from Capture, Copy and Decode.
    /// </summary>
    private HarnessSnapshot(Project project) => Project=project;
    public static HarnessSnapshot Capture(Project project)
    {
        // The project is copied first, and templates and badge are then copied again from that
        // copy. A missing embedded badge becomes a default style.
        var copy=Copy(project); return new HarnessSnapshot(copy){ Templates=Copy(copy.EmbeddedSymbolTemplates), LabelBadge=Copy(copy.EmbeddedLabelBadge ?? new LabelBadgeStyle()) };
    }
    public HarnessSnapshot Copy() => new(Copy(Project)) { Templates=Copy(Templates), LabelBadge=Copy(LabelBadge) };
    /// <summary>
    /// The project is serialized and parsed back into a JObject so it nests as an object rather
    /// than as a string. Decode requires the same format tag.
    /// </summary>
    public byte[] Encode() => Encoding.UTF8.GetBytes(new JObject{["format"]="IxdeLor.Windows.Checkpoint.1",["project"]=JObject.Parse(ProjectFileService.Serialize(Project)),["symbolTemplates"]=JArray.FromObject(Templates),["labelBadge"]=JObject.FromObject(LabelBadge)}.ToString(Formatting.None));
    /// <summary>
    /// A different or missing format tag is rejected. A null result from project deserialization
    /// throws, while missing templates or badge fall back to an empty list and a default style.
    /// </summary>
    public static HarnessSnapshot Decode(byte[] data)
    { var o=JObject.Parse(Encoding.UTF8.GetString(data)); if(o["format"]?.ToString()!="IxdeLor.Windows.Checkpoint.1") throw new InvalidDataException("Unsupported recovery archive format. Open .vhproj files through File → Open.");
        return new HarnessSnapshot(ProjectFileService.Deserialize(o["project"]?.ToString()??"")??throw new InvalidDataException("Missing project.")){ Templates=o["symbolTemplates"]?.ToObject<List<SymbolTemplate>>()??[], LabelBadge=o["labelBadge"]?.ToObject<LabelBadgeStyle>()??new LabelBadgeStyle() }; }
    /// <summary>
    /// Lowercase hex SHA-256, 64 characters; the manifest hashes use this.
    /// </summary>
    public static string Digest(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    public bool HasSameContent(HarnessSnapshot other) => Same(Project,other.Project) && Same(Templates,other.Templates) && Same(LabelBadge,other.LabelBadge);
    /// <summary>
    /// Only public instance properties that are readable, have a public setter, take no index and
    /// carry neither library's JsonIgnore are included. The list is cached per type and shared by
    /// Same and Clone.
    /// </summary>
    private static readonly ConcurrentDictionary<Type,PropertyInfo[]> PersistedProperties=new();
    private static PropertyInfo[] Properties(Type type)=>PersistedProperties.GetOrAdd(type,
        t=>[.. t.GetProperties(BindingFlags.Public|BindingFlags.Instance).Where(p=>p.CanRead&&p.SetMethod?.IsPublic==true&&p.GetIndexParameters().Length==0&&p.GetCustomAttribute<JsonIgnoreAttribute>()==null&&p.GetCustomAttribute<System.Text.Json.Serialization.JsonIgnoreAttribute>()==null)]);
    /// <summary>
    /// The order of checks matters. A pair already being compared counts as equal, which stops
    /// cycles from recursing forever. Dictionaries are matched by key regardless of order, while
    /// any other enumerable, including sets, must match element by element in enumeration order.
    /// </summary>
    private static bool Same(object? a,object? b,HashSet<(object First,object Second)>? seen=null)
    {
        if(ReferenceEquals(a,b)) return true; if(a is null||b is null||a.GetType()!=b.GetType()) return false; var type=a.GetType();
        if(type.IsValueType||a is string) return a.Equals(b);
        seen??=[]; if(!seen.Add((a,b))) return true;
        if(a is JToken ja && b is JToken jb) return JToken.DeepEquals(ja,jb);
        if(a is byte[] ba && b is byte[] bb) return ba.AsSpan().SequenceEqual(bb);
        if(a is System.Collections.IDictionary da && b is System.Collections.IDictionary db){ if(da.Count!=db.Count) return false; foreach(System.Collections.DictionaryEntry e in da) if(!db.Contains(e.Key)||!Same(e.Value,db[e.Key],seen)) return false; return true; }
        if(a is System.Collections.IEnumerable xa && b is System.Collections.IEnumerable xb){ var e1=xa.GetEnumerator(); var e2=xb.GetEnumerator(); try { while(e1.MoveNext()) if(!e2.MoveNext()||!Same(e1.Current,e2.Current,seen)) return false; return !e2.MoveNext(); } finally { (e1 as IDisposable)?.Dispose(); (e2 as IDisposable)?.Dispose(); } }
        // For a Project, FilePath, ModifiedAt and ActiveSheetId are skipped, the same keys
        // ContentStamp removes.
        foreach(var p in Properties(type)) if(!(a is Project && p.Name is nameof(Project.FilePath) or nameof(Project.ModifiedAt) or nameof(Project.ActiveSheetId)) && !Same(p.GetValue(a),p.GetValue(b),seen)) return false;
        foreach(var f in type.GetFields(BindingFlags.Public|BindingFlags.Instance)) if(!f.IsInitOnly&&f.GetCustomAttribute<JsonIgnoreAttribute>()==null&&!Same(f.GetValue(a),f.GetValue(b),seen)) return false;
        return true;
    }
    /// <summary>
    /// The reference-keyed map keeps shared references shared: two properties pointing at one
    /// object point at one new object in the copy.
    /// </summary>
    public static T Copy<T>(T value) => (T)Clone(value,new(ReferenceEqualityComparer.Instance))!;
    /// <summary>
    /// Same deep copy, except byte arrays are reused rather than duplicated.
    /// </summary>
    public static T CopySharingBytes<T>(T value) => (T)Clone(value,new(ReferenceEqualityComparer.Instance),true)!;
    public static bool SameContent(object? a,object? b) => Same(a,b);
    private static object? Clone(object? value,Dictionary<object,object> seen,bool shareBytes=false)
    {
        // Value types and strings are returned as they are, without recursing into them.
        if(value is null) return null; var type=value.GetType(); if(type.IsValueType||value is string) return value;
        if(seen.TryGetValue(value,out var existing)) return existing;
        if(value is JToken token) return token.DeepClone();
        if(value is byte[] bytes)
        {
            if(shareBytes) return bytes;
            var copy=bytes.ToArray(); seen[value]=copy; return copy;
        }
        // The new array is registered before its elements are cloned, so an element that refers
        // back to the array resolves to the copy.
        if(value is Array array)
        {
            var copy=Array.CreateInstance(type.GetElementType()!,array.Length); seen[value]=copy;
            for(int i=0;i<array.Length;i++) copy.SetValue(Clone(array.GetValue(i),seen,shareBytes),i); return copy;
        }

        // Other objects are created through Activator.CreateInstance, so their types need a public
        // parameterless constructor.
        var instance=Activator.CreateInstance(type) ?? throw new InvalidOperationException("Cannot snapshot "+type.Name+".");
        // Registering before members are copied lets self-references map to this new instance.
        seen[value]=instance;

        // Dictionaries and lists are filled through Add and returned without copying their other
        // properties.
        if(value is System.Collections.IDictionary source && instance is System.Collections.IDictionary destination)
        {
            foreach(System.Collections.DictionaryEntry entry in source) destination.Add(Clone(entry.Key,seen,shareBytes)!,Clone(entry.Value,seen,shareBytes));
            return instance;
        }
        if(value is System.Collections.IList sourceList && instance is System.Collections.IList destinationList)
        {
            foreach(var item in sourceList) destinationList.Add(Clone(item,seen,shareBytes));
            return instance;
        }
        // HashSet<T> has no non-generic add interface, so Add is found and invoked by reflection.
        if(type.IsGenericType && type.GetGenericTypeDefinition()==typeof(HashSet<>))
        {
            var add=type.GetMethod("Add")!;
            foreach(var item in (System.Collections.IEnumerable)value) add.Invoke(instance,[Clone(item,seen,shareBytes)]);
            return instance;
        }

        foreach(var property in Properties(type)) property.SetValue(instance,Clone(property.GetValue(value),seen,shareBytes));
        foreach(var field in type.GetFields(BindingFlags.Public|BindingFlags.Instance).Where(f=>!f.IsInitOnly&&f.GetCustomAttribute<JsonIgnoreAttribute>()==null))
            field.SetValue(instance,Clone(field.GetValue(value),seen,shareBytes));
        return instance;
    }
    /// <summary>
    /// Two projects that differ only in file path, modification time or active sheet get the same
    /// stamp, matching the exclusions in Same.
    /// </summary>
    public static string ContentStamp(Project project) { var o=JObject.Parse(ProjectFileService.Serialize(project)); o.Remove("FilePath");o.Remove("ModifiedAt");o.Remove("ActiveSheetId"); return Digest(Encoding.UTF8.GetBytes(o.ToString(Formatting.None))); }
}
/// <summary>
/// For example, "Door", Schematic, 12 components and 30 wires display as "Door — 12 components, 30
/// wires (Schematic)".
/// </summary>
public sealed record HarnessSubassembly(Guid Id,string Name,SheetType Type,byte[] Snapshot,int Components,int Wires){public override string ToString()=>$"{Name} — {Components} components, {Wires} wires ({Type})";}
