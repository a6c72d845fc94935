using System;
using System.Collections.Generic;

namespace IxdeLor.Models
{
    /// <summary>
    /// One difference between two snapshots. Key is null for project-level rows (settings,
    /// workflow, document fields).
    /// </summary>
    public sealed record HarnessChange(string Sheet, string Item, string Field, string Before, string After, HarnessItemKey? Key);

    /// <summary>A review finding. Severity is "Error", "Warning" or "Unknown".</summary>
    public sealed record HarnessReviewIssue(string Severity, string Title, string Explanation, IReadOnlyList<HarnessItemKey> Keys);

    /// <summary>A placed component as the circuit index sees it.</summary>
    public sealed record HarnessPart(HarnessItemKey Key, string Sheet, string Designator, string PartNumber, string Manufacturer, Point2D Position);
}
