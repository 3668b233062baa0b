/*
 * Harmony prefix on PlayerAgent.GiveAmmoRel that forwards the giver and the three ref shares to
 * PackSupplyShare.Apply, tagged "PlayerAgent" for its log. It returns void, so the native give
 * always runs afterwards, with the shares rescaled only when Apply converted them.
 */
using HarmonyLib;
using Player;

namespace SelroTra.StackProMax;

/// <summary>
/// Gives a consumable resource pack to another player at the native one-pack share, not the
/// giver's personally raised one.
///
/// <c>GiveAmmoRel</c> turns the relative share into ammo with the receiver's ammo maximum, so a
/// giver whose own <c>AMMO_PACK</c> is raised would hand out a bigger share at the same rel.
/// The ceiling read here does not decide what gets taken — the share itself still comes from
/// the vanilla call — it only returns the share to the vanilla one-pack meaning, and is a no-op
/// at a non-raised ceiling. Any backpack read failure leaves the share unchanged.
/// </summary>
[HarmonyPatch(typeof(Player.PlayerAgent), nameof(Player.PlayerAgent.GiveAmmoRel))]
internal static class PackSupplySharePatch
{
    /// <summary>
    /// Harmony binds these parameters to the patched method's parameters by name, so the names must
    /// match GiveAmmoRel's signature.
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
            "PlayerAgent",
            ref ammoStandardRel,
            ref ammoSpecialRel,
            ref ammoClassRel);
    }
}
