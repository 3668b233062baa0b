namespace SelroTra.StackProMax
{
    internal interface IWieldRestoreProbe
    {
        WieldRestoreProbeResult TryRead(in PickupWieldRestoreEntry entry);
        bool TrySyncWield(in PickupWieldRestoreEntry entry, out bool wieldedAfter, out bool pendingAfter);
    }

    internal enum WieldRestoreDecision
    {
        Wait,
        Apply,
        Done,
        Threw
    }

    /// <summary>
    /// UserQueuedAnotherItem is last with value 12. Inserting a member earlier would renumber every
    /// member after it.
    /// </summary>
    internal enum WieldRestoreDropReason
    {
        None,
        InventoryUnreadable,
        SlotItemMissing,
        ItemIdentityMismatch,
        NotEquippable,
        AlreadyWielded,
        NativeRequestPending,
        UserSwitchedSlot,
        Expired,
        ClockUnreadable,
        Unreachable,
        Threw,
        UserQueuedAnotherItem
    }
}
