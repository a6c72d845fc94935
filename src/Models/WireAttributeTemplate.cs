using System;
using System.Collections.Generic;
using System.Linq;

namespace IxdeLor.Models
{
    /// <summary>
    /// Defines a text attribute template used to label wires.
    /// E.g. "Wire ID" shows just the wire number; "Full Spec" shows #, color, gauge.
    /// </summary>
    public class WireAttributeTemplate
    {
        /// <summary>
        /// A new GUID is drawn for every instance, so the built-in templates get fresh ids each
        /// time the app starts. A saved id will not match them on a later run, while FindByName
        /// still will.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();

        /// <summary>User-visible name, e.g. "Wire ID", "Color", "Full Spec"</summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>Which wire property this template targets.</summary>
        public WirePropertyField WireProperty { get; set; } = WirePropertyField.Color;

        /// <summary>Arbitrary text for a custom label.</summary>
        public string CustomText { get; set; } = string.Empty;

        /// <summary>For Combined: ordered list of properties that get joined with Separator.</summary>
        public List<WirePropertyField> CombinedProperties { get; set; } = new();

        /// <summary>Separator between combined fields.</summary>
        public string Separator { get; set; } = " ";

        /// <summary>
        /// Per-template color abbreviations.
        /// E.g. { "White": "W", "Black": "Blk" }.
        /// </summary>
        public Dictionary<string, string> ColorAbbreviations { get; set; } = new();

        /// <summary>Whether to apply color abbreviation.</summary>
        public bool UseColorAbbreviations { get; set; } = true;

        /// <summary>Whether this template is active.</summary>
        public bool IsEnabled { get; set; } = true;

        /// <summary>Desired font size.</summary>
        public double FontSize { get; set; } = 10.0;

        /// <summary>Desired font family.</summary>
        public string FontFamily { get; set; } = "Ubuntu Mono";

        /// <summary>Desired font weight.</summary>
        public FontWeightOption FontWeight { get; set; } = FontWeightOption.Regular;

        /// <summary>Source of the displayed value: Wire ID or a combined attribute string.</summary>
        public AttributeValueSource ValueSource { get; set; } = AttributeValueSource.WireId;

        /// <summary>Display order of the template.</summary>
        public int DisplayOrder { get; set; }

        /// <summary>Return a display name for the ComboBox.</summary>
        public override string ToString() => Name;

        /// <summary>Built-in default templates that ship with the app.</summary>
        private static readonly List<WireAttributeTemplate> _defaultTemplates = new()
        {
            new WireAttributeTemplate
            {
                // Only Full Spec changes ValueSource. The other defaults keep the WireId source
                // and are told apart by WireProperty alone.
                Name = "Wire ID",
                WireProperty = WirePropertyField.WireId,
                DisplayOrder = 0,
            },
            new WireAttributeTemplate
            {
                Name = "Color",
                WireProperty = WirePropertyField.Color,
                ColorAbbreviations = WireColorEntry.DefaultAbbreviationMap,
                DisplayOrder = 1,
            },
            new WireAttributeTemplate
            {
                Name = "Gauge",
                WireProperty = WirePropertyField.Gauge,
                DisplayOrder = 2,
            },
            new WireAttributeTemplate
            {
                Name = "Signal",
                WireProperty = WirePropertyField.Signal,
                DisplayOrder = 3,
            },
            new WireAttributeTemplate
            {
                Name = "Function",
                WireProperty = WirePropertyField.Function,
                DisplayOrder = 4,
            },
            new WireAttributeTemplate
            {
                Name = "Full Spec",
                ValueSource = AttributeValueSource.Combined,
                CombinedProperties = new List<WirePropertyField>
                {
                    WirePropertyField.WireId,
                    WirePropertyField.Color,
                    WirePropertyField.Gauge,
                },
                ColorAbbreviations = WireColorEntry.DefaultAbbreviationMap,
                DisplayOrder = 5,
            },
        };

        /// <summary>The default templates that ship with the app.</summary>
        public static List<WireAttributeTemplate> DefaultTemplates => _defaultTemplates;

        /// <summary>Find a built-in default template by its ID.</summary>
        public static WireAttributeTemplate? FindById(Guid id) =>
            _defaultTemplates.FirstOrDefault(t => t.Id == id);

        /// <summary>Find a built-in default template by name.</summary>
        public static WireAttributeTemplate? FindByName(string name) =>
            _defaultTemplates.FirstOrDefault(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

        /// <summary>Map this template to the corresponding label type.</summary>
        public WireLabelType ToLabelType()
        {
            // Combined takes precedence over WireProperty. Full Spec never sets WireProperty, so
            // it still holds the Color default, yet it maps to Combined here.
            if (ValueSource == AttributeValueSource.Combined)
            {
                return WireLabelType.Combined;
            }

            // Any ValueSource other than Combined is ignored here, and a WirePropertyField not
            // listed below falls through to Custom.
            return WireProperty switch
            {
                WirePropertyField.WireId => WireLabelType.WireId,
                WirePropertyField.Color => WireLabelType.Color,
                WirePropertyField.Gauge => WireLabelType.Gauge,
                WirePropertyField.Signal => WireLabelType.Signal,
                WirePropertyField.Function => WireLabelType.Function,
                _ => WireLabelType.Custom,
            };
        }
    }

}
