/*
 * Lists the stored presets as cards and rebuilds the whole list from Session.Data each time the
 * page is shown or refreshed. Each button changes the store and then calls Changed, which reloads
 * the recipe panel's presets and rebuilds the cards. Changed also brings the Send to entries in
 * step when pins are affected. All messages go to one note line below the buttons.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Darkroom.Core;

namespace Darkroom.Ui;

/// <summary>
/// The presets kept on this computer: renamed, deleted, pinned to Explorer's Send to menu, and moved between
/// computers as preset files. After each change the preset list of the recipe panel is filled again.
/// </summary>
public sealed class PresetsPage : PageBase
{
    public override string Title => "Presets";

    private const string FileFilter = "Darkroom presets (*.darkroompreset)|*.darkroompreset|All files (*.*)|*.*";

    private readonly RecipePanel _panel;
    private readonly StackPanel _list = new();
    /// <summary>
    /// Starts collapsed; Say shows it, and since nothing hides it again, the last message stays in
    /// view across refreshes.
    /// </summary>
    private readonly TextBlock _note = Kit.T("", 12.5, Kit.Dim, wrap: true);

    public PresetsPage(RecipePanel panel)
    {
        _panel = panel;
        var import = Kit.Ghost("Import presets…");
        import.Click += (_, _) => Import();
        var export = Kit.Ghost("Export all presets…");
        export.Click += (_, _) => Export();
        _note.Visibility = Visibility.Collapsed;
        Content = Kit.Stack(12,
            Kit.T("A pinned preset has an entry of its own in Explorer's Send to menu, which runs it at once on the selected pictures.", 13, Kit.Dim, wrap: true),
            Kit.Inline(8, import, export), _note, _list);
    }

    public override void Shown() => Refresh();

    public override void Refresh()
    {
        _list.Children.Clear();
        // Every handler captures the preset as it was read for this pass, so a card's buttons act
        // on that snapshot until the next Refresh rebuilds them.
        foreach (var p in Session.Data.Presets())
        {
            var rename = Kit.Ghost("Rename…");
            rename.Click += (_, _) => Rename(p);
            var pin = Kit.Ghost(p.Pinned ? "Unpin from Send to" : "Pin to Send to");
            pin.Click += (_, _) => Pin(p);
            var delete = Kit.Ghost("Delete");
            delete.Click += (_, _) => Delete(p);
            var card = Kit.Card(Kit.Stack(4,
                Kit.T(p.Name + (p.Pinned ? "   ·   in Send to" : ""), 14, null, true),
                Kit.T(p.About.Length > 0 ? p.About : string.Join("  ·  ", Recipe.Load(p.Recipe).Describe()), 12.5, Kit.Dim, wrap: true),
                Kit.Inline(8, rename, pin, delete)), 14);
            card.Margin = new Thickness(0, 0, 0, 10);
            _list.Children.Add(card);
        }
    }

    private void Say(string text)
    {
        _note.Text = text;
        _note.Visibility = Visibility.Visible;
    }

    private void Rename(Preset p)
    {
        // Returns null when the name is free or belongs to this same preset (same Id), otherwise a
        // message. The dialog uses it to check names, and Rename checks the answer again before
        // writing.
        string Taken(string n) => Session.Data.Preset(n) is { } other && other.Id != p.Id
            ? "There is already a preset called \"" + other.Name + "\"." : null;
        var name = NameDialog.Ask(Window.GetWindow(this), "Rename the preset", "The new name of \"" + p.Name + "\".",
            p.Name, "Rename", Taken);
        // Null means the dialog was cancelled; an unchanged name needs no write.
        if (name is null || name == p.Name) return;
        // A name taken by another preset is refused, since two presets cannot share one.
        if (Taken(name) is { } taken) { Say(taken + " Choose another name."); return; }
        Session.Data.RenamePreset(p.Id, name);
        // Send to entries are made from preset names, so a rename only needs a sync when the
        // preset is pinned.
        Changed(p.Pinned);
    }

    private void Delete(Preset p)
    {
        if (!Dialog.Confirm(Window.GetWindow(this), "Delete the preset \"" + p.Name + "\"?",
                "The preset is deleted from this computer. Pictures made with it stay as they are.", "Delete")) return;
        Session.Data.DeletePreset(p.Id);
        // A deleted pinned preset must lose its Send to entry, so the sync runs for it.
        Changed(p.Pinned);
    }

    private void Pin(Preset p)
    {
        Session.Data.PinPreset(p.Id, !p.Pinned);
        // Pinning or unpinning always changes the set of Send to entries.
        Changed(true);
    }

    /// <summary>Shows the change here and in the recipe panel; <paramref name="pins"/> also brings the Send to entries in step with the pins.</summary>
    private void Changed(bool pins)
    {
        // Sync is given the names of every pinned preset. If it throws, the error is logged and
        // shown, but the panel reload and Refresh below still run.
        if (pins)
            try { SendTo.Sync(Session.Data.Presets().Where(x => x.Pinned).Select(x => x.Name)); }
            catch (Exception e) { Log.Write("Send to: " + e); Say("The Send to entries could not be changed: " + e.Message); }
        _panel.ReloadPresets();
        Refresh();
    }

    private void Import()
    {
        var dialog = new OpenFileDialog { Title = "Preset file to import", Filter = FileFilter };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        try
        {
            var names = PresetFiles.Import(Session.Data, dialog.FileName);
            Say(names.Count == 0 ? "The file holds no presets." : "Imported " + string.Join(", ", names) + ".");
        }
        catch (InvalidDataException e) { Say(e.Message); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Say("The file could not be read: " + e.Message); }
        // Runs whether or not the import succeeded, so the list shows whatever presets the store
        // now holds.
        Changed(false);
    }

    private void Export()
    {
        var dialog = new SaveFileDialog { Title = "Save the presets as", Filter = FileFilter, FileName = "Darkroom presets.darkroompreset" };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        // Export returns how many presets it wrote, and Fmt.Count turns that number into the
        // message text with the matching word.
        try { Say($"Saved {Fmt.Count(PresetFiles.Export(Session.Data.Presets(), dialog.FileName), "preset", "presets")} to {dialog.FileName}."); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Say("Could not save there: " + e.Message); }
    }
}
