/*
 * Keeps five sets of upper-case suggestion strings for pin functions, signal types, notes,
 * connector locations and manufacturers. Each set starts with built-in entries and is mirrored
 * into a sorted ObservableCollection for binding. The static constructor builds the collections,
 * fixes the JSON file path under the app storage root, and merges user entries saved earlier into
 * the sets. Each Add or Remove that changes a set rebuilds only that set's collection, then
 * rewrites the file with the non-default entries of all five categories. A failed load stops every
 * later save for the rest of the process.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using IxdeLor.Services;

namespace ECUPinoutManager.Models
{
    public static class AutoCompleteData
    {
        /// <summary>
        /// Assigned in the static constructor before LoadCustomData reads it, so it is already set
        /// when any Add or Remove triggers a save.
        /// </summary>
        private static readonly string _dataPath;
        /// <summary>
        /// Set by the first LoadCustomData call, so the file is merged into the sets at most once
        /// per process.
        /// </summary>
        private static bool _isInitialized = false;
        /// <summary>
        /// Once true, SaveCustomData returns at once. Later additions still reach the sets and
        /// collections but are never written to the file.
        /// </summary>
        private static bool _loadFailed = false;
        
        // Use HashSet for O(1) lookup instead of O(n) Contains
        private static readonly HashSet<string> _notesSet = new()
        {
            "NOT NEEDED", "NOT USED", "ACTIVE LOW", "ACTIVE HIGH", "ACTIVE",
            "DIRECT", "DIRECT TO ECU", "DIRECT TO SENSOR", "SPLICE", "GROUND", "12V", "5V", "SIGNAL", "SHIELD",
            "CAN HIGH", "CAN LOW", "REFERENCE", "POWER", "IGNITION", "BATTERY"
        };
        
        /// <summary>
        /// These live sets hold the built-ins plus user entries. HashSet.Add returning false for a
        /// value already present is what lets the Add methods skip the refresh and save.
        /// </summary>
        private static readonly HashSet<string> _functionsSet = new()
        {
            "GND", "IGN", "ACC", "BATT+", "CAN H", "CAN L", "VSS", "RPM", "TPS", "MAP", "MAF", 
            "ECT", "IAT", "O2S", "INJ", "IGN COIL"
        };
        
        private static readonly HashSet<string> _locationsSet = new()
        {
            "ENGINE BAY", "ENGINE COMPARTMENT", "DASHBOARD", "DASHBOARD BEHIND GLOVE BOX",
            "UNDER DASH DRIVER SIDE", "UNDER DASH PASSENGER SIDE", "FIREWALL", "KICK PANEL DRIVER SIDE",
            "KICK PANEL PASSENGER SIDE", "CENTER CONSOLE", "FUSE BOX", "JUNCTION BOX",
            "TRANSMISSION TUNNEL", "FLOOR PAN", "DRIVER DOOR", "PASSENGER DOOR",
            "REAR BODY", "TAILGATE", "ROOF", "A-PILLAR", "B-PILLAR", "C-PILLAR"
        };
        
        private static readonly HashSet<string> _manufacturersSet = new()
        {
            "TE/AMP", "TE CONNECTIVITY", "MOLEX", "DELPHI", "YAZAKI", "SUMITOMO", "JAE",
            "TYCO", "APTIV", "JST", "DEUTSCH", "BOSCH", "DENSO", "TOYOTA", "HONDA", "GM", "FORD"
        };
        
        private static readonly HashSet<string> _signalTypesSet = new()
        {
            "POWER", "GROUND", "SENSOR", "ACTUATOR", "COMMUNICATION", "CAN BUS", "LIN BUS",
            "IGNITION", "FUEL", "IMMOBILIZER", "SECURITY", "LIGHTING", "CLIMATE",
            "TRANSMISSION", "CRUISE CONTROL", "ABS/TRACTION", "AIRBAG", "AUDIO",
            "INSTRUMENT", "BODY CONTROL", "STARTER", "CHARGING", "COOLING", "EXHAUST",
            "EVAP", "EGR", "VVT", "KNOCK", "O2/AFR", "NOT USED", "UNKNOWN"
        };

        // Exposed as ObservableCollections for WPF binding
        public static ObservableCollection<string> Notes { get; }
        /// <summary>
        /// Only the constructor and the Refresh methods fill these collections. Editing one
        /// directly changes neither its set nor the saved file.
        /// </summary>
        public static ObservableCollection<string> Functions { get; }
        public static ObservableCollection<string> Locations { get; }
        public static ObservableCollection<string> Manufacturers { get; }
        public static ObservableCollection<string> SignalTypes { get; }

        // Add methods store values upper-cased and persist new entries
        public static void AddNote(string note)
        {
            // Blank input is ignored. The duplicate check runs after upper-casing, so "splice"
            // matches the built-in "SPLICE" and nothing is refreshed or saved.
            if (string.IsNullOrWhiteSpace(note)) return;
            var upper = note.ToUpper();
            if (_notesSet.Add(upper))
            {
                RefreshNotes();
                SaveCustomData();
            }
        }

        public static void AddFunction(string function)
        {
            if (string.IsNullOrWhiteSpace(function)) return;
            var upper = function.ToUpper();
            // Example: AddFunction("knock sensor") stores "KNOCK SENSOR", refills Functions in
            // sorted order and rewrites the file, whose Functions list then contains "KNOCK
            // SENSOR". A second identical call does nothing.
            if (_functionsSet.Add(upper))
            {
                RefreshFunctions();
                SaveCustomData();
            }
        }

        public static void AddLocation(string location)
        {
            if (string.IsNullOrWhiteSpace(location)) return;
            var upper = location.ToUpper();
            // Locations and manufacturers persist too: SaveCustomData checks them against default
            // lists it builds locally.
            if (_locationsSet.Add(upper))
            {
                RefreshLocations();
                SaveCustomData();
            }
        }

        public static void AddManufacturer(string manufacturer)
        {
            if (string.IsNullOrWhiteSpace(manufacturer)) return;
            var upper = manufacturer.ToUpper();
            if (_manufacturersSet.Add(upper))
            {
                RefreshManufacturers();
                SaveCustomData();
            }
        }

        public static void AddSignalType(string signalType)
        {
            if (string.IsNullOrWhiteSpace(signalType)) return;
            var upper = signalType.ToUpper();
            if (_signalTypesSet.Add(upper))
            {
                RefreshSignalTypes();
                SaveCustomData();
            }
        }

        // Check if a value is a custom (user-added) entry
        public static bool IsCustomFunction(string function)
        {
            if (string.IsNullOrWhiteSpace(function)) return false;
            // Compares only against the built-in list, not the live set. Any non-blank value that
            // isn't a default returns true, even one never added. Case is ignored through
            // upper-casing.
            return !_defaultFunctions.Contains(function.ToUpper());
        }

        public static bool IsCustomSignalType(string signalType)
        {
            if (string.IsNullOrWhiteSpace(signalType)) return false;
            return !_defaultSignalTypes.Contains(signalType.ToUpper());
        }

        public static bool IsCustomNote(string note)
        {
            if (string.IsNullOrWhiteSpace(note)) return false;
            return !_defaultNotes.Contains(note.ToUpper());
        }

        // Remove custom entries
        public static bool RemoveFunction(string function)
        {
            if (string.IsNullOrWhiteSpace(function)) return false;
            var upper = function.ToUpper();
            // Built-ins can't be removed: "gnd" upper-cases to "GND", matches a default and
            // returns false without touching the set or the file.
            if (_defaultFunctions.Contains(upper)) return false;
            // A custom value that isn't present also returns false. Only an actual removal
            // refreshes and saves.
            if (_functionsSet.Remove(upper))
            {
                RefreshFunctions();
                SaveCustomData();
                return true;
            }
            return false;
        }

        public static bool RemoveSignalType(string signalType)
        {
            if (string.IsNullOrWhiteSpace(signalType)) return false;
            var upper = signalType.ToUpper();
            if (_defaultSignalTypes.Contains(upper)) return false;
            if (_signalTypesSet.Remove(upper))
            {
                RefreshSignalTypes();
                SaveCustomData();
                return true;
            }
            return false;
        }

        public static bool RemoveNote(string note)
        {
            if (string.IsNullOrWhiteSpace(note)) return false;
            var upper = note.ToUpper();
            if (_defaultNotes.Contains(upper)) return false;
            if (_notesSet.Remove(upper))
            {
                RefreshNotes();
                SaveCustomData();
                return true;
            }
            return false;
        }

        // Get list of custom entries for display
        public static List<string> GetCustomFunctions()
        {
            // The live set minus the built-ins, sorted with the default string comparer. The new
            // list can be changed freely without affecting the set.
            return _functionsSet.Where(f => !_defaultFunctions.Contains(f)).OrderBy(x => x).ToList();
        }

        public static List<string> GetCustomSignalTypes()
        {
            return _signalTypesSet.Where(s => !_defaultSignalTypes.Contains(s)).OrderBy(x => x).ToList();
        }

        public static List<string> GetCustomNotes()
        {
            return _notesSet.Where(n => !_defaultNotes.Contains(n)).OrderBy(x => x).ToList();
        }

        // Refresh methods - clear and refill the collections in sorted order
        private static void RefreshNotes()
        {
            // Clearing and refilling keeps the collection in sorted order. Bound views see a
            // reset, then one add per item.
            Notes.Clear();
            foreach (var item in _notesSet.OrderBy(x => x)) Notes.Add(item);
        }

        private static void RefreshFunctions()
        {
            Functions.Clear();
            foreach (var item in _functionsSet.OrderBy(x => x)) Functions.Add(item);
        }

        private static void RefreshLocations()
        {
            Locations.Clear();
            foreach (var item in _locationsSet.OrderBy(x => x)) Locations.Add(item);
        }

        private static void RefreshManufacturers()
        {
            Manufacturers.Clear();
            foreach (var item in _manufacturersSet.OrderBy(x => x)) Manufacturers.Add(item);
        }

        private static void RefreshSignalTypes()
        {
            SignalTypes.Clear();
            foreach (var item in _signalTypesSet.OrderBy(x => x)) SignalTypes.Add(item);
        }

        // Default values for comparison
        private static readonly HashSet<string> _defaultFunctions = new() { "GND", "IGN", "ACC", "BATT+", "CAN H", "CAN L", "VSS", "RPM", "TPS", "MAP", "MAF", "ECT", "IAT", "O2S", "INJ", "IGN COIL" };
        /// <summary>
        /// These copies must stay equal to the seed sets above. Otherwise a built-in would be saved
        /// as custom and become removable, or a seed entry missing here would count as custom.
        /// </summary>
        private static readonly HashSet<string> _defaultSignalTypes = new() { "POWER", "GROUND", "SENSOR", "ACTUATOR", "COMMUNICATION", "CAN BUS", "LIN BUS", "IGNITION", "FUEL", "IMMOBILIZER", "SECURITY", "LIGHTING", "CLIMATE", "TRANSMISSION", "CRUISE CONTROL", "ABS/TRACTION", "AIRBAG", "AUDIO", "INSTRUMENT", "BODY CONTROL", "STARTER", "CHARGING", "COOLING", "EXHAUST", "EVAP", "EGR", "VVT", "KNOCK", "O2/AFR", "NOT USED", "UNKNOWN" };
        private static readonly HashSet<string> _defaultNotes = new() { "NOT NEEDED", "NOT USED", "ACTIVE LOW", "ACTIVE HIGH", "ACTIVE", "DIRECT", "DIRECT TO ECU", "DIRECT TO SENSOR", "SPLICE", "GROUND", "12V", "5V", "SIGNAL", "SHIELD", "CAN HIGH", "CAN LOW", "REFERENCE", "POWER", "IGNITION", "BATTERY" };

        /// <summary>
        /// Collections are built from the seed sets first, so the Refresh calls inside
        /// LoadCustomData have targets to refill.
        /// </summary>
        static AutoCompleteData()
        {
            // Initialize collections once
            Notes = new ObservableCollection<string>(_notesSet.OrderBy(x => x));
            Functions = new ObservableCollection<string>(_functionsSet.OrderBy(x => x));
            Locations = new ObservableCollection<string>(_locationsSet.OrderBy(x => x));
            Manufacturers = new ObservableCollection<string>(_manufacturersSet.OrderBy(x => x));
            SignalTypes = new ObservableCollection<string>(_signalTypesSet.OrderBy(x => x));

            // CreateDirectory also creates any missing parent directories of the root.
            var appDataDir = AppStorage.PinoutRoot;
            if (!Directory.Exists(appDataDir))
            {
                Directory.CreateDirectory(appDataDir);
            }
            _dataPath = Path.Combine(appDataDir, "autocomplete.json");

            // Runs last, after _dataPath is assigned.
            LoadCustomData();
        }

        private static void LoadCustomData()
        {
            // Guard against multiple loads
            if (_isInitialized) return;
            // The flag is set before reading, so a load that fails is not tried again.
            _isInitialized = true;

            // Any read or parse failure leaves only the built-in entries, and the file is then
            // left untouched for the rest of this process.
            try
            {
                if (File.Exists(_dataPath))
                {
                    var json = File.ReadAllText(_dataPath);
                    // JSON property names must match CustomAutoCompleteData, e.g. "Functions". A
                    // document that is literally null deserializes to null and leaves only the
                    // built-ins. Loaded strings go into the sets as stored, without upper-casing
                    // or blank checks.
                    var customData = JsonSerializer.Deserialize<CustomAutoCompleteData>(json);
                    if (customData != null)
                    {
                        // Add to sets (fast HashSet lookup)
                        foreach (var f in customData.Functions) _functionsSet.Add(f);
                        foreach (var s in customData.SignalTypes) _signalTypesSet.Add(s);
                        foreach (var n in customData.Notes) _notesSet.Add(n);
                        foreach (var l in customData.Locations) _locationsSet.Add(l);
                        foreach (var m in customData.Manufacturers) _manufacturersSet.Add(m);
                        
                        // Refresh observable collections
                        RefreshFunctions();
                        // All five collections are rebuilt, because any category may have gained
                        // entries from the file.
                        RefreshSignalTypes();
                        RefreshNotes();
                        RefreshLocations();
                        RefreshManufacturers();
                    }
                }
            }
            catch
            {
                // Ignore load errors, but keep the existing file from being overwritten
                _loadFailed = true;
            }
        }

        private static void SaveCustomData()
        {
            // Returns before building anything, so a file that could not be loaded keeps its
            // contents.
            if (_loadFailed) return;
            try
            {
                // Location and manufacturer built-ins are rebuilt on every save, since the class
                // keeps no default set for them.
                var defaultLocations = new HashSet<string> { "ENGINE BAY", "ENGINE COMPARTMENT", "DASHBOARD", "DASHBOARD BEHIND GLOVE BOX", "UNDER DASH DRIVER SIDE", "UNDER DASH PASSENGER SIDE", "FIREWALL", "KICK PANEL DRIVER SIDE", "KICK PANEL PASSENGER SIDE", "CENTER CONSOLE", "FUSE BOX", "JUNCTION BOX", "TRANSMISSION TUNNEL", "FLOOR PAN", "DRIVER DOOR", "PASSENGER DOOR", "REAR BODY", "TAILGATE", "ROOF", "A-PILLAR", "B-PILLAR", "C-PILLAR" };
                var defaultManufacturers = new HashSet<string> { "TE/AMP", "TE CONNECTIVITY", "MOLEX", "DELPHI", "YAZAKI", "SUMITOMO", "JAE", "TYCO", "APTIV", "JST", "DEUTSCH", "BOSCH", "DENSO", "TOYOTA", "HONDA", "GM", "FORD" };

                // Save only custom (non-default) entries
                var customData = new CustomAutoCompleteData
                {
                    Functions = _functionsSet.Where(f => !_defaultFunctions.Contains(f)).ToList(),
                    SignalTypes = _signalTypesSet.Where(s => !_defaultSignalTypes.Contains(s)).ToList(),
                    Notes = _notesSet.Where(n => !_defaultNotes.Contains(n)).ToList(),
                    Locations = _locationsSet.Where(l => !defaultLocations.Contains(l)).ToList(),
                    Manufacturers = _manufacturersSet.Where(m => !defaultManufacturers.Contains(m)).ToList()
                };
                // Every save writes all five categories and replaces the whole file. With one
                // custom function, Functions holds one string and the other lists are empty.
                var options = new JsonSerializerOptions { WriteIndented = true };
                var json = JsonSerializer.Serialize(customData, options);
                // Write errors are swallowed. The sets keep the change, so the file can lag behind
                // them until a later save succeeds.
                File.WriteAllText(_dataPath, json);
            }
            catch
            {
                // Ignore save errors
            }
        }

        // Custom data structure for saving
        private class CustomAutoCompleteData
        {
            /// <summary>
            /// Lists start empty, so a file that omits a category deserializes with an empty list
            /// for it.
            /// </summary>
            public List<string> Functions { get; set; } = new();
            public List<string> SignalTypes { get; set; } = new();
            public List<string> Notes { get; set; } = new();
            public List<string> Locations { get; set; } = new();
            public List<string> Manufacturers { get; set; } = new();
        }
    }
}
