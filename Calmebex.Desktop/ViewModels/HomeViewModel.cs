/*
 * Turns the main view model's protection state into the home page's greeting, status tone, title
 * and body, the confirmed-protection period and one next-step card. Every property reads Main when
 * it is asked and nothing is stored here, so each value reflects Main's state at the moment the
 * view reads it. NextStepCommand acts on the same Main.NextStep that picks the card's title, body
 * and label. It runs a verification, an enable request through the broker, or a navigation, and it
 * is blocked while Main.IsBusy.
 */
using System.Linq;
using Calmebex.Core;
using Calmebex.Desktop.Infrastructure;
using Calmebex.Protection;

namespace Calmebex.Desktop.ViewModels;

public sealed class HomeViewModel : PageViewModel
{
    public HomeViewModel(MainViewModel main) : base(main)
    {
        // The can-execute check is a lambda, so Main.IsBusy is read again on each query instead of
        // being fixed at construction.
        NextStepCommand = new AsyncCommand(RunNextStepAsync, () => !Main.IsBusy);
    }

    public AsyncCommand NextStepCommand { get; }

    /// <summary>
    /// A null or empty name falls back to the generic welcome. A name made only of spaces is not
    /// caught by this test and is shown as the name.
    /// </summary>
    public string Greeting => string.IsNullOrEmpty(Main.DisplayName)
        ? "Que bom ter você aqui."
        : $"Olá, {Main.DisplayName}.";

    /// <summary>
    /// Uses the same empty-name test as Greeting, so the greeting and the action label always
    /// switch together.
    /// </summary>
    public string NameAction => string.IsNullOrEmpty(Main.DisplayName)
        ? "Como prefere ser chamado?"
        : "Alterar meu nome";

    /// <summary>
    /// Only Confirmed reads as good; every state that needs action shares Attention, and NotApplied
    /// or unreadable states stay neutral.
    /// </summary>
    public Tone StatusTone => Main.Effective switch
    {
        EffectiveState.Confirmed => Tone.Good,
        EffectiveState.Incomplete or EffectiveState.AppliedUnverified or EffectiveState.NotBlocking => Tone.Attention,
        _ => Tone.Neutral,
    };

    /// <summary>
    /// NotApplied gets an inviting title. Any state not listed, including one Main could not read,
    /// gets the could-not-check title.
    /// </summary>
    public string StatusTitle => Main.Effective switch
    {
        EffectiveState.Confirmed => "Proteção ativa",
        EffectiveState.AppliedUnverified => "Proteção aplicada, falta confirmar",
        EffectiveState.NotBlocking => "A proteção não está bloqueando",
        EffectiveState.Incomplete => "A proteção precisa de atenção",
        EffectiveState.NotApplied => "Uma barreira a seu favor",
        _ => "Não foi possível conferir a proteção",
    };

    /// <summary>
    /// The Incomplete text counts Main.Assessment.MissingLayers, so two missing layers show "(2)".
    /// The fallback arm shows the snapshot's ReadError, or a retry line when there is no snapshot
    /// or no error.
    /// </summary>
    public string StatusBody => Main.Effective switch
    {
        EffectiveState.Confirmed => ConfirmedBody(),
        EffectiveState.AppliedUnverified =>
            "As configurações estão no lugar, mas ainda não foi testado se os navegadores estão bloqueando. "
            + "Teste agora: leva até um minuto e nenhum site de apostas é acessado.",
        EffectiveState.NotBlocking =>
            "O último teste encontrou navegador ou camada que não bloqueou. Veja os detalhes na tela Proteção e reaplique.",
        EffectiveState.Incomplete =>
            $"Algumas camadas estão ausentes ou desatualizadas ({Main.Assessment.MissingLayers.Count}). "
            + "Veja os detalhes na tela Proteção.",
        EffectiveState.NotApplied =>
            "Ative a proteção local para dificultar o acesso a sites de apostas neste computador.",
        _ => Main.Snapshot?.ReadError ?? "Tente conferir de novo.",
    };

