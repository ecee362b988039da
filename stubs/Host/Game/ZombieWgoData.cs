// Stand-in for the game's zombie worker: the caretaker, gardener and porter roles in the game's
// plainest same-zone form, with the members the plug-in patches or reaches by reflection under the
// same names. Patched methods are kept from inlining, since an inlined call is never patched.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using LazyBearTechnology;
using UnityEngine;

public sealed class ZombieWgoData : WgoData
{
    public enum ZombieCaretakerState
    {
        Idle,
        MoveToZombie,
        MoveToStation
    }

    public enum ZombieGardenerState
    {
        Idle,
        MoveToTarget,
        MoveToStation
    }

    public readonly MovementComponent MovementComponent = new MovementComponent();
    public readonly WorldZoneData WorldZoneData;
    public readonly WgoData AttachedWgoData;
    public Inventory WorkerInventory;
    public Inventory porterInventory;
    public Item CaretakerPortableItem;
    public ZombieCaretakerState CaretakerState;
    public ZombieGardenerState GardenerState;
    public int WorldId;
    public bool IsInteractable;

    private SGuid caretakerExecutingOrder = SGuid.Empty;
    private SGuid caretakerCurrentTargetUniqueId = SGuid.Empty;
    private float caretakerPickingUpFromInventoryTime;
    private SGuid gardenerExecutingOrder = SGuid.Empty;
    private SGuid gardenerCurrentTargetUniqueId = SGuid.Empty;

    public ZombieWgoData(string id, WorldZoneData zone, WgoData station) : base(id)
    {
        WorldZoneData = zone;
        AttachedWgoData = station;
    }

    // Caretaker: takes the first free delivery order that the zone's check allows.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CaretakerTryGetNewOrder()
    {
        foreach (OrderBase candidate in WorldZoneData.orders)
        {
            DeliveryOrder order = candidate as DeliveryOrder;
            if (order != null && !order.IsTaken
                && WorldZoneData.CanDeliveryOrderBeTakenOnExecution(order, CaretakerCarried(order.Item.id)))
            {
                order.IsTaken = true;
                caretakerExecutingOrder = order.UniqueId;
                return true;
            }
        }
        return false;
    }

    // Heads for the nearest container of the zone that holds what the order still needs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CaretakerTryMoveToNearestInventoryWithRequiredItemCountToPickUp()
    {
        DeliveryOrder order = WorldZoneData.FindOrder(caretakerExecutingOrder) as DeliveryOrder;
        if (order == null)
        {
            return false;
        }
        int need = order.Item.Count - CaretakerCarried(order.Item.id);
        WgoData nearest = null;
        foreach (WgoData container in WorldZoneData.MultiInventoryWgoDatas)
        {
            if (container.Inventory.Data.GetTotalCountInInventory(order.Item.id) >= need
                && (nearest == null || DistanceTo(container) < DistanceTo(nearest)))
            {
                nearest = container;
            }
        }
        if (nearest == null)
        {
            return false;
        }
        caretakerCurrentTargetUniqueId = nearest.UniqueId;
        return CaretakerTryMoveToCurrentTarget();
    }

    // Once the loading time has passed, takes what the order needs from the target container.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CaretakerTryPickUpFromInventory(float deltaTime)
    {
        caretakerPickingUpFromInventoryTime += deltaTime;
        float loadingTime = new LazyExpression(ConstDef.Get("zombie_caretaker_picking_up_time").StringValue).EvaluateFloat(this);
        if (caretakerPickingUpFromInventoryTime < loadingTime)
        {
            return;
        }
        caretakerPickingUpFromInventoryTime = 0f;
        DeliveryOrder order = WorldZoneData.FindOrder(caretakerExecutingOrder) as DeliveryOrder;
        WgoData container = MainGame.WorldData.GetWgoData(caretakerCurrentTargetUniqueId);
        if (order != null && container != null)
        {
            int carried = CaretakerCarried(order.Item.id);
            List<Item> taken = container.Inventory.RemoveItemById(order.Item.id, order.Item.Count - carried);
            CaretakerPortableItem = new Item(order.Item.id, carried + InventoryData.Sum(taken));
            if (CaretakerPortableItem.Count >= order.Item.Count)
            {
                CaretakerTryMoveToZombie();
                return;
            }
        }
        CaretakerTryStopOrderExecution();
        CaretakerState = ZombieCaretakerState.MoveToStation;
        CaretakerTryGetNewOrderOrMoveToStation();
    }

