using System;

namespace SelroTra.StackProMax;

/// <summary>
/// Decides whether a changed config file on disk should be reloaded now. A reload waits until the
/// file has been unchanged for the debounce window.
/// </summary>
internal static class ConfigReloadPolicy
{
    internal const int DebounceMilliseconds = 400;

    internal static bool ShouldReload(
        string? appliedHash,
        string? diskHash,
        long lastWriteUtcTicks,
        long nowUtcTicks,
        int debounceMilliseconds = DebounceMilliseconds)
    {
        // An empty disk hash means the read was unusable, so nothing is reloaded.
        if (string.IsNullOrEmpty(diskHash) ||
            string.Equals(appliedHash, diskHash, StringComparison.Ordinal))
            return false;

        // Unknown write times and clocks that went backwards skip the reload rather than applying
        // it early. A half-written or freshly replaced file is retained until its timestamp
        // has been quiet for the debounce interval and a later poll hashes it as
        // complete.
        if (lastWriteUtcTicks <= 0 || nowUtcTicks < lastWriteUtcTicks || debounceMilliseconds < 0)
            return false;

        // 400 ms is 4,000,000 ticks.
        long debounceTicks = TimeSpan.FromMilliseconds(debounceMilliseconds).Ticks;
        return nowUtcTicks - lastWriteUtcTicks >= debounceTicks;
    }
}
