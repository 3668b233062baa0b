/*
 * Confirms that a consumable merge into shared-pool slot 5 of the local player reached the
 * expected count. Arm writes an expectation into a four-entry ring, overwriting the oldest
 * position once it wraps; Step runs on every local-player update and judges each armed entry after
 * 0.01 s. Judging re-reads the pool, re-applies the ceiling through ConsumableCapGuard, then logs
 * verified or clipped. An entry whose read fails is retried until it is 2 s old and then dropped
 * with a note; a bounded key set keeps each clipped combination to one warning.
 */
using System;
using System.Collections.Generic;
using Player;
using SNetwork;
using UnityEngine;
namespace SelroTra.StackProMax;

/// <summary>
/// Reads back the shared consumable pool shortly after a merge and reports when
/// the carried count did not reach the expected amount.
/// </summary>
internal static class ConsumableMergeVerify
{
    /// <summary>
    /// Retry window for failed reads; SettleSeconds is the wait before the first read.
    /// </summary>
    private const float MaxAgeSeconds = 2f;
    private const float SettleSeconds = 0.01f;
    private const int QueueDepth = 4;
    private const int MaxReported = 64;
    private const int SharedPoolSlot = 5;
    private const AmmoType ConsumableAmmo = AmmoType.CurrentConsumable;

    /// <summary>
    /// Keys of clipped reports already warned about.
    /// </summary>
    private static readonly HashSet<string> Reported = new HashSet<string>();
    private static readonly PendingExpectation[] Pending = new PendingExpectation[QueueDepth];

    /// <summary>
    /// _pendingCount lets Step return at once when nothing is armed; _nextPending is the ring
    /// position the next Arm writes.
    /// </summary>
    private static int _pendingCount;
    private static int _nextPending;

    internal static void Arm(SNet_Player player, int slot, float expected, uint itemId)
    {
        try
        {
            if (!float.IsFinite(expected) || expected < 0f)
            {
                return;
            }

            // A null player passes as local; only a known remote player is skipped.
            if (player != null && !player.IsLocal)
            {
                return;
            }

            // Slot 6 is only logged: its count lives in the item's own data, the very value the
            // merge wrote.
            if (slot != SharedPoolSlot)
            {
                Plugin.LogInfo($"consumable merge not read back: slot={slot}, expected={expected:F0} - 槽 6 数量由物品自身自定义数据表示，"
                    + "本机读回与写入同源，无法独立证明原生结果 (this slot's count lives in the item's own custom data, so the amount this merge wrote cannot be confirmed independently on this peer; only the shared-pool slot 5 can).");
                return;
            }

            PendingExpectation entry;
            entry.Armed = true;
            entry.Slot = slot;
            entry.Expected = expected;
            entry.ItemId = itemId;
            entry.ArmedAt = Clock();
            Pending[_nextPending] = entry;
            // Positions wrap 0,1,2,3,0, so a fifth Arm before the first is judged replaces it.
            _nextPending = (_nextPending + 1) % QueueDepth;
            _pendingCount++;
        }
        catch (Exception ex)
        {
            Plugin.LogDiagnostic("the consumable merge expectation could not be armed: " + ex.GetType().Name);
        }
    }

    internal static void Step()
    {
        if (_pendingCount <= 0)
        {
            return;
        }

        float now = Clock();
        if (!float.IsFinite(now))
        {
            return;
        }

        for (int index = 0; index < QueueDepth; index++)
        {
            if (Pending[index].Armed)
            {
                Judge(index, now);
            }
        }
    }

