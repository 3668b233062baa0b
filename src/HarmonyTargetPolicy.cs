/*
 * Compares a patch target's parameter names and type names, given as parallel string arrays,
 * against two expected signatures. Check reports the first problem in a fixed order (missing or
 * empty input, count, types, names), and Describe turns the result into log text.
 */
using System;
namespace SelroTra.StackProMax;

/// <summary>Compares a patch target's parameters against the expected signature.</summary>
internal static class HarmonyTargetPolicy
{
    /// <summary>
    /// Entry i of each names array pairs with entry i of its types array; types are matched as
    /// these exact strings, "Single" rather than "float".
    /// </summary>
    internal static readonly string[] GiveAmmoRelParameterNames = new string[] { "giverAgent", "ammoStandardRel", "ammoSpecialRel", "ammoClassRel" };
    internal static readonly string[] GiveAmmoRelParameterTypes = new string[] { "PlayerAgent", "Single", "Single", "Single" };
    internal static readonly string[] PackAmountParameterNames = new string[] { "giverAgent", "amountRel" };
    internal static readonly string[] PackAmountParameterTypes = new string[] { "PlayerAgent", "Single" };

    internal static TargetSignatureProblem CheckGiveAmmoRel(string[] parameterNames, string[] parameterTypes)
    {
        return Check(GiveAmmoRelParameterNames, GiveAmmoRelParameterTypes, parameterNames, parameterTypes);
    }

    internal static TargetSignatureProblem CheckPackAmount(string[] parameterNames, string[] parameterTypes)
    {
        return Check(PackAmountParameterNames, PackAmountParameterTypes, parameterNames, parameterTypes);
    }

    internal static TargetSignatureProblem Check(string[] expectedNames, string[] expectedTypes, string[] actualNames, string[] actualTypes)
    {
        if (expectedNames == null || expectedTypes == null || actualNames == null || actualTypes == null)
        {
            return TargetSignatureProblem.Missing;
        }

        if (expectedNames.Length == 0 || expectedTypes.Length == 0 || actualNames.Length == 0 || actualTypes.Length == 0)
        {
            return TargetSignatureProblem.Missing;
        }

        // A malformed expectation also reports Missing rather than a fault of the target.
        if (expectedNames.Length != expectedTypes.Length)
        {
            return TargetSignatureProblem.Missing;
        }

        // Three parameters against GiveAmmoRel's four gives ParameterCount.
        if (actualNames.Length != expectedNames.Length || actualTypes.Length != expectedTypes.Length)
        {
            return TargetSignatureProblem.ParameterCount;
        }

        // All types are checked before any name, so a target with both a retyped and a renamed
        // parameter reports ParameterType. Ordinal comparison is case-sensitive: "single" fails
        // against "Single".
        for (int i = 0; i < expectedTypes.Length; i++)
        {
            if (!string.Equals(expectedTypes[i], actualTypes[i], StringComparison.Ordinal))
            {
                return TargetSignatureProblem.ParameterType;
            }
        }

        for (int i = 0; i < expectedNames.Length; i++)
        {
            if (!string.Equals(expectedNames[i], actualNames[i], StringComparison.Ordinal))
            {
                return TargetSignatureProblem.ParameterName;
            }
        }

        return TargetSignatureProblem.None;
    }

    internal static string Describe(TargetSignatureProblem problem)
    {
        return problem switch
        {
            TargetSignatureProblem.None => "ok",
            TargetSignatureProblem.Missing => "missing (the type/method or its metadata could not be resolved)",
            TargetSignatureProblem.ParameterCount => "a different overload (parameter count)",
            TargetSignatureProblem.ParameterType => "different parameter types",
            TargetSignatureProblem.ParameterName => "different parameter names",
            _ => problem.ToString(),
        };
    }
}
