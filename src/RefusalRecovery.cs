/*
 * Selection access, plus outcomes for consuming, reactivating and recovering after a refusal.
 */
namespace SelroTra.StackProMax
{
    internal interface IRefusalSelection
    {
        /// <summary>
        /// Try pattern: the bool says whether the out state was read.
        /// </summary>
        bool TryRead(out RefusalSelectionState state);
        void Unselect();
        void ClearCurrentObject();
        /// <summary>
        /// Besides its bool result, it gives the active and enabled flags through out parameters.
        /// </summary>
        bool Reactivate(out bool isActiveAfter, out bool enabledAfter);
    }

    internal enum RefusalConsumeOutcome
    {
        NotArmed,
        Consumed,
        WrongInteraction,
        WrongOwner,
        Stale,
        Unresolved
    }

    internal enum RefusalReactivation
    {
        None,
        NotNeeded,
        Reactivated,
        Failed,
        Threw,
        Unavailable
    }

    internal enum RefusalRecoveryOutcome
    {
        NotPending,
        Unavailable,
        AlreadyFree,
        SelectionMovedOn,
        ClearedByUnselect,
        ClearedByObjectReset,
        StillSelected,
        Threw
    }
}
