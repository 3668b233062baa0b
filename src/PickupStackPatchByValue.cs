/*
 * Harmony prefix that runs first on LG_PickupItem_Sync.AttemptInteract: it notes the attempt for
 * PickupReactivationWatch, warns once that merging is inactive, and lets vanilla pickup run.
 */
using HarmonyLib;
using UnityEngine;
using LevelGeneration;
using Player;
using SNetwork;
using GameData;
using Il2CppInterop.Runtime.InteropTypes;

namespace SelroTra.StackProMax
{
    [HarmonyPatch(typeof(LG_PickupItem_Sync), nameof(LG_PickupItem_Sync.AttemptInteract))]
    static class PickupStackPatchByValue
    {
        [HarmonyPriority(Priority.First)]
        [HarmonyPrefix]
        static bool Prefix(LG_PickupItem_Sync __instance, pPickupItemInteraction interaction)
        {
            PickupReactivationWatch.NoteLocalAttempt(__instance, interaction);
            Plugin.LogWarningOnce("merge.noref", "StackProMax is inactive: this interop build does not allow a by-ref pickup payload, and merging without writing interaction.custom could destroy the picked-up stack. Vanilla pickup behaviour is left completely untouched.");
            // Returning true means the original method is never skipped.
            return true;
        }
    }
}
