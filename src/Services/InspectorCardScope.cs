namespace IxdeLor.Services;

/// <summary>The kind of sheet an Inspector card applies to.</summary>
public enum InspectorCardScope
{
    Both,
    Formboard,
    Schematic,
}
