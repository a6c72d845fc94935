using System;

namespace IxdeLor.Models
{
    /// <summary>
    /// Protective covering drawn over a wire or segment. The static helpers supply per-type
    /// defaults for the visual fields and the label.
    /// </summary>
    public class WireCovering
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public CoveringType Type { get; set; }
        public CoveringPattern Pattern { get; set; }
        public string Color { get; set; } = "#333333";
        public double Thickness { get; set; } = 1.0;
        public double Opacity { get; set; } = 0.7;
        
        // Size in inches (1/4", 3/8", 1/2", 3/4", 1", etc.)
        public string? Size { get; set; } = null;
        
        // Offset from wire start (0.0-1.0) or end
        public double StartOffset { get; set; } = 0.0;
        public double EndOffset { get; set; } = 0.0;
        
        // Label displayed on the covering
        public string Label { get; set; } = string.Empty;
        public double LabelRotation { get; set; } = 0.0;
        
        // Label positioning - follows wire angle by default
        public Size2D LabelOffset { get; set; } = new Size2D(0, -20);
        public bool LabelFollowWireAngle { get; set; } = true;
        public bool ShowLabel { get; set; }
        
        // Part number for BOM/cable model export (e.g. Eclipse Connect)
        public string PartNumber { get; set; } = string.Empty;
        public string Material { get; set; } = string.Empty;
        
        // Diameter of the covering in mm (auto-calculated from Size if not set)
        public double Diameter { get; set; } = 10.0;
        public double WallThickness { get; set; } = 1.0;

        // Optional: limit this covering to a specific leg (segment index).
        // Null = covers the whole wire path.
        // Set to 0/1/2/... to cover only that leg.
        public int? LegIndex { get; set; } = null;

        /// <summary>
        /// Get standard sizes for shrink tubing
        /// </summary>
        public static readonly string[] StandardSizes = new[]
        {
            "1/4",   //  1/4"
            "3/8",   //  3/8"
            "1/2",   //  1/2"
            "3/4",   //  3/4"
            "1",     // 1"
            "1-1/4", // 1-1/4"
            "1-1/2", // 1-1/2"
            "2"      // 2"
        };
        
        /// <summary>
        /// Create a default covering of the specified type
        /// </summary>
        public static WireCovering CreateDefault(CoveringType type)
        {
            // Only split loom, tape and spiral get the default "1/4" size. Thickness is 1.1 for
            // fabric, 1.2 for PVC tubing and 1.0 for every other type.
            var covering = new WireCovering
            {
                Type = type,
                Pattern = GetDefaultPattern(type),
                Color = GetDefaultColor(type),
                Thickness = type == CoveringType.Fabric ? 1.1 : (type == CoveringType.PvcTubing ? 1.2 : 1.0),
                Opacity = GetDefaultOpacity(type),
                Size = (type == CoveringType.SplitLoom || type == CoveringType.Tape || type == CoveringType.Spiral) ? "1/4" : null
            };
            
            // Set after construction so the label sees the final Size. Example: Spiral gives
            // "1/4\" Spiral Wrap", HeatShrink gives "Heat Shrink Tubing". It follows the same rule
            // as DefaultLabel.
            covering.Label = covering.Size != null ? covering.Size + "\" " + GetDisplayName(type) : GetDisplayName(type);
            
            return covering;
        }
        
        /// <summary>
        /// Get default pattern for a covering type
        /// </summary>
        public static CoveringPattern GetDefaultPattern(CoveringType type)
        {
            return type switch
            {
                CoveringType.SplitLoom => CoveringPattern.Corrugated,
                CoveringType.Tape => CoveringPattern.Spiral,
                CoveringType.Spiral => CoveringPattern.Spiral,
                CoveringType.HeatShrink => CoveringPattern.Solid,
                CoveringType.PvcTubing => CoveringPattern.Solid,
                CoveringType.Braided => CoveringPattern.Braided,  // Braided pattern for sleeving
                CoveringType.Fabric => CoveringPattern.Textured, // Textured for fabric
                CoveringType.Conduit => CoveringPattern.Solid,
                CoveringType.Expandable => CoveringPattern.Braided,
                _ => CoveringPattern.Solid
            };
        }
        
