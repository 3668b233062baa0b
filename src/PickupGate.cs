/*
 * Maps a merge decision to what happens to the game's pickup, and to the boolean a Harmony prefix
 * returns. Decide turns both refusal decisions into keeping the item when refusing is possible,
 * and anything unrecognised into handing the pickup to the game. PrefixResult returns false only
 * for RefuseKeepItem, so Merge and HandBackToGame both let the native collect run.
 */
namespace SelroTra.StackProMax;

/// <summary>
/// What this mod does with one vanilla collect after it has judged it.
///
/// <list type="bullet">
///   <item><description><b>Merge ran → the native pickup is cancelled.</b> The carried
///   copy is the single authority.</description></item>
///   <item><description><b>The merge was refused → the item is kept in the world</b>, when
///   refusing is possible; otherwise the native pickup is handed back to the game.</description></item>
/// </list>
/// </summary>
internal static class PickupGate
{
    /// <summary>
    /// These follow Harmony's prefix convention: true lets the original run, false skips it.
    /// </summary>
    internal const bool RunNative = true;

    internal const bool CancelNative = false;

    /// <summary>
    /// The one-argument form assumes refusing is always possible, so both refusal decisions become
    /// RefuseKeepItem.
    /// </summary>
    internal static PickupAction Decide(MergeDecision decision) =>
        Decide(decision, canRefuse: true);

    /// <summary>
    /// The capability-checked form. When refusing is not possible, a refusal hands the pickup
    /// back to the game.
    /// </summary>
    internal static PickupAction Decide(MergeDecision decision, bool canRefuse)
    {
        switch (decision)
        {
            case MergeDecision.Merge:
                return PickupAction.Merge;

            case MergeDecision.BlockStackFull:
            case MergeDecision.BlockWouldOverflow:
                return canRefuse
                    ? PickupAction.RefuseKeepItem
                    : PickupAction.HandBackToGame;

            // Any unlisted MergeDecision value falls through to the game's own pickup.
            default:
                return PickupAction.HandBackToGame;
        }
    }

    /// <summary>
    /// The value a Harmony prefix should return for an action: only a refusal skips the
    /// native call.
    /// </summary>
    internal static bool PrefixResult(PickupAction action) =>
        action != PickupAction.RefuseKeepItem;
}
