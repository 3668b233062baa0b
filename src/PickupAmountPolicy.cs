/*
 * Verdicts, amount sources, fallbacks, share decisions and exit reasons for pack pickups; each
 * type defaults to its first member.
 */
namespace SelroTra.StackProMax
{
    internal enum PackVanillaVerdict
    {
        Allow,
        RefuseUnreadable,
        RefuseAmountUnknown,
        RefuseOverQuota,
        RefuseWouldLoseCarried
    }

    internal enum AmountSource
    {
        None,
        SharedPool,
        OwnItem
    }

    internal enum IncomingAmountSource
    {
        None,
        State,
        InteractionPayload,
        ItemCopy
    }

    internal enum PackFallback
    {
        EmptySlot,
        UnreadableCarried,
        DifferentItem
    }

    internal enum PackShareDecision
    {
        Skip,
        Convert
    }

    /// <summary>
    /// The first three exits match the three PackFallback cases, and the rest concern amount
    /// reading, the ceiling and the top-up.
    /// </summary>
    internal enum PackPickupExit
    {
        EmptySlot,
        DifferentItem,
        UnreadableCarried,
        AmountUnreadable,
        CeilingReached,
        WouldExceedCeiling,
        TopUpNotStarted,
        TopUpAlreadyApplied
    }
}
