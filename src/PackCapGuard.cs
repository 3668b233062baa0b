/*
 * Keeps the local player's backpack resource-pack slot ceiling in line with the configured stack
 * limit. A postfix on the local player's per-frame update calls the throttled refresh, which runs
 * at most once per RefreshSeconds, finds the local backpack and passes it to EnsureFor with the
 * current limit. EnsureFor reads the carried amount from the slot's pool and from the carried
 * item, resolves a ceiling through PackCeilingPolicy, and writes AmmoMaxCap and BulletsMaxCap only
 * when they differ. Static fields hold the next refresh time and a snapshot of the last logged
 * values, and all callers share them.
 */
using Player;

namespace SelroTra.StackProMax;

/// <summary>
/// Keeps the backpack resource-pack slot's ceiling (<c>AmmoMaxCap</c>, <c>BulletsMaxCap</c>) at the value resolved from the
/// configured stack limit and the carried amount, never lowering it below what is already carried.
/// </summary>
internal static class PackCapGuard
{
    /// <summary>
    /// Minimum gap, in realtime seconds, between two throttled refreshes.
    /// </summary>
    private const float RefreshSeconds = 1f;

    /// <summary>
    /// Realtime moment before which RefreshLocalThrottled returns without work; it starts at 0, so
    /// the first call runs.
    /// </summary>
    private static float _nextRefreshTime;
    /// <summary>
    /// Snapshot of what the last info line reported; any difference from the current values
    /// produces a new line even when no cap was written.
    /// </summary>
    private static int _lastLoggedLimit = int.MinValue;
    private static float _lastLoggedCap = float.NaN;
    private static bool _lastLoggedEnabled;
    private static bool _lastLoggedExpansion;

    /// <summary>True when a storage's resource-pack slot carries a ceiling above the native one pack.</summary>
    internal static bool IsRaised(PlayerAmmoStorage? storage)
    {
        try
        {
            if (storage == null)
            {
                return false;
            }

            var slot = storage.GetInventorySlotAmmo(AmmoType.ResourcePackRel);
            // A slot that is missing counts as not raised.
            return slot != null && PackCeilingPolicy.IsRaised(slot.AmmoMaxCap);
        }
        catch (Exception ex)
        {
            Plugin.LogDiagnostic("the pack ceiling could not be read: " + ex.GetType().Name);
            return false;
        }
    }

