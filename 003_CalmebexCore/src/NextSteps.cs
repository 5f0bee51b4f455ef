namespace Calmebex.Core;

/// <summary>The single suggested next step for an assessment state.</summary>
public static class NextSteps
{
    /// <summary>Partial coverage outranks every support step: restoring protection is the step.</summary>
    public static NextStep For(JourneyView journey, EffectiveState effective)
    {
        ArgumentNullException.ThrowIfNull(journey);
        // An incomplete or unreadable assessment replaces the journey's own step, whatever level
        // the journey holds.
        if (effective is EffectiveState.Partial or EffectiveState.Unavailable)
        {
            return Calmebex.Core.NextStep.VerifyBlocking;
        }

        return journey.NextStep;
    }
}
