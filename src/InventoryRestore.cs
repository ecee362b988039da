/*
 * Puts items back into an inventory through a caller-supplied add action and measures how much
 * actually arrived. It does this by reading per-item counts before and after the add.
 * ExpectedCount sums the positive entries that have non-empty keys. RestoredCount sums, per item,
 * the count increase capped at what was expected. A failing add is recorded but measurement still
 * runs; failures while reading counts set CountUnknown.
 */
using System;
using System.Collections.Generic;

namespace GK2.ZombieLogistics
{
    internal sealed class RestoreItemsResult
    {
        internal int ExpectedCount;
        internal int RestoredCount;
        internal Exception Failure;
        internal bool CountUnknown;
        internal List<Item> Items = new List<Item>();
    }

    internal static class InventoryRestore
    {
        internal static RestoreItemsResult Apply(
            IReadOnlyDictionary<string, int> expected,
            Func<string, int> getCount,
            Action add)
        {
            RestoreItemsResult result = new RestoreItemsResult();
            if (expected == null)
            {
                result.Failure = new ArgumentNullException("expected");
                return result;
            }

            foreach (KeyValuePair<string, int> entry in expected)
            {
                if (!string.IsNullOrEmpty(entry.Key) && entry.Value > 0)
                {
                    result.ExpectedCount += entry.Value;
                }
            }

            // With nothing to restore, add is never called and the result carries no failure and
            // zero counts.
            if (result.ExpectedCount <= 0)
            {
                return result;
            }

            Dictionary<string, int> before = new Dictionary<string, int>();
            try
            {
                foreach (KeyValuePair<string, int> entry in expected)
                {
                    if (!string.IsNullOrEmpty(entry.Key) && entry.Value > 0)
                    {
                        // A null getCount reads every item as zero, so every delta after the add
                        // is zero and RestoredCount stays zero.
                        before[entry.Key] = getCount != null ? getCount(entry.Key) : 0;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed baseline read returns before add runs, so the inventory is untouched
                // and only the counts are unknown.
                result.Failure = ex;
                result.CountUnknown = true;
                return result;
            }

            try
            {
                if (add == null)
                {
                    throw new InvalidOperationException("add delegate is missing");
                }

                add();
            }
            catch (Exception ex)
            {
                // The add's failure is kept, but counts are still read afterwards, because part of
                // the add may have landed.
                result.Failure = ex;
            }

            try
            {
                foreach (KeyValuePair<string, int> entry in expected)
                {
                    if (string.IsNullOrEmpty(entry.Key) || entry.Value <= 0)
                    {
                        continue;
                    }

                    int expectedForItem = entry.Value;
                    int countBefore;
                    if (!before.TryGetValue(entry.Key, out countBefore))
                    {
                        countBefore = 0;
                    }

                    int delta = (getCount != null ? getCount(entry.Key) : 0) - countBefore;
                    if (delta < 0)
                    {
                        delta = 0;
                    }

                    // Capping per item keeps surplus copies of one item from hiding a shortfall in
                    // another. For example, expected {a:2, b:3} with deltas a 5 and b 1 gives 2 +
                    // 1 = 3.
                    result.RestoredCount += Math.Min(expectedForItem, delta);
                }
            }
            catch (Exception ex)
            {
                // A failure from the add stays the reported one. CountUnknown marks that
                // RestoredCount may be missing the items not yet measured.
                result.Failure = result.Failure ?? ex;
                result.CountUnknown = true;
            }

            return result;
        }
    }
}
