/*
 * Sizes the consumable slot's AmmoMaxCap of a player storage to the configured stack limit, both
 * from a once-per-second local refresh and right after a merge. EnsureFor picks the managed slot
 * (5 shared pool, else 6 own item), reads that item's data-block stack size as the native ceiling
 * when the storage belongs to the local backpack, and asks ConsumableCeilingPolicy for the target.
 * When the native ceiling cannot be read the cap is only raised, never lowered. The _lastLogged
 * fields hold the state of the previous info line so a new line appears only on change. Every path
 * catches exceptions and reports false.
 */
using System;
using GameData;
using Player;
using UnityEngine;
namespace SelroTra.StackProMax;

/// <summary>Raises the local consumable slot's ceiling to the configured stack limit.</summary>
internal static partial class ConsumableCapGuard
{
    private const float RefreshSeconds = 1f;
    private const AmmoType ConsumableAmmo = AmmoType.CurrentConsumable;
    private const InventorySlot SharedPoolSlot = InventorySlot.Consumable;
    private const InventorySlot OwnItemSlot = InventorySlot.InLevelCarry;

    /// <summary>
    /// Realtime before which RefreshLocalThrottled does nothing; starting at 0 lets the first call
    /// run.
    /// </summary>
    private static float _nextRefreshTime;
    private static bool _lastLoggedNativeKnown;
    private static bool _lastLoggedEnabled;
    private static bool _lastLoggedExpansion;
    /// <summary>
    /// Sentinels no real reading matches, so the first EnsureFor always logs: NearlyEqual against
    /// NaN is false.
    /// </summary>
    private static int _lastLoggedLimit = int.MinValue;
    private static float _lastLoggedCap = float.NaN;
    private static float _lastLoggedNative = float.NaN;

    /// <summary>
    /// For another player's storage the managed slot resolves to -1, which leads to raise-only
    /// sizing.
    /// </summary>
    internal static bool EnsureFor(PlayerAmmoStorage storage, int stackLimit, string reason)
    {
        return EnsureFor(storage, ResolveManagedSlot(storage), stackLimit, reason);
    }

    internal static bool EnsureFor(PlayerAmmoStorage storage, int managedSlot, int stackLimit, string reason)
    {
        try
        {
            if (storage == null)
            {
                return false;
            }

            InventorySlotAmmo slotAmmo = storage.GetInventorySlotAmmo(ConsumableAmmo);
            if (slotAmmo == null)
            {
                return false;
            }

            bool expansion = Plugin.ConsumableExpansionEnabled;
            bool enabled = expansion && Plugin.ConsumablesEnabled != null && Plugin.ConsumablesEnabled.Value;
            int nativeMax = -1;
            // Short-circuit leaves nativeMax at -1 when no slot is managed.
            bool nativeKnown = managedSlot >= 0 && TryReadBlockNativeMax(storage, (InventorySlot)managedSlot, out nativeMax);
            // A block stacking 0 or 1 item is not stackable, so the ceiling stays at max(native,
            // held) instead of the configured capacity.
            if (nativeKnown && !ConsumableCeilingPolicy.IsStackableBlock(nativeMax))
            {
                enabled = false;
            }

            float held = ReadHeld(storage);
            // With no managed slot, nothing held and neither slot occupied there is nothing to
            // size, and the cap is left as it is.
            if (managedSlot < 0 && held <= 0f && !HasConsumableItem(SharedPoolSlot) && !HasConsumableItem(OwnItemSlot))
            {
                return false;
            }

            if (!nativeKnown)
            {
                Plugin.LogWarningOnce("consumablecap.native.unknown", "The native consumable ceiling of slot " + (managedSlot >= 0 ? managedSlot.ToString() : "?") + " cannot be read on this peer (another player's backpack, an empty slot or an unreadable datablock): this slot's AmmoMaxCap is only ever raised from here on and never lowered, so switching [Consumables] off will NOT release it. 原生上限未知，本槽容量只升不降，关掉功能也不会回落，重启游戏后恢复。");
            }

            // Resolve can lower a raised cap back to max(native, held), for example when disabled;
            // ResolveRaiseOnly never returns less than the current cap.
            float ceiling = nativeKnown
                ? ConsumableCeilingPolicy.Resolve(enabled, stackLimit, held, nativeMax)
                : ConsumableCeilingPolicy.ResolveRaiseOnly(enabled, stackLimit, held, slotAmmo.AmmoMaxCap);
            if (!float.IsFinite(ceiling) || ceiling <= 0f)
            {
                return false;
            }

            bool changed = false;
            // Only a change above 0.01 is written, so repeated refreshes do not keep rewriting the
            // native field.
            if (!AmmoCapPolicy.NearlyEqual(ceiling, slotAmmo.AmmoMaxCap))
            {
                slotAmmo.AmmoMaxCap = ceiling;
                changed = true;
            }

            // Logs when the cap was just written or any logged input differs from the previous
            // line; nativeMax goes through the same 0.01 float comparison.
            if (changed
                || !AmmoCapPolicy.NearlyEqual(_lastLoggedCap, slotAmmo.AmmoMaxCap)
                || _lastLoggedLimit != stackLimit
                || _lastLoggedEnabled != enabled
                || _lastLoggedExpansion != expansion
                || !AmmoCapPolicy.NearlyEqual(_lastLoggedNative, nativeMax)
                || _lastLoggedNativeKnown != nativeKnown)
            {
                _lastLoggedLimit = stackLimit;
                _lastLoggedCap = slotAmmo.AmmoMaxCap;
                _lastLoggedNative = nativeMax;
                _lastLoggedNativeKnown = nativeKnown;
                _lastLoggedEnabled = enabled;
                _lastLoggedExpansion = expansion;
                string nativeText = nativeKnown ? nativeMax.ToString("F0") : "unknown(raise-only)";
                string raisedText = nativeKnown ? ConsumableCeilingPolicy.IsRaised(slotAmmo.AmmoMaxCap, nativeMax).ToString() : "n/a";
                Plugin.LogInfo($"consumable ceiling ({reason}): expansion={expansion}, enabled={enabled}, slot={managedSlot}, "
                    + $"limit={stackLimit} items, held={held:F0}, native={nativeText}, "
                    + $"applied AmmoMaxCap={slotAmmo.AmmoMaxCap:F0}, raised={raisedText}.");
            }

            // True only when this call wrote AmmoMaxCap; ConsumableMergeVerify re-reads the cap on
            // true.
            return changed;
        }
        catch (Exception ex)
        {
            Plugin.LogThrottled("consumablecap.apply", 5f, "The consumable ceiling could not be applied for this peer: " + ex.GetType().Name + ": " + ex.Message + " (the merge is not performed without an applied ceiling; the read-back reports anything the slot could not hold).");
            return false;
        }
    }

