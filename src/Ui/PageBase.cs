using System.Windows.Controls;

namespace Darkroom.Ui;

/// <summary>
/// One page of the main window, found by its title. A ContentControl rather than a Page or a Window, whose own
/// Title would clash with this one.
/// </summary>
public abstract class PageBase : ContentControl
{
    public abstract string Title { get; }

    /// <summary>True for a page that fills the window and scrolls its own parts; any other page is scrolled as a whole.</summary>
    public virtual bool Fills => false;

    /// <summary>Called each time the page is brought up.</summary>
    public virtual void Shown() { }

    public virtual void Refresh() { }
}
