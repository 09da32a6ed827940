using VelteTix.Updates;
using Xunit;

namespace VelteTix.Updater.Tests;

public class RecoveryTests
{
    static (bool Result, List<string> Calls) Apply(bool interrupted, bool clear, bool installerActive, string? failing = null)
    {
        List<string> calls = [];
        Action Step(string name) => () => { calls.Add(name); if (name == failing) throw new IOException(name); };
        bool result = UpdateRecovery.Apply(interrupted, clear, installerActive, Step("services"), Step("status"), Step("ui"), Step("complete"),
            error => { calls.Add("log:" + error.Message); throw new InvalidOperationException(); });
        return (result, calls);
    }

    [Fact]
    public void ApplyRestartsServicesThenStatusThenUiThenClearsTheJournal()
    {
        (bool result, List<string> calls) = Apply(true, true, false);
        Assert.True(result);
        Assert.Equal(["services", "status", "ui", "complete"], calls);
        Assert.Equal(["status"], Apply(false, false, false).Calls);
        Assert.Equal(["status", "complete"], Apply(false, true, false).Calls);
        (result, calls) = Apply(true, true, true);
        Assert.False(result);
        Assert.Empty(calls);
    }

    [Fact]
    public void ApplyStopsAtTheFirstFailureLogsItAndKeepsTheJournal()
    {
        (bool result, List<string> calls) = Apply(true, true, false, "services");
        Assert.False(result);
        Assert.Equal(["services", "log:services"], calls);
        Assert.Equal(["services", "status", "log:status"], Apply(true, true, false, "status").Calls);
        Assert.Equal(["services", "status", "ui", "log:ui"], Apply(true, true, false, "ui").Calls);
        Assert.Equal(["status", "complete", "log:complete"], Apply(false, true, false, "complete").Calls);
    }

    internal static UpdateJob Job() => new(1, new string('c', 32), DateTimeOffset.UtcNow, ["Server", "Viewer"], new string('0', 64),
        PreviousUi: [new("Viewer", 1), new("Admin", 2)]);

    [Fact]
    public void ValidateJobRefusesMalformedJobs()
    {
        UpdateJob job = Job();
        foreach (UpdateJob bad in new[]
        {
            job with { Id = "../" + new string('c', 29) }, job with { Id = new string('c', 31) }, job with { Schema = 2 },
            job with { CreatedUtc = DateTimeOffset.UtcNow.AddHours(1) }, job with { Roles = [] }, job with { Roles = ["Viewer", "Viewer"] },
            job with { Roles = ["Server", "Viewer", "Admin"] }, job with { Roles = ["Admin"] }, job with { WorkerSha256 = new string('0', 63) },
            job with { WorkerSha256 = new string('g', 64) }, job with { InstallerResumePending = true, InstallerPid = 5, InstallerStartedUtc = DateTimeOffset.UtcNow },
            job with { InstallerResumePending = true, InstallerPrimaryThreadId = 6, InstallerStartedUtc = DateTimeOffset.UtcNow },
            job with { PreviousUi = [new("Viewer", 0)] }, job with { PreviousUi = [new("Other", 1)] },
        })
            Assert.Throws<InvalidDataException>(() => UpdateCoordinator.ValidateJob(bad));
    }
}
