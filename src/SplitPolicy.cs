using System;

namespace SelroTra.StackProMax;

/// <summary>
/// What one "split a stack" press would do, as amounts rather than positions.
/// </summary>
internal readonly struct SplitPlan
{
    /// <summary>
    /// Amounts are in the game's ammo units: 20 per pack use, 1 per consumable.
    /// </summary>
    internal SplitPlan(SplitKind kind, float heldAmmo, float dropAmmo, float keepAmmo)
    {
        Kind = kind;
        HeldAmmo = heldAmmo;
        DropAmmo = dropAmmo;
        KeepAmmo = keepAmmo;
    }

    internal SplitKind Kind { get; }

    internal float HeldAmmo { get; }

    /// <summary>Ammo to put on the ground. Rounded up for a resource pack, so an odd remainder goes to the ground.</summary>
    internal float DropAmmo { get; }

    /// <summary>Ammo left in the backpack.</summary>
    internal float KeepAmmo { get; }

    /// <summary>Whole remainder: the source item must go, not shrink to zero.</summary>
    internal bool RemoveHeldItem => KeepAmmo <= 0.0001f;
}

internal static class SplitPolicy
{
    /// <summary>Which split behaviour, if any, a wielded slot gets. Other slots are untouched.</summary>
    internal static SplitKind KindForSlot(int slot)
    {
        // These are the int values of InventorySlot. Slot 4 splits as a pack, and slots 5 and 6 as
        // consumables.
        return slot switch
        {
            StackPolicy.ResourcePackSlot => SplitKind.ResourcePack,
            StackPolicy.ConsumableSlot or StackPolicy.InLevelCarrySlot => SplitKind.Consumable,
            _ => SplitKind.None,
        };
    }

    /// <summary>
    /// The ammo of one use for a split kind.
    /// </summary>
    internal static float AmmoUnitFor(SplitKind kind)
    {
        // A zero unit marks "no split" and makes TryPlan refuse.
        return kind switch
        {
            SplitKind.ResourcePack => StackPolicy.ResourcePackAmmoPerStack,
            SplitKind.Consumable => 1f,
            _ => 0f,
        };
    }

    /// <summary>
    /// Plans a split of <paramref name="heldAmmo"/> for the given kind. A resource pack drops the
    /// rounded-up half of its whole uses, or all of it when only one whole use is held.
    /// Consumables drop the rounded-up half of the stack.
    /// </summary>
    internal static bool TryPlan(SplitKind kind, float heldAmmo, out SplitPlan plan)
    {
        plan = default;
        var ammoUnit = AmmoUnitFor(kind);
        // Rejects unknown kinds as well as NaN, infinite, zero and negative amounts.
        if (ammoUnit <= 0f || !float.IsFinite(heldAmmo) || heldAmmo <= 0f)
        {
            return false;
        }

        if (kind == SplitKind.ResourcePack)
        {
            // Whole uses only, e.g. 35 ammo gives 1 use and 19 ammo gives 0.
            var uses = Math.Floor(heldAmmo / ammoUnit);
            if (uses < 1f)
            {
                return false;
            }

            if (uses < 2f)
            {
                // With a single whole use, everything held is dropped, fraction included, e.g. 35
                // ammo drops 35 and keeps 0. That makes RemoveHeldItem true.
                plan = new SplitPlan(kind, heldAmmo, heldAmmo, 0f);
                return true;
            }

            // Ceiling half of whole uses, still in pack-ammo units.
            var rawDrop = Math.Ceiling(uses / 2d) * ammoUnit;
            // e.g. 100 ammo is 5 uses, so ceil(2.5) = 3 uses and 60 ammo drop, keeping 40. 70 ammo
            // is 3 uses, so 40 drop and 30 stays, leftover fraction included.
            if (rawDrop > heldAmmo)
            {
                rawDrop = heldAmmo;
            }

            if (rawDrop <= 0d)
            {
                return false;
            }

            var drop = (float)rawDrop;
            var keep = heldAmmo - drop;
            if (keep < 0f)
            {
                keep = 0f;
            }

            plan = new SplitPlan(kind, heldAmmo, drop, keep);
            return true;
        }

        // Consumables: ceiling of half a stack (never a zero-ammo drop), still clamped to held.
        var consumableRawDrop = Math.Ceiling(heldAmmo / ammoUnit / 2d) * ammoUnit;
        // e.g. 5 gives ceil(2.5) = 3 dropped and 2 kept. 1 drops 1 and keeps 0. A fractional 0.5
        // gives a ceiling of 1, which is clamped to 0.5.
        if (consumableRawDrop > heldAmmo)
        {
            consumableRawDrop = heldAmmo;
        }

        if (consumableRawDrop <= 0d)
        {
            return false;
        }

        var consumableDrop = (float)consumableRawDrop;
        var consumableKeep = heldAmmo - consumableDrop;
        if (consumableKeep < 0f)
        {
            consumableKeep = 0f;
        }

        plan = new SplitPlan(kind, heldAmmo, consumableDrop, consumableKeep);
        return true;
    }
}