    /// <summary>
    /// Writes the resolved ceiling into the backpack's resource-pack slot and reports whether anything changed.
    /// </summary>
    internal static bool EnsureFor(PlayerBackpack? backpack, int stackLimit, string reason)
    {
        try
        {
            var storage = backpack?.AmmoStorage;
            if (storage == null)
            {
                return false;
            }

            // Without a resource-pack slot there is no ceiling to write, so nothing changes.
            var slot = storage.GetInventorySlotAmmo(AmmoType.ResourcePackRel);
            if (slot == null)
            {
                return false;
            }

            bool expansionEnabled = Plugin.ResourcePackExpansionEnabled;
            // The feature counts as enabled only when the expansion is on and the config entry
            // exists and is set; otherwise Resolve gets a nominal capacity of 0.
            bool featureEnabled = expansionEnabled
                && Plugin.ResourcePacksEnabled != null
                && Plugin.ResourcePacksEnabled.Value;

            // The null-forgiving operator holds here because storage came from
            // backpack?.AmmoStorage and was checked for null above.
            var hasItem = backpack!.TryGetBackpackItem(InventorySlot.ResourcePack, out var existing)
                && existing != null
                && existing.Instance != null;
            // Read prefers the slot's pool when it is positive and uses the item's own amount when
            // the pool reads 0, so a full stack whose pool lags is not taken as empty.
            var held = PackHeldAmountReader.Read(storage, existing, hasItem);
            PackHeldAmountDiagnostics.Note(held, "ceiling");
            float heldAmmo = held.Amount;
            if (!PackCeilingPolicy.HeldAmountUsable(heldAmmo))
            {
                // An unreadable amount is not an empty stack: leave the slot's current ceiling untouched.
                var unknownPoolKey = "packcap.pool.unknown";
                var unknownPoolMessage =
                    "The carried amount of this resource-pack slot could not be read (neither the slot's pool nor the " +
                    "carried item), so StackProMax keeps the slot's current AmmoMaxCap (" +
                    slot.AmmoMaxCap.ToString("F0") +
                    ") instead of resolving a new one - nothing is lowered and nothing already carried is trimmed. " +
                    "Pickups are still judged against the configured limit and fail closed while the carried amount is unreadable.";
                Plugin.LogWarningOnce(unknownPoolKey, unknownPoolMessage);
                // Returns false because no cap was written.
                return false;
            }

            // Resolve returns NaN for an unusable amount; the check below also rejects a
            // non-positive ceiling, so the slot is never set to 0 or below.
            float ceiling = PackCeilingPolicy.Resolve(featureEnabled, stackLimit, heldAmmo);
            if (!float.IsFinite(ceiling) || ceiling <= 0f)
            {
                return false;
            }

            bool changed = false;
            // The near-equality test keeps float noise from rewriting the cap and reporting a
            // change every refresh.
            if (!AmmoCapPolicy.NearlyEqual(ceiling, slot.AmmoMaxCap))
            {
                slot.AmmoMaxCap = ceiling;
                changed = true;
            }

            // BulletsMaxCap is derived from the new ceiling and the slot's CostOfBullet, so it
            // must run after AmmoMaxCap is resolved.
            int bulletsMaxCap = PackCeilingPolicy.ResolveBulletsMaxCap(ceiling, slot.CostOfBullet, slot.BulletsMaxCap);
            if (bulletsMaxCap != slot.BulletsMaxCap)
            {
                slot.BulletsMaxCap = bulletsMaxCap;
                changed = true;
            }

            // For example, a changed limit that resolves to the same cap still logs one line,
            // because the snapshot's limit no longer matches.
            if (changed
                || !AmmoCapPolicy.NearlyEqual(_lastLoggedCap, slot.AmmoMaxCap)
                || _lastLoggedLimit != stackLimit
                || _lastLoggedEnabled != featureEnabled
                || _lastLoggedExpansion != expansionEnabled)
            {
                _lastLoggedLimit = stackLimit;
                _lastLoggedCap = slot.AmmoMaxCap;
                _lastLoggedEnabled = featureEnabled;
                _lastLoggedExpansion = expansionEnabled;
                // Used only for the log; overLimit compares the held amount with it, allowing a
                // 0.0001 margin.
                float configuredCapacity = StackPolicy.CapacityFor(StackKind.ResourcePack, stackLimit);
                Plugin.LogInfo(
                    $"pack ceiling ({reason}): expansion={expansionEnabled}, enabled={featureEnabled}, limit={stackLimit} uses, " +
                    $"configuredCapacity={configuredCapacity:F0} ammo (one use = {StackPolicy.ResourcePackAmmoPerStack:F0} ammo), " +
                    $"held={heldAmmo:F0} ammo = {StackPolicy.ResourcePackUses(heldAmmo):F2} uses (source={held.Source}), applied AmmoMaxCap={slot.AmmoMaxCap:F0}, " +
                    $"BulletsMaxCap={slot.BulletsMaxCap} (native one-pack ceiling {AmmoCapPolicy.NativePackAmmoUnits:F0}, " +
                    $"raised={PackCeilingPolicy.IsRaised(slot.AmmoMaxCap)}, " +
                    $"overLimit={(configuredCapacity > 0f && heldAmmo > configuredCapacity + 0.0001f)}).");
            }

            // A stack above the native one pack while the expansion is disabled is kept, not trimmed; say so once.
            if (!expansionEnabled && PackCeilingPolicy.IsRaised(heldAmmo))
            {
                var overLimitKey = "packcap.expansion.disabled.overlimit";
                var message =
                    $"A resource-pack stack of {heldAmmo:F0} units is still carried while the stacking expansion is disabled; the slot's " +
                    $"AmmoMaxCap stays at max(held, native one pack) = {slot.AmmoMaxCap:F0} and is NOT trimmed, so nothing already " +
                    "carried is destroyed. While that ceiling is above the native one pack, a resource pack this player gives to a teammate or to a sentry is still paid on the cap-normalised basis (yield = 20 units x one pack / ceiling, i.e. reduced) because the supply-share conversion is not installed; the drain of the carried stack itself is unaffected.";
                Plugin.LogWarningOnce(overLimitKey, message);
            }

            // True when either AmmoMaxCap or BulletsMaxCap was written.
            return changed;
        }
        catch (Exception ex)
        {
            // Throttled under one key for 5 seconds, so a failing peer cannot log every frame.
            Plugin.LogThrottled("packcap.apply", 5f,
                "The resource-pack ceiling could not be applied for this peer: " + ex.GetType().Name + ": " + ex.Message +
                " (the merge still publishes the amount; anything the slot cannot hold is reported by the merge read-back line).");
            return false;
        }
    }

    internal static void RefreshLocalThrottled()
    {
        try
        {
            float now = UnityEngine.Time.realtimeSinceStartup;
            if (now < _nextRefreshTime)
            {
                return;
            }

            // The next slot is booked before the refresh runs, so a refresh that returns early or
            // fails still waits a full RefreshSeconds.
            _nextRefreshTime = now + RefreshSeconds;
            RefreshLocal("local refresh");
        }
        catch (Exception ex)
        {
            Plugin.LogDiagnostic("the local pack ceiling refresh failed: " + ex.GetType().Name);
        }
    }

    internal static bool RefreshLocal(string reason)
    {
        try
        {
            var backpack = PlayerBackpackManager.LocalBackpack;
            // Before a local player exists there is no local backpack, so the refresh does
            // nothing.
            if (backpack == null || backpack.AmmoStorage == null)
            {
                return false;
            }

            return EnsureFor(backpack, CurrentLimit(), reason);
        }
        catch (Exception ex)
        {
            Plugin.LogDiagnostic("the local backpack could not be resolved for the pack ceiling: " + ex.GetType().Name);
            return false;
        }
    }

    /// <summary>
    /// Falls back to StackPolicy.DefaultStackLimit when the config entry is missing.
    /// </summary>
    internal static int CurrentLimit() => Plugin.ResourcePackStackLimit?.Value ?? StackPolicy.DefaultStackLimit;
}

/// <summary>
/// Re-applies the backpack ceiling, throttled, from the local player's per-frame update.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(LocalPlayerAgent), nameof(LocalPlayerAgent.Update))]
internal static class PackCapRefreshPatch
{
    [HarmonyLib.HarmonyPostfix]
    private static void Postfix(LocalPlayerAgent __instance)
    {
        // Only the local player's update drives the refresh, because it reads only the local
        // backpack.
        if (__instance == null
            || __instance.Owner == null
            || !__instance.Owner.IsLocal)
        {
            return;
        }

        PackCapGuard.RefreshLocalThrottled();
    }
}
