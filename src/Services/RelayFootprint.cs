namespace IxdeLor.Services;

/// <summary>Footprint rules of a relay symbol built from a recipe.</summary>
public static class RelayFootprint
{
    /// <summary>A relay draws one to four pole rows, whatever its recipe asks for.</summary>
    public static int ClampedPoleCount(int poleCount) => Math.Clamp(poleCount, 1, 4);
}
