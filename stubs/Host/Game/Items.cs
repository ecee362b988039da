// Stand-in for the game's items and inventories. An inventory really holds its items: one unit
// takes one slot, removals hand back the removed Item instances and adds respect the room left.
using System.Collections.Generic;

public sealed class Item
{
    public string id;
    public int Count;

    public Item(string id, int count)
    {
        this.id = id;
        Count = count;
    }

    public bool IsEmpty
    {
        get { return Count <= 0; }
    }

    public ItemDef Definition
    {
        get { return GameBalance.Me.GetData<ItemDef>(id); }
    }
}

public sealed class InventoryData
{
    public readonly List<Item> items = new List<Item>();
    public int InventorySize;

    public int InventoryFillSize
    {
        get { return Sum(items); }
    }

    public int GetTotalCountInInventory(string id)
    {
        return Sum(items.FindAll(item => item.id == id));
    }

    internal static int Sum(List<Item> items)
    {
        int total = 0;
        foreach (Item item in items)
        {
            total += item.Count;
        }
        return total;
    }
}

public sealed class Inventory
{
    public readonly InventoryData Data = new InventoryData();

    public Inventory(int size)
    {
        Data.InventorySize = size;
    }

    // Whole items go out as they are; the last one is split when it holds more than is asked.
    public List<Item> RemoveItemById(string id, int count)
    {
        List<Item> removed = new List<Item>();
        for (int i = 0; i < Data.items.Count && count > 0;)
        {
            Item item = Data.items[i];
            if (item.id != id)
            {
                i++;
            }
            else if (item.Count <= count)
            {
                Data.items.RemoveAt(i);
                removed.Add(item);
                count -= item.Count;
            }
            else
            {
                item.Count -= count;
                removed.Add(new Item(id, count));
                count = 0;
            }
        }
        return removed;
    }

    // What does not fit goes to rejected.
    public bool TryAddItemToInventory(Item item, ref List<Item> rejected)
    {
        int room = Data.InventorySize - Data.InventoryFillSize;
        if (item.Count <= room)
        {
            Data.items.Add(item);
            return true;
        }
        if (room > 0)
        {
            Data.items.Add(new Item(item.id, room));
        }
        (rejected = rejected ?? new List<Item>()).Add(new Item(item.id, item.Count - room));
        return false;
    }

    public bool CanAddItemsToInventory(List<Item> items)
    {
        return InventoryData.Sum(items) <= Data.InventorySize - Data.InventoryFillSize;
    }

    public void AddItemsToInventory(List<Item> items)
    {
        List<Item> rejected = null;
        foreach (Item item in items)
        {
            TryAddItemToInventory(item, ref rejected);
        }
    }
}
