/*
 * Runs an add action and checks, item by item, whether each expected count arrived, using counts
 * read before and after the add. Added records each key's increase, capped at the required amount.
 * Complete is true only when every non-null key reached its requirement and the check itself did
 * not throw. It does not depend on whether add threw.
 */
using System;
using System.Collections.Generic;

namespace GK2.ZombieLogistics
{
    internal sealed class InventoryTransferResult
    {
        internal bool Complete;
        internal Exception Failure;
        internal readonly Dictionary<string, int> Added = new Dictionary<string, int>();
    }

    internal static class InventoryTransfer
    {
        internal static InventoryTransferResult Apply(
            IReadOnlyDictionary<string, int> expected,
            Func<string, int> getCount,
            Action add)
        {
            InventoryTransferResult result = new InventoryTransferResult();
            if (expected == null)
            {
                result.Failure = new ArgumentNullException("expected");
                return result;
            }

            Dictionary<string, int> before = new Dictionary<string, int>();
            try
            {
                foreach (KeyValuePair<string, int> entry in expected)
                {
                    // Unlike InventoryRestore, empty keys and non-positive values are still
                    // tracked here; only null keys are skipped.
                    if (entry.Key != null)
                    {
                        before[entry.Key] = getCount != null ? getCount(entry.Key) : 0;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed baseline read returns before add runs, leaving Complete false and Added
                // empty.
                result.Failure = ex;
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
                // The check below still runs, so Complete can be true alongside a Failure when the
                // items arrived anyway.
                result.Failure = ex;
            }

            try
            {
                bool complete = true;
                foreach (KeyValuePair<string, int> entry in expected)
                {
                    if (entry.Key == null)
                    {
                        continue;
                    }

                    // A negative requirement counts as zero, so that entry is always satisfied and
                    // records an Added value of 0.
                    int required = Math.Max(0, entry.Value);
                    // The first pass stored a baseline for every non-null key, so this lookup
                    // cannot miss. For example, required 4, before 10 and after 16 record 4.
                    int delta = (getCount != null ? getCount(entry.Key) : 0) - before[entry.Key];
                    if (delta < 0)
                    {
                        delta = 0;
                    }

                    if (delta > required)
                    {
                        delta = required;
                    }

                    result.Added[entry.Key] = delta;
                    if (delta < required)
                    {
                        complete = false;
                    }
                }

                result.Complete = complete;
            }
            catch (Exception ex)
            {
                // If a count read throws partway through, Added holds only the keys checked before
                // it.
                result.Complete = false;
                if (result.Failure == null)
                {
                    result.Failure = ex;
                }
            }

            return result;
        }
    }
}
