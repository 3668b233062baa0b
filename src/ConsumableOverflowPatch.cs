/*
 * Restores consumable amounts that the native consumption call clamped down to the slot ceiling,
 * when the configured stack limit allows more. The prefix snapshots the slot, its native pointer,
 * its amount, its cost and its ceiling before the native call. The postfix checks that the same
 * slot is still present and hands both the snapshot and the new values to TryCorrect. TryCorrect
 * approves only when the native outcome equals the clamp of the logical amount. An approved value
 * is written to the slot and to the return value. Faults are logged once and corrections up to a
 * counted limit.
 */
using System.Globalization;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Player;

namespace SelroTra.StackProMax;

internal static class ConsumableOverflowPolicy
{
    internal const int ConsumableAmmoType = 5;

    /// <summary>
    /// Any input it does not fully recognise returns false and leaves corrected at zero, so the
    /// caller keeps the native result. Example: before 12, cost 1, bulletCount -2, cap 6 and limit
    /// 20 give a logical amount of 10. The clamp yields 6, so when both the native result and the
    /// slot read 6, corrected becomes 10.
    /// </summary>
    internal static bool TryCorrect(
        bool consumablesEnabled,
        int consumableStackLimit,
        int ammoType,
        int bulletCount,
        float ammoInPackBefore,
        float costOfBullet,
        float ammoMaxCap,
        float nativeResult,
        float actualAmmoInPack,
        out float corrected)
    {
        corrected = 0f;
        if (!consumablesEnabled) return false;
        if (ammoType != ConsumableAmmoType) return false;
        // Only consumption, where bulletCount is negative, is handled; refills and zero counts
        // pass through unchanged.
        if (bulletCount >= 0) return false;
        if (consumableStackLimit < 1 || consumableStackLimit > StackPolicy.MaximumStackLimit) return false;
        if (!float.IsFinite(ammoInPackBefore) || !float.IsFinite(costOfBullet) ||
            !float.IsFinite(ammoMaxCap) || !float.IsFinite(nativeResult) ||
            !float.IsFinite(actualAmmoInPack))
            return false;
        if (ammoInPackBefore < 0f || costOfBullet <= 0f || ammoMaxCap < 0f) return false;
        // Preserve native vanilla mechanics while the configured cap is not larger.
        if (consumableStackLimit <= ammoMaxCap) return false;

        float logical = ammoInPackBefore + bulletCount * costOfBullet;
        // Extreme live values may round or overflow to infinity. Never "correct"
        // those into a different little float; native consumption remains intact.
        if (!float.IsFinite(logical) || logical <= 0f) return false;
        // A logical amount within the ceiling was never clamped, so the native result already
        // equals it.
        if (logical <= ammoMaxCap) return false;

        float native = Math.Clamp(logical, 0f, ammoMaxCap);
        // Both equality checks confirm that the native call did exactly the clamp and nothing else
        // changed the slot; any other outcome is left alone.
        if (nativeResult != native) return false;
        if (actualAmmoInPack != native) return false;
        corrected = logical;
        return true;
    }
}

internal static partial class ConsumableConsumptionPatch
{
    /// <summary>
    /// Caps the number of correction lines LogCorrection writes in a session.
    /// </summary>
    internal const int DiagnosticLineLimit = 32;

    private static int _diagnosticLines;
    private static int _hookFaultLogged;

    /// <summary>
    /// Snapshot made in the prefix and carried to the postfix as Harmony state; the pointer
    /// identifies the exact native slot it was read from.
    /// </summary>
    internal sealed class ConsumptionCall
    {
        internal InventorySlotAmmo Slot = null!;
        internal nint SlotPointer;
        internal AmmoType AmmoType;
        internal float Before;
        internal float CostOfBullet;
        internal float AmmoMaxCap;
    }

