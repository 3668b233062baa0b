/*
 * An immutable record of the local interaction selection's flags around a refused pickup, plus a
 * free-text Snapshot. Every value is fixed at construction, so the record reflects one moment even
 * if the game's selection changes afterwards.
 */
namespace SelroTra.StackProMax;

/// <summary>
/// A snapshot of the local interaction selection around a refused pickup.
/// </summary>
internal readonly struct RefusalSelectionState
{
    /// <summary>
    /// The constructor stores each argument exactly as given and derives nothing.
    /// RefusedObjectIsPinned is computed on each read from two of the stored flags: true when
    /// either is set.
    /// </summary>
    internal RefusalSelectionState(
        bool   ownerMatches,
        bool   hasBestSelected,
        bool   selected,
        bool   bestSelectedIsRefused,
        bool   currentObjectIsRefused,
        bool   timerActive,
        bool   promptShown,
        bool   refusedInteractableAvailable,
        bool   isActive,
        bool   enabled,
        string snapshot)
    {
        OwnerMatches = ownerMatches;
        HasBestSelected = hasBestSelected;
        Selected = selected;
        BestSelectedIsRefused = bestSelectedIsRefused;
        CurrentObjectIsRefused = currentObjectIsRefused;
        TimerActive = timerActive;
        PromptShown = promptShown;
        RefusedInteractableAvailable = refusedInteractableAvailable;
        IsActive = isActive;
        Enabled = enabled;
        Snapshot = snapshot;
    }

    internal bool OwnerMatches { get; }

    internal bool HasBestSelected { get; }

    internal bool Selected { get; }

    internal bool BestSelectedIsRefused { get; }

    internal bool CurrentObjectIsRefused { get; }

    internal bool TimerActive { get; }

    internal bool PromptShown { get; }

    internal bool RefusedInteractableAvailable { get; }

    internal bool IsActive { get; }

    internal bool Enabled { get; }

    internal string Snapshot { get; }

    /// <summary>Whether the refused object is still the current or the best selected one.</summary>
    internal bool RefusedObjectIsPinned => CurrentObjectIsRefused || BestSelectedIsRefused;
}
