namespace Calmebex.Core;

/// <summary>
/// Meta atual da jornada: os dias em curso, o recorde anterior e o próximo alvo.
/// </summary>
public sealed record GoalView(
    long CurrentDays,
    long PreviousRecordDays,
    long TargetDays,
    bool RecordBroken)
{
    public static GoalView From(JourneyView journey)
    {
        ArgumentNullException.ThrowIfNull(journey);
        // An inactive journey counts as zero days, even when CompletedDays holds a value.
        var current = journey.Active ? journey.CompletedDays : 0L;
        // Partial days are truncated, so 2.9 days counts as a 2-day record.
        var record = (long)journey.Record.LongestSession.TotalDays;
        var broken = record > 0 && current > record;
        // With no record, or one already beaten, the next milestone is the target. Otherwise it is
        // one day past the record, e.g. record 7 gives target 8.
        var target = record <= 0 || broken
            ? journey.NextMilestone ?? current + 1
            : record + 1;
        // The target is at least 1, so Progress never divides by zero.
        return new GoalView(current, record, Math.Max(target, 1L), broken);
    }

    public double Progress =>
        TargetDays > 0 ? Math.Clamp((double)CurrentDays / TargetDays, 0d, 1d) : 0d;
}
