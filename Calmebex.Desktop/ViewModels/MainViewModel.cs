/*
 * Holds the app's saved data and the latest protection snapshot and assessment, and derives lock,
 * extension, verification, journey and next-step state from them for the page view models it
 * creates and refreshes. InitializeAsync loads stored data, decides whether onboarding shows, then
 * calls RefreshAsync, which reads the snapshot, evaluates it and records the journey. RunAsync
 * sends Enable, Extend or Disable to the protection service and refreshes; when an Enable reaches
 * Active it runs VerifyAsync and merges the two feedbacks. After the initial load, every data
 * change goes through Update, which saves and then raises change notifications here and on the
 * page view models. The busy-sensitive commands are gated on IsBusy.
 */
using System.ComponentModel;
using System.Windows.Input;
using Calmebex.Core;
using Calmebex.Desktop.Infrastructure;
using Calmebex.Desktop.Services;
using Calmebex.Protection;

namespace Calmebex.Desktop.ViewModels;

public sealed class MainViewModel : ObservableObject
{
    private readonly IProtectionService _protection;
    public IExternalLauncher Launcher { get; }
    private readonly IDialogService _dialogs;
    private readonly AppStore _store;
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// Holds default data only until InitializeAsync replaces it with what the store loads.
    /// </summary>
    private AppData _data = new();
    private ProtectionSnapshot? _snapshot;
    /// <summary>
    /// Starts at Unknown, so Lock is null and CanExtend is false until the first refresh evaluates
    /// a snapshot.
    /// </summary>
    private ProtectionAssessment _assessment = new(ProtectionLevel.Unknown, []);
    private bool _isOnboarding;
    private Page _currentPage;
    private bool _isBusy;
    private string? _busyMessage;
    private OperationFeedback? _lastOperation;
    /// <summary>
    /// The same generator picks the first message index and every later one through
    /// Motivation.Next.
    /// </summary>
    private readonly Random _random = new();
    private int _messageIndex;
    private string _coverageQuery = string.Empty;
    private CoverageAnswer? _coverageResult;
    /// <summary>
    /// Empty unless the last refresh saw Active with a known EnabledAt.
    /// </summary>
    private IReadOnlyList<RunningBrowser> _openedBeforeActivation = [];

    public MainViewModel(
        IProtectionService protection,
        IExternalLauncher launcher,
        IDialogService dialogs,
        AppStore store,
        Func<DateTimeOffset>? clock = null)
    {
        _protection = protection;
        Launcher = launcher;
        _dialogs = dialogs;
        _store = store;
        // A caller can inject the clock; without one the local wall clock is used, and every
        // time-derived property reads it on each access.
        _clock = clock ?? (() => DateTimeOffset.Now);

        Onboarding = new OnboardingViewModel(this);
        Home = new HomeViewModel(this);
        ProtectionPage = new ProtectionViewModel(this);
        SelfExclusion = new SelfExclusionViewModel(this);
        Support = new SupportViewModel(this);
        Progress = new ProgressViewModel(this);
        About = new AboutViewModel(this);
        // Parameters that are not a Page are ignored.
        NavigateCommand = new RelayCommand(p => { if (p is Page page) Navigate(page); });
        RefreshCommand = new AsyncCommand(RefreshAsync, () => !IsBusy);
        EnableCommand = new AsyncCommand(() => RunAsync(BrokerAction.Enable), () => !IsBusy);
        DisableCommand = new AsyncCommand(DisableWithConfirmationAsync, () => !IsBusy);
        ExtendCommand = new AsyncCommand(() => RunAsync(BrokerAction.Extend), () => !IsBusy && CanExtend);
        NextMessageCommand = new RelayCommand(NextMessage);
        _messageIndex = _random.Next(Motivation.Messages.Count);
        EditNameCommand = new RelayCommand(EditName);
        // Going through the property setter restarts onboarding with the current preferred name.
        ReplayIntroductionCommand = new RelayCommand(() => IsOnboarding = true);
        OpenLinkCommand = new RelayCommand(p => { if (p is Uri u) Launcher.Open(u); });
        DismissFeedbackCommand = new RelayCommand(() => LastOperation = null);
        VerifyCommand = new AsyncCommand(VerifyAsync, () => !IsBusy);
        // The check runs against the currently loaded domain list, with the browser policy limit.
        CheckCoverageCommand = new RelayCommand(() => CoverageResult = Coverage.Check(CoverageQuery, _protection.Domains, ProtectionSnapshot.BrowserPolicyLimit));
    }

