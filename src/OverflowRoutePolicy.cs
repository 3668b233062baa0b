/*
 * Overflow routes, overflow outcomes and pickup actions; PickupAction keeps two of the
 * OverflowRoute choices and replaces the other two with Merge.
 */
namespace SelroTra.StackProMax
{
    internal enum OverflowRoute
    {
        HandBackToGame,
        VanillaExchange,
        TopUp,
        RefuseKeepItem
    }

    internal enum OverflowOutcome
    {
        NotApplicable,
        Merge,
        TopUp,
        Full
    }

    internal enum PickupAction
    {
        HandBackToGame,
        Merge,
        RefuseKeepItem
    }
}
