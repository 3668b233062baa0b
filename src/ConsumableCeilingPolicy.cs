/*
 * Ceiling arithmetic for the consumable slot. Every result is floored at the carried amount and at
 * the native or current cap; the configured capacity applies only when enabled and the limit is
 * within 1..999.
 */
namespace SelroTra.StackProMax;

/// <summary>Ceiling arithmetic for the consumable slot.</summary>
internal static class ConsumableCeilingPolicy
{
    internal const float RaisedTolerance = 0.5f;

    private const int MaxStackLimit = 999;

    /// <summary>
    /// Native 5, held 3, enabled, limit 20 gives max(CapacityFor(Consumable, 20), 5); disabled
    /// gives 5, which lets a raised cap drop back.
    /// </summary>
    internal static float Resolve(bool enabled, int stackLimit, float held, float nativeCap)
    {
        float native = float.IsFinite(nativeCap) && nativeCap > 0f ? nativeCap : 0f;
        float carried = float.IsFinite(held) && held > 0f ? held : 0f;
        float floor = native > carried ? native : carried;
        if (!enabled)
        {
            return floor;
        }

        if (stackLimit < 1 || stackLimit > MaxStackLimit)
        {
            return floor;
        }

        float capacity = StackPolicy.CapacityFor(StackKind.Consumable, stackLimit);
        if (!float.IsFinite(capacity) || capacity <= 0f)
        {
            return floor;
        }

        return capacity > floor ? capacity : floor;
    }

    internal static bool IsRaised(float cap, float nativeCap)
    {
        if (!float.IsFinite(cap) || !float.IsFinite(nativeCap))
        {
            return false;
        }

        // With native 5, a cap of 5.4 is not raised and 5.6 is.
        return cap > nativeCap + RaisedTolerance;
    }

    /// <summary>
    /// 0, 1 or -1 (unreadable) all count as not stackable.
    /// </summary>
    internal static bool IsStackableBlock(int blockNativeMax)
    {
        return blockNativeMax > 1;
    }

    internal static float ResolveRaiseOnly(bool enabled, int stackLimit, float held, float currentCap)
    {
        float current = float.IsFinite(currentCap) && currentCap > 0f ? currentCap : 0f;
        float carried = float.IsFinite(held) && held > 0f ? held : 0f;
        float desired = current > carried ? current : carried;
        if (enabled && stackLimit >= 1 && stackLimit <= MaxStackLimit)
        {
            float capacity = StackPolicy.CapacityFor(StackKind.Consumable, stackLimit);
            if (float.IsFinite(capacity) && capacity > desired)
            {
                desired = capacity;
            }
        }

        // The final max with the current cap keeps this raise-only even when capacity is below it.
        return desired > current ? desired : current;
    }

    internal static bool CapHolds(float cap, float required)
    {
        if (!float.IsFinite(cap) || cap <= 0f)
        {
            return false;
        }

        if (!float.IsFinite(required) || required < 0f)
        {
            return false;
        }

        // required may exceed cap by up to MergeVerificationPolicy.AmountTolerance and still fit.
        return required <= cap + MergeVerificationPolicy.AmountTolerance;
    }
}
