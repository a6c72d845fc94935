/*
 * Declares two private nested helper types for the canvas: a label category enumeration and a wire
 * leg record of segment indices and endpoints.
 */
using System.Windows.Controls;
using System.Windows.Markup;
using IxdeLor.Models;

namespace IxdeLor.Views;

public partial class FormboardCanvas : UserControl, IComponentConnector
{
    private enum LabelKind
    {
        Designator,
        PartNumber,
        Manufacturer,
    }

    /// <summary>
    /// As a struct with public mutable fields, assigning it copies all four values, so editing a
    /// copy leaves the original unchanged.
    /// </summary>
    private struct WireLeg
    {
        public int StartSegment;
        public int EndSegment;
        public Point2D StartPoint;
        public Point2D EndPoint;
    }
}
