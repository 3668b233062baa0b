/*
 * Maps what is known after a failed top-up to one of two routes, and only the hand-back to vanilla
 * lets native code run. An attempted carried-amount write outweighs every other input, both here
 * and in the snapshot rule.
 */
using System;

// Pure classifier used after a top-up failure has been seen.
namespace SelroTra.StackProMax
{
    internal enum TopUpFailureRoute
    {
        HandBackToVanilla,
        KeepNativeCancelled
    }

    internal static class TopUpFailureRoutingPolicy
    {
        /// <summary>
        /// Example: with no write attempted, a world amount that may have changed and an
        /// unconfirmed rollback, the result is KeepNativeCancelled; the same inputs with a
        /// confirmed rollback give HandBackToVanilla.
        /// </summary>
        internal static TopUpFailureRoute Decide(
            bool carriedAmountWriteAttempted,
            bool worldAmountMayHaveChanged,
            bool worldRollbackConfirmed)
        {
            if (carriedAmountWriteAttempted)
            {
                return TopUpFailureRoute.KeepNativeCancelled;
            }
            // The rollback flag is ignored when the world amount cannot have changed.
            if (!worldAmountMayHaveChanged)
            {
                return TopUpFailureRoute.HandBackToVanilla;
            }
            if (!worldRollbackConfirmed)
            {
                return TopUpFailureRoute.KeepNativeCancelled;
            }
            return TopUpFailureRoute.HandBackToVanilla;
        }

        internal static bool RunsNative(TopUpFailureRoute route)
        {
            return route == TopUpFailureRoute.HandBackToVanilla;
        }

        // Once a carried write has been attempted, never recreate the old snapshot.
        internal static bool RestoreOriginalSnapshot(StackKind kind, bool carriedAmountWriteAttempted)
        {
            return kind == StackKind.ResourcePack && !carriedAmountWriteAttempted;
        }

        /// <summary>
        /// NaN, infinity or a negative original never confirm; otherwise the read-back must lie
        /// within tolerance on either side.
        /// </summary>
        internal static bool ConfirmsOriginalAmount(float originalAmount, float readBack)
        {
            return float.IsFinite(originalAmount) &&
                   float.IsFinite(readBack) &&
                   originalAmount >= 0f &&
                   Math.Abs(readBack - originalAmount) <= MergeVerificationPolicy.AmountTolerance;
        }
    }
}
