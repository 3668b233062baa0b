/*
 * Decides, as pure functions with no game access, whether the game's own pack pickup may run for a
 * slot, and maps each verdict to a counter key and a log sentence. Judge walks its checks in a
 * fixed order, so the first failing fact names the refusal. VanillaStaysWithinQuota is Judge as a
 * boolean. CategoryFor and Describe agree only when both are given the same verdict and fallback.
 * ResultingAmount and UsesToCover are separate arithmetic: the plain sum the vanilla exchange
 * would leave, and the tooltip use count for an amount.
 */
using System;

namespace SelroTra.StackProMax;

/// <summary>
/// The part of the pack-quota rule that does not need a playable session: the verdict for a
/// vanilla pickup, the category and the diagnostic wording for each outcome, and the tooltip
/// use count of a pack amount.
/// </summary>
internal static class PackQuotaPolicy
{
    /// <summary>Nothing could be read; this cannot be proven safe, so it is refused.</summary>
    internal const string UnknownCategory = "pickup.quota.unknown";

    /// <summary>The world item's own ammo could not be read, or is 0. The game's exchange sets the pool to the item's exact amount, so a refusal has to be able to mean "I do not know what this item is worth".</summary>
    internal const string AmountCategory = "pickup.quota.amount";

    /// <summary>Refused because the stored total plus the incoming item would pass the configured capacity.</summary>
    internal const string OverCategory = "pickup.quota.over";

    /// <summary>Refused because the slot holds something else while the pool still has ammo to carry.</summary>
    internal const string EmptySlotCategory = "pickup.quota.empty";

    /// <summary>Refused because the slot already holds another pack item whose amount the game's exchange could replace instead of add.</summary>
    internal const string SwapCategory = "pickup.quota.swap";

    /// <summary>
    /// Whether a world item's ammo is a number this mod may act on: finite and positive.
    /// </summary>
    internal static bool AmountUsable(float incomingAmmo) =>
        float.IsFinite(incomingAmmo) && incomingAmmo > 0f;

    /// <summary>
    /// The incoming item's own amount, judged on its own.
    /// This is the part of the admission that does not depend on reading the pool, so it can be
    /// tested on its own.
    /// </summary>
    internal static PackVanillaVerdict JudgeAmount(float incomingAmmo) =>
        AmountUsable(incomingAmmo) ? PackVanillaVerdict.Allow : PackVanillaVerdict.RefuseAmountUnknown;

    /// <summary>
    /// The checks run from least to most specific: an unreadable carried fallback, the stored
    /// reading, the configured capacity, the incoming amount, the quota sum, and last whether
    /// anything is carried at all. Only an empty pool with a usable incoming amount that fits is
    /// allowed. Examples with capacity 100: stored 0 and incoming 40 is Allow; stored 40 and
    /// incoming 40 is RefuseWouldLoseCarried; stored 80 and incoming 40 sums to 120 and is
    /// RefuseOverQuota.
    /// </summary>
    internal static PackVanillaVerdict Judge(
        PackFallback   fallback,
        float          storedAmmo,
        bool           storedReadable,
        float          incomingAmmo,
        float          capacity)
    {
        // A carried slot already known to be unreadable outranks every other fact, even a stored
        // amount that could be read.
        if (fallback == PackFallback.UnreadableCarried)
        {
            return PackVanillaVerdict.RefuseUnreadable;
        }

        // A negative or non-finite stored amount is treated like a failed read, because no sum
        // built on it can be trusted.
        if (!storedReadable || !float.IsFinite(storedAmmo) || storedAmmo < 0.0f)
        {
            return PackVanillaVerdict.RefuseUnreadable;
        }

        // A capacity that is zero, negative or not finite leaves room for nothing, so it is filed
        // under the quota refusal and not the amount refusal.
        if (!float.IsFinite(capacity) || capacity <= 0.0f)
        {
            return PackVanillaVerdict.RefuseOverQuota;
        }

        // Checked after stored and capacity, so an item worth 0 is reported as an amount problem
        // only when the pool and quota could be read.
        if (!AmountUsable(incomingAmmo))
        {
            return PackVanillaVerdict.RefuseAmountUnknown;
        }

        // The small tolerance absorbs float rounding at the limit: stored 0, incoming 100 and
        // capacity 100 passes this test.
        if (storedAmmo + incomingAmmo > capacity + 0.0001f)
        {
            return PackVanillaVerdict.RefuseOverQuota;
        }

        // Reached only when the sum fits. Any carried amount above the tolerance still refuses,
        // because the exchange can set the pool to the incoming amount instead of adding to it.
        if (storedAmmo > 0.0001f)
        {
            return PackVanillaVerdict.RefuseWouldLoseCarried;
        }

        return PackVanillaVerdict.Allow;
    }

