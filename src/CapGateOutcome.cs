/*
 * Three results a cap gate can report: passed, passed after repair, or blocked.
 */
namespace SelroTra.StackProMax
{
    internal enum CapGateOutcome
    {
        Passed,
        RepairedThenPassed,
        Blocked
    }
}
