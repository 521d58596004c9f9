using System.Reflection;
using Mint.Client;

namespace Darkroom.Core;

/// <summary>The licence client and the status it last gave, for the window and the command line.</summary>
public static class Licensing
{
    private static LicenceClient? _client;
    private static LicenceStatus? _status;
    private static string _folder = "";

    /// <summary>Raised when Set replaces the status, so the window can show or leave the trial-ended screen.</summary>
    public static event Action? Changed;

    public static string StoreUrl => "https://darkroom.example/buy";

    public static string Version => Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "";

    /// <summary>The client on the current licence folder; a new one, and a fresh status, when --data moved it.</summary>
    public static LicenceClient Client
    {
        get
        {
            if (_client is null || _folder != Paths.LicenceDir)
            {
                _folder = Paths.LicenceDir;
                _client = new LicenceClient(_folder);
                _status = null;
            }
            return _client;
        }
    }

    public static LicenceStatus Status
    {
        get
        {
            var client = Client;
            return _status ??= client.Status;
        }
    }

    public static void Set(LicenceStatus status)
    {
        _status = status;
        Changed?.Invoke();
    }

    public static string ShortLabel(LicenceStatus status) => status.State switch
    {
        LicenceState.Trial => "Free trial",
        LicenceState.TrialExpired => "Trial ended",
        _ => "Licence not checked",
    };
}
