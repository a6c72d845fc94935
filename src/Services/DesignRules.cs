/*
 * Defines the vocabulary of a design-rule check: severity levels, the kinds of rule a finding can
 * break, a finding record that maps its severity and type to an icon glyph, a colour and a
 * readable label, and a settings object of thresholds and on/off switches with defaults.
 */
using System;
using System.Collections.Generic;
using IxdeLor.Models;

namespace IxdeLor.Services;

/// <summary>
/// How serious a finding is. Results sort ascending by this value, so Error comes first.
/// </summary>
public enum DRCSeverity
{
    /// <summary>
    /// Declaration order sets the underlying values 0, 1 and 2, so inserting or reordering members
    /// changes how findings sort.
    /// </summary>
    Error,
    Warning,
    Info
}

/// <summary>
/// The rule a finding breaks.
/// </summary>
public enum DRCViolationType
{
    UnconnectedPin,
    DuplicateDesignator,
    DuplicateWireId,
    InvalidWireLength,
    MissingPartNumber,
    ConnectorOverlap,
    SpliceMismatch,
    GaugeInconsistency,
    ColorInconsistency,
    TablePlacementConflict,
    CoveringGap,
    CoveringOverlap,
    MultiWirePin,
    ShortCircuit
}

/// <summary>
/// A single design-rule-check finding.
/// </summary>
public class DRCViolation
{
    /// <summary>
    /// Each instance gets a fresh, read-only Id, so two findings with identical content still count
    /// as distinct.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();
    public DRCViolationType Type { get; set; }
    public string Message { get; set; } = string.Empty;
    /// <summary>
    /// Starts as an empty list rather than null, so callers can add affected ids straight away.
    /// </summary>
    public System.Collections.Generic.List<Guid> AffectedElements { get; set; } = new();
    /// <summary>
    /// Null when a finding has no position to point at.
    /// </summary>
    public Point2D? Location { get; set; }
    public DRCSeverity Severity { get; set; }
    public string? SuggestedFix { get; set; }

    /// <summary>
    /// Any Severity value outside the three members, such as one cast from an integer, falls back
    /// to the Info glyph.
    /// </summary>
    public string SeverityIcon => Severity switch
    {
        DRCSeverity.Error => "\uEA39",
        DRCSeverity.Warning => "\uE7BA",
        DRCSeverity.Info => "\uE946",
        _ => "\uE946"
    };

    /// <summary>
    /// Colours are hex RGB strings, and an unknown severity falls back to the Info colour.
    /// </summary>
    public string SeverityColor => Severity switch
    {
        DRCSeverity.Error => "#FF3B30",
        DRCSeverity.Warning => "#FF9500",
        DRCSeverity.Info => "#007AFF",
        _ => "#007AFF"
    };

    /// <summary>
    /// An enum value with no case here, such as (DRCViolationType)99, shows its ToString result,
    /// "99".
    /// </summary>
    public string TypeDisplayName => Type switch
    {
        DRCViolationType.UnconnectedPin => "Unconnected Pin",
        DRCViolationType.DuplicateDesignator => "Duplicate Designator",
        DRCViolationType.DuplicateWireId => "Duplicate Wire ID",
        DRCViolationType.InvalidWireLength => "Invalid Wire Length",
        DRCViolationType.MissingPartNumber => "Missing Part Number",
        DRCViolationType.ConnectorOverlap => "Connector Overlap",
        DRCViolationType.SpliceMismatch => "Splice Mismatch",
        DRCViolationType.GaugeInconsistency => "Gauge Inconsistency",
        DRCViolationType.ColorInconsistency => "Color Inconsistency",
        DRCViolationType.TablePlacementConflict => "Table Placement",
        DRCViolationType.CoveringGap => "Covering Gap",
        DRCViolationType.CoveringOverlap => "Covering Overlap",
        DRCViolationType.MultiWirePin => "Multi-Wire Pin",
        DRCViolationType.ShortCircuit => "Short Circuit",
        _ => Type.ToString()
    };
}

public class DesignRules
{
    public double MinWireSpacing { get; set; } = 10.0;
    /// <summary>
    /// With MinWireLength this gives a default allowed wire length range of 5.0 to 5000.0.
    /// </summary>
    public double MaxWireLength { get; set; } = 5000.0;
    public double MinWireLength { get; set; } = 5.0;
    public bool RequireAllPinsConnected { get; set; } = true;
    public double MinConnectorSpacing { get; set; } = 50.0;
    /// <summary>
    /// Of all the switches here, this is the only one that is off by default.
    /// </summary>
    public bool RequirePartNumbers { get; set; } = false;
    public bool CheckDuplicateDesignators { get; set; } = true;
    public bool CheckDuplicateWireIds { get; set; } = true;
    public bool CheckSpliceConsistency { get; set; } = true;
    public bool CheckColorConsistency { get; set; } = true;
    public bool CheckGaugeConsistency { get; set; } = true;

    /// <summary>
    /// Minimum design distance between a parameter table and any other
    /// table, wire run, insert, divider or harness-covering band on the
    /// same sheet.
    /// </summary>
    public double MinTableClearance { get; set; } = 20.0;
}
