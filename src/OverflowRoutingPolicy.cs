namespace SelroTra.StackProMax;

/// <summary>
/// Decides what happens to a planned overflow, given whether the pickup is local.
/// </summary>
internal static class OverflowRoutingPolicy
{
    /// <summary>Route for one overflow decision together with whether the pickup is local.</summary>
    internal static OverflowRoute Route(OverflowDecision decision, bool localPickup, StackKind kind)
    {
        // For resource packs, a Full slot always uses the native exchange, and a remote top-up
        // goes back to the game. Consumables refuse remote pickups instead.
        if (kind == StackKind.ResourcePack)
        {
            switch (decision.Outcome)
            {
                case OverflowOutcome.TopUp:
                    return localPickup ? OverflowRoute.TopUp : OverflowRoute.HandBackToGame;
                case OverflowOutcome.Full:
                    return OverflowRoute.VanillaExchange;
                default:
                    return OverflowRoute.HandBackToGame;
            }
        }

        switch (decision.Outcome)
        {
            case OverflowOutcome.TopUp:
                // A local pickup tops up; a remote one is refused and keeps its item.
                return localPickup ? OverflowRoute.TopUp : OverflowRoute.RefuseKeepItem;
            case OverflowOutcome.Full:
                // A local pickup lets the native exchange run; a remote one is refused and keeps its item.
                return localPickup ? OverflowRoute.VanillaExchange : OverflowRoute.RefuseKeepItem;
            // Merge and NotApplicable hand back to the game for both kinds.
            default:
                return OverflowRoute.HandBackToGame;
        }
    }
}
