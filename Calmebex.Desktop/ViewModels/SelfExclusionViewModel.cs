/*
 * Backs the self-exclusion page with a fixed four-step list and two service links. Its Confirmed
 * flag is read from Main.Data.Journey and written through Main.SetSelfExclusionConfirmed, so the
 * page keeps no state of its own.
 */
using Calmebex.Core;

namespace Calmebex.Desktop.ViewModels;

public sealed record StepItem(int Number, string Text);

public sealed class SelfExclusionViewModel : PageViewModel
{
    /// <summary>
    /// A static list shared by every instance. Steps returns this same instance.
    /// </summary>
    private static readonly IReadOnlyList<StepItem> AllSteps =
    [
        new(1, "Acesse o serviço oficial do gov.br"),
        new(2, "Entre com sua conta gov.br (nível prata ou ouro)"),
        new(3, "Solicite a autoexclusão"),
        new(4, "Revise e confirme a solicitação"),
    ];

    public SelfExclusionViewModel(MainViewModel main) : base(main)
    {
    }

    public IReadOnlyList<StepItem> Steps => AllSteps;
    public Uri ServiceUrl => Links.SelfExclusion;
    public Uri FaqUrl => Links.SelfExclusionFaq;

    /// <summary>
    /// The getter and setter go through different members of Main. The next read shows the new
    /// value only if SetSelfExclusionConfirmed updates the journey.
    /// </summary>
    public bool Confirmed
    {
        get => Main.Data.Journey.SelfExclusionConfirmed;
        set => Main.SetSelfExclusionConfirmed(value);
    }
}
