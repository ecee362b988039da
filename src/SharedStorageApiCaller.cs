/*
 * Turns a SharedStorage snapshot of the given zone into two lists of GameInventorySource. One list
 * holds containers of the current zone and the other holds containers of other zones, each
 * measured from the same x/z point. Zone eligibility is passed straight through to
 * SharedStorageApi.
 */
using System;
using System.Collections.Generic;
using GK2.SharedStorage;

namespace GK2.ZombieLogistics
{
    // Single direct-reference gateway to the SharedStorage API.
    internal static class SharedStorageApiCaller
    {
        internal static bool IsCurrentZoneEligible(WorldZoneData currentZone)
        {
            return SharedStorageApi.IsCurrentZoneEligible(currentZone);
        }

        internal static bool TryBuildSources(WorldZoneData currentZone, float x, float z,
            out List<IInventorySource> local, out List<IInventorySource> remote)
        {
            // Both lists stay null whenever false is returned, so callers must check the result
            // before using them.
            local = null;
            remote = null;
            StorageSnapshot snapshot;
            // A failed call and a null snapshot are treated alike. An empty snapshot still returns
            // true with two empty lists.
            if (!SharedStorageApi.TryGetSnapshot(currentZone, out snapshot) || snapshot == null)
            {
                return false;
            }

            List<IInventorySource> localSources = new List<IInventorySource>();
            List<IInventorySource> remoteSources = new List<IInventorySource>();
            IReadOnlyList<SharedContainer> localContainers = snapshot.LocalContainers;
            for (int i = 0; i < localContainers.Count; i++)
            {
                SharedContainer container = localContainers[i];
                // Null entries are dropped, and the order of the snapshot lists is kept.
                if (container != null)
                {
                    localSources.Add(new GameInventorySource(container, x, z));
                }
            }
            IReadOnlyList<SharedContainer> otherContainers = snapshot.OtherZoneContainers;
            for (int i = 0; i < otherContainers.Count; i++)
            {
                SharedContainer container = otherContainers[i];
                if (container != null)
                {
                    remoteSources.Add(new GameInventorySource(container, x, z));
                }
            }
            local = localSources;
            remote = remoteSources;
            return true;
        }
    }
}