    public AsyncCommand VerifyCommand { get; }

    public ICommand CheckCoverageCommand { get; }

    public AsyncCommand ExtendCommand { get; }

    public ICommand NextMessageCommand { get; }

    /// <summary>
    /// Pairs the wall clock with milliseconds since system start; the lock's Remaining and
    /// CanExtend both take this combined reading.
    /// </summary>
    public ClockReading ClockNow => new(_clock(), TimeSpan.FromMilliseconds(Environment.TickCount64));

    /// <summary>
    /// A lock counts only while the assessment is Active or Partial. In any other state a lock
    /// stored in the snapshot is ignored, so IsLocked is false and disabling is not blocked.
    /// </summary>
    public CommitmentLock? Lock => _assessment.Level
        is ProtectionLevel.Active or ProtectionLevel.Partial
        ? _snapshot?.Lock
        : null;

    /// <summary>
    /// With no counting lock this is zero, which makes IsLocked false.
    /// </summary>
    public TimeSpan LockRemaining => Lock?.Remaining(ClockNow) ?? TimeSpan.Zero;

    public bool IsLocked => LockRemaining > TimeSpan.Zero;

    /// <summary>
    /// Extending is offered only at Active. With no lock yet it is allowed, and otherwise the lock
    /// decides.
    /// </summary>
    public bool CanExtend => _assessment.Level == ProtectionLevel.Active
        ? Lock?.CanExtend(ClockNow) ?? true
        : false;

    /// <summary>
    /// Offers the whole commitment the next extension would produce, measured from the lock's
    /// start.
    /// </summary>
    public TimeSpan ExtendedCommitment
    {
        get
        {
            var current = Lock;
            // With no lock or an expired one, the first commitment length is offered instead.
            if (current is null || !IsLocked)
            {
                return CommitmentLock.Initial;
            }

            // Example: locked since 08:00 until 20:00, and a Step of 12 hours, gives 12 + 12 = 24
            // hours.
            return current.LockedUntil + CommitmentLock.Step - current.LockedSince;
        }
    }

    public string CurrentMessage => Motivation.Messages[_messageIndex];

    public GoalView Goal => GoalView.From(Journey);

    public void NextMessage()
    {
        _messageIndex = Motivation.Next(_messageIndex, _random);
        OnPropertyChanged(nameof(CurrentMessage));
        ProtectionPage.Refresh();
    }

    /// <summary>
    /// Besides rotating the message, raising everything makes bindings re-read clock-dependent
    /// values such as LockRemaining and Journey.
    /// </summary>
    public void Tick()
    {
        NextMessage();
        RaiseAll();
    }

    public string CoverageQuery
    {
        get => _coverageQuery;
        // A null from the binding is stored as an empty string, so the coverage check never
        // receives null.
        set => Set(ref _coverageQuery, value ?? string.Empty);
    }

    public CoverageAnswer? CoverageResult
    {
        get => _coverageResult;
        private set
        {
            // Set reports a change only when the value differs, so repeating the same result does
            // not refresh the page.
            if (Set(ref _coverageResult, value))
            {
                ProtectionPage.Refresh();
            }
        }
    }

    public IReadOnlyList<RunningBrowser> OpenedBeforeActivation => _openedBeforeActivation;

    /// <summary>
    /// Empty while no snapshot has been read.
    /// </summary>
    public string Fingerprint => _snapshot is null
        ? string.Empty
        : EffectiveProtection.Fingerprint(_snapshot);

    public EffectiveState Effective => EffectiveProtection.Evaluate(_assessment, _data.LastVerification, Fingerprint);

    /// <summary>
    /// A stored verification counts only when its fingerprint matches the current configuration;
    /// once the configuration changes this returns null until a new test runs.
    /// </summary>
    public VerificationResult? CurrentVerification => _data.LastVerification is { } verification
        && verification.ConfigFingerprint == Fingerprint
        ? verification
        : null;

    public NextStep NextStep => NextSteps.For(Journey, Effective);

