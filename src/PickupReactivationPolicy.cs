/*
 * Decides, from an age and one probe snapshot, whether to wait on, drop or revive each recorded
 * pickup, and runs one pass of that over a queue through an IReactivationProbe. Decide and
 * ReasonFor test the same conditions in the same order, so a drop's reported reason matches the
 * check that caused it. RunOnce walks the queue from the end, reads each entry and decides. It
 * removes every entry that is not waiting and adds exactly one ReactivationStep per removal for
 * the caller to report.
 */
using System;
using System.Collections.Generic;

namespace SelroTra.StackProMax;

/// <summary>
/// Decides whether a pickup this client disabled while attempting a collect should be revived, as
/// pure predicates, with no component in reach.
///
/// A local pickup attempt can leave the item still in the world with its interaction disabled,
/// so nobody can collect it.
///
/// <b>Wait</b> comes before <b>Reactivate</b> because the game may re-enable the same component
/// on its own once it decides the collect succeeded. <b>Drop</b> wins whenever the item has left
/// the world or cannot be shown to be the item it was disabled for: such a target is not
/// touched.
/// </summary>
internal static class PickupReactivationPolicy
{
    /// <summary>How many pickups may be tracked at once on this client.</summary>
    internal const int QueueDepth = PickupReactivationQueue.CapacityValue;

    /// <summary>
    /// Time allowed for the game to conclude its own pickup and to re-enable what it disabled, so
    /// revival never competes with it.
    /// </summary>
    internal const float SettleSeconds = 0.35f;

    /// <summary>
    /// How long a record may be waited on before it is dropped as unresolved.
    /// </summary>
    internal const float DropAfterSeconds = 2.0f;

    /// <summary>
    /// What to do with a tracked pickup given how old it is and what it looks like now.
    /// </summary>
    /// <param name="ageSeconds">Seconds since this client's own collect of it was observed.</param>
    internal static ReactivationDecision Decide(float ageSeconds, in ReactivationProbeResult probe)
    {
        // Ages are seconds on the caller's clock. A NaN age from an unreadable clock, or anything
        // past 2 s, drops at once. A negative age, from a record stamped after now, counts as
        // still settling and waits.
        if (!float.IsFinite(ageSeconds) || ageSeconds > DropAfterSeconds)
        {
            return ReactivationDecision.Drop;
        }

        // The probe checks come before the settle wait. An item that left the level, or whose
        // state cannot be read, is dropped even within its first 0.35 s.
        if (!probe.SyncReadable || !probe.PlacedInLevel)
        {
            return ReactivationDecision.Drop;
        }

        // Example: at 0.2 s a placed item waits whatever its flags. At 0.5 s with IsActive false
        // it is reactivated. At 0.5 s with both flags true it is dropped, because the game already
        // re-enabled it.
        if (ageSeconds < SettleSeconds)
        {
            return ReactivationDecision.Wait;
        }

        // Unreachable is tested only after the settle wait, so an interactable that cannot be
        // re-resolved yet is given until the settle time to become reachable.
        if (!probe.InteractableReachable)
        {
            return ReactivationDecision.Drop;
        }

        if (probe.IsUsable)
        {
            return ReactivationDecision.Drop;
        }

        return ReactivationDecision.Reactivate;
    }

    /// <summary>
    /// Follows Decide's order but skips the settle test. It is only asked for a reason after Decide
    /// returned Drop, where that test cannot be the cause. A non-finite age is reported as Unknown,
    /// though Decide drops it just like an expired one.
    /// </summary>
    internal static ReactivationDropReason ReasonFor(float ageSeconds, in ReactivationProbeResult probe)
    {
        if (!float.IsFinite(ageSeconds))
        {
            return ReactivationDropReason.Unknown;
        }

        if (ageSeconds > DropAfterSeconds)
        {
            return ReactivationDropReason.Expired;
        }

        if (!probe.SyncReadable || !probe.PlacedInLevel)
        {
            return ReactivationDropReason.GoneOrPickedUp;
        }

        if (!probe.InteractableReachable)
        {
            return ReactivationDropReason.Unreachable;
        }

        if (probe.IsUsable)
        {
            return ReactivationDropReason.AlreadyActive;
        }

        return ReactivationDropReason.None;
    }

