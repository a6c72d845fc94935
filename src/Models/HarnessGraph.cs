/*
 * Defines the records for a wiring harness: sheet items, wire endpoints and circuit wires, plus
 * the workflow settings stored as JSON. HarnessItemKey builds the string Id that wires expose, and
 * HarnessEndpoint supplies the From and To labels that wires use for display and search. The
 * settings hold port links and per-wire assessments keyed by string. Each settings class keeps
 * unrecognised JSON properties in ExtensionData, so they are written back out on save.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IxdeLor.Models
{
    /// <summary>A deterministic identity for an item on a sheet.</summary>
    public readonly record struct HarnessItemKey(Guid Sheet, Guid Item, string Kind)
    {
        public string Id => $"{Sheet.ToString("D").ToUpperInvariant()}/{Kind}/{Item.ToString("D").ToUpperInvariant()}";
        public override string ToString() => Id;
    }

    public sealed record HarnessEndpoint(
        string Id,
        HarnessItemKey Owner,
        string Designator,
        string Pin,
        Point2D Position,
        bool Valid)
    {
        /// <summary>
        /// A null or empty Pin yields only the designator; for example, Designator "J1" with Pin
        /// "3" gives "J1:3", and with no pin gives "J1".
        /// </summary>
        public string Label => string.IsNullOrEmpty(Pin) ? Designator : $"{Designator}:{Pin}";
    }

    public sealed record HarnessCircuitWire(
        HarnessItemKey Key,
        string SheetName,
        string Number,
        string Signal,
        string Function,
        string Gauge,
        string Color,
        string Stripe,
        HarnessEndpoint From,
        HarnessEndpoint To,
        double? LengthMm)
    {
        public string Id => Key.Id;
        public string FromLabel => From.Label;
        public string ToLabel => To.Label;
        /// <summary>
        /// The fields are joined with single spaces. Stripe and LengthMm are not included, so
        /// searches cannot match on them, and null fields leave adjacent spaces.
        /// </summary>
        public string SearchText => $"{SheetName} {Number} {Signal} {Function} {Gauge} {Color} {From.Label} {To.Label}";
    }

    public sealed class HarnessWorkflowSettings
    {
        [JsonProperty("parentRevision")]
        public string? ParentRevision { get; set; }

        [JsonProperty("variant")]
        public string Variant { get; set; } = "";

        [JsonProperty("links")]
        public List<HarnessPortLink> Links { get; set; } = new();

        /// <summary>
        /// The Ordinal comparer makes wire keys case-sensitive, so "a" and "A" are separate
        /// entries.
        /// </summary>
        [JsonProperty("wireAssessments")]
        public Dictionary<string, HarnessWireAssessment> WireAssessments { get; set; } =
            new(StringComparer.Ordinal);

        /// <summary>
        /// JSON properties with no matching member are collected here and emitted again on
        /// serialisation.
        /// </summary>
        [JsonExtensionData]
        public IDictionary<string, JToken>? ExtensionData { get; set; }
    }

    public sealed class HarnessPortLink
    {
        [JsonProperty("id")]
        public string Id { get; set; } = Guid.NewGuid().ToString().ToUpperInvariant();

        [JsonProperty("first")]
        public string First { get; set; } = "";

        [JsonProperty("second")]
        public string Second { get; set; } = "";

        [JsonExtensionData]
        public IDictionary<string, JToken>? ExtensionData { get; set; }
    }

    /// <summary>Values supplied by the worksheet/catalogue. Missing values are unknown, never defaulted.</summary>
    public sealed class HarnessWireAssessment
    {
        [JsonProperty("currentAmps")]
        public double? CurrentAmps { get; set; }

        [JsonProperty("allowedAmps")]
        public double? AllowedAmps { get; set; }

        [JsonProperty("fuseAmps")]
        public double? FuseAmps { get; set; }

        [JsonProperty("loopLengthMetres")]
        public double? LoopLengthMetres { get; set; }

        [JsonProperty("resistanceOhmsPerMetre")]
        public double? ResistanceOhmsPerMetre { get; set; }

        [JsonProperty("maxDropVolts")]
        public double? MaxDropVolts { get; set; }

        [JsonProperty("conductorAreaMM2")]
        public double? ConductorAreaMM2 { get; set; }

        [JsonProperty("terminalMinMM2")]
        public double? TerminalMinMM2 { get; set; }

        [JsonProperty("terminalMaxMM2")]
        public double? TerminalMaxMM2 { get; set; }

        [JsonProperty("terminalPart")]
        public string TerminalPart { get; set; } = "";

        /// <summary>
        /// Unlike the nullable amounts, a missing "sealRequired" reads as false rather than
        /// unknown.
        /// </summary>
        [JsonProperty("sealRequired")]
        public bool SealRequired { get; set; }

        [JsonProperty("sealPart")]
        public string SealPart { get; set; } = "";

        [JsonProperty("source")]
        public string Source { get; set; } = "";

        [JsonExtensionData]
        public IDictionary<string, JToken>? ExtensionData { get; set; }
    }
}
