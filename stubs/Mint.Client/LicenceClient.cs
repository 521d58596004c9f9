// A stand-in for the licence client library and its server, which are not to be had. It keeps
// the 14-day trial in the folder it is given, and the server it would ask refuses every call.
using System.Globalization;

namespace Mint.Client;

public enum LicenceState { Trial, TrialExpired, ServerError }

public enum CheckOutcome { Offline }

/// <summary>What the licence allows. Licence is the key in force; without a server there is none.</summary>
public sealed record LicenceStatus(LicenceState State, bool CanRun, string Message, string? Licence);

public sealed record ActivationResult(bool Success, string? Error, string Message, LicenceStatus Status);

public sealed record CheckResult(CheckOutcome Outcome, LicenceStatus Status);

public sealed class LicenceClient
{
    private const int TrialDays = 14;
    private readonly string _folder;

    public LicenceClient(string folder) => _folder = folder;

    /// <summary>The trial, counted from the first day kept in the folder, which the first call writes.</summary>
    public LicenceStatus Status
    {
        get
        {
            Directory.CreateDirectory(_folder);
            var file = Path.Combine(_folder, "trial");
            var today = DateTime.UtcNow.Date;
            if (!File.Exists(file)) File.WriteAllText(file, today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            // A first day that cannot be read, or lies ahead, would otherwise give more than 14 days.
            bool read = DateTime.TryParseExact(File.ReadAllText(file).Trim(), "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var first);
            int left = TrialDays - (today - first).Days;
            if (!read || left <= 0 || left > TrialDays)
                return new(LicenceState.TrialExpired, false, "The 14-day trial has ended.", null);
            return new(LicenceState.Trial, true,
                $"{left} {(left == 1 ? "day" : "days")} of the free trial left.", null);
        }
    }

    // There is no server to ask, so every call that needs one is refused and changes nothing.
    public Task<ActivationResult> ActivateAsync(string key) => Task.FromResult(new ActivationResult(false,
        "key not accepted", "The licence key was not accepted. Check it against your purchase email.", Status));

    public Task<bool> DeactivateAsync() => Task.FromResult(false);

    /// <summary>A check, forced or not, cannot reach the server and hands back the recorded status.</summary>
    public Task<CheckResult> RefreshAsync(bool force) => Task.FromResult(new CheckResult(CheckOutcome.Offline, Status));
}
