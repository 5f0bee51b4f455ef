namespace Calmebex.Core;

/// <summary>
/// Registro local da jornada: a sessão atual, a última observação ativa e a sessão mais longa.
/// </summary>
public sealed record JourneyRecord
{
    public DateTimeOffset? SessionStartedAt { get; init; }
    public DateTimeOffset? LastObservedActiveAt { get; init; }
    /// <summary>
    /// Zero means no completed session is recorded yet; GoalView reads it as no record.
    /// </summary>
    public TimeSpan LongestSession { get; init; }

    /// <summary>Data da primeira proteção ativa registrada nesta instalação.</summary>
    public DateTimeOffset? FirstProtectionAt { get; init; }

    /// <summary>
    /// These flags default to false, so older files without them load as not done.
    /// </summary>
    public bool SelfExclusionConfirmed { get; init; }
    public bool SupportContacted { get; init; }
}
