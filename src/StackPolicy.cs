namespace SelroTra.StackProMax;

internal enum StackKind
{
    None = 0,
    ResourcePack = 1,
    Consumable = 2,
}

/// <summary>
/// Outcome of a merge. PickupAmmo is the new stack amount and OverflowAmmo is what did not fit.
/// RemoveExistingItem is true only when nothing overflows.
/// </summary>
internal readonly struct StackPlan
{
    internal StackPlan(StackKind kind, float capacity, float pickupAmmo, float overflowAmmo, bool removeExistingItem)
    {
        Kind = kind;
        Capacity = capacity;
        PickupAmmo = pickupAmmo;
        OverflowAmmo = overflowAmmo;
        RemoveExistingItem = removeExistingItem;
    }

    internal StackKind Kind { get; }
    internal float Capacity { get; }
    internal float PickupAmmo { get; }
    internal float OverflowAmmo { get; }
    internal bool RemoveExistingItem { get; }
}

internal static class StackPolicy
{
    internal const int ResourcePackSlot = 4;
    internal const int ConsumableSlot = 5;
    internal const int InLevelCarrySlot = 6;
    internal const int DefaultStackLimit = 6;
    internal const int MaximumStackLimit = 999;
    /// <summary>
    /// One full resource-pack unit is 20 ammo, so the default limit of 6 gives 120.
    /// </summary>
    internal const float ResourcePackAmmoPerStack = 20f;

    internal static StackKind KindForSlot(int slot)
    {
        return slot switch
        {
            ResourcePackSlot => StackKind.ResourcePack,
            // Slot 6 carries its count on the item itself, but stacks as a consumable too.
            ConsumableSlot or InLevelCarrySlot => StackKind.Consumable,
            _ => StackKind.None,
        };
    }

    /// <summary>
    /// A limit outside 1..999 gives 0, which TryPlan treats as no plan. Resource packs count ammo,
    /// so limit 10 gives 200. Consumables count items, so limit 10 gives 10.
    /// </summary>
    internal static float CapacityFor(StackKind kind, int stackLimit)
    {
        if (stackLimit < 1 || stackLimit > MaximumStackLimit)
        {
            return 0f;
        }

        return kind switch
        {
            StackKind.ResourcePack => stackLimit * ResourcePackAmmoPerStack,
            StackKind.Consumable => stackLimit,
            _ => 0f,
        };
    }

    internal static bool TryPlan(
        int slot,
        bool isHost,
        bool isPickupInteraction,
        bool featureEnabled,
        bool hasBackpackItem,
        bool itemIdsMatch,
        int stackLimit,
        float storedAmmo,
        float incomingAmmo,
        out StackPlan plan)
    {
        // plan stays default on every false return.
        plan = default;
        StackKind kind = KindForSlot(slot);
        if (kind == StackKind.None
            || !isHost
            || !isPickupInteraction
            || !featureEnabled
            || !hasBackpackItem
            || !itemIdsMatch
            || !float.IsFinite(storedAmmo)
            || !float.IsFinite(incomingAmmo)
            || storedAmmo < 0f
            || incomingAmmo <= 0f)
        {
            return false;
        }

        float capacity = CapacityFor(kind, stackLimit);
        if (capacity <= 0f || storedAmmo >= capacity)
        {
            return false;
        }
        float sum = storedAmmo + incomingAmmo;
        // Rejects a sum that overflowed, or an incoming amount too small to change the float.
        if (!float.IsFinite(sum) || sum <= storedAmmo)
        {
            return false;
        }

        // With limit 10, stored 100 and incoming 30 give pickup 130 and no overflow.
        if (sum <= capacity)
        {
            plan = new StackPlan(kind, capacity, sum, 0f, removeExistingItem: true);
            return true;
        }

        // Stored 180 and incoming 30 give pickup 200 and overflow 10, and the existing item is
        // kept.
        plan = new StackPlan(kind, capacity, capacity, sum - capacity, removeExistingItem: false);
        return true;
    }

    /// <summary>
    /// The merge decision behind TryPlan: a full stack and a pickup that would overflow are
    /// refusals of their own, and every other case TryPlan refuses is not applicable.
    /// </summary>
    internal static MergeDecision Evaluate(
        int slot,
        bool isHost,
        bool isPickupInteraction,
        bool featureEnabled,
        bool hasBackpackItem,
        bool itemIdsMatch,
        int stackLimit,
        float storedAmmo,
        float incomingAmmo,
        out StackPlan plan)
    {
        plan = default;
        float capacity = CapacityFor(KindForSlot(slot), stackLimit);
        // TryPlan also refuses a full stack, so the full case is told apart by planning the same
        // pickup into an empty stack: only when that passes is the stored amount the reason.
        if (capacity > 0f && float.IsFinite(storedAmmo) && storedAmmo >= capacity &&
            TryPlan(slot, isHost, isPickupInteraction, featureEnabled, hasBackpackItem, itemIdsMatch, stackLimit, 0f, incomingAmmo, out _))
        {
            return MergeDecision.BlockStackFull;
        }

        if (!TryPlan(slot, isHost, isPickupInteraction, featureEnabled, hasBackpackItem, itemIdsMatch, stackLimit, storedAmmo, incomingAmmo, out StackPlan planned))
        {
            return MergeDecision.NotApplicable;
        }

        // An overflow plan keeps the carried item; the merge only runs when everything fits.
        if (!planned.RemoveExistingItem)
        {
            return MergeDecision.BlockWouldOverflow;
        }

        plan = planned;
        return MergeDecision.Merge;
    }

    /// <summary>Resource-pack ammo as uses of 20 ammo: 120 ammo is 6 uses.</summary>
    internal static float ResourcePackUses(float ammo) => ammo / ResourcePackAmmoPerStack;

    /// <summary>Resource-pack ammo as whole native packs of 100 ammo: 120 ammo is 1.2 packs.</summary>
    internal static float ResourcePackPacks(float ammo) => ammo / AmmoCapPolicy.NativePackAmmoUnits;

    internal static string DescribeKind(StackKind kind) =>
        kind == StackKind.ResourcePack ? "resource pack" : "consumable";
}
