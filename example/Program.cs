// The start: does the host's part. It builds a small world on the game stand-in, loads the
// SharedStorage replacement and then the plug-in through the Chainloader stand-in (settings in
// BepInEx/config/<GUID>.cfg under the working folder), runs each role through the game's own entry
// points in the game's order, prints what each zombie carries and where it heads with the stock of
// every container before and after, and unloads.
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using GK2.SharedStorage;
using GK2.ZombieLogistics;
using UnityEngine;

internal static class Program
{
    /// <summary>
    /// The only ids that get an ItemDef and a place on the chest whitelist, and the only ids
    /// Describe reports. seed_star is left out because it names a star group, not an item.
    /// </summary>
    private static readonly string[] ItemIds = { "berry", "seed_red", "seed_blue", "log", "stone" };

    private static void Main()
    {
        // GameBalance.Me is static and every GetData call goes through it, so it is filled before
        // the world or the plug-ins touch any definition.
        GameBalance.Me = new GameBalance();
        WGODef chestDef = new WGODef { id = "shared_chest" };
        foreach (string id in ItemIds)
        {
            ItemDef item = new ItemDef { id = id };
            GameBalance.Me.data.Add(item);
            chestDef.inventoryWhiteList.Add(item);
        }
        // Its id matches the id that AddChest gives every chest, so each chest's Definition
        // resolves to this entry and to its whitelist of all five items.
        GameBalance.Me.data.Add(chestDef);
        // This group lets a star-group plant order be met by either seed_red or seed_blue. The
        // lookups need the ItemDefs that the loop above added; without them the list would hold
        // nulls.
        GameBalance.Me.starGroupItemsCache["seed_star"] = new List<ItemDef>
        {
            GameBalance.Me.GetData<ItemDef>("seed_red"), GameBalance.Me.GetData<ItemDef>("seed_blue")
        };
        // The three 0.5 ticks of the caretaker run add up to exactly 1.5, so only the third tick
        // gets past the wait, which holds while the elapsed time is below this value.
        GameBalance.Me.data.Add(new ConstDef { id = "zombie_caretaker_picking_up_time", StringValue = "1.5" });
        // Its id equals the porter's station id that AddZombie builds ("porter" + "_station"), and
        // PorterCheckDeliveryStart finds this definition by that id. log and stone keep the
        // default Normal size, so they go through the even fill and not the one-big-item path.
        PorterStationDef stationDef = new PorterStationDef { id = "porter_station", targetWorldZone = "town" };
        stationDef.items.Add(new NeedItemData { id = "log" });
        stationDef.items.Add(new NeedItemData { id = "stone" });
        GameBalance.Me.data.Add(stationDef);

        MainGame.WorldData = new WorldData();
        // Zones sit at x 0 and x 100, and AddChest places each chest 10 further along x, which
        // puts the home chest at (10, 0, 0) and the far chest at (110, 0, 0).
        WorldZoneData home = AddZone("home", 0f);
        WorldZoneData far = AddZone("far", 100f);
        // Home alone meets no order: it has 2 berries against the 5 wanted, 1 seed_blue and no
        // seed_red against the 4 wanted, and no stone. The zone's own same-zone checks therefore
        // refuse both orders, and only the far chest holds enough of each item.
        AddChest(home, "berry", 2, "seed_blue", 1, "log", 1);
        AddChest(far, "berry", 8, "seed_blue", 6, "log", 8, "stone", 8);
        // The porter's start and end points lie apart from every world object, so Where reports
        // them by point id.
        home.Definition.porterStartPoint = "home_porter_start";
        home.Definition.porterEndPoint = "home_porter_end";
        MainGame.WorldData.gdPointsData.points.Add(new GDPointData { id = "home_porter_start", Position = new Vector3(-5f, 0f, 0f) });
        MainGame.WorldData.gdPointsData.points.Add(new GDPointData { id = "home_porter_end", Position = new Vector3(-50f, 0f, 0f) });

        // Each zombie stands on its station. Station z values of 2, 4 and 6 keep the three
        // stations apart.
        ZombieWgoData caretaker = AddZombie(home, "caretaker", 2f);
        // The worker is registered in the world but in no zone's container list, so it serves only
        // as the delivery target.
        WgoData worker = Add(new WgoData("zombie_worker") { Position = new Vector3(8f, 0f, 8f) });
        home.orders.Add(new DeliveryOrder { Item = new Item("berry", 5), TargetWgoUniqueId = worker.UniqueId });
        ZombieWgoData gardener = AddZombie(home, "gardener", 4f);
        WgoData bed = Add(new WgoData("garden_bed") { Position = new Vector3(12f, 0f, 3f) });
        home.orders.Add(new PlantOrder { Item = new Item("seed_star", 4), isStarGroupItem = true, TargetWgoUniqueId = bed.UniqueId });
        ZombieWgoData porter = AddZombie(home, "porter", 6f);
        // These six slots are the room that PorterFillRemainingEmptySlotsEvenly shares out between
        // the enabled items.
        porter.porterInventory = new Inventory(6);
        // PorterCheckDeliveryStart returns false at once unless this flag is 1.
        porter.SetGameRes("is_staying_at_porter_station", 1);
        // A station resource of 1 enables an item for loading. An item whose resource has any
        // other value is skipped.
        porter.AttachedWgoData.SetGameRes("log", 1);
        porter.AttachedWgoData.SetGameRes("stone", 1);

        Chainloader.Load(typeof(SharedStoragePlugin), typeof(ZombieLogisticsPlugin));

        Run("Caretaker", caretaker, () =>
        {
            caretaker.CaretakerTryGetNewOrder();
            caretaker.CaretakerTryMoveToNearestInventoryWithRequiredItemCountToPickUp();
            for (int tick = 0; tick < 3; tick++)
            {
                caretaker.CaretakerTryPickUpFromInventory(0.5f);
            }
            return "portable " + (caretaker.CaretakerPortableItem == null ? "none"
                : caretaker.CaretakerPortableItem.id + " x" + caretaker.CaretakerPortableItem.Count)
                + ", state " + caretaker.CaretakerState;
        });
        Run("Gardener", gardener, () =>
        {
            gardener.GardenerTryGetNewOrder();
            gardener.GardenerTryTakeSeedsFromMultiInventory();
            return "worker inventory " + Describe(gardener.WorkerInventory) + ", state " + gardener.GardenerState;
        });
        Run("Porter", porter, () =>
        {
            // The counts are read before PorterCheckDeliveryStart removes items from the
            // containers, so they show the stock the porter started from.
            string counts = "source count log=" + porter.GetPorterSourceItemCount("log")
                + " stone=" + porter.GetPorterSourceItemCount("stone");
            bool started = porter.PorterCheckDeliveryStart();
            return counts + ", delivery started " + started + ", porter inventory " + Describe(porter.porterInventory);
        });

        Chainloader.Unload();
    }