    /// <summary>
    /// The next time is set before refreshing, so even a failing refresh waits a full second before
    /// the next try.
    /// </summary>
    internal static void RefreshLocalThrottled()
    {
        try
        {
            float now = Time.realtimeSinceStartup;
            if (now < _nextRefreshTime)
            {
                return;
            }

            _nextRefreshTime = now + RefreshSeconds;
            RefreshLocal("local refresh");
        }
        catch (Exception ex)
        {
            Plugin.LogDiagnostic("the local consumable ceiling refresh failed: " + ex.GetType().Name);
        }
    }

    internal static bool RefreshLocal(string reason)
    {
        try
        {
            PlayerBackpack backpack = PlayerBackpackManager.LocalBackpack;
            if (backpack == null || backpack.AmmoStorage == null)
            {
                return false;
            }

            return EnsureFor(backpack.AmmoStorage, CurrentLimit(), reason);
        }
        catch (Exception ex)
        {
            Plugin.LogDiagnostic("the local backpack could not be resolved for the consumable ceiling: " + ex.GetType().Name);
            return false;
        }
    }

    /// <summary>
    /// 5 items while the config entry is unbound.
    /// </summary>
    internal static int CurrentLimit()
    {
        if (Plugin.ConsumableStackLimit != null)
        {
            return Plugin.ConsumableStackLimit.Value;
        }

        return 5;
    }

    /// <summary>
    /// -1 means no readable native max (no item, no instance, no data block, or a throwing call).
    /// </summary>
    private static int BlockMaxOf(PlayerBackpack backpack, InventorySlot slot)
    {
        try
        {
            if (!backpack.TryGetBackpackItem(slot, out BackpackItem item) || item == null || item.Instance == null)
            {
                return -1;
            }

            ItemDataBlock block = item.Instance.ItemDataBlock;
            return block == null ? -1 : block.ConsumableAmmoMax;
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// The consumable slot this storage's ceiling is sized for: 5 when it holds an item, else 6,
    /// else -1. Only the local backpack is read, so another player's storage gives -1.
    /// </summary>
    private static int ResolveManagedSlot(PlayerAmmoStorage storage)
    {
        if (LocalBackpackOwning(storage) == null)
        {
            return -1;
        }

        if (HasConsumableItem(SharedPoolSlot))
        {
            return (int)SharedPoolSlot;
        }

        return HasConsumableItem(OwnItemSlot) ? (int)OwnItemSlot : -1;
    }

    /// <summary>
    /// The data block's stack size of the item in the slot. False for another player's backpack,
    /// an empty slot or an item without a data block, so the caller falls back to raise-only.
    /// </summary>
    private static bool TryReadBlockNativeMax(PlayerAmmoStorage storage, InventorySlot slot, out int nativeMax)
    {
        PlayerBackpack? backpack = LocalBackpackOwning(storage);
        nativeMax = backpack == null ? -1 : BlockMaxOf(backpack, slot);
        return nativeMax >= 0;
    }

    /// <summary>
    /// The local backpack when it owns this storage (compared by native pointer), otherwise null.
    /// </summary>
    private static PlayerBackpack? LocalBackpackOwning(PlayerAmmoStorage storage)
    {
        try
        {
            PlayerBackpack backpack = PlayerBackpackManager.LocalBackpack;
            // Ownership is judged by comparing Pointer values, not the wrapper references.
            return backpack != null && backpack.AmmoStorage != null && storage != null && backpack.AmmoStorage.Pointer == storage.Pointer
                ? backpack
                : null;
        }
        catch (Exception ex)
        {
            Plugin.LogDiagnostic("the backpack owning the consumable storage could not be resolved: " + ex.GetType().Name);
            return null;
        }
    }

    private static bool HasConsumableItem(InventorySlot slot)
    {
        try
        {
            // Always the local backpack, whichever storage the caller is sizing.
            PlayerBackpack backpack = PlayerBackpackManager.LocalBackpack;
            if (backpack == null)
            {
                return false;
            }

            return backpack.TryGetBackpackItem(slot, out BackpackItem item) && item != null && item.Instance != null;
        }
        catch (Exception ex)
        {
            Plugin.LogDiagnostic("the consumable slot content could not be read: " + ex.GetType().Name);
            return false;
        }
    }

    private static float ReadHeld(PlayerAmmoStorage storage)
    {
        try
        {
            float held = storage.GetAmmoInPack(ConsumableAmmo);
            // Negative, NaN or infinite pool readings count as nothing held.
            return float.IsFinite(held) && held > 0f ? held : 0f;
        }
        catch (Exception ex)
        {
            Plugin.LogDiagnostic("the consumable pool could not be read: " + ex.GetType().Name);
            return 0f;
        }
    }
}
