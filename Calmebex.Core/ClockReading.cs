namespace Calmebex.Core;

/// <summary>
/// Leitura de tempo em dois relógios: o de parede e o tempo desde a inicialização da máquina.
/// </summary>
public readonly record struct ClockReading(DateTimeOffset Wall, TimeSpan Uptime)
{
    /// <summary>
    /// TickCount64 counts milliseconds since boot and ignores changes to the wall clock, which is
    /// why it serves as the second clock.
    /// </summary>
    public static ClockReading Now() =>
        new(DateTimeOffset.Now, TimeSpan.FromMilliseconds(Environment.TickCount64));
}
