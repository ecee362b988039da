/*
 * Turns a raw inventory removal into a RemoveItemsResult by comparing the item count before and
 * after with the item list the removal returned. Without a list, the count change is trusted and
 * reported as one item of itemId. With a list, the listed total is reported, and any disagreement
 * with the count change marks the result CountUnknown and attaches a failure.
 */
using System;
using System.Collections.Generic;

namespace GK2.ZombieLogistics
{
    internal sealed class RemoveItemsResult
    {
        internal int RemovedCount;
        internal Exception Failure;
        internal bool CountUnknown;
        internal List<Item> Items = new List<Item>();
    }

    internal static class InventoryRemovalAccounting
    {
        internal static RemoveItemsResult Resolve(
            string itemId,
            int before,
            int after,
            List<Item> removed,
            Exception failure)
        {
            RemoveItemsResult result = new RemoveItemsResult();
            // Clamped so that an inventory that grew during the removal reports zero removed, not
            // a negative count.
            int countDelta = Math.Max(0, before - after);
            if (removed == null)
            {
                result.RemovedCount = countDelta;
                result.Failure = failure;
                if (countDelta > 0)
                {
                    result.Items.Add(new Item(itemId, countDelta));
                }

                return result;
            }

            // The returned list is kept as it is, including null or zero-count entries, which the
            // sum below skips.
            result.Items.AddRange(removed);
            int listedCount = 0;
            for (int i = 0; i < removed.Count; i++)
            {
                Item item = removed[i];
                if (item != null && item.Count > 0)
                {
                    listedCount += item.Count;
                }
            }

            result.RemovedCount = listedCount;
            if (listedCount != countDelta)
            {
                // A caller-supplied failure takes precedence; otherwise the mismatch itself
                // becomes the failure. For example, before 10, after 7 and listed 2 give
                // countDelta 3 and RemovedCount 2.
                result.Failure = failure ?? new InvalidOperationException(
                    "Inventory removal count disagreed with the returned item list: countDelta=" + countDelta
                    + ", listed=" + listedCount + ".");
                result.CountUnknown = true;
            }
            else
            {
                result.Failure = failure;
            }

            // With a failure and nothing removed, the item list is emptied so that no identities
            // are reported for a removal that did not happen.
            if (result.Failure != null && result.RemovedCount <= 0)
            {
                result.Items.Clear();
            }

            return result;
        }
    }
}
