using System;
using System.Collections.Concurrent;
using System.IO.Packaging;
using System.Windows;
using System.Windows.Media;

namespace IxdeLor.Views
{
    /// <summary>
    /// Cache for FontFamily objects to avoid repeated creation.
    /// </summary>
    internal static class FontCache
    {
        private static readonly ConcurrentDictionary<string, FontFamily> Families = new();
        /// <summary>
        /// Built once when the type initialises. Every "Ubuntu Mono" request, in any case, returns
        /// this instance: the monospaced face that ships in Fonts/ (Liberation Mono), the same one
        /// PDF export embeds.
        /// </summary>
        private static readonly FontFamily EmbeddedUbuntuMono = CreateEmbeddedFont();

        /// <summary>
        /// Creates the embedded monospaced FontFamily using pack:// URI scheme.
        /// </summary>
        private static FontFamily CreateEmbeddedFont()
        {
            PackUriHelper.Create(new Uri("application:///"));
            // Base URI: pack://application:,,,/ (root of application assembly)
            // The ./IxdeLor;component/Fonts/ portion is relative to the base URI.
            return new FontFamily(
                new Uri("pack://application:,,,/"),
                "./IxdeLor;component/Fonts/#Liberation Mono");
        }

        public static FontFamily Get(string name)
        {
            // Null or blank names map to Segoe UI.
            if (string.IsNullOrWhiteSpace(name))
                name = "Segoe UI";
            // The embedded font is returned from its own cached instance. Detect it by name.
            if (name.Equals("Ubuntu Mono", StringComparison.OrdinalIgnoreCase))
            {
                return EmbeddedUbuntuMono;
            }

            // Keys are case-sensitive, so "arial" and "Arial" get separate instances. Under
            // contention the factory may run twice, but only one result is stored.
            return Families.GetOrAdd(name, n => new FontFamily(n));
        }
    }
}
