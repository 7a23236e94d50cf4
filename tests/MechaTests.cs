/*
 * The mecha's fuel chamber, its empty slots and its warp storage refilled from the
 * backpack first and the delivery slots second, and the branches they rest on.
 */
using Xunit;
using static Host;

public class MechaTests
{
    /// <summary>
    /// Replaces the reactor grids with the given slots, so the fuel chamber has as many slots as
    /// arguments; the warp storage has one slot, and both auto-refill flags start on.
    /// </summary>
    private static Mecha NewMecha(Host host, params StorageComponent.GRID[] fuelSlots)
    {
        Mecha mecha = new Mecha { player = host.Player, reactorStorage = new StorageComponent(fuelSlots.Length), warpStorage = new StorageComponent(1), autoReplenishFuel = true, autoReplenishWarper = true };
        mecha.reactorStorage.grids = fuelSlots;
        return mecha;
    }

    private static StorageComponent.GRID Slot(int itemId, int count, int stackSize) => new StorageComponent.GRID { itemId = itemId, count = count, stackSize = stackSize };

    private static StorageComponent.GRID Filtered(int filter) => new StorageComponent.GRID { filter = filter };

    [Fact]
    public void GameFuelReplenishAndTheSixtiethTickTopUpFromBackpackThenDeliverySlots()
    {
        using Host host = new Host();
        Put(host.Player.package, FuelA, 15);
        Put(host.Player.deliveryPackage, FuelA, 100, FuelB, 100);
        Mecha mecha = NewMecha(host, Slot(FuelA, 10, 50), Slot(FuelB, 5, 30));

        // With 15 FuelA in the backpack and 100 in delivery, topping slot 0 from 10 to 50 takes
        // all 15 from the backpack, then 25 from delivery, leaving 75; slot 1 needs 25 FuelB,
        // leaving 75.
        mecha.AutoReplenishFuelAll();
        Assert.Equal((50, 0, 75), (mecha.reactorStorage.grids[0].count, host.Backpack(FuelA), host.Delivery(FuelA)));
        mecha.AutoReplenishFuel(1, FuelB);
        Assert.Equal((30, 75), (mecha.reactorStorage.grids[1].count, host.Delivery(FuelB)));

        // 120 is a multiple of 60, so this tick refills; with the backpack empty, the 30 needed
        // come from delivery, 75 - 30 = 45.
        mecha.reactorStorage.grids[0].count = 20;
        mecha.GameTick(120, 0f);
        Assert.Equal((50, 45), (mecha.reactorStorage.grids[0].count, host.Delivery(FuelA)));
    }

    [Fact]
    public void ItemInHandOrATickThatIsNotASixtiethSkipsTheRefill()
    {
        using Host host = new Host();
        Put(host.Player.package, FuelA, 100, Warper, 100);
        Mecha mecha = NewMecha(host, Slot(FuelA, 10, 50));
        host.Player.inhandItemId = Warper;
        host.Player.inhandItemCount = 1;

        // Tick 60 is skipped because the hand holds an item, and tick 61 because it is not a
        // multiple of 60, so nothing moves.
        mecha.GameTick(60, 0f);
        host.Player.inhandItemId = host.Player.inhandItemCount = 0;
        mecha.GameTick(61, 0f);

        Assert.Equal((10, 0), (mecha.reactorStorage.grids[0].count, mecha.warpStorage.grids[0].count));
        Assert.Equal((100, 100), (host.Backpack(FuelA), host.Backpack(Warper)));
    }

    [Fact]
    public void WhatDoesNotFitGoesBackToTheBackpack()
    {
        using Host host = new Host();
        Put(host.Player.deliveryPackage, FuelA, 100);
        Mecha mecha = NewMecha(host, Slot(FuelA, 10, 70));

        // The slot's stackSize of 70 draws 60 from delivery (100 - 60 = 40), but the slot ends at
        // 50, and the 20 that did not fit land in the backpack.
        mecha.GameTick(60, 0f);

        Assert.Equal((50, 20, 40), (mecha.reactorStorage.grids[0].count, host.Backpack(FuelA), host.Delivery(FuelA)));
    }

