using System.Windows;
using System.Windows.Controls;
using IxdeLor.Models;
using IxdeLor.ViewModels;

namespace IxdeLor.Views
{
    public partial class SchematicCanvas : UserControl
    {
    }

    #region Wire Label Tag Class

    /// <summary>
    /// Tag class to identify wire labels in the canvas
    /// </summary>
    public class WireLabelTag
    {
        public WireConnection Wire { get; set; }
        public WireLabel Label { get; set; }
    }

    /// <summary>
    /// Tag class to identify component labels in the canvas
    /// </summary>
    public class ComponentLabelTag
    {
        public SymbolInstance Symbol { get; set; }
        /// <summary>
        /// Defaults to "Designator", so a tag created without setting LabelType marks a designator
        /// label.
        /// </summary>
        public string LabelType { get; set; } = "Designator";
    }
    /// <summary>
    /// Tag class for pin labels placed on a symbol.
    /// </summary>
    public class PinLabelTag
    {
        public SymbolInstance Symbol { get; set; }
        /// <summary>
        /// Stored together with Symbol, so a pin label click resolves to both the symbol and its
        /// pin.
        /// </summary>
        public PinInstance Pin { get; set; }
    }

    #endregion
}
