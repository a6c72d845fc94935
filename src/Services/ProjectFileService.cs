using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json.Converters;
using System.IO;
using System.Text;
using IxdeLor.Models;

namespace IxdeLor.Services
{
    /// <summary>
    /// Reads and writes .vhproj files through one shared settings object, so saves, loads, fragment
    /// copies and sheet export/import all pass through the same type allow-list.
    /// </summary>
    public partial class ProjectFileService
    {
        public const string ProjectFileExtension = ".vhproj";
        public const string ProjectFileFilter = "IxdeLor Project (*.vhproj)|*.vhproj|All Files (*.*)|*.*";

        /// <summary>
        /// Auto writes $type only where the runtime type differs from the declared one. Objects
        /// writes $id/$ref, so an object reached twice, such as a node held by a wire and by the
        /// node list, loads as one instance. Changing either setting changes the format of files
        /// already written.
        /// </summary>
        private static readonly JsonSerializerSettings _jsonSettings = new()
        {
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore,
            Converters = { new StringEnumConverter() },
            // Type names are read from the opened file; the SerializationBinder below
            // refuses every $type that is not on the allow-list.
            TypeNameHandling = TypeNameHandling.Auto,
            PreserveReferencesHandling = PreserveReferencesHandling.Objects,
            SerializationBinder = new VhProjectSerializationBinder()
        };

        /// <summary>
        /// Restricts polymorphic deserialization to the app's own types, primitives and
        /// the allowed containers of those. Anything else named by $type is rejected.
        /// </summary>
        private sealed class VhProjectSerializationBinder : DefaultSerializationBinder
        {
            /// <summary>
            /// The base binder resolves the name first. The check then runs on the resolved type,
            /// so a generic whose arguments name a refused type is refused too.
            /// </summary>
            public override Type BindToType(string? assemblyName, string typeName)
            {
                var type = base.BindToType(assemblyName, typeName);
                if (IsAllowed(type))
                    return type;
                throw new JsonSerializationException(
                    $"Project file contains disallowed type '{typeName}' and cannot be opened.");
            }

            private static bool IsAllowed(Type t)
            {
                // An array passes only if its element type passes. Nested arrays recurse down to
                // the innermost element.
                if (t.IsArray)
                    return t.GetElementType() is { } el && IsAllowed(el);

                // Only these four definitions pass, and every argument must pass as well. For
                // example, Dictionary<string, List<Guid>> is accepted, while List<object> is
                // refused because object is neither primitive nor from this assembly.
                if (t.IsGenericType)
                {
                    var def = t.GetGenericTypeDefinition();
                    if (def != typeof(List<>) && def != typeof(Dictionary<,>) &&
                        def != typeof(System.Collections.ObjectModel.ObservableCollection<>) &&
                        def != typeof(Nullable<>))
                        return false;
                    foreach (var arg in t.GetGenericArguments())
                        if (!IsAllowed(arg)) return false;
                    return true;
                }

                // The app's own model / contract / service types.
                if (t.Assembly == typeof(VhProjectSerializationBinder).Assembly)
                    return true;

                // IsPrimitive covers bool, char and the integer and floating types, but not
                // string, decimal, DateTime or Guid, which is why those are named.
                return t == typeof(string) || t.IsPrimitive || t.IsEnum ||
                    t == typeof(DateTime) || t == typeof(Guid) || t == typeof(decimal);
            }
        }

        public static string Serialize(Project project) =>
            JsonConvert.SerializeObject(project, _jsonSettings);

        public static string SerializeFragment(object value) =>
            JsonConvert.SerializeObject(value, _jsonSettings);

        public static T? DeserializeFragment<T>(string json) where T : class =>
            JsonConvert.DeserializeObject<T>(json, _jsonSettings);

        /// <summary>
        /// Deep-clone any serializable fragment through the app's JSON settings.
        /// </summary>
        public static T DeepCopy<T>(T value) where T : class
        {
            // The copy holds only what the JSON carries. Because nulls are not written, a member
            // that was null keeps whatever value the constructor gives it in the copy.
            var copy = DeserializeFragment<T>(SerializeFragment(value));
            return copy ?? throw new System.InvalidOperationException(
                $"Could not copy {typeof(T).Name}");
        }

        /// <summary>
        /// Puts a wire back into the state held by a fragment taken with SerializeFragment, keeping
        /// the wire's identity, ends and pins: the fragment's own copies of those are not the
        /// sheet's objects.
        /// </summary>
        public static void ApplyWireFragment(FormboardWire wire, string json)
        {
            var state = DeserializeFragment<FormboardWire>(json)
                ?? throw new System.InvalidOperationException("Could not read the wire state.");
            var (startPin, endPin) = (wire.StartPin, wire.EndPin);
            wire.CopyStateFrom(state);
            wire.StartPin = startPin;
            wire.EndPin = endPin;
        }

        /// <summary>
        /// Repair imported connector pin anchors that were emitted at x=±35
        /// instead of x=±30. Detection: a connector without an explicit
        /// pinDiagramView whose Left/Right pins all sit at |x|=35.
        /// </summary>
        public static int RepairImportedConnectorPins(Project project)
        {
            // Counts pins moved, not symbols. A second run finds pins at 30 and changes nothing.
            int repaired = 0;
            foreach (var sheet in project.Sheets)
            {
                var data = sheet.SchematicData;
                if (data == null) continue;
                foreach (var sym in data.Symbols)
                {
                    if (sym.ZukenSource != null) continue;
                    // Only target connectors without an explicit pinDiagramView
                    if (sym.Type != SymbolType.Connector) continue;
                    if (sym.CustomProperties.ContainsKey("pinDiagramView")) continue;

                    var pinsToFix = sym.Pins
                        .Where(p => p.Orientation == PinOrientation.Left
                                 || p.Orientation == PinOrientation.Right)
                        .ToList();
                    // All() is true for an empty list, so without this guard a connector with no
                    // Left/Right pins would count as a match.
                    if (pinsToFix.Count == 0) continue;

                    // Detect the legacy 35 bug: all such pins are exactly at |x|=35.
                    bool allAt35 = pinsToFix.All(p => Math.Abs(Math.Abs(p.Position.X) - 35) < 0.01);
                    if (!allAt35) continue;

                    foreach (var pin in pinsToFix)
                    {
                        // Sign keeps the side: -35 becomes -30 and 35 becomes 30, and Y is kept.
                        // Sign is never 0 here because |x| is about 35.
                        double newX = Math.Sign(pin.Position.X) * 30;
                        pin.Position = new Point2D(newX, pin.Position.Y);
                        repaired++;
                    }
                }
            }
            return repaired;
        }

        /// <summary>
        /// True when the embedded connector has an image and the library copy has none,
        /// so the embedded copy is kept.
        /// </summary>
        public static bool PreferEmbeddedConnector(Connector embedded, Connector library)
            => embedded.HasAnyImage && !library.HasAnyImage;
    }

}
