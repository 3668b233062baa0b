/*
 * Reads whether a stack kind is switched on and a storage slot's current ammo ceiling, and holds
 * the arithmetic that turns a configured capacity into slot and bullet ceilings. AmmoCapGuard
 * answers false or 0 on an unbound config entry, null storage or exception. AmmoCapPolicy never
 * returns a ceiling below what is held or below the native cap.
 */
using System;
using Player;
namespace SelroTra.StackProMax;

internal static class AmmoCapGuard
{
    /// <summary>
    /// Until both config entries are bound every kind reads as off; any kind other than
    /// ResourcePack reads the consumables switch.
    /// </summary>
    internal static bool IsKindEnabled(StackKind kind)
    {
        if (Plugin.ResourcePacksEnabled == null || Plugin.ConsumablesEnabled == null)
        {
            return false;
        }

        return kind == StackKind.ResourcePack
            ? Plugin.ResourcePacksEnabled.Value
            : Plugin.ConsumablesEnabled.Value;
    }

    internal static float CurrentCap(PlayerAmmoStorage storage, AmmoType ammoType)
    {
        try
        {
            if (storage == null)
            {
                return 0f;
            }

            // A missing slot entry yields 0, the same as a null storage or a throwing call.
            InventorySlotAmmo slotAmmo = storage.GetInventorySlotAmmo(ammoType);
            return slotAmmo == null ? 0f : slotAmmo.AmmoMaxCap;
        }
        catch (Exception)
        {
            return 0f;
        }
    }
}

internal static class AmmoCapPolicy
{
    internal const float NativePackAmmoUnits = 100f;

    private const float CapEpsilon = 0.01f;

    internal static float DesiredCap(float configuredCapacity, float ammoInPack)
    {
        return DesiredCap(configuredCapacity, ammoInPack, 0f);
    }

    /// <summary>
    /// Result is max(configured or held, native): configured 300, held 120, native 100 gives 300;
    /// configured 0 or NaN falls back to held, so 120 beats native 100. Non-finite or negative
    /// inputs count as 0.
    /// </summary>
    internal static float DesiredCap(float configuredCapacity, float ammoInPack, float nativeCap)
    {
        float held = float.IsFinite(ammoInPack) && ammoInPack > 0f ? ammoInPack : 0f;
        float native = float.IsFinite(nativeCap) && nativeCap > 0f ? nativeCap : 0f;
        float desired;
        if (!float.IsFinite(configuredCapacity) || configuredCapacity <= 0f)
        {
            desired = held;
        }
        else
        {
            desired = configuredCapacity > held ? configuredCapacity : held;
        }

        return desired > native ? desired : native;
    }

    /// <summary>
    /// Rounds up so the whole ammo cap fits: 300 units at 6.5 per bullet gives ceil(46.15) = 47. A
    /// non-positive current cap or any unusable input returns the current cap unchanged.
    /// </summary>
    internal static int DesiredBulletsMaxCap(float desiredAmmoCap, float costOfBullet, int currentBulletsCap)
    {
        if (currentBulletsCap <= 0)
        {
            return currentBulletsCap;
        }

        if (!float.IsFinite(desiredAmmoCap) || desiredAmmoCap <= 0f)
        {
            return currentBulletsCap;
        }

        if (!float.IsFinite(costOfBullet) || costOfBullet <= 0f)
        {
            return currentBulletsCap;
        }

        double bullets = Math.Ceiling(desiredAmmoCap / costOfBullet);
        // Clamped before the cast so a huge quotient cannot overflow the int conversion.
        if (bullets > int.MaxValue)
        {
            bullets = int.MaxValue;
        }

        return (int)bullets;
    }

    internal static bool NearlyEqual(float left, float right)
    {
        return Math.Abs(left - right) <= CapEpsilon;
    }
}
