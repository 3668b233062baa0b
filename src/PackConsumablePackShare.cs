/*
 * Rewrites the relative amount of a health or disinfection give in place, from inside the game's
 * give prefix. Apply first asks PackShareSourcePolicy whether the share belongs to a pack
 * application, using PackApplicationScope's live and armed state plus a wield check. It then
 * consumes the arming, reads the giver's ceiling through PackSupplyShare.PackCapOf and converts
 * with PackSupplyPolicy.NativeRel. The ref amount is written only at the very end, so every early
 * return and every caught failure leaves the game's value as passed.
 */
using System;
using Player;
using UnityEngine;

namespace SelroTra.StackProMax;

/// <summary>
/// The shared enforcement step behind the Health pack and the Disinfection pack patches: pair
/// the pack application scope with the native pack-ceiling conversion, so a patched consumable
/// pack uses the native <c>100</c>-unit share basis instead of the giver's personal one.
/// </summary>
internal static class PackConsumablePackShare
{
    /// <summary>
    /// Runs in a give-share prefix. Consumes the command window only when the giver's share
    /// belongs to a pack application; leaves the share unchanged on a backpack-read failure or
    /// a non-raised ceiling; then converts from the giver's own pack ceiling back to the native
    /// basis when their <c>AMMO_PACK</c> is raised.
    /// </summary>
    /// <returns>True when the amount was converted; false when it was left untouched.</returns>
    internal static bool Apply(Player.PlayerAgent giverAgent, string channel, ref float amountRel)
    {
        try
        {
            // A null giver returns before the scope is touched, so no arming is consumed for it.
            if (giverAgent == null)
            {
                return false;
            }

            // Bind the command to this pack application BEFORE reading its ceiling: a command
            // that cannot be this application's share is not consumed.
            if (PackShareSourcePolicy.Decide(
                    PackApplicationScope.Active,
                    PackApplicationScope.IsArmedFor(giverAgent),
                    IsApplyingResourcePack(giverAgent),
                    PackApplicationScope.Available) != PackShareDecision.Convert)
            {
                // The throttle key includes the channel, so health and disinfection skips are
                // throttled separately, each on a 30-second interval.
                Plugin.LogThrottled(
                    "packsupply.nonpack." + channel,
                    30.0f,
                    channel + ": not converted - no vanilla resource-pack application is running " +
                    "(or just ran) for this giver, so the amount belongs to another source " +
                    "(a syringe, a mod, a direct call) and the game's own value is used unchanged.");
                return false;
            }

            // The arming is spent as soon as the share is bound, before the ceiling is known. It
            // stays spent even when the ceiling turns out not to be raised, or when a later step
            // throws.
            PackApplicationScope.Consume(giverAgent);

            float ceiling = PackSupplyShare.PackCapOf(giverAgent);

            if (!PackSupplyPolicy.NeedsNativeBasis(ceiling))
            {
                return false;
            }

            // Computed as observed share times ceiling over the native ceiling. Example: at a
            // ceiling twice the native one, an observed 0.2 becomes 0.4.
            float native = PackSupplyPolicy.NativeRel(amountRel, ceiling);

            // Exact equality means NativeRel had nothing to change, for example a negative or
            // non-finite share. Nothing is logged and false is returned.
            if (native == amountRel)
            {
                return false;
            }

            // The owner's lookup is read only for the log line. A giver without an owner logs 0,
            // printed in hex like the others.
            ulong giverLookup = giverAgent.Owner != null ? giverAgent.Owner.Lookup : 0UL;

            Plugin.LogDiagnostic(
                $"{channel}: relative amount converted back to the native one-pack basis: giver={giverLookup:X}, " +
                $"ceiling={ceiling:F0}, {amountRel:F4} -> {native:F4} " +
                $"(one application = {StackPolicy.ResourcePackAmmoPerStack:F0} of {AmmoCapPolicy.NativePackAmmoUnits:F0}).");

            // This is the only write to the caller's amount. It comes after logging, so a throw
            // anywhere above leaves the amount as the game passed it.
            amountRel = native;
            return true;
        }
#pragma warning disable CA1031
        catch (Exception ex)
        {
            // Throttled per channel on a 5-second interval. The amount is never reassigned on this
            // path.
            Plugin.LogThrottled(
                "packsupply.convert." + channel,
                5.0f,
                $"The {channel} relative amount could not be converted; the game's own amount was used unchanged: " +
                $"{ex.GetType().Name}: {ex.Message}");
            return false;
        }
#pragma warning restore CA1031
    }

    /// <summary>
    /// Whether the giver currently wields the consumable pack (inventory slot 4).
    /// Read defensively; any failure means the giver is not applying a resource pack.
    /// </summary>
    internal static bool IsApplyingResourcePack(Player.PlayerAgent giverAgent)
    {
        try
        {
            if (giverAgent == null)
            {
                return false;
            }

            PlayerInventoryBase inventory = giverAgent.Inventory;

            if (inventory == null)
            {
                return false;
            }

            ItemEquippable wielded = inventory.WieldedItem;

            if (wielded == null)
            {
                return false;
            }

            // The wielded equippable is read as its Item base to reach its data block.
            Item item = wielded;

            if (item.ItemDataBlock == null)
            {
                return false;
            }

            // True only when the data block files the item under the ResourcePack inventory slot.
            // Any other wielded item, or none, gives false.
            return item.ItemDataBlock.inventorySlot == Player.InventorySlot.ResourcePack;
        }
#pragma warning disable CA1031
        catch (Exception ex)
        {
            // A failed read is counted as not applying. In Decide that can only withhold the wield
            // fallback, never add a conversion.
            Plugin.LogDiagnostic($"the giver's wielded item could not be read: {ex.GetType().Name}");
            return false;
        }
#pragma warning restore CA1031
    }
}