    public ICommand DismissFeedbackCommand { get; }

    public OnboardingViewModel Onboarding { get; }

    public HomeViewModel Home { get; }

    public ProtectionViewModel ProtectionPage { get; }

    public SelfExclusionViewModel SelfExclusion { get; }

    public SupportViewModel Support { get; }

    public ProgressViewModel Progress { get; }

    public AboutViewModel About { get; }

    /// <summary>
    /// The order here is the navigation order; each Icon name becomes an asset URI through
    /// NavItem.IconUri.
    /// </summary>
    public static IReadOnlyList<NavItem> NavItems { get; } =
    [
        new(Page.Home, "Início", "sun"),
        new(Page.Protection, "Proteção", "tile_protecao"),
        new(Page.SelfExclusion, "Autoexclusão", "tile_autoexclusao"),
        new(Page.Support, "Apoio", "tile_apoio"),
        new(Page.Progress, "Meu progresso", "tile_progresso"),
        new(Page.About, "Sobre o autor", "tile_autor")
    ];

    public ICommand NavigateCommand { get; }

    public AsyncCommand RefreshCommand { get; }

    public AsyncCommand EnableCommand { get; }

    public AsyncCommand DisableCommand { get; }

    public ICommand EditNameCommand { get; }

    public ICommand ReplayIntroductionCommand { get; }

    public ICommand OpenLinkCommand { get; }

    public AppData Data => _data;

    public ProtectionSnapshot? Snapshot => _snapshot;

    public ProtectionAssessment Assessment => _assessment;

    public ProtectionLevel Level => _assessment.Level;

    /// <summary>
    /// Built fresh on each read from the stored journey, the current level and the clock.
    /// </summary>
    public JourneyView Journey => new(_data.Journey, Level, _clock());

    public DateTimeOffset Now => _clock();

    public string? StorageProblem { get; private set; }

    public bool IsOnboarding
    {
        get => _isOnboarding;
        set
        {
            // Restart runs only on a change from false to true, not when true is set again.
            if (Set(ref _isOnboarding, value) && value)
            {
                Onboarding.Restart(_data.PreferredName);
            }
        }
    }

    public Page CurrentPage
    {
        get => _currentPage;
        set
        {
            if (Set(ref _currentPage, value))
            {
                OnPropertyChanged(nameof(CurrentPageViewModel));
            }
        }
    }

