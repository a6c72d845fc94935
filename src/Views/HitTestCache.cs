using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace IxdeLor.Views;

/// <summary>Hit-test geometry of drawn symbols, by symbol id; cleared whenever a symbol's drawn shape changes.</summary>
internal static class HitTestCache
{
    public static readonly Dictionary<Guid, Geometry> GeometryCache = new();
}
