/*
 * Checks how OperationFeedback and VerificationFeedback turn broker results and verification
 * results into a title, a message, details and a Positive flag. The inputs are built by hand, so
 * every expected line traces back to one field of the result.
 */
using Calmebex.Core;
using Calmebex.Desktop.Services;
using Calmebex.Desktop.ViewModels;
using Calmebex.Protection;

namespace Calmebex.Tests;

public class FeedbackTextTests
{
    [Fact]
    public void Operation_feedback_reads_each_exit_code()
    {
        // Details keep this order: the steps, then each warning with a warning prefix, then each
        // value left in place because another program changed it.
        var report = new OperationReport { Action = "enable", Steps = ["Arquivo hosts atualizado."], Warnings = ["w"], KeptThirdPartyValues = ["k"] };
        var done = OperationFeedback.From(BrokerAction.Enable, new ProtectionOperationResult(BrokerExitCode.Success, report, null));
        Assert.True(done.Positive);
        Assert.Equal("Configuração aplicada.", done.Title);
        Assert.Equal(["Arquivo hosts atualizado.", "Atenção: w", "Mantido, pois foi alterado por outro programa: k"], done.Details);

        // For Locked, the broker's message is passed through unchanged.
        var locked = OperationFeedback.From(BrokerAction.Disable, new ProtectionOperationResult(BrokerExitCode.Locked, null, "Faltam 3 h."));
        Assert.False(locked.Positive);
        Assert.Equal(("A proteção continua ativa.", "Faltam 3 h."), (locked.Title, locked.Message));

        // With ElevationCancelled nothing was applied, and Positive is false.
        var cancelled = OperationFeedback.From(BrokerAction.Enable, new ProtectionOperationResult(BrokerExitCode.ElevationCancelled, null, null));
        Assert.False(cancelled.Positive);
        Assert.Equal("Nada foi alterado.", cancelled.Title);
        Assert.Contains("permissão do Windows foi cancelada", cancelled.Message);
    }

    /// <summary>
    /// Probes the browser's own policy block on a sample host, with ERR as the recorded error code;
    /// the unlisted control host stayed open.
    /// </summary>
    private static BrowserVerification Probed(Browser browser, ProbeOutcome outcome) =>
        new(browser, "131", [new LayerCheck(BlockLayer.PolicyDirect, "verificacao-calmebex.bet.com", outcome, "ERR")], ProbeOutcome.NotBlocked);

    [Fact]
    public void Verification_feedback_confirms_or_names_the_failing_browser()
    {
        // Details list each tested browser's policy check with its code, then its control host
        // line, then any browser that is installed but could not be tested.
        var confirmed = VerificationFeedback.From(
            new VerificationResult(DateTimeOffset.Now, "fp", [Probed(Browser.Chrome, ProbeOutcome.Blocked)], null, [Browser.Firefox]),
            EffectiveState.Confirmed, []);
        Assert.True(confirmed.Positive);
        Assert.Equal("Bloqueio confirmado em Chrome.", confirmed.Title);
        Assert.Equal("Chrome, bloqueio do próprio navegador: bloqueou (ERR).", confirmed.Details[0]);
        Assert.Equal("Chrome, endereço fora da lista: liberado, como esperado.", confirmed.Details[1]);
        Assert.StartsWith("Firefox: instalado, mas não pode ser testado", confirmed.Details[2]);

        // One failing browser is enough for a negative title, and the message names it.
        var failing = VerificationFeedback.From(
            new VerificationResult(DateTimeOffset.Now, "fp", [Probed(Browser.Chrome, ProbeOutcome.Blocked), Probed(Browser.Edge, ProbeOutcome.NotBlocked)], null, []),
            EffectiveState.NotBlocking, [new RunningBrowser(Browser.Edge, DateTime.Now)]);
        Assert.False(failing.Positive);
        Assert.Equal("O bloqueio NÃO foi confirmado.", failing.Title);
        Assert.StartsWith("Pelo menos uma camada não bloqueou: Edge.", failing.Message);
        Assert.Contains("Edge, bloqueio do próprio navegador: NÃO bloqueou (ERR).", failing.Details);
    }
}
