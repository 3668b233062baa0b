/*
 * Checks the split feature's dependency against one exact API version and words the log text on
 * mismatch. The version is read through a delegate, and a throw reads as 0, reported as no API.
 */
using System;
namespace SelroTra.StackProMax;

/// <summary>The DropItemEverywhere API version the split feature requires.</summary>
internal static class DependencyContract
{
    internal const int RequiredApiVersion = 2;

    internal static bool IsCompatible(int reportedApiVersion)
    {
        // Exact match only: version 3 is rejected just like version 1.
        return reportedApiVersion == RequiredApiVersion;
    }

    internal static string DescribeExpected()
    {
        return "DropItemEverywhere 1.0.9 (API v" + RequiredApiVersion.ToString() + ")";
    }

    internal static string DescribeMismatch(int reportedApiVersion)
    {
        string reported = reportedApiVersion == 0 ? "no API (the DropItemApi type is missing)" : "API v" + reportedApiVersion.ToString();
        return "Split is disabled: this build needs " + DescribeExpected() + " but the loaded DropItemEverywhere reports " + reported + ". Update DropItemEverywhere (or StackProMax) so the two match; stacking itself is unaffected.";
    }

    internal static int ReadReportedApiVersion(Func<int> readApiVersion)
    {
        try
        {
            return readApiVersion();
        }
        catch (Exception)
        {
            return 0;
        }
    }
}