    private string ConfirmedBody()
    {
        // The null-forgiving operator assumes a verification exists whenever Effective is
        // Confirmed. That is the only arm that calls this method.
        var v = Main.CurrentVerification!;
        // Browser names are joined with " e ", so three browsers read "A e B e C". The domain
        // count uses pt-BR N0, so 12345 prints as "12.345". With no snapshot the null-conditional
        // chain gives null and the number is left blank.
        var body =
            $"Bloqueio confirmado em {string.Join(" e ", v.ConfirmedBrowsers.Select(Names.Of))} às {v.At:HH:mm}, "
            + $"para os {Main.Snapshot?.ListDomainCount.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"))} domínios da lista.";
        // The optional sentences are appended only when their lists are non-empty, so a clean
        // result ends after the domain count.
        if (v.NotVerifiable.Count > 0)
            body += $" {string.Join(" e ", v.NotVerifiable.Select(Names.Of))}: não testado automaticamente.";
        if (Main.OpenedBeforeActivation.Count > 0)
            body += $" {string.Join(" e ", Main.OpenedBeforeActivation.Select(b => Names.Of(b.Browser)))} está aberto desde antes da ativação: feche por completo e abra de novo.";
        return body;
    }

    /// <summary>
    /// The test button is shown before any test, after a failed test, and after a confirmed one, so
    /// a result can be re-checked.
    /// </summary>
    public bool ShowVerifyButton =>
        Main.Effective is EffectiveState.AppliedUnverified or EffectiveState.NotBlocking or EffectiveState.Confirmed;

    /// <summary>
    /// Shows the snapshot's read time, or an in-progress text while Main has no snapshot yet.
    /// </summary>
    public string CheckedAt => Main.Snapshot is { } s ? $"Conferido às {s.ReadAt:HH:mm}" : "Conferindo…";

    // Period of complete protection, not of installation.
    public string? PeriodText
    {
        get
        {
            var journey = Main.Journey;
            // The period appears only while the journey is active and the state is Confirmed. Any
            // other state hides it instead of showing a stale count.
            if (!journey.Active || Main.Effective != EffectiveState.Confirmed) return null;
            // 0 completed days gives the first-day text. 1 uses the singular "completo", and 5
            // uses "completos" after Days(5).
            return journey.CompletedDays is 0
                ? "Primeiro dia de proteção em andamento"
                : $"{Days(journey.CompletedDays)} {(journey.CompletedDays == 1 ? "completo" : "completos")} de proteção contínua";
        }
    }

    // The single primary action for the next situation. It
    // reflects the same NextStep the dashboard banner uses, so the button and
    // the banner can never tell two different stories.
    public string NextStepTitle => Main.NextStep switch
    {
        NextStep.Activate => "Comece por este computador.",
        NextStep.ReviewProtection => "Complete a sua proteção.",
        NextStep.VerifyBlocking => "Confirme que o bloqueio funciona.",
        NextStep.SelfExclude => "Amplie sua proteção.",
        NextStep.SeekSupport => "Encontre alguém para conversar.",
        _ => "Observe o caminho percorrido.",
    };

    public string NextStepBody => Main.NextStep switch
    {
        NextStep.VerifyBlocking =>
            "O Recomeço abre o Chrome e o Edge escondidos, com um perfil temporário, e tenta endereços de teste da lista. "
            + "Seus navegadores abertos não são tocados.",
        NextStep.Activate =>
            "Um clique inicia a ativação. O Windows vai pedir sua autorização (UAC), porque o bloqueio altera configurações do sistema.",
        NextStep.ReviewProtection =>
            "Algumas camadas estão ausentes ou usam uma lista antiga. Reaplicar a proteção completa e atualiza as camadas, sem apagar configurações de outros programas.",
        NextStep.SelfExclude =>
            "Conheça a autoexclusão oficial. Ela complementa o bloqueio local e depende de uma solicitação sua no gov.br.",
        NextStep.SeekSupport =>
            "Você pode encontrar escuta e grupos de apoio. Decida com quem quer falar.",
        _ => "Veja o tempo de proteção observado e os marcos alcançados, sem cobrança.",
    };

    /// <summary>
    /// This switch has only guards, and the busy guard is checked first. While Main.IsBusy the
    /// label is the waiting text for every step, which matches the command being blocked.
    /// </summary>
    public string NextStepAction => this switch
    {
        _ when Main.IsBusy => "Aguarde…",
        _ when Main.NextStep == NextStep.VerifyBlocking => "Testar o bloqueio agora",
        _ when Main.NextStep == NextStep.Activate => "Ativar minha proteção",
        _ when Main.NextStep == NextStep.ReviewProtection => "Reaplicar a proteção",
        _ when Main.NextStep == NextStep.SelfExclude => "Conhecer a autoexclusão",
        _ when Main.NextStep == NextStep.SeekSupport => "Encontrar apoio",
        _ => "Ver meu progresso",
    };

    /// <summary>
    /// Dispatches on Main.NextStep at the moment of execution, not at construction. Activate and
    /// ReviewProtection both send BrokerAction.Enable, so reapplying is the same request as
    /// enabling. Any step not listed opens Progress, which matches the default title and label.
    /// </summary>
    private async Task RunNextStepAsync()
    {
        switch (Main.NextStep)
        {
            case NextStep.VerifyBlocking:
                await Main.VerifyAsync();
                break;
            case NextStep.Activate:
            case NextStep.ReviewProtection:
                await Main.RunAsync(BrokerAction.Enable);
                break;
            case NextStep.SelfExclude:
                Main.Navigate(Page.SelfExclusion);
                break;
            case NextStep.SeekSupport:
                Main.Navigate(Page.Support);
                break;
            default:
                Main.Navigate(Page.Progress);
                break;
        }
    }
}
