using System;
using HarmonyLib;
using Player;
using SNetwork;

namespace SelroTra.StackProMax;

/// <summary>
/// Projects the share the pack bar will draw from the ammo cap the game actually uses, so the
/// freshly carried value is drawn on the right basis.
/// </summary>
[HarmonyPatch(typeof(PUI_Inventory), nameof(PUI_Inventory.SetSlotAmmo))]
internal static class PackHudSharePatch
{
    /// <summary>
    /// False until the first projection reaches the info log. After that, only a change of basis
    /// goes there.
    /// </summary>
    private static bool _reportedProjection;

    /// <summary>The last projection this run logged (the game calls this every HUD pass).</summary>
    private static int _lastLoggedSlot = int.MinValue;
    /// <summary>
    /// Sentinels that no real HUD pass repeats, so the first projection is never skipped as a
    /// duplicate.
    /// </summary>
    private static float _lastLoggedCap = float.NaN;
    private static int _lastLoggedLimit = int.MinValue;
    private static int _lastLoggedPercent = int.MinValue;

    /// <summary>The basis most recently written to the info log.</summary>
    private static float _reportedProjectionCap = float.NaN;
    private static int _reportedProjectionLimit = int.MinValue;

    /// <summary>
    /// A prefix, so rewriting inPackRel by ref changes the value the game's own SetSlotAmmo then
    /// draws.
    /// </summary>
    [HarmonyPrefix]
    private static void Prefix(PUI_Inventory __instance, InventorySlot slot, int inPackAbs, ref float inPackRel)
    {
        try
        {
            if (slot != InventorySlot.ResourcePack)
            {
                // The pack bar only.
                return;
            }

            var cap = ReadCap(__instance);
            var limit = CurrentLimit();
            // The game's value is kept for the log, since Apply may overwrite inPackRel.
            var before = inPackRel;

            if (!HudSharePolicy.Apply((int)slot, cap, limit, inPackAbs, ref inPackRel, out var projected))
            {
                return;
            }

            ReportProjection((int)slot, cap, limit, inPackAbs, before, projected);
        }
        catch
        {
            // Display only. A failed projection leaves the game's own value in place.
        }
    }

    /// <summary>
    /// The cap of the player whose storage this inventory displays, read through the backpack's
    /// <c>AmmoStorage</c>.
    /// </summary>
    private static float ReadCap(PUI_Inventory inventory)
    {
        try
        {
            if (inventory == null)
            {
                return float.NaN;
            }

            var owner = inventory.m_owner;
            if (owner == null)
            {
                return float.NaN;
            }

            if (!PlayerBackpackManager.TryGetBackpack(owner, out var backpack) || backpack is null)
            {
                return float.NaN;
            }

            if (backpack.AmmoStorage is null)
            {
                return float.NaN;
            }

            return AmmoCapGuard.CurrentCap(backpack.AmmoStorage, AmmoType.ResourcePackRel);
        }
        catch (Exception ex)
        {
            // The caller treats NaN as "show the game's own value".
            Plugin.LogDiagnostic("the HUD owner's ammo storage could not be resolved: " + ex.GetType().Name);
            return float.NaN;
        }
    }

    private static int CurrentLimit()
    {
        try
        {
            // A missing config entry reads as a limit of 0.
            return Plugin.ResourcePackStackLimit is null ? 0 : Plugin.ResourcePackStackLimit.Value;
        }
        catch (Exception ex)
        {
            Plugin.LogDiagnostic("the configured pack limit could not be read for the bar projection: " + ex.GetType().Name);
            return 0;
        }
    }

    private static void ReportProjection(int slot, float cap, int limit, float inPackAbs, float before, float projected)
    {
        try
        {
            var percent = HudSharePolicy.Percent(projected);
            // Deduplicated on the whole percent, not the raw share, so the per-pass jitter within
            // one percent does not log.
            if (slot == _lastLoggedSlot && AmmoCapPolicy.NearlyEqual(cap, _lastLoggedCap) &&
                limit == _lastLoggedLimit && percent == _lastLoggedPercent)
            {
                return;
            }

            _lastLoggedSlot = slot;
            _lastLoggedCap = cap;
            _lastLoggedLimit = limit;
            _lastLoggedPercent = percent;

            var message = "pack bar projected: slot=" + slot + ", uses=" + inPackAbs.ToString("F0") +
                ", limit=" + limit + " uses, AmmoMaxCap=" + cap.ToString("F0") + ", " +
                "basis=one pack = 5 uses = 100%, " +
                "rel " + before.ToString("F3") + " -> " + projected.ToString("F3") + " (" + percent +
                "% of one pack; " + inPackAbs.ToString("F0") + " uses).";

            // The first projection, and any change of basis, goes to the info log.
            if (_reportedProjection && AmmoCapPolicy.NearlyEqual(cap, _reportedProjectionCap) &&
                limit == _reportedProjectionLimit)
            {
                Plugin.LogDiagnostic(message);
                return;
            }

            // The basis is recorded only here, so a later cap or limit change is reported at info
            // again.
            _reportedProjection = true;
            _reportedProjectionCap = cap;
            _reportedProjectionLimit = limit;
            Plugin.LogInfo(message);
        }
        catch
        {
            // Logging only.
        }
    }
}
