namespace IxdeLor.Models
{
    /// <summary>The sheet's release badge, worked out by DrawingRelease.</summary>
    public partial class FormboardSheet
    {
        // Runtime-only values, computed live and kept out of serialization.
        [Newtonsoft.Json.JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public string ReleaseBadge => IxdeLor.Services.DrawingRelease.Badge(this);
        /// <summary>
        /// Both badge properties call DrawingRelease on every read, so they reflect status edits
        /// without any refresh.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public string ReleaseBadgeColor => IxdeLor.Services.DrawingRelease.BadgeColor(this);
    }
}
