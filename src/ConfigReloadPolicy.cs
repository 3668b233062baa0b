namespace SelroTra.StackProMax;

internal static class ConfigReloadPolicy
{
    internal const int DebounceMilliseconds = 400;

    internal static bool ShouldReload(
        string appliedHash,
        string diskHash,
        long lastWriteUtcTicks,
        long nowUtcTicks,
        int debounceMilliseconds = DebounceMilliseconds)
    {
        if (string.IsNullOrEmpty(diskHash) || string.Equals(appliedHash, diskHash, StringComparison.Ordinal))
            return false;

        // A half-written or freshly replaced file is retained until its timestamp
        // has been quiet for the debounce interval and a later poll hashes it as
        // complete.
        if (lastWriteUtcTicks <= 0 || nowUtcTicks < lastWriteUtcTicks || debounceMilliseconds < 0)
            return false;

        long quietTicks = TimeSpan.FromMilliseconds(debounceMilliseconds).Ticks;
        return nowUtcTicks - lastWriteUtcTicks >= quietTicks;
    }
}
