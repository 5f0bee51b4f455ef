namespace Calmebex.Core;

/// <summary>Pure rules for counting the current stretch from observed protection.</summary>
public static class JourneyTracker
{
    /// <summary>
    /// Folds one observation into the record. Unreadable observations change nothing, and
    /// ending is driven by observation rather than repair, so the counter cannot be spent by
    /// pressing a repair control.
    /// </summary>
    public static JourneyRecord Observe(JourneyRecord record, ProtectionLevel level, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(record);

        // Unknown returns the same record, so a failed read neither starts nor ends a stretch.
        // Every other non-active level ends it.
        return level switch
        {
            ProtectionLevel.Unknown => record,
            ProtectionLevel.Active => record with
            {
                SessionStartedAt = record.SessionStartedAt ?? now,
                FirstProtectionAt = record.FirstProtectionAt ?? now,
                LastObservedActiveAt = now,
            },
            _ => End(record, now),
        };
    }

    /// <summary>Ends the current stretch, folding its duration into the longest one.</summary>
    public static JourneyRecord End(JourneyRecord record, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(record);
        // With no stretch running, ending changes nothing, so repeated inactive observations are
        // harmless.
        if (record.SessionStartedAt is not { } started)
        {
            return record;
        }

        // The stretch is measured up to the last time protection was seen active, not up to when
        // its loss was noticed. A stored observation outside the start-to-now range is ignored and
        // now is used instead.
        var reference = record.LastObservedActiveAt is { } observed && observed >= started && observed <= now
            ? observed
            : now;
        var elapsed = reference - started;
        // LongestSession only grows; a shorter stretch leaves it unchanged.
        return record with
        {
            SessionStartedAt = null,
            LastObservedActiveAt = null,
            LongestSession = elapsed > record.LongestSession ? elapsed : record.LongestSession,
        };
    }
}
