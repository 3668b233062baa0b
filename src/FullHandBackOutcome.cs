/*
 * Five results a full hand-back can end in, from not readable through untouched.
 */
namespace SelroTra.StackProMax
{
    internal enum FullHandBackOutcome
    {
        NotReadable,
        Swapped,
        SlotOnly,
        ConsumedWithoutSwap,
        Untouched
    }
}
