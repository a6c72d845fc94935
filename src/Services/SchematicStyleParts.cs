using System;

namespace IxdeLor.Services
{
    /// <summary>
    /// Which of the sheet's default symbol styles are pushed onto the symbols already placed.
    /// </summary>
    [Flags]
    public enum SchematicStyleParts
    {
        None = 0,
        PinStyle = 1,
        BlockStyle = 2,
        ConnectorStyle = 4,
        RingTerminalStyle = 8,
        ShowManufacturer = 16
    }
}
