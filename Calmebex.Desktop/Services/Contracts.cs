using Calmebex.Core;
using Calmebex.Protection;

namespace Calmebex.Desktop.Services;

/// <summary>The machine side as the desktop app sees it: read, change through the broker, test.</summary>
public interface IProtectionService
{
    /// <summary>The list the broker applies.</summary>
    IReadOnlyList<string> Domains { get; }

    Task<ProtectionSnapshot> ReadAsync();

    Task<ProtectionOperationResult> RunAsync(BrokerAction action);

    Task<VerificationResult> VerifyAsync(string fingerprint);

    IReadOnlyList<RunningBrowser> BrowsersStartedBefore(DateTimeOffset moment);
}

/// <summary>The broker's exit code with the report and message its run left.</summary>
public sealed record ProtectionOperationResult(BrokerExitCode Code, OperationReport? Report, string? Message)
{
    public bool Succeeded => Code == BrokerExitCode.Success;
}

public interface IExternalLauncher
{
    /// <summary>Opens the address in the default browser, only when Links.IsAllowed allows it.</summary>
    void Open(Uri address);

    void CopyText(string text);
}

public interface IDialogService
{
    bool Confirm(string title, string message, string confirmLabel, string cancelLabel);

    void Inform(string title, string message, string closeLabel);

    /// <summary>The entered name, or null when cancelled.</summary>
    string? AskName(string current);
}
