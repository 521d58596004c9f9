/*
 * Builds the settings page once in the constructor from a single load of the saved settings,
 * wiring each choice to reload, change and save the settings itself. Theme and larger-result
 * choices save at once; the Send to button toggles Explorer's entry and then redraws its texts.
 * Shown refreshes what can change while the app runs: the Send to state, the pinned presets and
 * the table of picture formats, filled from Formats.Support each time.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Darkroom.Core;

namespace Darkroom.Ui;

/// <summary>Appearance, the Send to entry, the picture formats this PC reads, and the rest.</summary>
public sealed class SettingsPage : PageBase
{
    public override string Title => "Settings";

    /// <summary>
    /// Filled by ShowSendTo, which runs after each toggle and each time the page is shown.
    /// </summary>
    private readonly TextBlock _sendTo = Kit.T("", 13, Kit.Dim, wrap: true);
    private readonly TextBlock _pinned = Kit.T("", 12.5, Kit.Faint, wrap: true);
    private readonly Button _sendToButton = Kit.Ghost("");

    public SettingsPage()
    {
        var s = Session.Data.LoadSettings();

        // A saved theme of "light" selects pill 1, "dark" pill 2, and any other value, "system"
        // included, pill 0.
        var theme = Kit.Pills(new[] { ("Same as Windows", 0), ("Light", 1), ("Dark", 2) },
            s.Theme == "light" ? 1 : s.Theme == "dark" ? 2 : 0, v =>
            {
                // Settings are reloaded instead of reusing s, so this save does not overwrite
                // another choice made since the page was built.
                var st = Session.Data.LoadSettings();
                st.Theme = v == 1 ? "light" : v == 2 ? "dark" : "system";
                Session.Data.SaveSettings(st);
                // The choice is always saved, but applied now only when the theme was not forced
                // for this run.
                if (!App.ThemeForced) Kit.ApplyTheme(st.Theme);
            });

        _sendToButton.HorizontalAlignment = HorizontalAlignment.Left;
        _sendToButton.Click += (_, _) =>
        {
            try
            {
                // The same button adds or removes depending on whether the entry exists now; the
                // texts are redrawn afterwards even when the change failed, so they show the real
                // state.
                if (SendTo.OpenExists) SendTo.RemoveOpen(); else SendTo.CreateOpen();
            }
            catch (Exception e) { Log.Write("Send to: " + e); Session.Say("The Send to entry could not be changed: " + e.Message, true); }
            ShowSendTo();
        };

        // The pill index is cast straight to LargerKind and back, so the three pills must stay in
        // the enum's order; the value is stored as the enum's name.
        var larger = Kit.Pills(new[] { ("Ask me at the end", 0), ("Use the original instead", 1), ("Keep the larger result", 2) }, (int)s.LargerKind, v =>
        {
            var st = Session.Data.LoadSettings();
            st.Larger = ((LargerKind)v).ToString();
            Session.Data.SaveSettings(st);
        });

        var dataFolder = Kit.Ghost("Open the data folder");
        dataFolder.HorizontalAlignment = HorizontalAlignment.Left;
        dataFolder.Click += (_, _) => Kit.OpenPath(Paths.DataDir);

        var notices = Kit.Ghost("Open-source licences");
        notices.HorizontalAlignment = HorizontalAlignment.Left;
        notices.Click += (_, _) => Kit.OpenPath(Path.Combine(AppContext.BaseDirectory, "THIRD-PARTY-NOTICES.txt"));

        // _formats is declared below, but as a field initializer it is already created before this
        // constructor body runs.
        Content = Kit.Stack(14,
            Kit.Titled("Appearance", theme),
            Kit.Titled("Explorer's Send to menu", Kit.Stack(10, _sendTo, _sendToButton, _pinned)),
            Kit.Titled("When a result is larger than its original", Kit.Stack(10,
                larger,
                Kit.T("Saving an already well-compressed picture again, in the same format and at the same size, can give a larger file. Darkroom always tells you. In \"replace originals\" mode such an original is simply left as it is.", 12, Kit.Faint, wrap: true))),
            Kit.Titled("Picture formats on this PC", Kit.Stack(10,
                _formats,
                Kit.T("JPG, PNG, GIF, BMP, TIFF and ICO are read by Windows itself; WebP and AVIF by codecs that come with Darkroom. HEIC and camera RAW are read through Windows' own codecs for them, which not every PC has. A picture that cannot be read here is listed with the reason and skipped; it never stops a batch.", 12, Kit.Faint, wrap: true))),
            Kit.Titled("Your data", Kit.Stack(10,
                Kit.T($"Presets and the history of batches are kept in {Paths.DbFile}. Your pictures never leave this PC: Darkroom makes no network calls except to check its licence and look for updates.", 13, Kit.Dim, wrap: true),
                dataFolder)),
            Kit.Titled("About", Kit.Stack(10,
                Kit.T("Darkroom " + Licensing.Version + ". Resizes, converts and compresses pictures in batches, shows each one before and after, and leaves the originals untouched unless told otherwise.", 13, Kit.Dim, wrap: true),
                notices)));
    }

    private readonly Table _formats = new(new (string, double, bool)[] { ("Format", 1.1, false), ("Read", 0.5, false), ("Write", 0.5, false), ("", 5, false) });

    public override void Shown()
    {
        ShowSendTo();

        var rows = Formats.Support();
        // Colours depend on row and column: a format that cannot be read is marked in the warning
        // colour, one that cannot be written is only dimmed.
        _formats.SetRows(rows.Select(r => new[] { r.Format, r.CanRead ? "Yes" : "No", r.CanWrite ? "Yes" : "No", r.Detail }).ToList(),
            (row, col) => col switch { 0 => Kit.Fg, 1 => rows[row].CanRead ? Kit.Good : Kit.Watch, 2 => rows[row].CanWrite ? Kit.Good : Kit.Dim, _ => Kit.Dim },
            "Nothing to show yet.");
    }

    private void ShowSendTo()
    {
        var exists = SendTo.OpenExists;
        _sendTo.Text = exists
            ? "\"Open with Darkroom\" is in the Send to menu: select pictures or folders in Explorer, right-click, choose Send to, then Open with Darkroom."
            : "Add \"Open with Darkroom\" to the menu you get from right-click, Send to, in Explorer. It is a shortcut for you alone and needs no administrator.";
        _sendToButton.Content = exists ? "Remove it from the Send to menu" : "Add it to the Send to menu";

        // Names the pinned presets, comma-separated, or gives a hint about pinning when there are
        // none.
        var pinned = Session.Data.Presets().Where(p => p.Pinned).Select(p => p.Name).ToList();
        _pinned.Text = pinned.Count == 0
            ? "A preset can have an entry of its own there, which runs it at once on the selected pictures: pin it on the Presets page."
            : "Presets with an entry of their own there: " + string.Join(", ", pinned) + ". Pin and unpin them on the Presets page.";
    }
}
