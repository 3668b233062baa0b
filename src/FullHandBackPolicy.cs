namespace SelroTra.StackProMax;

/// <summary>
/// What was recorded when a resource pack or consumable was handed back to the game with a full hand, so the outcome
/// can be classified afterwards.
/// </summary>
internal readonly struct FullHandBackRecord
{
    internal FullHandBackRecord(bool armed, nint sync, int slot, uint itemId, StackKind kind,
        float heldBefore, float itemAmmoBefore, float incomingAmmo, float capacity, float armedAt)
    {
        Armed = armed;
        Sync = sync;
        Slot = slot;
        ItemId = itemId;
        Kind = kind;
        HeldBefore = heldBefore;
        ItemAmmoBefore = itemAmmoBefore;
        IncomingAmmo = incomingAmmo;
        Capacity = capacity;
        ArmedAt = armedAt;
    }

    internal bool Armed { get; }
    internal nint Sync { get; }
    internal int Slot { get; }
    internal uint ItemId { get; }
    internal StackKind Kind { get; }

    /// <summary>The held amount at the hand-back.</summary>
    internal float HeldBefore { get; }

    /// <summary>The world copy's own amount at the hand-back.</summary>
    internal float ItemAmmoBefore { get; }

    /// <summary>The incoming amount.</summary>
    internal float IncomingAmmo { get; }

    internal float Capacity { get; }
    internal float ArmedAt { get; }
}

internal static class FullHandBackPolicy
{
    internal const float DefaultMaxAgeSeconds = 0.5f;

    /// <summary>
    /// Returns default (Armed false) for a negative or non-finite held amount, a non-positive
    /// incoming amount, a non-finite time, or a non-mergeable kind. itemAmmoBefore and capacity are
    /// stored unchecked.
    /// </summary>
    internal static FullHandBackRecord Arm(nint sync, int slot, uint itemId, StackKind kind,
        float heldBefore, float itemAmmoBefore, float incomingAmmo, float capacity, float now)
    {
        if (!float.IsFinite(heldBefore) || heldBefore < 0f)
        {
            return default;
        }

        if (!float.IsFinite(incomingAmmo) || incomingAmmo <= 0f)
        {
            return default;
        }

        if (!float.IsFinite(now))
        {
            return default;
        }

        // Only the two mergeable kinds are tracked.
        if (kind != StackKind.ResourcePack && kind != StackKind.Consumable)
        {
            return default;
        }

        return new FullHandBackRecord(true, sync, slot, itemId, kind, heldBefore, itemAmmoBefore, incomingAmmo, capacity, now);
    }

    /// <summary>
    /// Hands out the record only when it is armed for this sync and its age is within
    /// [0, maxAge]; otherwise consumed is default.
    /// </summary>
    internal static bool TryConsume(FullHandBackRecord record, nint sync, float now, float maxAge, out FullHandBackRecord consumed)
    {
        consumed = record.Armed && record.Sync == sync && PackShareSourcePolicy.IsFresh(now, record.ArmedAt, maxAge)
            ? record
            : default;
        return consumed.Armed;
    }

    /// <summary>
    /// Classifies what actually happened: whether the pool or the item amount moved, and whether the world item is still
    /// present.
    /// </summary>
    internal static FullHandBackOutcome Classify(float poolBefore, float poolAfter, float itemAmmoBefore, float itemAmmoAfter, bool worldItemPresent)
    {
        // Each side is judged only when both of its reads are finite, so one unreadable side does
        // not block the other.
        bool poolReadable = float.IsFinite(poolBefore) && float.IsFinite(poolAfter);
        bool itemReadable = float.IsFinite(itemAmmoBefore) && float.IsFinite(itemAmmoAfter);

        if (!poolReadable && !itemReadable)
        {
            return FullHandBackOutcome.NotReadable;
        }

        // Changes within the merge tolerance count as unmoved.
        bool poolMoved = poolReadable && System.Math.Abs(poolAfter - poolBefore) > MergeVerificationPolicy.AmountTolerance;
        bool itemMoved = itemReadable && System.Math.Abs(itemAmmoAfter - itemAmmoBefore) > MergeVerificationPolicy.AmountTolerance;
        // An amount moved: Swapped if the world item is still present, SlotOnly if it is gone.
        if (poolMoved || itemMoved)
        {
            return worldItemPresent ? FullHandBackOutcome.Swapped : FullHandBackOutcome.SlotOnly;
        }

        // Nothing moved and the item is gone: ConsumedWithoutSwap, the only outcome IsLoss treats
        // as a loss.
        return worldItemPresent ? FullHandBackOutcome.Untouched : FullHandBackOutcome.ConsumedWithoutSwap;
    }

    /// <summary>Only the consumed-without-swap case counts as a loss.</summary>
    internal static bool IsLoss(FullHandBackOutcome outcome) => outcome == FullHandBackOutcome.ConsumedWithoutSwap;
}
