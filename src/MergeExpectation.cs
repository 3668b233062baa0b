/*
 * Immutable record of one armed merge expectation: the Sync handle, expected amount, item id,
 * slot, arm time and stack kind; its default value has Armed false.
 */
namespace SelroTra.StackProMax;

internal readonly struct MergeExpectation
{
    internal MergeExpectation(bool armed, nint sync, float expected, uint itemId, int slot, float armedAt, StackKind kind)
    {
        Armed = armed;
        Sync = sync;
        Expected = expected;
        ItemId = itemId;
        Slot = slot;
        ArmedAt = armedAt;
        Kind = kind;
    }

    internal bool Armed { get; }

    internal nint Sync { get; }

    internal float Expected { get; }

    internal uint ItemId { get; }

    internal int Slot { get; }

    internal float ArmedAt { get; }

    internal StackKind Kind { get; }
}
