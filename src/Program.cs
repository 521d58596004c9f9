using System.Windows;
using Darkroom.Core;

namespace Darkroom;

/// <summary>
/// The entry point.
///
/// It is hand-written rather than generated so that the paths are set up from the command
/// line before anything else, and so that the licence switches can answer and leave without
/// starting the window.
/// </summary>
public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Runs before any switch is handled, so licence commands and the app both use the paths
        // given on the command line.
        Paths.Init(args);

        // A licence switch answers and leaves without starting the app.
        var hand = Array.IndexOf(args, "--activate");
        // --activate with no key after it is ignored, and the app starts normally.
        if (hand >= 0 && hand + 1 < args.Length)
        {
            // Blocking here is acceptable because no window or dispatcher exists yet.
            var result = Licensing.Client.ActivateAsync(args[hand + 1]).GetAwaiter().GetResult();
            Log.Write("Activate: " + (result.Success ? "ok" : result.Error) + " - " + result.Message);
            return result.Success ? 0 : 1;
        }
        if (args.Contains("--licence"))
        {
            var status = Licensing.Status;
            Log.Write($"Licence: {Licensing.ShortLabel(status)} | may run: {status.CanRun} | {status.Message}");
            // Exit code 2 tells a script that the licence does not allow running, kept apart from
            // 1, which means a failed action.
            return status.CanRun ? 0 : 2;
        }

        if (args.Contains("--deactivate"))
        {
            var ok = Licensing.Client.DeactivateAsync().GetAwaiter().GetResult();
            Log.Write("Deactivate: " + (ok ? "ok" : "the licence server could not be reached"));
            // A key that could not be released on the server is reported as such rather than
            // claiming the seat was given back.
            return ok ? 0 : 1;
        }

        var app = new App();
        app.InitializeComponent();
        return app.Run();
    }
}
