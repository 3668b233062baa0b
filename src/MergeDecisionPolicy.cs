/*
 * Merge decisions, with two separate block reasons, and the results of verifying a merge.
 */
namespace SelroTra.StackProMax
{
    internal enum MergeDecision
    {
        NotApplicable,
        Merge,
        BlockStackFull,
        BlockWouldOverflow
    }

    /// <summary>
    /// Nothing is the default value of this type.
    /// </summary>
    internal enum MergeVerificationOutcome
    {
        Nothing,
        Verified,
        PoolBehindExpected,
        PoolAboveExpected
    }
}
