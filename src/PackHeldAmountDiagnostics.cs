/*
 * Reports how the carried resource-pack amount was chosen, tagged with the caller's context label.
 * A fallback to the item's amount is reported on its own and ends the call. Otherwise a
 * disagreement between two readable, positive sources is reported. The context is part of each
 * throttle key, so one caller's messages never silence another's. Exceptions are caught, so a
 * failing note cannot break the caller.
 */
namespace SelroTra.StackProMax;

/// <summary>
/// Logs, throttled per context, when the carried resource-pack amount fell back to the item's own amount or when the
/// two readable sources disagree.
/// </summary>
internal static class PackHeldAmountDiagnostics
{
    /// <summary>
    /// Each key repeats at most once per 10 seconds.
    /// </summary>
    private const float RepeatSeconds = 10f;

    internal static void Note(PackHeldAmount held, string context)
    {
        try
        {
            if (held.FellBackToItem)
            {
                Plugin.LogThrottled("pack.held.fallback." + context, RepeatSeconds,
                    $"resource pack carried amount ({context}): the slot's own pool reads 0 while the carried item publishes {held.Item:F0} ammo; using the item's amount ({held.Amount:F0}) instead of treating the stack as empty. " +
                    "A pool-only reading is what would let a full stack be merged into and would floor its ceiling at 0.");
                return;
            }

            // Resolve uses a positive pool whenever one exists, so in this case the pool amount is
            // the one in use.
            if (held.SourcesDisagree)
            {
                Plugin.LogThrottled("pack.held.disagree." + context, RepeatSeconds,
                    $"resource pack carried amount ({context}): AmmoInPack={held.Pool:F0} and the carried item's custom ammo={held.Item:F0} disagree; using the slot's own pool ({held.Amount:F0}) - the item copy can lag a merge.");
            }
        }
        catch (Exception ex)
        {
            Plugin.LogDiagnostic("the pack held-amount note failed: " + ex.GetType().Name);
        }
    }
}
