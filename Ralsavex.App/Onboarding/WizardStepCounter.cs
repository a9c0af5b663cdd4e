/*
 * Numbers the wizard's screens for the "step N of M" indicator. The name comes first, then, for
 * the MAX method only, the screen that opens the bot, then the code, then the wait while the code
 * is checked or approved. Done and Failed are shown without the indicator and count as the last
 * step.
 */
using Ralsavex.Core.Onboarding;

namespace Ralsavex.App.Onboarding;

/// <summary>Номер шага мастера и число шагов для выбранного способа привязки.</summary>
public static class WizardStepCounter
{
    public static int TotalFor(PairingMethod method) => method == PairingMethod.Max ? 4 : 3;

    public static int IndexFor(PairingStep step, PairingMethod method)
    {
        // Under MAX the bot screen adds one step before the code.
        int bot = method == PairingMethod.Max ? 1 : 0;
        return step switch
        {
            PairingStep.EnterName => 1,
            PairingStep.OpenBot => 2,
            PairingStep.EnterCode => 2 + bot,
            PairingStep.Pairing or PairingStep.WaitingApproval => 3 + bot,
            _ => TotalFor(method),
        };
    }
}
