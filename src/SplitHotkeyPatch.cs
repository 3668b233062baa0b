/*
 * Watches for the split hotkey on every local player update and, when the host presses it, drops
 * part of the wielded resource-pack or consumable stack through DropItemEverywhere. Tick turns
 * away non-local agents, reloads config at most every two seconds, then checks the enabled flag,
 * hotkey, host role and API readiness, and blocks overlapping splits before TrySplit runs.
 * TrySplit reads the held amount, asks SplitPolicy for a plan, requests the drop, reads the amount
 * back and logs what was actually dropped and kept. An input failure switches the hotkey off for
 * the rest of the session.
 */
using System;
using HarmonyLib;
using SelroTra.DropItemEverywhere;
using Player;
using SNetwork;
using UnityEngine;

namespace SelroTra.StackProMax;

/// <summary>
/// Reads the Split-stack hotkey from the local player's per-frame update.
/// </summary>
[HarmonyPatch(typeof(LocalPlayerAgent), "Update")]
internal static class SplitHotkeyPatch
{
    [HarmonyPostfix]
    private static void Postfix(LocalPlayerAgent __instance)
    {
        // Runs after the game's own update each frame; Tick catches its own failures, so a split
        // error does not escape the patch.
        SplitFeature.Tick(__instance);
    }
}

/// <summary>
/// The runtime half of Split-stack: the hotkey, the config polling and the call into DropItemEverywhere.
/// </summary>
internal static class SplitFeature
{
    /// <summary>
    /// Set around TrySplit and cleared in finally, so a nested Tick during a split returns early
    /// and the flag cannot stay stuck after an exception.
    /// </summary>
    private static bool _splitInProgress;
    /// <summary>
    /// Starts at zero, so the first local tick reloads config.
    /// </summary>
    private static float _nextConfigPollTime;
    private static bool _inputProbed;
    /// <summary>
    /// Once true it stays true for the session, and TryReadSplitKeyDown then returns false without
    /// touching Input.
    /// </summary>
    private static bool _inputUnavailable;

