using Newtonsoft.Json;

namespace IxdeLor.Models.Zuken
{
    public partial class ZukenSourceDrawing
    {
        /// <summary>The decoded drawing, built once on first display and never saved.</summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public System.Windows.Media.Drawing? CachedDrawing { get; set; }
    }
}
