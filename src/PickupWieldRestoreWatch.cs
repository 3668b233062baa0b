/*
 * Keeps a small locked queue of equips to restore after a local pickup merge, and drives that
 * queue from the local player's frame update. ArmLocal adds a record once the merge has committed,
 * using a wielded-slot baseline that TryReadWieldedSlotBaseline read before the carried item was
 * removed. StepLocal lends the current agent to the probe and lets
 * PickupWieldRestorePolicy.RunOnce decide each record, then logs each outcome through Report. The
 * probe reads inventory and backpack state for the policy and makes the only SyncWieldItem call.
 * Queue, step list and the probe's agent are only touched under Gate, and the agent is set only
 * for the span of one RunOnce.
 */
using System;
using System.Collections.Generic;
using Agents;
using LevelGeneration;
using Player;
using SNetwork;
using UnityEngine;

namespace SelroTra.StackProMax;

/// <summary>
/// The in-game side of <see cref="PickupWieldRestorePolicy"/>. It holds the queue, reads the
/// inventory back, and makes the single call into <c>PlayerInventoryBase.SyncWieldItem</c>.
/// </summary>
internal static partial class PickupWieldRestoreWatch
{
    /// <summary>
    /// Guards Queue, Steps, Probe.Agent and _lastStepAt; ArmLocal and StepLocal both take it, so
    /// arming and stepping never touch the queue at the same time.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly PickupWieldRestoreQueue Queue = new();
    /// <summary>
    /// Reused every tick to collect RunOnce's outcomes; it is cleared before and after each run so
    /// no step is reported twice.
    /// </summary>
    private static readonly List<WieldRestoreStep> Steps = new();
    /// <summary>
    /// One shared probe instance whose Agent is filled in only while RunOnce is running.
    /// </summary>
    private static readonly GameWieldRestoreProbe Probe = new();

    /// <summary>
    /// Starts at negative infinity so the first finite clock value always passes the once-per-value
    /// check in StepLocal.
    /// </summary>
    private static float _lastStepAt = float.NegativeInfinity;

    /// <summary>
    /// Records an equip to track after the local merge has committed. <paramref name="baselineWieldedSlot"/>
    /// must have been read *before* the carried instance was removed (see
    /// <see cref="PickupWieldRestoreEntry.BaselineWieldedSlot"/>).
    /// </summary>
    internal static void ArmLocal(
        LG_PickupItem_Sync sync,
        SNet_Player player,
        InventorySlot slot,
        uint itemId,
        int baselineWieldedSlot,
        bool baselineKnown,
        string cause)
    {
        try
        {
            if (sync is null || player is null)
            {
                return;
            }

            // Only the local player's own inventory is tracked.
            if (!player.IsLocal)
            {
                return;
            }

            if (!baselineKnown)
            {
                // Without the baseline, a record would prove nothing.
                Plugin.LogDiagnostic(
                    "wield.restore: the merge could not read the wielded slot before removing the carried item (slot " +
                    ((int)slot) + ", item " + itemId + "), so no record was made and the equip is left to the game as before.");
                return;
            }

            // RecordedAt comes from Now(); if that read failed it is NaN, so every later age is
            // NaN and the policy ends the record on its first tick with ClockUnreadable.
            var entry = new PickupWieldRestoreEntry(
                sync.Pointer,
                player.Pointer,
                itemId,
                (int)slot,
                baselineWieldedSlot,
                Now());

            bool displaced;
            lock (Gate)
            {
                // With QueueDepth (two) records already held, arming a third removes the oldest,
                // and no call is ever made for that displaced record.
                displaced = Queue.Arm(entry);
            }

            if (displaced)
            {
                Plugin.LogDiagnostic(
                    "wield.restore: two merges overlapped, so the older record was displaced (" + cause +
                    "; slot " + (int)slot + ", item " + itemId + "). At most " + PickupWieldRestorePolicy.QueueDepth +
                    " records are tracked.");
            }
            else
            {
                Plugin.LogDiagnostic(
                    "wield.restore.armed: " + cause +
                    "; slot=" + (int)slot + ", item=" + itemId +
                    ", baselineWieldedSlot=" + baselineWieldedSlot + " (read before the carried instance was removed), settle=" +
                    PickupWieldRestorePolicy.SettleSeconds.ToString("F2") + "s, " +
                    "window=" + PickupWieldRestorePolicy.DropAfterSeconds.ToString("F2") + "s.");
            }
        }
        catch (Exception ex)
        {
            // Any failure while recording only logs; no record is added, so the policy never acts
            // for this merge.
            Plugin.LogDiagnostic(
                "wield.restore: the merge could not record its equip (" + ex.GetType().Name +
                "); the game's own behaviour is unchanged.");
        }
    }

