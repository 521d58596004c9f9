using System.IO;
using System.Windows;
using System.Windows.Controls;
using Darkroom.Core;

namespace Darkroom.Ui;

/// What should happen where a file of that name is already there: add a number, replace it, or
/// skip this picture. The answer can be remembered for the rest of the batch.
public sealed class ExistsDialog : Dialog
{
    private readonly CheckBox _all = Kit.Check("Do the same for every other file this happens to in this batch",
                                               true);
    /// <summary>
    /// This holds only when a button below sets DialogResult. On Skip or Escape it is ignored.
    /// </summary>
    private ExistsKind _what = ExistsKind.AddNumber;

    /// <summary>
    /// There is no confirm button. The cancel button becomes "Skip this picture" and is also what
    /// Escape triggers.
    /// </summary>
    private ExistsDialog(Window owner, UIElement body)
        : base(owner, "A file of that name is already there", body, confirm: null, 700, cancel: "Skip this picture")
    {
    }

    public static (ExistsKind Kind, bool All) Ask(Window owner, string path)
    {
        var d = Build(owner, path);
        // Skip, Escape or closing the window all give Skip. The tick box is read either way, so
        // "skip all" can also be remembered.
        return d.ShowDialog() == true ? (d._what, d._all.IsChecked == true) : (ExistsKind.Skip, d._all.IsChecked == true);
    }

    /// The window without the wait.
    public static ExistsDialog Build(Window owner, string path)
    {
        var panel = new StackPanel();
        var d = new ExistsDialog(owner, panel);
        panel.Children.Add(Box(Kit.T(Path.GetFileName(path), 14, null, true, true),
                               Kit.T(Path.GetDirectoryName(path) ?? "", 12, Kit.Dim, false, true)));
        panel.Children.Add(new Border { Height = 10 });
        panel.Children.Add(Kit.T("Darkroom never writes over a file without asking. What should happen?", 13, Kit.Dim, false, true));
        panel.Children.Add(new Border { Height = 8 });
        panel.Children.Add(d._all);
        // Passing IsDefault makes Enter choose Add a number, the choice that leaves the existing
        // file alone; the Skip button from the base gives the default up to it.
        var addNumber = new Button { Content = "Add a number", Margin = new(10, 0, 0, 0), IsDefault = true,
            ToolTip = "The new file is saved as \"name (2)\"; the one already there is left alone." };
        ((Button)d.Buttons.Children[0]).IsDefault = false;
        var replace = Kit.Ghost("Replace it (old file to the Recycle Bin)");
        replace.Margin = new(10, 0, 0, 0);
        addNumber.Click += (_, _) => { d._what = ExistsKind.AddNumber; d.DialogResult = true; };
        replace.Click += (_, _) => { d._what = ExistsKind.Replace; d.DialogResult = true; };
        d.Buttons.Children.Add(replace);
        // The buttons are added after the Skip button from the base, so the row reads Skip,
        // Replace, Add a number.
        d.Buttons.Children.Add(addNumber);
        return d;
    }
}
