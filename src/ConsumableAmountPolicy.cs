/*
 * Decides which reading stands for a consumable slot's carried amount, and whether two stored
 * readings can be compared. Slot 5 prefers a positive shared-pool value and falls back to the
 * item's own value, slot 6 uses only its own item, and any other slot gets None with 0.
 * StoredAmountPolicy treats the enum's default value as "no source".
 */
namespace SelroTra.StackProMax;

internal readonly struct AmountResolution
{
    internal AmountResolution(AmountSource source, float amount)
    {
        Source = source;
        Amount = amount;
    }

    internal AmountSource Source { get; }

    internal float Amount { get; }
}

/// <summary>Picks where a consumable slot's carried amount is read from.</summary>
internal static class ConsumableAmountPolicy
{
    private const int SharedPoolSlot = 5;
    private const int OwnItemSlot = 6;

    internal static AmountResolution Resolve(int pickupSlot, float poolValue, float ownValue, bool hasOwnItem)
    {
        bool ownUsable = hasOwnItem && IsUsable(ownValue);
        float own = ownUsable ? ownValue : 0f;

        switch (pickupSlot)
        {
            case SharedPoolSlot:
                // A zero pool does not win: pool 0 with an own item holding 3 resolves to OwnItem
                // 3.
                if (IsUsable(poolValue) && poolValue > 0f)
                {
                    return new AmountResolution(AmountSource.SharedPool, poolValue);
                }

                return ownUsable
                    ? new AmountResolution(AmountSource.OwnItem, own)
                    : new AmountResolution(AmountSource.None, 0f);
            case OwnItemSlot:
                return ownUsable
                    ? new AmountResolution(AmountSource.OwnItem, own)
                    : new AmountResolution(AmountSource.None, 0f);
            default:
                return new AmountResolution(AmountSource.None, 0f);
        }
    }

    /// <summary>
    /// Zero is usable; NaN, infinities and negatives are not.
    /// </summary>
    internal static bool IsUsable(float value)
    {
        return float.IsFinite(value) && value >= 0f;
    }
}

internal static class StoredAmountPolicy
{
    internal static bool SameSource(AmountSource before, AmountSource after)
    {
        return before != default(AmountSource) && after != default(AmountSource) && before == after;
    }

    /// <summary>
    /// NaN rather than a number when sources differ or the value is not finite, so every numeric
    /// comparison against it is false.
    /// </summary>
    internal static float Comparable(AmountSource before, AmountSource after, float afterValue)
    {
        if (!SameSource(before, after))
        {
            return float.NaN;
        }

        if (!float.IsFinite(afterValue))
        {
            return float.NaN;
        }

        return afterValue;
    }
}
