using System.Windows.Controls;
using System.Windows.Media;

namespace Darkroom.Ui;

/// <summary>One figure with what it counts above it and a line about it below.</summary>
public sealed class Stat : StackPanel
{
    private readonly TextBlock _value, _detail;

    public Stat(string label, double size, bool strong)
    {
        _value = Kit.T("", size, null, strong);
        _detail = Kit.T("", 12.5, Kit.Dim, wrap: true);
        Children.Add(Kit.T(label, 13, Kit.Dim));
        Children.Add(_value);
        Children.Add(_detail);
    }

    public void Set(string value, string detail, Brush? colour)
    {
        _value.Text = value;
        _value.Foreground = colour ?? Kit.Fg;
        _detail.Text = detail;
    }
}
