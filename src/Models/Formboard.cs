using System;
using System.Collections.Generic;
using System.Windows;

namespace IxdeLor.Models
{
    /// <summary>
    /// Reference points for branch wire dimensioning and constraints.
    /// </summary>
    public enum BranchReferencePoint
    {
        Center,
        NearestEdge,
        FarthestEdge,
        CenterOfGravity, // Center of all attached wires
        // Distances measured along the parent wire, from one of its ends or sides
        FromLeft,
        FromRight,
        FromStart,
        FromEnd
    }

    /// <summary>
    /// A branch point where wire segments split.
    /// </summary>
    public class BranchNode
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public int? ZukenNodeId { get; set; }
        public string Name { get; set; } = string.Empty;
        public Point2D Position { get; set; }
        /// <summary>
        /// Diameter defaults to 20.0 and LabelOffset to (0, -25), both in canvas units.
        /// </summary>
        public double Diameter { get; set; } = 20.0;
        public string Color { get; set; } = "#808080";
        public List<Guid> ConnectedSegments { get; set; } = new();
        public string Label { get; set; } = string.Empty;
        public Point2D LabelOffset { get; set; } = new Point2D(0, -25);
        public double LabelFontSize { get; set; } = 10.0;

        // Imported nodes with an auto-generated name show their label instead
        [Newtonsoft.Json.JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public string DisplayLabel
        {
            get
            {
                // Names of the form "E3-{ZukenNodeId}" count as generated, so Label is shown
                // instead. Example: id 12 with Name "E3-12" shows Label, while Name "B12" shows
                // "B12".
                if (ZukenNodeId.HasValue && Name == $"E3-{ZukenNodeId.Value}")
                    return Label;
                // An empty Name also falls back to Label, which itself may be empty.
                if (string.IsNullOrEmpty(Name))
                    return Label;
                return Name;
            }
        }

        public BranchDimensionConstraint? DimensionConstraint { get; set; }
        public Guid? ParentWireId { get; set; }
        public List<Guid> ConnectedBranches { get; set; } = new();
    }

    /// <summary>
    /// Distance constraint of a branch node from a reference point.
    /// </summary>
    public class BranchDimensionConstraint
    {
        public BranchReferencePoint ReferencePoint { get; set; }
        public double Distance { get; set; }
        public Guid? ReferenceNodeId { get; set; }
        public Size2D LabelOffset { get; set; } = new Size2D(0, -30);
    }

}