    /// <summary>
    /// Drives the queue from the local player's per-frame update, so the call lands on the game's
    /// main thread.
    /// </summary>
    internal static void StepLocal(LocalPlayerAgent agent)
    {
        // A non-finite clock skips the whole tick; queued records stay in place until a readable
        // clock lets them age.
        var now = Now();
        if (!float.IsFinite(now))
        {
            return;
        }

        lock (Gate)
        {
            // Checked under the lock so that the per-value stamp below advances only when there is
            // work to do.
            if (Queue.Count == 0)
            {
                return;
            }

            // At most one step per clock value.
            if (now <= _lastStepAt)
            {
                return;
            }

            _lastStepAt = now;

            // The probe reads this agent's inventory, so each read and the wield call are tied to
            // the agent whose update is running.
            Probe.Agent = agent;
            Steps.Clear();
            try
            {
                // RunOnce walks the records newest-first and removes every record it decides is
                // done, applied or failed, adding one step for each; records still waiting stay
                // queued and produce no step.
                PickupWieldRestorePolicy.RunOnce(now, Queue, Probe, Steps);
            }
            catch (Exception ex)
            {
                // The queue is cleared so a bad state cannot loop.
                Queue.Clear();
                Plugin.LogDiagnostic("wield.restore: the watch failed and dropped every record: " + ex.GetType().Name);
                return;
            }
            finally
            {
                // Cleared in finally, including on the failure path, so the probe holds no agent
                // between ticks and a read outside a tick reports the inventory as unreadable.
                Probe.Agent = null;
            }

            // Steps are logged only after RunOnce has finished walking the queue, in the order
            // RunOnce added them, newest record first.
            for (var i = 0; i < Steps.Count; i++)
            {
                Report(Steps[i]);
            }

            Steps.Clear();
        }
    }

