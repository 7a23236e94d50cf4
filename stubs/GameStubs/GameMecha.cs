/*
 * Stand-in for the game's mecha: its fuel chamber and warp storage, the game's own auto-replenish
 * of both from the player's backpack, its tick, and the mecha window's replenish buttons. The
 * methods that the plug-in patches are kept from being inlined, so that their patches run whoever
 * calls them.
 */
using System.Runtime.CompilerServices;

public class Mecha
{
    public Player player;
    public StorageComponent reactorStorage;
    public StorageComponent warpStorage;
    public bool autoReplenishFuel;
    public bool autoReplenishWarper;
    public int reactorItemId;

    /// <summary>
    /// Tops up each fuel chamber slot that holds fuel.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AutoReplenishFuelAll()
    {
        for (int i = 0; i < reactorStorage.size; i++)
        {
            StorageComponent.GRID grid = reactorStorage.grids[i];
            if (grid.itemId <= 0 || grid.count >= grid.stackSize)
                continue;

            int got = player.package.TakeItem(grid.itemId, grid.stackSize - grid.count, out int inc);
            reactorStorage.AddItem(grid.itemId, got, i, 1, inc, out _);
        }
    }

    /// <summary>
    /// Tops up one fuel chamber slot that holds the given fuel.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AutoReplenishFuel(int gridIndex, int itemId)
    {
        StorageComponent.GRID grid = reactorStorage.grids[gridIndex];
        if (grid.itemId != itemId || grid.count >= grid.stackSize)
            return;

        int got = player.package.TakeItem(itemId, grid.stackSize - grid.count, out int inc);
        reactorStorage.AddItem(itemId, got, gridIndex, 1, inc, out _);
    }

    /// <summary>
    /// Tops up warp storage slot 0 with space warpers.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AutoReplenishWarper()
    {
        StorageComponent.GRID grid = warpStorage.grids[0];
        int want = StorageComponent.StackSizeOf(1210) - grid.count;
        if ((grid.itemId != 0 && grid.itemId != 1210) || want <= 0)
            return;

        int got = player.package.TakeItem(1210, want, out int inc);
        warpStorage.AddItem(1210, got, 0, 1, inc, out _);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GameTick(long time, float dt) { }
}

public class UIMechaWindow
{
    public Mecha mecha;

    /// <summary>
    /// Button 0 switches fuel auto-replenish and button 4 warper auto-replenish; switching one on
    /// runs it once.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAutoReplenishButtonClick(int obj)
    {
        if (obj == 0)
        {
            mecha.autoReplenishFuel = !mecha.autoReplenishFuel;
            if (mecha.autoReplenishFuel)
                mecha.AutoReplenishFuelAll();
        }
        else if (obj == 4)
        {
            mecha.autoReplenishWarper = !mecha.autoReplenishWarper;
            if (mecha.autoReplenishWarper)
                mecha.AutoReplenishWarper();
        }
    }
}
