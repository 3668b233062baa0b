/*
 * Two Harmony prefixes, on PlayerAgent.GiveHealth and PlayerAgent.GiveDisinfection, pass the giver
 * and the ref relative amount to PackConsumablePackShare.Apply. Each adds a channel name used in
 * Apply's logs and throttle keys. Both return void, so the game's method always runs afterwards,
 * possibly with a rewritten amount.
 */
using HarmonyLib;
using Player;

namespace SelroTra.StackProMax;

/// <summary>
/// Keeps a consumable health pack given by a player with a raised pack ceiling at the native
/// one-pack share basis. The conversion itself is <see cref="PackConsumablePackShare.Apply"/>.
/// </summary>
[HarmonyPatch(typeof(Player.PlayerAgent), nameof(Player.PlayerAgent.GiveHealth))]
internal static class PackSupplyHealthPatch
{
    /// <summary>
    /// Apply's result is ignored; converted or not, the native GiveHealth proceeds.
    /// </summary>
    [HarmonyPrefix]
    private static void Prefix(Player.PlayerAgent giverAgent, ref float amountRel)
    {
        PackConsumablePackShare.Apply(giverAgent, "health pack supply share", ref amountRel);
    }
}

/// <summary>
/// The consumable disinfection pack's counterpart of
/// <see cref="PackSupplyHealthPatch"/> — the same share basis, the same freshness binding.
/// </summary>
[HarmonyPatch(typeof(Player.PlayerAgent), nameof(Player.PlayerAgent.GiveDisinfection))]
internal static class PackSupplyDisinfectionPatch
{
    [HarmonyPrefix]
    private static void Prefix(Player.PlayerAgent giverAgent, ref float amountRel)
    {
        PackConsumablePackShare.Apply(giverAgent, "disinfection pack supply share", ref amountRel);
    }
}
