/*
 * Decides whether a give-share may be read against the giver's raised pack ceiling, from three
 * flags the caller gathers about the pack application scope. IsFresh tests whether an arming is
 * recent; now and armedAt must come from the same clock, in seconds.
 */
using System;

namespace SelroTra.StackProMax;

/// <summary>
/// Whether the share the game is about to spend on a pack application came from that
/// application at all.
///
/// Interpreting the share against the giver's current backpack ceiling is only right while a
/// pack application is demonstrably running, or has just been armed for this giver. Any other
/// source keeps the game's own value.
/// </summary>
internal static class PackShareSourcePolicy
{
    /// <summary>
    /// <paramref name="scopeActive"/>: the synchronous application scope is open right now.
    /// <paramref name="armedForGiver"/>: this giver wielded (or was queued to wield) the pack
    /// recently.
    /// <paramref name="fallbackWieldedSlot4"/>: the giver's wielded item is the pack; used only
    /// when the scope hook is not installed.
    /// </summary>
    internal static PackShareDecision Decide(
        bool scopeActive,
        bool armedForGiver,
        bool fallbackWieldedSlot4,
        bool scopeInstalled)
    {
        // Either live signal is enough on its own. The wield check is not consulted here, so a
        // giver who is armed but no longer wields the pack still converts.
        if (scopeActive || armedForGiver)
        {
            return PackShareDecision.Convert;
        }

        // With the scope hook installed, wielding the pack alone never converts. The weaker wield
        // signal counts only when no scope information can exist.
        if (!scopeInstalled && fallbackWieldedSlot4)
        {
            return PackShareDecision.Convert;
        }

        return PackShareDecision.Skip;
    }

    /// <summary>
    /// Whether an arming is recent enough that the share can still belong to that application:
    /// finite timestamps with a positive window, and an age in <c>[0, window]</c>. An invalid
    /// arming or window is never fresh.
    /// </summary>
    internal static bool IsFresh(double now, double armedAt, double windowSeconds)
    {
        if (!double.IsFinite(now) || !double.IsFinite(armedAt) || !double.IsFinite(windowSeconds))
        {
            return false;
        }

        if (windowSeconds <= 0.0)
        {
            return false;
        }

        // Example with a 0.5 s window: armed at 10.2 and now 10.5 gives age 0.3 and is fresh. Now
        // 10.8 gives 0.6 and is not. An arming stamped after now gives a negative age and is never
        // fresh.
        double age = now - armedAt;

        return age >= 0.0 && age <= windowSeconds;
    }
}
