/*
 * Matches imported source devices to library connectors by a normalised part-number key. The
 * constructor builds the lookup once; Resolve is then called once per device and records every
 * outcome in the shared report. For each device, Resolve returns a matched library copy or a new
 * placeholder. Results are cached per device id, so repeat calls return the same instance and add
 * nothing new to the report.
 */
using System.Collections.Generic;
using System.Linq;
using IxdeLor.Models;

namespace IxdeLor.Services;

/// <summary>Resolves a translated design to existing library parts.</summary>
internal sealed class ZukenConnectorMatcher
{
    /// <summary>
    /// Maps each non-empty part key to its library connectors, with one entry per connector Id.
    /// </summary>
    private readonly Dictionary<string, List<Connector>> _parts;
    private readonly ZukenImportReport _report;
    private readonly Dictionary<int, Connector> _resolved = [];

    public ZukenConnectorMatcher(IEnumerable<Connector> library, ZukenImportReport report)
    {
        _report = report;
        // Connectors whose key is empty are dropped and can never match. Within a key, a repeated
        // Id keeps its first record, so duplicates alone do not cause an ambiguous match.
        _parts = library.Where(c => ConnectorLibraryDuplicates.PartKey(c.PartNumber).Length > 0)
            .GroupBy(c => ConnectorLibraryDuplicates.PartKey(c.PartNumber))
            .ToDictionary(g => g.Key, g => g.GroupBy(c => c.Id).Select(v => v.First()).ToList());
    }

    public Connector Resolve(ZukenSourceDevice device)
    {
        // A repeat call for the same device stops here, before any report entry is added.
        if (_resolved.TryGetValue(device.Id, out Connector? existing)) return existing;
        List<Connector> candidates = _parts.GetValueOrDefault(ConnectorLibraryDuplicates.PartKey(device.Part)) ?? [];
        // Example: two distinct Ids under one key give "Ambiguous".
        string status = candidates.Count == 1 ? "Matched" : candidates.Count == 0 ? "Missing" : "Ambiguous";

        Connector connector;
        if (candidates.Count == 1)
        {
            // Deep-clone so later reconciliation/edits cannot corrupt the customer library.
            connector = Newtonsoft.Json.JsonConvert.DeserializeObject<Connector>(Newtonsoft.Json.JsonConvert.SerializeObject(candidates[0]))!;
            connector.PinConfiguration ??= [];
            // Example: device pin values "1", "1", "2" against library pin "1" add only "2".
            List<string> toAdd = device.Pins.Values.Distinct()
                .Where(number => connector.Pins.All(p => p.Number != number)).ToList();
            foreach (string number in toAdd)
                connector.PinConfiguration.Add(new ConnectorPin { Number = number, Name = number });
            if (toAdd.Count > 0)
                _report.Issues.Add(new ZukenImportIssue { Code = "LibraryPinMismatch", ObjectId = device.Id,
                    Message = $"{device.Name} ({device.Part}): source pins {string.Join(", ", toAdd)} are absent from the library pin configuration. They were retained on the project instance; verify the pinout." });
        }
        else
        {
            // A placeholder is built both when no record matches and when several do. Its position
            // count comes from the device's pin entries.
            connector = new Connector
            {
                PartNumber = device.Part,
                Source = "User",
                Positions = device.Pins.Count.ToString(),
                PinConfiguration = device.Pins.Select(p => new ConnectorPin { Number = p.Value, Name = p.Value }).ToList()
            };
            // The issue code becomes "LibraryConnectorMissing" or "LibraryConnectorAmbiguous".
            _report.Issues.Add(new ZukenImportIssue { Code = "LibraryConnector" + status, ObjectId = device.Id,
                Message = $"{device.Name} ({device.Part}): {(status == "Missing" ? "no exact connector library match" : $"{candidates.Count} library records match this part number")}. Source connectivity was retained; select the correct library part." });
        }

        _report.Connectors.Add(new ZukenConnectorMatch
        {
            DeviceId = device.Id, Designator = device.Name, PartNumber = device.Part, Status = status,
            LibraryId = candidates.Count == 1 ? connector.Id : null
        });
        _resolved.Add(device.Id, connector);
        return connector;
    }
}
