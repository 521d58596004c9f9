using System.Windows;
using Darkroom.Core;
using Darkroom.Ui;

namespace Darkroom;

/// <summary>
/// The application: the colours, the session, the theme and the recipe left from the last run, the window, and
/// what the command line of Explorer's Send to entries asks for.
/// </summary>
public sealed class App : Application
{
    /// <summary>True when the command line chose the theme (<c>--theme light|dark</c>); it then holds for this run.</summary>
    public static bool ThemeForced { get; private set; }

    /// <summary>Puts the colours in the resources before any window, since the picture tiles look them up by name.</summary>
    public void InitializeComponent() => Kit.ApplyTheme("light");

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Paths.ClearTemp();
        // Here on the window's thread, so the session posts its changes to it.
        Session.Init(new Db());
        Session.Allowed = () => Licensing.Status.CanRun;

        var settings = Session.Data.LoadSettings();
        var forced = Array.IndexOf(e.Args, "--theme") is var t and >= 0 && t + 1 < e.Args.Length ? e.Args[t + 1] : "";
        ThemeForced = forced is "light" or "dark";
        Kit.ApplyTheme(ThemeForced ? forced : settings.Theme);
        if (settings.Recipe.Length > 0)
            Session.SetRecipe(Recipe.Load(settings.Recipe), settings.PresetName, settings.PresetEdited);

        var window = new MainWindow();
        window.Closed += (_, _) =>
        {
            // Loaded again, so what the pages saved meanwhile is kept.
            var s = Session.Data.LoadSettings();
            s.Recipe = Session.Recipe.Save();
            s.PresetName = Session.PresetName;
            s.PresetEdited = Session.PresetEdited;
            Session.Data.SaveSettings(s);
        };
        window.Show();
        _ = Open(window.Pictures, e.Args);
    }

    /// <summary>
    /// The pictures given on the command line are added to the list. With <c>--run-preset "NAME"</c> that preset
    /// is loaded first and run at once on the pictures just added, with no questions and no summary.
    /// </summary>
    private static async Task Open(PicturesPage pictures, string[] args)
    {
        var paths = new List<string>();
        string? name = null;
        for (var i = 0; i < args.Length; i++)
            if (args[i] == "--run-preset" && i + 1 < args.Length) name = args[++i];
            else if (args[i] is "--data" or "--theme") i++;
            else paths.Add(args[i]);

        var preset = name is null ? null : Session.Data.Preset(name);
        // Loaded before adding, so the walk through a folder leaves out the preset's own output folder.
        if (preset is not null) Session.SetRecipe(Recipe.Load(preset.Recipe), preset.Name);
        var added = await pictures.AddAsync(paths);
        if (name is null) return;
        if (preset is null) Session.Say($"There is no preset called \"{name}\" any more, so the pictures were only added.", true);
        else await pictures.Start(added, quiet: true);
    }
}
