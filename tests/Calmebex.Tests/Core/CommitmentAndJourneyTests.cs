/*
 * Drives CommitmentLock and the journey types through readings that pair a wall time with boot
 * uptime, both offset from one fixed origin. Because the two clocks can be moved separately, the
 * tests can make them disagree, jump backwards or show a restart. Calls return a new value, and
 * Assert.Same pins the cases where nothing changes and the same instance comes back.
 */
using Calmebex.Core;

namespace Calmebex.Tests;

public class CommitmentAndJourneyTests
{
    private static readonly DateTimeOffset T0 = new(2026, 12, 1, 10, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Uptime at the first reading. A later reading whose uptime is below it, such as 30 minutes,
    /// looks like a machine restart.
    /// </summary>
    private static readonly TimeSpan Boot = TimeSpan.FromHours(5);

    /// <summary>
    /// Both clocks are offset from the origin: At(30, 1) means the wall moved 30 hours while uptime
    /// moved only 1.
    /// </summary>
    private static ClockReading At(double wallHours, double uptimeHours) =>
        new(T0.AddHours(wallHours), Boot + TimeSpan.FromHours(uptimeHours));

    [Fact]
    public void Lock_counts_the_smaller_clock_and_falls_back_to_the_wall_after_a_restart()
    {
        // A lock started at 0/0 runs 24 hours. At(30, 1) the wall says 30 h and uptime says 1 h;
        // the smaller, 1 h, is counted, which leaves 23 h.
        var started = CommitmentLock.Start(At(0, 0));
        Assert.Equal(TimeSpan.FromHours(23), started.Remaining(At(30, 1)));
        // Uptime of 30 min is below Boot, so uptime cannot be compared and the wall decides: 25 h
        // elapsed ends the lock, while 20 h does not.
        Assert.False(started.IsLocked(new ClockReading(T0.AddHours(25), TimeSpan.FromMinutes(30))));
        Assert.True(started.IsLocked(new ClockReading(T0.AddHours(20), TimeSpan.FromMinutes(30))));
        // A wall clock set 5 h back counts as no time passed, so the full 24 h remain.
        Assert.Equal(TimeSpan.FromHours(24), started.Remaining(At(-5, 0)));
    }

    [Fact]
    public void Extend_adds_a_step_up_to_the_cap_and_renew_restarts_only_a_short_lock()
    {
        var started = CommitmentLock.Start(At(0, 0));
        // One Extend adds a 24-hour step: 24 + 24 = 48 h.
        Assert.Equal(TimeSpan.FromHours(48), started.Extend(At(0, 0)).Remaining(At(0, 0)));

        var nearCap = new CommitmentLock(T0, Boot, TimeSpan.FromDays(29.5), T0);
        // 29.5 days plus a step is clamped at MaxRemaining, and CanExtend then reports false.
        var capped = nearCap.Extend(At(0, 0));
        Assert.Equal(CommitmentLock.MaxRemaining, capped.Duration);
        Assert.False(capped.CanExtend(At(0, 0)));

        // At 20 h only 4 h are left. Renew restarts a 24 h count from now but keeps LockedSince at
        // the original start.
        var renewed = started.Renew(At(20, 20));
        Assert.Equal(TimeSpan.FromHours(24), renewed.Remaining(At(20, 20)));
        Assert.Equal(T0, renewed.LockedSince);
        // A long lock is not renewed, so the same instance comes back. Once 30 h have passed, the
        // 24 h lock is over and Renew starts a new one at that moment.
        Assert.Same(nearCap, nearCap.Renew(At(1, 1)));
        Assert.Equal(T0.AddHours(30), started.Renew(At(30, 30)).LockedSince);
    }

    [Fact]
    public void A_stretch_that_ends_becomes_the_record_measured_to_the_last_active_observation()
    {
        // The stretch opens at T0, and the Active reading at day 3 is the last active observation.
        var record = JourneyTracker.Observe(new JourneyRecord(), ProtectionLevel.Active, T0);
        record = JourneyTracker.Observe(record, ProtectionLevel.Active, T0.AddDays(3));
        // An Unknown reading changes nothing and returns the same record.
        Assert.Same(record, JourneyTracker.Observe(record, ProtectionLevel.Unknown, T0.AddDays(3.5)));

        // The stretch ends at day 4 but is measured only to day 3, the last Active reading, so the
        // record is 3 days.
        var ended = JourneyTracker.Observe(record, ProtectionLevel.Inactive, T0.AddDays(4));
        Assert.Null(ended.SessionStartedAt);
        Assert.Equal(TimeSpan.FromDays(3), ended.LongestSession);
        Assert.Equal(T0, ended.FirstProtectionAt);

        // A later 1-day stretch is shorter than the 3-day record, so the record stays.
        var shorter = JourneyTracker.End(ended with { SessionStartedAt = T0.AddDays(5) }, T0.AddDays(6));
        Assert.Equal(TimeSpan.FromDays(3), shorter.LongestSession);
    }

    [Fact]
    public void Milestones_and_goal_follow_the_current_stretch_and_the_record()
    {
        var now = T0.AddDays(30);
        // The current stretch is 5 days and the record is 20 days.
        var journey = new JourneyView(
            new JourneyRecord { SessionStartedAt = now.AddDays(-5), LongestSession = TimeSpan.FromDays(20) },
            ProtectionLevel.Active, now);
        // 3 days is passed by the current stretch. 14 days is passed only by the record. 30 days
        // is passed by neither.
        Assert.Equal(MilestoneState.ReachedNow, journey.MilestoneStatus(3));
        Assert.Equal(MilestoneState.ReachedBefore, journey.MilestoneStatus(14));
        Assert.Equal(MilestoneState.Ahead, journey.MilestoneStatus(30));
        // With the current 5 days below the record of 20, the goal is 21, one day past the record,
        // and the flag is false.
        Assert.Equal(new GoalView(5, 20, 21, false), GoalView.From(journey));

        var broken = GoalView.From(new JourneyView(
            new JourneyRecord { SessionStartedAt = now.AddDays(-10), LongestSession = TimeSpan.FromDays(7) },
            ProtectionLevel.Active, now));
        // A current 10 days beats the record of 7, so the flag turns true and the goal becomes 14.
        Assert.Equal(new GoalView(10, 7, 14, true), broken);

        // While Inactive, a stored start still yields 0 current days, a record of 0 and a goal of
        // 1.
        var inactive = GoalView.From(new JourneyView(new JourneyRecord { SessionStartedAt = now.AddDays(-10) }, ProtectionLevel.Inactive, now));
        Assert.Equal(new GoalView(0, 0, 1, false), inactive);
    }
}
