namespace IxdeLor.Services
{
    /// <summary>
    /// The program's appearances. Saved by name (theme.json), so members must not be renamed.
    /// </summary>
    public enum AppTheme
    {
        Light,
        Dark,
        FieldManual,
        NightShift,
        DayUI,
        NightUI,
        HighContrast,
        HighContrastDark,
        Blueprint,
        Schematic,
        Void,
        EngineeringField,
        WorkshopIndustrial,
    }
}
