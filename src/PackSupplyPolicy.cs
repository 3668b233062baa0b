/*
 * Pure arithmetic that rescales a relative give share measured against a raised pack ceiling back
 * to the native ceiling. Both the consumable-pack path and the ammo-share path use it. The
 * "raised" test is delegated to PackCeilingPolicy, so both paths agree on when to convert.
 */
namespace SelroTra.StackProMax;

/// <summary>
/// The give-time share arithmetic for consumable health / disinfection packs.
///
/// The game multiplies a relative give amount by the receiver's ammo maximum to size the
/// ammo it sends. A giver whose own pack ceiling is raised hands out a share computed against
/// that raised ceiling; this policy converts it back to the native one-pack basis.
/// </summary>
internal static class PackSupplyPolicy
{
    internal static bool NeedsNativeBasis(float packAmmoMaxCap)
    {
        return PackCeilingPolicy.IsRaised(packAmmoMaxCap);
    }

    /// <summary>
    /// Converts a relative give amount from a giver pack ceiling back to the native one-pack basis.
    ///
    /// <c>nativeRel = observedRel * packAmmoMaxCap / NativePackAmmoUnits</c>
    ///
    /// Amounts at a non-raised ceiling are never converted.
    ///
    /// Non-finite or negative inputs are returned unchanged, so a bad share value still reaches
    /// the game's own sanitising rather than being masked here.
    /// </summary>
    internal static float NativeRel(float observedRel, float packAmmoMaxCap)
    {
        if (!float.IsFinite(observedRel) || observedRel < 0.0f)
        {
            return observedRel;
        }

        if (!NeedsNativeBasis(packAmmoMaxCap))
        {
            return observedRel;
        }

        // Computed in double, so a large share times a large ceiling cannot overflow float before
        // the division.
        double native = (double)observedRel * packAmmoMaxCap / AmmoCapPolicy.NativePackAmmoUnits;

        if (double.IsNaN(native) || double.IsInfinity(native) || native < 0.0)
        {
            return observedRel;
        }

        // A finite double above the float range would become infinity when narrowed, so the input
        // is returned instead.
        if (native > float.MaxValue)
        {
            return observedRel;
        }

        return (float)native;
    }
}