    /// <summary>
    /// Picks a log level by outcome. A confirmed wield goes to info, and an unconfirmed call or an
    /// expiry is throttled to one message per 2 seconds under its own key. A thrown call warns
    /// once, and every other drop goes to the diagnostic log, including an item that could not be
    /// re-resolved, which RunOnce reports as Done.
    /// </summary>
    private static void Report(in WieldRestoreStep step)
    {
        var entry = step.Entry;
        var item = "slot " + entry.Slot + ", item " + entry.ItemId +
            ", baselineWieldedSlot " + entry.BaselineWieldedSlot;

        switch (step.Decision)
        {
            case WieldRestoreDecision.Apply:
                // Applied needs both the Apply decision and a read-back that shows the item in
                // hand right after the call.
                if (step.Applied)
                {
                    Plugin.LogInfo(
                        "wield.restore: the merge left " + item + " in the backpack without an equip, so the game's own " +
                        "PlayerInventoryBase.SyncWieldItem was called once after " + step.WaitedSeconds.ToString("F2") +
                        "s -> WieldedItem=" + step.WieldedAfter + ", m_nextItemToWield=" + step.PendingAfter +
                        " (" + step.Detail + "); nothing else was " +
                        "written (no WieldedSlot/m_wieldedItem assignment, no amount, no interaction).");
                }
                else
                {
                    // One call was made and the read-back does not show the item in hand yet.
                    // Throttled to once per 2s, since several merges in a row can each end this
                    // way.
                    Plugin.LogThrottled(
                        "wield.restore.pending",
                        2f,
                        "wield.restore: " + item + " - the one native SyncWieldItem call was made after " + step.WaitedSeconds.ToString("F2") +
                        "s but the " +
                        "read-back does not show the item in hand yet (WieldedItem=" + step.WieldedAfter +
                        ", m_nextItemToWield=" + step.PendingAfter + "; " + step.Detail + "). The call was not repeated; the game's own wield delay " +
                        "decides the rest.");
                }

                break;

            case WieldRestoreDecision.Threw:
                Plugin.LogWarningOnce(
                    "wield.restore.throw",
                    "wield.restore: the one native SyncWieldItem call for " + item + " threw and was caught (" + step.Detail + "). The item " +
                    "stays in the slot and no value was written by this plugin; select the slot to pick it up by hand.");
                break;

            default:
                // Expired arises only when the item was still in its slot past the drop window,
                // meaning no tick between the settle and the window's end found both the wield
                // guard open and the player enabled; an item missing at that point ends as
                // SlotItemMissing instead.
                if (step.Reason == WieldRestoreDropReason.Expired)
                {
                    Plugin.LogThrottled(
                        "wield.restore.expired",
                        2f,
                        "wield.restore: " + item + " stays in the backpack and was NOT equipped - the native guard stayed closed for the " +
                        "whole " + step.WaitedSeconds.ToString("F2") + "s window (" + step.Detail + "). Nothing was written and nothing is retried; " +
                        "select the slot (5/6) to take it in hand.");
                }
                else
                {
                    Plugin.LogDiagnostic(
                        "wield.restore: dropped the record of " + item + " after " + step.WaitedSeconds.ToString("F2") +
                        "s, reason=" + step.Reason + " (" + step.Detail + "); nothing was called.");
                }

                break;
        }
    }

    /// <summary>
    /// Reads the local player's <c>WieldedSlot</c> for the merge's "before" snapshot.
    /// </summary>
    internal static bool TryReadWieldedSlotBaseline(SNet_Player player, out int wieldedSlot)
    {
        // Set to -1 first so a false return never leaves the out value unset; callers must check
        // the return value, not the slot.
        wieldedSlot = -1;
        try
        {
            if (player == null || !player.IsLocal)
            {
                return false;
            }

            var agent = player.m_playerAgent;
            if (agent is null)
            {
                return false;
            }

            // The agent must cast to PlayerAgent and be locally owned, so only the local player's
            // own inventory supplies the baseline.
            var local = agent.TryCast<PlayerAgent>();
            if (local == null || !local.IsLocallyOwned)
            {
                return false;
            }

            var inventory = local.Inventory;
            if (inventory == null)
            {
                return false;
            }

            // Read before the merge removes the carried instance; the probe later compares this
            // value with the record's slot to tell whether the emptied hand was that slot.
            wieldedSlot = (int)inventory.WieldedSlot;
            return true;
        }
        catch
        {
            // An unreadable slot is not evidence of anything, so the caller leaves the record out.
            return false;
        }
    }

    /// <summary>
    /// realtimeSinceStartup is not scaled by Unity's time scale, so the settle and drop windows are
    /// real seconds; a failed read yields NaN, which StepLocal skips and the policy treats as an
    /// unreadable clock.
    /// </summary>
    private static float Now()
    {
        try
        {
            return Time.realtimeSinceStartup;
        }
        catch
        {
            return float.NaN;
        }
    }

    /// <summary>
    /// The game-backed probe: reads the inventory and makes the single wield call.
    /// </summary>
    private sealed partial class GameWieldRestoreProbe : IWieldRestoreProbe
    {
        internal LocalPlayerAgent? Agent;

        WieldRestoreProbeResult IWieldRestoreProbe.TryRead(in PickupWieldRestoreEntry entry)
            => TryRead(entry);

        bool IWieldRestoreProbe.TrySyncWield(in PickupWieldRestoreEntry entry, out bool wieldedAfter, out bool pendingAfter)
            => TrySyncWield(entry, out wieldedAfter, out pendingAfter);

