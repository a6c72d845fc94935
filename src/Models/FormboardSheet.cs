/*
 * Describes one drawing sheet: its size, grid and display switches, release status, notice
 * settings and per-sheet wire defaults, with a SheetType held next to optional schematic and
 * formboard data. Width and Height are views onto Size. ShowBundleWireCounts passes through to the
 * attached FormboardData instead of storing a value of its own. GetProprietaryNoticeOrigin places
 * the notice box in a chosen corner, and StandardSizes lists preset page sizes.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace IxdeLor.Models
{
    public partial class FormboardSheet
    {
        // Drawing mode
        public bool IsActive { get; set; }

        // Sheet dimensions
        public double Width
        {
            // Width and Height have no storage of their own, and each setter builds a new Size2D
            // that keeps the other dimension. With Size at 1584 × 1224, setting Width to 2000
            // gives 2000 × 1224.
            get => Size.Width;
            set => Size = new Size2D(value, Size.Height);
        }
        public double Height
        {
            get => Size.Height;
            set => Size = new Size2D(Size.Width, value);
        }
        
        // Schematic borrowed
        public SheetType SheetType { get; set; }
        public SchematicData? SchematicData { get; set; }
        
        // Formboard borrowed
        public FormboardData? FormboardData { get; set; }

        // Per-sheet bundle wire-count display override. When null, uses FormboardData.ShowWireCountLabels.
        public bool? ShowBundleWireCounts
        {
            // Returns null when no FormboardData is attached, and otherwise that board's
            // ShowWireCountLabels; the sheet keeps no value of its own.
            get => FormboardData?.ShowWireCountLabels;
            set
            {
                // Assigning null, or assigning while FormboardData is null, changes nothing. Any
                // other value is written to the board, so every holder of that FormboardData sees
                // it.
                if (value.HasValue && FormboardData is not null)
                    FormboardData.ShowWireCountLabels = value.Value;
            }
        }

        // Proprietary and Confidential disclaimer
        public bool ShowProprietaryNotice { get; set; }
        /// <summary>
        /// New sheets start with the shared constant declared below and keep it until the text is
        /// replaced.
        /// </summary>
        public string ProprietaryNoticeText { get; set; } = DefaultProprietaryNotice;

        // Print status overlay. `null` means unset; explicit true/false
        // reflects a user toggle.
        public bool? ShowStatusWatermarkInPrint { get; set; }

        // Diameter scale legend on printed sheets.
        // `null` means unset; explicit true/false reflects a user toggle.
        public bool? ShowScaleBar { get; set; }

        // Proprietary notice position
        public NoticePosition ProprietaryNoticePosition { get; set; }

        // --- Release flow fields ---
        public string? DrawingStatus { get; set; }   // null ≡ "Draft"
        /// <summary>
        /// Status fields are free strings and nullable times, and nothing here orders or validates
        /// release against supersede.
        /// </summary>
        public string? ReleasedBy { get; set; }
        public System.DateTime? ReleasedAt { get; set; }
        public string? SupersededByRevision { get; set; }
        public System.DateTime? SupersededAt { get; set; }

        // --- Cross-version preservation ---
        // Unknown JSON properties collect here so they round-trip on save.
        [Newtonsoft.Json.JsonExtensionData]
        [System.Text.Json.Serialization.JsonIgnore]
        public IDictionary<string, Newtonsoft.Json.Linq.JToken>? ExtensionData { get; set; }

        /// <summary>
        /// Sizes are in points at 72 per inch, listed with width below height. For example, Letter
        /// is 8.5 × 72 = 612 by 11 × 72 = 792, and A3's 297 mm comes to about 842.
        /// </summary>
        public static readonly (string Name, Size2D Size)[] StandardSizes = new (string, Size2D)[]
        {
            ("Letter (8.5\" × 11\")", new Size2D(612, 792)),
            ("Legal (8.5\" × 14\")", new Size2D(612, 1008)),
            ("Tabloid (11\" × 17\")", new Size2D(792, 1224)),
            ("A3 (297mm × 420mm)", new Size2D(842, 1191)),
            ("A2 (420mm × 594mm)", new Size2D(1191, 1684)),
            ("A1 (594mm × 841mm)", new Size2D(1684, 2384)),
            ("18\" × 24\"", new Size2D(1296, 1728)),
            ("24\" × 36\"", new Size2D(1728, 2592)),
            ("30\" × 42\"", new Size2D(2160, 3024)),
            ("36\" × 48\"", new Size2D(2592, 3456))
        };
        
        public const string DefaultProprietaryNotice =
            "PROPRIETARY AND CONFIDENTIAL: THE INFORMATION CONTAINED IN THIS DRAWING IS THE SOLE PROPERTY OF THE COMPANY. " +
            "ANY REPRODUCTION IN PART OR AS A WHOLE WITHOUT THE WRITTEN PERMISSION OF THE COMPANY IS PROHIBITED.";
        
        // Origin of the proprietary notice box for the given corner
        public static Point2D GetProprietaryNoticeOrigin(
            NoticePosition position, double sheetWidth, double sheetHeight, double boxWidth, double boxHeight)
        {
            const double margin = 20.0;
            double x, y;

            // Left corners sit 20 from the left edge. Right corners sit 20 from the right edge
            // after the box width is subtracted, so a 1584-wide sheet with a 400-wide box gives x
            // = 1164.
            if (position == NoticePosition.TopLeft || position == NoticePosition.BottomLeft)
                x = margin;
            else
                x = sheetWidth - boxWidth - margin;

            // Top corners sit 20 from the top, and BottomRight leaves 128 below the box. Every
            // other position, BottomLeft included, leaves 20. On a 1224-high sheet with a 60-high
            // box, BottomRight gives y = 1036 and BottomLeft gives y = 1144.
            if (position == NoticePosition.BottomRight)
                y = sheetHeight - 128.0 - boxHeight;
            else if (position == NoticePosition.TopLeft || position == NoticePosition.TopRight)
                y = margin;
            else
                y = sheetHeight - margin - boxHeight;

            return new Point2D(x, y);
        }
        
        public System.Guid Id { get; set; } = System.Guid.NewGuid();
        public string Name { get; set; } = "Sheet 1";
        /// <summary>
        /// At the 72-per-inch scale of StandardSizes, 1584 × 1224 is 22 × 17 inches, wider than
        /// tall, and is not one of the preset entries.
        /// </summary>
        public Size2D Size { get; set; } = new Size2D(1584, 1224);
        public string BackgroundColor { get; set; } = "#FFFFFF";
        public bool ShowGrid { get; set; } = true;
        public double GridSpacing { get; set; } = 50;
        public bool ShowRuler { get; set; } = true;
        public bool SnapToGrid { get; set; } = true;
        /// <summary>
        /// CreatedAt and ModifiedAt take local time when the object is constructed, while
        /// FormboardData.LastModified is documented as UTC. On load, saved values replace them.
        /// </summary>
        public System.DateTime CreatedAt { get; set; } = System.DateTime.Now;
        public System.DateTime ModifiedAt { get; set; } = System.DateTime.Now;
        public bool ShowPinNumbers { get; set; } = true;
        public bool ShowComponentValues { get; set; } = true;

        // Default units for new drawings on this sheet
        public string DefaultUnits { get; set; } = "Inches";

        // Wire defaults for new drawings on this sheet
        public WireDefaults WireDefaults { get; set; } = new WireDefaults();
    }
}
