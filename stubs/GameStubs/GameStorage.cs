/*
 * Stand-in for the game's storage, backpack and item tables: GameMain.mainPlayer, Player with its
 * backpack and delivery slots, StorageComponent, DeliveryPackage, ItemProto and LDB.items. The
 * storage does the real counting, taking and adding, since every feature rests on it. Each slot
 * carries its inc, and a take or an add hands on that slot's share of it.
 */
using System;
using System.Collections.Generic;

public static class GameMain
{
    public static Player mainPlayer;
}

public class Player
{
    public StorageComponent package;
    public DeliveryPackage deliveryPackage;
    public int inhandItemId;
    public int inhandItemCount;

    /// <summary>
    /// Puts items back into the backpack and returns how many it put; in the stand-in, what does
    /// not fit is dropped.
    /// </summary>
    public int TryAddItemToPackage(int itemId, int count, int itemInc, bool throwTrash)
    {
        return package.AddItem(itemId, count, 0, package.size, itemInc, out _);
    }
}

public class StorageComponent
{
    public struct GRID
    {
        public int itemId;
        public int filter;
        public int count;
        public int inc;
        public int stackSize;
    }

    /// <summary>
    /// Stack sizes by item id; when it is null or holds no entry, the item table's is used.
    /// </summary>
    public static int[] itemStackCount;

    public GRID[] grids;
    public int size;

    public StorageComponent(int size)
    {
        this.size = size;
        grids = new GRID[size];
    }

    public int GetItemCount(int itemId)
    {
        int total = 0;
        for (int i = 0; i < size; i++)
        {
            if (grids[i].itemId == itemId)
                total += grids[i].count;
        }
        return total;
    }

    public int TakeItem(int itemId, int count, out int inc)
    {
        return TakeFromTail(itemId, count, out inc);
    }

    /// <summary>
    /// Leaves the id and the count actually taken in its arguments, and id 0 when nothing was
    /// taken. An id of 0 takes the item of the last filled slot.
    /// </summary>
    public void TakeTailItems(ref int itemId, ref int count, out int inc, bool useBan)
    {
        for (int i = size - 1; i >= 0 && itemId <= 0; i--)
            itemId = grids[i].count > 0 ? grids[i].itemId : 0;
        count = TakeFromTail(itemId, count, out inc);
        if (count == 0)
            itemId = 0;
    }

    /// <summary>
    /// Puts up to count items into the slots from startIndex on, up to the item's stack size and
    /// only where a slot's filter allows, and returns how many it put. remainInc is the inc of
    /// what it did not put.
    /// </summary>
    public int AddItem(int itemId, int count, int startIndex, int length, int inc, out int remainInc)
    {
        remainInc = inc;
        int stackSize = StackSizeOf(itemId);
        int added = 0;
        for (int i = startIndex; i < startIndex + length && i < size && added < count; i++)
        {
            GRID grid = grids[i];
            if ((grid.filter > 0 && grid.filter != itemId) || (grid.count > 0 && grid.itemId != itemId))
                continue;

            int put = Math.Min(count - added, stackSize - grid.count);
            if (put <= 0)
                continue;

            int share = remainInc * put / (count - added);
            grids[i].itemId = itemId;
            grids[i].stackSize = stackSize;
            grids[i].count += put;
            grids[i].inc += share;
            remainInc -= share;
            added += put;
        }
        return added;
    }

    public void NotifyStorageChange() { }

    internal static int StackSizeOf(int itemId)
    {
        if (itemStackCount != null && itemId > 0 && itemId < itemStackCount.Length && itemStackCount[itemId] > 0)
            return itemStackCount[itemId];

        ItemProto item = LDB.items.Select(itemId);
        return item != null ? item.StackSize : 0;
    }

    /// <summary>
    /// Takes up to count of the item from the last slots first and returns how many it took.
    /// </summary>
    protected int TakeFromTail(int itemId, int count, out int inc)
    {
        inc = 0;
        int taken = 0;
        for (int i = size - 1; i >= 0 && taken < count; i--)
        {
            GRID grid = grids[i];
            if (itemId <= 0 || grid.itemId != itemId || grid.count <= 0)
                continue;

            int take = Math.Min(count - taken, grid.count);
            int share = grid.inc * take / grid.count;
            grids[i].count -= take;
            grids[i].inc -= share;
            if (grids[i].count == 0)
                grids[i].itemId = 0;
            inc += share;
            taken += take;
        }
        return taken;
    }
}

/// <summary>
/// The delivery slots; in the stand-in, a storage of their own.
/// </summary>
public class DeliveryPackage : StorageComponent
{
    public bool unlocked;

    public DeliveryPackage(int size) : base(size) { }

    public void TakeItems(ref int itemId, ref int count, out int inc)
    {
        TakeTailItems(ref itemId, ref count, out inc, false);
    }
}

public class ItemProto
{
    public int ID;
    public int StackSize;

    /// <summary>
    /// The fuels that the mecha's auto-replenish picks from, in order.
    /// </summary>
    public static int[] kFuelAutoReplenishIds = { 1801, 1802, 1803 };
}

public class ItemProtoSet
{
    private readonly Dictionary<int, ItemProto> _items = new Dictionary<int, ItemProto>();

    public ItemProtoSet(params ItemProto[] items)
    {
        foreach (ItemProto item in items)
            _items[item.ID] = item;
    }

    public ItemProto Select(int id) => _items.TryGetValue(id, out ItemProto item) ? item : null;
}

/// <summary>
/// The item table: three fuels and the space warper.
/// </summary>
public static class LDB
{
    public static ItemProtoSet items = new ItemProtoSet(
        new ItemProto { ID = 1801, StackSize = 50 },
        new ItemProto { ID = 1802, StackSize = 30 },
        new ItemProto { ID = 1803, StackSize = 20 },
        new ItemProto { ID = 1210, StackSize = 20 });
}
