using System.Windows;
using System.Windows.Controls;

namespace Darkroom.Ui;

/// A title, a body and one row of buttons. The window sizes its height to its content and is centred
/// on whichever window opened it - without a visible owner it is centred on the screen.
public class Dialog : Window
{
    protected readonly StackPanel Buttons = new()
    { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new(0, 20, 0, 0) };

    public Dialog(Window owner, string title, UIElement body, string confirm, double width = 600,
                  string cancel = null)
    {
        Title = "Darkroom";
        // An owner that is not yet shown cannot centre the dialog, so it is dropped and the screen
        // is used instead.
        Owner = owner is { IsVisible: true } ? owner : null;
        WindowStartupLocation = Owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
        SizeToContent = SizeToContent.Height;
        Width = width;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Background = Kit.Bg;
        FontFamily = new("Segoe UI");
        UseLayoutRounding = true;

        // Close is the *default* when there is nothing to accept - an informational dialog with a
        // lone button must still respond to Enter and to Escape.
        var cancelBtn = Kit.Ghost(cancel ?? (confirm == null ? "Close" : "Cancel"));
        // Escape closes through this button with no DialogResult, so ShowDialog returns false.
        cancelBtn.IsCancel = true;
        // With no primary button, Enter falls to this one and closes the dialog as well.
        cancelBtn.IsDefault = confirm == null;
        Buttons.Children.Add(cancelBtn);
        if (confirm != null)
        {
            var ok = new Button { Content = confirm, Margin = new(10, 0, 0, 0), IsDefault = true };
            // DialogResult is set only when Accept agrees; otherwise the window stays open and
            // keeps what was typed.
            ok.Click += (_, _) => { if (Accept()) DialogResult = true; };
            Buttons.Children.Add(ok);
        }

        Content = new Border
        {
            Background = Kit.Bg, Padding = new(24),
            Child = Kit.Stack(12,
                Kit.T(title, 17, null, true, true),
                body,
                Buttons),
        };
        // The title bar is styled in SourceInitialized because the window handle first exists at
        // that point.
        SourceInitialized += (_, _) => MainWindow.TitleBar(this);
    }

    /// Called when the primary button is pressed; a false result keeps the dialog open.
    protected virtual bool Accept() => true;

    /// A rounded, panel-coloured container for the content of a dialog.
    public static Border Box(params UIElement[] kids) => new()
    {
        Background = Kit.Panel, BorderBrush = Kit.Line, BorderThickness = new(1),
        CornerRadius = new(8), Padding = new(14, 12, 14, 12),
        Child = Kit.Stack(6, kids),
    };

    public static void Inform(Window owner, string title, string text)
        => new Dialog(owner, title, Kit.T(text, 13, Kit.Dim, false, true), null).ShowDialog();

    /// <summary>
    /// Cancel, Escape and closing the window all come back as false.
    /// </summary>
    public static bool Confirm(Window owner, string title, string text, string confirm)
        => new Dialog(owner, title, Kit.T(text, 13, Kit.Dim, false, true), confirm).ShowDialog() == true;
}
