/*
 * Renders formboard content into a PDF through PdfSharpCore: braided wire coverings and their
 * labels, connector nodes with their artwork, extra views and text labels, and free-standing
 * images. Node artwork arrives as WPF bitmaps, which are PNG-encoded into XImage objects; the main
 * node images are cached in _fbNodeImages, keyed by the bitmap instance. Rotations, flips and
 * clips sit between gfx.Save and gfx.Restore, so they do not leak into later drawing. Designators
 * are not drawn straight away but queued in _designatorsOnTop, while NoteItemBounds records the
 * area of each drawn item.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IxdeLor.Models;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using WMedia = System.Windows.Media;

namespace IxdeLor.Services
{
    public partial class PdfExportService
    {
        /// <summary>
        /// Draws the braided covering for a formboard wire, clipped to the sleeving outline.
        /// </summary>
        void DrawFbBraidedCovering(XGraphics gfx, List<Point2D> path,
                                    WireCovering covering, double bundleDiameterMm = 0)
        {
            // The fill diameter is worked out in points from the covering type and size, together
            // with the bundle diameter (0 unless the caller passes one).
            double cFillDia = CoveringDimensions.DiameterPoints(
                covering.Type, covering.Size, bundleDiameterMm);
            var sleeving = BraidedSleevingGeometry.Create(path, cFillDia);

            // An empty outline means there is nothing to draw, so the method returns before
            // building the clip path.
            if (sleeving.Outline.Count == 0) return;

            // Going by how the items are used below: Item1 is the fill, Item2 the outline and the
            // overpass border, Item3 the forward and backward threads, and Item4 the overpass
            // core.
            var csEntries = BraidedSleevingGeometry.Palette(covering.Color);

            // Alpha is dropped, so every colour here is drawn fully opaque.
            XColor ToXColor(WMedia.Color col) => XColor.FromArgb(col.R, col.G, col.B);

            // Build clip path from the renderer-identical sleeving outline.
            var clipPath = new XGraphicsPath();
            clipPath.AddPolygon(sleeving.Outline
                .Select(p => new XPoint(p.X, p.Y)).ToArray());

            // Each strand starts its own figure, so strands are not joined to one another, yet a
            // whole set is still stroked with a single DrawPath call.
            void DrawThreads(IEnumerable<List<Point2D>> strands, WMedia.Color color, double width)
            {
                var thread = new XGraphicsPath();
                foreach (var strand in strands)
                {
                    thread.StartFigure();
                    thread.AddLines(strand.Select(p => new XPoint(p.X, p.Y)).ToArray());
                }
                gfx.DrawPath(new XPen(ToXColor(color), width)
                {
                    LineJoin = XLineJoin.Round
                }, thread);
            }

            // The state is saved before IntersectClip, and the finally block restores it, so the
            // clip is removed even when a draw call throws.
            var savedState = gfx.Save();
            try
            {
                gfx.IntersectClip(clipPath);
                gfx.DrawPath(new XPen(ToXColor(csEntries.Item2), 1.0),
                             new XSolidBrush(ToXColor(csEntries.Item1)), clipPath);
                // Order matters here: later strokes paint over earlier ones. The forward and
                // backward threads go down first, and the overpasses are drawn last so they lie on
                // top.
                DrawThreads(sleeving.Forward, csEntries.Item3, sleeving.ThreadWidth);
                DrawThreads(sleeving.Backward, csEntries.Item3, sleeving.ThreadWidth);
                // Each overpass is stroked twice. The first pass is 2.1 times as wide in the
                // outline colour, and the second is thread width in Item4 on top. With a width of
                // 1.0 this leaves a 0.55-wide Item2 border on each side.
                DrawThreads(sleeving.Overpasses, csEntries.Item2,
                    sleeving.ThreadWidth * 2.1);
                DrawThreads(sleeving.Overpasses, csEntries.Item4, sleeving.ThreadWidth);
            }
            finally
            {
                gfx.Restore(savedState);
            }
        }

        /// <summary>
        /// Draws a covering's label in a white box at the wire midpoint plus its label
        /// offset, rotated to the wire angle or to the label's own rotation.
        /// </summary>
        void DrawFbCoveringLabel(XGraphics gfx, List<Point2D> path, WireCovering covering)
        {
            // The anchor is the point halfway along the path by arc length; the returned normal is
            // ignored.
            var (cMidP, _, _) = GetFbPointOnPath(path, 0.5);
            double lx = cMidP.X + covering.LabelOffset.Width;
            double ly = cMidP.Y + covering.LabelOffset.Height;

            var cFont = CreateFont("Ubuntu Mono", 9, false);
            string labelText = covering.Label;
            // A null or whitespace label draws nothing and leaves the graphics state untouched.
            if (string.IsNullOrWhiteSpace(labelText)) return;
            var cSize = gfx.MeasureString(labelText, cFont);
            // The box pads the text by 4 points on each side horizontally and 2 points vertically.
            double bw = cSize.Width + 8, bh = cSize.Height + 4;

            var cState = gfx.Save();
            // The box and text rotate together about the label position, using either the wire's
            // angle near that point or the covering's fixed LabelRotation.
            double textAngle = covering.LabelFollowWireAngle
                ? FormboardLabelGeometry.AngleNear(path, new Point2D(lx, ly))
                : covering.LabelRotation;
            gfx.RotateAtTransform(textAngle, new XPoint(lx, ly));
            gfx.DrawRectangle(XBrushes.White, lx - bw / 2, ly - bh / 2, bw, bh);
            gfx.DrawString(labelText, cFont, XBrushes.Black,
                new XRect(lx - bw / 2, ly - bh / 2, bw, bh), XStringFormats.Center);
            gfx.Restore(cState);
        }

        /// <summary>
        /// Finds the point at fraction t of the polyline's total length, plus the unit normal (-dy,
        /// dx) of the segment it falls on. Example: for (0,0)→(10,0)→(10,10) with t = 0.5, the
        /// total is 20 and the target is 10. The first segment reaches 10, so frac = 1, giving the
        /// point (10,0) and the normal (0,1).
        /// </summary>
        static (XPoint pt, double nx, double ny) GetFbPointOnPath(List<Point2D> path, double t)
        {
            double totalLen = 0;
            for (int i = 0; i < path.Count - 1; i++)
                totalLen += path[i].DistanceTo(path[i + 1]);

            double target = t * totalLen;
            double acc = 0;
            for (int i = 0; i < path.Count - 1; i++)
            {
                double segLen = path[i].DistanceTo(path[i + 1]);
                // The i == Count-2 test makes the last segment take any target left over, for
                // example from rounding at t = 1.
                if (acc + segLen >= target || i == path.Count - 2)
                {
                    double frac = segLen > 0 ? (target - acc) / segLen : 0;
                    var pt = new XPoint(
                        path[i].X + (path[i + 1].X - path[i].X) * frac,
                        path[i].Y + (path[i + 1].Y - path[i].Y) * frac);

                    double dx = path[i + 1].X - path[i].X;
                    double dy = path[i + 1].Y - path[i].Y;
                    double len = Math.Sqrt(dx * dx + dy * dy);
                    // A segment shorter than 0.001 has no usable direction, so the default normal
                    // (0,-1) is returned.
                    if (len < 0.001)
                        return (pt, 0, -1);

                    return (pt, -dy / len, dx / len);
                }
                acc += segLen;
            }
            // This line is reached only when the path has fewer than two points; a single-point
            // path yields that point.
            return (new XPoint(path[0].X, path[0].Y), 0, -1);
        }

        void DrawFbNode(XGraphics gfx, FormboardNode node)
        {
            // With ShowBody off, the node's image, extra views and all of its labels are skipped.
            if (!node.ShowBody)
                return;

            double cx = node.Position.X;
            double cy = node.Position.Y;

            // Render the connector image when one exists, anchored at the
            // art's origin on the node position. Falls back to the placeholder
            // box when there is no image or drawing it fails.
            var art = HarnessNodeGeometry.Resolve(
                node, node.TemplateId.HasValue ? ResolveTemplate(node.TemplateId.Value) : null);
            var nodeImg = art.Image;
            double imgWPt = art.Width;
            double imgHPt = art.Height;
            // The fallback square uses the larger of the art's width and height as its side.
            double visHalf = Math.Max(imgWPt, imgHPt);
            // The half-sizes are written back onto the node before any drawing, so they are set
            // even when the fallback box is drawn instead.
            node.RenderedHalfWidth = imgWPt / 2.0;
            node.RenderedHalfHeight = imgHPt / 2.0;

            if (nodeImg != null)
            {
                try
                {
                    // The PNG encoding runs only once for each distinct bitmap instance. The
                    // cached XImage is built with a factory that opens a fresh stream over the
                    // same bytes.
                    if (!_fbNodeImages.TryGetValue(nodeImg, out var xImg))
                    {
                        var pngEnc = new WMedia.Imaging.PngBitmapEncoder();
                        pngEnc.Frames.Add(WMedia.Imaging.BitmapFrame.Create(nodeImg));
                        using var pngMs = new MemoryStream();
                        pngEnc.Save(pngMs);
                        var imageBytes = pngMs.ToArray();
                        xImg = XImage.FromStream(() => new MemoryStream(imageBytes));
                        _fbNodeImages[nodeImg] = xImg;
                    }

                    // The flip mirrors the artwork rather than rotating it.
                    bool flip = node.GetFlippedH();
                    // The image is anchored at the art's origin.
                    var o = art.Origin;
                    // Origin is a fraction of the image size, measured from the top-left. Flipping
                    // mirrors the horizontal anchor. Example: origin X 0.2 and width 40 flip to
                    // 0.8, so the left edge sits at cx-32. Mirroring about the image centre
                    // (cx-12) then brings the anchor point back to cx.
                    double iOffX = flip ? 1.0 - o.X : o.X;
                    double iTLx = cx - iOffX * imgWPt;
                    double iTLy = cy - o.Y * imgHPt;

                    var cGfxState = gfx.Save();
                    try
                    {
                    // The rotation about the node position is applied before the flip, so the
                    // mirror happens in the rotated frame.
                    if (node.Rotation != 0)
                        gfx.RotateAtTransform(node.Rotation, new XPoint(cx, cy));
                    if (flip)
                    {
                        // Translate, scale by -1, translate back: this mirrors the image about the
                        // vertical line through its own centre.
                        double pivotX = iTLx + imgWPt / 2.0;
                        gfx.TranslateTransform(pivotX, 0);
                        gfx.ScaleTransform(-1, 1);
                        gfx.TranslateTransform(-pivotX, 0);
                    }
                    NoteItemBounds(gfx, iTLx, iTLy, imgWPt, imgHPt);
                    gfx.DrawImage(xImg, iTLx, iTLy, imgWPt, imgHPt);
                    }
                    finally
                    {
                        gfx.Restore(cGfxState);
                    }
                }
                catch
                {
                    // Any failure while encoding or drawing the image falls back to the
                    // placeholder box.
                    DrawFbNodeFallback(gfx, cx, cy, visHalf, node);
                }
            }
            else
            {
                DrawFbNodeFallback(gfx, cx, cy, visHalf, node);
            }

            // Extra connector views, each rotated and mirrored about its own centre.
            foreach (var ev in node.ExtraViews)
            {
                // Extra views are placed relative to the main art's label centre. They are not
                // cached, so they are PNG-encoded again on every call.
                var evArt = HarnessNodeGeometry.ResolveExtraView(
                    node, ev, art.LabelCenter);
                if (evArt.Image == null) continue;
                try
                {
                    var pngEnc = new WMedia.Imaging.PngBitmapEncoder();
                    pngEnc.Frames.Add(WMedia.Imaging.BitmapFrame.Create(evArt.Image));
                    using var pngMs = new MemoryStream();
                    pngEnc.Save(pngMs);
                    var evBytes = pngMs.ToArray();
                    var xEv = XImage.FromStream(() => new MemoryStream(evBytes));

                    double evOriginX = evArt.LabelCenter.X;
                    double evOriginY = evArt.LabelCenter.Y;
                    // Each view is centred on its own LabelCenter, which is also the pivot for its
                    // rotation and mirror.
                    double evTLx = evOriginX - evArt.Width / 2;
                    double evTLy = evOriginY - evArt.Height / 2;

                    var evGs = gfx.Save();
                    try
                    {
                    if (ev.Rotation != 0)
                        gfx.RotateAtTransform(ev.Rotation,
                            new XPoint(evOriginX, evOriginY));
                    if (ev.FlipH)
                    {
                        gfx.TranslateTransform(evOriginX, 0);
                        gfx.ScaleTransform(-1, 1);
                        gfx.TranslateTransform(-evOriginX, 0);
                    }
                    NoteItemBounds(gfx, evTLx, evTLy, evArt.Width, evArt.Height);
                    gfx.DrawImage(xEv, evTLx, evTLy, evArt.Width, evArt.Height);
                    }
                    finally
                    {
                        gfx.Restore(evGs);
                    }
                }
                catch { /* best-effort */ }
            }

            // From here on, cx and cy point at the art's label centre rather than the node
            // position, so every text offset is measured from there.
            cx = art.LabelCenter.X;
            cy = art.LabelCenter.Y;
            // Weights of 600 and above (semi-bold upward) are drawn bold.
            bool bold = HarnessNodeGeometry.Weight(node.LabelFontWeight)
                            .ToOpenTypeWeight() >= 600;

            // ── Designator ────────────────────────────────────────────────────
            if (node.ShowDesignator && !string.IsNullOrEmpty(node.Designator))
            {
                double lx = cx + node.DesignatorOffset.Width;
                double ly = cy + node.DesignatorOffset.Height;
                var font = CreateFont(node.LabelFontFamily ?? "Arial",
                                      node.LabelFontSize, bold);
                var sz = gfx.MeasureString(node.Designator, font);
                NoteItemBounds(gfx, lx - sz.Width / 2, ly - sz.Height / 2, sz.Width, sz.Height);
                string desText = node.Designator;
                var desBox = new XRect(lx - sz.Width / 2, ly - sz.Height / 2, sz.Width, sz.Height);
                // The designator's bounds are noted now, but the text itself is queued as a
                // closure that captures its own text, font and box, to be drawn later on top.
                _designatorsOnTop.Add(g =>
                    g.DrawString(desText, font, XBrushes.Black, desBox, XStringFormats.TopLeft));
            }

            // ── Part number ───────────────────────────────────────────────────
            if (node.ShowPartNumber)
            {
                // A non-null override wins even when it is empty, and an empty override suppresses
                // the part number entirely.
                string pn = node.PartNumberOverride ?? node.Connector?.PartNumber ?? "";
                if (!string.IsNullOrEmpty(pn))
                {
                    double lx = cx + node.PartNumberOffset.Width;
                    double ly = cy + node.PartNumberOffset.Height;
                    // Secondary labels are 2 points smaller, with a floor of 8: size 12 gives 10,
                    // and size 9 gives 8.
                    double smallSize = Math.Max(8, node.LabelFontSize - 2);
                    var font = CreateFont(node.LabelFontFamily ?? "Arial", smallSize, bold);
                    var sz = gfx.MeasureString(pn, font);
                    NoteItemBounds(gfx, lx - sz.Width / 2, ly - sz.Height / 2, sz.Width, sz.Height);
                    gfx.DrawString(pn, font, XBrushes.Black,
                        new XRect(lx - sz.Width / 2, ly - sz.Height / 2, sz.Width, sz.Height),
                        XStringFormats.TopLeft);
                }
            }

            // ── Manufacturer ──────────────────────────────────────────────────
            var mfg = node.Connector?.Manufacturer ?? "";
            if (node.ShowManufacturer && !string.IsNullOrEmpty(mfg))
            {
                double lx = cx + node.ManufacturerOffset.Width;
                double ly = cy + node.ManufacturerOffset.Height;
                double smallSize = Math.Max(8, node.LabelFontSize - 2);
                var font = CreateFont(node.LabelFontFamily ?? "Arial", smallSize, bold);
                var sz = gfx.MeasureString(mfg, font);
                NoteItemBounds(gfx, lx - sz.Width / 2, ly - sz.Height / 2, sz.Width, sz.Height);
                gfx.DrawString(mfg, font, XBrushes.Black,
                    new XRect(lx - sz.Width / 2, ly - sz.Height / 2, sz.Width, sz.Height),
                    XStringFormats.TopLeft);
            }
        }

        /// <summary>
        /// Draws a white rounded square of side size centred on (cx, cy), with grey text in the
        /// middle.
        /// </summary>
        void DrawFbNodeFallback(XGraphics gfx, double cx, double cy, double size,
                                FormboardNode node)
        {
            var outerPen = new XPen(XColors.Black, 2.0);
            NoteItemBounds(gfx, cx - size/2, cy - size/2, size, size);
            gfx.DrawRoundedRectangle(outerPen, XBrushes.White,
                cx - size/2, cy - size/2, size, size, 4, 4);
            // Label the box with the part number, or "?" when there is none.
            string placeholder = node.Connector?.PartNumber ?? "?";
            var smallFont = CreateFont("Arial", 10);
            var psz = gfx.MeasureString(placeholder, smallFont);
            gfx.DrawString(placeholder, smallFont,
                new XSolidBrush(XColor.FromArgb(0x80, 0x80, 0x80)),
                new XRect(cx - psz.Width/2, cy - psz.Height/2, psz.Width, psz.Height),
                XStringFormats.TopLeft);
        }

        /// <summary>Draws a formboard image, centred on its position.</summary>
        void DrawFbImage(XGraphics gfx, FormboardImage img)
        {
            // The light-theme image data is always requested; an empty or missing image draws
            // nothing.
            var bytes = img.ResolvedImageData(isDark: false);
            if (bytes == null || bytes.Length == 0) return;
            try
            {
                var xImg = XImage.FromStream(() => new MemoryStream(bytes));
                // The drawn size is the stored size multiplied by Scale, centred on Position.
                double w = img.Size.Width * img.Scale;
                double h = img.Size.Height * img.Scale;
                // Without rotation the image is drawn directly, with no state save.
                if (img.Rotation != 0)
                {
                    var gs = gfx.Save();
                    try
                    {
                    gfx.RotateAtTransform(img.Rotation, new XPoint(img.Position.X, img.Position.Y));
                    NoteItemBounds(gfx, img.Position.X - w / 2, img.Position.Y - h / 2, w, h);
                    gfx.DrawImage(xImg, img.Position.X - w / 2, img.Position.Y - h / 2, w, h);
                    }
                    finally
                    {
                        gfx.Restore(gs);
                    }
                }
                else
                {
                    NoteItemBounds(gfx, img.Position.X - w / 2, img.Position.Y - h / 2, w, h);
                    gfx.DrawImage(xImg, img.Position.X - w / 2, img.Position.Y - h / 2, w, h);
                }
            }
            catch { }
        }
    }
}
