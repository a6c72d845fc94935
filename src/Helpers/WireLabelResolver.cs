using System;
using System.Collections.Generic;
using System.Linq;
using IxdeLor.Models;

namespace IxdeLor.Helpers;

/// <summary>
/// The text a wire label shows. A label painted from a wire attribute follows the wire: its
/// text is read from the wire each time, so a renumbered or recoloured wire updates its labels.
/// The stored text is the fallback, and is all a custom label has.
/// </summary>
public static class WireLabelResolver
{
    public static string GetDisplayText(WireConnection wire, WireLabel label, ColorCodeStandard standard,
        IEnumerable<WireAttributeTemplate> library)
    {
        string? live = label.LabelType switch
        {
            WireLabelType.WireId => wire.WireId,
            WireLabelType.Color => string.IsNullOrEmpty(wire.Color) ? null
                : WireColorAbbreviations.FormatWireColor(wire.Color, wire.StripeColor, standard),
            WireLabelType.Gauge => wire.Gauge,
            WireLabelType.Signal => !string.IsNullOrEmpty(wire.Signal) ? wire.Signal : wire.Function,
            WireLabelType.Function => wire.Function,
            WireLabelType.Combined => Template(label, library) is { } t ? Combine(t, f => SchematicValue(f, wire, t, standard)) : null,
            _ => null,
        };
        return string.IsNullOrEmpty(live) ? label.Text ?? string.Empty : live;
    }

    public static string GetDisplayText(FormboardWire wire, WireLabel label, ColorCodeStandard standard,
        IEnumerable<WireAttributeTemplate> library)
    {
        string? live = label.LabelType switch
        {
            WireLabelType.WireId => wire.WireId,
            WireLabelType.Color => WireColorAbbreviations.FormatWireColorByName(wire.Color, wire.StripeColor, standard),
            WireLabelType.Gauge => wire.Gauge,
            // Formboard wires carry only a function, which stands for the signal too.
            WireLabelType.Signal or WireLabelType.Function => wire.WireFunction,
            WireLabelType.Combined => Template(label, library) is { } t ? Combine(t, f => FormboardValue(f, wire, t, standard)) : null,
            _ => null,
        };
        return string.IsNullOrEmpty(live) ? label.Text ?? string.Empty : live;
    }

    /// <summary>The text a template paints on a formboard wire; empty when the wire has no such value.</summary>
    public static string GenerateFromTemplate(WireAttributeTemplate template, FormboardWire wire, ColorCodeStandard standard)
    {
        if (template.ValueSource == AttributeValueSource.CustomText)
            return template.CustomText ?? string.Empty;
        if (template.ValueSource == AttributeValueSource.Combined)
            return Combine(template, f => FormboardValue(f, wire, template, standard));
        return FormboardValue(template.WireProperty, wire, template, standard);
    }

    /// <summary>
    /// A label's template: one of the library's templates (the ids painted labels carry), else a
    /// built-in, whose id is new each run.
    /// </summary>
    private static WireAttributeTemplate? Template(WireLabel label, IEnumerable<WireAttributeTemplate> library)
        => label.TemplateId is { } id ? library.FirstOrDefault(t => t.Id == id) ?? WireAttributeTemplate.FindById(id) : null;

    private static string Combine(WireAttributeTemplate template, Func<WirePropertyField, string?> value)
        => string.Join(template.Separator, template.CombinedProperties
            .Select(value).Where(v => !string.IsNullOrEmpty(v)));

    private static string FormboardValue(WirePropertyField field, FormboardWire wire, WireAttributeTemplate template, ColorCodeStandard standard)
        => field switch
        {
            WirePropertyField.WireId => wire.WireId ?? string.Empty,
            WirePropertyField.Color => ColorText(wire.Color, wire.StripeColor, template,
                () => WireColorAbbreviations.FormatWireColorByName(wire.Color, wire.StripeColor, standard)),
            WirePropertyField.Gauge => wire.Gauge ?? string.Empty,
            WirePropertyField.Signal or WirePropertyField.Function or WirePropertyField.ConnectorFunction
                => wire.WireFunction ?? string.Empty,
            _ => string.Empty,
        };

    private static string SchematicValue(WirePropertyField field, WireConnection wire, WireAttributeTemplate template, ColorCodeStandard standard)
        => field switch
        {
            WirePropertyField.WireId => wire.WireId ?? string.Empty,
            WirePropertyField.Color => ColorText(wire.Color, wire.StripeColor, template,
                () => WireColorAbbreviations.FormatWireColor(wire.Color, wire.StripeColor, standard)),
            WirePropertyField.Gauge => wire.Gauge ?? string.Empty,
            WirePropertyField.Signal => !string.IsNullOrEmpty(wire.Signal) ? wire.Signal : wire.Function ?? string.Empty,
            WirePropertyField.Function or WirePropertyField.ConnectorFunction => wire.Function ?? string.Empty,
            WirePropertyField.Label => wire.Label ?? string.Empty,
            WirePropertyField.Notes => wire.Notes ?? string.Empty,
            _ => string.Empty,
        };

    /// <summary>
    /// A colour under a template: the template's own abbreviation for the colour (by name or by
    /// hex) when it has one, else the standard code, else the stored colour.
    /// </summary>
    private static string ColorText(string? color, string? stripe, WireAttributeTemplate template, Func<string> standardCode)
    {
        if (string.IsNullOrEmpty(color)) return string.Empty;
        if (!template.UseColorAbbreviations)
            return string.IsNullOrEmpty(stripe) ? color : color + "/" + stripe;
        string? Own(string value) =>
            template.ColorAbbreviations.TryGetValue(value, out var a) ? a
            : template.ColorAbbreviations.TryGetValue(value.TrimStart('#'), out a) ? a : null;
        var own = Own(color);
        if (own != null)
            return string.IsNullOrEmpty(stripe) ? own : own + "/" + (Own(stripe) ?? stripe);
        return standardCode();
    }
}
