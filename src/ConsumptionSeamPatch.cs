/*
 * Hooks the native ammo-pool update with a single prefix and postfix, and routes each call by ammo
 * type to the consumable or resource-pack handler. The prefix stores the chosen handler's snapshot
 * in Harmony's state object. The snapshot's runtime type then picks which postfix runs, so a call
 * captured for one pool cannot reach the other pool's correction. The first few calls per pool and
 * the first few consumption results are also written to the log. A dispatch fault is logged once,
 * and the native result stands.
 */
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Gear;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using LevelGeneration;
using Player;

namespace SelroTra.StackProMax;

[HarmonyPatch(typeof(PlayerAmmoStorage), nameof(PlayerAmmoStorage.UpdateBulletsInPack))]
internal static class ConsumptionSeamPatch
{
    internal const int TraceLineLimit = 8;
    internal const int TraceLineLimitPerPool = 4;
    /// <summary>
    /// Matches the opening words of the lines TraceFirstCalls writes; ResultTraceNeedle matches
    /// those written by TraceResult.
    /// </summary>
    internal const string TraceNeedle = "consumption seam call:";
    internal const int ResultTraceLineLimit = 8;
    internal const string ResultTraceNeedle = "consumption seam result:";

    /// <summary>
    /// Each pool has its own counter, so heavy traffic on one pool cannot use up the other pool's
    /// trace lines.
    /// </summary>
    private static int _traceLinesConsumable;
    private static int _traceLinesPack;
    private static int _resultTraceLines;
    private static int _dispatchFaultLogged;

    [HarmonyPrefix]
    private static void Prefix(
        PlayerAmmoStorage __instance,
        AmmoType ammoType,
        int bulletCount,
        out object? __state)
    {
        __state = null;
        // Any fault resets the state to null, so the postfix makes no correction after a partial
        // prefix.
        try
        {
            if (__instance == null) return;
            // Other ammo types leave the state null, so for them the postfix only traces the
            // result.
            int type = (int)ammoType;
            if (type == ConsumableOverflowPolicy.ConsumableAmmoType)
            {
                ConsumableConsumptionPatch.Prefix(__instance, ammoType, bulletCount, out var call);
                // A null capture is still traced, showing captured=False for calls that the
                // handler declined.
                __state = call;
                TraceFirstCalls(__instance, type, bulletCount, call != null,
                    Plugin.ConsumablesEnabled, Plugin.ConsumableStackLimit, ref _traceLinesConsumable);
            }
            else if (type == ResourcePackOverflowPolicy.ResourcePackAmmoType)
            {
                ResourcePackConsumptionPatch.Prefix(__instance, ammoType, bulletCount, out var call);
                __state = call;
                TraceFirstCalls(__instance, type, bulletCount, call != null,
                    Plugin.ResourcePacksEnabled, Plugin.ResourcePackStackLimit, ref _traceLinesPack);
            }
        }
        catch (Exception ex) { __state = null; LogDispatchFault(ex); }
    }

    [HarmonyPostfix]
    private static void Postfix(
        PlayerAmmoStorage __instance,
        AmmoType ammoType,
        int bulletCount,
        ref float __result,
        object? __state)
    {
        // The native value is saved before dispatch so that the trace can tell whether a handler
        // replaced it.
        float nativeResult = __result;
        try
        {
            if (__state is ConsumableConsumptionPatch.ConsumptionCall consumable)
                ConsumableConsumptionPatch.Postfix(__instance, ammoType, bulletCount, ref __result, consumable);
            else if (__state is ResourcePackConsumptionPatch.ConsumptionCall pack)
                ResourcePackConsumptionPatch.Postfix(__instance, ammoType, bulletCount, ref __result, pack);
        }
        catch (Exception ex) { LogDispatchFault(ex); }
        finally
        {
            // Runs in finally so that consumption results are traced even when a handler throws;
            // non-negative counts are not traced.
            if (bulletCount < 0)
                TraceResult(__instance, ammoType, bulletCount, nativeResult, __result, __state);
        }
    }

