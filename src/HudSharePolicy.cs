using System;
using System.Diagnostics.CodeAnalysis;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using UnityEngine;
namespace SelroTra.StackProMax;

/// <summary>
/// Converts the uses carried in the resource-pack slot into the pack share the
/// HUD and the synchronized body report.
/// </summary>
internal static class HudSharePolicy
{
    /// <summary>How many uses make up one full resource pack.</summary>
    internal const float UsesPerPack = 5f;

    private const int ResourcePackSlot = 4;

    /// <summary>
    /// <paramref name="uses"/> as whole packs, 1.0 being a full one. No ceiling
    /// is needed here: any value the HUD can carry is shown as it is rather than
    /// clamped into "one pack".
    /// </summary>
    internal static float PackShare(float uses)
    {
        // NaN, infinities, zero and negative uses all give a share of 0, so the HUD never receives
        // a non-finite value.
        if (!float.IsFinite(uses) || uses <= 0f)
        {
            return 0f;
        }

        // Example: 12 uses / 5 = 2.4 packs. The share is deliberately left above 1 here.
        float share = uses / UsesPerPack;
        // A tiny positive input can underflow to zero after the division; this check catches that
        // case.
        if (!float.IsFinite(share) || share <= 0f)
        {
            return 0f;
        }

        return share;
    }

    internal static int Percent(float share)
    {
        if (!float.IsFinite(share))
        {
            return 0;
        }

        // Midpoints round away from zero: share 0.125 → 12.5 → 13. The clamps below keep the int
        // cast from overflowing.
        double percent = Math.Round(share * 100.0, MidpointRounding.AwayFromZero);
        if (percent > int.MaxValue)
        {
            return int.MaxValue;
        }

        if (percent < int.MinValue)
        {
            return int.MinValue;
        }

        return (int)percent;
    }

    /// <summary>
    /// The in-pack share the body must publish for the local player; only the
    /// resource-pack slot with a raised ceiling and a positive amount is projected.
    /// </summary>
    internal static bool ProjectForBody(int slotAsInt, float ceiling, int limit, float inPackAbs, out float projected)
    {
        // projected is 0 on every false return.
        projected = 0f;

        if (slotAsInt != ResourcePackSlot)
        {
            return false;
        }

        if (!PackCeilingPolicy.IsRaised(ceiling))
        {
            return false;
        }

        if (limit <= 0)
        {
            return false;
        }

        if (!float.IsFinite(inPackAbs) || inPackAbs <= 0f)
        {
            return false;
        }

        float share = PackShare(inPackAbs);
        if (!float.IsFinite(share) || share <= 0f)
        {
            return false;
        }

        projected = share;
        return true;
    }

    /// <summary>
    /// In-place body projection: replaces the relative in-pack amount with the
    /// projected share when one applies.
    /// </summary>
    internal static bool Apply(int slotAsInt, float ceiling, int limit, float inPackAbs, ref float inPackRel, out float projected)
    {
        // On a false return, projected echoes the unchanged inPackRel, so callers can use it
        // either way.
        projected = inPackRel;
        if (!ProjectForBody(slotAsInt, ceiling, limit, inPackAbs, out float share))
        {
            return false;
        }

        projected = share;
        inPackRel = share;
        return true;
    }
}
