namespace SelroTra.StackProMax;

/// <summary>
/// The backpack resource-pack ceiling's decision, as pure functions of the configured limit and the stack's amount.
/// </summary>
internal static class PackCeilingPolicy
{
    /// <summary>
    /// A ceiling above this marks a slot raised past the native one pack.
    /// </summary>
    internal const float RaisedThreshold = 100.5f;

    /// <summary>
    /// The threshold sits half a unit above the native 100, so 100 plus float drift is not counted
    /// as raised; 101 is.
    /// </summary>
    internal static bool IsRaised(float ceiling)
    {
        return float.IsFinite(ceiling) && ceiling > RaisedThreshold;
    }

    /// <summary>
    /// Whether the carried amount was actually read: finite and not negative.
    /// </summary>
    internal static bool HeldAmountUsable(float heldAmmo)
    {
        return float.IsFinite(heldAmmo) && heldAmmo >= 0f;
    }

    /// <summary>
    /// The slot's new <c>AmmoMaxCap</c>. NaN means "leave the slot untouched": an unreadable amount must not resolve a
    /// ceiling.
    /// </summary>
    internal static float Resolve(bool featureEnabled, int stackLimit, float heldAmmo)
    {
        if (!HeldAmountUsable(heldAmmo))
        {
            return float.NaN;
        }

        // With the feature off the nominal capacity is 0, leaving the held amount and the native
        // 100 to set the ceiling.
        float nominal = featureEnabled
            ? StackPolicy.CapacityFor(StackKind.ResourcePack, stackLimit)
            : 0f;
        // 100 is the native one-pack ceiling.
        return AmmoCapPolicy.DesiredCap(nominal, heldAmmo, AmmoCapPolicy.NativePackAmmoUnits);
    }

    /// <summary>
    /// The slot's new <c>BulletsMaxCap</c> for the resolved ceiling.
    /// </summary>
    internal static int ResolveBulletsMaxCap(float ceiling, float costOfBullet, int currentBulletsMaxCap)
    {
        return AmmoCapPolicy.DesiredBulletsMaxCap(ceiling, costOfBullet, currentBulletsMaxCap);
    }
}
