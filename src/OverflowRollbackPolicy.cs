namespace SelroTra.StackProMax;

/// <summary>
/// Decisions around an overflow absorb: whether a slot cap reaches its target, and how much to restore on rollback.
/// </summary>
internal static class OverflowRollbackPolicy
{
    /// <summary>
    /// Whether a finite slot cap holds at least the target, within the merge tolerance.
    /// </summary>
    internal static bool CeilingHolds(float cap, float target)
    {
        if (!float.IsFinite(cap) || !float.IsFinite(target))
        {
            return false;
        }

        // Example: target 120 holds with a cap of 119.6 but not with 119.4.
        return cap >= target - MergeVerificationPolicy.AmountTolerance;
    }

    /// <summary>
    /// Whether the slot's capacity reaches the target before stacking is accepted: passed as it was, passed after the
    /// cap was raised, or blocked.
    /// </summary>
    internal static CapGateOutcome DecideCapGate(float target, float capBefore, float capAfter)
    {
        if (!float.IsFinite(target))
        {
            return CapGateOutcome.Blocked;
        }

        // capBefore is checked first, so a cap that already held reports Passed whatever capAfter
        // reads.
        if (CeilingHolds(capBefore, target))
        {
            return CapGateOutcome.Passed;
        }

        if (!CeilingHolds(capAfter, target))
        {
            return CapGateOutcome.Blocked;
        }

        return CapGateOutcome.RepairedThenPassed;
    }

    /// <summary>
    /// The amount a rollback restores: the incoming amount less whatever the held stack gained over the stored amount,
    /// bounded by the incoming amount. When the held amount is unreadable, the remainder (bounded by the incoming amount)
    /// is returned instead.
    /// </summary>
    internal static float RestoreForRollback(float incoming, float remainder, float stored, float heldAfter)
    {
        // Non-finite or negative inputs count as zero, and the remainder is capped at the incoming
        // amount.
        float inc = float.IsFinite(incoming) && incoming > 0f ? incoming : 0f;
        float rem = float.IsFinite(remainder) && remainder > 0f ? remainder : 0f;
        if (rem > inc)
        {
            rem = inc;
        }

        // Without the held amount it is unknown how much landed, so only the planned remainder is
        // restored.
        if (!float.IsFinite(heldAfter))
        {
            return rem;
        }

        float rec = float.IsFinite(stored) && stored > 0f ? stored : 0f;
        // Example: incoming 100, stored 50, heldAfter 110 gives consumed 60 and a takeback of 40.
        // If the held amount did not rise above stored, the whole incoming is restored.
        float consumed = heldAfter > rec ? heldAfter - rec : 0f;
        float takeback = inc - consumed;
        // A gain larger than the incoming amount restores nothing.
        if (!float.IsFinite(takeback) || takeback < 0f)
        {
            takeback = 0f;
        }

        if (takeback > inc)
        {
            takeback = inc;
        }

        return takeback;
    }
}

/// <summary>
/// Which parts of an overflow rollback were restored.
/// </summary>
internal readonly struct RollbackOutcome
{
    internal RollbackOutcome(bool interactionRestored, bool stateRestored, bool backpackRestored)
    {
        InteractionRestored = interactionRestored;
        StateRestored = stateRestored;
        BackpackRestored = backpackRestored;
    }

    internal bool InteractionRestored { get; }
    internal bool StateRestored { get; }
    internal bool BackpackRestored { get; }

    internal bool Complete => InteractionRestored && StateRestored && BackpackRestored;

    /// <summary>A short description of each part's result.</summary>
    internal string Describe() =>
        "interaction=" + (InteractionRestored ? "ok" : "FAILED") +
        ", state=" + (StateRestored ? "ok" : "FAILED") +
        ", backpack=" + (BackpackRestored ? "ok" : "FAILED");
}
