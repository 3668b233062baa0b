using System;
using HarmonyLib;
using LevelGeneration;
using Player;
using SNetwork;

namespace SelroTra.StackProMax;

[HarmonyPatch(typeof(LG_PickupItem_Sync), nameof(LG_PickupItem_Sync.AttemptInteract))]
internal static class PickupStackPatch
{
    /// <summary>
    /// The by-ref payload lets the merge write interaction.custom, so the game continues with the
    /// merged amount. Returning true lets the vanilla pickup run; returning false cancels it.
    /// </summary>
    [HarmonyPrefix]
    private static bool Prefix(
        LG_PickupItem_Sync __instance,
        ref pPickupItemInteraction interaction)
    {
        PickupReactivationWatch.NoteLocalAttempt(__instance, interaction);
        // Only the host merges stacks. On other peers the vanilla pickup always runs unchanged.
        return StackMerge.TryMerge(__instance, ref interaction, true);
    }
}