    private bool CaretakerTryMoveToCurrentTarget()
    {
        return MoveTo(MainGame.WorldData.GetWgoData(caretakerCurrentTargetUniqueId));
    }

    private bool CaretakerTryMoveToZombie()
    {
        CaretakerState = ZombieCaretakerState.MoveToZombie;
        return MoveTo(MainGame.WorldData.GetWgoData(WorldZoneData.FindOrder(caretakerExecutingOrder).TargetWgoUniqueId));
    }

    private void CaretakerTryStopOrderExecution()
    {
        OrderBase order = WorldZoneData.FindOrder(caretakerExecutingOrder);
        if (order != null)
        {
            order.IsTaken = false;
        }
        caretakerExecutingOrder = SGuid.Empty;
    }

    private void CaretakerTryGetNewOrderOrMoveToStation()
    {
        if (!CaretakerTryGetNewOrder())
        {
            CaretakerState = ZombieCaretakerState.MoveToStation;
            MoveTo(AttachedWgoData);
        }
    }

    private int CaretakerCarried(string itemId)
    {
        return CaretakerPortableItem != null && CaretakerPortableItem.id == itemId ? CaretakerPortableItem.Count : 0;
    }

    // Gardener: takes the first free plant order that the zone's check allows.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool GardenerTryGetNewOrder()
    {
        foreach (OrderBase candidate in WorldZoneData.orders)
        {
            PlantOrder order = candidate as PlantOrder;
            string enoughItemId;
            if (order != null && !order.IsTaken
                && WorldZoneData.CanPlantOrderBeTakenOnExecution(order, out enoughItemId, GardenerCarried(order)))
            {
                order.IsTaken = true;
                gardenerExecutingOrder = order.UniqueId;
                return true;
            }
        }
        return false;
    }

    // Takes the missing seeds from the zone's containers into the worker inventory and heads for
    // the order's target; without enough seeds the order is given up.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GardenerTryTakeSeedsFromMultiInventory()
    {
        PlantOrder order = WorldZoneData.FindOrder(gardenerExecutingOrder) as PlantOrder;
        string seedId;
        if (order == null || !WorldZoneData.CanPlantOrderBeTakenOnExecution(order, out seedId, GardenerCarried(order)))
        {
            GardenerTryStopOrderExecution();
            GardenerState = ZombieGardenerState.MoveToStation;
            GardenerTryMoveToStation();
            return;
        }
        int need = order.Item.Count - GardenerCarried(order);
        foreach (WgoData container in WorldZoneData.MultiInventoryWgoDatas)
        {
            List<Item> taken = container.Inventory.RemoveItemById(seedId, need);
            WorkerInventory.AddItemsToInventory(taken);
            need -= InventoryData.Sum(taken);
        }
        GardenerState = ZombieGardenerState.MoveToTarget;
        gardenerCurrentTargetUniqueId = order.TargetWgoUniqueId;
        GardenerTryMoveToCurrentTarget();
    }

    private bool GardenerTryMoveToCurrentTarget()
    {
        return MoveTo(MainGame.WorldData.GetWgoData(gardenerCurrentTargetUniqueId));
    }

    private bool GardenerTryMoveToStation()
    {
        return MoveTo(AttachedWgoData);
    }

