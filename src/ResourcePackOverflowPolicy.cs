/*
 * Decides whether a resource-pack consumption that the native call clamped to the slot ceiling
 * should be restored to its logical amount. The checks match the consumable policy, except that
 * the gate is a configured limit above the default stack limit rather than above the ceiling.
 */
using Player;

namespace SelroTra.StackProMax;

internal static class ResourcePackOverflowPolicy
{
    internal const int ResourcePackAmmoType = 3;

    internal static bool TryCorrect(
        bool resourcePacksEnabled,
        int resourcePackStackLimit,
        int ammoType,
        int bulletCount,
        float ammoInPackBefore,
        float costOfBullet,
        float ammoMaxCap,
        float nativeResult,
        float actualAmmoInPack,
        out float corrected)
    {
        corrected = 0f;
        if (!resourcePacksEnabled) return false;
        if (ammoType != ResourcePackAmmoType) return false;
        if (bulletCount >= 0) return false;
        // Values at or below six preserve native behavior.
        if (resourcePackStackLimit <= StackPolicy.DefaultStackLimit || resourcePackStackLimit > StackPolicy.MaximumStackLimit) return false;
        if (!float.IsFinite(ammoInPackBefore) || !float.IsFinite(costOfBullet) ||
            !float.IsFinite(ammoMaxCap) || !float.IsFinite(nativeResult) ||
            !float.IsFinite(actualAmmoInPack))
            return false;
        if (ammoInPackBefore < 0f || costOfBullet <= 0f || ammoMaxCap < 0f) return false;

        // Example: before 10, cost 2 and bulletCount -1 give a logical amount of 8. With cap 6 the
        // clamp is 6, so matching native and slot values yield 8.
        float logical = ammoInPackBefore + bulletCount * costOfBullet;
        if (!float.IsFinite(logical) || logical <= 0f) return false;
        if (logical <= ammoMaxCap) return false;

        float native = Math.Clamp(logical, 0f, ammoMaxCap);
        if (nativeResult != native) return false;
        if (actualAmmoInPack != native) return false;
        corrected = logical;
        return true;
    }
}