    /// <summary>
    /// Runs the watch once over <paramref name="queue"/>, at a clock reading the caller owns.
    ///
    /// <paramref name="now"/> is an argument rather than a read of the realtime clock so the same
    /// shape can be driven without a game. The clock passed in has to be the one the records were
    /// written with, and it has to advance between calls, or entries stay parked in
    /// <see cref="ReactivationDecision.Wait"/>.
    /// </summary>
    internal static void RunOnce(
        float                       now,
        PickupReactivationQueue     queue,
        IReactivationProbe?         probe,
        IList<ReactivationStep>     steps)
    {
        // With no queue or no step list there is nothing to do and nowhere to report it.
        if (queue == null || steps == null)
        {
            return;
        }

        if (queue.Count == 0)
        {
            return;
        }

        // Without a probe nothing can be proven about any record, so all of them are discarded
        // with no steps and no reports.
        if (probe == null)
        {
            queue.Clear();
            return;
        }

        // Walking from the last index down means RemoveAt only shifts entries already visited, so
        // no entry is skipped or seen twice.
        for (int index = queue.Count - 1; index >= 0; index--)
        {
            PickupReactivationEntry entry = queue[index];
            // Age is measured from the time stored at arm. With the same clock and a later now it
            // only grows, so every record reaches the 2 s expiry.
            float age = now - entry.RecordedAt;

            ReactivationProbeResult probed;

            try
            {
                probed = probe.TryRead(entry);
            }
#pragma warning disable CA1031
            catch (Exception ex)
            {
                // A read that throws is treated as "no longer there" rather than allowed to
                // unwind the whole pass.
                queue.RemoveAt(index);
                // Reported as an Unreachable drop with both flags false, since nothing was read.
                steps.Add(new ReactivationStep(
                    entry,
                    ReactivationDecision.Drop,
                    ReactivationDropReason.Unreachable,
                    age,
                    false,
                    false,
                    "reading the item threw " + ex.GetType().Name + ": " + ex.Message));
                continue;
            }
#pragma warning restore CA1031

            // Decide acts on this pass's snapshot. The revive step below still goes through
            // TryReactivate, which re-resolves the component itself.
            ReactivationDecision decision = Decide(age, probed);

            // A waiting entry stays in place with no step, so the next pass looks at it again.
            if (decision == ReactivationDecision.Wait)
            {
                continue;
            }

            if (decision == ReactivationDecision.Drop)
            {
                queue.RemoveAt(index);
                // A drop carries the flags and detail from this pass's read, and the reason from
                // ReasonFor.
                steps.Add(new ReactivationStep(
                    entry,
                    decision,
                    ReasonFor(age, probed),
                    age,
                    probed.IsActive,
                    probed.IsEnabled,
                    probed.Detail));
                continue;
            }

            bool activeAfter;
            bool enabledAfter;

            try
            {
                if (!probe.TryReactivate(entry, out activeAfter, out enabledAfter))
                {
                    // A false return means nothing was touched. It is reported as an Unreachable
                    // drop, the same as a failed read.
                    queue.RemoveAt(index);
                    steps.Add(new ReactivationStep(
                        entry,
                        ReactivationDecision.Drop,
                        ReactivationDropReason.Unreachable,
                        age,
                        false,
                        false,
                        probed.Detail + "; SetActive(true) could not be called (component not identified)"));
                    continue;
                }
            }
#pragma warning disable CA1031
            catch (Exception ex)
            {
                // A throwing revival is removed and reported as Threw, so the same entry is never
                // retried.
                queue.RemoveAt(index);
                steps.Add(new ReactivationStep(
                    entry,
                    ReactivationDecision.Threw,
                    ReactivationDropReason.None,
                    age,
                    false,
                    false,
                    "SetActive(true) threw " + ex.GetType().Name + ": " + ex.Message +
                    " (" + probed.Detail + ")"));
                continue;
            }
#pragma warning restore CA1031

            // The after flags come from the probe's read-back. The step's Revived requires both,
            // so returning from the call is not counted as success on its own.
            queue.RemoveAt(index);
            steps.Add(new ReactivationStep(
                entry,
                ReactivationDecision.Reactivate,
                ReactivationDropReason.None,
                age,
                activeAfter,
                enabledAfter,
                probed.Detail));
        }
    }
}

internal enum ReactivationDecision
{
    Wait,
    Reactivate,
    Drop,
    Threw
}

internal enum ReactivationDropReason
{
    None,
    GoneOrPickedUp,
    Expired,
    Unreachable,
    AlreadyActive,
    Unknown
}