    private void GardenerTryStopOrderExecution()
    {
        OrderBase order = WorldZoneData.FindOrder(gardenerExecutingOrder);
        if (order != null)
        {
            order.IsTaken = false;
        }
        gardenerExecutingOrder = SGuid.Empty;
    }

    // The first seed of the order that the worker carries, counted.
    private int GardenerCarried(PlantOrder order)
    {
        foreach (string candidate in order.SeedCandidates())
        {
            int count = WorkerInventory.Data.GetTotalCountInInventory(candidate);
            if (count > 0)
            {
                return count;
            }
        }
        return 0;
    }

    // Porter: a porter staying at its station loads from the zone's containers, is put on the
    // zone's start point and walks to its end point.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PorterCheckDeliveryStart()
    {
        if (GetGameResInt("is_staying_at_porter_station") != 1)
        {
            return false;
        }
        PorterStationDef stationDef = GameBalance.Me.GetData<PorterStationDef>(AttachedWgoData.id);
        foreach (NeedItemData item in stationDef.items.FindAll(need => AttachedWgoData.GetGameResInt(need.id) == 1))
        {
            foreach (WgoData container in WorldZoneData.MultiInventoryWgoDatas)
            {
                PorterTryTakeItemFromInventory(container.Inventory, item);
            }
        }
        PorterFillRemainingEmptySlotsEvenly(stationDef);
        if (porterInventory.Data.InventoryFillSize == 0)
        {
            return false;
        }
        GDPointsData points = MainGame.WorldData.gdPointsData;
        Position = points.GetGDPointDataById(WorldZoneData.Definition.porterStartPoint).Position;
        MovementComponent.StartPath(points.GetGDPointDataById(WorldZoneData.Definition.porterEndPoint).Position, WorldId, WorldId);
        SetGameRes("is_staying_at_porter_station", 0);
        SetGameRes("is_moving_to_target_world_zone", 1);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetPorterSourceItemCount(string itemId)
    {
        return WorldZoneData.GetItemCount(itemId);
    }

    // Shares the free slots evenly over the enabled regular items that the zone has in stock.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PorterFillRemainingEmptySlotsEvenly(PorterStationDef stationDef)
    {
        List<NeedItemData> items = stationDef.items.FindAll(item => AttachedWgoData.GetGameResInt(item.id) == 1
            && item.ItemDef.itemSize != ItemSize.Big && GetPorterSourceItemCount(item.id) > 0);
        for (int i = 0; i < items.Count; i++)
        {
            int share = (porterInventory.Data.InventorySize - porterInventory.Data.InventoryFillSize) / (items.Count - i);
            foreach (WgoData container in WorldZoneData.MultiInventoryWgoDatas)
            {
                share -= PorterTryFillEmptySlotsFromInventory(container.Inventory, items[i], share);
            }
        }
    }

    // A big item is carried alone: one unit into an empty porter.
    private bool PorterTryTakeItemFromInventory(Inventory inventory, NeedItemData item)
    {
        if (item.ItemDef.itemSize != ItemSize.Big || porterInventory.Data.InventoryFillSize > 0)
        {
            return false;
        }
        List<Item> taken = inventory.RemoveItemById(item.id, 1);
        porterInventory.AddItemsToInventory(taken);
        return taken.Count > 0;
    }

    private int PorterTryFillEmptySlotsFromInventory(Inventory inventory, NeedItemData item, int count)
    {
        int room = porterInventory.Data.InventorySize - porterInventory.Data.InventoryFillSize;
        List<Item> taken = inventory.RemoveItemById(item.id, Math.Min(count, room));
        porterInventory.AddItemsToInventory(taken);
        return InventoryData.Sum(taken);
    }

    private bool MoveTo(WgoData target)
    {
        return MovementComponent.StartPath(target.Position, WorldId, WorldId) == MovementComponent.StartPathResult.Success;
    }

    private float DistanceTo(WgoData other)
    {
        return Vector2.Distance(new Vector2(Position.x, Position.z), new Vector2(other.Position.x, other.Position.z));
    }
}