    /// <summary>
    /// steps runs between the two Stock calls and before the destination is read. The before and
    /// after lines therefore bracket what this role withdrew, and the heading is the last path it
    /// started.
    /// </summary>
    private static void Run(string role, ZombieWgoData zombie, Func<string> steps)
    {
        Console.WriteLine("== " + role);
        Console.WriteLine("   stock before: " + Stock());
        Console.WriteLine("   carries: " + steps());
        Console.WriteLine("   heading to: " + Where(zombie.MovementComponent.Destination));
        Console.WriteLine("   stock after:  " + Stock());
    }

    /// <summary>
    /// Walks the containers of every zone, not only home, so withdrawals from the far chest show in
    /// the after line.
    /// </summary>
    private static string Stock()
    {
        List<string> parts = new List<string>();
        foreach (WorldZoneData zone in MainGame.WorldData.zones)
        {
            foreach (WgoData chest in zone.MultiInventoryWgoDatas)
            {
                parts.Add(zone.id + "/" + chest.id + " " + Describe(chest.Inventory));
            }
        }
        return string.Join("; ", parts);
    }

    /// <summary>
    /// Counts only the ids in ItemIds and leaves out those at zero. An inventory holding none of
    /// them prints as {}.
    /// </summary>
    private static string Describe(Inventory inventory)
    {
        List<string> parts = new List<string>();
        foreach (string id in ItemIds)
        {
            int count = inventory.Data.GetTotalCountInInventory(id);
            if (count > 0)
            {
                parts.Add(id + "=" + count);
            }
        }
        return parts.Count == 0 ? "{}" : "{" + string.Join(" ", parts) + "}";
    }

    /// <summary>
    /// Null means no path was started. World objects are tried before path points, and the first
    /// exact position match wins. A zombie stands on its station's spot and the station is
    /// registered first, so a path back to the station prints the station's id.
    /// </summary>
    private static string Where(Vector3? destination)
    {
        if (destination == null)
        {
            return "nowhere";
        }
        foreach (WgoData wgo in MainGame.WorldData.wgos)
        {
            if (wgo.Position.Equals(destination.Value))
            {
                return wgo.id + " " + destination;
            }
        }
        foreach (GDPointData point in MainGame.WorldData.gdPointsData.points)
        {
            if (point.Position.Equals(destination.Value))
            {
                return point.id + " " + destination;
            }
        }
        return destination.ToString();
    }

    private static WorldZoneData AddZone(string id, float x)
    {
        WorldZoneData zone = new WorldZoneData(id) { pos = new Vector3(x, 0f, 0f) };
        MainGame.WorldData.zones.Add(zone);
        return zone;
    }

    /// <summary>
    /// stock is read as id, count pairs: an odd length throws IndexOutOfRangeException at the last
    /// id, and a count that is not a boxed int throws InvalidCastException. The chest goes into the
    /// world and into the zone's list, the list that the zone's checks and Stock walk.
    /// </summary>
    private static void AddChest(WorldZoneData zone, params object[] stock)
    {
        WgoData chest = Add(new WgoData("shared_chest") { Position = new Vector3(zone.pos.x + 10f, 0f, 0f), Inventory = new Inventory(50) });
        for (int i = 0; i < stock.Length; i += 2)
        {
            chest.Inventory.Data.items.Add(new Item((string)stock[i], (int)stock[i + 1]));
        }
        zone.MultiInventoryWgoDatas.Add(chest);
    }

    private static ZombieWgoData AddZombie(WorldZoneData zone, string role, float z)
    {
        WgoData station = Add(new WgoData(role + "_station") { Position = new Vector3(zone.pos.x, 0f, z) });
        ZombieWgoData zombie = Add(new ZombieWgoData("zombie_" + role, zone, station)
        {
            Position = station.Position,
            WorkerInventory = new Inventory(10)
        });
        return zombie;
    }

    /// <summary>
    /// Every world object is registered here so that lookups by UniqueId, such as those for order
    /// targets and the caretaker's container, can find it. The typed return lets callers keep
    /// ZombieWgoData.
    /// </summary>
    private static T Add<T>(T wgo) where T : WgoData
    {
        MainGame.WorldData.wgos.Add(wgo);
        return wgo;
    }
}
