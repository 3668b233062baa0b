/*
 * Prefix and postfix hooks around an ammo-storage call that keep resource-pack ammo above the
 * native cap when a raised stack limit is on. The prefix snapshots the slot's pack amount, bullet
 * cost and cap into a ConsumptionCall passed as state. The postfix gives that snapshot and the
 * native result to ResourcePackOverflowPolicy.TryCorrect and writes back any corrected value.
 * Logging of faults and corrections is capped.
 */
using System.Globalization;
using System.Threading;

namespace SelroTra.StackProMax;

internal static class ResourcePackConsumptionPatch
{
    /// <summary>
    /// After this many corrections, further ones are no longer logged for the life of the process.
    /// </summary>
    internal const int DiagnosticLineLimit = 32;

    private static int _diagnosticLines;
    /// <summary>
    /// Zero until the first hook fault is logged, then 1; it is swapped atomically so only one
    /// warning is ever written.
    /// </summary>
    private static int _hookFaultLogged;

    /// <summary>
    /// Values read before the native call runs, so the postfix can compare them with its result.
    /// </summary>
    internal sealed class ConsumptionCall
    {
        internal Player.InventorySlotAmmo? Slot;
        internal float Before;
        internal float CostOfBullet;
        internal float AmmoMaxCap;
    }

    internal static void Prefix(Player.PlayerAmmoStorage __instance, Player.AmmoType ammoType, int bulletCount, out ConsumptionCall? __state)
    {
        __state = null;
        try
        {
            // Only resource-pack calls with a negative bulletCount are candidates; anything else
            // keeps the native behaviour.
            if (__instance == null || ammoType != Player.AmmoType.ResourcePackRel || bulletCount >= 0)
            {
                return;
            }

            // A limit at or below DefaultStackLimit (6) is not raised, so no correction is
            // attempted.
            if (!Plugin.ResourcePacksEnabled.Value || Plugin.ResourcePackStackLimit.Value <= StackPolicy.DefaultStackLimit)
            {
                return;
            }

            Player.InventorySlotAmmo? slot = __instance.GetInventorySlotAmmo(ammoType);
            if (slot == null)
            {
                return;
            }

            ConsumptionCall call = new()
            {
                Slot = slot,
                Before = slot.AmmoInPack,
                CostOfBullet = slot.CostOfBullet,
                AmmoMaxCap = slot.AmmoMaxCap,
            };
            // Non-finite snapshot values leave the state null, so the policy only ever sees finite
            // inputs.
            if (!float.IsFinite(call.Before)
                || !float.IsFinite(call.CostOfBullet)
                || !float.IsFinite(call.AmmoMaxCap))
            {
                return;
            }
            __state = call;
        }
        catch (System.Exception ex)
        {
            LogHookFault(ex);
        }
    }

    internal static void Postfix(
        Player.PlayerAmmoStorage __instance,
        Player.AmmoType ammoType,
        int bulletCount,
        ref float __result,
        ConsumptionCall? __state)
    {
        if (__state == null)
        {
            return;
        }

        try
        {
            Player.InventorySlotAmmo? slot = __state.Slot;
            if (__instance == null || slot == null)
            {
                return;
            }

            if (!ResourcePackOverflowPolicy.TryCorrect(
                    Plugin.ResourcePacksEnabled.Value,
                    Plugin.ResourcePackStackLimit.Value,
                    (int)ammoType,
                    bulletCount,
                    __state.Before,
                    __state.CostOfBullet,
                    __state.AmmoMaxCap,
                    __result,
                    slot.AmmoInPack,
                    out float corrected))
            {
                return;
            }

            float native = __result;
            // The slot and the return value both take the corrected amount, then the storage is
            // flagged for sync and its UI refreshed so they agree.
            slot.AmmoInPack = corrected;
            __result = corrected;
            __instance.NeedsSync = true;
            __instance.UpdateSlotAmmoUI(slot, 0);
            LogCorrection(__state, native, corrected);
        }
        catch (System.Exception ex)
        {
            LogHookFault(ex);
        }
    }

    private static void LogHookFault(System.Exception ex)
    {
        BepInEx.Logging.ManualLogSource? log = Plugin.PluginLog;
        if (log == null || Interlocked.Exchange(ref _hookFaultLogged, 1) != 0)
        {
            return;
        }
        log.LogWarning("Resource-pack consumption hook skipped; the native result is kept: " + ex.GetType().Name + ": " + ex.Message);
    }

    private static void LogCorrection(ConsumptionCall call, float nativeResult, float corrected)
    {
        BepInEx.Logging.ManualLogSource? log = Plugin.PluginLog;
        if (log == null)
        {
            return;
        }

        // The counter rises on every correction, so with the limit of 32 the 33rd and later are
        // dropped silently.
        if (Interlocked.Increment(ref _diagnosticLines) > DiagnosticLineLimit)
        {
            return;
        }

        log.LogInfo(
            "resource-pack overflow preserved: before="
            + Format(call.Before)
            + ", native="
            + Format(nativeResult)
            + ", corrected="
            + Format(corrected)
            + ", cost="
            + Format(call.CostOfBullet)
            + ", cap="
            + Format(call.AmmoMaxCap)
            + ".");
    }

    private static string Format(float value)
    {
        // One decimal with a period in any locale, so 120 prints as 120.0.
        return value.ToString("F1", CultureInfo.InvariantCulture);
    }
}
