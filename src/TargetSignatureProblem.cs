/*
 * Signature check results: none, missing, or a mismatch in parameter count, type or name.
 */
namespace SelroTra.StackProMax
{
    internal enum TargetSignatureProblem
    {
        None,
        Missing,
        ParameterCount,
        ParameterType,
        ParameterName
    }
}
