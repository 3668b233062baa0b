/*
 * A fixed four-slot list of pending reactivation records, kept in arm order with the oldest at
 * index 0. Arm evicts the oldest when full, RemoveAt shifts later records down, and Clear empties
 * it. None of these lock, so the watch wraps every call in its own lock.
 */
namespace SelroTra.StackProMax;

/// <summary>
/// The bounded set of interactions disabled by a local pickup attempt whose outcome this client
/// has not yet judged.
///
/// Keeping the record bounded is what keeps a stuck item from turning into an unbounded walk
/// on every poll.
/// </summary>
internal sealed class PickupReactivationQueue
{
    /// <summary>
    /// The fixed depth; when full, the oldest record makes room.
    /// </summary>
    internal const int CapacityValue = 4;

    /// <summary>
    /// Only indices below _count hold records; the rest are default.
    /// </summary>
    private readonly PickupReactivationEntry[] _entries = new PickupReactivationEntry[CapacityValue];

    private int _count;

    internal int Count => _count;

    /// <summary>
    /// Indexes the array directly, so callers must keep the index below Count. An index from Count
    /// up to the array length reads a default entry instead of throwing.
    /// </summary>
    internal PickupReactivationEntry this[int index] => _entries[index];

    /// <summary>
    /// Arms one interaction the local agent's own collect just disabled. Returns whether the
    /// oldest unfinished record had to make room.
    /// </summary>
    internal bool Arm(in PickupReactivationEntry entry)
    {
        bool displaced = false;

        // Example: holding A, B, C, D, arming E removes A, shifts the rest to B, C, D, then
        // appends E and returns true.
        if (_count >= CapacityValue)
        {
            RemoveAt(0);
            displaced = true;
        }

        _entries[_count] = entry;
        _count++;
        return displaced;
    }

    internal void RemoveAt(int index)
    {
        // An out-of-range index is ignored, so removing twice or from an empty list is harmless.
        if (index < 0 || index >= _count)
        {
            return;
        }

        for (int i = index; i < _count - 1; i++)
        {
            _entries[i] = _entries[i + 1];
        }

        _count--;
        // The vacated last slot is reset, so the array no longer holds the removed entry's Target
        // reference.
        _entries[_count] = default;
    }

    internal void Clear()
    {
        for (int i = 0; i < _count; i++)
        {
            _entries[i] = default;
        }

        _count = 0;
    }
}
