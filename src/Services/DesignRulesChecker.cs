/*
 * Runs design rule checks over a wiring model and collects each finding as a DRCViolation with a
 * type, severity, message, affected element IDs, an optional location and a suggested fix.
 * RunAllChecks covers a formboard and RunSchematicChecks covers a schematic. Both clear and refill
 * the one shared Violations list and stamp LastCheckDate, so the latest run replaces the results
 * of the previous one. Each private check builds its own list, and most return early when their
 * switch in Rules is off. The spacing, wire-length and multi-wire-pin checks have no switch and
 * always run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using IxdeLor.Models;
using IxdeLor.ViewModels;

namespace IxdeLor.Services
{
    /// <summary>
    /// Service for running Design Rule Checks (DRC) on wiring diagrams.
    /// Detects common errors, constraint violations, and design issues before manufacturing.
    /// </summary>
    public class DesignRulesChecker
    {
        /// <summary>
        /// Read by the checks at call time, so changing or replacing it affects only later runs.
        /// </summary>
        public DesignRules Rules { get; set; } = new DesignRules();
        /// <summary>
        /// The same list instance is cleared and returned by every run, so a caller holding an
        /// earlier result sees it emptied and refilled by the next run.
        /// </summary>
        public List<DRCViolation> Violations { get; private set; } = new List<DRCViolation>();
        /// <summary>
        /// Set and cleared within one synchronous run, so a caller on the same thread only sees it
        /// true while a run is still on the stack.
        /// </summary>
        public bool IsChecking { get; private set; }
        /// <summary>
        /// Local time of the last completed run of either kind; null until one has finished.
        /// </summary>
        public DateTime? LastCheckDate { get; private set; }

        /// <summary>
        /// Run all DRC checks and return list of violations
        /// </summary>
        public List<DRCViolation> RunAllChecks(FormboardViewModel formboard)
        {
            IsChecking = true;
            // Clearing first keeps results from an earlier formboard or schematic run out of this
            // one.
            Violations.Clear();

            // Run all checks
            Violations.AddRange(CheckDuplicateDesignators(formboard));
            // The checks run in this fixed order, and their results are appended in that order
            // before the sort below.
            Violations.AddRange(CheckDuplicateWireIds(formboard));
            Violations.AddRange(CheckUnconnectedPins(formboard));
            Violations.AddRange(CheckWireLengths(formboard));
            Violations.AddRange(CheckConnectorSpacing(formboard));
            Violations.AddRange(CheckSpliceConsistency(formboard));
            Violations.AddRange(CheckColorConsistency(formboard));
            Violations.AddRange(CheckGaugeConsistency(formboard));
            Violations.AddRange(CheckMissingPartNumbers(formboard));
            Violations.AddRange(CheckMultiWirePins(formboard));

            // Sort by severity (Error first, then Warning, then Info)
            Violations.Sort((a, b) => a.Severity.CompareTo(b.Severity));

            // List.Sort is not stable, so violations of equal severity may not keep the order the
            // checks appended them in.
            IsChecking = false;
            LastCheckDate = DateTime.Now;

            // Returns the shared Violations list itself, not a copy.
            return Violations;
        }

        /// <summary>
        /// Run the schematic checks and return list of violations
        /// </summary>
        public List<DRCViolation> RunSchematicChecks(SchematicViewModel schematic)
        {
            // Shares Violations with RunAllChecks, so a schematic run discards any formboard
            // results still in the list.
            IsChecking = true;
            Violations.Clear();

            // Short circuits: different signals bonded together.
            foreach (var (title, wires) in schematic.FindAllSignalConflicts())
            {
                // Empty or null wire IDs are dropped before joining. For example, wires with IDs
                // "W1", "" and "W3" give "W1, W3", and the message gets " (wires W1, W3)"; if no
                // wire has an ID, the suffix is omitted.
                var ids = string.Join(", ",
                    wires.Select(w => w.WireId).Where(id => !string.IsNullOrEmpty(id)));

                // Location is the first waypoint of the first wire that has any. The cast to
                // Point2D? makes FirstOrDefault return null, not a default point, when no wire has
                // waypoints.
                Violations.Add(new DRCViolation
                {
                    Type = DRCViolationType.ShortCircuit,
                    Severity = DRCSeverity.Error,
                    Message = $"Short circuit: {title}" + (ids.Length > 0 ? $" (wires {ids})" : ""),
                    AffectedElements = wires.Select(w => w.Id).ToList(),
                    Location = wires.SelectMany(w => w.Waypoints).Cast<Point2D?>().FirstOrDefault(),
                    SuggestedFix = "Remove the wire that joins the two, or correct the function on the wire, splice or pin that is named wrongly"
                });
            }

            // Different signals on one splice/pin.
            foreach (var (title, wires) in schematic.FindAllSignalNameMismatches())
            {
                // Both loops append without sorting, so every short circuit comes before every
                // name mismatch, in the order the schematic methods yield them.
                Violations.Add(new DRCViolation
                {
                    Type = DRCViolationType.SpliceMismatch,
                    Severity = DRCSeverity.Error,
                    Message = $"Different signals joined: {title}",
                    AffectedElements = wires.Select(w => w.Id).ToList(),
                    Location = wires.SelectMany(w => w.Waypoints).Cast<Point2D?>().FirstOrDefault(),
                    SuggestedFix = "Wires joined at a splice or on one pin carry one signal: remove the wire that does not belong, or correct its function"
                });
            }

            // Unlike RunAllChecks, this path does not sort the results.
            IsChecking = false;
            LastCheckDate = DateTime.Now;

            return Violations;
        }

        /// <summary>
        /// Check for duplicate connector/splice designators
        /// </summary>
        private List<DRCViolation> CheckDuplicateDesignators(FormboardViewModel fb)
        {
            // Connectors and splices are grouped separately, so a connector and a splice that
            // share a designator are not reported.
            var violations = new List<DRCViolation>();
            if (!Rules.CheckDuplicateDesignators) return violations;

            // Check connectors
            var connectorDuplicates = fb.Nodes
                .Where(n => !string.IsNullOrEmpty(n.Designator))
                .GroupBy(n => n.Designator)
                .Where(g => g.Count() > 1);

            // Grouping uses default string equality, so "J1" and "j1" are different designators,
            // and null or empty designators are skipped. Three nodes named "J1" give one violation
            // that lists all three IDs and says "found 3 times".
            foreach (var group in connectorDuplicates)
            {
                violations.Add(new DRCViolation
                {
                    Type = DRCViolationType.DuplicateDesignator,
                    Severity = DRCSeverity.Error,
                    Message = $"Duplicate connector designator: {group.Key} (found {group.Count()} times)",
                    AffectedElements = group.Select(n => n.Id).ToList(),
                    Location = group.First().Position,
                    SuggestedFix = $"Rename one of the '{group.Key}' connectors to a unique designator"
                });
            }

            // Check splices
            var spliceDuplicates = fb.Splices
                .Where(s => !string.IsNullOrEmpty(s.Designator))
                .GroupBy(s => s.Designator)
                .Where(g => g.Count() > 1);

            // Unlike the connector message, this one does not give the count.
            foreach (var group in spliceDuplicates)
            {
                violations.Add(new DRCViolation
                {
                    Type = DRCViolationType.DuplicateDesignator,
                    Severity = DRCSeverity.Error,
                    Message = $"Duplicate splice designator: {group.Key}",
                    AffectedElements = group.Select(s => s.Id).ToList(),
                    Location = group.First().Position,
                    SuggestedFix = $"Rename one of the '{group.Key}' splices"
                });
            }

            // Returns an empty list when the rule is off or nothing is duplicated.
            return violations;
        }

        /// <summary>
        /// Check for duplicate wire IDs. Wires without an ID are not counted.
        /// </summary>
        private List<DRCViolation> CheckDuplicateWireIds(FormboardViewModel fb)
        {
            // Wires whose IDs are null, empty or whitespace are skipped before grouping.
            var violations = new List<DRCViolation>();
            if (!Rules.CheckDuplicateWireIds) return violations;

            // Wires are grouped by WireIdentityPolicy.Key of their ID, and that key, not a raw ID,
            // appears in the message. No Location is set.
            var duplicates = fb.Wires
                .Where(w => !string.IsNullOrWhiteSpace(w.WireId))
                .GroupBy(w => WireIdentityPolicy.Key(w.WireId))
                .Where(g => g.Count() > 1);

            // One violation per duplicated key, listing the internal Id of every wire in the
            // group.
            foreach (var group in duplicates)
            {
                violations.Add(new DRCViolation
                {
                    Type = DRCViolationType.DuplicateWireId,
                    Severity = DRCSeverity.Error,
                    Message = $"Duplicate wire ID: {group.Key} (found {group.Count()} times)",
                    AffectedElements = group.Select(w => w.Id).ToList(),
                    SuggestedFix = $"Assign unique IDs to wires sharing '{group.Key}'"
                });
            }

            // Returns an empty list when the rule is off or every key is unique.
            return violations;
        }

        /// <summary>
        /// Check for unconnected pins on connectors
        /// </summary>
        private List<DRCViolation> CheckUnconnectedPins(FormboardViewModel fb)
        {
            // Gated by RequireAllPinsConnected; with it off no node is examined.
            var violations = new List<DRCViolation>();
            if (!Rules.RequireAllPinsConnected) return violations;

            // Every wire is scanned for every node, so the work grows with nodes times wires.
            foreach (var node in fb.Nodes)
            {
                // Collect the DISTINCT pins that carry a wire, so a pin with several
                // wires counts once.
                var connectedPins = new HashSet<string>();

                // A wire with both ends on this node adds both pin numbers, and a pin with several
                // wires is added once. Blank or null pin numbers are not counted.
                foreach (var wire in fb.Wires)
                {
                    if (wire.StartNode?.Id == node.Id && wire.StartPin?.Number is { Length: > 0 } sn)
                        connectedPins.Add(sn);
                    if (wire.EndNode?.Id == node.Id && wire.EndPin?.Number is { Length: > 0 } en)
                        connectedPins.Add(en);
                }

                // Without a connector pin list there is nothing to compare against.
                var totalPins = node.Connector?.Pins.Count ?? 0;
                // Only the counts are compared; wired pin numbers are not looked up in the
                // connector's pin list. With 4 pins and wires on "1", "2" and "2", the set is {1,
                // 2}, so 2 pins are reported unconnected. A negative result is not reported.
                var unconnected = totalPins - connectedPins.Count;

                // A node with no connector, or with an empty pin list, has totalPins 0 and is
                // never reported.
                if (unconnected > 0 && totalPins > 0)
                {
                    violations.Add(new DRCViolation
                    {
                        Type = DRCViolationType.UnconnectedPin,
                        Severity = DRCSeverity.Warning,
                        Message = $"{node.Designator}: {unconnected} of {totalPins} pins unconnected",
                        AffectedElements = new List<Guid> { node.Id },
                        Location = node.Position,
                        SuggestedFix = "Connect remaining pins or mark as intentionally unused"
                    });
                }
            }

            // One warning per node at most, no matter how many of its pins are free.
            return violations;
        }

        /// <summary>
        /// Report pins that carry more than one wire but have no splice.
        /// </summary>
        private List<DRCViolation> CheckMultiWirePins(FormboardViewModel fb)
        {
            // No Rules switch gates this check; it runs whenever RunAllChecks does.
            var violations = new List<DRCViolation>();

            // Works on fb.Data rather than the view-model collections, and issues one violation
            // per pin returned.
            foreach (var p in MultiWirePinService.Find(fb.Data))
            {
                // IDs are joined as they are, so empty wire IDs leave blank entries in the list.
                var ids = string.Join(", ", p.Wires.Select(w => w.WireId));
                violations.Add(new DRCViolation
                {
                    Type = DRCViolationType.MultiWirePin,
                    Severity = DRCSeverity.Warning,
                    Message = $"{p.Node.Designator} pin {p.PinNumber} carries {p.Wires.Count} wires ({ids})",
                    AffectedElements = p.Wires.Select(w => w.Id).ToList(),
                    Location = p.Node.Position,
                    SuggestedFix = "Tools > Review Multi-Wire Pins converts it to a splice, or keep it as an intentional double crimp"
                });
            }

            // Returns an empty list when no multi-wire pins are found.
            return violations;
        }

        /// <summary>
        /// Check wire lengths against constraints
        /// </summary>
        private List<DRCViolation> CheckWireLengths(FormboardViewModel fb)
        {
            // Runs without any Rules switch; only the limits come from Rules.
            var violations = new List<DRCViolation>();

            foreach (var wire in fb.Wires)
            {
                // A wire can produce up to two violations here: one from the global limits and one
                // from its own constraint.
                var length = wire.CalculatedLength;
                // NaN or infinite lengths get a single warning, and the remaining comparisons are
                // skipped for that wire.
                if (!double.IsFinite(length))
                {
                    violations.Add(new DRCViolation
                    {
                        Type = DRCViolationType.InvalidWireLength,
                        Severity = DRCSeverity.Warning,
                        Message = $"Wire {wire.WireId}: source length is unresolved",
                        AffectedElements = new List<Guid> { wire.Id },
                        SuggestedFix = "Resolve the source measurement before using this wire in a manufacturing cut list"
                    });
                    // Moves on so a non-finite length is never compared with the limits or the
                    // constraint.
                    continue;
                }

                // Check for too short wires
                if (length > 0 && length < Rules.MinWireLength)
                {
                    // Lengths of zero or below are not reported against MinWireLength, but they
                    // are still checked against the maximum and any constraint.
                    violations.Add(new DRCViolation
                    {
                        Type = DRCViolationType.InvalidWireLength,
                        Severity = DRCSeverity.Warning,
                        Message = $"Wire {wire.WireId}: length {length:F1} is below minimum ({Rules.MinWireLength})",
                        AffectedElements = new List<Guid> { wire.Id },
                        SuggestedFix = "Extend wire to meet minimum length requirement"
                    });
                }

                // Check for too long wires
                if (length > Rules.MaxWireLength)
                {
                    // This check is independent of the minimum check, so a wire could fail both if
                    // MinWireLength were above MaxWireLength.
                    violations.Add(new DRCViolation
                    {
                        Type = DRCViolationType.InvalidWireLength,
                        Severity = DRCSeverity.Warning,
                        Message = $"Wire {wire.WireId}: length {length:F1} exceeds maximum ({Rules.MaxWireLength})",
                        AffectedElements = new List<Guid> { wire.Id },
                        SuggestedFix = "Route wire more efficiently or split into segments"
                    });
                }

                // Check constraint if specified
                if (wire.LengthConstraint is { } constraint)
                {
                    // The allowed band is target ± tolerance, with both ends inclusive. For target
                    // 500 and tolerance 10 it is 490 to 510: 485 is below, 512 is above, and 490
                    // passes.
                    var targetLength = constraint.TargetLength;
                    var tolerance = constraint.Tolerance;
                    var minConstrained = targetLength - tolerance;
                    var maxConstrained = targetLength + tolerance;

                    // Only one side can fail. A hard constraint makes the violation an Error;
                    // otherwise it is a Warning.
                    if (length < minConstrained)
                    {
                        violations.Add(new DRCViolation
                        {
                            Type = DRCViolationType.InvalidWireLength,
                            Severity = constraint.IsHard ? DRCSeverity.Error : DRCSeverity.Warning,
                            Message = $"Wire {wire.WireId}: length {length:F1} below target {targetLength:F1} (min: {minConstrained:F1})",
                            AffectedElements = new List<Guid> { wire.Id },
                            SuggestedFix = "Adjust wire length to meet specified constraint"
                        });
                    }
                    else if (length > maxConstrained)
                    {
                        violations.Add(new DRCViolation
                        {
                            Type = DRCViolationType.InvalidWireLength,
                            Severity = constraint.IsHard ? DRCSeverity.Error : DRCSeverity.Warning,
                            Message = $"Wire {wire.WireId}: length {length:F1} exceeds target {targetLength:F1} (max: {maxConstrained:F1})",
                            AffectedElements = new List<Guid> { wire.Id },
                            SuggestedFix = "Shorten wire to meet specified constraint"
                        });
                    }
                }
            }

            // Returns an empty list when every wire has a finite length inside its limits.
            return violations;
        }

        /// <summary>
        /// Check minimum spacing between connectors
        /// </summary>
        private List<DRCViolation> CheckConnectorSpacing(FormboardViewModel fb)
        {
            // Runs without a Rules switch. Splices are not included, only fb.Nodes.
            var violations = new List<DRCViolation>();
            // A snapshot list allows indexed pair access.
            var connectors = fb.Nodes.ToList();

            for (int i = 0; i < connectors.Count; i++)
            {
                // Starting j at i + 1 compares each unordered pair once, n(n-1)/2 times in all,
                // and never compares a node with itself.
                for (int j = i + 1; j < connectors.Count; j++)
                {
                    var dx = connectors[i].Position.X - connectors[j].Position.X;
                    var dy = connectors[i].Position.Y - connectors[j].Position.Y;
                    // Straight-line distance between positions. Nodes at (0,0) and (30,40) are 50
                    // apart, so with MinConnectorSpacing 60 they are reported.
                    var distance = Math.Sqrt(dx * dx + dy * dy);

                    if (distance < Rules.MinConnectorSpacing)
                    {
                        // The message rounds the distance with F0. Location is the first node of
                        // the pair.
                        violations.Add(new DRCViolation
                        {
                            Type = DRCViolationType.ConnectorOverlap,
                            Severity = DRCSeverity.Warning,
                            Message = $"Connectors {connectors[i].Designator} and {connectors[j].Designator} are too close ({distance:F0} < {Rules.MinConnectorSpacing})",
                            AffectedElements = new List<Guid> { connectors[i].Id, connectors[j].Id },
                            Location = connectors[i].Position,
                            SuggestedFix = $"Move connectors at least {Rules.MinConnectorSpacing} apart"
                        });
                    }
                }
            }

            // Returns an empty list when every pair is at least MinConnectorSpacing apart.
            return violations;
        }

        /// <summary>
        /// Check splice consistency - at least 2 wires
        /// </summary>
        private List<DRCViolation> CheckSpliceConsistency(FormboardViewModel fb)
        {
            // Splices are matched by comparing their Id with the wires' StartNode and EndNode IDs.
            var violations = new List<DRCViolation>();

            // Gated by CheckSpliceConsistency; with it off no splice is examined.
            if (!Rules.CheckSpliceConsistency) return violations;

            foreach (var splice in fb.Splices)
            {
                // Count wires connected to this splice
                var connectedWires = fb.Wires.Where(w =>
                    w.StartNode?.Id == splice.Id || w.EndNode?.Id == splice.Id
                ).ToList();

                // Splices typically should have at least 2 connections
                if (connectedWires.Count < 2)
                {
                    // A splice with no wires is reported too. A wire with both ends on the splice
                    // counts as one wire.
                    violations.Add(new DRCViolation
                    {
                        Type = DRCViolationType.SpliceMismatch,
                        Severity = DRCSeverity.Warning,
                        Message = $"Splice {splice.Designator} has {connectedWires.Count} wire(s) connected (minimum 2)",
                        AffectedElements = new List<Guid> { splice.Id },
                        Location = splice.Position,
                        SuggestedFix = "Connect at least 2 wires to this splice"
                    });
                }
            }

            // Returns an empty list when the rule is off or every splice has two or more wires.
            return violations;
        }

        /// <summary>
        /// Check color consistency for the same signal on multiple wires
        /// </summary>
        private List<DRCViolation> CheckColorConsistency(FormboardViewModel fb)
        {
            // WireFunction stands in for the signal name, and grouping uses exact string equality.
            var violations = new List<DRCViolation>();

            // Gated by CheckColorConsistency; with it off no wire is grouped.
            if (!Rules.CheckColorConsistency) return violations;

            // Group wires by signal name (using WireFunction as proxy)
            var wireGroups = fb.Wires
                .Where(w => !string.IsNullOrEmpty(w.WireFunction))
                .GroupBy(w => w.WireFunction);

            // Wires with a null or empty WireFunction are skipped before grouping.
            foreach (var group in wireGroups)
            {
                // Blank colors are not counted as a distinct color, but those wires are still
                // listed in AffectedElements. For example, "GND" wires in black, black, green and
                // blank give 2 colors.
                var colors = group
                    .Select(w => w.Color)
                    .Where(c => !string.IsNullOrEmpty(c))
                    .Distinct()
                    .ToList();

                // Only Info severity; the gauge check below reports the same pattern as a Warning.
                if (colors.Count > 1)
                {
                    violations.Add(new DRCViolation
                    {
                        Type = DRCViolationType.ColorInconsistency,
                        Severity = DRCSeverity.Info,
                        Message = $"Signal '{group.Key}': wires have {colors.Count} different colors ({string.Join(", ", colors)})",
                        AffectedElements = group.Select(w => w.Id).ToList(),
                        SuggestedFix = "Use consistent wire colors for the same signal"
                    });
                }
            }

            // Returns an empty list when the rule is off or each function uses at most one color.
            return violations;
        }

        /// <summary>
        /// Check gauge consistency for the same signal on multiple wires
        /// </summary>
        private List<DRCViolation> CheckGaugeConsistency(FormboardViewModel fb)
        {
            // Uses the same grouping as the color check, with Gauge in place of Color.
            var violations = new List<DRCViolation>();

            // Gated by CheckGaugeConsistency; with it off no wire is grouped.
            if (!Rules.CheckGaugeConsistency) return violations;

            // Group wires by signal name
            var wireGroups = fb.Wires
                .Where(w => !string.IsNullOrEmpty(w.WireFunction))
                .GroupBy(w => w.WireFunction);

            // One violation per function whose wires use more than one gauge.
            foreach (var group in wireGroups)
            {
                // Gauges are compared as exact strings, so two spellings of one size count as
                // different gauges.
                var gauges = group
                    .Select(w => w.Gauge)
                    .Where(g => !string.IsNullOrEmpty(g))
                    .Distinct()
                    .ToList();

                // Blank gauges are ignored in this count, as blank colors are in the color check.
                if (gauges.Count > 1)
                {
                    violations.Add(new DRCViolation
                    {
                        Type = DRCViolationType.GaugeInconsistency,
                        Severity = DRCSeverity.Warning,
                        Message = $"Signal '{group.Key}': wires have {gauges.Count} different gauges ({string.Join(", ", gauges)})",
                        AffectedElements = group.Select(w => w.Id).ToList(),
                        SuggestedFix = "Use consistent gauge for wires carrying the same signal"
                    });
                }
            }

            // Returns an empty list when the rule is off or each function uses at most one gauge.
            return violations;
        }

        /// <summary>
        /// Check for connectors missing part numbers
        /// </summary>
        private List<DRCViolation> CheckMissingPartNumbers(FormboardViewModel fb)
        {
            // Only fb.Nodes are checked; splices are never reported here.
            var violations = new List<DRCViolation>();

            // Gated by RequirePartNumbers; with it off no node is examined.
            if (!Rules.RequirePartNumbers) return violations;

            foreach (var node in fb.Nodes)
            {
                // Uses EffectivePartNumber, and a whitespace-only value counts as missing.
                if (string.IsNullOrWhiteSpace(node.EffectivePartNumber))
                {
                    violations.Add(new DRCViolation
                    {
                        Type = DRCViolationType.MissingPartNumber,
                        Severity = DRCSeverity.Info,
                        Message = $"Connector {node.Designator} has no part number assigned",
                        AffectedElements = new List<Guid> { node.Id },
                        Location = node.Position,
                        SuggestedFix = "Assign a part number to this connector"
                    });
                }
            }

            // Returns an empty list when the rule is off or every node has a part number.
            return violations;
        }
    }
}
