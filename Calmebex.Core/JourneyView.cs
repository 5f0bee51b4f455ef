namespace Calmebex.Core;

/// <summary>What the journey screen should read, computed from the record and the clock.</summary>
public sealed class JourneyView
{
    /// <summary>Fixed milestones, short because relapse is part of the process.</summary>
    public static readonly IReadOnlyList<int> Milestones = [1, 3, 7, 14, 30, 60, 90];

    /// <summary>
    /// Level is taken as given. The view never re-evaluates protection, so a stale level shows a
    /// stale count.
    /// </summary>
    public JourneyView(JourneyRecord record, ProtectionLevel level, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(record);
        Record = record;
        Level = level;
        Now = now;
    }

    public JourneyRecord Record { get; }
    public ProtectionLevel Level { get; }
    public DateTimeOffset Now { get; }

    public bool Active => Level == ProtectionLevel.Active;

    /// <summary>Elapsed current stretch; zero when not counting.</summary>
    public TimeSpan CurrentSession =>
        Active && Record.SessionStartedAt is { } started && Now > started
            ? Now - started
            : TimeSpan.Zero;

    /// <summary>Completed whole days of the current stretch. This is what milestones compare.</summary>
    public long CompletedDays => (long)CurrentSession.TotalHours / 24;

    /// <summary>The longest stretch ever: the current one, or the stored record.</summary>
    public long LongestDays => Math.Max(CompletedDays, (long)Record.LongestSession.TotalDays);

    /// <summary>
    /// The next fixed milestone not yet reached, or <c>null</c> when all are behind.
    /// </summary>
    public int? NextMilestone => Milestones.Cast<int?>().FirstOrDefault(m => CompletedDays < m);

    /// <summary>
    /// Order matters here. Partial protection outranks every support step, and self-exclusion comes
    /// before seeking support. Unknown and Inactive both fall through to Activate.
    /// </summary>
    public NextStep NextStep =>
        Level switch
        {
            ProtectionLevel.Partial => Calmebex.Core.NextStep.ReviewProtection,
            ProtectionLevel.Active when !Record.SelfExclusionConfirmed => Calmebex.Core.NextStep.SelfExclude,
            ProtectionLevel.Active when !Record.SupportContacted => Calmebex.Core.NextStep.SeekSupport,
            ProtectionLevel.Active => Calmebex.Core.NextStep.FollowProgress,
            _ => Calmebex.Core.NextStep.Activate,
        };

    /// <summary>
    /// A milestone counts as reached now only while the stretch is active, but an earlier stretch
    /// can still mark it reached before. With 5 active days and a longest of 20, milestone 3 is
    /// ReachedNow, 14 is ReachedBefore and 30 is Ahead.
    /// </summary>
    public MilestoneState MilestoneStatus(int days) =>
        Active && CompletedDays >= days ? MilestoneState.ReachedNow
        : LongestDays >= days ? MilestoneState.ReachedBefore
        : MilestoneState.Ahead;
}
