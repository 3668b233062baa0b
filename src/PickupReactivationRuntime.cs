/*
 * Connects the reactivation policy to the game. NoteLocalAttempt runs on a local pickup attempt:
 * it takes the interactable the local player has best-selected, then arms a queue record with the
 * pickup sync, that interactable and a realtime stamp. StepLocal runs on each local player update
 * and does the rest under one lock. It lets PickupReactivationPolicy.RunOnce query
 * GameReactivationProbe to revive or drop records, then logs every resulting step. The probe alone
 * touches game components, and only after TryComponent re-resolves the recorded one.
 */
using System;
using System.Collections.Generic;
using LevelGeneration;

namespace SelroTra.StackProMax;

/// <summary>
/// Seam over the game's pickup components, so the watch logic above has no component reference.
/// </summary>
internal interface IReactivationProbe
{
    /// <summary>
    /// Reads one tracked pickup's current state, resolving the recorded interactable through game
    /// identity before touching anything on it. May throw; the caller owns that.
    /// </summary>
    ReactivationProbeResult TryRead(in PickupReactivationEntry entry);

    /// <summary>
    /// Re-enables the recorded interactable with the game's own <c>SetActive(true)</c>, after one
    /// more identity check. Returns <c>false</c> when no component could be identified, in which
    /// case nothing was touched, and reports the flags as seen afterwards otherwise.
    /// </summary>
    bool TryReactivate(in PickupReactivationEntry entry, out bool isActiveAfter, out bool isEnabledAfter);
}

/// <summary>
/// Observes the local player's own pickup attempts and, only when the attempt ended with the
/// item still in the world and its interaction still disabled, asks the game's own
/// <c>Interact_Base.SetActive(true)</c> to offer it again. Nothing is deleted or destroyed.
/// </summary>
internal static partial class PickupReactivationWatch
{
    /// <summary>
    /// Records one local pickup attempt together with the interactable it was aimed at.
    /// </summary>
    internal static void NoteLocalAttempt(LG_PickupItem_Sync sync, pPickupItemInteraction interaction)
    {
        try
        {
            if (sync == null)
            {
                return;
            }

            // Only an ordinary pickup interaction arms anything.
            if (interaction.type != ePickupItemInteractionType.Pickup)
            {
                return;
            }

            // The item is read here because its CRC and slot go into the record. Without an item
            // nothing is armed.
            Item? item = sync.item;

            if (item == null)
            {
                return;
            }

            // The interactable in reach is resolved the same way the refusal flow resolves it,
            // so both agree about which interactable the attempt was aimed at.
            PlayerInteraction? playerInteraction = PickupRefusalFlow.ResolveInteraction(PickupRefusalFlow.LocalPlayer());

            if (playerInteraction == null)
            {
                return;
            }

            // The record ties this sync to whatever the local player has best-selected at this
            // moment. TryRead later re-resolves it before anything is touched.
            IInteractable? best = playerInteraction.m_bestSelectedInteract;

            if (best == null)
            {
                return;
            }

            // TryCast gives null for an interactable that is not an Interact_Base. Only an
            // Interact_Base has the SetActive the revival calls, so nothing is armed otherwise.
            Interact_Base? target = best.TryCast<Interact_Base>();

            if (target == null)
            {
                return;
            }

            // The wrapper and its native pointer are both kept, so a later identity check can
            // compare against the pointer as it was at arm time.
            WatchTarget watched = new()
            {
                Sync = sync,
                Component = target,
                ComponentPointer = best.Pointer,
            };

            // The sync's native IL2CPP address serves as the record's identity. If Clock() returns
            // NaN the record is still armed, and the first pass drops it as Unknown.
            PickupReactivationEntry entry = new(
                sync.Pointer,
                item.pItemData.itemID_gearCRC,
                (int)item.pItemData.slot,
                Clock(),
                watched);

            bool displaced;

            // Only the queue change is under the lock; the displacement log below runs outside it.
            lock (Gate)
            {
                displaced = Queue.Arm(entry);
            }

            if (displaced)
            {
                Plugin.LogDiagnostic(
                    $"pickup.reactivation: the record ring was full, so the oldest attempt was displaced " +
                    $"(slot {entry.Slot}, item {entry.ItemId}). At most {PickupReactivationPolicy.QueueDepth} " +
                    $"attempts are tracked.");
            }
        }
#pragma warning disable CA1031
        catch (Exception ex)
        {
            // A refusal to arm is safe: the only loss is that this one attempt is not watched.
            Plugin.LogDiagnostic(
                $"pickup.reactivation: the local pickup attempt could not be recorded: {ex.GetType().Name}");
        }
#pragma warning restore CA1031
    }

