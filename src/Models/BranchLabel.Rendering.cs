using Newtonsoft.Json;
using System.Collections.Generic;

namespace IxdeLor.Models
{
    /// <summary>The label's rendered text, filled by LabelContent.</summary>
    public partial class BranchLabel
    {
        /// <summary>
        /// Both serializers are told to skip this property because it holds render output rebuilt
        /// from the label, and the project uses Newtonsoft and System.Text.Json side by side.
        /// </summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public List<IxdeLor.Services.ResolvedLabelLine>? RenderedLines { get; set; }
    }
}