    internal static void Prefix(
        PlayerAmmoStorage __instance,
        AmmoType ammoType,
        int bulletCount,
        out ConsumptionCall? __state)
    {
        __state = null;
        try
        {
            if (__instance == null ||
                ammoType != (AmmoType)ConsumableOverflowPolicy.ConsumableAmmoType ||
                bulletCount >= 0)
            {
                return;
            }
            if (!Plugin.ConsumablesEnabled.Value) return;

            InventorySlotAmmo slot = __instance.GetInventorySlotAmmo(ammoType);
            if (slot == null) return;
            nint pointer;
            // A pointer that cannot be read or is zero means there is no usable native slot, so
            // nothing is captured.
            try { pointer = slot.Pointer; }
            catch (Exception) { return; }
            if (pointer == IntPtr.Zero) return;

            var call = new ConsumptionCall
            {
                Slot = slot,
                SlotPointer = pointer,
                AmmoType = ammoType,
                Before = slot.AmmoInPack,
                CostOfBullet = slot.CostOfBullet,
                AmmoMaxCap = slot.AmmoMaxCap
            };
            // Non-finite snapshot values would fail TryCorrect anyway, so such calls are not
            // captured.
            if (!float.IsFinite(call.Before) || !float.IsFinite(call.CostOfBullet) ||
                !float.IsFinite(call.AmmoMaxCap))
                return;
            __state = call;
        }
        catch (Exception ex) { LogHookFault(ex); }
    }

    /// <summary>
    /// Replaces the native clamp with the logical amount when the pool was above its ceiling, and
    /// only on the slot captured in the prefix.
    /// </summary>
    internal static void Postfix(
        PlayerAmmoStorage __instance,
        AmmoType ammoType,
        int bulletCount,
        ref float __result,
        ConsumptionCall? call)
    {
        if (__instance == null || call == null) return;
        try
        {
            InventorySlotAmmo slot = __instance.GetInventorySlotAmmo(ammoType);
            // A missing slot, or a different one after the native call, means the snapshot no
            // longer applies.
            if (slot == null || slot.Pointer != call.SlotPointer) return;

            if (!ConsumableOverflowPolicy.TryCorrect(
                    Plugin.ConsumablesEnabled!.Value,
                    Plugin.ConsumableStackLimit!.Value,
                    (int)ammoType,
                    bulletCount,
                    call.Before,
                    call.CostOfBullet,
                    call.AmmoMaxCap,
                    __result,
                    slot.AmmoInPack,
                    out float corrected))
                return;

            float native = __result;
            slot.AmmoInPack = corrected;
            __result = corrected;
            // The slot and the return value are set together so they agree; then the storage is
            // flagged for sync and the slot's UI is redrawn.
            __instance.NeedsSync = true;
            __instance.UpdateSlotAmmoUI(slot, 0);
            LogCorrection(call, native, corrected);
        }
        catch (Exception ex) { LogHookFault(ex); }
    }

    private static void LogHookFault(Exception ex)
    {
        ManualLogSource? log = Plugin.PluginLog;
        // Exchange sets the flag and returns its old value, so only the first fault is logged.
        if (log == null || Interlocked.Exchange(ref _hookFaultLogged, 1) != 0) return;
        log.LogWarning("Consumable consumption hook skipped; the native result is kept: " +
                       ex.GetType().Name + ": " + ex.Message);
    }

    private static void LogCorrection(ConsumptionCall call, float nativeResult, float corrected)
    {
        ManualLogSource? log = Plugin.PluginLog;
        if (log == null) return;
        // The counter keeps rising past the limit, so after 32 lines further corrections are
        // silent.
        if (Interlocked.Increment(ref _diagnosticLines) > DiagnosticLineLimit) return;
        log.LogInfo("consumable overflow preserved: before=" + Format(call.Before) +
                    ", native=" + Format(nativeResult) + ", corrected=" + Format(corrected) +
                    ", cost=" + Format(call.CostOfBullet) + ", cap=" + Format(call.AmmoMaxCap) + ".");
    }

    /// <summary>
    /// One decimal place in invariant culture, so log lines read the same on any locale.
    /// </summary>
    private static string Format(float value) => value.ToString("F1", CultureInfo.InvariantCulture);
}
