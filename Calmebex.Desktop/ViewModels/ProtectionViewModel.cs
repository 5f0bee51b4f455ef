/*
 * Builds the protection page from Main. It covers status mirrored from the home page, rows from
 * the last measured verification, per-layer configuration rows from the snapshot, a
 * domain-coverage lookup, and the texts for the disable lock and its extension. Properties are
 * computed from Main on each read; only Feedback is held by this class. LayerRow carries a name, a
 * state text, a tone and an optional detail, and it is used for both the verification list and the
 * configuration list.
 */
using System.Globalization;
using System.Linq;
using Calmebex.Core;
using Calmebex.Desktop.Infrastructure;
using Calmebex.Protection;

namespace Calmebex.Desktop.ViewModels;

/// <summary>One truthful, exportable block of the VerificationResult.</summary>
public sealed record LayerRow(
    string Name, string State, Tone Tone, string? Detail = null);

public sealed class ProtectionViewModel : PageViewModel
{
    /// <summary>
    /// A fixed pt-BR culture for the N0 formats, so 1000 prints as "1.000" whatever the machine's
    /// culture is.
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    public ProtectionViewModel(MainViewModel main) : base(main)
    {
        // Created once and kept for the lifetime of this view model.
        Feedback = new FeedbackPanelViewModel();
    }

    public FeedbackPanelViewModel Feedback { get; }

    // ---- Status -------------------------------------------------------------

    public string StatusTitle => Main.Home.StatusTitle;
    /// <summary>
    /// Status members delegate to Main.Home, so this page and the home page show the same tone,
    /// title and check time for a given state.
    /// </summary>
    public Tone StatusTone => Main.Home.StatusTone;
    public string CheckedAt => Main.Home.CheckedAt;
    /// <summary>
    /// Only Active counts. Partial is not active here, which makes ShowEnable true for it.
    /// </summary>
    public bool IsActive => Main.Level is ProtectionLevel.Active;
    public bool ShowVerifyButton => Main.Home.ShowVerifyButton;

    // ---- Measured verification ---------------------------------------------

    // Never presented as the product working: only pages reached when tests ran.
    public IReadOnlyList<LayerRow> VerificationRows
    {
        get
        {
            var v = Main.CurrentVerification;
            // With no verification the list is empty, not a placeholder row.
            if (v is null) return Array.Empty<LayerRow>();

            var rows = new List<LayerRow>();
            foreach (var browser in v.Browsers)
            {
                var name = $"{Names.Of(browser.Browser)} {browser.Version}";
                // A browser that reported an error gets one attention row, and its checks and
                // control probe are skipped.
                if (browser.Error is { } error)
                {
                    rows.Add(new LayerRow(name, $"Não foi possível testar: {error}", Tone.Attention));
                    continue;
                }

                // Every check that is not PolicyDirect is labelled as the PAC list, so a new
                // layer kind would show under that name.
                var blockings = string.Join(" · ", browser.Checks.Select(c =>
                    (c.Layer is BlockLayer.PolicyDirect ? "bloqueio do navegador" : "lista completa (PAC)")
                    + ": " + Outcome(c.Outcome)));
                // Each check becomes "layer: outcome" joined with " · ", for example "bloqueio do
                // navegador: bloqueou · lista completa (PAC): NÃO bloqueou". The unlisted-site
                // control should come back NotBlocked; any other outcome, including no result,
                // reads as unexpected. The row's tone comes from browser.Confirmed, not from the
                // individual outcomes shown.
                rows.Add(new LayerRow(
                    name,
                    $"{blockings} · fora da lista: {(browser.UnlistedControl is ProbeOutcome.NotBlocked ? "liberado" : "inesperado")}",
                    browser.Confirmed ? Tone.Good : Tone.Attention));
            }

            // The system resolver row is added only when one was measured, and it is Good only
            // when its outcome is Blocked.
            if (v.SystemResolver is { } system)
                rows.Add(new LayerRow(
                    "Arquivo hosts (outros programas)",
                    $"{Outcome(system.Outcome)} ({system.Evidence})",
                    system.Outcome is ProbeOutcome.Blocked ? Tone.Good : Tone.Attention));

            // Each browser the test could not drive gets a neutral row asking for a manual check.
            foreach (var skipped in v.NotVerifiable)
                rows.Add(new LayerRow(Names.Of(skipped), "Não testado automaticamente. Confira abrindo um site da lista.", Tone.Neutral));

            return rows;
        }
    }

    /// <summary>
    /// There are three cases: the time of the last test, an untested Active setup, or no applied
    /// protection yet.
    /// </summary>
    public string VerificationSummary => Main.CurrentVerification is { } v
        ? $"Último teste: {v.At:dd/MM HH:mm}, em navegadores abertos pelo teste, com perfil temporário."
        : Main.Level is ProtectionLevel.Active
            ? "Esta configuração ainda não foi testada."
            : "O teste fica disponível depois que a proteção estiver aplicada.";

