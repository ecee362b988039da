/*
 * Models the containers a zombie can draw items from: local pool sources and remote other-zone
 * sources, filtered by a set of excluded container ids. Totals are summed over both lists once per
 * distinct source. A withdrawal takes items source by source, anchor first, and records each
 * removal as a WithdrawalLine. A failure, an over-removal or a shortfall after items were removed
 * triggers a rollback that restores lines newest first, and then an exception describing the
 * outcome is thrown. RollbackPartial also lets callers undo a withdrawal minus counts already
 * transferred elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using LazyBearTechnology;

namespace GK2.ZombieLogistics
{
    internal sealed class StorageNetwork
    {
        private readonly List<IInventorySource> local;
        private readonly List<IInventorySource> remote;
        /// <summary>
        /// Container ids in this set are skipped by every total, ordering and withdrawal;
        /// SelectAnchor can exclude more per call.
        /// </summary>
        private readonly HashSet<string> excluded;

        internal StorageNetwork(
            List<IInventorySource> local,
            List<IInventorySource> remote,
            HashSet<string> excluded)
        {
            this.local = local ?? new List<IInventorySource>();
            this.remote = remote ?? new List<IInventorySource>();
            this.excluded = excluded ?? new HashSet<string>();
        }

        internal List<IInventorySource> PoolSources
        {
            // Returns the stored list itself, so a caller that changes it changes this network.
            get { return local; }
        }

        internal List<IInventorySource> OtherZoneSources
        {
            get { return remote; }
        }

        /// <summary>
        /// Only local sources are considered, and the nearest by Distance wins, with ties keeping
        /// the earlier one. A source whose Distance is not below float.MaxValue, including NaN, is
        /// never chosen. Returns null when nothing qualifies.
        /// </summary>
        internal IInventorySource SelectAnchor(float x, float z, HashSet<string> excluded)
        {
            IInventorySource best = null;
            float bestDistance = float.MaxValue;

            for (int i = 0; i < local.Count; i++)
            {
                IInventorySource item = local[i];
                if (item == null || IsExcluded(item, excluded))
                {
                    continue;
                }

                if (item.Distance < bestDistance)
                {
                    bestDistance = item.Distance;
                    best = item;
                }
            }

            return best;
        }

        internal int GetTotal(string itemId)
        {
            int total = 0;
            // Counting each source once by reference keeps a container that appears in both lists
            // from being added twice.
            HashSet<IInventorySource> seen = new HashSet<IInventorySource>(ReferenceEqualityComparer<IInventorySource>.Instance);
            AccumulateTotal(local, itemId, seen, ref total);
            AccumulateTotal(remote, itemId, seen, ref total);
            return total;
        }

        internal bool CanSupply(string itemId, int count)
        {
            int total = GetTotal(itemId);
            // A non-positive count is always satisfiable, even on an empty network.
            return count <= 0 || total >= count;
        }

        /// <summary>
        /// Takes count of itemId from the network, or throws if items were removed and the attempt
        /// cannot complete. Success is false without an exception only when nothing was removed.
        /// </summary>
        internal WithdrawalResult TryWithdraw(
            string itemId,
            int count,
            IInventorySource anchor,
            Func<IInventorySource, bool> allowsItem)
        {
            WithdrawalResult result = new WithdrawalResult();

            if (count <= 0)
            {
                result.Success = true;
                return result;
            }

            // This total ignores allowsItem, so it can pass while the allowed sources fall short;
            // that case is handled after the loop. It runs outside the try, so a throwing GetCount
            // here propagates before anything is removed.
            if (!CanSupply(itemId, count))
            {
                result.Success = false;
                return result;
            }

            List<IInventorySource> ordered = BuildOrder(anchor);
            int remaining = count;
            // Set as soon as any source may have lost items, so errors after that point are
            // reported as mutations.
            bool mayHaveMutated = false;
            RollbackResult rollback;

            try
            {
                for (int i = 0; i < ordered.Count && remaining > 0; i++)
                {
                    IInventorySource source = ordered[i];
                    if (source == null || excluded.Contains(source.ContainerId)
                        || allowsItem != null && !allowsItem(source))
                    {
                        continue;
                    }

                    // Takes no more than this source reports. For example, with remaining 5 and a
                    // source holding 3, toTake is 3 and remaining becomes 2.
                    int toTake = Math.Min(remaining, source.GetCount(itemId));
                    if (toTake <= 0)
                    {
                        continue;
                    }

                    RemoveItemsResult removeResult = source.RemoveItems(itemId, toTake);
                    if (removeResult == null)
                    {
                        throw new InvalidOperationException("Inventory source returned a null RemoveItemsResult.");
                    }

                    // An unreadable removal count leaves nothing reliable to restore from this
                    // source, so no line is recorded for it; only earlier lines are rolled back.
                    if (removeResult.CountUnknown)
                    {
                        mayHaveMutated = true;
                        throw new WithdrawalMutationUnknownException(
                            "Inventory source may have mutated while its count was unreadable.",
                            removeResult.Failure);
                    }

                    int removedCount = removeResult.RemovedCount;
                    // A removal of zero aborts if it carries a failure; otherwise the next source
                    // is tried.
                    if (removedCount <= 0)
                    {
                        if (removeResult.Failure != null)
                        {
                            throw removeResult.Failure;
                        }

                        continue;
                    }

                    mayHaveMutated = true;
                    var line = new WithdrawalLine
                    {
                        Source = source,
                        ItemId = itemId,
                        Count = removedCount,
                        Items = CopyItems(removeResult.Items)
                    };
                    // If the source reported no item identities, a single Item of itemId with the
                    // removed count is recorded, so rollback has something to hand back.
                    if (line.Items.Count == 0)
                    {
                        line.Items.Add(new Item(itemId, removedCount));
                    }
                    // The line is added before the failure check, so items this source did remove
                    // are included in the rollback.
                    result.Lines.Add(line);

                    if (removeResult.Failure != null)
                    {
                        throw removeResult.Failure;
                    }

                    // Over-removal is rolled back at once and is never counted toward remaining.
                    if (removedCount > toTake)
                    {
                        RollbackResult overRemovalRollback = RollbackPartial(result, EmptyTransferredCounts());
                        result.Success = false;
                        result.Lines.Clear();

                        if (!overRemovalRollback.Complete)
                        {
                            throw new WithdrawalRollbackException(new InvalidOperationException(
                                "Source removed more items than requested and rollback did not complete."), overRemovalRollback);
                        }

                        // Both throws in this branch pass through the catch below, which finds the
                        // line list already cleared.
                        throw new WithdrawalMutationException(new InvalidOperationException(
                            "Source removed more items than requested."));
                    }

                    remaining -= removedCount;
                }
            }
            catch (Exception ex)
            {
                // Lines recorded so far are restored newest first. If anything is left unrestored
                // or unknown, a WithdrawalRollbackException replaces the original error.
                RollbackResult rollbackResult = RollbackPartial(result, EmptyTransferredCounts());
                result.Success = false;
                if (!rollbackResult.Complete)
                {
                    throw new WithdrawalRollbackException(ex, rollbackResult);
                }

                result.Lines.Clear();

                // Exceptions that already describe a mutation are rethrown as they are. Other
                // errors after a removal are wrapped in WithdrawalMutationException, and errors
                // before any removal propagate unchanged.
                if (ex is WithdrawalMutationException || ex is WithdrawalMutationUnknownException)
                {
                    throw;
                }

                if (mayHaveMutated)
                {
                    throw new WithdrawalMutationException(ex);
                }

                throw;
            }

            if (remaining == 0)
            {
                result.Success = true;
                return result;
            }

            // The sources actually used yielded less than CanSupply counted, for example because
            // allowsItem rejected some or a source removed less than requested. The lines taken so
            // far are given back first.
            rollback = RollbackPartial(result, EmptyTransferredCounts());
            result.Success = false;
            result.Lines.Clear();

            if (!rollback.Complete)
            {
                throw new WithdrawalRollbackException(new InvalidOperationException(
                    "Withdrawal ended short after partial removal."), rollback);
            }

            if (mayHaveMutated)
            {
                throw new WithdrawalMutationException(new InvalidOperationException(
                    "Withdrawal ended short after partial removal."));
            }

            // Reached only when nothing was removed: Success is false and no exception is thrown.
            return result;
        }

        /// <summary>
        /// Undoes a whole withdrawal, with nothing counted as already transferred.
        /// </summary>
        internal RollbackResult Rollback(WithdrawalResult result)
        {
            return RollbackPartial(result, EmptyTransferredCounts());
        }

        /// <summary>
        /// Restores each recorded line except the share already transferred, given per item id in
        /// transferredCounts. On return, result.Lines holds only what could not be restored and
        /// Success is false, so the same result can be rolled back again for the remainder.
        /// </summary>
        internal RollbackResult RollbackPartial(
            WithdrawalResult result,
            IReadOnlyDictionary<string, int> transferredCounts)
        {
            var outcome = new RollbackResult();

            if (result == null)
            {
                outcome.Complete = true;
                return outcome;
            }

            var transferredRemaining = new Dictionary<string, int>();
            if (transferredCounts != null)
            {
                foreach (KeyValuePair<string, int> transferred in transferredCounts)
                {
                    transferredRemaining[transferred.Key] = Math.Max(0, transferred.Value);
                }
            }

            var unrestoredLines = new List<WithdrawalLine>();
            // Lines are walked newest first, so transferred counts are charged against the latest
            // removals. For example, lines of 3 then 4 of one id with 5 transferred skip all 4 of
            // the second and 1 of the first, restoring 2.
            for (int i = result.Lines.Count - 1; i >= 0; i--)
            {
                WithdrawalLine line = result.Lines[i];
                if (line == null || line.Source == null)
                {
                    continue;
                }

                int skip;
                int transferredCount;
                if (transferredRemaining.TryGetValue(line.ItemId, out transferredCount)
                    && transferredCount > 0)
                {
                    skip = Math.Min(line.Count, transferredCount);
                    transferredRemaining[line.ItemId] = transferredCount - skip;
                }
                else
                {
                    skip = 0;
                }

                int remainingCount = line.Count - skip;
                if (remainingCount <= 0)
                {
                    continue;
                }

                // The untransferred share is taken from the tail of the line's items.
                WithdrawalLine unrestored = RestoreLine(new WithdrawalLine
                {
                    Source = line.Source,
                    ItemId = line.ItemId,
                    Count = remainingCount,
                    Items = TakeTailItems(line.Items, line.ItemId, remainingCount)
                }, out Exception failure, out bool unknown);

                // Failures and unknown outcomes do not stop the loop: later lines are still
                // attempted, and the first failure is the one kept.
                if (unknown)
                {
                    outcome.Unknown = true;
                }

                if (failure != null && outcome.Failure == null)
                {
                    outcome.Failure = failure;
                }

                if (unrestored != null)
                {
                    unrestoredLines.Add(unrestored);
                    outcome.Unrestored.Add(unrestored);
                }
            }

            result.Lines.Clear();
            result.Lines.AddRange(unrestoredLines);
            result.Success = false;
            // Lines with a null source are dropped without counting against Complete.
            outcome.Complete = !outcome.Unknown && outcome.Unrestored.Count == 0;
            return outcome;
        }

        /// <summary>
        /// Returns local then remote sources without the excluded ones. Unlike BuildOrder, a source
        /// listed in both appears twice, and no anchor is put first.
        /// </summary>
        internal List<IInventorySource> GetSources()
        {
            var ordered = new List<IInventorySource>();

            for (int i = 0; i < local.Count; i++)
            {
                IInventorySource source = local[i];
                if (source != null && !excluded.Contains(source.ContainerId))
                {
                    ordered.Add(source);
                }
            }

            for (int i = 0; i < remote.Count; i++)
            {
                IInventorySource source = remote[i];
                if (source != null && !excluded.Contains(source.ContainerId))
                {
                    ordered.Add(source);
                }
            }

            return ordered;
        }

        /// <summary>
        /// Returns null when the line fully landed, and the whole line when the outcome cannot be
        /// measured. Otherwise it returns a line covering the shortfall. A null result from
        /// RestoreItems or an exception counts as unknown.
        /// </summary>
        private static WithdrawalLine RestoreLine(WithdrawalLine line, out Exception failure, out bool unknown)
        {
            failure = null;
            unknown = false;
            int restored = 0;

            try
            {
                RestoreItemsResult result = line.Source.RestoreItems(line.Items);
                if (result == null)
                {
                    unknown = true;
                }
                else
                {
                    restored = result.RestoredCount;
                    failure = result.Failure;
                    unknown = result.CountUnknown;
                }
            }
            catch (Exception ex)
            {
                failure = ex;
                unknown = true;
            }

            if (!unknown && restored >= line.Count)
            {
                return null;
            }

            if (unknown)
            {
                return line;
            }

            // For example, 5 attempted and 3 restored leave Count 2.
            int remaining = line.Count - Math.Max(0, restored);
            return new WithdrawalLine
            {
                Source = line.Source,
                ItemId = line.ItemId,
                /*
                 * Remainder keeps the tail of the identities we tried to restore (the ones
                 * that didn't land), so the genuinely-unrecovered share still returns by identity.
                 */
                Count = remaining,
                Items = TakeTailItems(line.Items, line.ItemId, remaining)
            };
        }

        /// <summary>
        /// Picks count units from the end of items, splitting the first item that is too large and
        /// keeping the original order. Whole items are the same objects, while a split item becomes
        /// a new Item with that item's own id. Units the list cannot cover are added at the front
        /// as an itemId item. For example, [a:2, b:3] with count 4 gives [a:1, b:3].
        /// </summary>
        private static List<Item> TakeTailItems(IReadOnlyList<Item> items, string itemId, int count)
        {
            var selected = new List<Item>();
            int remaining = count;

            if (items != null)
            {
                for (int i = items.Count - 1; i >= 0 && remaining > 0; i--)
                {
                    Item item = items[i];
                    if (item == null || item.Count <= 0)
                    {
                        continue;
                    }

                    if (item.Count <= remaining)
                    {
                        selected.Insert(0, item);
                        remaining -= item.Count;
                    }
                    else
                    {
                        selected.Insert(0, new Item(item.id, remaining));
                        remaining = 0;
                    }
                }
            }

            if (remaining > 0)
            {
                selected.Insert(0, new Item(itemId, remaining));
            }

            return selected;
        }

        /// <summary>
        /// Null entries and non-positive counts add nothing to the total.
        /// </summary>
        private static int SumItemCounts(IReadOnlyList<Item> items)
        {
            int total = 0;
            if (items == null)
            {
                return total;
            }

            for (int i = 0; i < items.Count; i++)
            {
                Item item = items[i];
                if (item != null && item.Count > 0)
                {
                    total += item.Count;
                }
            }

            return total;
        }

        /// <summary>
        /// Copies the list, not the items: the same Item objects stay shared with the removal
        /// result, and null or non-positive entries are dropped.
        /// </summary>
        private static List<Item> CopyItems(IReadOnlyList<Item> items)
        {
            var copy = new List<Item>();
            if (items == null)
            {
                return copy;
            }

            for (int i = 0; i < items.Count; i++)
            {
                Item item = items[i];
                if (item != null && item.Count > 0)
                {
                    copy.Add(item);
                }
            }

            return copy;
        }

        /// <summary>
        /// A new empty map each time, so nothing is treated as already transferred.
        /// </summary>
        private static Dictionary<string, int> EmptyTransferredCounts()
        {
            return new Dictionary<string, int>();
        }

        /// <summary>
        /// Withdrawal order is the anchor first if it is not excluded, then local sources, then
        /// remote ones, each included once by reference. The anchor need not belong to either list.
        /// </summary>
        private List<IInventorySource> BuildOrder(IInventorySource anchor)
        {
            var ordered = new List<IInventorySource>();
            var added = new HashSet<IInventorySource>(ReferenceEqualityComparer<IInventorySource>.Instance);

            if (anchor != null && !excluded.Contains(anchor.ContainerId))
            {
                ordered.Add(anchor);
                added.Add(anchor);
            }

            for (int i = 0; i < local.Count; i++)
            {
                IInventorySource source = local[i];
                if (source == null || excluded.Contains(source.ContainerId) || added.Contains(source))
                {
                    continue;
                }

                ordered.Add(source);
                added.Add(source);
            }

            for (int i = 0; i < remote.Count; i++)
            {
                IInventorySource source = remote[i];
                if (source == null || excluded.Contains(source.ContainerId) || added.Contains(source))
                {
                    continue;
                }

                ordered.Add(source);
                added.Add(source);
            }

            return ordered;
        }

        private void AccumulateTotal(
            List<IInventorySource> sources,
            string itemId,
            HashSet<IInventorySource> seen,
            ref int total)
        {
            // seen is shared by both calls from GetTotal, so a source counted from the local list
            // is skipped in the remote one. An exception from GetCount propagates to the caller.
            for (int i = 0; i < sources.Count; i++)
            {
                IInventorySource source = sources[i];
                if (source == null || excluded.Contains(source.ContainerId) || !seen.Add(source))
                {
                    continue;
                }

                total += source.GetCount(itemId);
            }
        }

        /// <summary>
        /// Checks the network's own exclusions, then the per-call set; a null per-call set excludes
        /// nothing more.
        /// </summary>
        private bool IsExcluded(IInventorySource item, HashSet<string> extraExcluded)
        {
            if (item == null)
            {
                return true;
            }

            if (excluded.Contains(item.ContainerId))
            {
                return true;
            }

            return extraExcluded != null && extraExcluded.Contains(item.ContainerId);
        }

        /// <summary>
        /// Compares by reference and hashes by object identity, so sources that override Equals or
        /// GetHashCode are still kept apart.
        /// </summary>
        private sealed class ReferenceEqualityComparer<T> : IEqualityComparer<T>
            where T : class
        {
            internal static readonly ReferenceEqualityComparer<T> Instance = new ReferenceEqualityComparer<T>();

            public bool Equals(T x, T y)
            {
                return ReferenceEquals(x, y);
            }

            public int GetHashCode(T obj)
            {
                return RuntimeHelpers.GetHashCode(obj);
            }
        }
    }

    /// <summary>
    /// One removal from one source: Count is what the source removed, and Items are the identities
    /// it reported, which rollback hands back to that source.
    /// </summary>
    internal sealed class WithdrawalLine
    {
        internal IInventorySource Source;
        internal string ItemId;
        internal int Count;
        internal List<Item> Items = new List<Item>();
    }

    internal sealed class WithdrawalResult
    {
        /// <summary>
        /// True only after the full requested count was taken, or when the request was for zero or
        /// less.
        /// </summary>
        internal bool Success;
        internal readonly List<WithdrawalLine> Lines = new List<WithdrawalLine>();
    }
}
