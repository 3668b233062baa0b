namespace SelroTra.StackProMax;

using HarmonyLib;
using LevelGeneration;

/// <summary>
/// Runs after the game's pickup interaction. It checks a refused full-hand pickup and an applied
/// merge against what the game actually committed.
/// </summary>
[HarmonyPatch(typeof(LG_PickupItem_Sync), nameof(LG_PickupItem_Sync.AttemptInteract))]
internal static class PickupMergeVerifyPatch
{
    /// <summary>
    /// Priority 0 is Harmony's lowest, so this postfix runs after the other AttemptInteract
    /// postfixes and sees what they committed.
    /// </summary>
    [HarmonyPriority(0)]
    [HarmonyPostfix]
    private static void Postfix(LG_PickupItem_Sync __instance, pPickupItemInteraction interaction)
    {
        // The refused full-hand check runs before the applied-merge check, in this order, for
        // every interaction.
        StackMerge.VerifyFullHandBack(__instance, interaction);

        StackMerge.VerifyApplied(__instance, interaction);
    }
}
