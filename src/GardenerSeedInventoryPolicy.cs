/*
 * Pure helpers for a gardener's own inventory. One works out how many seeds are still needed
 * beyond what is already carried. The other picks which candidate seed id the gardener is already
 * carrying.
 */
using System;
using System.Collections.Generic;

namespace GK2.ZombieLogistics
{
    internal static class GardenerSeedInventoryPolicy
    {
        internal static int GetRemainingNeed(int required, int carried)
        {
            if (required <= 0)
            {
                return 0;
            }

            // A zero or negative carried count counts as none. For example, required 5 with
            // carried 3 gives 2, and carried 7 clamps to 0.
            return carried <= 0 ? required : Math.Max(0, required - carried);
        }

        internal static string SelectCarriedCandidate(
            IReadOnlyList<string> candidates,
            IReadOnlyDictionary<string, int> carriedCounts)
        {
            if (candidates == null || carriedCounts == null)
            {
                return null;
            }

            // Candidate order sets the priority: the first listed id with a positive carried count
            // wins, even if it holds fewer than needed.
            for (int i = 0; i < candidates.Count; i++)
            {
                string itemId = candidates[i];
                if (!string.IsNullOrEmpty(itemId)
                    && carriedCounts.TryGetValue(itemId, out int count)
                    && count > 0)
                {
                    return itemId;
                }
            }

            return null;
        }
    }
}