    /// <summary>
    /// The default arm covers Page.Home and any other value.
    /// </summary>
    public object CurrentPageViewModel => _currentPage switch
    {
        Page.Protection => ProtectionPage,
        Page.SelfExclusion => SelfExclusion,
        Page.Support => Support,
        Page.Progress => Progress,
        Page.About => About,
        _ => Home
    };

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // The home page is refreshed whenever the busy state actually changes.
            if (Set(ref _isBusy, value))
            {
                Home.Refresh();
            }
        }
    }

    public string? BusyMessage
    {
        get => _busyMessage;
        private set => Set(ref _busyMessage, value);
    }

    public OperationFeedback? LastOperation
    {
        get => _lastOperation;
        private set => Set(ref _lastOperation, value);
    }

    public string DisplayName => _data.PreferredName;

    /// <summary>
    /// Must run before the other members are meaningful, since until then the view model works on
    /// default data and an Unknown assessment.
    /// </summary>
    public async Task InitializeAsync()
    {
        _data = _store.Load();
        StorageProblem = _store.LastLoadProblem;
        // The field is written directly; Restart is called explicitly below, and RaiseAll
        // announces the change.
        _isOnboarding = ProfileRules.ShouldShowIntroduction(_data.IntroCompletedVersion);
        if (_isOnboarding)
        {
            Onboarding.Restart(_data.PreferredName);
        }

        RaiseAll();
        await RefreshAsync();
    }

    public async Task RefreshAsync()
    {
        ProtectionSnapshot snapshot;
        try
        {
            // Only I/O, access and invalid-operation failures become an Unreadable snapshot
            // carrying the message; any other exception escapes to the caller.
            snapshot = await _protection.ReadAsync();
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            snapshot = ProtectionSnapshot.Unreadable(_clock(), exception.Message);
        }

        _snapshot = snapshot;
        _assessment = ProtectionEvaluator.Evaluate(snapshot);
        // Browsers started before the enable time are looked up only when protection is Active and
        // the snapshot records when it was enabled.
        _openedBeforeActivation = _assessment.Level == ProtectionLevel.Active && snapshot.EnabledAt is { } enabledAt
            ? _protection.BrowsersStartedBefore(enabledAt)
            : [];
        // Each refresh feeds the evaluated level to the journey tracker; Update then saves and
        // raises notifications.
        Update(_data with { Journey = JourneyTracker.Observe(_data.Journey, _assessment.Level, _clock()) });
    }

    public async Task VerifyAsync()
    {
        IsBusy = true;
        BusyMessage = "Testando o bloqueio em navegadores temporários, invisíveis… " +
            "Leva até um minuto. Nenhum site de apostas é acessado e seus navegadores abertos não são tocados.";
        try
        {
            // Refreshing first makes the Active check and the fingerprint below reflect the
            // current configuration.
            await RefreshAsync();
            if (_assessment.Level != ProtectionLevel.Active)
            {
                LastOperation = new OperationFeedback(
                    Positive: false,
                    Title: "Nada para testar ainda.",
                    Message: "A proteção não está aplicada por completo. Ative ou reaplique antes de testar.",
                    Details: []);
                return;
            }

            VerificationResult verification;
            try
            {
                // The result is tied to the current fingerprint, which is how CurrentVerification
                // later tells whether it still applies.
                verification = await _protection.VerifyAsync(Fingerprint);
            }
            catch (Exception exception) when (
                exception is IOException or InvalidOperationException or UnauthorizedAccessException
                    or Win32Exception)
            {
                LastOperation = new OperationFeedback(
                    Positive: false,
                    Title: "Não foi possível testar.",
                    Message: exception.Message,
                    Details: []);
                return;
            }

            // Saving the verification makes it survive restarts; the feedback then reads
            // Effective, which already includes it.
            Update(_data with { LastVerification = verification });
            LastOperation = VerificationFeedback.From(verification, Effective, _openedBeforeActivation);
        }
        finally
        {
            // Runs on the early returns and on escaping exceptions too, so the busy state never
            // sticks.
            IsBusy = false;
            BusyMessage = null;
        }
    }

    public void Navigate(Page page) => CurrentPage = page;

    /// <summary>
    /// Records the current intro version, which InitializeAsync passes to ShouldShowIntroduction on
    /// the next start.
    /// </summary>
    public void CompleteOnboarding(string? name)
    {
        Update(_data with
        {
            PreferredName = ProfileRules.NormalizeName(name),
            IntroCompletedVersion = ProfileRules.IntroVersion
        });
        IsOnboarding = false;
        CurrentPage = Page.Home;
    }

    /// <summary>
    /// Leaves the preferred name untouched and stays on the current page.
    /// </summary>
    public void SkipOnboarding()
    {
        Update(_data with { IntroCompletedVersion = ProfileRules.IntroVersion });
        IsOnboarding = false;
    }

    public void SetPreferredName(string? name)
    {
        Update(_data with { PreferredName = ProfileRules.NormalizeName(name) });
    }

    public void SetSelfExclusionConfirmed(bool value)
    {
        Update(_data with { Journey = _data.Journey with { SelfExclusionConfirmed = value } });
    }

    public void SetSupportContacted(bool value)
    {
        Update(_data with { Journey = _data.Journey with { SupportContacted = value } });
    }

    private void EditName()
    {
        // A null answer leaves the name unchanged.
        var name = _dialogs.AskName(_data.PreferredName);
        if (name is not null)
        {
            SetPreferredName(name);
        }
    }

    private async Task DisableWithConfirmationAsync()
    {
        // While locked, disabling is replaced by an explanation and optional extension; the broker
        // is not called with Disable.
        if (IsLocked)
        {
            await ExplainLockAsync();
            return;
        }

        if (_dialogs.Confirm(
            "Desativar a proteção?",
            "O bloqueio deixa de valer neste computador depois que você reabrir o navegador. " +
                "Se este é um momento difícil, conversar com alguém pode ajudar: o CVV atende pelo 188, 24 horas. " +
                "Você pode ativar de novo quando quiser.",
            "Desativar mesmo assim",
            "Manter a proteção"))
        {
            await RunAsync(BrokerAction.Disable);
        }
    }

    private async Task ExplainLockAsync()
    {
        var remaining = LockRemaining;
        // Lock is non-null here because the only caller enters only when IsLocked is true, which
        // requires a lock.
        var end = Lock!.LockedUntil.ToLocalTime();
        var message = $"Você combinou consigo mesmo esperar antes de desativar. Faltam {DurationText.Of(remaining)} (até {end:dd/MM} às {end:HH:mm})." +
            $"\n\n“{CurrentMessage}”\n— {Motivation.Signature}" +
            "\n\nSe este é um momento difícil, o CVV atende pelo 188, 24 horas.";

        // The message was already captured in the text above, so advancing now means the next
        // attempt shows a different one.
        NextMessage();
        // When extending is not allowed, the dialog only informs and offers no extension.
        if (!CanExtend)
        {
            _dialogs.Inform(
                "Faltam " + DurationText.Of(remaining),
                message,
                "Manter a proteção");
            return;
        }

        var extend = _dialogs.Confirm(
            "Faltam " + DurationText.Of(remaining),
            message,
            "Aumentar para " + DurationText.Hours(ExtendedCommitment),
            "Manter a proteção");

        if (extend)
        {
            await RunAsync(BrokerAction.Extend);
        }
    }

    public async Task RunAsync(BrokerAction action)
    {
        IsBusy = true;
        // The default arm covers Disable.
        BusyMessage = action switch
        {
            BrokerAction.Enable => "Ativando… Confirme a permissão do Windows (UAC).",
            BrokerAction.Extend => "Aumentando a espera… Confirme a permissão do Windows (UAC).",
            _ => "Desativando… Confirme a permissão do Windows (UAC)."
        };
        try
        {
            var result = await _protection.RunAsync(action);
            // The journey ends only after a successful Disable. A failed or cancelled removal
            // leaves the recorded journey running.
            if (action == BrokerAction.Disable && result.Succeeded)
            {
                Update(_data with { Journey = JourneyTracker.End(_data.Journey, _clock()) });
            }

            // Feedback is set before the refresh so the refresh's notifications already carry it.
            LastOperation = OperationFeedback.From(action, result);
            await RefreshAsync();
        }
        finally
        {
            IsBusy = false;
            BusyMessage = null;
        }

        // Verification runs only after the finally block has cleared IsBusy, because VerifyAsync
        // sets and clears IsBusy itself. It is skipped when Enable failed or left protection short
        // of Active.
        if (action == BrokerAction.Enable && _assessment.Level == ProtectionLevel.Active)
        {
            // Keeps the Enable feedback so its details are not lost when VerifyAsync replaces
            // LastOperation.
            var feedback = LastOperation;
            await VerifyAsync();
            if (feedback is not null && LastOperation is { } verification)
            {
                // Title and message come from the verification; details are the Enable ones
                // followed by the verification ones, e.g. [a] and [b, c] give [a, b, c].
                LastOperation = verification with { Details = [.. feedback.Details, .. verification.Details] };
            }
        }
    }

    /// <summary>
    /// Memory is replaced before saving, so a failed save still leaves the new data in use for this
    /// session.
    /// </summary>
    private void Update(AppData data)
    {
        _data = data;
        try
        {
            _store.Save(data);
        }
        catch (IOException exception)
        {
            StorageProblem = $"Não foi possível salvar os dados locais: {exception.Message}";
        }

        RaiseAll();
    }

    /// <summary>
    /// Raises this object's properties and refreshes five page view models; Onboarding and About
    /// are not refreshed here.
    /// </summary>
    private void RaiseAll()
    {
        RefreshAll();
        Home.Refresh();
        ProtectionPage.Refresh();
        SelfExclusion.Refresh();
        Support.Refresh();
        Progress.Refresh();
    }
}

public sealed record NavItem(Page Page, string Label, string Icon)
{
    /// <summary>
    /// Builds a WPF pack URI into the Calmebex assembly's Assets folder, e.g. "sun" becomes
    /// .../Assets/sun.png.
    /// </summary>
    public Uri IconUri => new($"pack://application:,,,/Calmebex;component/Assets/{Icon}.png");
}