        /// <summary>
        /// Get default color for a covering type
        /// </summary>
        public static string GetDefaultColor(CoveringType type)
        {
            // Unlisted types get "#333333", the same as the property default.
            return type switch
            {
                CoveringType.SplitLoom => "#000000",
                CoveringType.Tape => "#000000",
                CoveringType.HeatShrink => "#000000", 
                CoveringType.Braided => "#3A3A3A",  // Braided sleeving (sheathed look)
                CoveringType.PvcTubing => "#202020", // Dark semi-transparent for PVC
                CoveringType.Spiral => "#2A2A2A",
                CoveringType.Fabric => "#4A4A4A",
                CoveringType.Conduit => "#4A4A4A",
                CoveringType.Expandable => "#3A3A3A",
                _ => "#333333"
            };
        }
        
        /// <summary>
        /// Get default opacity for a covering type
        /// </summary>
        public static double GetDefaultOpacity(CoveringType type)
        {
            // Conduit, Expandable and any other unlisted type fall through to 0.9.
            return type switch
            {
                CoveringType.SplitLoom => 0.9,
                CoveringType.Tape => 0.9,
                CoveringType.HeatShrink => 0.9,
                CoveringType.Braided => 0.8,  // Braided sleeving slightly more opaque
                CoveringType.PvcTubing => 0.95, // Nearly solid for tubing
                CoveringType.Spiral => 0.8,
                CoveringType.Fabric => 0.9,
                _ => 0.9
            };
        }
        
        /// <summary>
        /// Get display name for a covering type
        /// </summary>
        public static string GetDisplayName(CoveringType type)
        {
            // Any type not listed displays as "None".
            return type switch
            {
                CoveringType.SplitLoom => "Corrugated Split Loom",
                CoveringType.Tape => "Tape Wrap",
                CoveringType.HeatShrink => "Heat Shrink Tubing",
                CoveringType.Braided => "Braided Sleeving",
                CoveringType.PvcTubing => "PVC Tubing",
                CoveringType.Spiral => "Spiral Wrap",
                CoveringType.Fabric => "Fabric Sleeve",
                CoveringType.Conduit => "Conduit",
                CoveringType.Expandable => "Expandable Sleeving",
                _ => "None"
            };
        }
        
        /// <summary>
        /// Create a default label from type and size
        /// </summary>
        public static string DefaultLabel(CoveringType type, string? size)
        {
            // Null and empty sizes both give the bare display name, with no inch mark.
            if (!string.IsNullOrEmpty(size))
            {
                return $"{size}\" {GetDisplayName(type)}";
            }
            return GetDisplayName(type);
        }
    }

    /// <summary>
    /// Custom covering profile that can be saved and reused
    /// </summary>
    public class CoveringProfile
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = string.Empty;
        public CoveringType Type { get; set; } = CoveringType.SplitLoom;
        public string Size { get; set; } = "1/2";
        public string Color { get; set; } = "#000000";
        public double Thickness { get; set; } = 1.0;
        public double Opacity { get; set; } = 0.9;
        public string Notes { get; set; } = string.Empty;
        
        /// <summary>
        /// Convert profile to WireCovering instance
        /// </summary>
        public WireCovering ToWireCovering()
        {
            // Pattern still comes from the type defaults. Size, colour, thickness and opacity are
            // overwritten by the profile, and the label is rebuilt from the profile's Size.
            var covering = WireCovering.CreateDefault(Type);
            covering.Size = Size;
            covering.Color = Color;
            covering.Thickness = Thickness;
            covering.Opacity = Opacity;
            covering.Label = !string.IsNullOrEmpty(Size) ? Size + "\" " + WireCovering.GetDisplayName(Type) : WireCovering.GetDisplayName(Type);
            return covering;
        }
    }
}