    [Fact]
    public void ReplenishButtonFillsEmptySlotsWithTheirFilterItemElseThePreferredFuel()
    {
        using Host host = new Host();
        Put(host.Player.package, FuelA, 5);
        Put(host.Player.deliveryPackage, FuelA, 100, FuelB, 40);
        Mecha mecha = NewMecha(host, Slot(FuelA, 10, 50), new StorageComponent.GRID(), Filtered(FuelB));
        // Auto-refill is off, but the button below still fills the chamber.
        mecha.autoReplenishFuel = false;

        // Slot 0 needs 40: 5 from the backpack and 35 from delivery (65 left); the empty slot
        // takes slot 0's item, 50 more (15 left); the filtered slot takes FuelB, 30 of 40 (10
        // left).
        new UIMechaWindow { mecha = mecha }.OnAutoReplenishButtonClick(0);

        Assert.Equal(new[] { (FuelA, 50), (FuelA, 50), (FuelB, 30) }, mecha.reactorStorage.grids.Select(g => (g.itemId, g.count)));
        Assert.Equal((0, 15, 10), (host.Backpack(FuelA), host.Delivery(FuelA), host.Delivery(FuelB)));
    }

    [Fact]
    public void PreferredFuelFallsBackToTheReactorItemThenTheAutoReplenishList()
    {
        using Host host = new Host();
        Put(host.Player.package, FuelB, 30, FuelC, 40);
        Mecha mecha = NewMecha(host, new StorageComponent.GRID(), new StorageComponent.GRID());
        mecha.reactorItemId = FuelB;

        // The chamber is empty, so the reactor item FuelB goes in first; its 30 are used up in
        // slot 0, and slot 1 gets FuelC instead.
        mecha.GameTick(60, 0f);

        Assert.Equal(new[] { (FuelB, 30), (FuelC, 20) }, mecha.reactorStorage.grids.Select(g => (g.itemId, g.count)));
    }

    [Fact]
    public void FilteredSlotWithoutItsItemAndTheSettingOffLeaveEmptySlotsEmpty()
    {
        using (Host host = new Host())
        {
            Put(host.Player.package, FuelA, 100);
            Mecha mecha = NewMecha(host, Filtered(FuelB), new StorageComponent.GRID());
            // Only FuelA is stocked, so the FuelB-filtered slot stays empty while the unfiltered
            // one takes 50.
            mecha.GameTick(60, 0f);
            Assert.Equal(new[] { 0, 50 }, mecha.reactorStorage.grids.Select(g => g.count));
        }

        using (Host host = new Host("[MechaFuel]", "FillEmptyFuelChamberSlots = false"))
        {
            Put(host.Player.package, FuelA, 100);
            Mecha mecha = NewMecha(host, Slot(FuelA, 10, 50), new StorageComponent.GRID());
            // With FillEmptyFuelChamberSlots off, the partial slot still tops up from 10 to 50,
            // but the empty one stays empty.
            mecha.GameTick(60, 0f);
            Assert.Equal(new[] { 50, 0 }, mecha.reactorStorage.grids.Select(g => g.count));
        }
    }

    [Fact]
    public void GameWarperReplenishAndTheRefillTopUpWarpSlotZeroFromBackpackThenDeliverySlots()
    {
        using Host host = new Host();
        Put(host.Player.package, Warper, 5);
        Put(host.Player.deliveryPackage, Warper, 50);
        Mecha mecha = NewMecha(host);
        mecha.warpStorage.grids[0] = Slot(Warper, 3, 20);

        // Slot 0 needs 17 to reach 20: 5 from the backpack and 12 from delivery, leaving 38.
        mecha.AutoReplenishWarper();
        Assert.Equal((20, 0, 38), (mecha.warpStorage.grids[0].count, host.Backpack(Warper), host.Delivery(Warper)));

        mecha.warpStorage.grids[0].count = 4;
        // 180 is a multiple of 60; going from 4 back to 20 takes 16 from delivery, 38 - 16 = 22.
        mecha.GameTick(180, 0f);
        Assert.Equal((20, 22), (mecha.warpStorage.grids[0].count, host.Delivery(Warper)));
    }

    [Fact]
    public void WarpSlotHoldingAnotherItemIsLeftAlone()
    {
        using Host host = new Host();
        Put(host.Player.package, Warper, 50);
        Mecha mecha = NewMecha(host);
        mecha.warpStorage.grids[0] = Slot(FuelA, 5, 50);

        // Neither the tick nor the button touches a warp slot holding FuelA, so the 50 backpack
        // warpers stay put.
        mecha.GameTick(60, 0f);
        mecha.autoReplenishWarper = false;
        new UIMechaWindow { mecha = mecha }.OnAutoReplenishButtonClick(4);

        Assert.Equal((FuelA, 5, 50), (mecha.warpStorage.grids[0].itemId, mecha.warpStorage.grids[0].count, host.Backpack(Warper)));
    }
}
