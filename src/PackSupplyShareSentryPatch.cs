/*
 * Same as the player share patch, but on SentryGunInstance.GiveAmmoRel and logging the receiver as
 * "SentryGunInstance". The native give always runs afterwards.
 */
using HarmonyLib;
using Player;

namespace SelroTra.StackProMax;

/// <summary>
/// The same share conversion as <see cref="PackSupplySharePatch"/>, but on
/// <c>SentryGunInstance.GiveAmmoRel</c> instead of <c>PlayerAgent.GiveAmmoRel</c>, so a
/// resource pack given to a sentry is also sized at the native one-pack basis.
/// </summary>
[HarmonyPatch(typeof(SentryGunInstance), nameof(SentryGunInstance.GiveAmmoRel))]
internal static class PackSupplyShareSentryPatch
{
    /// <summary>
    /// The giver comes from the sentry method's giverAgent parameter, not from the sentry itself.
    /// </summary>
    [HarmonyPrefix]
    private static void Prefix(
        Player.PlayerAgent giverAgent,
        ref float ammoStandardRel,
        ref float ammoSpecialRel,
        ref float ammoClassRel)
    {
        PackSupplyShare.Apply(
            giverAgent,
            "SentryGunInstance",
            ref ammoStandardRel,
            ref ammoSpecialRel,
            ref ammoClassRel);
    }
}