    private static void Judge(int index, float now)
    {
        PendingExpectation entry = Pending[index];
        try
        {
            // An entry armed at 10.000 is first judged after 10.010; until then it stays armed.
            if (now <= entry.ArmedAt + SettleSeconds)
            {
                return;
            }

            PlayerBackpack backpack = PlayerBackpackManager.LocalBackpack;
            PlayerAmmoStorage storage = backpack == null ? null : backpack.AmmoStorage;
            if (storage == null)
            {
                // Expire drops the entry only once it is older than 2 s; before that the next Step
                // retries.
                Expire(index, entry, now, "the local ammo storage is not available");
                return;
            }

            float pool;
            try
            {
                pool = storage.GetAmmoInPack(ConsumableAmmo);
            }
            catch (Exception ex)
            {
                Expire(index, entry, now, "the consumable pool could not be read (" + ex.GetType().Name + ")");
                return;
            }

            bool hasItem = backpack.TryGetBackpackItem((InventorySlot)entry.Slot, entry.ItemId, out BackpackItem item)
                && item != null
                && item.Instance != null;
            float own = hasItem ? item.Instance.GetCustomData().ammo : 0f;
            AmountResolution resolution = ConsumableAmountPolicy.Resolve(entry.Slot, pool, own, hasItem);
            // The default source means neither the pool nor the item gave a usable amount.
            if (resolution.Source == default(AmountSource))
            {
                Expire(index, entry, now, "neither the shared pool nor the slot's own ammo could be read");
                return;
            }

            float actual = resolution.Amount;
            float cap = AmmoCapGuard.CurrentCap(storage, ConsumableAmmo);
            int limit = ConsumableCapGuard.CurrentLimit();
            // The ceiling is re-applied first so the logged cap is the one in force; it is re-read
            // only when EnsureFor wrote it.
            if (ConsumableCapGuard.EnsureFor(storage, entry.Slot, limit, "merge applied"))
            {
                cap = AmmoCapGuard.CurrentCap(storage, ConsumableAmmo);
            }

            // Cleared before any outcome is logged, so each armed merge is judged at most once.
            Clear(index);
            if (resolution.Source != AmountSource.SharedPool)
            {
                Plugin.LogThrottled("consumable.merge.verify", 5f, $"consumable merge could not be judged: slot={entry.Slot}, expected={entry.Expected:F0}, actual={actual:F0} "
                    + $"from {resolution.Source}. The shared consumable pool was not readable, and the slot's own ammo is the value the "
                    + "merge wrote, so this read-back cannot prove the native result either way.");
                return;
            }

            // A shortfall within MergeVerificationPolicy.AmountTolerance counts as reached.
            if (actual >= entry.Expected - MergeVerificationPolicy.AmountTolerance)
            {
                Plugin.LogInfo($"consumable merge verified: slot={entry.Slot}, expected={entry.Expected:F0}, actual={actual:F0}, "
                    + $"AmmoMaxCap={cap:F0}, limit={limit}.");
                return;
            }

            // Key rounds slot, expected, actual and cap to whole numbers, so the same clip warns
            // once until the set resets.
            if (!RememberReported($"consumable.merge.clipped:{entry.Slot}:{entry.Expected:F0}:{actual:F0}:{cap:F0}"))
            {
                return;
            }

            Plugin.LogWarningAlways($"consumable merge CLIPPED: the stack in slot {entry.Slot} was expected to hold {entry.Expected:F0} but holds {actual:F0} - {entry.Expected - actual:F0} consumable(s) short. 物品已被消耗但数量未增加: the picked-up item was "
                + $"consumed by the native pickup while the carried count did not increase (the slot could only hold {cap:F0}, "
                + $"[Consumables] MaxStackCount = {limit}). This line is the report, not a repair: nothing is granted back and "
                + "no ammo pool is written.");
        }
        catch (Exception ex)
        {
            Clear(index);
            Plugin.LogThrottled("consumable.merge.verify", 5f, "the consumable merge could not be read back: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    private static bool RememberReported(string key)
    {
        if (Reported.Contains(key))
        {
            return false;
        }

        // At 64 keys the set is emptied, not trimmed, so earlier combinations can be warned about
        // again.
        if (Reported.Count >= MaxReported)
        {
            Reported.Clear();
            Plugin.LogInfo("consumable merge read-back de-duplication reset: more than " + MaxReported.ToString() + " distinct clipped combinations were reported, so the set was cleared (each combination is still reported once per window).");
        }

        Reported.Add(key);
        return true;
    }

    private static void Expire(int index, PendingExpectation entry, float now, string why)
    {
        if (now - entry.ArmedAt <= MaxAgeSeconds)
        {
            return;
        }

        Clear(index);
        Plugin.LogThrottled("consumable.merge.verify", 5f, $"consumable merge could not be verified: slot={entry.Slot}, expected={entry.Expected:F0}, {why} within {MaxAgeSeconds:F0} s. The merge itself is unchanged; only the read-back is missing.");
    }

    private static void Clear(int index)
    {
        // Clearing an unarmed entry is a no-op, so a double clear does not lower the count twice.
        if (!Pending[index].Armed)
        {
            return;
        }

        Pending[index] = default(PendingExpectation);
        _pendingCount--;
        if (_pendingCount < 0)
        {
            _pendingCount = 0;
        }
    }

    /// <summary>
    /// 0 when the clock throws; Step separately skips a non-finite time.
    /// </summary>
    private static float Clock()
    {
        try
        {
            return Time.realtimeSinceStartup;
        }
        catch
        {
            return 0f;
        }
    }

    private struct PendingExpectation
    {
        internal bool Armed;
        internal int Slot;
        internal float Expected;
        internal uint ItemId;
        internal float ArmedAt;
    }
}
