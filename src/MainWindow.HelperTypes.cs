/*
 * Declares two small helper types nested in the main window: a wire snapshot record that can be
 * unpacked into seven wire fields in a fixed order, and a folder root that pairs a path with a
 * list of files.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using IxdeLor.Models;
using IxdeLor.Helpers;
using IxdeLor.Services;

namespace IxdeLor
{
    public partial class MainWindow : Window
    {
        private partial record WireFbSnapshot
        {
            public string WireFunction { get; init; }

            public bool IsSpline { get; init; }

            public Guid? WireTypeId { get; init; }

            /// <summary>
            /// Lets a snapshot be unpacked with tuple syntax, such as var (id, color, stripe,
            /// gauge, fn, spline, typeId) = snapshot; a null WireTypeId passes through as null.
            /// </summary>
            public void Deconstruct(out string WireId, out string Color, out string StripeColor, out string Gauge, out string WireFunction, out bool IsSpline, out Guid? WireTypeId)
            {
                WireId = this.WireId;
                Color = this.Color;
                StripeColor = this.StripeColor;
                Gauge = this.Gauge;
                WireFunction = this.WireFunction;
                IsSpline = this.IsSpline;
                WireTypeId = this.WireTypeId;
            }
        }

        /// <summary>
        /// Path and Files start as an empty string and an empty list, so a freshly created instance
        /// holds no nulls.
        /// </summary>
        private class FolderRootView
        {
            public string Path { get; set; } = "";

            public List<string> Files { get; set; } = new List<string>();
        }
    }
}
