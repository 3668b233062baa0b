namespace SelroTra.StackProMax;

/// <summary>
/// PickupAmmo is written to the picked-up item. OverflowAmmo stays with the carried item.
/// RemoveExistingItem is true only when everything fits.
/// </summary>
internal readonly struct StackPlan
{
    internal StackPlan(
        StackKind kind,
        float capacity,
        float pickupAmmo,
        float overflowAmmo,
        bool removeExistingItem)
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

internal enum StackKind
{
    None,
    ResourcePack,
    Consumable,
}

internal static class StackPolicy
{
    internal const int ResourcePackSlot = 4;
    internal const int ConsumableSlot = 5;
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
            ConsumableSlot => StackKind.Consumable,
            _ => StackKind.None,
        };
    }

    internal static float CapacityFor(StackKind kind, int stackLimit)
    {
        // Out-of-range limits give zero capacity, which TryPlan treats as "do not merge".
        if (stackLimit < 1 || stackLimit > MaximumStackLimit)
            return 0f;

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
        plan = default;

        StackKind kind = KindForSlot(slot);
        if (kind == StackKind.None ||
            !isHost ||
            !isPickupInteraction ||
            !featureEnabled ||
            !hasBackpackItem ||
            !itemIdsMatch ||
            !float.IsFinite(storedAmmo) ||
            !float.IsFinite(incomingAmmo) ||
            storedAmmo < 0f ||
            incomingAmmo <= 0f)
        {
            return false;
        }

        float capacity = CapacityFor(kind, stackLimit);
        // A stack that is already full is left to the vanilla pickup.
        if (capacity <= 0f || storedAmmo >= capacity)
            return false;

        float combinedAmmo = storedAmmo + incomingAmmo;
        // This also catches an incoming amount too small to change the float sum.
        if (!float.IsFinite(combinedAmmo) || combinedAmmo <= storedAmmo)
            return false;

        if (combinedAmmo <= capacity)
        {
            plan = new StackPlan(
                kind,
                capacity,
                pickupAmmo: combinedAmmo,
                overflowAmmo: 0f,
                removeExistingItem: true);
            return true;
        }

        // Example: stored 100 plus incoming 40 against a capacity of 120 gives pickup 120 and
        // overflow 20. Stored 60 plus 40 gives 100, and the carried item is removed.
        plan = new StackPlan(
            kind,
            capacity,
            pickupAmmo: capacity,
            overflowAmmo: combinedAmmo - capacity,
            removeExistingItem: false);
        return true;
    }
}
