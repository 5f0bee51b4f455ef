namespace Calmebex.Core;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>Resultado de um probe sobre em UMA camada, contra UM domínio conhecidamente bloqueado.</summary>
public sealed record LayerCheck(BlockLayer Layer, string ProbeHost, ProbeOutcome Outcome, string Evidence);

/// <summary>
/// A browser with an Error counts as neither Confirmed nor Failed. When some checks are blocked and
/// none is NotBlocked, or the control misbehaves, both are false and it stays undecided.
/// </summary>
public sealed record BrowserVerification(
    Browser Browser,
    string Version,
    IReadOnlyList<LayerCheck> Checks,
    /// <summary>Controle negativo: um host NÃO coberto deve se comportar igual ao baseline.
    /// Sem isso, um relé que bloqueie tudo passaria como "sucesso".</summary>
    ProbeOutcome UnlistedControl,
    string? Error = null)
{
    /// <summary>O navegador FICA com a proteção. Só é declarado após as duas condições.</summary>
    public bool Confirmed => Error is null
        && Checks.Count > 0
        && Checks.All(c => c.Outcome == ProbeOutcome.Blocked)
        && UnlistedControl == ProbeOutcome.NotBlocked;

    /// <summary>O navegador NÃO fica com a proteção.</summary>
    public bool Failed => Error is null && Checks.Any(c => c.Outcome == ProbeOutcome.NotBlocked);
}

/// <summary>
/// The fingerprint ties this proof to one configuration. EffectiveProtection ignores the whole
/// result once the current fingerprint differs.
/// </summary>
public sealed record VerificationResult(
    DateTimeOffset At,
    string ConfigFingerprint,
    IReadOnlyList<BrowserVerification> Browsers,
    LayerCheck? SystemResolver,
    /// <summary>Browsers instalados que o app sabe configurar, mas cujo probe nunca tentou (não detectados,
    /// ou instalados depois do último Aplicar). Sem probe não há prova: ficam fora de Browsers — nunca
    /// contados "a favor" do resultado da suíte.</summary>
    IReadOnlyList<Browser> NotVerifiable)
{
    /// <summary>No proof yet: no browsers, no resolver check, nothing unverifiable.</summary>
    public static VerificationResult NotConfigured { get; } = new(DateTimeOffset.MinValue, string.Empty, [], null, []);

    public IEnumerable<Browser> ConfirmedBrowsers => Browsers.Where(b => b.Confirmed).Select(b => b.Browser);

    public IEnumerable<Browser> FailedBrowsers => Browsers.Where(b => b.Failed).Select(b => b.Browser);
}

/// <summary>
/// Quão protegido o sistema está AGORA, combinando a avaliação declarativa com a última prova e a
/// fingerprint da config. A prova só vale se a configuração que ela testou ainda é a mesma.
/// </summary>
public static class EffectiveProtection
{
    /// <summary>
    /// Declarative levels other than Unknown, Inactive and Partial fall through to the proof
    /// checks. The proof can only refine a fully applied state; it never raises a partial one.
    /// </summary>
    public static EffectiveState Evaluate(ProtectionAssessment assessment, VerificationResult? last, string currentFingerprint)
    {
        ArgumentNullException.ThrowIfNull(assessment);

        switch (assessment.Level)
        {
            case ProtectionLevel.Unknown: return EffectiveState.Unknown;
            case ProtectionLevel.Inactive: return EffectiveState.NotApplied;
            case ProtectionLevel.Partial: return EffectiveState.Incomplete;
        }

        // A missing proof and a stale proof are treated the same. A config changed after testing
        // is reported as unverified, never as confirmed.
        if (last is null || last.ConfigFingerprint != currentFingerprint)
            return EffectiveState.AppliedUnverified;

        // Any single failing browser, or a system resolver that lets a listed host through,
        // outweighs every confirmed browser.
        if (last.FailedBrowsers.Any() || last.SystemResolver?.Outcome == ProbeOutcome.NotBlocked)
            return EffectiveState.NotBlocking;

        // Without failures, at least one confirmed browser is still required. An empty Browsers
        // list, or one holding only errored browsers, stays unverified.
        return last.ConfirmedBrowsers.Any() ? EffectiveState.Confirmed : EffectiveState.AppliedUnverified;
    }

    /// <summary>
    /// Fingerprint do estado que uma prova testa. Mexer em QUALQUER parte desse estado após a prova
    /// invalida a "Proteção confirmada" — não mantém verificado um estado que a prova nunca testou.
    /// </summary>
    public static string Fingerprint(ProtectionSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        var s = new System.Text.StringBuilder();
        // A null EnabledAt leaves "e" with nothing after it, so it hashes differently from any
        // real timestamp.
        s.Append(CultureInfo.InvariantCulture, $"h{snapshot.HostsEntries};w{snapshot.WinInetPacApplied};l{snapshot.ListDomainCount};e{snapshot.EnabledAt?.ToUnixTimeSeconds()}");
        // Browsers are sorted so the same settings give the same fingerprint whatever order the
        // snapshot lists them in.
        foreach (var b in snapshot.Browsers.OrderBy(b => b.Browser))
            s.Append(CultureInfo.InvariantCulture, $";{b.Browser}:{b.DohDisabled}:{b.PacApplied}:{b.NativeBlocklistEntries}");

        var bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(s.ToString()));
        // Keeps the first 16 hex characters of the 64-character SHA-256 digest, which is 64 bits.
        // That is enough to spot a changed config.
        return Convert.ToHexString(bytes)[..16];
    }
}
