namespace Calmebex.Core;

/// <summary>The single suggested next step for an assessment state.</summary>
public static class NextSteps
{
    /// <summary>Partial coverage outranks every support step: restoring protection is the step.</summary>
    public static NextStep For(JourneyView journey, EffectiveState effective)
    {
        ArgumentNullException.ThrowIfNull(journey);
        // Fully applied protection whose proof is missing or failed replaces the journey's own
        // step with the test of the block, whatever level the journey holds.
        if (effective is EffectiveState.AppliedUnverified or EffectiveState.NotBlocking)
        {
            return NextStep.VerifyBlocking;
        }

        return journey.NextStep;
    }
}
