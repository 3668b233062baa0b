/*
 * Harmony postfix on LocalPlayerAgent.Update: for the local player only, judges pending merge
 * read-backs, then runs the throttled ceiling refresh.
 */
using HarmonyLib;
using Il2CppInterop.Runtime;
using Player;
using UnityEngine;
namespace SelroTra.StackProMax;

[HarmonyPatch(typeof(Player.LocalPlayerAgent), "Update")]
internal static class ConsumableCapRefreshPatch
{
    [HarmonyPostfix]
    private static void Postfix(LocalPlayerAgent __instance)
    {
        if (__instance == null || __instance.Owner == null || !__instance.Owner.IsLocal)
        {
            return;
        }

        ConsumableMergeVerify.Step();

        ConsumableCapGuard.RefreshLocalThrottled();
    }
}
