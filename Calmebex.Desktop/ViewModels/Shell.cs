/*
 * Turns protection broker results into on-screen feedback and drives the onboarding screens.
 * OperationFeedback.From picks a title and message from the result code and the action, and
 * collects the report lines as details. PageViewModel builds its goal texts from
 * MainViewModel.Goal and Journey. OnboardingViewModel moves through the fixed Slides list by
 * keeping one clamped index. Its commands hand control back to MainViewModel: the last slide
 * completes onboarding with the typed name, and going back from the first slide or pressing skip
 * ends onboarding without it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using Calmebex.Core;
using Calmebex.Desktop.Infrastructure;
using Calmebex.Desktop.Services;
using Calmebex.Protection;

namespace Calmebex.Desktop.ViewModels;

/// <summary>
/// A headline, a message and detail lines for one outcome. In From, an Enable or Extend success
/// gets its own texts, and any other action that succeeds gets the deactivation texts. For
/// PartialFailure, the advice to use "Desativar" is always added after the message. For Locked,
/// PartialFailure, Refused and unknown codes, the broker message replaces the default text when it
/// is present.
/// </summary>
public sealed record OperationFeedback(
    bool Positive,
    string Title,
    string Message,
    IReadOnlyList<string> Details)
{
    /// <summary>
    /// Interpreta cada código de retorno, inclusive as falhas.
    /// </summary>
    public static OperationFeedback From(BrokerAction action, ProtectionOperationResult result)
    {
        // Only result is checked, because action is an enum and the switch on it has a fallback
        // arm.
        ArgumentNullException.ThrowIfNull(result);

        // Details follow the report's order: steps first, then warnings prefixed with "Atenção: ",
        // then values that another program changed and were kept. With no report the list stays
        // empty, but it is still passed, never null.
        var steps = new List<string>();
        OperationReport? report = result.Report;
        if (report is not null)
        {
            steps.AddRange(report.Steps);
            steps.AddRange(report.Warnings.Select(w => "Atenção: " + w));
            steps.AddRange(report.KeptThirdPartyValues.Select(k => "Mantido, pois foi alterado por outro programa: " + k));
        }

        // Only Success counts as positive; every other code, including unknown ones, produces a
        // negative feedback.
        return result.Code switch
        {
            BrokerExitCode.Success => new OperationFeedback(
                true,
                action switch
                {
                    BrokerAction.Enable => "Configuração aplicada.",
                    BrokerAction.Extend => "Espera aumentada.",
                    _ => "Proteção desativada.",
                },
                action switch
                {
                    BrokerAction.Enable => "Agora o Recomeço testa o bloqueio. Nos navegadores que já estavam abertos, ele só vale depois de fechá-los por completo: no Chrome, menu ⋮ → Sair; no Edge, menu … → Fechar o Microsoft Edge. O Recomeço não fecha seus navegadores.",
                    BrokerAction.Extend => "Mais 24 horas de proteção garantida. Cada hora a mais é uma escolha sua a favor do seu recomeço.",
                    _ => "Reabra o navegador para a mudança valer. Configurações que já existiam antes foram devolvidas.",
                },
                steps),

            BrokerExitCode.Locked => new OperationFeedback(
                false,
                "A proteção continua ativa.",
                result.Message ?? "A espera antes de desativar ainda não terminou. Nada foi alterado.",
                steps),

            BrokerExitCode.ElevationCancelled => new OperationFeedback(
                false,
                "Nada foi alterado.",
                "A permissão do Windows foi cancelada. Você pode tentar de novo quando quiser.",
                steps),

            // aplicação parcial
            BrokerExitCode.PartialFailure => new OperationFeedback(
                false,
                "A operação parou no meio.",
                (result.Message ?? "Parte da proteção pode ter sido aplicada.")
                    + " Use “Desativar” para desfazer com segurança.",
                steps),

            BrokerExitCode.Refused => new OperationFeedback(
                false,
                "Nada foi alterado.",
                result.Message ?? "A operação foi recusada para não danificar configurações.",
                steps),

            BrokerExitCode.Busy => new OperationFeedback(
                false,
                "Aguarde.",
                "Outra operação de proteção já está em andamento.",
                steps),

            _ => new OperationFeedback(
                false,
                "Não foi possível concluir.",
                result.Message ?? $"Código {(int)result.Code}.",
                steps),
        };
    }
}

/// <summary>
/// Base de todas as telas, com a meta e o progresso lidos do <see cref="MainViewModel"/>.
/// </summary>
public abstract class PageViewModel : ObservableObject
{
    /// <summary>
    /// Stores main without checking it; every goal property below reads through it.
    /// </summary>
    protected PageViewModel(MainViewModel main) => Main = main;

    public MainViewModel Main { get; }

    /// <summary>
    /// Atualiza todas as propriedades da tela.
    /// </summary>
    public void Refresh() => RefreshAll();

    /// <summary>
    /// Only exactly 1 takes the singular form, so 0 gives "0 dias" and 2 gives "2 dias".
    /// </summary>
    protected static string Days(long value) => value == 1 ? "1 dia" : value + " dias";

    /// <summary>
    /// The arms are tried in order, so a broken record wins even when PreviousRecordDays is also
    /// positive. For example, PreviousRecordDays 10 with no broken record gives "Meta: superar seu
    /// recorde de 10 dias".
    /// </summary>
    public string GoalTitle => Main.Goal switch
    {
        { RecordBroken: true } record => "Novo recorde: " + Days(record.CurrentDays) + "!",
        { PreviousRecordDays: > 0 } record => "Meta: superar seu recorde de "
            + Days(record.PreviousRecordDays),
        _ => "Meta: chegar a " + Days(Main.Goal.TargetDays),
    };

    /// <summary>
    /// Remaining days are TargetDays minus CurrentDays. For example, current 3 and target 7 gives
    /// "Agora: 3 dias completos. Faltam 4 dias para 7 dias." The zero-day text is used only when
    /// the journey is also inactive.
    /// </summary>
    public string GoalBody => Main.Goal switch
    {
        { RecordBroken: true } record => $"Você passou dos {Days(record.PreviousRecordDays)} anteriores. Próxima meta: {Days(record.TargetDays)}.",
        _ when Main.Goal.CurrentDays == 0 && !Main.Journey.Active =>
            "A contagem começa quando a proteção está ativa.",
        var goal => $"Agora: {Days(goal.CurrentDays)} {(goal.CurrentDays == 1 ? "completo" : "completos")}. " +
            $"Faltam {Days(goal.TargetDays - goal.CurrentDays)} para {Days(goal.TargetDays)}.",
    };

    /// <summary>
    /// Scales Progress to a percentage, so 0.25 becomes 25.
    /// </summary>
    public double GoalPercent => Main.Goal.Progress * 100;
}

/// <summary>
/// Texts for one onboarding slide; Title holds a "\n" where the line should break.
/// </summary>
public sealed record WelcomeSlide(
    string Eyebrow,
    string Title,
    string Highlight,
    string Body,
    string ActionLabel);

/// <summary>
/// Onboarding em três passos. O nome é o último passo.
/// </summary>
public sealed class OnboardingViewModel : PageViewModel
{
    /// <summary>
    /// Kept between 0 and Slides.Count - 1 by the Index setter; Restart writes 0 directly.
    /// </summary>
    private int _index;
    private string _name = string.Empty;

    public OnboardingViewModel(MainViewModel main)
        : base(main)
    {
        NextCommand = new RelayCommand(Next);
        BackCommand = new RelayCommand(Back);
        SkipCommand = new RelayCommand(Main.SkipOnboarding);
        // The parameter is parsed with the invariant culture. A null or non-numeric value is
        // ignored, and a number goes through Index, so "7" lands on slide 2.
        GoToCommand = new RelayCommand(p =>
        {
            if (int.TryParse(p?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var step))
            {
                Index = step;
            }
        });
    }

    /// <summary>
    /// The order matters: the last entry is the name step that IsNameStep and Next depend on.
    /// </summary>
    public static readonly IReadOnlyList<WelcomeSlide> Slides =
    [
        new(
            "UM NOVO COMEÇO",
            "Sua vida merece\nmais espaço.",
            "Menos apostas.",
            "Mais tempo para o que importa. O Recomeço reúne proteção local, informação e caminhos de apoio para a decisão que é sua.",
            "Conhecer o Recomeço"),
        new(
            "PROTEÇÃO + ACOLHIMENTO",
            "Uma barreira no computador.\nApoio além dele.",
            "Um passo de cada vez.",
            "A proteção local ajuda a bloquear sites de apostas neste computador. A autoexclusão oficial e os serviços de apoio complementam esse cuidado. Você não precisa fazer tudo hoje.",
            "Continuar no meu ritmo"),
        new(
            "DO SEU JEITO",
            "Como você prefere\nser chamado?",
            "Seu ritmo. Seu caminho.",
            "Pode ser seu nome ou um apelido. Vamos usar apenas para tornar sua experiência mais próxima. Sem conta, sem obrigação.",
            "Começar meu recomeço"),
    ];

    public ICommand NextCommand { get; }

    public ICommand BackCommand { get; }

    public ICommand SkipCommand { get; }

    public ICommand GoToCommand { get; }

    public int Index
    {
        get => _index;
        set
        {
            // Out-of-range values are clamped first, and the page refreshes only when Set reports
            // a change. This keeps Slide, StepLabel, IsNameStep and IsFirst in step with the
            // index.
            if (Set(ref _index, Math.Clamp(value, 0, Slides.Count - 1)))
            {
                RefreshAll();
            }
        }
    }

    public WelcomeSlide Slide => Slides[_index];

    /// <summary>
    /// One-based for display: index 1 gives "2 de 3".
    /// </summary>
    public string StepLabel => $"{_index + 1} de {Slides.Count}";

    public bool IsNameStep => _index == Slides.Count - 1;

    public bool IsFirst => _index == 0;

    public string Name
    {
        get => _name;
        set
        {
            // Null is stored as an empty string.
            var safe = value ?? string.Empty;
            // Length is measured with ProfileRules.CountCharacters rather than string.Length.
            if (ProfileRules.CountCharacters(safe) <= ProfileRules.MaxNameLength)
            {
                Set(ref _name, safe);
            }
            else
            {
                // A value that is too long is dropped and the old name is kept. The notification
                // still fires so a bound text box re-reads the kept value.
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Compares the raw step without clamping, so an out-of-range step is simply false.
    /// </summary>
    public bool IsStep(int step) => _index == step;

    /// <summary>
    /// Bypasses both setters, so the name skips the length check, and the page refreshes even when
    /// nothing changed.
    /// </summary>
    public void Restart(string currentName)
    {
        _index = 0;
        _name = currentName;
        RefreshAll();
    }

    private void Next()
    {
        if (IsNameStep)
        {
            // On the last slide the current name goes to MainViewModel instead of advancing.
            Main.CompleteOnboarding(_name);
        }
        else
        {
            Index += 1;
        }
    }

    private void Back()
    {
        if (IsFirst)
        {
            // Backing out of the first slide leaves onboarding just as SkipCommand does.
            Main.SkipOnboarding();
        }
        else
        {
            Index -= 1;
        }
    }
}
