using Player;

namespace SelroTra.StackProMax;

/// <summary>
/// The resource-pack slot's carried amount, read from the slot's shared pool and from the carried item's custom ammo.
/// </summary>
internal static class PackHeldAmountReader
{
    /// <summary>
    /// The carried stock: the shared pool beside the carried instance's own custom ammo (PackHeldAmountPolicy.Resolve).
    /// </summary>
    internal static PackHeldAmount Read(PlayerAmmoStorage? storage, BackpackItem? existing, bool hasItem)
    {
        // Starts as NaN, so a skipped or failed read stays unreadable instead of looking like an
        // empty 0.
        float pool = float.NaN;
        try
        {
            if (storage != null)
            {
                // Each source has its own try, so one failing read does not lose the other.
                pool = storage.GetAmmoInPack(AmmoType.ResourcePackRel);
            }
        }
        catch (Exception ex)
        {
            Plugin.LogDiagnostic("the pack ammo pool could not be read: " + ex.GetType().Name);
        }

        float item = float.NaN;
        try
        {
            if (hasItem && existing != null && existing.Instance != null)
            {
                item = existing.Instance.GetCustomData().ammo;
            }
        }
        catch (Exception ex)
        {
            Plugin.LogDiagnostic("the stack's own custom ammo could not be read: " + ex.GetType().Name);
        }

        return PackHeldAmountPolicy.Resolve(pool, item);
    }
}
