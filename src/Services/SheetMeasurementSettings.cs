using IxdeLor.Models;

namespace IxdeLor.Services;

/// <summary>The length unit a sheet is measured in, kept the same in the sheet and its board data.</summary>
public static class SheetMeasurementSettings
{
    /// <summary>The board's unit, or for a sheet without board data its default units.</summary>
    public static LengthUnit UnitOf(FormboardSheet sheet)
        => sheet.FormboardData?.LengthUnit
           ?? (sheet.DefaultUnits == "Inches" ? LengthUnit.Inches : LengthUnit.Millimeters);

    public static void Apply(FormboardSheet sheet, LengthUnit unit)
    {
        sheet.DefaultUnits = unit == LengthUnit.Inches ? "Inches" : "Millimeters";
        if (sheet.FormboardData != null)
            Apply(sheet.FormboardData, unit);
    }

    public static void Apply(FormboardData data, LengthUnit unit)
    {
        data.LengthUnit = unit;
        data.Units = unit switch
        {
            LengthUnit.Millimeters => "mm",
            LengthUnit.Centimeters => "cm",
            LengthUnit.Feet => "ft",
            _ => "in",
        };
    }
}