    /// <summary>
    /// Returns null when no browser predates activation, so the view can hide the line. Otherwise
    /// it gives "Name (aberto desde HH:mm)" joined with commas, while the home page joins the same
    /// list with " e ".
    /// </summary>
    public string? OpenedBeforeText => Main.OpenedBeforeActivation.Count == 0
        ? null
        : string.Join(", ", Main.OpenedBeforeActivation.Select(b =>
            $"{Names.Of(b.Browser)} (aberto desde {b.StartedAt:HH:mm})"));

    // ---- Coverage evidence (explanatory only) -------------------------------

    // Not a per-user gate: the native policy is machine-wide, so a per-user
    // list can never decide which sites a user's browsers *block*. This
    // answer always uses the current review.
    public string CoverageQuery
    {
        // Backed by Main.CoverageQuery rather than a field of this page.
        get => Main.CoverageQuery;
        set => Main.CoverageQuery = value;
    }

    /// <summary>
    /// Arms are tested top-down. A null result shows nothing, and an invalid entry is reported
    /// before the covered test, so it never reads as "not in the list". A covered host inside the
    /// native policy names all layers. A covered host outside it is attributed to PAC, plus hosts
    /// when CoveredByHosts is true.
    /// </summary>
    public string? CoverageText => Main.CoverageResult switch
    {
        null => null,
        { Valid: false } => "Digite um endereço, como exemplo.com.",
        { Covered: false } coverage =>
            $"{coverage.Host} não está na lista. O bloqueio é por domínio exato e seus subdomínios; palavras soltas no endereço não bloqueiam.",
        var coverage when coverage.InNativePolicy =>
            $"{coverage.Host} está coberto ({coverage.MatchedDomain}, posição {coverage.Position}). " +
            $"Bloqueio do próprio navegador e lista completa (PAC){(coverage.CoveredByHosts ? ", além do arquivo hosts" : "")}.",
        var coverage =>
            $"{coverage.Host} está coberto ({coverage.MatchedDomain}, posição {coverage.Position}), pela lista completa (PAC)" +
            $"{(coverage.CoveredByHosts ? " e pelo arquivo hosts" : "")}. Fica fora do bloqueio nativo, que aceita só " +
            "1.000 domínios."
    };

    /// <summary>
    /// Good only for a covered result. A null or invalid result also gets Attention.
    /// </summary>
    public Tone CoverageTone => Main.CoverageResult is { Covered: true } ? Tone.Good : Tone.Attention;

    /// <summary>
    /// Any outcome other than Blocked or NotBlocked maps to the no-result text.
    /// </summary>
    private static string Outcome(ProbeOutcome outcome) => outcome switch
    {
        ProbeOutcome.Blocked => "bloqueou",
        ProbeOutcome.NotBlocked => "NÃO bloqueou",
        _ => "sem resultado",
    };

    // ---- Commitment ----------------------------------------------------------

    public bool CanDisable => Main.Level is ProtectionLevel.Partial or ProtectionLevel.Active;

    /// <summary>
    /// While locked, the label appends the remaining time from Main.LockRemaining.
    /// </summary>
    public string DisableLabel => Main.IsLocked
        ? "Desativar · faltam " + DurationText.Of(Main.LockRemaining)
        : "Desativar a proteção";

    /// <summary>
    /// Shown when protection is Active or while a lock is still running, even if the level is no
    /// longer Active.
    /// </summary>
    public bool ShowCommitment => Main.Level is ProtectionLevel.Active || Main.IsLocked;

    public string CommitmentTitle => Main.IsLocked
        ? "Faltam " + DurationText.Of(Main.LockRemaining) + " para poder desativar"
        : "A espera terminou";

    /// <summary>
    /// The dated text needs both a Lock and IsLocked. A present but expired lock, or no lock at
    /// all, gets the renewal text. LockedUntil is converted to local time for both the date and the
    /// hour.
    /// </summary>
    public string CommitmentBody => Main.Lock is { } lock_ && Main.IsLocked
        ? $"A desativação fica liberada em {lock_.LockedUntil.ToLocalTime():dd/MM} às {lock_.LockedUntil.ToLocalTime():HH:mm}. " +
          "Até lá, o botão Desativar mostra quanto falta e nada é alterado. " +
          "Quem garante a espera é o componente de proteção do Windows, não esta tela."
        : "Depois de ativar, a desativação só é aceita após 24 horas. Esse prazo já passou, mas você pode renovar o compromisso com mais 24 horas.";

    public string ExtendLabel => "Aumentar para " + DurationText.Hours(Main.ExtendedCommitment);

    /// <summary>
    /// When extension is not allowed, MaxRemaining.TotalDays is printed with no decimals, so a
    /// 7-day limit reads "7".
    /// </summary>
    public string ExtendNote => Main.CanExtend
        ? "Soma mais 24 horas à espera. Pede a autorização do Windows (UAC) e não dá para diminuir depois."
        : $"A espera já está perto do limite de {CommitmentLock.MaxRemaining.TotalDays:0} dias.";

    // ---- Mensagem ------------------------------------------------------------

    public string Message => "“" + Main.CurrentMessage + "”";
    public string Signature => "— " + Motivation.Signature;

