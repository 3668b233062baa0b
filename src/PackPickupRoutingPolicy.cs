namespace SelroTra.StackProMax;

/// <summary>
/// Maps the exits of one resource-pack world pickup onto the pickup interaction's result and its log category.
/// </summary>
internal static class PackPickupRoutingPolicy
{
    /// <summary>How an exit maps onto the pickup interaction's own result.</summary>
    internal static PickupAction Action(PackPickupExit exit)
    {
        // Only TopUpAlreadyApplied cancels the native pickup; every other exit lets the game run.
        switch (exit)
        {
            case PackPickupExit.TopUpAlreadyApplied:
                // The top-up already moved the amount, so the native pickup is cancelled and the item stays.
                return PickupAction.RefuseKeepItem;
            default:
                return PickupAction.HandBackToGame;
        }
    }

    /// <summary>
    /// The gate's boolean fold of <see cref="Action"/>.
    /// </summary>
    internal static bool PrefixResult(PackPickupExit exit) => PickupGate.PrefixResult(Action(exit));

    internal static bool LetsVanillaRun(PackPickupExit exit) => Action(exit) == PickupAction.HandBackToGame;

    /// <summary>
    /// Always the negation of LetsVanillaRun.
    /// </summary>
    internal static bool CancelsNative(PackPickupExit exit) => Action(exit) != PickupAction.HandBackToGame;

    /// <summary>Maps a local slot fork onto its exit; an unreadable stored amount always maps to UnreadableCarried.</summary>
    internal static PackPickupExit ForFallback(PackFallback fallback, bool storedReadable)
    {
        // An unreadable stored amount takes precedence over whichever fork was chosen.
        if (!storedReadable)
        {
            return PackPickupExit.UnreadableCarried;
        }

        switch (fallback)
        {
            case PackFallback.EmptySlot: return PackPickupExit.EmptySlot;
            case PackFallback.DifferentItem: return PackPickupExit.DifferentItem;
            // Any other fallback value also maps to UnreadableCarried.
            default: return PackPickupExit.UnreadableCarried;
        }
    }

    /// <summary>Maps a ceiling decision onto its exit.</summary>
    internal static PackPickupExit ForCeiling(MergeDecision decision)
    {
        // Every decision other than BlockWouldOverflow maps to CeilingReached.
        return decision == MergeDecision.BlockWouldOverflow
            ? PackPickupExit.WouldExceedCeiling
            : PackPickupExit.CeilingReached;
    }

    /// <summary>
    /// The log category for each exit, one per exit so different exits never share a throttle key.
    /// </summary>
    internal static string Category(PackPickupExit exit)
    {
        switch (exit)
        {
            case PackPickupExit.EmptySlot: return "pickup.handback.empty";
            case PackPickupExit.DifferentItem: return "pickup.handback.swap";
            case PackPickupExit.UnreadableCarried: return "pickup.handback.unreadable";
            case PackPickupExit.AmountUnreadable: return "pickup.handback.amount";
            case PackPickupExit.CeilingReached: return "pickup.ceiling.full";
            case PackPickupExit.WouldExceedCeiling: return "pickup.ceiling.overflow";
            case PackPickupExit.TopUpAlreadyApplied: return "pickup.topup.applied";
            // Exits not listed above all fall here.
            default: return "pickup.topup.aborted";
        }
    }
}
