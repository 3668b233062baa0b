/*
 * Harmony postfix on LocalPlayerAgent.Update that, after the game's own update and only for the
 * locally owned agent, steps the pickup reactivation watch and then the wield-restore watch once
 * per frame.
 */
using HarmonyLib;

namespace SelroTra.StackProMax;

/// <summary>
/// Lets the post-attempt watch run on the game's own <c>LocalPlayerAgent.Update</c> cadence, on
/// the main thread, instead of adding a second poller of its own.
/// </summary>
[HarmonyPatch(typeof(Player.LocalPlayerAgent), nameof(Player.LocalPlayerAgent.Update))]
internal static class PickupReactivationWatchPatch
{
    [HarmonyPostfix]
    private static void Postfix(Player.LocalPlayerAgent __instance)
    {
        // Remote or ownerless agents return early, so neither watch advances for them.
        if (__instance == null || __instance.Owner == null || !__instance.Owner.IsLocal)
        {
            return;
        }

        PickupReactivationWatch.StepLocal();

        PickupWieldRestoreWatch.StepLocal(__instance);
    }
}
