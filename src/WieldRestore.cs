/*
 * Step decisions for restoring a wielded item, and the reasons a restore is dropped; None, the
 * first member, is the default drop reason.
 */
namespace SelroTra.StackProMax
{
    internal enum WieldRestoreDecision
    {
        Wait,
        Apply,
        Done,
        Threw
    }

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
