using Calmebex.Core;

namespace Calmebex.Desktop.ViewModels;

/// <summary>One milestone row across the states "later", "in this period" and "reached".</summary>
public sealed record MilestoneRow(string Label, string State, bool Reached);

/// <summary>
/// "Meu progresso" page: an honest account of continuous protection. Everything shown traces back
/// to an observation recorded on this machine; the blocked count is not a placeholder, it is simply
/// not there, because Windows never keeps that information.
/// </summary>
public sealed class ProgressViewModel : PageViewModel
{
    public ProgressViewModel(MainViewModel main) : base(main)
    {
    }

    private JourneyView Journey => Main.Journey;

    /// <summary>
    /// When the journey is inactive, Partial at the level still reads as incomplete rather than
    /// as no protection, so the two cases get distinct wording.
    /// </summary>
    public string NowLabel => !Journey.Active ? (Main.Level == ProtectionLevel.Partial ? "Proteção incompleta agora" : "Proteção não está ativa agora") : "Proteção ativa agora";

    /// <summary>
    /// Zero completed days gets its own headline, so the first day never reads as "0 dias"; exactly
    /// one day takes the singular "completo".
    /// </summary>
    public string Headline => Journey.Active
        ? (Journey.CompletedDays == 0 ? "Primeiro dia de proteção em andamento" : Days(Journey.CompletedDays) + " " + (Journey.CompletedDays == 1 ? "completo" : "completos") + " de proteção contínua")
        : "Seu caminho pode recomeçar hoje";

    /// <summary>
    /// Shown only during an active first day, explaining why no milestone is reached yet.
    /// </summary>
    public string? FirstDayNote => Journey.Active && Journey.CompletedDays == 0
        ? "O primeiro marco é alcançado após 24 horas de proteção ativa."
        : null;

    public string Longest => "Maior período registrado: " + Days(Journey.LongestDays) + " " + (Journey.LongestDays == 1 ? "completo" : "completos");

    /// <summary>
    /// Stored as an instant and shown as a local date; absent until protection has been observed
    /// once.
    /// </summary>
    public string? FirstProtection => Main.Data.Journey.FirstProtectionAt is { } at
        ? $"Primeira proteção observada: {at.ToLocalTime():dd/MM/yyyy}"
        : null;

    public bool ActivationDone => Main.Effective == EffectiveState.Confirmed;

    /// <summary>
    /// Self-reported and reversible; the setter goes through Main so the change is persisted there.
    /// </summary>
    public bool SelfExclusionConfirmed
    {
        get => Main.Data.Journey.SelfExclusionConfirmed;
        set => Main.SetSelfExclusionConfirmed(value);
    }

    public bool SupportContacted
    {
        get => Main.Data.Journey.SupportContacted;
        set => Main.SetSupportContacted(value);
    }

    /// <summary>
    /// Rebuilt on every read from JourneyView.Milestones, so each row reflects the current status
    /// without caching.
    /// </summary>
    public IReadOnlyList<MilestoneRow> Milestones =>
        JourneyView.Milestones.Select(day =>
        {
            var state = Journey.MilestoneStatus(day);
            var label = Days(day);
            string text = state switch
            {
                MilestoneState.ReachedNow => "Neste período",
                MilestoneState.ReachedBefore => "Já alcançado",
                _ => "Por vir",
            };
            // A milestone reached in the current stretch counts as reached for this flag, so only
            // milestones still ahead stay unmarked.
            return new MilestoneRow(label, text, state != MilestoneState.Ahead);
        }).ToList();

    public string Disclosure =>
        "O tempo de proteção é contado enquanto o Recomeço observa todas as camadas aplicadas: ele confere ao abrir e sempre que você pede. Se a proteção for removida por fora com o aplicativo fechado, o período termina na última conferência. O Recomeço não conta sites bloqueados: o Windows não registra esse dado e nenhum número é estimado. As ações marcadas por você são autorrelatadas e podem ser desmarcadas. Tudo fica só neste computador.";
}
