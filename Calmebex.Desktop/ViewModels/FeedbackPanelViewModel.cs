/*
 * Backs a feedback panel where the user either suggests a domain or reports a false positive, then
 * submits it or checks the last request in that category. Both commands run the client call on a
 * worker thread, set IsBusy around it, and put either a confirmation or the exception text into
 * Message. Switching the mode resets the reason, consent, ticket and message, and swaps the reason
 * list. The client is created on first use and reused after that.
 */
using Calmebex.Desktop.Infrastructure;
using Calmebex.Desktop.Services;

namespace Calmebex.Desktop.ViewModels;

public sealed record FeedbackReasonOption(string Code, string Label);

public sealed class FeedbackPanelViewModel : ObservableObject
{
    private static readonly IReadOnlyList<FeedbackReasonOption> SuggestionReasons =
    [
        new("BETTING", "Apostas"), new("CASINO", "Cassino"), new("LOTTERY", "Loteria"), new("OTHER", "Outro")
    ];

    private static readonly IReadOnlyList<FeedbackReasonOption> FalsePositiveReasons =
    [
        new("LEGITIMATE_SITE", "Site legítimo"), new("SHARED_INFRASTRUCTURE", "Infraestrutura compartilhada"),
        new("INCORRECT_DOMAIN", "Domínio incorreto"), new("OTHER", "Outro")
    ];

    private FeedbackApiClient? _client;
    private string _domain = string.Empty;
    private bool _isFalsePositive;
    private string _selectedReason = "BETTING";
    private bool _consent;
    private bool _busy;
    private string? _message;
    private FeedbackTicket? _ticket;

    public FeedbackPanelViewModel()
    {
        // Sending needs consent and a domain that the client's NormalizeHostname accepts. The
        // Domain, Consent and IsBusy setters call InvalidateRequerySuggested so that WPF
        // re-evaluates this check.
        SendCommand = new AsyncCommand(SendAsync, () => !IsBusy && Consent && FeedbackApiClient.NormalizeHostname(Domain) is not null);
        CheckCommand = new AsyncCommand(CheckAsync, () => !IsBusy);
    }

    public AsyncCommand SendCommand { get; }
    public AsyncCommand CheckCommand { get; }

    public string Domain
    {
        get => _domain;
        set { if (Set(ref _domain, value ?? string.Empty)) System.Windows.Input.CommandManager.InvalidateRequerySuggested(); }
    }

    public bool IsFalsePositive
    {
        get => _isFalsePositive;
        set
        {
            if (!Set(ref _isFalsePositive, value)) return;
            // The reset reason is the first code of the list now exposed by Reasons, so the
            // selection always matches an offered option. Consent must also be given again for the
            // new mode.
            SelectedReason = value ? "LEGITIMATE_SITE" : "BETTING";
            Consent = false;
            Ticket = null;
            Message = null;
            OnPropertyChanged(nameof(Reasons));
        }
    }

    public IReadOnlyList<FeedbackReasonOption> Reasons => IsFalsePositive ? FalsePositiveReasons : SuggestionReasons;

    public string SelectedReason
    {
        get => _selectedReason;
        set => Set(ref _selectedReason, value);
    }

    public bool Consent
    {
        get => _consent;
        set { if (Set(ref _consent, value)) System.Windows.Input.CommandManager.InvalidateRequerySuggested(); }
    }

    public bool IsBusy
    {
        get => _busy;
        private set { if (Set(ref _busy, value)) System.Windows.Input.CommandManager.InvalidateRequerySuggested(); }
    }

    public FeedbackTicket? Ticket
    {
        get => _ticket;
        private set { if (Set(ref _ticket, value)) { OnPropertyChanged(nameof(TicketDescription)); OnPropertyChanged(nameof(TicketVisible)); } }
    }

    public bool TicketVisible => Ticket is not null;
    public string? TicketDescription => Ticket is null ? null : $"Domínio: {Ticket.Domain} · {Ticket.StatusLabel}";

    public string? Message
    {
        get => _message;
        private set => Set(ref _message, value);
    }

    private async Task SendAsync()
    {
        IsBusy = true;
        Message = null;
        // The inputs are captured on the UI thread before Task.Run, so edits made while the
        // request runs do not change what is sent.
        var hostname = Domain;
        var falsePositive = IsFalsePositive;
        var reason = SelectedReason;
        try
        {
            // The ??= runs inside Task.Run, so the client is first built on a worker thread. The
            // await resumes on the UI thread before Ticket is set.
            Ticket = await Task.Run(async () => await (_client ??= new()).SubmitAsync(hostname, falsePositive, reason));
            Message = "Solicitação registrada. A curadoria não modifica automaticamente a proteção.";
            Consent = false;
        }
        catch (Exception ex) when (ex is IOException or System.Net.Http.HttpRequestException or InvalidDataException or InvalidOperationException or ArgumentException or System.Security.Cryptography.CryptographicException)
        {
            // Only the exception types listed in the filter are shown as text. Any other exception
            // escapes SendAsync.
            Message = ex.Message;
        }
        finally { IsBusy = false; }
    }

    private async Task CheckAsync()
    {
        IsBusy = true;
        Message = null;
        var falsePositive = IsFalsePositive;
        try
        {
            Ticket = await Task.Run(async () => await (_client ??= new()).CheckLastAsync(falsePositive));
            // A null result is reported as having no saved request in this category, not as an
            // error.
            Message = Ticket is null ? "Ainda não há solicitação salva nesta categoria." : "Andamento atualizado.";
        }
        catch (Exception ex) when (ex is IOException or System.Net.Http.HttpRequestException or InvalidDataException or InvalidOperationException or ArgumentException or System.Security.Cryptography.CryptographicException)
        {
            Message = ex.Message;
        }
        finally { IsBusy = false; }
    }
}