    private static void TraceFirstCalls(
        PlayerAmmoStorage storage,
        int ammoType,
        int bulletCount,
        bool captured,
        ConfigEntry<bool> enabledEntry,
        ConfigEntry<int> limitEntry,
        ref int counter)
    {
        ManualLogSource? log = Plugin.PluginLog;
        // The counter is incremented first and then compared, so calls past the fourth on a pool
        // return without reading the slot.
        if (log == null || System.Threading.Interlocked.Increment(ref counter) > TraceLineLimitPerPool) return;
        float before = float.NaN;
        float cost = float.NaN;
        float cap = float.NaN;
        // These reads happen before the native call, so before is the amount ahead of consumption.
        ReadSlot(storage, ammoType, out before, out cost, out cap);
        bool enabled = false;
        int limit = 0;
        // A missing config entry or a failed read is logged as enabled=False and limit=0.
        try { enabled = enabledEntry != null && enabledEntry.Value; limit = limitEntry != null ? limitEntry.Value : 0; }
        catch (Exception) { }
        log.LogInfo("consumption seam call: ammoType=" + ammoType.ToString(CultureInfo.InvariantCulture) +
                    ", bulletCount=" + bulletCount.ToString(CultureInfo.InvariantCulture) + ", before=" + Format(before) +
                    ", cost=" + Format(cost) + ", cap=" + Format(cap) + ", limit=" + limit.ToString(CultureInfo.InvariantCulture) +
                    ", enabled=" + (enabled ? "True" : "False") + ", captured=" + (captured ? "True" : "False") + ".");
    }

    private static void TraceResult(
        PlayerAmmoStorage storage,
        AmmoType ammoType,
        int bulletCount,
        float nativeResult,
        float result,
        object? state)
    {
        ManualLogSource? log = Plugin.PluginLog;
        // One counter covers both pools, so at most eight result lines are written in total.
        if (log == null || System.Threading.Interlocked.Increment(ref _resultTraceLines) > ResultTraceLineLimit)
            return;

        // Prefer values captured before native UpdateBulletsInPack. Falling back
        // to a post-read is a diagnostic aid only and still verifies actual.
        float before = float.NaN;
        float cost = float.NaN;
        float cap = float.NaN;
        bool captured = false;
        if (state is ConsumableConsumptionPatch.ConsumptionCall consumable)
        {
            captured = true;
            before = consumable.Before;
            cost = consumable.CostOfBullet;
            cap = consumable.AmmoMaxCap;
        }
        else if (state is ResourcePackConsumptionPatch.ConsumptionCall pack)
        {
            captured = true;
            before = pack.Before;
            cost = pack.CostOfBullet;
            cap = pack.AmmoMaxCap;
        }

        // Actual is the slot amount after the native call and any correction. It stays NaN when
        // the slot is missing or cannot be read.
        float actual = float.NaN;
        try
        {
            InventorySlotAmmo? slot = storage.GetInventorySlotAmmo(ammoType);
            if (slot != null)
            {
                actual = slot.AmmoInPack;
                // Without a capture, before stays NaN, and cost and cap come from the slot after
                // the call.
                if (!captured) { cost = slot.CostOfBullet; cap = slot.AmmoMaxCap; }
            }
        }
        catch (Exception) { }

        // A difference here means that a postfix handler replaced the native value.
        bool corrected = result != nativeResult;
        log.LogInfo("consumption seam result: ammoType=" + ((int)ammoType).ToString(CultureInfo.InvariantCulture) +
                    ", bulletCount=" + bulletCount.ToString(CultureInfo.InvariantCulture) + ", before=" + Format(before) +
                    ", native=" + Format(nativeResult) + ", actual=" + Format(actual) + ", result=" + Format(result) +
                    ", corrected=" + (corrected ? "True" : "False") + ", cost=" + Format(cost) + ", cap=" + Format(cap) +
                    ", captured=" + (captured ? "True" : "False") + ".");
    }

    /// <summary>
    /// Every value stays NaN when the slot is missing or a read throws.
    /// </summary>
    private static void ReadSlot(PlayerAmmoStorage storage, int ammoType, out float before, out float cost, out float cap)
    {
        before = float.NaN;
        cost = float.NaN;
        cap = float.NaN;
        try
        {
            InventorySlotAmmo? slot = storage.GetInventorySlotAmmo((AmmoType)ammoType);
            if (slot != null) { before = slot.AmmoInPack; cost = slot.CostOfBullet; cap = slot.AmmoMaxCap; }
        }
        catch (Exception) { }
    }

    private static void LogDispatchFault(Exception ex)
    {
        ManualLogSource? log = Plugin.PluginLog;
        // Exchange returns the old flag, so only the first dispatch fault is logged.
        if (log == null || System.Threading.Interlocked.Exchange(ref _dispatchFaultLogged, 1) != 0) return;
        log.LogWarning("Consumption seam dispatch skipped; the native result is kept: " + ex.GetType().Name + ": " + ex.Message);
    }

    private static string Format(float value) => value.ToString("F1", CultureInfo.InvariantCulture);
}
