// Replacement for the SharedStorage plug-in, which cannot be had here. It pools the multi-inventory
// containers of every active zone: a zone's snapshot lists its own containers as local and those of
// the other active, eligible zones as other-zone. A zone is eligible unless its id is in this
// plug-in's ExcludedZoneIds setting; the API is operational from Awake to OnDestroy.
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;

namespace GK2.SharedStorage
{
    [BepInPlugin("gk2.sharedstorage", "SharedStorage", "1.0.0")]
    public sealed class SharedStoragePlugin : BaseUnityPlugin
    {
        internal static ConfigEntry<string> ExcludedZoneIds;

        private void Awake()
        {
            ExcludedZoneIds = Config.Bind("General", "ExcludedZoneIds", "",
                "Comma separated ids of zones kept out of the shared pool.");
            SharedStorageApi.IsOperational = true;
        }

        private void OnDestroy()
        {
            SharedStorageApi.IsOperational = false;
        }
    }

    public static class SharedStorageApi
    {
        public const int ApiVersion = 1;

        public static bool IsOperational { get; internal set; }

        public static bool TryGetSnapshot(WorldZoneData zone, out StorageSnapshot snapshot)
        {
            snapshot = null;
            if (!IsOperational || zone == null)
            {
                return false;
            }
            List<SharedContainer> local = new List<SharedContainer>();
            List<SharedContainer> other = new List<SharedContainer>();
            foreach (WorldZoneData each in MainGame.WorldData.zones)
            {
                if (each != zone && !(each.IsActive && IsCurrentZoneEligible(each)))
                {
                    continue;
                }
                foreach (WgoData data in each.MultiInventoryWgoDatas)
                {
                    (each == zone ? local : other).Add(new SharedContainer(data, each, each == zone));
                }
            }
            snapshot = new StorageSnapshot(local, other);
            return true;
        }

        public static bool IsCurrentZoneEligible(WorldZoneData zone)
        {
            string excluded = SharedStoragePlugin.ExcludedZoneIds == null ? "" : SharedStoragePlugin.ExcludedZoneIds.Value;
            return zone != null && Array.IndexOf(excluded.Replace(" ", "").Split(','), zone.id) < 0;
        }
    }

    public sealed class StorageSnapshot
    {
        internal StorageSnapshot(IReadOnlyList<SharedContainer> local, IReadOnlyList<SharedContainer> other)
        {
            LocalContainers = local;
            OtherZoneContainers = other;
        }

        public IReadOnlyList<SharedContainer> LocalContainers { get; }
        public IReadOnlyList<SharedContainer> OtherZoneContainers { get; }
    }

    public sealed class SharedContainer
    {
        internal SharedContainer(WgoData wgoData, WorldZoneData zone, bool isCurrentZone)
        {
            WgoData = wgoData;
            Zone = zone;
            IsCurrentZone = isCurrentZone;
        }

        public WgoData WgoData { get; }
        public WorldZoneData Zone { get; }
        public bool IsCurrentZone { get; }

        public Inventory Inventory
        {
            get { return WgoData.Inventory; }
        }
    }
}
