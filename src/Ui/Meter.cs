using System.Windows;
using System.Windows.Media;

namespace Darkroom.Ui;

/// <summary>A bar that fills from the left as a batch goes on.</summary>
public sealed class Meter : FrameworkElement
{
    private double _percent;
    private Brush? _colour;

    public Meter(double height) => Height = height;

    /// <summary>How far it is, from 0 to 100, in the accent colour unless another is given.</summary>
    public void Set(double percent, Brush? colour)
    {
        _percent = Math.Clamp(percent, 0, 100);
        _colour = colour;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        var r = ActualHeight / 2;
        dc.DrawRoundedRectangle(Kit.Panel2, new Pen(Kit.Line, 1), new Rect(0, 0, ActualWidth, ActualHeight), r, r);
        dc.DrawRoundedRectangle(_colour ?? Kit.Accent, null, new Rect(0, 0, ActualWidth * _percent / 100, ActualHeight), r, r);
    }
}
