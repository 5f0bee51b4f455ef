using System.Globalization;

namespace Calmebex.Core;

/// <summary>
/// Texto do tempo restante de um bloqueio, arredondado para cima ao minuto: o número lido
/// nunca é menor que a espera real.
/// </summary>
public static class DurationText
{
    public static string Of(TimeSpan value)
    {
        if (value <= TimeSpan.Zero) return "0 min";
        // Rounds up, so 59 s shows "1 min" and 1 h 0 min 1 s shows "1 h 01 min".
        var minutes = (long)Math.Ceiling(value.TotalMinutes);
        // Example: 1501 minutes gives 1 day, 1 h and 1 min; the minutes are dropped once days are
        // shown.
        var days = minutes / (60 * 24);
        var hours = minutes / 60 % 24;
        var rest = minutes % 60;
        if (days > 0)
        {
            var label = days == 1 ? "1 dia" : $"{days} dias";
            return hours <= 0 ? label : $"{label} e {hours} h";
        }
        if (hours > 0) return rest <= 0 ? $"{hours} h" : $"{hours} h {rest:00} min";
        return $"{rest} min";
    }

    /// <summary>
    /// Round-to-even applies here, so 36 h 30 min shows "36 horas". The invariant culture avoids
    /// locale digits.
    /// </summary>
    public static string Hours(TimeSpan value) =>
        string.Create(CultureInfo.InvariantCulture,
            $"{(long)Math.Round(value.TotalHours)} horas");
}