        /// <summary>
        /// Reads, and never writes, the agent's inventory and the local backpack for one record.
        /// </summary>
        private WieldRestoreProbeResult TryRead(in PickupWieldRestoreEntry entry)
        {
            var agent = Agent;
            var inventory = agent == null ? null : agent.Inventory;
            var backpack = PlayerBackpackManager.LocalBackpack;
            // Any one of the three being missing yields an Unreadable result, which the policy
            // ends at once rather than waiting on.
            if (agent == null || inventory == null || backpack == null)
            {
                return WieldRestoreProbeResult.Unreadable("the local agent, its inventory or the local backpack is not available");
            }

            var item = SlotItem(backpack, entry);
            var equippable = item == null ? null : item.TryCast<ItemEquippable>();
            // m_nextItemToWield is the game's queued equip: if it matches this record's item, a
            // native request is pending; any other non-null value counts as another item queued.
            var queued = inventory.m_nextItemToWield;
            var pending = Same(queued, equippable);
            // The hand this merge emptied is the record's own slot: a baseline on another slot, or
            // a hand that now holds another slot, is the user's choice.
            var handElsewhere = inventory.WieldedItem != null && (int)inventory.WieldedSlot != entry.Slot;
            // Example: a record for slot 3 whose baseline was slot 1 reports a user switch at
            // once, so Decide ends it with UserSwitchedSlot on the first tick.
            return new WieldRestoreProbeResult(
                inventoryReadable: true,
                slotItemPresent: item != null,
                itemIdentityMatches: item != null && item.pItemData.itemID_gearCRC == entry.ItemId,
                itemEquippable: equippable != null,
                wieldedIsItem: Same(inventory.WieldedItem, equippable),
                nativeRequestPending: pending,
                otherItemQueued: queued != null && !pending,
                userSwitchedSlot: entry.BaselineWieldedSlot != entry.Slot || handElsewhere,
                allowedToWield: inventory.AllowedToWield,
                playerEnabled: agent.enabled,
                detail: "WieldedSlot=" + inventory.WieldedSlot + ", slot item=" + (item != null) + ", equippable=" + (equippable != null) +
                        ", queued=" + (queued != null) + ", AllowedToWield=" + inventory.AllowedToWield + ", enabled=" + agent.enabled);
        }

        /// <summary>
        /// Re-resolves the record's own item and makes the one SyncWieldItem call.
        /// </summary>
        private bool TrySyncWield(in PickupWieldRestoreEntry entry, out bool wieldedAfter, out bool pendingAfter)
        {
            // Repeats the slot lookup and the gear id check instead of trusting TryRead, so a slot
            // that changed between the read and the call returns false and nothing is called.
            wieldedAfter = false;
            pendingAfter = false;
            var inventory = Agent == null ? null : Agent.Inventory;
            var backpack = PlayerBackpackManager.LocalBackpack;
            var item = inventory == null || backpack == null ? null : SlotItem(backpack, entry);
            var equippable = item == null || item.pItemData.itemID_gearCRC != entry.ItemId
                ? null
                : item.TryCast<ItemEquippable>();
            if (inventory == null || equippable == null)
            {
                return false;
            }

            // The only write. The read-back just after it may still show the item only as queued,
            // which Report logs as pending without retrying.
            inventory.SyncWieldItem(equippable);
            wieldedAfter = Same(inventory.WieldedItem, equippable);
            pendingAfter = Same(inventory.m_nextItemToWield, equippable);
            return true;
        }

        private static Item? SlotItem(PlayerBackpack backpack, in PickupWieldRestoreEntry entry)
        {
            // A failed lookup or a null holder yields null, which the probe reports as no item in
            // the slot.
            return backpack.TryGetBackpackItem((InventorySlot)entry.Slot, out var held) && held != null
                ? held.Instance
                : null;
        }

        private static bool Same(Item? left, Item? right)
        {
            // Identity is decided by the native Pointer, not by the managed references; either
            // side being null is never a match.
            return left != null && right != null && left.Pointer == right.Pointer;
        }
    }
}
