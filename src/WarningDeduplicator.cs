using System.Collections.Generic;

// One instance per troubleshooting category.
//
// Does NOT lock internally.
namespace SelroTra.StackProMax
{
    internal sealed class WarningDeduplicator
    {
        /// <summary>
        /// Never cleared, so every distinct key stays stored and Count reports how many were seen.
        /// </summary>
        private readonly HashSet<string> _seen = new HashSet<string>();

        /// <summary>True exactly once per category key. A null key counts as empty.</summary>
        internal bool FirstTime(string category) => _seen.Add(category ?? string.Empty);
        internal int Count => _seen.Count;
    }
}
