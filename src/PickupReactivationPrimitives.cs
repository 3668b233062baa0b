/*
 * Holds the three value types the reactivation watch passes around: the record armed for one local
 * pickup, the snapshot a probe returns for it, and the step RunOnce emits after acting on it. All
 * are readonly structs set only through constructors or factories, so a copy in the queue or the
 * step list cannot change afterwards. Only Target holds an object reference, to whatever the
 * arming probe stored there.
 */
namespace SelroTra.StackProMax;

/// <summary>
/// One local pickup attempt whose outcome has not been judged yet, and the interaction it
/// disabled.
///
/// The native references are held as observers: this type never deletes, destroys, or
/// completes anything, and the watch only ever reads them back through
/// <see cref="IReactivationProbe"/>. <see cref="Target"/> is the game component captured at arm
/// time; the probe must prove it is still the identical component before it is touched.
/// </summary>
internal readonly struct PickupReactivationEntry
{
    /// <summary>
    /// A NaN recordedAt is accepted. Its age is then NaN, and the first pass drops the record.
    /// </summary>
    internal PickupReactivationEntry(
        nint sync,
        uint   itemId,
        int    slot,
        float  recordedAt,
        object? target)
    {
        Sync = sync;
        ItemId = itemId;
        Slot = slot;
        RecordedAt = recordedAt;
        Target = target;
    }

    /// <summary>
    /// The pickup component's raw pointer, for identity comparison only.
    /// </summary>
    internal nint Sync { get; }

    /// <summary>
    /// The item's gear CRC at arm time; the watch prints it to name the item in its logs.
    /// </summary>
    internal uint ItemId { get; }

    /// <summary>
    /// The item's inventory slot at arm time, also used only in log text.
    /// </summary>
    internal int Slot { get; }

    /// <summary>The realtime-clock reading of the local pickup that produced this record.</summary>
    internal float RecordedAt { get; }

    /// <summary>
    /// The game's own interactable, held as an observer. Only the probe implementation that armed
    /// this entry knows its real type; the watch logic treats it as opaque.
    /// </summary>
    internal object? Target { get; }
}

/// <summary>Everything one poll learned about a tracked pickup, gathered in a single game read.</summary>
internal readonly struct ReactivationProbeResult
{
    internal ReactivationProbeResult(
        bool   syncReadable,
        bool   placedInLevel,
        bool   interactableReachable,
        bool   isActive,
        bool   isEnabled,
        string detail)
    {
        SyncReadable = syncReadable;
        PlacedInLevel = placedInLevel;
        InteractableReachable = interactableReachable;
        IsActive = isActive;
        IsEnabled = isEnabled;
        Detail = detail;
    }

    /// <summary>Whether the pickup component's own state could be read at all.</summary>
    internal bool SyncReadable { get; }

    /// <summary>Whether the game still reports the item as resting in the level.</summary>
    internal bool PlacedInLevel { get; }

    /// <summary>Whether the interactable went through the recorded identity and is actually reachable.</summary>
    internal bool InteractableReachable { get; }

    /// <summary>
    /// The interactable's IsActive as read by the probe; false whenever it could not be read.
    /// </summary>
    internal bool IsActive { get; }

    /// <summary>
    /// The interactable's enabled flag as read by the probe; false whenever it could not be read.
    /// </summary>
    internal bool IsEnabled { get; }

    /// <summary>
    /// Free text carried into the step and on into the log line.
    /// </summary>
    internal string Detail { get; }

    /// <summary>
    /// An interact that is both active and enabled is the ordinary steady state of a world item,
    /// so this is what distinguishes "revive it" from "it is fine".
    /// </summary>
    internal bool IsUsable => IsActive && IsEnabled;

    /// <summary>
    /// Every flag is false, so Decide drops on SyncReadable alone and ReasonFor reports
    /// GoneOrPickedUp.
    /// </summary>
    internal static ReactivationProbeResult Unreadable(string detail) =>
        new(syncReadable: false, placedInLevel: false, interactableReachable: false,
            isActive: false, isEnabled: false, detail: detail);

    /// <summary>
    /// Both state flags are fixed to true. Passing reachable false with both flags false is how a
    /// failed re-resolution or a failed flag read is reported.
    /// </summary>
    internal static ReactivationProbeResult Placed(bool reachable, bool isActive, bool isEnabled, string detail) =>
        new(syncReadable: true, placedInLevel: true, interactableReachable: reachable,
            isActive: isActive, isEnabled: isEnabled, detail: detail);
}

/// <summary>What the watch did with one tracked pickup, for the diagnostic it chooses to emit.</summary>
internal readonly struct ReactivationStep
{
    /// <summary>
    /// The after flags hold the probed flags for an ordinary drop and the read-back flags for a
    /// reactivation. They are false wherever nothing could be read or called.
    /// </summary>
    internal ReactivationStep(
        in PickupReactivationEntry entry,
        ReactivationDecision       decision,
        ReactivationDropReason     reason,
        float                      waitedSeconds,
        bool                       isActiveAfter,
        bool                       isEnabledAfter,
        string                     detail)
    {
        Entry = entry;
        Decision = decision;
        Reason = reason;
        WaitedSeconds = waitedSeconds;
        IsActiveAfter = isActiveAfter;
        IsEnabledAfter = isEnabledAfter;
        Detail = detail;
    }

    internal PickupReactivationEntry Entry { get; }

    internal ReactivationDecision Decision { get; }

    internal ReactivationDropReason Reason { get; }

    internal float WaitedSeconds { get; }

    internal bool IsActiveAfter { get; }

    internal bool IsEnabledAfter { get; }

    internal string Detail { get; }

    /// <summary>
    /// Whether a reactivation produced an interact that is both active and enabled afterwards.
    /// </summary>
    internal bool Revived =>
        Decision == ReactivationDecision.Reactivate && IsActiveAfter && IsEnabledAfter;
}
