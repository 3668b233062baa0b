namespace SelroTra.StackProMax;

/// <summary>
/// Which stock a resource-pack decision reads: the slot's shared pool, or — when that reads 0 or is unreadable while the
/// carried item's own custom ammo is positive — the item's amount. When both are readable and positive the pool wins.
/// </summary>
internal readonly struct PackHeldAmount
{
    internal PackHeldAmount(
        float amount,
        AmountSource source,
        float pool,
        bool poolReadable,
        float item,
        bool itemReadable)
    {
        Amount = amount;
        Source = source;
        Pool = pool;
        PoolReadable = poolReadable;
        Item = item;
        ItemReadable = itemReadable;
    }

    internal float Amount { get; }
    internal AmountSource Source { get; }
    internal float Pool { get; }
    internal bool PoolReadable { get; }
    internal float Item { get; }
    internal bool ItemReadable { get; }

    /// <summary>The pool reads empty but the carried item does not.</summary>
    internal bool FellBackToItem => Source == AmountSource.OwnItem && PoolReadable && ItemReadable && Pool <= 0f && Item > 0f;

    /// <summary>Two readable, non-zero sources disagree.</summary>
    internal bool SourcesDisagree => PoolReadable && ItemReadable && Pool > 0f && Item > 0f
        && !AmmoCapPolicy.NearlyEqual(Pool, Item);
}

internal static class PackHeldAmountPolicy
{
    /// <summary>
    /// A negative amount is unreadable, the same as NaN.
    /// </summary>
    internal static bool IsReadable(float value) => float.IsFinite(value) && value >= 0f;

    internal static PackHeldAmount Resolve(float pool, float item)
    {
        bool poolReadable = IsReadable(pool);
        bool itemReadable = IsReadable(item);
        float p = poolReadable ? pool : float.NaN;
        float i = itemReadable ? item : float.NaN;

        // Order: positive pool, positive item, zero pool, zero item, none. Example: pool 0 and
        // item 60 gives 60 from the item; pool 80 and item 60 gives 80 from the pool.
        if (poolReadable && pool > 0f)
        {
            return new PackHeldAmount(pool, AmountSource.SharedPool, p, true, i, itemReadable);
        }

        if (itemReadable && item > 0f)
        {
            return new PackHeldAmount(item, AmountSource.OwnItem, p, poolReadable, i, true);
        }

        // Both readable and zero: the pool is reported as the source of an empty stack.
        if (poolReadable)
        {
            return new PackHeldAmount(pool, AmountSource.SharedPool, p, true, i, itemReadable);
        }

        if (itemReadable)
        {
            return new PackHeldAmount(item, AmountSource.OwnItem, p, false, i, true);
        }

        // Neither side is readable: the amount is NaN, which HeldAmountUsable rejects.
        return new PackHeldAmount(float.NaN, AmountSource.None, float.NaN, false, float.NaN, false);
    }
}
