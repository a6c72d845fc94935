using IxdeLor.Models;

namespace IxdeLor.Services;

/// <summary>
/// Brings the label presentation of imported measured routes up to date when a project opens.
///
/// A wire that keeps its measured route lengths (PreserveMeasuredRouteLengths) is labelled by
/// leg, the lengths the route was measured in, not by drawn segment. Each wire records the
/// presentation it was given in MeasuredRouteLabelVersion, so the upgrade runs once per wire and
/// a later user choice is left alone.
/// </summary>
public static class RouteImportPresentation
{
    /// <summary>The presentation version this build applies.</summary>
    public const int CurrentVersion = 1;

    public static void Apply(FormboardSheet sheet)
    {
        if (sheet.FormboardData is not { } data) return;
        foreach (var wire in data.Wires)
        {
            if (!wire.PreserveMeasuredRouteLengths || wire.MeasuredRouteLabelVersion >= CurrentVersion)
                continue;
            wire.ShowSegmentLengths = false;
            wire.MeasuredRouteLabelVersion = CurrentVersion;
        }
    }
}
