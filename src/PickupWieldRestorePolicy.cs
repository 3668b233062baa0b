using System;
using System.Collections.Generic;

namespace SelroTra.StackProMax;

/// <summary>
/// A pickup was folded into a stack that is already held in hand. This record keeps that merge from
/// silently emptying the hand: it asks the game, with one native call, to resume the equip it
/// cancelled.
/// </summary>
internal readonly struct PickupWieldRestoreEntry
{
    internal PickupWieldRestoreEntry(
        nint sync, nint owner, uint itemId, int slot, int baselineWieldedSlot, float recordedAt)
    {
        Sync = sync;
        Owner = owner;
        ItemId = itemId;
        Slot = slot;
        BaselineWieldedSlot = baselineWieldedSlot;
        RecordedAt = recordedAt;
    }

    /// <summary>The merge's <c>LG_PickupItem_Sync</c> runtime pointer.</summary>
    internal nint Sync { get; }

    /// <summary>The local player's runtime pointer.</summary>
    internal nint Owner { get; }

    /// <summary>The carried item's id.</summary>
    internal uint ItemId { get; }

    /// <summary>
    /// The carried item's slot, stored as the int value of InventorySlot.
    /// </summary>
    internal int Slot { get; }

    /// <summary>
    /// The wielded slot, read <i>before</i> the carried instance was removed.
    /// </summary>
    internal int BaselineWieldedSlot { get; }

    /// <summary>On the realtime clock; both the settle and the window are measured from this.</summary>
    internal float RecordedAt { get; }
}

/// <summary>What one queue entry observed about the inventory, read-only.</summary>
internal readonly struct WieldRestoreProbeResult
{
    internal WieldRestoreProbeResult(
        bool inventoryReadable,
        bool slotItemPresent,
        bool itemIdentityMatches,
        bool itemEquippable,
        bool wieldedIsItem,
        bool nativeRequestPending,
        bool otherItemQueued,
        bool userSwitchedSlot,
        bool allowedToWield,
        bool playerEnabled,
        string detail)
    {
        InventoryReadable = inventoryReadable;
        SlotItemPresent = slotItemPresent;
        ItemIdentityMatches = itemIdentityMatches;
        ItemEquippable = itemEquippable;
        WieldedIsItem = wieldedIsItem;
        NativeRequestPending = nativeRequestPending;
        OtherItemQueued = otherItemQueued;
        UserSwitchedSlot = userSwitchedSlot;
        AllowedToWield = allowedToWield;
        PlayerEnabled = playerEnabled;
        Detail = detail;
    }

    internal bool InventoryReadable { get; }
    internal bool SlotItemPresent { get; }
    internal bool ItemIdentityMatches { get; }
    internal bool ItemEquippable { get; }
    internal bool WieldedIsItem { get; }

    internal bool NativeRequestPending { get; }

    internal bool OtherItemQueued { get; }

    internal bool UserSwitchedSlot { get; }

    internal bool AllowedToWield { get; }
    internal bool PlayerEnabled { get; }

    /// <summary>For the log -- never parsed.</summary>
    internal string Detail { get; }

    /// <summary>
    /// Every flag is false, so Decide returns Done at its readability check and ReasonFor reports
    /// InventoryUnreadable.
    /// </summary>
    internal static WieldRestoreProbeResult Unreadable(string detail)
        => new(
            inventoryReadable: false,
            slotItemPresent: false,
            itemIdentityMatches: false,
            itemEquippable: false,
            wieldedIsItem: false,
            nativeRequestPending: false,
            otherItemQueued: false,
            userSwitchedSlot: false,
            allowedToWield: false,
            playerEnabled: false,
            detail);
}

/// <summary>Reads one queue entry's inventory, read-only.</summary>
internal interface IWieldRestoreProbe
{
    /// <summary>
    /// Must only read. A throw here is caught by RunOnce, which drops the entry as Unreachable and
    /// does not retry it.
    /// </summary>
    WieldRestoreProbeResult TryRead(in PickupWieldRestoreEntry entry);

