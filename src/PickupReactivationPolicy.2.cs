namespace SelroTra.StackProMax
{
    internal enum ReactivationDecision
    {
        Wait,
        Reactivate,
        Drop,
        Threw
    }

    internal enum ReactivationDropReason
    {
        None,
        GoneOrPickedUp,
        Expired,
        Unreachable,
        AlreadyActive,
        Unknown
    }

    /// <summary>
    /// Entries pass by readonly reference. TryReactivate reports active and enabled state after its
    /// attempt.
    /// </summary>
    internal interface IReactivationProbe
    {
        ReactivationProbeResult TryRead(in PickupReactivationEntry entry);
        bool TryReactivate(in PickupReactivationEntry entry, out bool isActiveAfter, out bool isEnabledAfter);
    }
}
