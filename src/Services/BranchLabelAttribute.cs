using System;
using System.Collections.Generic;
using System.Linq;
using IxdeLor.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IxdeLor.Services;

public static partial class BranchLabelAttachment
{
    /// <summary>The wire the label is attached to, or null.</summary>
    public static FormboardWire? AttachedWire(BranchLabel label, IEnumerable<FormboardWire>? wires)
    {
        if (wires == null || string.IsNullOrEmpty(label.AttachedSegmentId)
            || !Guid.TryParse(label.AttachedSegmentId, out var id))
            return null;
        return wires.FirstOrDefault(w => w.Id == id);
    }
}

/// <summary>
/// A branch label in attribute mode shows one attribute of its wire, read live through the
/// wire attribute template it carries.
/// </summary>
public static class BranchLabelAttribute
{
    public static bool IsAttribute(BranchLabel label) => label.WireAttributeTemplate != null;

    /// <summary>The attribute's current value on the attached wire; empty when there is none.</summary>
    public static string ResolveText(BranchLabel label, IEnumerable<FormboardWire>? wires, ColorCodeStandard standard)
    {
        if (label.WireAttributeTemplate is not JObject json) return string.Empty;
        var wire = BranchLabelAttachment.AttachedWire(label, wires);
        if (wire == null) return string.Empty;
        WireAttributeTemplate? template;
        try { template = json.ToObject<WireAttributeTemplate>(); }
        catch (JsonException) { return string.Empty; }
        return template == null ? string.Empty
            : Helpers.WireLabelResolver.GenerateFromTemplate(template, wire, standard).Trim();
    }

    /// <summary>A rotation folded into (-90, 90] so the text never reads upside down.</summary>
    public static double ReadableAngle(double rotation)
    {
        double angle = WireGeometry.Normalize(rotation);
        if (angle > 90) angle -= 180;
        else if (angle <= -90) angle += 180;
        return angle;
    }
}
