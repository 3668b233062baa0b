namespace SelroTra.StackProMax;

/// <summary>
/// Did a locally predicted resource-pack or consumable merge actually land in the receiving slot?
///
/// The giver keeps the expected stored total for a short, bounded window and reads the receiving slot back. A read-back
/// within <c>AmountTolerance</c> of the expectation counts as verified; anything else is reported as the pool being
/// behind or above what was expected.
/// </summary>
internal static class MergeVerificationPolicy
{
    /// <summary>
    /// Just over half a unit, so float drift still verifies but a whole unit off does not. Example:
    /// expected 120, read 120.4 is Verified; 119 is PoolBehindExpected.
    /// </summary>
    internal const float AmountTolerance = 0.51f;

    // How long an expectation stays armed before it is discarded rather than verified.
    internal const float DefaultMaxAgeSeconds = 0.5f;

    internal static MergeExpectation Arm(
        nint sync,
        float expected,
        uint itemId,
        int slot,
        float now,
        StackKind kind)
    {
        // A negative or non-finite expectation returns default, which is unarmed, so a later
        // Decide yields Nothing.
        if (!float.IsFinite(expected) || expected < 0f)
        {
            return default;
        }

        // Only the two mergeable kinds are verified.
        if (kind != StackKind.ResourcePack && kind != StackKind.Consumable)
        {
            return default;
        }

        return new MergeExpectation(true, sync, expected, itemId, slot, now, kind);
    }

    /// <summary>
    /// Hands out the record only for an armed expectation of this sync whose age is within
    /// [0, maxAge]; otherwise consumed is default.
    /// </summary>
    internal static bool TryConsume(
        MergeExpectation expectation,
        nint sync,
        float now,
        float maxAge,
        out MergeExpectation consumed)
    {
        consumed = expectation.Armed && expectation.Sync == sync &&
                   PackShareSourcePolicy.IsFresh(now, expectation.ArmedAt, maxAge)
            ? expectation
            : default;
        return consumed.Armed;
    }

    internal static MergeVerificationOutcome Decide(MergeExpectation expectation, float poolAmmo)
    {
        if (!expectation.Armed)
        {
            return MergeVerificationOutcome.Nothing;
        }

        // A non-finite read-back cannot be judged either way, so it is neither verified nor
        // reported as a mismatch.
        if (!float.IsFinite(poolAmmo) || !float.IsFinite(expectation.Expected))
        {
            return MergeVerificationOutcome.Nothing;
        }

        // The sign gives the direction: negative means the pool holds less than predicted.
        float delta = poolAmmo - expectation.Expected;
        if (System.Math.Abs(delta) <= AmountTolerance)
        {
            return MergeVerificationOutcome.Verified;
        }

        return delta < 0f
            ? MergeVerificationOutcome.PoolBehindExpected
            : MergeVerificationOutcome.PoolAboveExpected;
    }

    // Whether a readable item agrees with the expected total.
    internal static bool ItemCarriesExpected(bool hasItem, float itemAmmo, float expected)
    {
        return hasItem
            && float.IsFinite(itemAmmo)
            && float.IsFinite(expected)
            && System.Math.Abs(itemAmmo - expected) <= AmountTolerance;
    }
}