    /// <summary>
    /// The one real-call site: asks the game to wield the entry's own item. Returns <c>false</c>
    /// when the item can no longer be re-resolved from the inventory (so nothing was called).
    /// </summary>
    bool TrySyncWield(in PickupWieldRestoreEntry entry, out bool wieldedAfter, out bool pendingAfter);
}

/// <summary>
/// The outcome of one queue entry in one tick. The caller reports it.
/// </summary>
internal readonly struct WieldRestoreStep
{
    internal WieldRestoreStep(
        in PickupWieldRestoreEntry entry,
        WieldRestoreDecision decision,
        WieldRestoreDropReason reason,
        float waitedSeconds,
        bool wieldedAfter,
        bool pendingAfter,
        string detail)
    {
        Entry = entry;
        Decision = decision;
        Reason = reason;
        WaitedSeconds = waitedSeconds;
        WieldedAfter = wieldedAfter;
        PendingAfter = pendingAfter;
        Detail = detail;
    }

    internal PickupWieldRestoreEntry Entry { get; }
    internal WieldRestoreDecision Decision { get; }
    internal WieldRestoreDropReason Reason { get; }
    internal float WaitedSeconds { get; }

    /// <summary>The read-back after <see cref="WieldRestoreDecision.Apply"/>'s one call.</summary>
    internal bool WieldedAfter { get; }

    internal bool PendingAfter { get; }
    internal string Detail { get; }

    /// <summary>
    /// The call was made and the read-back shows the item in hand.
    /// </summary>
    internal bool Applied => Decision == WieldRestoreDecision.Apply && WieldedAfter;
}

/// <summary>
/// The queue itself, kept separate from the policy so that its bound and its removal order can be
/// tested without an inventory behind them. It is not thread-safe by itself.
/// </summary>
internal sealed class PickupWieldRestoreQueue
{
    /// <summary>
    /// Fixed at QueueDepth. Arm keeps the count at or below it, so the array is never resized.
    /// </summary>
    private readonly PickupWieldRestoreEntry[] _entries = new PickupWieldRestoreEntry[PickupWieldRestorePolicy.QueueDepth];
    private int _count;

    internal int Count => _count;

    internal PickupWieldRestoreEntry this[int index] => _entries[index];

    /// <returns>Whether the queue was full and the oldest record was displaced.</returns>
    internal bool Arm(in PickupWieldRestoreEntry entry)
    {
        var displaced = false;
        // Arm always appends at the end, so index 0 is the oldest. With a depth of 2, a third Arm
        // drops the first record.
        if (_count >= PickupWieldRestorePolicy.QueueDepth)
        {
            RemoveAt(0);
            displaced = true;
        }

        _entries[_count] = entry;
        _count++;
        return displaced;
    }

    internal void RemoveAt(int index)
    {
        // An out-of-range index is a no-op, not an exception.
        if (index < 0 || index >= _count)
        {
            return;
        }

        // Shifting left keeps arrival order, so index 0 stays the oldest after any removal.
        for (var i = index; i < _count - 1; i++)
        {
            _entries[i] = _entries[i + 1];
        }

        _count--;
        // The vacated tail slot is reset so it holds no stale pointers.
        _entries[_count] = default;
    }

    internal void Clear()
    {
        // Only the live prefix is reset. Slots at or past _count are already default.
        for (var i = 0; i < _count; i++)
        {
            _entries[i] = default;
        }

        _count = 0;
    }
}

/// <summary>
/// The pure decision, kept separate from the observation so that the timing and the give-up rules
/// can be tested with no game behind them.
/// </summary>
internal static class PickupWieldRestorePolicy
{
    /// <summary>
    /// How many merges' equips are tracked at once. When the queue is full, the oldest record is
    /// displaced.
    /// </summary>
    internal const int QueueDepth = 2;

    /// <summary>
    /// How long after the merge to wait before the one native call may be made.
    /// </summary>
    internal const float SettleSeconds = 0.2f;

    /// <summary>
    /// After this age a record is dropped without a call.
    /// </summary>
    internal const float DropAfterSeconds = 0.6f;

