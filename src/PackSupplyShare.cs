/*
 * Converts the standard, special and class shares of one GiveAmmoRel call, for a player or a
 * sentry receiver, all with one ceiling read from the giver's backpack. Unlike the consumable-pack
 * path, no application scope is checked here. Any giver with a raised ceiling has all three shares
 * rescaled. PackCapOf is also the ceiling reader PackConsumablePackShare uses.
 */
using System;
using Player;
using UnityEngine;

namespace SelroTra.StackProMax;

/// <summary>
/// The shared conversion for <c>GiveAmmoRel</c> on two classes: <c>Player.PlayerAgent.GiveAmmoRel</c>
/// and <c>SentryGunInstance.GiveAmmoRel</c>.
///
/// Both give a relative share with the same parameter shape, so one seam plus a distinct
/// Harmony patch per class covers both.
/// </summary>
internal static class PackSupplyShare
{
    /// <summary>
    /// Converts the three relative shares back to the native one-pack basis for the given
    /// giver and emits a diagnostic.
    /// </summary>
    /// <returns>True when any share was converted; false when every share was left untouched.</returns>
    internal static bool Apply(
        Player.PlayerAgent giverAgent,
        string receiverKind,
        ref float ammoStandardRel,
        ref float ammoSpecialRel,
        ref float ammoClassRel)
    {
        try
        {
            if (giverAgent == null)
            {
                return false;
            }

            // Read once, so all three shares are scaled by the same ceiling.
            float ceiling = PackCapOf(giverAgent);

            if (!PackSupplyPolicy.NeedsNativeBasis(ceiling))
            {
                return false;
            }

            // Each share is converted on its own. NativeRel returns a negative or non-finite share
            // unchanged, so one bad share does not stop the other two from converting.
            float nativeStandard = PackSupplyPolicy.NativeRel(ammoStandardRel, ceiling);
            float nativeSpecial = PackSupplyPolicy.NativeRel(ammoSpecialRel, ceiling);
            float nativeClass = PackSupplyPolicy.NativeRel(ammoClassRel, ceiling);

            // Returns false only when all three came back identical. If any one changed, all three
            // are written together below.
            if (nativeStandard == ammoStandardRel && nativeSpecial == ammoSpecialRel && nativeClass == ammoClassRel)
            {
                return false;
            }

            ulong giverLookup = giverAgent.Owner != null ? giverAgent.Owner.Lookup : 0UL;

            Plugin.LogDiagnostic(
                $"pack supply share converted back to the native one-pack basis: receiver={receiverKind}, " +
                $"giver={giverLookup:X}, ceiling={ceiling:F0}, " +
                $"shares {ammoStandardRel:F4}/{ammoSpecialRel:F4}/{ammoClassRel:F4} -> " +
                $"{nativeStandard:F4}/{nativeSpecial:F4}/{nativeClass:F4} (native basis {AmmoCapPolicy.NativePackAmmoUnits:F0}).");

            // Assigned as a group after the log line, so the log shows old and new values. A throw
            // before this point changes none of the shares.
            ammoStandardRel = nativeStandard;
            ammoSpecialRel = nativeSpecial;
            ammoClassRel = nativeClass;
            return true;
        }
#pragma warning disable CA1031
        catch (Exception ex)
        {
            // One fixed key, so failures for player and sentry receivers share a single 5-second
            // throttle.
            Plugin.LogThrottled(
                "packsupply.convert",
                5.0f,
                $"The resource-pack supply share could not be converted; the game's own share was used unchanged: " +
                $"{ex.GetType().Name}: {ex.Message}");
            return false;
        }
#pragma warning restore CA1031
    }

    /// <summary>
    /// The giver's own backpack <c>AMMO_PACK</c> ceiling:
    /// <c>backpack.AmmoStorage.GetInventorySlotAmmo(AmmoType.ResourcePackRel).AmmoMaxCap</c>.
    /// Read defensively; any failure is "no raised ceiling" (0), never a fabricated value.
    /// </summary>
    internal static float PackCapOf(Player.PlayerAgent giverAgent)
    {
        try
        {
            // Without an owner there is no backpack to look up, so 0 is returned.
            if (giverAgent == null || giverAgent.Owner == null)
            {
                return 0.0f;
            }

            PlayerBackpack backpack;

            // A failed lookup and a null backpack both give 0.
            if (!PlayerBackpackManager.TryGetBackpack(giverAgent.Owner, out backpack) || backpack == null)
            {
                return 0.0f;
            }

            if (backpack.AmmoStorage == null)
            {
                return 0.0f;
            }

            InventorySlotAmmo slot = backpack.AmmoStorage.GetInventorySlotAmmo(AmmoType.ResourcePackRel);

            // The slot's AmmoMaxCap is returned as stored, with no range check here.
            // NeedsNativeBasis decides what it means.
            return slot == null ? 0.0f : slot.AmmoMaxCap;
        }
#pragma warning disable CA1031
        catch (Exception ex)
        {
            Plugin.LogDiagnostic($"the giver's pack ceiling could not be read for the supply share: {ex.GetType().Name}");
            return 0.0f;
        }
#pragma warning restore CA1031
    }
}
