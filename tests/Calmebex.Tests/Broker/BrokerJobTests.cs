/*
 * Runs the broker's enable, disable and extend steps against a TempMachine's temporary layout.
 * Enable with the shipped list must start the commitment wait and leave a result file that reads
 * back the same. Disable must stay refused while the wait runs, even when the lock file is deleted
 * or corrupt. Extend adds a day at a time up to a cap, and BrokerCommand.Parse accepts only three
 * argument forms.
 */
using System.Text.Json;
using Calmebex.Core;
using Calmebex.Protection;
using Calmebex.ProtectionBroker;

namespace Calmebex.Tests;

/// <summary>The broker's jobs composed as its Main composes them, on a temp layout.</summary>
public class BrokerJobTests
{
    /// <summary>
    /// The shipped data files as copied next to the test binaries.
    /// </summary>
    private static readonly string Data = Path.Combine(AppContext.BaseDirectory, "data");

    /// <summary>
    /// Writes the lock JSON directly, bypassing CommitmentGuard, so a test can set any enabled time
    /// or duration.
    /// </summary>
    private static void WriteLock(TempMachine m, CommitmentLock value) =>
        File.WriteAllBytes(m.Layout.LockFile, JsonSerializer.SerializeToUtf8Bytes(value));

    [Fact]
    public void Enable_applies_the_shipped_list_starts_the_wait_and_writes_the_result()
    {
        using var m = new TempMachine();
        var list = SignedBlocklist.ReadBest(m.Layout, Path.Combine(Data, "sites.txt"), Path.Combine(Data, "terms.txt"));
        // Tied to the shipped data: it must list bet365.com and have exactly 3 ignored terms, so
        // editing those files can break this test.
        Assert.Contains("bet365.com", list.Domains);
        Assert.Equal(3, list.IgnoredTerms);

        var report = m.Engine().Enable(list, TempMachine.UserSid);
        var wait = new CommitmentGuard(m.Layout).AfterEnable();
        // A step is added after Enable and before the result is written, so the round trip below
        // checks the report as saved, not only as Enable returned it.
        report.Steps.Add("espera");
        AtomicFile.Write(m.Layout.LastResultFile, new BrokerResult(BrokerExitCode.Success, DateTimeOffset.Now, report, null).Serialize());

        // Just after enabling, the wait left lies between 23.9 hours and CommitmentLock.Initial.
        Assert.InRange(wait.Remaining(ClockReading.Now()), TimeSpan.FromHours(23.9), CommitmentLock.Initial);
        Assert.Contains("\"Success\"", File.ReadAllText(m.Layout.LastResultFile));
        var read = BrokerResult.Read(m.Layout.LastResultFile)!;
        Assert.Equal(BrokerExitCode.Success, read.Code);
        Assert.Equal(report.Steps, read.Report!.Steps);
        Assert.Equal(list.Domains.Count, read.Report.DomainCount);
    }

    [Fact]
    public void Disable_waits_for_the_commitment_even_without_lock_json()
    {
        using var m = new TempMachine();
        var engine = m.Engine();
        var guard = new CommitmentGuard(m.Layout);
        engine.Enable(TempMachine.List(3), TempMachine.UserSid);
        guard.AfterEnable();
        // Right after enabling, disabling must still wait.
        Assert.True(guard.RemainingBeforeDisable() > TimeSpan.Zero);

        File.Delete(m.Layout.LockFile);
        // Deleting the lock file, or making it unreadable, leaves more than 23 hours to wait, so
        // the wait does not rest on that file alone.
        Assert.True(guard.RemainingBeforeDisable() > TimeSpan.FromHours(23));
        File.WriteAllText(m.Layout.LockFile, "{ ilegível");
        Assert.True(guard.RemainingBeforeDisable() > TimeSpan.FromHours(23));

        // A lock enabled 25 hours ago leaves nothing to wait, so the wait ends within 25 hours.
        WriteLock(m, CommitmentLock.FromEnabledAt(DateTimeOffset.Now.AddHours(-25)));
        Assert.Equal(TimeSpan.Zero, guard.RemainingBeforeDisable());
        engine.Disable(null);
        guard.AfterDisable();
        // After disabling, the lock file is removed and Current reads null.
        Assert.False(File.Exists(m.Layout.LockFile));
        Assert.Null(guard.Current);
    }

    [Fact]
    public void Extend_adds_a_day_and_never_passes_thirty_days()
    {
        using var m = new TempMachine();
        var guard = new CommitmentGuard(m.Layout);
        // With no lock, the first Extend leaves at most Initial. The second leaves between 47.9
        // and 48 hours, so each extension adds about a day.
        Assert.True(guard.Extend().Remaining(ClockReading.Now()) <= CommitmentLock.Initial);
        Assert.InRange(guard.Extend().Remaining(ClockReading.Now()), TimeSpan.FromHours(47.9), TimeSpan.FromHours(48));

        // Starting from 29.5 days, one more day would pass the cap. The result is clamped to
        // MaxRemaining, both in the returned lock and in the stored one.
        WriteLock(m, CommitmentLock.Start(ClockReading.Now()) with { Duration = TimeSpan.FromDays(29.5) });
        Assert.Equal(CommitmentLock.MaxRemaining, guard.Extend().Duration);
        Assert.Equal(CommitmentLock.MaxRemaining, guard.Current!.Duration);
    }

    [Fact]
    public void Only_the_three_command_forms_parse()
    {
        // Accepted forms: a verb, then optionally --user-sid with one value; enable without a SID
        // is rejected, while disable accepts none.
        Assert.Equal(new BrokerCommand(BrokerAction.Enable, TempMachine.UserSid), BrokerCommand.Parse(["enable", "--user-sid", TempMachine.UserSid]));
        Assert.Equal(new BrokerCommand(BrokerAction.Disable, null), BrokerCommand.Parse(["disable"]));
        Assert.Equal(new BrokerCommand(BrokerAction.Extend, "x"), BrokerCommand.Parse(["extend", "--user-sid", "x"]));

        Assert.Null(BrokerCommand.Parse([]));
        Assert.Null(BrokerCommand.Parse(["remove"]));
        Assert.Null(BrokerCommand.Parse(["enable"]));
        Assert.Null(BrokerCommand.Parse(["disable", "--user-sid"]));
        Assert.Null(BrokerCommand.Parse(["disable", "--sid", "x"]));
        // Unknown verbs, a flag without its value, a different flag name and extra trailing
        // arguments all give null.
        Assert.Null(BrokerCommand.Parse(["extend", "--user-sid", "x", "more"]));
    }
}