    // ---- Ativar / reaplicar -------------------------------------------------

    public string EnableLabel => Main.Level is ProtectionLevel.Partial
        || Main.Effective is EffectiveState.NotBlocking
        ? "Reaplicar a proteção"
        : "Ativar a proteção";

    /// <summary>
    /// The enable button shows when not Active, or when Active but the last test was NotBlocking.
    /// In both Partial and NotBlocking, EnableLabel turns it into a reapply.
    /// </summary>
    public bool ShowEnable => !IsActive || Main.Effective is EffectiveState.NotBlocking;

    // ---- Camadas e listas (linguagem funcional) -----------------------------

    public string ListSummary => Main.Snapshot is { } snapshot && snapshot.ListDomainCount > 0
        ? $"{snapshot.ListDomainCount.ToString("N0", PtBr)} domínios na lista. " +
          $"O arquivo hosts e o proxy automático (PAC) usam a lista inteira; o PAC também cobre os subdomínios. " +
          $"O bloqueio nativo dos navegadores aceita no máximo {ProtectionSnapshot.BrowserPolicyLimit.ToString("N0", PtBr)} entradas: " +
          $"entram os {snapshot.NativeBlocklistCapacity.ToString("N0", PtBr)} primeiros, com os autorizados pelo governo (SPA/MF) na frente."
        : "A lista de domínios não foi encontrada ao lado do aplicativo.";

    public IReadOnlyList<LayerRow> Layers
    {
        get
        {
            var snapshot = Main.Snapshot;
            // No snapshot, or a snapshot with a read error, gives an empty list.
            if (snapshot is null || snapshot.ReadError is not null) return Array.Empty<LayerRow>();

            // The hosts and Windows proxy rows always come first, followed by one row per browser
            // in snapshot order.
            var rows = new List<LayerRow>
            {
                new("Arquivo hosts", snapshot.HostsEntries > 0
                        ? $"{snapshot.HostsEntries.ToString("N0", PtBr)} linhas do projeto"
                        : "Sem entradas do projeto",
                    snapshot.HostsEntries > 0 ? Tone.Good : Tone.Neutral),
                new("Proxy automático do Windows",
                    snapshot.WinInetPacApplied ? "Aplicado ao seu usuário" : "Não aplicado",
                    snapshot.WinInetPacApplied ? Tone.Good : Tone.Neutral)
            };

            foreach (var layer in snapshot.Browsers)
            {
                // The DNS-over-HTTPS part is always present. The PAC part is added for every
                // browser but the one excluded below.
                var parts = new List<string> { layer.DohDisabled ? "DNS seguro desligado" : "DNS seguro sem ajuste" };
                // Brave never gets a PAC: its component breaks Google
                // scripts, uninstalled PACs get cached, and Brave issue 33674
                // (fetch/XHR/WebSocket) makes a PAC unable to block what it
                // claims. Native policy is the only per-browser blocking there
                // is, so the row says that instead of "sem PAC".
                if (layer.Browser != Core.Browser.Brave)
                    parts.Add(layer.PacApplied ? "lista completa via PAC" : "sem PAC");
                // The native blocklist count uses pt-BR grouping, or "sem bloqueio nativo" when it
                // is zero.
                parts.Add(layer.NativeBlocklistEntries > 0
                    ? $"{layer.NativeBlocklistEntries.ToString("N0", PtBr)} no bloqueio nativo"
                    : "sem bloqueio nativo");

                // Complete needs DoH off, native entries and PAC, except that PAC is not required
                // for the browser that never gets one. For example, DoH off with 1,000 native
                // entries but no PAC on another browser is not complete.
                var complete = layer.DohDisabled
                    && layer.NativeBlocklistEntries > 0
                    && (layer.Browser == Core.Browser.Brave || layer.PacApplied);
                // Any single applied setting lifts the tone from Neutral to Attention. Nothing
                // applied at all stays Neutral.
                var any = layer.DohDisabled || layer.PacApplied || layer.NativeBlocklistEntries > 0;
                // The detail line appears only when the browser has no policy key on the machine.
                rows.Add(new LayerRow(
                    Names.Of(layer.Browser),
                    string.Join(" · ", parts),
                    complete ? Tone.Good : any ? Tone.Attention : Tone.Neutral,
                    layer.PolicyKeyPresent ? null : "Nenhuma política deste navegador no computador."));
            }

            return rows;
        }
    }

    /// <summary>
    /// Missing layers are listed only in the Partial level; other levels show none.
    /// </summary>
    public IReadOnlyList<string> MissingLayers =>
        Main.Level is ProtectionLevel.Partial ? Main.Assessment.MissingLayers : Array.Empty<string>();

    // Trust is a visible zero, never "despite being in the file".
    public string? IgnoredTermsNote => Main.Snapshot is { IgnoredTerms: > 0 } s
        ? $"terms.txt tem {s.IgnoredTerms} termo(s), ignorados: o bloqueio por termo está desativado porque bloqueava sites legítimos."
        : null;
}