    /// <summary>
    /// Called once per local player update, on the game's own timeline.
    /// </summary>
    internal static void StepLocal()
    {
        // Read once per update. The repeat guard and every age in this pass use this same value.
        float now = Clock();

        if (!float.IsFinite(now))
        {
            return;
        }

        lock (Gate)
        {
            // An empty queue returns before the guard below is updated, so _lastStepAt moves only
            // on passes that have work.
            if (Queue.Count == 0)
            {
                return;
            }

            // Polled at most once per clock value: a clock that repeats or moves backwards skips
            // the poll.
            if (now <= _lastStepAt)
            {
                return;
            }

            // Example: two updates both reading 12.40 run one pass. A later reading of 12.39 is
            // skipped until the clock passes 12.40.
            _lastStepAt = now;

            // Cleared before the pass, so steps left by an earlier pass that threw are never
            // reported.
            Steps.Clear();

            try
            {
                // Runs under Gate, so a NoteLocalAttempt from another thread waits until this pass
                // and its logging finish.
                PickupReactivationPolicy.RunOnce(now, Queue, Probe, Steps);
            }
#pragma warning disable CA1031
            catch (Exception ex)
            {
                // An unexpected failure in the pass must not leave behind stale target identities
                // to be polled on some later, unrelated tick.
                Queue.Clear();
                Plugin.LogDiagnostic(
                    $"pickup.reactivation: the watch failed and dropped every record: {ex.GetType().Name}");
                return;
            }
#pragma warning restore CA1031

            for (int i = 0; i < Steps.Count; i++)
            {
                ReactivationStep step = Steps[i];
                // Reported while the lock is still held, so logging is serialized with arming.
                Report(in step);
            }

            // Cleared again so the list keeps no entry's Target reference between passes.
            Steps.Clear();
        }
    }

    private static void Report(in ReactivationStep step)
    {
        string where = $"slot {step.Entry.Slot}, item {step.Entry.ItemId}";

        const string cause =
            "a local pickup attempt disabled this item's interaction, but the world item is still " +
            "PlacedInLevel afterwards";

        switch (step.Decision)
        {
            case ReactivationDecision.Reactivate:
                // A reactivate step is logged at info level only when both after flags came back
                // true.
                if (step.Revived)
                {
                    Plugin.LogInfo(
                        $"pickup.reactivated: {where}, waited={step.WaitedSeconds:F2}s, role={(Plugin.IsHost() ? "host" : "client")}, " +
                        $"cause={cause}; SetActive(true) -> IsActive={step.IsActiveAfter}, enabled={step.IsEnabledAfter} " +
                        $"({step.Detail}).");
                    return;
                }

                // The call returning does not promise the interact is usable, so a revival that
                // did not take is reported once.
                // Every failed revival uses this one fixed key.
                Plugin.LogWarningOnce(
                    "pickup.reactivated.failed",
                    $"A pickup left {where} disabled and the revival did not take: SetActive(true) -> IsActive={step.IsActiveAfter}, " +
                    $"enabled={step.IsEnabledAfter} after {step.WaitedSeconds:F2}s ({step.Detail}). The world item is untouched and " +
                    "nothing was merged, but that item may remain un-interactable until it is looked at again.");
                return;

            case ReactivationDecision.Threw:
                // All throwing revivals share one key and a 5-second throttle.
                Plugin.LogThrottled(
                    "pickup.reactivated.throw",
                    5.0f,
                    $"The revival of {where} threw and was caught ({step.Detail}); the item toggles itself again on the next look. " +
                    "Nothing was merged or removed.");
                return;

            default:
                // A drop is the steady state of every ordinary local pickup, so it stays at the
                // diagnostic level.
                Plugin.LogDiagnostic(
                    $"pickup.reactivation: dropped the record of {where} after {step.WaitedSeconds:F2}s, reason={step.Reason}, " +
                    $"IsActive={step.IsActiveAfter}, enabled={step.IsEnabledAfter} ({step.Detail}); nothing was called.");
                return;
        }
    }

    /// <summary>
    /// The realtime clock the records are written and aged with; <c>NaN</c> when it cannot be read.
    /// </summary>
    private static float Clock()
    {
        // realtimeSinceStartup is not scaled by Time.timeScale and keeps running during pauses, so
        // ages are real elapsed seconds.
        try
        {
            return UnityEngine.Time.realtimeSinceStartup;
        }
        catch
        {
            // Any exception becomes NaN. StepLocal skips its pass on NaN, and a record armed with
            // NaN is dropped on its first pass.
            return float.NaN;
        }
    }

