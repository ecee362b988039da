/*
 * Wraps one SharedStorage snapshot container as an IInventorySource. It records the container's
 * flat distance from a given point at construction and passes counts, removals and restores to the
 * container's Inventory. RemoveItems reads the item count before and after the inventory removal.
 * It hands both counts, the returned items and any exception to
 * InventoryRemovalAccounting.Resolve, so a throwing removal still yields a result instead of an
 * exception. RestoreItems totals the expected counts per id and lets InventoryRestore.Apply drive
 * the re-add through a counting callback and an add callback. Remove and Restore are count-only
 * shortcuts over these two.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using GK2.SharedStorage;

namespace GK2.ZombieLogistics
{
    // One candidate container from the SharedStorage snapshot, adapted for anchor
    // selection, item counting and removal/restore. Only reference and id data is
    // read from the snapshot container; item movement goes through its Inventory.
    internal sealed class GameInventorySource : IInventorySource
    {
        /// <summary>
        /// Snapshot container that every member reads through; it is held for the life of this
        /// source.
        /// </summary>
        private readonly SharedContainer container;

        /// <summary>
        /// Distance is computed once here from the x/z plane only, ignoring height. For example, a
        /// query point (0, 0) and a container at x 3, z 4 give 5. Distance is a get-only property,
        /// so it is not refreshed if the container later moves.
        /// </summary>
        internal GameInventorySource(SharedContainer container, float x, float z)
        {
            this.container = container;
            this.Distance = Vector2.Distance(new Vector2(x, z),
                new Vector2(container.WgoData.Position.x, container.WgoData.Position.z));
        }

        // Backing WgoData of the container.
        internal WgoData WgoData
        {
            get { return container.WgoData; }
        }

        // Stable container id.
        internal SGuid UniqueId
        {
            get { return container.WgoData.UniqueId; }
        }

        // True if the container accepts the item at all: its definition must be on
        // the whitelist and not on the blacklist; a missing list accepts nothing.
        internal bool AllowsItem(Item item)
        {
            // A null item, item definition or WgoData gives false rather than throwing.
            if (item == null || item.Definition == null || container.WgoData == null)
            {
                return false;
            }
            WGODef definition = container.WgoData.Definition;
            if (definition == null || definition.inventoryWhiteList == null
                || definition.inventoryBlackList == null)
            {
                return false;
            }
            // An item passes only when its definition is in the whitelist and absent from the
            // blacklist, so a definition on both lists is rejected.
            return definition.inventoryWhiteList.Contains(item.Definition)
                && !definition.inventoryBlackList.Contains(item.Definition);
        }

        public string ContainerId
        {
            get { return container.WgoData.id; }
        }

        public string ZoneId
        {
            get { return container.Zone.id; }
        }

        public bool IsCurrentZone
        {
            get { return container.IsCurrentZone; }
        }

        public Inventory Inventory
        {
            get { return container.Inventory; }
        }

        public float Distance { get; }

        /// <summary>
        /// Counts come from the inventory data's total for the id. RemoveItems and RestoreItems
        /// measure change only through this call.
        /// </summary>
        public int GetCount(string itemId)
        {
            return container.Inventory.Data.GetTotalCountInInventory(itemId);
        }

        public RemoveItemsResult RemoveItems(string itemId, int count)
        {
            RemoveItemsResult result = new RemoveItemsResult();
            // A zero or negative request returns an empty result without touching the inventory or
            // reading counts.
            if (count <= 0)
            {
                return result;
            }

            int before;
            try
            {
                // If the before count cannot be read, nothing is removed, and the result carries
                // the exception with CountUnknown set.
                before = GetCount(itemId);
            }
            catch (Exception ex)
            {
                result.Failure = ex;
                result.CountUnknown = true;
                return result;
            }

            List<Item> removed = null;
            try
            {
                // A throw here is only recorded, not returned, so the after count is still read
                // and passed to Resolve together with the failure.
                removed = container.Inventory.RemoveItemById(itemId, count);
            }
            catch (Exception ex)
            {
                result.Failure = ex;
            }

            int after;
            try
            {
                after = GetCount(itemId);
            }
            catch (Exception ex)
            {
                // Keeps the removal exception if there was one; the count exception is stored only
                // when the removal itself did not throw. With an unknown after count, Resolve is
                // skipped.
                result.Failure = result.Failure ?? ex;
                result.CountUnknown = true;
                return result;
            }

            // Resolve's four fields replace everything gathered so far, including Failure, so its
            // verdict on the exception is the one returned.
            RemoveItemsResult resolved = InventoryRemovalAccounting.Resolve(
                itemId, before, after, removed, result.Failure);
            result.RemovedCount = resolved.RemovedCount;
            result.Items = resolved.Items;
            result.Failure = resolved.Failure;
            result.CountUnknown = resolved.CountUnknown;
            return result;
        }

        public RestoreItemsResult RestoreItems(List<Item> items)
        {
            RestoreItemsResult result = new RestoreItemsResult();
            // A null or empty list restores nothing and reports no failure.
            if (items == null || items.Count == 0)
            {
                return result;
            }

            Dictionary<string, int> expected = BuildExpectedCounts(items);
            // Every item was null, had no id or had a non-positive count, so there is nothing to
            // add or verify.
            if (expected.Count == 0)
            {
                return result;
            }

            try
            {
                // Apply receives the expected totals, GetCount as a per-id reader, and a closure
                // that re-adds the items. An exception from any of them lands in Failure below
                // rather than escaping.
                return InventoryRestore.Apply(expected,
                    delegate(string id) { return GetCount(id); },
                    delegate()
                    {
                        List<Item> rejected = null;
                        for (int i = 0; i < items.Count; i++)
                        {
                            Item item = items[i];
                            // Null and non-positive items are skipped, as in BuildExpectedCounts.
                            if (item == null || item.Count <= 0)
                            {
                                continue;
                            }
                            container.Inventory.TryAddItemToInventory(item, ref rejected);
                        }
                    });
            }
            catch (Exception ex)
            {
                result.Failure = ex;
                return result;
            }
        }

        public int Remove(string itemId, int count)
        {
            // Keeps only RemovedCount; the Failure and CountUnknown of the full result are
            // dropped.
            return RemoveItems(itemId, count).RemovedCount;
        }

        public void Restore(string itemId, int count)
        {
            // Builds a single new Item of the id and count and restores it. The
            // RestoreItemsResult, including any failure, is discarded.
            if (count <= 0)
            {
                return;
            }
            RestoreItems(new List<Item> { new Item(itemId, count) });
        }

        /// <summary>
        /// Sums counts per item id, so repeated ids merge: ("wood",3), ("wood",2), ("stone",1) give
        /// wood 5 and stone 1. Null items, empty ids and counts of zero or less are skipped.
        /// </summary>
        private static Dictionary<string, int> BuildExpectedCounts(List<Item> items)
        {
            Dictionary<string, int> counts = new Dictionary<string, int>();
            if (items == null)
            {
                return counts;
            }
            for (int i = 0; i < items.Count; i++)
            {
                Item item = items[i];
                if (item == null || string.IsNullOrEmpty(item.id) || item.Count <= 0)
                {
                    continue;
                }
                int current;
                // TryGetValue leaves current at 0 for a new id, so the first item of an id starts
                // its own total.
                counts.TryGetValue(item.id, out current);
                counts[item.id] = current + item.Count;
            }
            return counts;
        }
    }
}
