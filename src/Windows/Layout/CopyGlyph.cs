using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace DrataFen.Source.Windows.Layout;

/// <summary>The copy icon: two overlapping sheets, drawn in the brush of the given key. After
/// <see cref="Copied"/> it shows a check mark for a moment.</summary>
public class CopyGlyph : FrameworkElement
{
    static readonly Geometry Sheets = Geometry.Parse("M 5,5 H 14 V 14 H 5 Z M 2,11 V 2 H 11");
    static readonly Geometry Check = Geometry.Parse("M 2,8.5 L 6,12.5 L 14,3.5");
    readonly DispatcherTimer back = new() { Interval = TimeSpan.FromSeconds(1.5) };
    bool copied;

    public CopyGlyph(string brushKey, double size)
    {
        Width = size;
        Height = size;
        VerticalAlignment = VerticalAlignment.Center;
        SetResourceReference(BrushProperty, brushKey);
        back.Tick += (_, _) =>
        {
            back.Stop();
            copied = false;
            InvalidateVisual();
        };
    }

    public static readonly DependencyProperty BrushProperty = DependencyProperty.Register(
        nameof(Brush), typeof(Brush), typeof(CopyGlyph),
        new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));

    public Brush Brush
    {
        get => (Brush)GetValue(BrushProperty);
        set => SetValue(BrushProperty, value);
    }

    /// <summary>Shows the check mark, then the copy icon again.</summary>
    public void Copied()
    {
        copied = true;
        InvalidateVisual();
        back.Stop();
        back.Start();
    }

    protected override void OnRender(DrawingContext drawing)
    {
        // The shapes are drawn in a 16-unit box, scaled to the glyph's size.
        double scale = Math.Min(ActualWidth, ActualHeight) / 16;
        if (scale <= 0) return;
        drawing.PushTransform(new ScaleTransform(scale, scale));
        var pen = new Pen(Brush, 1.5 / Math.Max(scale, 0.5)) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        drawing.DrawGeometry(null, pen, copied ? Check : Sheets);
        drawing.Pop();
    }
}
