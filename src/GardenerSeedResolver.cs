/*
 * Chooses which seed id a gardener should draw from the storage network. It walks the candidates
 * in order and asks caller-supplied delegates whether an id is allowed and how many exist in
 * total. The result separates a usable pick from a shortage and from a failure. The out id is
 * non-null only on a Resolved result, because it is assigned just before each Resolved return and
 * reset in the catch.
 */
using System;
using System.Collections.Generic;

namespace GK2.ZombieLogistics
{
    internal static class GardenerSeedResolver
    {
        /// <summary>
        /// Picks the first candidate whose total across the network covers need. Insufficient means
        /// there were usable ids but none had enough. Failed means there were no usable ids, or a
        /// delegate threw.
        /// </summary>
        internal static GardenerSeedResolution TryResolve(
            IReadOnlyList<string> candidates,
            int need,
            System.Func<string, bool> allowsItem,
            System.Func<string, int> totalCount,
            out string seedItemId)
        {
            seedItemId = null;
            if (candidates == null || candidates.Count == 0)
            {
                return GardenerSeedResolution.Failed;
            }

            bool hasCandidate = false;
            try
            {
                for (int i = 0; i < candidates.Count; i++)
                {
                    string candidate = candidates[i];
                    if (string.IsNullOrEmpty(candidate))
                    {
                        continue;
                    }

                    hasCandidate = true;
                    // A non-positive need resolves to the first non-empty candidate before
                    // allowsItem or totalCount is ever called.
                    if (need <= 0)
                    {
                        seedItemId = candidate;
                        return GardenerSeedResolution.Resolved;
                    }

                    // A null allowsItem allows every id. A null totalCount counts every id as
                    // zero, so any positive need ends in Insufficient.
                    if (allowsItem != null && !allowsItem(candidate))
                    {
                        continue;
                    }

                    int count = totalCount != null ? totalCount(candidate) : 0;
                    if (count >= need)
                    {
                        seedItemId = candidate;
                        return GardenerSeedResolution.Resolved;
                    }
                }

                // hasCandidate is set before the allow check, so ids that allowsItem rejects still
                // make the result Insufficient rather than Failed.
                return hasCandidate ? GardenerSeedResolution.Insufficient : GardenerSeedResolution.Failed;
            }
            catch (Exception)
            {
                // Any exception from either delegate ends the walk at once, even if later
                // candidates could have resolved.
                seedItemId = null;
                return GardenerSeedResolution.Failed;
            }
        }
    }
}
