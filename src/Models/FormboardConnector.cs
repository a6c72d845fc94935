using System;
using System.Collections.Generic;
using System.Windows;

namespace IxdeLor.Models
{
    /// <summary>
    /// A formboard connector instance placed on the canvas
    /// </summary>
    public class FormboardConnector
    {
        /// <summary>
        /// A standalone rectangle connector with its own pins and colours. Position, Width and
        /// Height are in millimetres, and Rotation is in degrees.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Designator { get; set; } = string.Empty; // e.g., "A1", "X1", "C1"
        public string PartNumber { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public Point2D Position { get; set; } = new Point2D(0, 0); // mm from origin
        public double Width { get; set; } = 60; // mm
        public double Height { get; set; } = 40; // mm
        public double Rotation { get; set; } = 0; // degrees
        public string FillColor { get; set; } = "#FFFFFF";
        public string BorderColor { get; set; } = "#000000";
        public List<FormboardPin> Pins { get; set; } = new();

        // Link to the connector definition (for rendering the image snapshot)
        public Guid? ConnectorId { get; set; }
        // When true and the node has an image snapshot, draw the uniform image instead of the basic rect
        public bool ShowImage { get; set; } = false;
    }
}
