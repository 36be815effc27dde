using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using DrataFen.Theme;

namespace DrataFen.Source.Windows.Layout;

/// <summary>A busy indicator: an open ring that turns while it is visible.</summary>
public class Spinner : FrameworkElement
{
    readonly RotateTransform turn = new();

    public Spinner()
    {
        Width = LayoutMetrics.IconSize;
        Height = LayoutMetrics.IconSize;
        RenderTransform = turn;
        RenderTransformOrigin = new Point(0.5, 0.5);
        // Turning only while shown keeps hidden spinners from costing frames.
        IsVisibleChanged += (_, _) => turn.BeginAnimation(RotateTransform.AngleProperty, IsVisible
            ? new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever }
            : null);
    }

    protected override void OnRender(DrawingContext drawing)
    {
        double thickness = 2;
        double radius = Math.Min(ActualWidth, ActualHeight) / 2 - thickness / 2;
        if (radius <= 0) return;
        var brush = TryFindResource("SecondaryTextBrush") as Brush ?? Brushes.Gray;
        var pen = new Pen(brush, thickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        // Three quarters of a circle, from the top round to the left.
        var ring = new StreamGeometry();
        using (StreamGeometryContext context = ring.Open())
        {
            context.BeginFigure(new Point(center.X, center.Y - radius), false, false);
            context.ArcTo(new Point(center.X - radius, center.Y), new Size(radius, radius), 0, true, SweepDirection.Clockwise, true, false);
        }
        ring.Freeze();
        drawing.DrawGeometry(null, pen, ring);
    }
}
