// Stand-in for the game's world: ids, world objects, zones with their shared containers and
// orders, the path points, and the zone's own same-zone order checks. The game itself is not to be
// had here.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public sealed class SGuid
{
    public static readonly SGuid Empty = new SGuid("");

    private readonly string value;

    private SGuid(string value)
    {
        this.value = value;
    }

    public static SGuid New()
    {
        return new SGuid(Guid.NewGuid().ToString("N"));
    }

    public override bool Equals(object obj)
    {
        SGuid other = obj as SGuid;
        return other != null && other.value == value;
    }

    public override int GetHashCode()
    {
        return value.GetHashCode();
    }

    public override string ToString()
    {
        return value;
    }
}

public sealed class CraftComponent
{
    public bool IsStarted;
}

public class WgoData
{
    public readonly string id;
    public readonly SGuid UniqueId = SGuid.New();
    public readonly CraftComponent CraftComponent = new CraftComponent();
    public Vector3 Position;
    public Inventory Inventory;
    private readonly Dictionary<string, int> gameRes = new Dictionary<string, int>();

    public WgoData(string id)
    {
        this.id = id;
    }

    public WGODef Definition
    {
        get { return GameBalance.Me.GetData<WGODef>(id); }
    }

    public int GetGameResInt(string key)
    {
        int value;
        gameRes.TryGetValue(key, out value);
        return value;
    }

    public void SetGameRes(string key, int value)
    {
        gameRes[key] = value;
    }

    // No animator runs without the engine.
    public void SetTriggerToAnimator(string trigger)
    {
    }

    public void SetLayerWeightToAnimator(int layer, float weight)
    {
    }
}

// Records where a path was started to; no path is walked without the engine.
public sealed class MovementComponent
{
    public enum StartPathResult
    {
        Success
    }

    public Vector3? Destination;

    public StartPathResult StartPath(Vector3 target, int fromWorldId, int toWorldId)
    {
        Destination = target;
        return StartPathResult.Success;
    }
}

public class OrderBase
{
    public readonly SGuid UniqueId = SGuid.New();
    public SGuid TargetWgoUniqueId;
    public Item Item;
    public bool IsTaken;
}

public sealed class DeliveryOrder : OrderBase
{
}

public sealed class PlantOrder : OrderBase
{
    public bool isStarGroupItem;

    // The order's own seed, or each seed of its star group.
    internal List<string> SeedCandidates()
    {
        if (!isStarGroupItem)
        {
            return new List<string> { Item.id };
        }
        return GameBalance.Me.starGroupItemsCache[Item.id].ConvertAll(definition => definition.id);
    }
}

public sealed class WorldZoneDef
{
    public string porterStartPoint;
    public string porterEndPoint;
}

public sealed class WorldZoneData
{
    public readonly string id;
    public readonly WorldZoneDef Definition = new WorldZoneDef();
    public readonly List<WgoData> MultiInventoryWgoDatas = new List<WgoData>();
    public readonly List<OrderBase> orders = new List<OrderBase>();
    public Vector3 pos;
    public bool IsActive = true;

    public WorldZoneData(string id)
    {
        this.id = id;
    }

    public OrderBase FindOrder(SGuid uniqueId)
    {
        return orders.Find(order => order.UniqueId.Equals(uniqueId));
    }

    // The game's own check: this zone's shared containers hold what is still missing.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanDeliveryOrderBeTakenOnExecution(DeliveryOrder deliveryOrder, int currentCount)
    {
        return GetItemCount(deliveryOrder.Item.id) >= deliveryOrder.Item.Count - currentCount;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanPlantOrderBeTakenOnExecution(PlantOrder plantOrder, out string enoughItemId, int currentCount)
    {
        foreach (string candidate in plantOrder.SeedCandidates())
        {
            if (GetItemCount(candidate) >= plantOrder.Item.Count - currentCount)
            {
                enoughItemId = candidate;
                return true;
            }
        }
        enoughItemId = string.Empty;
        return false;
    }

    internal int GetItemCount(string itemId)
    {
        int total = 0;
        foreach (WgoData container in MultiInventoryWgoDatas)
        {
            total += container.Inventory.Data.GetTotalCountInInventory(itemId);
        }
        return total;
    }
}

public sealed class GDPointData
{
    public string id;
    public Vector3 Position;
}

public sealed class GDPointsData
{
    public readonly List<GDPointData> points = new List<GDPointData>();

    public GDPointData GetGDPointDataById(string id)
    {
        return points.Find(point => point.id == id);
    }
}

public sealed class WorldData
{
    public readonly List<WorldZoneData> zones = new List<WorldZoneData>();
    public readonly List<WgoData> wgos = new List<WgoData>();
    public readonly GDPointsData gdPointsData = new GDPointsData();

    public WgoData GetWgoData(SGuid uniqueId)
    {
        return wgos.Find(wgo => wgo.UniqueId.Equals(uniqueId));
    }

    public WorldZoneData GetWorldZoneDataById(string id)
    {
        return zones.Find(zone => zone.id == id);
    }
}

public static class MainGame
{
    public static WorldData WorldData;
}

// The game's namespaces that src/ names in using lines without using a type from them.
namespace SG.Zombie
{
    internal static class NamespaceMarker
    {
    }
}

namespace Logic.BesiegedBases.Expansions.Upgrades.Graveyard.Teams
{
    internal static class NamespaceMarker
    {
    }
}