    /// <summary>
    /// Order matters. Give-up checks that hold at any age come first, so they end a record even
    /// inside the settle, e.g. a user slot switch at 0.1s gives Done, not Wait. The Wait-only
    /// checks come after the window check, so none of them can keep a record past 0.6s. A record
    /// made at 10.0 may first Apply at 10.2 and is dropped after 10.6.
    /// </summary>
    internal static WieldRestoreDecision Decide(float ageSeconds, in WieldRestoreProbeResult probe)
    {
        // The clock could not be read.
        if (!float.IsFinite(ageSeconds))
        {
            return WieldRestoreDecision.Done;
        }

        // An unreadable inventory is given up on rather than waited out.
        if (!probe.InventoryReadable)
        {
            return WieldRestoreDecision.Done;
        }

        // A deliberate slot switch is the user's current intent and supersedes ours.
        if (probe.UserSwitchedSlot)
        {
            return WieldRestoreDecision.Done;
        }

        // Another item queued its own equip.
        if (probe.OtherItemQueued)
        {
            return WieldRestoreDecision.Done;
        }

        // The item is a different one, cannot be equipped, is already in hand, or has its own
        // request pending.
        if (probe.SlotItemPresent)
        {
            if (!probe.ItemIdentityMatches)
            {
                return WieldRestoreDecision.Done;
            }

            if (!probe.ItemEquippable)
            {
                return WieldRestoreDecision.Done;
            }

            if (probe.WieldedIsItem)
            {
                return WieldRestoreDecision.Done;
            }

            if (probe.NativeRequestPending)
            {
                return WieldRestoreDecision.Done;
            }
        }

        // Past the window: give up. This check runs before the missing-item check below, so a
        // record whose item never shows up is not waited on forever.
        if (ageSeconds > DropAfterSeconds)
        {
            return WieldRestoreDecision.Done;
        }

        // An age of exactly 0.2 is past the settle. A negative age, from a clock behind
        // RecordedAt, also waits.
        if (ageSeconds < SettleSeconds)
        {
            return WieldRestoreDecision.Wait;
        }

        // The wield call needs a wieldable item observed.
        if (!probe.SlotItemPresent)
        {
            return WieldRestoreDecision.Wait;
        }

        // The guard is still up: keep waiting, and never write the guard.
        if (!probe.AllowedToWield)
        {
            return WieldRestoreDecision.Wait;
        }

        // A disabled player must not wield.
        if (!probe.PlayerEnabled)
        {
            return WieldRestoreDecision.Wait;
        }

        // Past the settle: make the one native wield call.
        return WieldRestoreDecision.Apply;
    }

    /// <summary>
    /// Names the condition at which a dropped record ended. Returns
    /// <see cref="WieldRestoreDropReason.None"/> when there is no such condition to report.
    /// </summary>
    internal static WieldRestoreDropReason ReasonFor(float ageSeconds, in WieldRestoreProbeResult probe)
    {
        // These checks mirror Decide's order one for one. Keep the two in step, or a drop is
        // reported under the wrong reason. None is returned for records Decide would Wait or Apply
        // on.
        if (!float.IsFinite(ageSeconds))
        {
            return WieldRestoreDropReason.ClockUnreadable;
        }

        if (!probe.InventoryReadable)
        {
            return WieldRestoreDropReason.InventoryUnreadable;
        }

        if (probe.UserSwitchedSlot)
        {
            return WieldRestoreDropReason.UserSwitchedSlot;
        }

        if (probe.OtherItemQueued)
        {
            return WieldRestoreDropReason.UserQueuedAnotherItem;
        }

        if (probe.SlotItemPresent)
        {
            if (!probe.ItemIdentityMatches)
            {
                return WieldRestoreDropReason.ItemIdentityMismatch;
            }

            if (!probe.ItemEquippable)
            {
                return WieldRestoreDropReason.NotEquippable;
            }

            if (probe.WieldedIsItem)
            {
                return WieldRestoreDropReason.AlreadyWielded;
            }

            if (probe.NativeRequestPending)
            {
                return WieldRestoreDropReason.NativeRequestPending;
            }
        }

        if (ageSeconds > DropAfterSeconds)
        {
            // Past the window, a present item means the guard or player state never allowed the
            // call. A missing one means the item was never observed.
            return probe.SlotItemPresent
                ? WieldRestoreDropReason.Expired
                : WieldRestoreDropReason.SlotItemMissing;
        }

        return WieldRestoreDropReason.None;
    }

