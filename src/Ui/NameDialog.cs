using System.Windows;
using System.Windows.Controls;

namespace Darkroom.Ui;

/// One line of text, such as a name. A warning is shown inline while typing; only an empty value
/// keeps the dialog from closing.
public sealed class NameDialog : Dialog
{
    private readonly Func<string, string> _warn;
    private readonly TextBox _name = Kit.Input();
    private readonly TextBlock _note = Kit.T("", 12.5, Kit.Watch, false, true);

    private NameDialog(Window owner, string title, UIElement body, string confirm, Func<string, string> warn)
        : base(owner, title, body, confirm, 520)
        => _warn = warn;

    public string Value => _name.Text.Trim();

    public static string Ask(Window owner, string title, string lead, string initial, string confirm,
                             Func<string, string> warn)
    {
        var panel = new StackPanel();
        // The initial text is set before TextChanged is hooked, so ShowWarning below has to run once by
        // hand to show the warning for it.
        var d = new NameDialog(owner, title, panel, confirm, warn) { _name = { Text = initial } };
        d._name.TextChanged += (_, _) => d.ShowWarning();
        panel.Children.Add(Kit.T(lead, 13, Kit.Dim, false, true));
        panel.Children.Add(new Border { Height = 10 });
        panel.Children.Add(d._name);
        d._note.Margin = new(0, 8, 0, 0);
        panel.Children.Add(d._note);
        d.ShowWarning();

        // Focus and selection wait for Loaded, because before that the box is not in a shown
        // window. Typing then replaces the initial value.
        d.Loaded += (_, _) => { d._name.Focus(); d._name.SelectAll(); };
        return d.ShowDialog() == true ? d.Value : null;
    }

    /// <summary>
    /// The warning is never asked for an empty value, and a null warning hides the line so it takes
    /// no space.
    /// </summary>
    private void ShowWarning() { var w = Value.Length == 0 ? null : _warn(Value); _note.Text = w ?? ""; _note.Visibility = w == null ? Visibility.Collapsed : Visibility.Visible; }

    /// <summary>
    /// Warnings only inform. A blank or all-space name is the one value that is refused.
    /// </summary>
    protected override bool Accept() => Value.Length > 0;
}
