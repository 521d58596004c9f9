/*
 * Tests the licence state from an empty data folder for each test. Paths.Init points Licensing at
 * that folder, so a first run is a trial, and a back-dated trial file ends it. With the trial
 * over, Session.Add is expected to add nothing once Session.Allowed consults Licensing.
 * Activation, deactivation and a forced check are expected to fail without moving the status, and
 * their results are passed back through Licensing.Set.
 */
using Darkroom.Core;
using ImageMagick;
using Mint.Client;
using Xunit;

namespace Darkroom.Tests;

public sealed class LicensingTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("darkroom-licence-").FullName;

    public LicensingTests() => Paths.Init(new[] { "--data", _dir });

    public void Dispose() => Directory.Delete(_dir, true);

    // The only way a trial ends early here: its first day, 14 days ago, in this test's own licence folder.
    private static void EndTrial()
    {
        Directory.CreateDirectory(Paths.LicenceDir);
        // The trial file holds its first day as yyyy-MM-dd in UTC. Fourteen days back matches the
        // 14-day trial the first test reports, so the trial has run out.
        File.WriteAllText(Path.Combine(Paths.LicenceDir, "trial"), DateTime.UtcNow.AddDays(-14).ToString("yyyy-MM-dd"));
    }

    [Fact]
    public void NewUserIsOnTheTrialAndMayRun()
    {
        var status = Licensing.Status;
        Assert.Equal(LicenceState.Trial, status.State);
        Assert.True(status.CanRun);
        Assert.Contains("14 days", status.Message);
        Assert.Equal("Free trial", Licensing.ShortLabel(status));
    }

    [Fact]
    public async Task AfterFourteenDaysNothingIsAdded()
    {
        EndTrial();
        Assert.Equal(LicenceState.TrialExpired, Licensing.Status.State);
        Assert.False(Licensing.Status.CanRun);

        var picture = Path.Combine(_dir, "red.png");
        using (var image = new MagickImage(MagickColors.Red, 8, 8)) image.Write(picture);
        var allowed = Session.Allowed;
        // Session.Allowed is static, so the old gate is saved and put back in finally to keep
        // later tests in the process unaffected.
        Session.Allowed = () => Licensing.Status.CanRun;
        try
        {
            int before = Session.Items.Count;
            // Add returns how many pictures it added, and the list must keep its old count.
            Assert.Equal(0, await Session.Add(new[] { picture }, false));
            Assert.Equal(before, Session.Items.Count);
        }
        finally { Session.Allowed = allowed; }
    }

    [Fact]
    public async Task ActivationIsRefusedAndTheStatusStands()
    {
        EndTrial();
        var before = Licensing.Status;
        bool told = false;
        Action changed = () => told = true;
        // Changed is static and outlives this test, so the handler is removed in finally.
        Licensing.Changed += changed;
        try
        {
            var result = await Licensing.Client.ActivateAsync("ABCD-EFGH-IJKL");
            Assert.False(result.Success);
            Assert.False(string.IsNullOrEmpty(result.Error));
            Assert.Contains("not accepted", result.Message);
            Licensing.Set(result.Status);
        }
        finally { Licensing.Changed -= changed; }
        // Changed is expected to fire even though the status it reports is the same one as before.
        Assert.True(told);
        Assert.Equal(before, Licensing.Status);
        Assert.False(Licensing.Status.CanRun);
    }

    [Fact]
    public async Task DeactivationAndForcedCheckCannotReachTheServer()
    {
        EndTrial();
        var before = Licensing.Status;
        // Neither call reaches a server: deactivation returns false, the forced check reports
        // Offline, and feeding its status back leaves Licensing as it was.
        Assert.False(await Licensing.Client.DeactivateAsync());
        var result = await Licensing.Client.RefreshAsync(force: true);
        Assert.Equal(CheckOutcome.Offline, result.Outcome);
        Licensing.Set(result.Status);
        Assert.Equal(before, Licensing.Status);
    }
}
