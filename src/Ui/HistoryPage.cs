/*
 * Rebuilds a list of past batches each time the page is shown or an entry is removed: a card with
 * the lifetime space saved on top, then one card per batch with its counts, sizes, preset and
 * output folder. Each card's buttons close over that batch and its loaded recipe, so opening the
 * folder, reloading the settings or deleting acts on that one entry. Removing calls Refresh, which
 * clears every child and queries the data again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Darkroom.Core;

namespace Darkroom.Ui;

/// <summary>Every batch kept on this computer, newest first.</summary>
public sealed class HistoryPage : PageBase
{
    /// <summary>
    /// Cards are built for at most this many batches; any beyond are only counted in a closing
    /// line.
    /// </summary>
    private const int MaxShown = 200;

    public override string Title => "History";

    private readonly StackPanel _list = new();

    public HistoryPage()
    {
        Content = _list;
    }

    public override void Shown() => Refresh();

    public override void Refresh()
    {
        _list.Children.Clear();
        // Passes 500, more than MaxShown, so that when more than 200 come back the footer can
        // count the surplus: with 260 it reads "…and 60 older batches."
        var batches = Session.Data.Batches(500);

        var saved = Session.Data.LifetimeSaved;
        var pictures = Session.Data.LifetimePictures;
        var total = new Stat("Space saved so far", 30, true);
        // The total turns green only when something was saved, and with zero pictures the detail
        // reads "Nothing yet".
        total.Set(saved > 0 ? Fmt.Size(saved) : "–",
            pictures > 0 ? "across " + Fmt.Count(pictures, "picture", "pictures") + ", in every batch since Darkroom was installed" : "Nothing yet",
            saved > 0 ? Kit.Good : null);
        var card = Kit.Card(total, 18);
        card.Margin = new Thickness(0, 0, 0, 12);
        _list.Children.Add(card);

        if (batches.Count == 0)
        {
            _list.Children.Add(Kit.Card(Kit.Stack(6, Kit.T("No batches yet", 15, null, true), Kit.T("Each batch will be listed here with its date, the number of pictures, the preset used and the size before and after. From here its output folder can be opened, and its settings run again.", 13, Kit.Dim, wrap: true)), 18));
            return;
        }

        foreach (var batch in batches.Take(MaxShown))
        {
            var recipe = Recipe.Load(batch.Recipe);

            var when = Kit.T($"{Fmt.Local(batch.Ts):ddd d MMM yyyy, HH:mm}   ·   {Fmt.Count(batch.Done, "picture", "pictures")}"
                + (batch.Skipped > 0 ? $"   ·   {batch.Skipped:N0} skipped" : ""), 14, null, true, wrap: true);
            // A batch with no input size shows "Nothing was written"; otherwise the line is green
            // when the output is no bigger, as with 10 MB → 4 MB, and in the warning colour when
            // it grew.
            var stat = Kit.T(batch.BytesBefore > 0
                ? $"{Fmt.Size(batch.BytesBefore)}  →  {Fmt.Size(batch.BytesAfter)}   ({Fmt.Change(batch.BytesBefore, batch.BytesAfter)})   ·   {Fmt.Duration(TimeSpan.FromSeconds(batch.Seconds))}"
                : "Nothing was written", 13, batch.BytesAfter <= batch.BytesBefore ? Kit.Good : Kit.Watch, wrap: true);
            var tag = Kit.T(batch.Preset.Length > 0 ? batch.Preset : "Custom settings", 12.5, Kit.Accent, true);
            var where = Kit.T(batch.OutputFolder, 12.5, Kit.Dim, wrap: true);

            // The recipe's description lines start hidden and are toggled by the Show/Hide button
            // below.
            var lines = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 6, 0, 0) };
            foreach (var line in recipe.Describe()) lines.Children.Add(Kit.T("•  " + line, 12.5, Kit.Dim, wrap: true));

            // Whether the folder exists is checked once per Refresh, so a folder deleted later
            // leaves the button enabled until the page is rebuilt; the tooltip is allowed on the
            // disabled button to explain why it is greyed.
            var open = new Button { Content = "Open output folder", IsEnabled = batch.OutputFolder.Length > 0 && Directory.Exists(batch.OutputFolder) };
            open.ToolTip = open.IsEnabled ? null : "The folder is no longer there.";
            ToolTipService.SetShowOnDisabled(open, true);
            open.Click += (_, _) => Kit.OpenPath(batch.OutputFolder);

            var redo = Kit.Ghost("Run these settings again");
            redo.ToolTip = "Puts this batch's exact settings back on the Pictures page.";
            redo.Click += (_, _) =>
            {
                // Does nothing unless the session allows it. For example a stored preset of "Web
                // (changed)" comes back as preset "Web" marked modified, and plain "Web" as
                // unmodified.
                if (!Session.Allowed()) return;
                // Strips the " (changed)" suffix to get the preset name, "Custom settings" standing for
                // none, and marks the recipe as modified when that suffix was there or no preset was used.
                Session.SetRecipe(recipe, batch.Preset == "Custom settings" ? "" : batch.Preset.Replace(" (changed)", ""),
                                  batch.Preset.EndsWith(" (changed)") || batch.Preset == "Custom settings");
                Session.Say("Loaded the settings of the batch of " + Fmt.Local(batch.Ts).ToString("d MMM yyyy, HH:mm") + ".", false);
                Kit.Navigate?.Invoke("Pictures");
            };

            var show = Kit.Ghost("Show the settings");
            show.Click += (_, _) =>
            {
                lines.Visibility = lines.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
                show.Content = lines.Visibility == Visibility.Visible ? "Hide the settings" : "Show the settings";
            };

            var remove = Kit.Ghost("Remove from history");
            remove.ToolTip = "Takes this entry off the list. No picture is touched, and the space-saved total stays as it is.";
            remove.Click += (_, _) =>
            {
                if (Session.Allowed())
                {
                    // Rebuilding the whole list afterwards is what removes the card, since a card
                    // keeps no link back to its entry.
                    Session.Data.DeleteBatch(batch.Id);
                    Refresh();
                }
            };

            var actions = Kit.Inline(8, open, redo, show, remove);

            var row = Kit.Card(Kit.Stack(3, tag, when, stat, where, new Border { Height = 6 }, actions, lines), 14);
            row.Margin = new Thickness(0, 0, 0, 10);
            _list.Children.Add(row);
        }

        if (batches.Count > MaxShown)
            _list.Children.Add(Kit.T($"…and {batches.Count - MaxShown:N0} older batches.", 12.5, Kit.Faint));
    }
}
