/*
 * Reads component, pin, attribute, symbol-graphic and wire-color tables from an OLE DB database
 * file and turns them into the app's Connector, WireColorEntry and WireTypeDefinition models.
 * Setting DatabasePath builds the connection string. The test, stats, import, search and explore
 * methods check that string first and return an empty result or a message when it is missing. Each
 * of those methods opens and disposes its own connection, so calls share no state beyond the
 * connection string and can run in any order once a path is set. The connector import loads whole
 * tables into in-memory dictionaries keyed by entry, LPNTR, part number or symbol name, then joins
 * them per component. The wire imports parse entry names or attributes into type definitions, and
 * exceptions end up as log lines, progress text, result text or an empty or partial list instead
 * of being rethrown.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Linq;
using System.Threading.Tasks;
using IxdeLor.Models;

namespace IxdeLor.Services
{
    /// <summary>
    /// Service for importing components from Zuken .mdb database files
    /// </summary>
    public class ZukenImportService
    {
        /// <summary>
        /// Built only by the DatabasePath setter. Every query method tests it for null or empty
        /// before opening a connection, so it alone decides between running real queries and
        /// returning early with an empty result.
        /// </summary>
        private string? _connectionString;
        /// <summary>
        /// Kept for the getter and for the log and report text. Queries go through the connection
        /// string, not through this path.
        /// </summary>
        private string? _databasePath;

        /// <summary>
        /// Set the database path and update connection string
        /// </summary>
        public string? DatabasePath
        {
            get => _databasePath;
            // Assigning null or empty updates the path but leaves the previous connection string
            // in place, so methods keep querying the last non-empty path. Until a non-empty path
            // is set, they all return early.
            set
            {
                _databasePath = value;
                if (!string.IsNullOrEmpty(value))
                {
                    // The path goes into the provider string exactly as given, and no connection
                    // is opened here. A bad path only shows up later, when a method calls
                    // OpenAsync.
                    _connectionString = $"Provider=Microsoft.ACE.OLEDB.12.0;Data Source={value}";
                }
            }
        }

        private void Log(string message)
        {
            // Every message from this class goes to the shared log under the same fixed category
            // string, so the whole import trail can be filtered in one place.
            LogService.Info("ZukenImport", message);
        }

        /// <summary>
        /// Test the database connection
        /// </summary>
        public async Task<(bool Success, string Message)> TestConnectionAsync()
        {
            // Checks the connection string rather than DatabasePath, so the answer reflects the
            // last non-empty path that was set.
            if (string.IsNullOrEmpty(_connectionString))
                return (false, "Database path not set");

            try
            {
                using var conn = new OleDbConnection(_connectionString);
                await conn.OpenAsync();

                using var cmd = new OleDbCommand("SELECT COUNT(*) FROM ComponentData", conn);
                // A null scalar falls back to 0. Any exception from opening or querying lands in
                // the catch below, and the exception text is returned in the message.
                var count = (int)(await cmd.ExecuteScalarAsync() ?? 0);

                // N0 inserts group separators for the current culture, so 12345 shows as 12,345
                // under an English culture.
                return (true, $"Connected successfully. Found {count:N0} components.");
            }
            catch (Exception ex)
            {
                return (false, $"Connection failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Get database statistics
        /// </summary>
        public async Task<ZukenDatabaseStats> GetDatabaseStatsAsync()
        {
            // Each count keeps its default unless its query succeeds, and Error stays unset unless
            // one query throws.
            var stats = new ZukenDatabaseStats();

            if (string.IsNullOrEmpty(_connectionString))
                return stats;

            // The five counts run one after another on one open connection. If one throws, the
            // later ones are skipped, the earlier ones keep their values, and the exception
            // message goes into Error.
            try
            {
                using var conn = new OleDbConnection(_connectionString);
                await conn.OpenAsync();

                // Total components
                using (var cmd = new OleDbCommand("SELECT COUNT(*) FROM ComponentData", conn))
                {
                    stats.TotalComponents = (int)(await cmd.ExecuteScalarAsync() ?? 0);
                }

                // Connectors only
                using (var cmd = new OleDbCommand("SELECT COUNT(*) FROM ComponentData WHERE Class='CONNECTORS'", conn))
                {
                    // Class is compared as an exact literal in SQL, so only rows whose Class is
                    // exactly CONNECTORS are counted. That is a narrower set than the three
                    // classes the connector import loads.
                    stats.ConnectorCount = (int)(await cmd.ExecuteScalarAsync() ?? 0);
                }

                // Wire components (WIRE, CABLE, WIRE GROUP classes)
                using (var cmd = new OleDbCommand("SELECT COUNT(*) FROM ComponentData WHERE Class IN ('WIRE', 'CABLE', 'WIRE GROUP')", conn))
                {
                    // Uses the same three classes that both wire imports select, so this count
                    // equals the number of ComponentData rows they read.
                    stats.WireCount = (int)(await cmd.ExecuteScalarAsync() ?? 0);
                }

                // Wire color codes
                using (var cmd = new OleDbCommand("SELECT COUNT(*) FROM WireColorCodes", conn))
                {
                    stats.WireColorCount = (int)(await cmd.ExecuteScalarAsync() ?? 0);
                }

                // Pins
                using (var cmd = new OleDbCommand("SELECT COUNT(*) FROM Pin", conn))
                {
                    stats.PinCount = (int)(await cmd.ExecuteScalarAsync() ?? 0);
                }
            }
            catch (Exception ex)
            {
                // Only the message is kept, so the caller gets whatever counts were filled before
                // the failure, together with Error.
                stats.Error = ex.Message;
            }

            return stats;
        }

        /// <summary>
        /// Import connectors from the Zuken database
        /// </summary>
        public async Task<List<Connector>> ImportConnectorsAsync(IProgress<(int current, int total, string status)>? progress = null)
        {
            // Filled only in the final conversion loop. A failure in any loading step returns this
            // list empty, and a failure midway through conversion returns the connectors built so
            // far.
            var connectors = new List<Connector>();

            if (string.IsNullOrEmpty(_connectionString))
            {
                Log("No connection string set");
                return connectors;
            }

            try
            {
                Log($"Connecting to database: {_databasePath}");

                using var conn = new OleDbConnection(_connectionString);
                await conn.OpenAsync();
                Log("Connected successfully");

                // STEP 1: Load ALL connector-related component data
                progress?.Report((0, 100, "Loading components from database..."));
                // Holds one typed record per ComponentData row of the three selected classes. Null
                // columns become empty strings so later steps never need null checks.
                var connectorEntries = new List<ZukenComponentData>();

                // Include CONNECTORS, TERMINAL CRIMPS/CONTACTS, and SPLICE (junction boxes, ring terminals, etc.)
                using (var cmd = new OleDbCommand(@"
                    SELECT ENTRY, VERSION, Description, DeviceLetterCode,
                           MfgPN, Supplier, ArticleNumber, Class, LPNTR
                    FROM ComponentData
                    WHERE Class IN ('CONNECTORS', 'TERMINAL CRIMPS/CONTACTS', 'SPLICE')", conn))
                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        connectorEntries.Add(new ZukenComponentData
                        {
                            Entry = reader["ENTRY"]?.ToString() ?? "",
                            Version = reader["VERSION"]?.ToString() ?? "",
                            Description = reader["Description"]?.ToString() ?? "",
                            DeviceLetterCode = reader["DeviceLetterCode"]?.ToString() ?? "",
                            MfgPN = reader["MfgPN"]?.ToString() ?? "",
                            Supplier = reader["Supplier"]?.ToString() ?? "",
                            ArticleNumber = reader["ArticleNumber"]?.ToString() ?? "",
                            Class = reader["Class"]?.ToString() ?? "",
                            LPNTR = reader["LPNTR"]?.ToString() ?? ""
                        });
                    }
                }

                Log($"Loaded {connectorEntries.Count} component entries");

                // STEP 2: Load ALL pins
                progress?.Report((10, 100, "Loading pin definitions..."));
                // The outer key is the Pin table's ENTRY and the inner key is PHYSPIN, both
                // compared case-insensitively. Components later look themselves up here by their
                // LPNTR value, not by their own entry name.
                var pinsByEntry = new Dictionary<string, Dictionary<string, ZukenPin>>(StringComparer.OrdinalIgnoreCase);
                int totalPinRows = 0;

                // The whole Pin table is read in one pass rather than queried once per component.
                // The join then happens in memory during conversion.
                using (var cmd = new OleDbCommand("SELECT ENTRY, PHYSPIN, PINNAME FROM Pin", conn))
                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        // Counts every row read, including rows skipped below. The logged
                        // difference therefore also counts rows dropped for an empty entry or pin
                        // number, not only repeated pins.
                        totalPinRows++;
                        var entry = reader["ENTRY"]?.ToString()?.Trim() ?? "";
                        if (!string.IsNullOrEmpty(entry))
                        {
                            // The inner dictionary is created before the pin number is checked. An
                            // entry whose rows all lack PHYSPIN still appears here, with an empty
                            // pin set.
                            if (!pinsByEntry.ContainsKey(entry))
                                pinsByEntry[entry] = new Dictionary<string, ZukenPin>(StringComparer.OrdinalIgnoreCase);

                            // KEY IMPROVEMENT: Use PHYSPIN as the key to deduplicate
                            var physPin = reader["PHYSPIN"]?.ToString()?.Trim() ?? "";
                            // The first row wins for a repeated pin. Given rows (E1, 3, A) then
                            // (E1, 3, B), pin 3 keeps the name A and the second row is ignored.
                            if (!string.IsNullOrEmpty(physPin) && !pinsByEntry[entry].ContainsKey(physPin))
                            {
                                pinsByEntry[entry][physPin] = new ZukenPin
                                {
                                    PhysPin = physPin,
                                    PinName = reader["PINNAME"]?.ToString()?.Trim() ?? ""
                                };
                            }
                        }
                    }
                }
                // Sum of the inner dictionary sizes, which is the number of pins left after empty
                // and repeated ones were skipped.
                var uniquePinCount = pinsByEntry.Values.Sum(d => d.Count);
                Log($"Loaded {uniquePinCount} unique pins for {pinsByEntry.Count} components (from {totalPinRows} total rows, {totalPinRows - uniquePinCount} duplicates removed)");

                // STEP 3: Load ALL attributes (datasheets, specs, pinouts)
                progress?.Report((20, 100, "Loading component attributes..."));
                // Outer keys use the default case-sensitive comparer, so lookups by entry.Entry
                // must match the ENTRY text exactly. Attribute names inside each entry compare
                // case-insensitively.
                var attributesByEntry = new Dictionary<string, Dictionary<string, string>>();

                // Load directly from main database (attributes are in ComponentAttribute table)
                using (var cmd = new OleDbCommand("SELECT ENTRY, AttributeName, AttributeValue FROM ComponentAttribute", conn))
                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    // Counts each stored name/value pair as it is written. A repeated attribute
                    // name is counted every time even though the dictionary keeps only one value.
                    int attrCount = 0;
                    while (await reader.ReadAsync())
                    {
                        var entry = reader["ENTRY"]?.ToString() ?? "";
                        var attrName = reader["AttributeName"]?.ToString() ?? "";
                        var attrValue = reader["AttributeValue"]?.ToString() ?? "";

                        // A component gets a dictionary even when all its attributes are empty, so
                        // later TryGetValue calls can succeed and return an empty set.
                        if (!attributesByEntry.ContainsKey(entry))
                            attributesByEntry[entry] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                        if (!string.IsNullOrEmpty(attrName) && !string.IsNullOrEmpty(attrValue))
                        {
                            // Uses assignment rather than Add, so when one entry has the same
                            // attribute name twice, the later row's value replaces the earlier one
                            // instead of throwing.
                            attributesByEntry[entry][attrName] = attrValue;
                            attrCount++;
                        }
                    }
                    Log($"Loaded {attrCount} attributes for {attributesByEntry.Count} components");
                }

                // STEP 4: Load connector images from SymbolGraphic
                progress?.Report((25, 100, "Loading connector images..."));
                // Both maps keep the first image stored under a key. The order of imageClasses,
                // and of rows within each query, therefore decides which image a part ends up
                // with.
                var imagesByPartNumber = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
                var imagesBySymbolName = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

                // IMPROVED: Load ALL image types - full connector images, terminal views, doc symbols, AND wire color codes
                var imageClasses = new[] { "CONNECTOR IMAGES", "CONNECTOR VIEWS", "TERMINAL IMAGES", "TERMINAL VIEWS", "DOCUMENTATION SYMBOLS FOR CONNECTORS", "CIRCULAR CONNECTOR INSERT ARRANGMENT VIEWS", "Connector Side Views", "SPLICE" };
                // Each image class is queried separately in this order, and that order is the
                // priority order for the first-wins maps above.
                foreach (var imageClass in imageClasses)
                {
                    // Joins each symbol to its graphic through the symbol's LPNTR and filters in
                    // SQL to GraphicType 8 with data longer than 1000. The loop then also requires
                    // the byte array to be longer than 100.
                    using (var cmd = new OleDbCommand($@"SELECT sd.ENTRY as SymbolName, sg.GraphicData
                          FROM SymbolData sd
                          INNER JOIN SymbolGraphic sg ON sd.LPNTR = sg.ENTRY
                          WHERE sd.Class = '{imageClass}' AND sg.GraphicType = 8 AND LEN(sg.GraphicData) > 1000", conn))
                    using (var reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            var symbolName = reader["SymbolName"]?.ToString() ?? "";
                            // A value that is not a byte array becomes null through the as cast
                            // and is skipped.
                            var rawData = reader["GraphicData"] as byte[];

                            if (rawData != null && rawData.Length > 100)
                            {
                                // Returns the bytes from an embedded PNG or JPEG signature onward,
                                // or null when no signature sits near the start. In the null case
                                // this symbol contributes no image.
                                var imageData = ExtractImageFromGraphicData(rawData);
                                if (imageData != null)
                                {
                                    // Store by symbol name (prefix format) - for exact matches
                                    if (!imagesBySymbolName.ContainsKey(symbolName))
                                        imagesBySymbolName[symbolName] = imageData;

                                    // IMPROVED: Extract part number by removing view suffixes and store it
                                    var partNumber = ExtractPartNumberFromSymbolName(symbolName);
                                    // The image is stored a second time under the symbol name with
                                    // its view suffix removed. For example, PT06A08-15S00 LOADING
                                    // VIEW-M also becomes reachable as PT06A08-15S00, which is the
                                    // key strategy 1 looks up by component entry.
                                    if (!string.IsNullOrEmpty(partNumber) && !imagesByPartNumber.ContainsKey(partNumber))
                                    {
                                        imagesByPartNumber[partNumber] = imageData;
                                    }
                                }
                            }
                        }
                    }
                }
                Log($"Loaded {imagesByPartNumber.Count} connector images (by part number), {imagesBySymbolName.Count} by symbol name");

                // STEP 5: Convert to Connector model
                int processed = 0;
                // Progress for this conversion phase spans 30 to 100 percent. The loading steps
                // before it reported 0, 10, 20 and 25.
                int total = connectorEntries.Count;
                Log($"Converting {total} entries to Connector model...");

                foreach (var entry in connectorEntries)
                {
                    processed++;

                    // Reports every 500 rows and once more at the last row, so large imports do
                    // not flood the progress handler.
                    if (processed % 500 == 0 || processed == total)
                    {
                        // Maps the processed fraction onto 30–100. For 500 of 2000: 0.25 × 70 =
                        // 17.5, truncated to 17, plus 30 gives 47. The last row gives 70 + 30 =
                        // 100.
                        int percent = (int)((processed / (double)total) * 70) + 30;
                        progress?.Report((percent, 100, $"Processing {processed:N0} of {total:N0}..."));
                    }

                    // Determine connector type from class and device letter code
                    var connectorType = entry.Class switch
                    {
                        "TERMINAL CRIMPS/CONTACTS" => "Terminal",
                        "SPLICE" => "Splice",
                        _ => GetConnectorType(entry.DeviceLetterCode)
                    };

                    // Starts from the ComponentData row. Each import creates a fresh Guid, so the
                    // same part gets a new Id every run. Manufacturer comes from Supplier or a
                    // part-number prefix, and gender from the device letter code. A
                    // ConnectorGender attribute then overrides gender with Male, Female or Dual
                    // when it matches case-insensitively, or with its raw text otherwise.
                    var connector = new Connector
                    {
                        Id = Guid.NewGuid(),
                        PartNumber = entry.Entry,
                        Manufacturer = GetManufacturerFromEntry(entry),
                        Description = entry.Description,
                        Type = connectorType,
                        Gender = GetGenderFromDeviceCode(entry.DeviceLetterCode),
                        Tags = new List<string>()
                    };

                    // Add class as tag
                    if (!string.IsNullOrEmpty(entry.Class))
                        connector.Tags.Add(entry.Class);
                    // Class and device letter code are the first tags. Attribute values appended
                    // later are not checked for repeats, so a part with the same ConSeries and
                    // Series text carries that tag twice.
                    if (!string.IsNullOrEmpty(entry.DeviceLetterCode))
                        connector.Tags.Add(entry.DeviceLetterCode);

                    // Add attributes if available
                    if (attributesByEntry.TryGetValue(entry.Entry, out var attrs))
                    {
                        // Map Zuken attribute names to standard properties
                        if (attrs.TryGetValue("ConnectorGender", out var gender) && !string.IsNullOrEmpty(gender))
                            connector.Gender = gender.ToUpper() == "MALE" ? "Male" : gender.ToUpper() == "FEMALE" ? "Female" : gender.ToUpper() == "DUAL" ? "Dual" : gender;

                        // Positions is set only when ConnectorPinTot parses as an int, and it is
                        // stored normalized, so 08 becomes 8. If it is not set here, the pin count
                        // further down may fill it.
                        if (attrs.TryGetValue("ConnectorPinTot", out var pinCount) && int.TryParse(pinCount, out var pins))
                            connector.Positions = pins.ToString();

                        // The Supplier attribute overrides whatever GetManufacturerFromEntry
                        // chose, including a guess from the part-number prefix.
                        if (attrs.TryGetValue("Supplier", out var supplier) && !string.IsNullOrEmpty(supplier))
                            connector.Manufacturer = supplier;

                        if (attrs.TryGetValue("ConSeries", out var series) && !string.IsNullOrEmpty(series))
                            connector.Tags.Add(series);

                        // From here on, each property is written only when its attribute is
                        // present and non-empty, or parses as a number. In each pair, the first
                        // name that qualifies wins. For example, Cost "n/a" with Price_Cost 2.5
                        // gives Price 2.5, because the first parse fails.
                        if (attrs.TryGetValue(".HYPERLINK", out var datasheet) && !string.IsNullOrEmpty(datasheet))
                            connector.Datasheet = datasheet;

                        // Additional Zuken-specific attributes
                        // Termination style - check CONTACTTYPE first (ring, spade, disconnect) then TerminationStyle (LX, GT, SV)
                        if (attrs.TryGetValue("CONTACTTYPE", out var contactType) && !string.IsNullOrEmpty(contactType))
                            connector.Termination = contactType;
                        else if (attrs.TryGetValue("TerminationStyle", out var termStyle) && !string.IsNullOrEmpty(termStyle))
                            connector.Termination = termStyle;

                        // System/family info
                        if (attrs.TryGetValue("ComponentGroup", out var compGroup) && !string.IsNullOrEmpty(compGroup))
                            connector.Tags.Add(compGroup);

                        // Material/plating - check MatPlate first (AUS = Gold, AGS = Silver, TIS = Tin)
                        if (attrs.TryGetValue("MatPlate", out var matPlate) && !string.IsNullOrEmpty(matPlate))
                            connector.Material = matPlate;
                        else if (attrs.TryGetValue("Material", out var material) && !string.IsNullOrEmpty(material))
                            connector.Material = material;

                        // Color - check connColor first, then COLOR (for ring terminals etc)
                        if (attrs.TryGetValue("connColor", out var connColor) && !string.IsNullOrEmpty(connColor))
                            connector.Color = connColor;
                        else if (attrs.TryGetValue("COLOR", out var color) && !string.IsNullOrEmpty(color))
                            connector.Color = color;

                        // Current rating
                        if (attrs.TryGetValue("CurrentRating", out var currentRating) && double.TryParse(currentRating, out var amps))
                            connector.CurrentRating = amps;

                        // Cost/Price
                        if (attrs.TryGetValue("Cost", out var cost) && double.TryParse(cost, out var price))
                            connector.Price = price;
                        else if (attrs.TryGetValue("Price_Cost", out var priceCost) && double.TryParse(priceCost, out var price2))
                            connector.Price = price2;

                        // Mounting style
                        if (attrs.TryGetValue("MountingStyle", out var mounting) && !string.IsNullOrEmpty(mounting))
                            connector.MountingType = mounting;

                        // Part series/family
                        if (attrs.TryGetValue("Series", out var partSeries) && !string.IsNullOrEmpty(partSeries))
                            connector.Tags.Add(partSeries);

                        // Brand family
                        if (attrs.TryGetValue("BrandFamily", out var brandFamily) && !string.IsNullOrEmpty(brandFamily))
                            connector.Tags.Add(brandFamily);
                    }

                    // Add pins from Pin table, deduplicated by physical pin number
                    var lpntr = entry.LPNTR?.Trim() ?? "";
                    // Pins are found through the component's trimmed LPNTR, which points at a
                    // Pin-table ENTRY. A component with no LPNTR or no matching pins is left
                    // without pins from this step, and its Positions comes only from attributes.
                    if (!string.IsNullOrEmpty(lpntr) && pinsByEntry.TryGetValue(lpntr, out var pinDict))
                    {
                        // KEY IMPROVEMENT: Order by numeric physical pin for consistent ordering
                        var pins = pinDict.Values
                            .OrderBy(p => int.TryParse(p.PhysPin, out int num) ? num : 9999)
                            .ThenBy(p => p.PhysPin)
                            .ToList();

                        // KEY IMPROVEMENT: Recalculate Positions from actual count if not set by attributes
                        if (string.IsNullOrEmpty(connector.Positions))
                        {
                            // The pin count fills Positions only when ConnectorPinTot did not.
                            // Pins were sorted numerically first: a numeric pin sorts by its
                            // value, anything else sorts as 9999 and then by text, so 10, 2, A
                            // becomes 2, 10, A.
                            connector.Positions = pins.Count.ToString();
                        }

                        // Each unique pin becomes one ConnectorPin in that sorted order. Both
                        // number and name were already trimmed when loaded.
                        connector.PinConfiguration = pins.Select(p => new ConnectorPin
                        {
                            Number = p.PhysPin,
                            Name = p.PinName ?? ""
                        }).ToList();
                    }

                    // Add image if available
                    // Strategy 1: Try exact part number match (entry.Entry)
                    byte[]? connectorImageData = null;
                    // Strategy 1 needs the component's ENTRY to equal a symbol name after its view
                    // suffix was stripped, compared case-insensitively.
                    if (imagesByPartNumber.TryGetValue(entry.Entry, out connectorImageData))
                    {
                        connector.ImageData = connectorImageData;
                    }
                    // Strategy 2: Use PREVIEW_SYMBOL attribute if available
                    else if (attributesByEntry.TryGetValue(entry.Entry, out var connAttrs) &&
                             connAttrs.TryGetValue(".PREVIEW_SYMBOL", out var previewSymbol) &&
                             !string.IsNullOrEmpty(previewSymbol) &&
                             imagesBySymbolName.TryGetValue(previewSymbol, out connectorImageData))
                    {
                        // Strategy 2 runs only when strategy 1 found nothing. It takes the
                        // .PREVIEW_SYMBOL attribute as a full symbol name, suffix included,
                        // matched case-insensitively.
                        connector.ImageData = connectorImageData;
                    }

                    // Every loaded row yields exactly one connector, whether or not pins,
                    // attributes or an image were found for it.
                    connectors.Add(connector);
                }

                // These summary counts feed only the log and the final progress message. The image
                // count goes through the model's HasViewImage for the main view rather than
                // reading ImageData directly.
                var withPins = connectors.Count(c => c.PinConfiguration?.Count > 0);
                var withDatasheets = connectors.Count(c => !string.IsNullOrEmpty(c.Datasheet));
                var withDescriptions = connectors.Count(c => !string.IsNullOrEmpty(c.Description));
                var withImages = connectors.Count(c => c.HasViewImage(ConnectorViewType.Main));
                Log($"Import complete: {connectors.Count} total, {withPins} with pins, {withDatasheets} with datasheets, {withDescriptions} with descriptions, {withImages} with images");
                progress?.Report((100, 100, $"Import complete. {connectors.Count:N0} connectors ({withPins:N0} with pins, {withImages:N0} with images)."));
            }
            catch (Exception ex)
            {
                // A failure is reported only through progress, with total 0 and the exception
                // text, and is not logged. The method still returns the list as filled so far.
                progress?.Report((0, 0, $"Error: {ex.Message}"));
            }

            return connectors;
        }

        /// <summary>
        /// Import wire color codes from Zuken and convert to new WireColorEntry model
        /// </summary>
        public async Task<List<WireColorEntry>> ImportWireColorsAsync(IProgress<(int current, int total, string status)>? progress = null)
        {
            var colors = new List<WireColorEntry>();

            if (string.IsNullOrEmpty(_connectionString))
            {
                Log("No connection string for wire colors import");
                return colors;
            }

            try
            {
                Log("Starting wire colors import...");
                using var conn = new OleDbConnection(_connectionString);
                await conn.OpenAsync();

                progress?.Report((0, 100, "Loading wire colors from database..."));

                // Zuken WireColorCodes table columns: ColorCode, Color, Font_Color, DESCRIPTION_44, DESCRIPTION_20, Orientation

                int totalCount;
                // Counts rows with a non-null name to use as the progress denominator. Names made
                // only of whitespace are counted here but skipped below, so the percentages can
                // stay under 100 until the final report.
                using (var countCmd = new OleDbCommand("SELECT COUNT(*) FROM WireColorCodes WHERE DESCRIPTION_44 IS NOT NULL", conn))
                {
                    totalCount = (int)(await countCmd.ExecuteScalarAsync() ?? 0);
                }

                // Query actual Zuken columns - ColorCode (numeric), Color (int), DESCRIPTION_44 (name)
                using (var cmd = new OleDbCommand("SELECT Color, ColorCode, DESCRIPTION_44 FROM WireColorCodes WHERE DESCRIPTION_44 IS NOT NULL ORDER BY ColorCode", conn))
                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    // order becomes each kept color's DisplayOrder and advances only for kept
                    // rows. The ColorCode sort in the query therefore fixes the display sequence
                    // with no gaps.
                    int order = 0;
                    int processed = 0;
                    int stripedCount = 0;

                    while (await reader.ReadAsync())
                    {
                        var colorValue = reader["Color"];
                        var description = reader["DESCRIPTION_44"]?.ToString() ?? "";

                        if (string.IsNullOrWhiteSpace(description)) continue;

                        processed++;
                        // Reports every 20 kept rows. For example, 40 of 200 gives 40 / 200 × 100
                        // = 20 percent.
                        if (processed % 20 == 0)
                        {
                            int percent = (int)((processed / (double)totalCount) * 100);
                            progress?.Report((percent, 100, $"Processing color {processed} of {totalCount}..."));
                        }

                        // Try to parse as striped/combo code
                        var stripedEntry = WireColorEntry.ParseColorCode(description, order);
                        // ParseColorCode decides among three outcomes. Null falls back to the raw
                        // description, a striped result is added as returned, and a solid result
                        // is rebuilt with a new Id and a hex looked up from the description.
                        if (stripedEntry != null)
                        {
                            if (stripedEntry.IsStriped)
                            {
                                // stripedCount feeds only the summary log and the progress text.
                                stripedCount++;
                                // Include striped codes as they're part of AVSS/SXL wire systems
                                colors.Add(stripedEntry);
                                // Note: Striped codes intentionally NOT logged to avoid console lag on 218+ codes
                            }
                            else
                            {
                                // Derive the hex color from the color name
                                var hexColor = ConvertZukenColorToHex(colorValue, description);
                                // Name and Abbreviation come from the parsed entry, but HexColor
                                // is derived from the whole DESCRIPTION_44 text rather than the
                                // parsed name.
                                colors.Add(new WireColorEntry
                                {
                                    Id = Guid.NewGuid(),
                                    Name = stripedEntry.Name,
                                    HexColor = hexColor,
                                    Abbreviation = stripedEntry.Abbreviation,
                                    DisplayOrder = order
                                });
                            }
                        }
                        else
                        {
                            // Fall back to raw description parsing
                            var hexColor = ConvertZukenColorToHex(colorValue, description);
                            // The fallback keeps the raw description as the name and derives both
                            // the hex value and the three-letter abbreviation from it through
                            // WireColorCode.
                            colors.Add(new WireColorEntry
                            {
                                Id = Guid.NewGuid(),
                                Name = description,
                                HexColor = hexColor,
                                Abbreviation = GetColorAbbreviation(description),
                                DisplayOrder = order
                            });
                        }
                        order++;
                    }

                    Log($"Imported {colors.Count} wire colors ({stripedCount} striped)");
                    progress?.Report((100, 100, $"Imported {colors.Count:N0} wire colors ({stripedCount} striped)"));
                }
            }
            catch (Exception ex)
            {
                // Errors are logged with their stack trace but not reported through progress. The
                // caller gets the colors added before the failure.
                Log($"Error importing wire colors: {ex.Message}\n{ex.StackTrace}");
            }

            return colors;
        }

        /// <summary>
        /// Import wire components and aggregate into unique wire types with available color codes
        /// PARSES INDIVIDUAL WIRE ENTRIES: e.g., "AVSS 0.35 RD" → Type: AVSS, Gauge: 0.35, Color: RD
        /// </summary>
        public async Task<List<WireTypeDefinition>> ImportWireTypesAsync(IProgress<(int current, int total, string status)>? progress = null)
        {
            // Replaced only at the very end from wireTypeGroups. Any failure after the connection
            // opens therefore returns an empty list, even if groups were partly built.
            var wireTypes = new List<WireTypeDefinition>();

            if (string.IsNullOrEmpty(_connectionString))
            {
                Log("No connection string for wire types import");
                return wireTypes;
            }

            try
            {
                Log("Starting wire types import (flat model)...");
                using var conn = new OleDbConnection(_connectionString);
                await conn.OpenAsync();

                // STEP 1: Load all wire entries from ComponentData
                progress?.Report((0, 100, "Loading wire entries from database..."));
                // Only ENTRY is parsed later. Description, class and LPNTR are carried along in
                // the tuple.
                var wireEntries = new List<(string Entry, string Description, string Class, string LPNTR)>();

                using (var cmd = new OleDbCommand(@"
                    SELECT ENTRY, Description, Class, LPNTR
                    FROM ComponentData
                    WHERE Class IN ('WIRE', 'CABLE', 'WIRE GROUP')", conn))
                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        var entry = reader["ENTRY"]?.ToString() ?? "";
                        var description = reader["Description"]?.ToString() ?? "";
                        var wireClass = reader["Class"]?.ToString() ?? "";
                        var lpntr = reader["LPNTR"]?.ToString() ?? "";

                        // Rows with an empty ENTRY are dropped, since the parser has nothing to
                        // work on.
                        if (!string.IsNullOrEmpty(entry))
                        {
                            wireEntries.Add((entry, description, wireClass, lpntr));
                        }
                    }
                }

                Log($"Found {wireEntries.Count} wire entries");
                progress?.Report((20, 100, "Loading wire color symbols..."));

                // STEP 2: Load SymbolData entries that match wire color patterns
                var wireColorSymbols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // This lookup has its own try, so a failing SymbolData query only logs a line and
                // the wire import carries on.
                try
                {
                    using (var cmd = new OleDbCommand(@"
                        SELECT ENTRY FROM SymbolData WHERE Class LIKE '%WIRE%' OR ENTRY LIKE 'AWG-%' OR ENTRY LIKE '%/%'", conn))
                    using (var reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            var entry = reader["ENTRY"]?.ToString() ?? "";
                            if (!string.IsNullOrEmpty(entry))
                            {
                                // Match patterns like "AWG-16 CU/BK", "GXL-0.35 CU/RD", "BK", "WH/RD"
                                if (entry.Contains("/") || entry.StartsWith("AWG-"))
                                {
                                    // The query also returns symbols whose Class contains WIRE,
                                    // but only names containing a slash or starting with AWG- are
                                    // kept. A WIRE-class symbol named BK is not added.
                                    wireColorSymbols.Add(entry);
                                }
                            }
                        }
                        Log($"Found {wireColorSymbols.Count} wire color symbols");
                    }
                }
                catch (Exception ex)
                {
                    Log($"Could not query SymbolData: {ex.Message}");
                }

                progress?.Report((40, 100, "Parsing wire types and colors..."));

                // STEP 3: Parse individual wire entries and extract type + color info
                // AVSS 0.35 RD → Type: AVSS, Gauge: 0.35, Color: RD
                // GXL 0.50 BU → Type: GXL, Gauge: 0.50, Color: BU
                var wireTypeGroups = new Dictionary<string, WireTypeDefinition>(StringComparer.OrdinalIgnoreCase);
                int processed = 0;

                foreach (var (entry, description, wireClass, lpntr) in wireEntries)
                {
                    processed++;
                    // Parsing progress spans 40 to 90 percent and is reported every 50 entries.
                    if (processed % 50 == 0)
                    {
                        // For 100 of 400 entries: 0.25 × 50 = 12.5, truncated to 12, plus 40 gives
                        // 52.
                        int percent = (int)((processed / (double)wireEntries.Count) * 50) + 40;
                        progress?.Report((percent, 100, $"Processing {processed} of {wireEntries.Count}..."));
                    }

                    // Parse wire entry to extract type, gauge, and color
                    var parsed = ParseWireEntry(entry);
                    // An entry is skipped only when no type can be found. Entries without a gauge
                    // or color still create or join a type group.
                    if (parsed == null) continue;

                    var (wireTypeName, gauge, colorName, stripeName) = parsed.Value;

                    // Get or create wire type group
                    if (!wireTypeGroups.TryGetValue(wireTypeName, out var wireTypeGroup))
                    {
                        wireTypeGroup = new WireTypeDefinition
                        {
                            Id = Guid.NewGuid(),
                            Name = wireTypeName,
                            Description = $"{wireTypeName} wire type"
                        };
                        // Groups are keyed case-insensitively. A name found through the fallback
                        // keeps its first spelling, so xyz 1 RD followed by XYZ 2 BK share one
                        // definition named xyz.
                        wireTypeGroups[wireTypeName] = wireTypeGroup;
                    }

                    // Add gauge if not already set
                    if (string.IsNullOrEmpty(wireTypeGroup.DefaultGauge) && !string.IsNullOrEmpty(gauge))
                    {
                        // The first gauge seen wins. After AVSS 0.35 RD and then AVSS 0.50 BU,
                        // DefaultGauge stays at 0.35 mm² as formatted by FormatGauge.
                        wireTypeGroup.DefaultGauge = FormatGauge(gauge);
                    }

                    // Add color to available colors
                    if (!string.IsNullOrEmpty(colorName))
                    {
                        // Color names arrive title-cased from ParseWireEntry, so RD arrives as Rd,
                        // and WireColorCode maps them to letter codes.
                        var letterCode = WireColorCode.GetLetterCode(colorName);
                        string colorCode;

                        if (!string.IsNullOrEmpty(stripeName))
                        {
                            var stripeCode = WireColorCode.GetLetterCode(stripeName);
                            // A striped wire is stored as main/stripe: the letter codes for the
                            // parsed Cu and Bk, joined by a slash.
                            colorCode = $"{letterCode}/{stripeCode}";
                        }
                        else
                        {
                            colorCode = letterCode;
                        }

                        // Duplicate codes are skipped case-insensitively, so each type lists each
                        // color once.
                        if (!wireTypeGroup.AvailableColors.Contains(colorCode, StringComparer.OrdinalIgnoreCase))
                        {
                            wireTypeGroup.AvailableColors.Add(colorCode);
                        }
                    }
                }

                // Sort colors: solid first (CU/WH, RD, etc.), then striped (CU/BK/RD)
                foreach (var wireType in wireTypeGroups.Values)
                {
                    // Codes without a slash sort before striped ones, and each group then sorts by
                    // string value. RD, BK/RD, BK becomes BK, RD, BK/RD.
                    wireType.AvailableColors = wireType.AvailableColors
                        .OrderBy(c => c.Contains('/') ? 1 : 0)
                        .ThenBy(c => c)
                        .ToList();
                }

                // Types come back sorted by name, and only at this point is the result list
                // filled.
                wireTypes = wireTypeGroups.Values.OrderBy(w => w.Name).ToList();
                var totalColors = wireTypes.Sum(w => w.AvailableColors.Count);
                // A code counts as striped when it contains a slash.
                var stripedColors = wireTypes.Sum(w => w.AvailableColors.Count(c => c.Contains('/')));
                Log($"Created {wireTypes.Count} wire type definitions with {totalColors} color codes ({stripedColors} striped)");
                progress?.Report((100, 100, $"Imported {wireTypes.Count:N0} wire types ({totalColors:N0} colors, {stripedColors:N0} striped)"));
            }
            catch (Exception ex)
            {
                Log($"Error importing wire types: {ex.Message}\n{ex.StackTrace}");
            }

            return wireTypes;
        }

        /// <summary>
        /// Infer color name from common wire color abbreviations
        /// </summary>
        private string GetColorNameFromAbbreviation(string abbrev)
        {
            // Empty input returns Unknown without calling WireColorCode.
            if (string.IsNullOrEmpty(abbrev)) return "Unknown";

            // Use WireColorCode for consistent mappings
            return WireColorCode.GetColorName(abbrev);
        }

        /// <summary>
        /// Parse a Zuken wire entry to extract wire type, gauge, and color
        /// Examples:
        ///   "AVSS 0.35 RD" → (AVSS, 0.35, RD, null)
        ///   "GXL 0.50 CU/BK/RD" → (GXL, 0.5, CU, BK) - striped
        ///   "SXL 0.35 WH" → (SXL, 0.35, WH, null)
        /// </summary>
        private (string WireType, string Gauge, string ColorName, string? StripeName)? ParseWireEntry(string entry)
        {
            // Returns null only for an empty entry, or when neither a known prefix nor a first
            // word can be found.
            if (string.IsNullOrEmpty(entry)) return null;

            // Known wire type prefixes (matched longest first)
            var wireTypes = new[] { "AVSS", "AVS", "FLRY-A", "FLRY-B", "FLRY", "GXL", "SXL", "TXL", "SGX", "GPT" };

            string? wireType = null;
            string remaining = entry;

            // Find matching wire type prefix
            foreach (var type in wireTypes.OrderByDescending(t => t.Length))
            {
                // Prefixes are tried longest first, and the stable sort keeps array order among
                // equal lengths, so AVSS is tried before AVS and FLRY-A before FLRY. The match
                // ignores case, but wireType takes the list's spelling.
                if (entry.StartsWith(type, StringComparison.OrdinalIgnoreCase))
                {
                    wireType = type;
                    // Spaces and hyphens after the prefix are dropped, so FLRY-B-0.35 RD leaves
                    // 0.35 RD to parse.
                    remaining = entry.Substring(type.Length).TrimStart(' ', '-');
                    break;
                }
            }

            if (string.IsNullOrEmpty(wireType))
            {
                // Try extracting just the first "word"
                var parts = entry.Split(new[] { ' ', '-' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 1)
                {
                    // Without a known prefix, the first word split on spaces or hyphens becomes
                    // the type. XYZ-1.5 RD gives the type XYZ and leaves 1.5 RD.
                    wireType = parts[0];
                    remaining = string.Join(" ", parts.Skip(1));
                }
            }

            // Reached only for text made entirely of spaces and hyphens, which splits into no
            // words.
            if (string.IsNullOrEmpty(wireType)) return null;

            // Parse remaining: "0.35 RD" or "0.50 CU/BK/RD"
            var tokens = remaining.Split(new[] { ' ', '-' }, StringSplitOptions.RemoveEmptyEntries).ToList();

            string gauge = "";
            string colorName = "";
            string? stripeName = null;

            // Find gauge (numeric or contains "mm" / "AWG")
            for (int i = 0; i < tokens.Count; i++)
            {
                var token = tokens[i];
                // Only the first gauge-like token is taken and removed. Any later numeric token
                // stays with the color text.
                if (IsGaugeToken(token))
                {
                    gauge = token;
                    tokens.RemoveAt(i);
                    break;
                }
            }

            // Remaining tokens are color info
            if (tokens.Count > 0)
            {
                // Leftover tokens are joined with spaces, so a two-word color stays one name.
                var colorPart = string.Join(" ", tokens);

                // Check for striped color pattern (CU/BK, CU/BK/RD, etc.)
                if (colorPart.Contains("/"))
                {
                    // Trace for GXL 0.50 CU/BK/RD: gauge 0.50 keeps its original text, the color
                    // is Cu and the stripe is Bk. A third part such as RD is dropped.
                    var stripeParts = colorPart.Split('/');
                    colorName = NormalizeColorName(stripeParts[0].Trim());

                    // First stripe is the main color, subsequent are stripe accents
                    if (stripeParts.Length > 1)
                    {
                        stripeName = NormalizeColorName(stripeParts[1].Trim());
                    }
                    // Only using first two colors for simplicity (primary/stripe format)
                }
                else
                {
                    // Trace for AVSS 0.35 RD: the result is (AVSS, 0.35, Rd, null), with the color
                    // title-cased by NormalizeColorName.
                    colorName = NormalizeColorName(colorPart);
                }
            }

            // Gauge and color can be empty strings. AVSS on its own returns AVSS with an empty
            // gauge, an empty color and a null stripe.
            return (wireType, gauge, colorName, stripeName);
        }

        /// <summary>
        /// Check if a token looks like a wire gauge
        /// </summary>
        private bool IsGaugeToken(string token)
        {
            // Numeric gauge like "0.35", "0.50", "1.0", "10", "12", "14"
            if (double.TryParse(token.Replace("mm", "").Replace("AWG", "").Replace("²", ""), out _))
                return true;

            // Reached when the token does not parse as a number after mm, AWG and ² are removed,
            // as with RD or CU/BK. Tokens like 16AWG or 0.5mm² pass the check above. Parsing
            // follows the current culture.
            return false;
        }

        /// <summary>
        /// Format a gauge value consistently
        /// </summary>
        private string FormatGauge(string gauge)
        {
            // An empty gauge stays empty.
            if (string.IsNullOrEmpty(gauge)) return "";

            // Check if it's a numeric value in mm²
            if (double.TryParse(gauge, out double numGauge))
            {
                // Trace: 0.35 parses below 10 and becomes 0.35 mm², while 16 fails this test and
                // falls through to the AWG rule.
                if (numGauge < 10)
                    return $"{gauge} mm²";
            }

            // Otherwise a number without units is treated as AWG
            if (double.TryParse(gauge.Replace("AWG", ""), out double awgNum) && !gauge.Contains("mm"))
            {
                // A plain number of 10 or more gets AWG appended, so 16 becomes 16 AWG. Text
                // already containing AWG or mm is returned as is.
                if (!gauge.Contains("AWG"))
                    return $"{gauge} AWG";
            }

            return gauge;
        }

        /// <summary>
        /// Parse gauge string for sorting (returns numeric value for comparison)
        /// </summary>
        private double ParseGaugeForSort(string gauge)
        {
            // Strips units and spaces before parsing, so 0.35 mm² yields 0.35 and 16 AWG yields
            // 16.
            var cleaned = gauge.Replace("mm²", "").Replace("AWG", "").Replace(" ", "").Trim();
            if (double.TryParse(cleaned, out double val))
                return val;
            return 999; // Put invalid gauges at the end
        }

        /// <summary>
        /// Normalize color names to consistent title case
        /// </summary>
        private string NormalizeColorName(string color)
        {
            // Lower-cases first because ToTitleCase leaves all-caps words unchanged. This way RD
            // becomes Rd; casing follows the current culture.
            if (string.IsNullOrEmpty(color)) return "";

            // Convert to title case
            return System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(color.ToLower().Trim());
        }

        /// <summary>
        /// Get hex color for color name
        /// </summary>
        private string GetColorHex(string colorName)
        {
            // An empty name returns 808080, and any other name is looked up in WireColorCode.
            if (string.IsNullOrEmpty(colorName)) return "808080";
            return WireColorCode.GetHexValue(colorName);
        }

        /// <summary>
        /// Get three-letter color abbreviation
        /// </summary>
        private string GetColorAbbreviationShort(string colorName)
        {
            // An empty name returns the literal --- without calling WireColorCode.
            if (string.IsNullOrEmpty(colorName)) return "---";
            return WireColorCode.GetThreeLetterCode(colorName);
        }

        /// <summary>
        /// Legacy wire import - keeps backward compatibility
        /// </summary>
        public async Task<List<WireTypeDefinition>> ImportWireTypesLegacyAsync(IProgress<(int current, int total, string status)>? progress = null)
        {
            // Builds one definition per wire ENTRY from its attributes, instead of grouping parsed
            // names into shared types as ImportWireTypesAsync does.
            var wireTypes = new List<WireTypeDefinition>();

            if (string.IsNullOrEmpty(_connectionString))
            {
                Log("No connection string for wire types import");
                return wireTypes;
            }

            try
            {
                Log("Starting wire types import (legacy)...");
                using var conn = new OleDbConnection(_connectionString);
                await conn.OpenAsync();

                // Get wire entries
                progress?.Report((0, 100, "Loading wire types from database..."));
                // Keyed by ENTRY with the default comparer, so a repeated ENTRY keeps the
                // description read last.
                var wireEntries = new Dictionary<string, string>();

                using (var cmd = new OleDbCommand(@"
                    SELECT ENTRY, Description
                    FROM ComponentData
                    WHERE Class IN ('WIRE', 'CABLE', 'WIRE GROUP')", conn))
                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        var entry = reader["ENTRY"]?.ToString() ?? "";
                        var description = reader["Description"]?.ToString() ?? "";
                        if (!string.IsNullOrEmpty(entry))
                            wireEntries[entry] = description;
                    }
                }

                // Load attributes
                progress?.Report((30, 100, "Loading wire attributes..."));
                var attributesByEntry = new Dictionary<string, Dictionary<string, string>>();

                // The join limits attributes to entries of the three wire classes. As in the
                // connector import, a repeated attribute name keeps the later value.
                using (var cmd = new OleDbCommand(@"
                    SELECT ca.ENTRY, ca.AttributeName, ca.AttributeValue
                    FROM ComponentAttribute ca
                    INNER JOIN ComponentData cd ON ca.ENTRY = cd.ENTRY
                    WHERE cd.Class IN ('WIRE', 'CABLE', 'WIRE GROUP')", conn))
                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        var entry = reader["ENTRY"]?.ToString() ?? "";
                        var attrName = reader["AttributeName"]?.ToString() ?? "";
                        var attrValue = reader["AttributeValue"]?.ToString() ?? "";

                        if (!attributesByEntry.ContainsKey(entry))
                            attributesByEntry[entry] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                        if (!string.IsNullOrEmpty(attrName) && !string.IsNullOrEmpty(attrValue))
                            attributesByEntry[entry][attrName] = attrValue;
                    }
                }

                progress?.Report((70, 100, "Creating wire type definitions..."));

                // Convert to WireType models
                foreach (var (entry, description) in wireEntries)
                {
                    // A wire without attributes still yields a definition with only Id, Name and
                    // Description set.
                    var attrs = attributesByEntry.GetValueOrDefault(entry) ?? new Dictionary<string, string>();

                    var wireType = new WireTypeDefinition
                    {
                        Id = Guid.NewGuid(),
                        Name = entry,
                        Description = description
                    };

                    // Parse attributes
                    if (attrs.TryGetValue("WireGauge", out var gauge) ||
                        attrs.TryGetValue("wireGauge", out gauge) ||
                        attrs.TryGetValue("Gauge", out gauge) ||
                        attrs.TryGetValue("CrossSection", out gauge))
                    {
                        // The first listed attribute name that is present wins. A bare value gets
                        // an AWG prefix, so 18 becomes AWG 18, a prefix form unlike FormatGauge's
                        // suffix. Values containing AWG or mm are kept.
                        wireType.DefaultGauge = gauge.Contains("AWG") || gauge.Contains("mm") ? gauge : $"AWG {gauge}";
                    }

                    if (attrs.TryGetValue("MaxVoltage", out var voltage) ||
                        attrs.TryGetValue("Voltage", out voltage) ||
                        attrs.TryGetValue("RatedVoltage", out voltage))
                    {
                        // 600 becomes 600V, and any value already containing V is kept as is.
                        wireType.VoltageRating = voltage.Contains("V") ? voltage : $"{voltage}V";
                    }

                    if (attrs.TryGetValue("MaxTemp", out var temp) ||
                        attrs.TryGetValue("Temperature", out temp) ||
                        attrs.TryGetValue("TempRating", out temp))
                    {
                        // 105 becomes 105°C, and any value containing ° or C is kept as is.
                        wireType.TemperatureRating = temp.Contains("°") || temp.Contains("C") ? temp : $"{temp}°C";
                    }

                    if (attrs.TryGetValue("ConductorMaterial", out var material) ||
                        attrs.TryGetValue("Material", out material))
                    {
                        // Attribute values were stored only when non-empty, so this and the other
                        // mappings here never write an empty string.
                        wireType.ConductorMaterial = material;
                    }

                    if (attrs.TryGetValue("Supplier", out var supplier))
                    {
                        wireType.Manufacturer = supplier;
                    }

                    // Check for color
                    if (attrs.TryGetValue("Color", out var color) && !string.IsNullOrEmpty(color))
                    {
                        // Only a single Color attribute is read and converted to a letter code, so
                        // this list holds at most one code.
                        var code = WireColorCode.GetLetterCode(color);
                        if (!wireType.AvailableColors.Contains(code, StringComparer.OrdinalIgnoreCase))
                        {
                            wireType.AvailableColors.Add(code);
                        }
                    }

                    wireTypes.Add(wireType);
                }

                Log($"Created {wireTypes.Count} wire type definitions");
                progress?.Report((100, 100, $"Imported {wireTypes.Count:N0} wire types"));
            }
            catch (Exception ex)
            {
                Log($"Error importing wire types: {ex.Message}\n{ex.StackTrace}");
            }

            return wireTypes;
        }

        /// <summary>
        /// Search connectors in the database
        /// </summary>
        public async Task<List<Connector>> SearchConnectorsAsync(string searchTerm, int maxResults = 100)
        {
            var connectors = new List<Connector>();

            // A blank search term returns an empty list without opening a connection.
            if (string.IsNullOrEmpty(_connectionString) || string.IsNullOrWhiteSpace(searchTerm))
                return connectors;

            try
            {
                using var conn = new OleDbConnection(_connectionString);
                await conn.OpenAsync();

                // TOP caps the rows at maxResults. Only rows of class CONNECTORS match, and the
                // term is matched anywhere in ENTRY or Description.
                var sql = $@"SELECT TOP {maxResults} ENTRY, VERSION, Description, DeviceLetterCode, MfgPN, Supplier
                            FROM ComponentData
                            WHERE Class='CONNECTORS' AND (ENTRY LIKE ? OR Description LIKE ?)";

                using var cmd = new OleDbCommand(sql, conn);
                // OLE DB binds ? placeholders by position, so these two values must stay in this
                // order; their names are not used. The % on each side makes a substring match, so
                // 15S finds PT06A08-15S00.
                cmd.Parameters.AddWithValue("@p1", $"%{searchTerm}%");
                cmd.Parameters.AddWithValue("@p2", $"%{searchTerm}%");

                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // Results are lightweight. Manufacturer comes straight from Supplier with no
                    // prefix guess, and no pins, attributes or images are loaded.
                    connectors.Add(new Connector
                    {
                        Id = Guid.NewGuid(),
                        PartNumber = reader["ENTRY"]?.ToString() ?? "",
                        Manufacturer = reader["Supplier"]?.ToString() ?? "",
                        Description = reader["Description"]?.ToString() ?? "",
                        Type = GetConnectorType(reader["DeviceLetterCode"]?.ToString() ?? ""),
                        Gender = GetGenderFromDeviceCode(reader["DeviceLetterCode"]?.ToString() ?? "")
                    });
                }
            }
            catch (Exception)
            {
                // Silently fail for search
            }

            // Any exception leaves an empty or partial list, with no log entry.
            return connectors;
        }

        #region Private Helpers

        /// <summary>
        /// Supplier wins when it has any non-whitespace text. Otherwise a fixed label is chosen
        /// from the leading characters of the upper-cased part number, and Unknown is returned when
        /// no rule matches.
        /// </summary>
        private string GetManufacturerFromEntry(ZukenComponentData entry)
        {
            // Check Supplier field first
            if (!string.IsNullOrWhiteSpace(entry.Supplier))
                return entry.Supplier;

            // Try to detect from part number
            var pn = entry.Entry.ToUpper();
            // Rules are tested top to bottom and the first match decides. One rule also matches a
            // fixed substring anywhere in the part number, not only at the start.
            if (pn.StartsWith("HD") || pn.StartsWith("HDP") || pn.StartsWith("HDC"))
                return "Deutsch";
            if (pn.StartsWith("AS") || pn.StartsWith("ASU") || pn.StartsWith("ASD"))
                return "Amphenol";
            if (pn.StartsWith("M85") || pn.StartsWith("M22") || pn.StartsWith("M39"))
                return "MIL-SPEC";
            if (pn.StartsWith("MWDM"))
                return "Glenair";
            if (pn.Contains("METRI-PACK") || pn.StartsWith("1354") || pn.StartsWith("1512"))
                return "Delphi";
            if (pn.StartsWith("728"))
                return "Yazaki";

            return "Unknown";
        }

        private string GetConnectorType(string deviceLetterCode)
        {
            // Matches the whole code exactly and case-sensitively. J and P map to Receptacle and
            // Plug, while j, JP or an empty code fall through to Connector.
            return deviceLetterCode switch
            {
                "J" => "Receptacle",
                "P" => "Plug",
                "B" => "Backshell",
                "W" => "Wire",
                "FO" => "Fiber Optic",
                _ => "Connector"
            };
        }

        private string GetGenderFromDeviceCode(string deviceLetterCode)
        {
            // Only J and P give a gender. Anything else gives an empty string, which the connector
            // import may replace from attributes.
            return deviceLetterCode switch
            {
                "J" => "Female",
                "P" => "Male",
                _ => ""
            };
        }

        /// <summary>
        /// Convert Zuken color to hex color, inferred from the color name (uses canonical WireColorCode mapping)
        /// </summary>
        private string ConvertZukenColorToHex(object colorValue, string colorName)
        {
            // The hex is looked up from the name alone, and an empty name gets 808080.
            if (string.IsNullOrEmpty(colorName)) return "808080";
            return WireColorCode.GetHexValue(colorName);
        }

        /// <summary>
        /// Get three-letter color abbreviation from color name (uses canonical WireColorCode mapping)
        /// </summary>
        private string GetColorAbbreviation(string colorName)
        {
            // Used by the wire color fallback path. An empty name returns --- without calling
            // WireColorCode.
            if (string.IsNullOrEmpty(colorName)) return "---";
            return WireColorCode.GetThreeLetterCode(colorName);
        }

        /// <summary>
        /// Extract part number from symbol name by removing view-specific suffixes
        /// Converts "PT06A08-15S00 LOADING VIEW-M" to "PT06A08-15S00"
        /// </summary>
        private string ExtractPartNumberFromSymbolName(string symbolName)
        {
            // Empty input returns empty, which the caller treats as no part-number key.
            if (string.IsNullOrEmpty(symbolName))
                return "";

            // Common view suffixes to remove (case-insensitive)
            var suffixesToRemove = new[]
            {
                " LOADING VIEW-M",
                " LOADING VIEW",
                " SIDE VIEW",
                " FRONT VIEW",
                " TOP VIEW",
                " BOTTOM VIEW",
                " - 3d view",
                " - 3D VIEW",
                " - loading view",
                " - side view",
                " - front view",
                " - front",
                " - side",
                " - iso",
                " - top",
                " - bottom",
                " IMAGE",
                " VIEW",
                " 3D"
            };

            var result = symbolName;
            // Suffixes are tested in list order and only the first match is removed, so longer
            // forms must precede the shorter ones they end with. X LOADING VIEW matches " LOADING
            // VIEW" and becomes X, whereas testing " VIEW" first would leave X LOADING.
            foreach (var suffix in suffixesToRemove)
            {
                if (result.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    result = result.Substring(0, result.Length - suffix.Length);
                    break; // Only remove one suffix
                }
            }

            // Trim removes spaces left by the cut or present at the symbol name's own ends.
            return result.Trim();
        }

        /// <summary>
        /// Extract image data from OLE container graphic data
        /// </summary>
        private byte[]? ExtractImageFromGraphicData(byte[] graphicData)
        {
            // Arrays under 50 bytes return null. The connector import only passes arrays longer
            // than 100 bytes.
            if (graphicData == null || graphicData.Length < 50)
                return null;

            // Scan for PNG or JPEG header within the data
            // PNG header: 89 50 4E 47 0D 0A 1A 0A (bytes 0-7)
            // JPEG header: FF D8 FF (bytes 0-2)

            for (int i = 0; i < Math.Min(graphicData.Length - 8, 200); i++)
            {
                // Check for PNG
                if (graphicData[i] == 0x89 && graphicData[i+1] == 0x50 &&
                    graphicData[i+2] == 0x4E && graphicData[i+3] == 0x47 &&
                    graphicData[i+4] == 0x0D && graphicData[i+5] == 0x0A &&
                    graphicData[i+6] == 0x1A && graphicData[i+7] == 0x0A)
                {
                    // Offsets are scanned from 0 up to the smaller of length minus 8 and 200, so a
                    // signature later in the blob is not found. On a PNG match, everything from
                    // offset i to the end is copied, which drops the container bytes before it.
                    var result = new byte[graphicData.Length - i];
                    Array.Copy(graphicData, i, result, 0, result.Length);
                    return result;
                }

                // Check for JPEG
                if (graphicData[i] == 0xFF && graphicData[i+1] == 0xD8 && graphicData[i+2] == 0xFF)
                {
                    // JPEG is checked second at each offset, but the first offset holding either
                    // signature decides the result.
                    var result = new byte[graphicData.Length - i];
                    Array.Copy(graphicData, i, result, 0, result.Length);
                    return result;
                }
            }

            // Null means no signature was found in the scanned range.
            return null;
        }

        /// <summary>
        /// Dump the full structure of the .mdb so we can find where Zuken
        /// actually stores its connector data. For each user table prints:
        /// row count, column names + ADO types, and (optionally) a sample row.
        ///
        /// tableNameFilter is case-insensitive substring; pass null to dump everything.
        /// sampleRows controls how many rows per table to show (0 = none).
        /// </summary>
        public async Task<string> ExploreDatabaseAsync(int sampleRows = 3, string? tableNameFilter = null)
        {
            // Returns a one-line message instead of a report when no path is set.
            if (string.IsNullOrEmpty(_connectionString))
                return "Database path not set.";

            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"Zuken .mdb exploration report");
            sb.AppendLine($"Database: {_databasePath}");
            // The report header stamps local time.
            sb.AppendLine($"Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            if (!string.IsNullOrEmpty(tableNameFilter))
                sb.AppendLine($"Filter: name contains '{tableNameFilter}'");
            sb.AppendLine(new string('=', 80));
            sb.AppendLine();

            try
            {
                using var conn = new OleDbConnection(_connectionString);
                await conn.OpenAsync();

                // Pull every user table (skip system tables that start with MSys)
                var tables = conn.GetSchema("Tables", new[] { null, null, null, "TABLE" });
                // GetSchema restricted to the TABLE type lists base tables. Names starting with
                // MSys or ~ are then skipped, and the optional filter is a case-insensitive
                // substring match.
                var userTables = new List<string>();
                foreach (System.Data.DataRow row in tables.Rows)
                {
                    var name = row["TABLE_NAME"]?.ToString() ?? "";
                    if (string.IsNullOrEmpty(name)) continue;
                    if (name.StartsWith("MSys", StringComparison.OrdinalIgnoreCase)) continue;
                    if (name.StartsWith("~", StringComparison.Ordinal)) continue; // temp tables
                    if (!string.IsNullOrEmpty(tableNameFilter) &&
                        name.IndexOf(tableNameFilter, StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    userTables.Add(name);
                }
                // Sorted case-insensitively so the report order does not depend on the order the
                // schema call returns.
                userTables.Sort(StringComparer.OrdinalIgnoreCase);

                sb.AppendLine($"Found {userTables.Count} user table(s).");
                sb.AppendLine();

                foreach (var table in userTables)
                {
                    sb.AppendLine(new string('-', 80));
                    sb.AppendLine($"TABLE: {table}");

                    // Row count
                    long rowCount = -1;
                    // The count, the schema read and the sample each have their own try. A failure
                    // only adds a note line, and the report moves on to the next part.
                    try
                    {
                        // The table name is wrapped in brackets so names with spaces or reserved
                        // words still parse.
                        using var countCmd = new OleDbCommand($"SELECT COUNT(*) FROM [{table}]", conn);
                        var result = await countCmd.ExecuteScalarAsync();
                        if (result != null && result != DBNull.Value)
                            rowCount = Convert.ToInt64(result);
                    }
                    catch (Exception ex)
                    {
                        sb.AppendLine($"  (could not count rows: {ex.Message})");
                    }
                    // A row count of -1 means the count failed, and it prints as ?.
                    sb.AppendLine($"Rows: {(rowCount >= 0 ? rowCount.ToString("N0") : "?")}");

                    // Column schema — get types from an empty SELECT * FROM table WHERE 1=0
                    var columns = new List<(string Name, string TypeName)>();
                    try
                    {
                        // WHERE 1=0 together with SchemaOnly returns column metadata without
                        // reading any rows.
                        using var schemaCmd = new OleDbCommand($"SELECT * FROM [{table}] WHERE 1=0", conn);
                        using var reader = await schemaCmd.ExecuteReaderAsync(System.Data.CommandBehavior.SchemaOnly);
                        var schemaTable = reader.GetSchemaTable();
                        if (schemaTable != null)
                        {
                            foreach (System.Data.DataRow r in schemaTable.Rows)
                            {
                                var colName = r["ColumnName"]?.ToString() ?? "?";
                                // DataType holds the .NET type the provider maps the column to.
                                // Its short name is printed, or ? when absent.
                                var dataType = r["DataType"] as Type;
                                var typeName = dataType?.Name ?? "?";
                                columns.Add((colName, typeName));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        sb.AppendLine($"  (could not read column schema: {ex.Message})");
                    }

                    sb.AppendLine($"Columns ({columns.Count}):");
                    foreach (var (colName, typeName) in columns)
                    {
                        sb.AppendLine($"  - {colName} ({typeName})");
                    }

                    // Sample rows
                    if (sampleRows > 0 && rowCount != 0 && columns.Count > 0)
                    {
                        // Sampling is skipped when the table has zero rows, when no columns were
                        // read, or when sampleRows is 0 or less. A failed count (-1) still allows
                        // sampling.
                        sb.AppendLine($"Sample rows (up to {sampleRows}):");
                        try
                        {
                            using var sampleCmd = new OleDbCommand(
                                $"SELECT TOP {sampleRows} * FROM [{table}]", conn);
                            using var reader = await sampleCmd.ExecuteReaderAsync();
                            int rowIdx = 0;
                            while (await reader.ReadAsync())
                            {
                                rowIdx++;
                                sb.AppendLine($"  row {rowIdx}:");
                                for (int i = 0; i < reader.FieldCount; i++)
                                {
                                    var fieldName = reader.GetName(i);
                                    // DBNull prints as NULL, and every other value goes through
                                    // FormatValue.
                                    var v = reader.IsDBNull(i) ? "NULL" : FormatValue(reader.GetValue(i));
                                    sb.AppendLine($"    {fieldName} = {v}");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            sb.AppendLine($"  (could not sample rows: {ex.Message})");
                        }
                    }

                    sb.AppendLine();
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine();
                // A failure outside the per-table tries, such as opening the connection, appends
                // FATAL with the stack trace. The partial report is still returned.
                sb.AppendLine($"FATAL: {ex.Message}");
                sb.AppendLine(ex.StackTrace);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Format a sample value for the exploration report. Shortens binary blobs,
        /// truncates very long strings.
        /// </summary>
        private static string FormatValue(object value)
        {
            // Binary values show only their length, as in <2048 bytes>.
            if (value is byte[] bytes)
            {
                return $"<{bytes.Length} bytes>";
            }
            var sv = value.ToString() ?? "";
            // Carriage returns and line feeds are escaped so each field stays on one report line.
            sv = sv.Replace("\r", "\\r").Replace("\n", "\\n");
            // Values longer than 200 characters keep the first 200 plus an ellipsis. A
            // 250-character value prints 200 characters followed by ….
            if (sv.Length > 200) sv = sv.Substring(0, 200) + "…";
            return sv;
        }

        #endregion

        #region Helper Classes

        /// <summary>
        /// One ComponentData row held as strings. Every property defaults to empty and the loader
        /// maps nulls to empty, so consumers can call string methods without null checks.
        /// </summary>
        private class ZukenComponentData
        {
            public string Entry { get; set; } = "";
            public string Version { get; set; } = "";
            public string Description { get; set; } = "";
            public string DeviceLetterCode { get; set; } = "";
            public string MfgPN { get; set; } = "";
            public string Supplier { get; set; } = "";
            public string ArticleNumber { get; set; } = "";
            public string Class { get; set; } = "";
            public string LPNTR { get; set; } = "";
        }

        /// <summary>
        /// One pin kept after deduplication by PHYSPIN within a Pin-table entry. Both values are
        /// trimmed when loaded.
        /// </summary>
        private class ZukenPin
        {
            public string PhysPin { get; set; } = "";
            public string PinName { get; set; } = "";
        }

        #endregion
    }
}
