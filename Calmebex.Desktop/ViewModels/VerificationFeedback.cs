/*
 * Builds the feedback shown after testing the block. It writes one detail line for each layer
 * check of each browser, then a line for the unlisted-address control, then the system resolver
 * and the browsers that could not be tested. The headline and message are chosen by the effective
 * state. The note about browsers that were already open is added only when the block is confirmed.
 */
using System.Collections.Generic;
using System.Linq;
using Calmebex.Core;
using Calmebex.Desktop.Services;
using Calmebex.Protection;

namespace Calmebex.Desktop.ViewModels;

/// <summary>
/// Texto final da verificação do bloqueio: o resultado (“Bloqueio confirmado” ou não) e o
/// detalhe técnico de cada navegador logo abaixo.
/// </summary>
public static class VerificationFeedback
{
    public static OperationFeedback From(
        VerificationResult result,
        EffectiveState state,
        IReadOnlyList<RunningBrowser> openedBefore)
    {
        // state is an enum and needs no check; the two lists are dereferenced below.
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(openedBefore);

        var details = new List<string>();
        foreach (BrowserVerification browser in result.Browsers)
        {
            var name = Names.Of(browser.Browser);
            // A browser that reported an error gets only this line: no layer lines and no control
            // line.
            if (browser.Error is not null)
            {
                details.Add($"{name}: não foi possível testar ({browser.Error}).");
                continue;
            }
            foreach (LayerCheck check in browser.Checks)
            {
                details.Add(
                    $"{name}, {LayerName(check.Layer)}: {OutcomeText(check.Outcome)} ({check.Evidence}).");
            }
            // Only NotBlocked counts as expected for the address outside the list, because that
            // address should stay reachable; a Blocked result there reads as unexpected.
            details.Add(
                $"{name}, endereço fora da lista: {(browser.UnlistedControl == ProbeOutcome.NotBlocked ? "liberado, como esperado" : "resultado inesperado")}.");
        }
        // Added only when a system resolver check exists.
        if (result.SystemResolver is LayerCheck system)
        {
            details.Add(
                $"Arquivo hosts (resolvedor do Windows, usado por outros programas): {OutcomeText(system.Outcome)} ({system.Evidence}).");
        }
        foreach (Browser browser in result.NotVerifiable)
        {
            details.Add(
                $"{Names.Of(browser)}: instalado, mas não pode ser testado automaticamente. Confira abrindo um site da lista.");
        }

        // Empty when nothing was open. Otherwise it starts with a space so it can be appended to
        // the message, and two browsers read "A e B".
        var alreadyOpen = openedBefore.Count == 0
            ? string.Empty
            : " Atenção: " + string.Join(
                " e ",
                openedBefore.Select(b => Names.Of(b.Browser)))
                + " já estava aberto antes da ativação. Feche por completo (menu → Sair) e abra de novo.";
        // Empty when no browser was confirmed.
        var confirmed = string.Join(" e ", result.ConfirmedBrowsers.Select(Names.Of));

        // In NotBlocking, an empty FailedBrowsers list names "arquivo hosts" instead. Every other
        // state says "could not confirm", and its text depends on whether any browser was tested
        // at all.
        return state switch
        {
            EffectiveState.Confirmed => new OperationFeedback(
                true,
                $"Bloqueio confirmado em {confirmed}.",
                $"O teste abriu cada navegador de novo, com um perfil temporário, e os endereços de teste da lista foram bloqueados.{alreadyOpen}",
                details),
            EffectiveState.NotBlocking => new OperationFeedback(
                false,
                "O bloqueio NÃO foi confirmado.",
                "Pelo menos uma camada não bloqueou: "
                    + string.Join(", ", result.FailedBrowsers.Select(Names.Of).DefaultIfEmpty("arquivo hosts"))
                    + ". Veja os detalhes e reaplique a proteção.",
                details),
            _ => new OperationFeedback(
                false,
                "Não foi possível confirmar o bloqueio.",
                result.Browsers.Count == 0
                    ? "Nenhum navegador que possa ser testado automaticamente foi encontrado (Chrome, Edge ou Brave). Confira abrindo um site da lista."
                    : "O teste não chegou a um resultado. Tente de novo em instantes.",
                details),
        };
    }

    /// <summary>
    /// Any layer other than the two policy layers is reported as the hosts file.
    /// </summary>
    private static string LayerName(BlockLayer layer) => layer switch
    {
        BlockLayer.PolicyDirect => "bloqueio do próprio navegador",
        BlockLayer.PolicyPac => "lista completa (PAC)",
        _ => "arquivo hosts",
    };

    /// <summary>
    /// Any outcome other than Blocked or NotBlocked reads as "sem resultado".
    /// </summary>
    private static string OutcomeText(ProbeOutcome outcome) => outcome switch
    {
        ProbeOutcome.Blocked => "bloqueou",
        ProbeOutcome.NotBlocked => "NÃO bloqueou",
        _ => "sem resultado",
    };
}