    internal static void Tick(LocalPlayerAgent agent)
    {
        try
        {
            // Only the local player's own agent goes further, which also keeps remote agents from
            // polling config.
            if (agent == null || agent.Owner == null || !agent.Owner.IsLocal)
            {
                return;
            }

            var now = Time.realtimeSinceStartup;

            // Reload first, so a changed setting takes effect without a restart.
            if (now >= _nextConfigPollTime)
            {
                // Stamped before the reload, so a reload that throws is retried only after two
                // seconds rather than every frame.
                _nextConfigPollTime = now + 2f;
                Plugin.TryReloadConfig();
            }

            if (Plugin.SplitEnabled is null || !Plugin.SplitEnabled.Value)
            {
                return;
            }

            // A missing config entry falls back to X, while a configured KeyCode.None turns the
            // hotkey off.
            var hotkey = Plugin.SplitHotkey is null ? KeyCode.X : Plugin.SplitHotkey.Value;
            if (hotkey == KeyCode.None)
            {
                return;
            }

            if (!TryReadSplitKeyDown(hotkey))
            {
                return;
            }

            // Logged before the host and API checks, at most once per 0.25 s, so every press
            // leaves a trace even when it is refused.
            Plugin.LogThrottled(
                "split.press",
                0.25f,
                "split key " + hotkey + " pressed: held slot=" + DescribeWieldedSlot(agent) + ", host=" + Plugin.IsHost() + ".");

            if (!Plugin.IsHost())
            {
                Plugin.LogThrottled(
                    "split.hostonly",
                    3f,
                    "Split is host-only: only the expedition host can split a stack. Stacking is unaffected.");
                return;
            }

            if (!Plugin.DropApiReady)
            {
                Plugin.LogThrottled("split.api", 3f, Plugin.DropApiMismatchMessage);
                return;
            }

            // One split at a time.
            if (_splitInProgress)
            {
                return;
            }

            _splitInProgress = true;
            try
            {
                TrySplit(agent);
            }
            finally
            {
                _splitInProgress = false;
            }
        }
        catch (Exception ex)
        {
            Plugin.LogThrottled("split.error", 1f, "Split failed: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Reads the hotkey, tolerating an unreachable <c>UnityEngine.Input</c>.
    /// </summary>
    /// <remarks>
    /// On first use, a harmless read probes <c>UnityEngine.Input</c>. If the probe or a later read
    /// fails, the failure is reported once and the hotkey is disabled for the session.
    /// </remarks>
    private static bool TryReadSplitKeyDown(KeyCode hotkey)
    {
        if (_inputUnavailable)
        {
            return false;
        }

        if (!_inputProbed)
        {
            _inputProbed = true;
            try
            {
                // Reading KeyCode.None exercises Input without depending on any real key state, so
                // an unreachable input module shows up here once.
                Input.GetKey(KeyCode.None);
            }
            catch (Exception ex)
            {
                _inputUnavailable = true;
                Plugin.LogWarningAlways(
                    "UnityEngine.Input is not reachable in this build; the split hotkey is disabled for this session " +
                    "(stacking is unaffected): " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        try
        {
            return Input.GetKeyDown(hotkey);
        }
        catch (Exception ex)
        {
            // A later failure also disables the hotkey, so no further reads are tried and the
            // warning is not repeated.
            _inputUnavailable = true;
            Plugin.LogWarningAlways(
                $"UnityEngine.Input.GetKeyDown({hotkey}) failed; the split hotkey is disabled for this session " +
                "(stacking is unaffected): " + ex.GetType().Name + ": " + ex.Message);
            return false;
        }
    }

    private static string DescribeWieldedSlot(LocalPlayerAgent agent)
    {
        try
        {
            var inventory = agent == null ? null : agent.Inventory;
            return inventory == null ? "unavailable" : inventory.WieldedSlot.ToString();
        }
        catch (Exception ex)
        {
            return "<unreadable: " + ex.GetType().Name + ">";
        }
    }

    private static void TrySplit(LocalPlayerAgent agent)
    {
        var inventory = agent.Inventory;
        if (inventory == null)
        {
            Plugin.LogThrottled("split.noinventory", 3f, "Split skipped: the local inventory is not available yet.");
            return;
        }

        // The wielded slot decides the split kind; any slot other than the resource-pack,
        // consumable or in-level carry slot is skipped before any amount is read.
        var slot = inventory.WieldedSlot;
        var kind = SplitPolicy.KindForSlot((int)slot);
        if (kind == SplitKind.None)
        {
            Plugin.LogThrottled("split.slot", 3f,
                "Split skipped: the held slot (" + slot + ") is not a resource-pack or consumable slot.");
            return;
        }

        // The whole held stack, including anything the patched pickups folded into this instance.
        if (!DropItemApi.TryGetHeldAmount(out var heldAmmo, out var readError))
        {
            Plugin.LogThrottled(
                "split.amount",
                1f,
                "Split skipped and nothing was changed: the held amount could not be read (" + readError + ").");
            return;
        }

        // With five whole uses held, the plan drops three uses' worth and keeps the rest. With one
        // whole use it drops everything, and with less than one use or a non-finite or
        // non-positive amount it refuses.
        if (!SplitPolicy.TryPlan(kind, heldAmmo, out var plan))
        {
            // A named skip for a pack with less than one whole use.
            if (kind == SplitKind.ResourcePack)
            {
                // Floor counts whole uses only, matching TryPlan's refusal rule; the F2 figure
                // from ResourcePackUses is printed beside it.
                var uses = (float)System.Math.Floor(heldAmmo / StackPolicy.ResourcePackAmmoPerStack);
                Plugin.LogThrottled(
                    "split.uses",
                    1f,
                    "split skipped: the held resource pack stack holds " + heldAmmo.ToString("F0") +
                    " ammo = " + uses.ToString("F0") + " whole use(s) of 20 ammo (" +
                    StackPolicy.ResourcePackUses(heldAmmo).ToString("F2") + " uses), and a " +
                    "split needs at least one whole use (20 ammo); 不足一口，未拆分，未丢任何东西 (nothing was dropped and the carried stack is unchanged).");
            }
            else
            {
                Plugin.LogThrottled(
                    "split.amount",
                    1f,
                    "Split skipped: the held amount (" + heldAmmo.ToString("F0") + ") cannot be split, so nothing was changed.");
            }

            return;
        }

        // The API may drop less than was requested; droppedAmmo is what it reports, and the
        // clipped note below flags a gap of more than 0.01.
        if (!DropItemApi.TryDropHeldAmount(plan.DropAmmo, out var droppedAmmo, out var dropError))
        {
            Plugin.LogThrottled("split.drop", 1f,
                "Split did not complete. DropItemEverywhere reports: " + dropError +
                " (the carried stack was only reduced if that report says so; a drop that was left in the world can be picked up again).");
            return;
        }

        // kept is first derived from the report, then replaced by a fresh read of the held amount
        // when that read succeeds, so the log shows the backpack's value rather than the
        // arithmetic.
        var kept = heldAmmo - droppedAmmo;
        if (!DropItemApi.TryGetHeldAmount(out var resultingAmmo, out var readBackError))
        {
            Plugin.LogDiagnostic("split read-back failed: " + readBackError);
        }
        else
        {
            kept = resultingAmmo;
        }

        var clipped = System.Math.Abs(droppedAmmo - plan.DropAmmo) > 0.01f
            ? " (requested " + plan.DropAmmo.ToString("F0") + ", clamped by the API)"
            : string.Empty;

        // Resource packs are reported both in ammo and in uses, and the 口 counts come from
        // UsesText; consumables are reported in ammo only.
        var unitSummary = kind == SplitKind.ResourcePack
            ? "dropped=" + droppedAmmo.ToString("F0") + " (" + UsesText(droppedAmmo) + " 口), kept=" + kept.ToString("F0") +
              " (" + UsesText(kept) + " 口), " +
              "uses=" + StackPolicy.ResourcePackUses(heldAmmo).ToString("F2") + "->" +
              StackPolicy.ResourcePackUses(kept).ToString("F2") + " (one use = 20 ammo, one pack = 100)"
            : "dropped=" + droppedAmmo.ToString("F0") + ", kept=" + kept.ToString("F0") + " (counted in single consumables)";

        Plugin.LogInfo(
            "split applied: slot=" + slot +
            ", held=" + heldAmmo.ToString("F0") +
            ", " + unitSummary + clipped + ".");
    }

    private static string UsesText(float packAmmo)
    {
        var uses = StackPolicy.ResourcePackUses(packAmmo);
        // A value within 0.005 of a whole number prints without decimals, so 3.002 shows as 3 and
        // 2.5 as 2.50.
        var whole = System.Math.Abs(uses - System.Math.Round(uses)) < 0.005f;
        return whole ? uses.ToString("F0") : uses.ToString("F2");
    }
}