    /// <summary>
    /// The same result as <see cref="Judge"/>, as a boolean.
    /// </summary>
    internal static bool VanillaStaysWithinQuota(
        PackFallback   fallback,
        float          storedAmmo,
        bool           storedReadable,
        float          incomingAmmo,
        float          capacity) =>
        Judge(fallback, storedAmmo, storedReadable, incomingAmmo, capacity) == PackVanillaVerdict.Allow;

    /// <summary>Which counter the refusal is filed under. Empty when the verdict is not a refusal.</summary>
    internal static string CategoryFor(PackVanillaVerdict verdict, PackFallback fallback) =>
        verdict switch
        {
            PackVanillaVerdict.RefuseUnreadable => UnknownCategory,
            PackVanillaVerdict.RefuseAmountUnknown => AmountCategory,
            PackVanillaVerdict.RefuseOverQuota => OverCategory,
            PackVanillaVerdict.RefuseWouldLoseCarried =>
                fallback == PackFallback.DifferentItem ? SwapCategory : EmptySlotCategory,
            _ => string.Empty
        };

    /// <summary>
    /// The sentence for a refusal: what was being protected, in the game's own vocabulary.
    /// </summary>
    internal static string Describe(PackVanillaVerdict verdict, PackFallback fallback) =>
        verdict switch
        {
            PackVanillaVerdict.RefuseUnreadable =>
                "the carried pack amount of this slot could not be read, so nothing about the result can be proven",
            PackVanillaVerdict.RefuseAmountUnknown =>
                "this world item's own ammo could not be read or is 0, and the game's exchange could replace the carried amount with it",
            PackVanillaVerdict.RefuseOverQuota =>
                "the carried amount plus this item's amount is above the configured number of uses",
            PackVanillaVerdict.RefuseWouldLoseCarried when fallback == PackFallback.DifferentItem =>
                "slot 4 holds a different pack item and the game's own exchange (which may replace instead of add) cannot be proven to keep the ammo that is already carried",
            PackVanillaVerdict.RefuseWouldLoseCarried =>
                "the slot has no matching item while the pack pool still carries ammo, and the game's own exchange cannot be proven to keep it",
            _ => "the vanilla path is safe for this pickup"
        };

    /// <summary>
    /// The pack-pool total the vanilla routine ends up with, for the determinism tests.
    /// <c>NaN</c> on any non-finite input.
    /// </summary>
    internal static float ResultingAmount(float storedAmmo, float incomingAmmo)
    {
        // Either input not finite yields NaN rather than an infinite or NaN sum, so every bad case
        // shows the same marker. No capacity is applied, so the sum can exceed any quota.
        if (!float.IsFinite(storedAmmo) || !float.IsFinite(incomingAmmo))
        {
            return float.NaN;
        }

        return storedAmmo + incomingAmmo;
    }

    /// <summary>
    /// How many pack applications <paramref name="ammo"/> covers, for the pack's own tooltip
    /// count. One application is 20 units. The count rounds up — a partially covered
    /// application is still one more use — and is never below 1.
    ///
    /// The result is clamped to 999, the widest whole-number text the tooltip has room for.
    /// </summary>
    internal static int UsesToCover(float ammo)
    {
        // Zero, negative and non-finite amounts all show one use, the tooltip's floor.
        if (!float.IsFinite(ammo) || ammo <= 0.0f)
        {
            return 1;
        }

        // The float is divided in double and rounded up: 45 units is 2.25 applications and shows
        // 3, exactly 40 shows 2, and 0.5 units shows 1.
        double uses = Math.Ceiling(ammo / (double)StackPolicy.ResourcePackAmmoPerStack);

        if (uses < 1.0)
        {
            uses = 1.0;
        }

        // Large amounts stop at the tooltip limit, so 25000 units (1250 uses) shows 999. The clamp
        // also keeps the int cast below in range for very large floats.
        if (uses > 999.0)
        {
            return 999;
        }

        return (int)uses;
    }
}
