/*
 * Checks the pure rules that turn a snapshot into a protection level, a level plus a verification
 * proof into an effective state, and both together with the journey into a next step. Snapshot
 * builds three browsers with every layer and a fourth whose third flag is always false, so the
 * layers switch turns the whole machine on or off. Hosts counts follow two lines per domain, the
 * domain and its www form, and the expected messages depend on that.
 */
using Calmebex.Core;

namespace Calmebex.Tests;

public class ProtectionRulesTests
{
    private static readonly DateTimeOffset At = new(2026, 12, 1, 10, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The helper's argument order differs from the ProtectionSnapshot constructor: hosts and the
    /// layer flag come before the browser list, and the domain count comes after it.
    /// </summary>
    private static ProtectionSnapshot Snapshot(int domains, int hosts, int native, bool layers = true) => new(
        At, hosts, layers,
        [
            new(Browser.Chrome, layers, layers, layers, native),
            new(Browser.Edge, layers, layers, layers, native),
            new(Browser.Brave, layers, layers, layers, native),
            new(Browser.Firefox, layers, layers, false, native),
        ],
        domains, 0);

    private static ProtectionAssessment Active => new(ProtectionLevel.Active, []);

    /// <summary>
    /// Builds a proof with one policy check that carries the given outcome. The last argument is
    /// the outcome for the unlisted control host, which a working block leaves open.
    /// </summary>
    private static BrowserVerification Probe(Browser browser, ProbeOutcome outcome) =>
        new(browser, "1", [new LayerCheck(BlockLayer.PolicyDirect, "x.bet.com", outcome, "")], ProbeOutcome.NotBlocked);

    [Fact]
    public void Evaluator_reads_levels_from_the_layers_present()
    {
        // Six hosts lines for three domains is complete, so the level is Active with nothing
        // missing.
        Assert.Equal(ProtectionLevel.Active, ProtectionEvaluator.Evaluate(Snapshot(3, 6, 3)).Level);
        Assert.Empty(ProtectionEvaluator.Evaluate(Snapshot(3, 6, 3)).MissingLayers);

        // Two hosts lines cover one domain of three, so the level drops to Partial and the message
        // says 1 of 3.
        var outdated = ProtectionEvaluator.Evaluate(Snapshot(3, 2, 3));
        Assert.Equal(ProtectionLevel.Partial, outdated.Level);
        Assert.Equal(["Arquivo hosts: lista desatualizada (1 de 3 domínios)"], outdated.MissingLayers);

        // With no layer at all the level is Inactive rather than Partial, and nothing is listed as
        // missing.
        var nothing = ProtectionEvaluator.Evaluate(Snapshot(3, 0, 0, layers: false));
        Assert.Equal(ProtectionLevel.Inactive, nothing.Level);
        Assert.Empty(nothing.MissingLayers);

        Assert.Equal(ProtectionLevel.Unknown, ProtectionEvaluator.Evaluate(ProtectionSnapshot.Unreadable(At, "negado")).Level);
    }

    [Fact]
    public void Native_capacity_is_capped_at_the_policy_limit()
    {
        // 1500 domains meet a 1000-entry native limit, so the expected native count is min(1500,
        // 1000) = 1000. A count of 1000 is Active, and 800 is reported against 1000, not against
        // 1500.
        Assert.Equal(ProtectionLevel.Active, ProtectionEvaluator.Evaluate(Snapshot(1500, 3000, 1000)).Level);
        Assert.Contains("Edge: bloqueio nativo desatualizado (800 de 1000)",
            ProtectionEvaluator.Evaluate(Snapshot(1500, 3000, 800)).MissingLayers);
    }

    [Fact]
    public void Effective_state_trusts_only_a_proof_of_the_current_configuration()
    {
        var snapshot = Snapshot(3, 6, 3);
        var fingerprint = EffectiveProtection.Fingerprint(snapshot);
        // The proof carries a fingerprint and the browser probes, with no resolver result and no
        // unverifiable browsers.
        VerificationResult Proof(string print, params BrowserVerification[] browsers) =>
            new(At, print, browsers, null, []);

        // A proof made for another fingerprint is ignored even though it shows a block, so the
        // state stays AppliedUnverified.
        Assert.Equal(EffectiveState.AppliedUnverified, EffectiveProtection.Evaluate(Active,
            Proof("outra", Probe(Browser.Chrome, ProbeOutcome.Blocked)), fingerprint));
        // With the right fingerprint, one browser that did not block makes the whole state
        // NotBlocking.
        Assert.Equal(EffectiveState.NotBlocking, EffectiveProtection.Evaluate(Active,
            Proof(fingerprint, Probe(Browser.Chrome, ProbeOutcome.Blocked), Probe(Browser.Edge, ProbeOutcome.NotBlocked)), fingerprint));
        Assert.Equal(EffectiveState.Confirmed, EffectiveProtection.Evaluate(Active,
            Proof(fingerprint, Probe(Browser.Chrome, ProbeOutcome.Blocked)), fingerprint));
        // A Partial assessment wins over a valid proof.
        Assert.Equal(EffectiveState.Incomplete, EffectiveProtection.Evaluate(
            new(ProtectionLevel.Partial, ["x"]), Proof(fingerprint, Probe(Browser.Chrome, ProbeOutcome.Blocked)), fingerprint));
        // The fingerprint changes with the hosts count, so any change to the configuration voids
        // an earlier proof.
        Assert.NotEqual(fingerprint, EffectiveProtection.Fingerprint(Snapshot(3, 4, 3)));
    }

    [Fact]
    public void Next_step_tests_the_block_only_while_it_is_applied_without_proof()
    {
        var now = At;
        var active = new JourneyView(new JourneyRecord(), ProtectionLevel.Active, now);
        Assert.Equal(NextStep.VerifyBlocking, NextSteps.For(active, EffectiveState.AppliedUnverified));
        Assert.Equal(NextStep.VerifyBlocking, NextSteps.For(active, EffectiveState.NotBlocking));
        Assert.Equal(NextStep.ReviewProtection,
            NextSteps.For(new JourneyView(new JourneyRecord(), ProtectionLevel.Partial, now), EffectiveState.Incomplete));
        Assert.Equal(NextStep.SelfExclude, NextSteps.For(active, EffectiveState.Confirmed));
        Assert.Equal(NextStep.SeekSupport, NextSteps.For(
            new JourneyView(new JourneyRecord { SelfExclusionConfirmed = true }, ProtectionLevel.Active, now), EffectiveState.Confirmed));
    }
}
