using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

using Darkroom.Core;
using Darkroom.Ui;

namespace Darkroom;

/// <summary>
/// The whole window once the trial has ended and no licence is in place.
///
/// It says that the trial is over, that the pictures Darkroom wrote are still there, that the
/// catalogue and the presets are kept, and that a key brings all of it back. Until then it
/// still opens the last output folder and hands the presets back.
/// </summary>
public sealed class TrialEndedScreen : Grid
{
    private readonly TextBlock _title, _message, _note;
    private readonly TextBox _key;
    private readonly Button _activate, _buy, _check, _folder, _export;
    private bool _busy;

    public TrialEndedScreen()
    {
        Background = Kit.Bg;
        _title = Kit.T("", 24, centred: true, bold: true);
        _message = Kit.T("", 14, Kit.Dim, centred: true);
        _note = Kit.T("", 13, Kit.Bad, centred: true);
        _note.Visibility = Visibility.Collapsed;

        _key = new TextBox { Width = 340, TextAlignment = TextAlignment.Left,
            CharacterCasing = CharacterCasing.Upper, FontSize = 14 };
        _activate = new Button { Content = "Enter licence key", Margin = new Thickness(10, 0, 0, 0) };
        _buy = Kit.Ghost("Buy a licence");
        _buy.Margin = new Thickness(10, 0, 0, 0);
        _buy.FontSize = 13;
        _check = Kit.Ghost("Check my licence again");
        _check.HorizontalAlignment = HorizontalAlignment.Center;

        _activate.Click += async (_, _) => await Activate();
        _key.KeyDown += async (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) await Activate(); };
        _buy.Click += (_, _) => { try
        {
            // The store page, opened in the browser like any other web page.
            Process.Start(new ProcessStartInfo(Licensing.StoreUrl) { UseShellExecute = true })?.Dispose();
        } catch (Exception ex) { Log.Write("Open store: " + ex.Message); } };
        _check.Click += async (_, _) => await Check();

        // What still works without a licence: opening the folder the last finished batch
        // wrote to, and exporting the presets.
        _folder = Kit.Ghost("Open my last output folder");
        _folder.Click += (_, _) =>
        {
            var dir = LastFolder();
            if (dir is not null) Kit.OpenPath(dir);
            else Say("The folder of your last batch is no longer there.");
        };
        _export = Kit.Ghost("Export my presets");
        _export.Click += (_, _) => Export();

        var card = Kit.Card(Kit.Stack(16,
            MainWindow.Logo(56),
            _title, _message,
            Kit.Inline(0, _key, _activate, _buy),
            _note, _check,
            Kit.T("The pictures Darkroom has made are ordinary files and stay yours. Your "
                  + "presets and the history of your batches are kept, and are there again as "
                  + "soon as a key is entered. Until then these two things still work:",
                12.5, Kit.Faint, centred: true),
            Kit.Inline(10, _folder, _export)), 36);
        card.MaxWidth = 780;
        card.VerticalAlignment = VerticalAlignment.Center;
        card.Margin = new Thickness(30);
        Children.Add(card);
    }

    /// <summary>The folder the last batch put its pictures in, for as long as it is there.</summary>
    public static string? LastFolder()
    {
        var folder = Session.Data.LoadSettings().LastOutputFolder;
        // The saved setting wins only when it is non-empty and the folder still exists; otherwise
        // the answer comes from Session.Data.LastOutputFolder instead.
        return folder.Length > 0 && Directory.Exists(folder) ? folder : Session.Data.LastOutputFolder();
    }

    public void Render()
    {
        var status = Licensing.Status;
        _title.Text = status.State == Mint.Client.LicenceState.TrialExpired
            ? "Your free trial has ended" : Licensing.ShortLabel(status);
        _message.Text = status.State == Mint.Client.LicenceState.TrialExpired
            ? "The 14-day trial of Darkroom is over. Enter a licence key to "
              + "carry on, or buy one from the store."
            : status.Message;
        // A check is offered only where there is something to check.
        _check.Visibility = status.Licence is not null
            || status.State == Mint.Client.LicenceState.ServerError
            ? Visibility.Visible : Visibility.Collapsed;

        // Without a folder to open the button is disabled, and the reason given.
        _folder.IsEnabled   = LastFolder() is not null;
        _folder.ToolTip     = _folder.IsEnabled
            ? LastFolder()
            : "No batch has written anything yet, or its folder is no longer there.";
        // Disabled controls show no tooltip by default; this lets the reason for a disabled folder
        // button still be read.
        ToolTipService.SetShowOnDisabled(_folder, true);
    }

    private void Say(string text, bool good = false)
    {
        _note.Text = text;
        _note.Foreground = good ? Kit.Good : Kit.Bad;
        // An empty text hides the note entirely, so Say("") is how an old message is cleared.
        _note.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private async Task Busy(Func<Task> action)
    {
        // A second click or Enter while a check or activation is still awaiting is dropped rather
        // than queued, so two requests never run at once.
        if (_busy) return;
        _busy = true;
        try { await action(); }
        catch (Exception ex) { Log.Write("Licence action: " + ex); Say("Something went wrong: " + ex.Message); }
        finally { _busy = false; }
    }

    private Task Activate() => Busy(async () =>
    {
        var key = _key.Text.Trim();
        if (key.Length == 0) { Say("Type or paste the licence key from your purchase email first."); return; }
        // Clears an older note before the call, so a failure message shown afterwards is always
        // from this attempt.
        Say("");
        var result = await Licensing.Client.ActivateAsync(key);
        if (result.Success) _key.Clear();
        else Say(result.Message);
        // The result carries the refreshed status either way.
        Licensing.Set(result.Status);
    });

    private Task Check() => Busy(async () =>
    {
        var result = await Licensing.Client.RefreshAsync(force: true);
        // A server that could not be reached leaves the recorded answer standing, and that
        // is said out loud rather than leaving the screen unchanged with no explanation.
        if (result.Outcome == Mint.Client.CheckOutcome.Offline)
            Say("The licence server could not be reached, so nothing changed.");
        Licensing.Set(result.Status);
    });

    private void Export()
    {
        var dialog = new OpenFolderDialog { Title = "Folder to save your presets in" };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        try { Say(ExportTo(dialog.FolderName), good: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Say("Could not save there: " + ex.Message);
        }
    }

    /// <summary>Every preset saved, under its own dated name, in the chosen folder.</summary>
    public string ExportTo(string folder)
    {
        var file = Path.Combine(folder,
            $"Darkroom presets {DateTime.Now:yyyy-MM-dd HHmm}.darkroompreset");
        var written = PresetFiles.Export(Session.Data.Presets(), file);
        return $"Saved {Fmt.Count(written, "preset", "presets")} to {file}.";
    }
}
