/*
 * Draws a RangeBase value as a ring segment. The static constructor gives Maximum and Value
 * AffectsRender metadata, so setting them redraws the control. OnRender turns Value into a
 * fraction of the range and moves the radius by half the stroke for StrokeMode. It then draws
 * nothing, a full ellipse, or one clockwise ArcSegment path starting at the top.
 */
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Controls
{
    /// <summary>
    /// Draws Value as a clockwise arc from the top of a circle in the Foreground brush: nothing at
    /// Minimum, the whole circle at Maximum (100 unless set).
    /// </summary>
    public class CircularProgressBar : RangeBase
    {
        /// <summary>
        /// Fixed pen width: Inside and Outside move the radius by half of it, 5 units, so the
        /// stroke's inner or outer edge lies on the outline circle.
        /// </summary>
        private const double StrokeThickness = 10;

        public static readonly DependencyProperty StrokeModeProperty =
            DependencyProperty.Register("StrokeMode", typeof(StrokeMode), typeof(CircularProgressBar),
                                        new FrameworkPropertyMetadata(StrokeMode.Middle, FrameworkPropertyMetadataOptions.AffectsRender));

        static CircularProgressBar()
        {
            // AffectsRender is needed because OnRender reads these properties directly; without it
            // a new Maximum would not repaint the ring.
            MaximumProperty.OverrideMetadata(typeof(CircularProgressBar), new FrameworkPropertyMetadata(100.0, FrameworkPropertyMetadataOptions.AffectsRender));
            ValueProperty.OverrideMetadata(typeof(CircularProgressBar), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));
        }

        public StrokeMode StrokeMode
        {
            get { return (StrokeMode)GetValue(StrokeModeProperty); }
            set { SetValue(StrokeModeProperty, value); }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            double range = Maximum - Minimum;
            // A zero or negative range gives fraction 0 and draws nothing, with no division by
            // zero; for example Minimum 20, Maximum 120 and Value 70 give 0.5.
            double fraction = range > 0 ? (Value - Minimum) / range : 0;
            if (fraction <= 0)
            {
                return;
            }

            // The outline circle fills the control; the stroke is centred on it, inside or outside.
            Point center = new Point(ActualWidth / 2, ActualHeight / 2);
            double radius = Math.Min(ActualWidth, ActualHeight) / 2;
            if (StrokeMode == StrokeMode.Inside)
            {
                radius -= StrokeThickness / 2;
            }
            else if (StrokeMode == StrokeMode.Outside)
            {
                radius += StrokeThickness / 2;
            }

            Pen pen = new Pen(Foreground, StrokeThickness);
            // A full circle needs DrawEllipse because an ArcSegment whose end point equals its
            // start point renders nothing.
            if (fraction >= 1)
            {
                drawingContext.DrawEllipse(null, pen, center, radius, radius);
                return;
            }

            // The angle is measured clockwise from the top; since y grows downward, the end point
            // is (cx + r·sin, cy − r·cos), so fraction 0.75 gives 3π/2 and ends at (cx − r, cy).
            double angle = fraction * 2 * Math.PI;
            PathFigure arc = new PathFigure { StartPoint = new Point(center.X, center.Y - radius) };
            // isLargeArc is true only past half a turn, so 0.75 takes the long way round rather
            // than the short 90° arc.
            arc.Segments.Add(new ArcSegment(new Point(center.X + radius * Math.Sin(angle), center.Y - radius * Math.Cos(angle)),
                                            new Size(radius, radius), 0, angle > Math.PI, SweepDirection.Clockwise, true));
            PathGeometry geometry = new PathGeometry();
            geometry.Figures.Add(arc);
            drawingContext.DrawGeometry(null, pen, geometry);
        }
    }
}
