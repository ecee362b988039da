// Stand-in for the game's balance data: definitions looked up by id, the star groups of seeds and
// the game's constants. The game itself is not to be had here.
using System.Collections.Generic;
using System.Globalization;

public class BalanceBaseObject
{
    public string id;
}

public sealed class GameBalance
{
    public static GameBalance Me;

    public readonly List<BalanceBaseObject> data = new List<BalanceBaseObject>();
    public readonly Dictionary<string, List<ItemDef>> starGroupItemsCache = new Dictionary<string, List<ItemDef>>();

    public T GetData<T>(string id) where T : BalanceBaseObject
    {
        foreach (BalanceBaseObject entry in data)
        {
            if (entry is T && entry.id == id)
            {
                return (T)entry;
            }
        }
        return null;
    }
}

public enum ItemSize
{
    Normal,
    Big
}

public sealed class ItemDef : BalanceBaseObject
{
    public ItemSize itemSize;
}

public sealed class WGODef : BalanceBaseObject
{
    public enum InteractionType
    {
        None,
        OpenWarehouseInterface
    }

    public List<ItemDef> inventoryWhiteList = new List<ItemDef>();
    public List<ItemDef> inventoryBlackList = new List<ItemDef>();
    public InteractionType interactionType;
}

public sealed class ConstDef : BalanceBaseObject
{
    public string StringValue;

    public static ConstDef Get(string id)
    {
        return GameBalance.Me.GetData<ConstDef>(id);
    }
}

public sealed class NeedItemData
{
    public string id;

    public ItemDef ItemDef
    {
        get { return GameBalance.Me.GetData<ItemDef>(id); }
    }
}

public sealed class PorterStationDef : BalanceBaseObject
{
    public List<NeedItemData> items = new List<NeedItemData>();
    public List<SGuid> customTargets = new List<SGuid>();
    public string targetWorldZone;
}

namespace LazyBearTechnology
{
    // The game evaluates formulas here; the stand-in reads a plain number.
    public sealed class LazyExpression
    {
        private readonly string expression;

        public LazyExpression(string expression)
        {
            this.expression = expression;
        }

        public float EvaluateFloat(WgoData context)
        {
            return float.Parse(expression, CultureInfo.InvariantCulture);
        }
    }
}
