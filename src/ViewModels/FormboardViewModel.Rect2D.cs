/*
 * Declares an empty partial of FormboardViewModel and an immutable axis-aligned rectangle whose
 * Contains test counts all four edges as inside.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows;
using IxdeLor.Models;
using IxdeLor.Views;
using IxdeLor.Services;

namespace IxdeLor.ViewModels
{
    public partial class FormboardViewModel : ObservableObject
    {
    }

    public struct Rect2D
    {
        public double X { get; }
        public double Y { get; }
        public double Width { get; }
        public double Height { get; }

        public Rect2D(double x, double y, double width, double height)
        {
            X = x; Y = y; Width = width; Height = height;
        }

        /// <summary>
        /// Edges are inclusive: with X = 0 and Width = 10, a point at X = 10 passes. A negative
        /// Width or Height makes every point fail that axis.
        /// </summary>
        public bool Contains(Point2D point) => point.X >= X && point.X <= X + Width && point.Y >= Y && point.Y <= Y + Height;
    }
}
