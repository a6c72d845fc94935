namespace IxdeLor.Models
{
    // Project files write enums by name (StringEnumConverter), so member order only decides the
    // default (the first member) and the order of combo boxes filled by index.

    /// <summary>Kind of schematic symbol. Resistor is the default placement type.</summary>
    public enum SymbolType
    {
        Resistor,
        Power,
        Ground,
        Battery,
        Capacitor,
        Inductor,
        Fuse,
        Diode,
        LED,
        TransistorNPN,
        TransistorPNP,
        MOSFET,
        Switch,
        Relay,
        Pushbutton,
        Motor,
        Solenoid,
        Connector,
        CustomBlock,
        Splice,
        Junction,
        TestPoint,
        RingTerminal,
        LooseEnd,
        Generic,
        Ground2,
        PowerGround,
        EarthGround,
        FiveVDC,
        BondingPoint
    }

    /// <summary>How a symbol's size was set: one uniform scale, or a custom size.</summary>
    public enum SymbolSizeMode
    {
        Single,
        Custom
    }

    /// <summary>Which connector image is shown. Main is the connector's own (legacy) image.</summary>
    public enum ConnectorViewType
    {
        Front,
        Side,
        Isometric,
        Main
    }

    public enum ConnectorPinType
    {
        Signal,
        Power,
        Ground,
        NotConnected
    }

    /// <summary>Body style of a connector symbol, in the order of the style combo boxes.</summary>
    public enum ConnectorStyle
    {
        Rectangle,
        DSub,
        Circular,
        Military,
        EdgeCard,
        TerminalBlock,
        Modular
    }

    public enum PinElectricalType
    {
        Passive,
        Input,
        Output,
        Bidirectional,
        Power,
        Ground
    }

    /// <summary>Side of the symbol a pin leaves from. Up/Down are the older names of Top/Bottom.</summary>
    public enum PinOrientation
    {
        Left,
        Right,
        Top,
        Bottom,
        Up = Top,
        Down = Bottom
    }

    public enum PinDirection
    {
        Bidirectional,
        Input,
        Output
    }

    /// <summary>Pin stub style, in the order of the style combo boxes.</summary>
    public enum PinStyle
    {
        Circle,
        Square,
        Dash,
        Cross,
        Diamond
    }

    /// <summary>Length display unit. Inch and Imperial are other names for Inches.</summary>
    public enum LengthUnit
    {
        Inches,
        Millimeters,
        Centimeters,
        Feet,
        Inch = Inches,
        Imperial = Inches
    }

    /// <summary>Sheet kind. FormBoard is another spelling of Formboard.</summary>
    public enum SheetType
    {
        Schematic,
        Formboard,
        FormBoard = Formboard
    }

    public enum SheetOrientation
    {
        Landscape,
        Portrait
    }

    public enum SheetSize
    {
        Letter,
        Tabloid,
        AnsiC,
        AnsiD,
        AnsiE,
        A4,
        A3,
        A2,
        A1,
        A0
    }

    public enum FormboardPrintSize
    {
        AnsiA,
        AnsiB,
        AnsiC,
        AnsiD,
        AnsiE,
        Custom
    }

    public enum ColorCodeStandard
    {
        Vision,
        Toyota,
        SAE,
        ANSI_NEMA
    }

    public enum CoveringType
    {
        None,
        SplitLoom,
        Tape,
        Spiral,
        HeatShrink,
        Braided,
        Conduit,
        Corrugated,
        Expandable,
        ExpandableSheath,
        Fabric,
        Pvc,
        PvcTubing,
        Tubing,
        WrapWeave
    }

    public enum CoveringPattern
    {
        Solid,
        Corrugated,
        Spiral,
        Braided,
        Textured
    }

    public enum StripePattern
    {
        None,
        Spiral
    }

    public enum SpliceType
    {
        Crimp,
        Butt,
        Solder,
        UltrasonicWeld,
        HeatShrink,
        Ring
    }

    public enum ArrowStyle
    {
        Filled,
        Open,
        Dot,
        Tick,
        None
    }

    /// <summary>Wire corner style. Filleted is another name for Fillet.</summary>
    public enum CornerStyle
    {
        Sharp,
        Fillet,
        Spline,
        Filleted = Fillet
    }

    /// <summary>Body style of a block symbol, in the order of the style combo boxes.</summary>
    public enum BlockStyle
    {
        Rectangle,
        RoundedRectangle,
        NotchedIC,
        Pentagon,
        Hexagon,
        Chamfered,
        Cloud
    }

    public enum BorderStyle
    {
        None,
        Solid,
        Dashed,
        Dotted
    }

    public enum NoteBorderStyle
    {
        None,
        Solid,
        Dashed,
        Dotted
    }

    public enum NoteTextAlignment
    {
        Left,
        Center,
        Right
    }

    public enum TextAlignmentOption
    {
        Left,
        Center,
        Right,
        Justify
    }

    public enum VerticalAlignmentOption
    {
        Top,
        Center,
        Bottom
    }

    public enum LooseEndTermination
    {
        Bare,
        Tinned,
        Ferrule,
        RingTerminal,
        SpadeTerminal,
        QuickConnect
    }

    public enum FontWeightOption
    {
        Regular,
        SemiBold,
        Bold,
        Heavy,
        Black
    }

    public enum DrawingZoneStyle
    {
        AlphaNumeric,
        NumericOnly
    }

    /// <summary>What a wire label shows.</summary>
    public enum WireLabelType
    {
        WireId,
        Color,
        Gauge,
        Signal,
        Function,
        Combined,
        Custom
    }

    public enum WireLabelDisplayMode
    {
        Inline,
        Attached,
        Floating,
        Free
    }

    /// <summary>Wire property that an attribute template line reads.</summary>
    public enum WirePropertyField
    {
        WireId,
        Color,
        Gauge,
        Signal,
        Function,
        ConnectorFunction,
        Label,
        Notes
    }

    public enum AttributeValueSource
    {
        WireId,
        CustomText,
        Combined
    }

    public enum RowAlignment
    {
        Left,
        Center,
        Right
    }

    /// <summary>Corner of the proprietary notice, in the order of the sheet dialog's combo box.</summary>
    public enum NoticePosition
    {
        BottomLeft,
        BottomRight,
        TopLeft,
        TopRight
    }

    /// <summary>What a connection table lists: a connector, a loose end, a splice or the harness.</summary>
    public enum ConnectionTableListOption
    {
        Connector,
        LooseEnd,
        Splice,
        Harness
    }

    /// <summary>Ring terminal style, in the order of the style combo boxes.</summary>
    public enum RingTerminalStyle
    {
        Ring,
        HalfRing,
        Fork,
        Hook,
        Blade,
        Pin,
        Bullet,
        Butt,
        EarthGroundLug
    }

    /// <summary>Body variant of a relay symbol.</summary>
    public enum RelayVariant
    {
        SPDT,
        SPST
    }

    public enum RelayCoilType
    {
        Single,
        DualCoil,
        Latching
    }

    public enum RelayThrowType
    {
        SPDT,
        SPST_NO,
        SPST_NC
    }

    public enum RelayPinLabelStyle
    {
        Generic,
        ISO7588
    }

    public enum ResizeHandle
    {
        None,
        TopLeft,
        Top,
        TopRight,
        Right,
        BottomRight,
        Bottom,
        BottomLeft,
        Left
    }

    public enum DimensionStyle
    {
        Linear,
        Aligned
    }
}