    /// <summary>
    /// Guards Queue, Steps and _lastStepAt together; arming and stepping both take it.
    /// </summary>
    private static readonly object Gate = new();

    private static readonly PickupReactivationQueue Queue = new();

    /// <summary>
    /// Reused step buffer for RunOnce; only touched under Gate.
    /// </summary>
    private static readonly List<ReactivationStep> Steps = new();

    /// <summary>
    /// The game-backed probe handed to every RunOnce pass.
    /// </summary>
    private static readonly IReactivationProbe Probe = new GameReactivationProbe();

    /// <summary>
    /// Starts at negative infinity, so the first finite clock reading always passes the repeat
    /// guard.
    /// </summary>
    private static float _lastStepAt = float.NegativeInfinity;

    /// <summary>What arming captured: the component, its pointer at that moment, and the item it was resolved for.</summary>
    private sealed class WatchTarget
    {
        /// <summary>
        /// Set by the object initializer in NoteLocalAttempt after its null checks.
        /// </summary>
        internal LG_PickupItem_Sync Sync = null!;
        internal Interact_Base      Component = null!;
        /// <summary>
        /// The interactable's native pointer at arm time.
        /// </summary>
        internal nint               ComponentPointer;
    }

    private sealed partial class GameReactivationProbe : IReactivationProbe
    {
        public ReactivationProbeResult TryRead(in PickupReactivationEntry entry)
        {
            // An entry with no target, or a target of another type, is unreadable and is dropped.
            if (entry.Target is not WatchTarget watchedTarget)
            {
                return ReactivationProbeResult.Unreadable("no recorded target");
            }

            LG_PickupItem_Sync sync = watchedTarget.Sync;

            if (sync == null)
            {
                return ReactivationProbeResult.Unreadable("the pickup sync component is gone");
            }

            ePickupItemStatus status;

            // A throwing state read becomes an Unreadable result instead of escaping into RunOnce.
            try
            {
                status = sync.GetCurrentState().status;
            }
            catch (Exception ex)
            {
                return ReactivationProbeResult.Unreadable("the pickup state could not be read: " + ex.GetType().Name);
            }

            // Any status other than PlacedInLevel is readable but no longer placed, so ReasonFor
            // files it as GoneOrPickedUp.
            if (status != ePickupItemStatus.PlacedInLevel)
            {
                return new ReactivationProbeResult(
                    syncReadable: true,
                    placedInLevel: false,
                    interactableReachable: false,
                    isActive: false,
                    isEnabled: false,
                    "the item left PlacedInLevel (status=" + status + ")");
            }

            // Placed, but the recorded interactable cannot be re-resolved. It comes back as
            // unreachable with both flags false and is dropped once the settle wait has passed.
            if (!TryComponent(watchedTarget, out Interact_Base? current))
            {
                return ReactivationProbeResult.Placed(
                    false, false, false,
                    "the recorded interactable could not be re-resolved (identity or lifetime)");
            }

            bool isActive;
            bool isEnabled;

            try
            {
                isActive = current.IsActive;
                isEnabled = current.enabled;
            }
            catch (Exception ex)
            {
                return ReactivationProbeResult.Placed(
                    false, false, false,
                    "the interactable's flags could not be read: " + ex.GetType().Name);
            }

            // Reachable, with the real flags. Decide drops it if both are true and revives it if
            // either is false.
            return ReactivationProbeResult.Placed(
                true, isActive, isEnabled, $"IsActive={isActive}, enabled={isEnabled}");
        }

        public bool TryReactivate(in PickupReactivationEntry entry, out bool isActiveAfter, out bool isEnabledAfter)
        {
            isActiveAfter = false;
            isEnabledAfter = false;

            if (entry.Target is not WatchTarget watchedTarget)
            {
                return false;
            }

            // Re-resolved again instead of reusing TryRead's result, as the interface requires
            // before anything is touched.
            if (!TryComponent(watchedTarget, out Interact_Base? current))
            {
                return false;
            }

            // The one primitive this mod calls beyond reading state; nothing is destroyed,
            // deleted, or completed.
            current.SetActive(true);

            // The flags are read back after the call, so the step reports what actually took
            // effect.
            isActiveAfter = current.IsActive;
            isEnabledAfter = current.enabled;
            return true;
        }

        /// <summary>
        /// The recorded component, only while it still exists and its live pointer is the one
        /// captured at arm time.
        /// </summary>
        private static bool TryComponent(WatchTarget target, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out Interact_Base? current)
        {
            current = null;
            Interact_Base component = target.Component;
            if (component == null || component.Pointer != target.ComponentPointer)
            {
                return false;
            }

            current = component;
            return true;
        }
    }
}
