/*
 * On each GUI pass, shows the build countdown, or the dismantle one when the build's is negative,
 * and closes the countdown dialog once neither is running.
 */
using UnityEngine;

namespace Architect;

internal static class Counter
{
    internal static void OnGUI()
    {
        int remaining = Build.Countdown_();
        if (remaining < 0)
            remaining = Dismantle.Countdown_();
        if (remaining >= 0)
            VanillaConfirmation.ShowCountdown(remaining);
        else if (VanillaConfirmation.Counting)
            VanillaConfirmation.Close();
    }
}