    /// <summary>
    /// Runs one tick. It walks the queue newest-first and reads each entry once. For each entry it
    /// makes at most one native call per tick. It never writes wield, amount or interaction state
    /// itself.
    /// </summary>
    internal static void RunOnce(
        float now,
        PickupWieldRestoreQueue queue,
        IWieldRestoreProbe probe,
        IList<WieldRestoreStep> steps)
    {
        // Nothing queued or nowhere to report: the queue is left as it is.
        if (queue is null || queue.Count == 0 || steps is null)
        {
            return;
        }

        // With no probe nothing can be read or called, so every record is dropped silently, with
        // no step.
        if (probe is null)
        {
            queue.Clear();
            return;
        }

        // Walking backwards means RemoveAt(i) only shifts entries already visited, so the indexes
        // still to come stay valid.
        for (var i = queue.Count - 1; i >= 0; i--)
        {
            var entry = queue[i];
            var ageSeconds = now - entry.RecordedAt;

            WieldRestoreProbeResult probed;
            try
            {
                probed = probe.TryRead(entry);
            }
            catch (Exception ex)
            {
                // A throwing read ends the entry instead of being retried every tick.
                queue.RemoveAt(i);
                steps.Add(new WieldRestoreStep(
                    entry,
                    WieldRestoreDecision.Done,
                    WieldRestoreDropReason.Unreachable,
                    ageSeconds,
                    wieldedAfter: false,
                    pendingAfter: false,
                    detail: "reading the inventory threw " + ex.GetType().Name + ": " + ex.Message));
                continue;
            }

            var decision = Decide(ageSeconds, probed);

            // Wait keeps the entry untouched for a later tick.
            if (decision == WieldRestoreDecision.Wait)
            {
                continue;
            }

            if (decision == WieldRestoreDecision.Done)
            {
                queue.RemoveAt(i);
                // For Done, the after-values are the probe's own reading, since no call was made.
                steps.Add(new WieldRestoreStep(
                    entry,
                    decision,
                    ReasonFor(ageSeconds, probed),
                    ageSeconds,
                    wieldedAfter: probed.WieldedIsItem,
                    pendingAfter: probed.NativeRequestPending,
                    detail: probed.Detail));
                continue;
            }

            // At most one native call per entry per tick.
            bool wieldedAfter;
            bool pendingAfter;
            try
            {
                // False means nothing was called. The entry is still dropped, since the item
                // cannot be re-resolved.
                if (!probe.TrySyncWield(entry, out wieldedAfter, out pendingAfter))
                {
                    queue.RemoveAt(i);
                    steps.Add(new WieldRestoreStep(
                        entry,
                        WieldRestoreDecision.Done,
                        WieldRestoreDropReason.Unreachable,
                        ageSeconds,
                        wieldedAfter: false,
                        pendingAfter: false,
                        detail: probed.Detail + "; the item could not be re-resolved (nothing was called)"));
                    continue;
                }
            }
            catch (Exception ex)
            {
                // A throwing call is not retried. The entry is dropped and reported as Threw.
                queue.RemoveAt(i);
                steps.Add(new WieldRestoreStep(
                    entry,
                    WieldRestoreDecision.Threw,
                    WieldRestoreDropReason.Threw,
                    ageSeconds,
                    wieldedAfter: false,
                    pendingAfter: false,
                    detail: "SyncWieldItem threw " + ex.GetType().Name + ": " + ex.Message +
                            " (" + probed.Detail + ")"));
                continue;
            }

            // The entry is removed after the call whatever the read-back shows, so each entry gets
            // at most one call in total, not just one per tick. Applied on the step tells whether
            // it landed.
            queue.RemoveAt(i);
            steps.Add(new WieldRestoreStep(
                entry,
                WieldRestoreDecision.Apply,
                WieldRestoreDropReason.None,
                ageSeconds,
                wieldedAfter,
                pendingAfter,
                probed.Detail));
        }
    }
}
