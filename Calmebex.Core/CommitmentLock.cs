namespace Calmebex.Core;

/// <summary>
/// Compromisso de autoproteção: uma contagem regressiva a partir de uma âncora.
///
/// O tempo passado é a menor das duas leituras, parede e <em>uptime</em>: adiantar o
/// relógio de parede não liberta antes da hora. Sem uptime comparável (âncora sem
/// uptime ou máquina reiniciada), vale o relógio de parede.
/// </summary>
public sealed record CommitmentLock(
    DateTimeOffset AnchorWall,
    TimeSpan? AnchorUptime,
    TimeSpan Duration,
    DateTimeOffset LockedSince)
{
    /// <summary>Um dia até desativar pela primeira vez: deliberação, não pânico.</summary>
    public static readonly TimeSpan Initial = TimeSpan.FromHours(24);

    /// <summary>Cada extensão compra mais vinte e quatro horas.</summary>
    public static readonly TimeSpan Step = TimeSpan.FromHours(24);

    /// <summary>Teto do tempo restante depois de uma extensão.</summary>
    public static readonly TimeSpan MaxRemaining = TimeSpan.FromDays(30);

    /// <summary>
    /// This follows the wall clock only; the effective end can be later if uptime shows less time
    /// passed.
    /// </summary>
    public DateTimeOffset LockedUntil => AnchorWall + Duration;

    /// <summary>Compromisso iniciado agora, com a duração inicial.</summary>
    public static CommitmentLock Start(ClockReading now) =>
        new(now.Wall, now.Uptime, Initial, now.Wall);

    /// <summary>
    /// Compromisso ancorado em <paramref name="enabledAt"/>, sem leitura de uptime: o tempo
    /// passado conta só pelo relógio de parede.
    /// </summary>
    public static CommitmentLock FromEnabledAt(DateTimeOffset enabledAt) =>
        new(enabledAt, null, Initial, enabledAt);

    /// <summary>Tempo passado do compromisso: a menor das duas leituras (ver a classe).</summary>
    public TimeSpan Elapsed(ClockReading now)
    {
        // Negative when the clock is set back; it is clamped to zero below, so it never adds time.
        var byWall = now.Wall - AnchorWall;
        // Uptime below the anchor means the machine restarted, so only the wall clock counts.
        // Example: wall moved 10 h forward, uptime grew 1 h, elapsed is 1 h.
        var elapsed = AnchorUptime is { } anchorUptime && now.Uptime >= anchorUptime
            ? Min(byWall, now.Uptime - anchorUptime)
            : byWall;
        return elapsed < TimeSpan.Zero ? TimeSpan.Zero : elapsed;
    }

    public TimeSpan Remaining(ClockReading now)
    {
        // Example: Duration 24 h, elapsed 20 h, leaves 4 h; elapsed 30 h gives zero, not minus 6
        // h.
        var remaining = Duration - Elapsed(now);
        return remaining < TimeSpan.Zero ? TimeSpan.Zero : remaining;
    }

    public bool IsLocked(ClockReading now) => Remaining(now) > TimeSpan.Zero;

    /// <summary>
    /// Se uma extensão completa de <see cref="Step"/> ainda cabe no teto
    /// <see cref="MaxRemaining"/>.
    /// </summary>
    public bool CanExtend(ClockReading now) => Remaining(now) + Step <= MaxRemaining;

    /// <summary>
    /// Soma <see cref="Step"/> ao tempo restante, limitado a <see cref="MaxRemaining"/>; um
    /// restante já acima do teto é mantido. <see cref="LockedSince"/> se mantém enquanto
    /// houver bloqueio.
    /// </summary>
    public CommitmentLock Extend(ClockReading now)
    {
        var remaining = Remaining(now);
        var duration = remaining + Step;
        // Example: 29 days 5 h left plus 24 h goes past 30 days, so the result is exactly 30 days;
        // 31 days left stays at 31, so an extension never shortens it.
        if (duration > MaxRemaining) duration = remaining > MaxRemaining ? remaining : MaxRemaining;
        // It re-anchors at now with the new duration, so earlier elapsed time is already inside
        // the remaining time. Once expired, LockedSince starts again at now.
        return new CommitmentLock(now.Wall, now.Uptime, duration,
            remaining > TimeSpan.Zero ? LockedSince : now.Wall);
    }

    /// <summary>
    /// Se restar menos que <see cref="Initial"/>, recomeça o compromisso agora com a duração
    /// inicial; senão, mantém este.
    /// </summary>
    public CommitmentLock Renew(ClockReading now) =>
        Remaining(now) < Initial
            ? new CommitmentLock(now.Wall, now.Uptime, Initial,
                IsLocked(now) ? LockedSince : now.Wall)
            : this;

    /// <summary>
    /// This is a local helper because TimeSpan has no Min method.
    /// </summary>
    private static TimeSpan Min(TimeSpan a, TimeSpan b) => a < b ? a : b;
}
