using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using PELBEZA.Models;

namespace PELBEZA.UI
{
    /// <summary>
    /// Donut chart renderer for the Model Health Dashboard hero card.
    ///
    /// WHAT:    Draws a Fail→Warn→Pass donut from a HealthReport. The
    ///          outer ring is split into arc segments sized by severity
    ///          count, colored by severity (Fail / Warn / Pass).
    ///          Single-severity reports collapse to a full ring so the
    ///          dashboard still reads clearly.
    /// WHY:     A donut split by severity gives a direct read of how much
    ///          is broken vs. how much is heads-up vs. how much is clean.
    /// HOW:     Shapes are added straight to the canvas's Children
    ///          collection using System.Windows.Shapes. Arc geometry is
    ///          built from PathFigure / ArcSegment / LineSegment objects,
    ///          so no path-data string parsing is involved.
    /// </summary>
    public static class DonutChart
    {
        /// <summary>
        /// Render a donut into <paramref name="canvas"/> showing the
        /// given severity slices. <paramref name="slices"/> need not
        /// be normalized; the chart sums and divides. Slices
        /// with count &lt;= 0 are dropped before render.
        /// </summary>
        public static void Draw(Canvas? canvas, List<(int Count, HealthSeverity Severity)> slices)
        {
            if (canvas == null) return;
            // Clearing happens before the empty check, so every call, including an empty one,
            // replaces the previous drawing.
            canvas.Children.Clear();

            // Width must be set explicitly, since an unset Width is NaN and every point below
            // becomes NaN. Height is never read, so the canvas is treated as square. Example:
            // Width 120 gives center 60,60, outer 57, inner about 38.76.
            double size   = canvas.Width;
            double cx     = size / 2.0;
            double cy     = size / 2.0;
            double outer  = size / 2.0 - 3;   // 3px padding so the stroke isn't clipped
            double inner  = outer * 0.68;     // 68% inner = thick donut ring

            // A null list is treated like an empty one and falls through to the Pass ring.
            var positive = (slices ?? new List<(int, HealthSeverity)>())
                .Where(s => s.Count > 0)
                .ToList();

            int total = positive.Sum(s => s.Count);
            if (total <= 0)
            {
                // No issues at all — render a full Pass ring as the visual
                // says "clean model." (Caller decides whether to actually
                // show the donut at all in that case.)
                AddRing(canvas, cx, cy, outer, inner,
                        HealthSeverityBrushConverter.ColorFor(HealthSeverity.Pass));
                return;
            }

            // Single severity present — full color ring, no segmentation needed.
            if (positive.Count == 1)
            {
                // A lone slice would sweep 360°, which puts the arc's start and end on the same
                // point, and an arc between identical points draws nothing. A stroked ellipse is
                // used instead.
                AddRing(canvas, cx, cy, outer, inner,
                        HealthSeverityBrushConverter.ColorFor(positive[0].Severity));
                return;
            }

            // Multi-severity: segmented arcs, sized by count.
            double currentAngle = -90.0;   // start at 12 o'clock
            // Two slices with the same severity are not merged, so they show as two adjacent
            // segments of the same color.
            foreach (var (count, severity) in positive)
            {
                // 360.0 makes this floating-point division, so small counts don't truncate.
                // Example: counts 3 and 1 give sweeps of 270° and 90°. Slices are drawn clockwise
                // in the order the caller lists them.
                double sweep = 360.0 * count / total;
                AddSegment(canvas, cx, cy, outer, inner,
                           currentAngle, currentAngle + sweep,
                           HealthSeverityBrushConverter.ColorFor(severity));
                currentAngle += sweep;
            }
        }

        // ----------------- internals -----------------

        /// <summary>Card background color used as the donut's stroke
        /// gap between segments so adjacent slices stay visually
        /// separated.</summary>
        private static readonly Color CardBg = Color.FromRgb(0x16, 0x1B, 0x22);

        private static void AddRing(Canvas canvas, double cx, double cy,
                                    double outer, double inner, Color color)
        {
            // Plain Ellipse stroked: WPF draws the stroke inside the
            // ellipse bounds, running inward from the radius we pass.
            // We want a donut whose outer edge is at `outer` and inner
            // edge at `inner`, so the bounds radius is `outer` and
            // the stroke thickness equals outer - inner.
            double radius = outer;
            // With outer 57 and inner 38.76, the radius is 57 and the thickness is 18.24, so
            // the stroke spans exactly 38.76 to 57.
            var ring = new Ellipse
            {
                Width  = radius * 2,
                Height = radius * 2,
                Stroke = new SolidColorBrush(color),
                StrokeThickness = outer - inner,
            };
            Canvas.SetLeft(ring, cx - radius);
            Canvas.SetTop(ring,  cy - radius);
            canvas.Children.Add(ring);
        }

        private static void AddSegment(Canvas canvas, double cx, double cy,
                                       double outer, double inner,
                                       double startDeg, double endDeg,
                                       Color color)
        {
            // Arc geometry is built programmatically rather than parsed
            // from a path-data string.
            bool largeArc = (endDeg - startDeg) > 180.0;

            var figure = new PathFigure
            {
                StartPoint = OnCircle(cx, cy, outer, startDeg),
                IsClosed   = true,
            };

            // Outer arc — sweep direction = Clockwise (since WPF Y-axis points down,
            // positive angle increase in screen coords maps to visually-clockwise arc).
            figure.Segments.Add(new ArcSegment(
                point:           OnCircle(cx, cy, outer, endDeg),
                size:            new Size(outer, outer),
                rotationAngle:   0,
                isLargeArc:      largeArc,
                sweepDirection:  SweepDirection.Clockwise,
                isStroked:       true));

            // Line down to inner ring (donut wedge)
            figure.Segments.Add(new LineSegment(
                OnCircle(cx, cy, inner, endDeg), true));

            // Inner arc back the OTHER way (Counterclockwise) to close the wedge
            figure.Segments.Add(new ArcSegment(
                point:           OnCircle(cx, cy, inner, startDeg),
                size:            new Size(inner, inner),
                rotationAngle:   0,
                isLargeArc:      largeArc,
                sweepDirection:  SweepDirection.Counterclockwise,
                isStroked:       true));

            var geometry = new PathGeometry();
            geometry.Figures.Add(figure);

            // The 1.5px stroke straddles the wedge edge, so it reaches 0.75px beyond the outer
            // radius. That stays inside the 3px padding.
            var path = new System.Windows.Shapes.Path
            {
                Data            = geometry,
                Fill            = new SolidColorBrush(color),
                Stroke          = new SolidColorBrush(CardBg),
                StrokeThickness = 1.5,
            };
            canvas.Children.Add(path);
        }

        private static System.Windows.Point OnCircle(double cx, double cy, double r, double deg)
        {
            // 0° is 3 o'clock. Because screen Y points down, -90° lands at 12 o'clock.
            double rad = deg * Math.PI / 180.0;
            return new System.Windows.Point(cx + r * Math.Cos(rad), cy + r * Math.Sin(rad));
        }
    }
}
