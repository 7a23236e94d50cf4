/*
 * The game's station and dispenser auto-replenish, the ILS warper top-up and the
 * empty-slot click fill, each taking from the backpack first and the delivery slots second, and
 * the branches they rest on.
 */
using System.Reflection;
using HarmonyLib;
using LogisticsAutoDeploy;
using Xunit;
using static Host;

public class TransportTests
{
    /// <summary>
    /// Records, through a postfix of the tests' own, whether the game's click handlers ran.
    /// </summary>
    private sealed class GameHandlerSpy : IDisposable
    {
        /// <summary>
        /// Static because the postfix is a static method; each patched click appends one entry, in
        /// call order.
        /// </summary>
        public static readonly List<bool> Ran = new List<bool>();
        /// <summary>
        /// A Harmony id of its own, so the UnpatchAll in Dispose removes only the spy and leaves
        /// the plug-in's patches in place.
        /// </summary>
        private readonly Harmony _harmony = new Harmony("tests.game-handler-spy");

        public GameHandlerSpy()
        {
            Ran.Clear();
            HarmonyMethod postfix = new HarmonyMethod(typeof(GameHandlerSpy).GetMethod(nameof(Record), BindingFlags.Static | BindingFlags.NonPublic));
            // Every public method on these four windows whose name ends in IconClick gets the
            // postfix.
            foreach (Type window in new[] { typeof(UIStationWindow), typeof(UIControlPanelStationInspector), typeof(UIDispenserWindow), typeof(UIControlPanelDispenserInspector) })
                foreach (MethodInfo click in window.GetMethods().Where(m => m.Name.EndsWith("IconClick")))
                    _harmony.Patch(click, postfix: postfix);
        }

        /// <summary>
        /// Harmony fills __runOriginal with false when a prefix skipped the original method, so
        /// each entry is true exactly when the game's handler ran.
        /// </summary>
        private static void Record(bool __runOriginal) => Ran.Add(__runOriginal);

        public void Dispose() => _harmony.UnpatchAll(_harmony.Id);
    }

    /// <summary>
    /// Put takes the next empty grid each time, so every item uses one backpack slot and one
    /// delivery slot.
    /// </summary>
    private static void Stock(Host host, int backpack, int delivery, params int[] itemIds)
    {
        foreach (int itemId in itemIds)
        {
            Put(host.Player.package, itemId, backpack);
            Put(host.Player.deliveryPackage, itemId, delivery);
        }
    }

    [Fact]
    public void GameAutoReplenishTakesDronesVesselsAndBotsFromBackpackThenDeliverySlots()
    {
        using Host host = new Host();
        Stock(host, 3, 20, Drone, Vessel, Bot);

        // Entity 1 is station 1 and entity 3 is dispenser 1. With 3 in the backpack and 20 in
        // delivery, 10 drones take 3 + 7 (13 left), 5 vessels take 3 + 2 (18 left), and 10
        // couriers take 3 + 7 (13 left).
        host.Factory.EntityAutoReplenishIfNeeded(1, default, false);
        host.Factory.EntityAutoReplenishIfNeeded(3, default, false);

        Assert.Equal((10, 5, 10), (host.Station(1).idleDroneCount, host.Station(1).idleShipCount, host.Dispenser(1).idleCourierCount));
        Assert.Equal((0, 0, 0), (host.Backpack(Drone), host.Backpack(Vessel), host.Backpack(Bot)));
        Assert.Equal((13, 18, 13), (host.Delivery(Drone), host.Delivery(Vessel), host.Delivery(Bot)));
    }

    [Fact]
    public void VesselPassTopsUpInterstellarWarpersFromBackpackThenDeliverySlots()
    {
        using Host host = new Host();
        Stock(host, 5, 30, Warper);

        // With the third argument true, no warpers move; with false, the station fills to
        // warperMaxCount 20, taking 5 from the backpack and 15 from delivery.
        host.Factory.StationAutoReplenishIfNeeded(1, default, true, false);
        Assert.Equal(0, host.Station(1).warperCount);

        host.Factory.StationAutoReplenishIfNeeded(1, default, false, false);
        Assert.Equal((20, 0, 15), (host.Station(1).warperCount, host.Backpack(Warper), host.Delivery(Warper)));
    }

    [Fact]
    public void StationThatIsNotInterstellarGetsNoVesselsOrWarpers()
    {
        using Host host = new Host();
        Stock(host, 5, 30, Drone, Vessel, Warper);
        // With isStellar false, drones still fill to 10, but the vessel and warper stock, 5 + 30
        // of each, stays where it is.
        host.Station(1).isStellar = false;

        host.Factory.EntityAutoReplenishIfNeeded(1, default, false);
        UIStationWindow window = new UIStationWindow { player = host.Player, transport = host.Transport, stationId = 1 };
        window.OnShipIconClick(0);
        window.OnWarperIconClick(0);

        Assert.Equal((10, 0, 0), (host.Station(1).idleDroneCount, host.Station(1).idleShipCount, host.Station(1).warperCount));
        Assert.Equal((35, 35), (host.Backpack(Vessel) + host.Delivery(Vessel), host.Backpack(Warper) + host.Delivery(Warper)));
    }

    [Fact]
    public void LockedDeliverySlotsGiveTheBackpackAlone()
    {
        using Host host = new Host();
        Stock(host, 4, 30, Drone, Warper);
        // With delivery slots locked, only the 4 drones and 4 warpers in the backpack move, and
        // delivery keeps its 30 of each.
        host.Player.deliveryPackage.unlocked = false;

        host.Factory.StationAutoReplenishIfNeeded(1, default, true, false);
        new UIStationWindow { player = host.Player, transport = host.Transport, stationId = 2 }.OnWarperIconClick(0);

        Assert.Equal((4, 4), (host.Station(1).idleDroneCount, host.Station(2).warperCount));
        Assert.Equal((30, 30), (host.Delivery(Drone), host.Delivery(Warper)));
    }

    [Fact]
    public void WildcardTailTakeFromBackpackReturnsTheItemIdItTook()
    {
        using Host host = new Host();
        Stock(host, 5, 30, Drone);
        // Item id 0 goes in, and Invoke writes the ref values back into args, so args[1] shows
        // that Drone was taken and args[2] the count of 3, leaving 2 of 5 in the backpack.
        object[] args = { host.Player.package, 0, 3, 0, false };

        typeof(LogisticsAutoDeployPlugin).Assembly.GetType("LogisticsAutoDeploy.PackageHelper")!.GetMethod("TakeTailItemsFromAll")!.Invoke(null, args);

        Assert.Equal((Drone, 3, 2), ((int)args[1], (int)args[2], host.Backpack(Drone)));
    }

    [Fact]
    public void WithAutoDeployOffGameMethodsUseTheBackpackAloneWhileClickFillStillWorks()
    {
        using Host host = new Host("[Transport]", "EnableTransportAutoDeploy = false");
        Stock(host, 4, 30, Drone);

        // With auto-deploy off, the game method takes only the backpack's 4 drones and leaves
        // delivery at 30.
        host.Factory.StationAutoReplenishIfNeeded(1, default, true, false);
        Assert.Equal((4, 30), (host.Station(1).idleDroneCount, host.Delivery(Drone)));

        // The click fill still draws on delivery: the backpack is now empty, so all 10 drones come
        // from there, 30 - 10 = 20.
        new UIStationWindow { player = host.Player, transport = host.Transport, stationId = 2 }.OnDroneIconClick(0);
        Assert.Equal((10, 20), (host.Station(2).idleDroneCount, host.Delivery(Drone)));
    }

    [Fact]
    public void ClickOnEachEmptySlotFillsItFromBackpackThenDeliverySlotsAndSkipsTheGameHandler()
    {
        using Host host = new Host();
        Stock(host, 2, 50, Drone, Vessel, Warper, Bot);
        using GameHandlerSpy spy = new GameHandlerSpy();

        UIStationWindow window = new UIStationWindow { player = host.Player, transport = host.Transport, factory = host.Factory, stationId = 1 };
        UIControlPanelStationInspector inspector = new UIControlPanelStationInspector { player = host.Player, transport = host.Transport, factory = host.Factory, stationId = 2 };
        // Across 2 stations and 2 dispensers: drones 20 = 2 + 18 (32 left), vessels 10 = 2 + 8 (42
        // left), warpers 40 = 2 + 38 (12 left), couriers 20 = 2 + 18 (32 left).
        window.OnDroneIconClick(0);
        window.OnShipIconClick(0);
        window.OnWarperIconClick(0);
        inspector.OnDroneIconClick(0);
        inspector.OnShipIconClick(0);
        inspector.OnWarperIconClick(0);
        new UIDispenserWindow { player = host.Player, transport = host.Transport, dispenserId = 1 }.OnCourierIconClick(0);
        new UIControlPanelDispenserInspector { player = host.Player, transport = host.Transport, dispenserId = 2 }.OnCourierIconClick(0);

        foreach (int id in new[] { 1, 2 })
        {
            Assert.Equal((10, 5, 20), (host.Station(id).idleDroneCount, host.Station(id).idleShipCount, host.Station(id).warperCount));
            Assert.Equal(10, host.Dispenser(id).idleCourierCount);
        }
        Assert.Equal((0, 0, 0, 0), (host.Backpack(Drone), host.Backpack(Vessel), host.Backpack(Warper), host.Backpack(Bot)));
        Assert.Equal((32, 42, 12, 32), (host.Delivery(Drone), host.Delivery(Vessel), host.Delivery(Warper), host.Delivery(Bot)));
        // The fill handled all eight clicks, so the game's handler ran for none of them.
        Assert.Equal(Enumerable.Repeat(false, 8), GameHandlerSpy.Ran);
    }

    [Fact]
    public void FullHandStockedSlotOrNoStockLeavesTheClickToTheGame()
    {
        using Host host = new Host();
        Stock(host, 5, 5, Drone);
        using GameHandlerSpy spy = new GameHandlerSpy();
        UIStationWindow window = new UIStationWindow { player = host.Player, transport = host.Transport, stationId = 1 };

        host.Player.inhandItemId = Drone;
        host.Player.inhandItemCount = 1;
        // An item in hand leaves the click to the game, and no drones move.
        window.OnDroneIconClick(0);
        host.Player.inhandItemId = host.Player.inhandItemCount = 0;
        host.Station(2).idleDroneCount = 3;
        // Station 2 already has 3 idle drones, so its click goes to the game and the count stays
        // at 3.
        new UIStationWindow { player = host.Player, transport = host.Transport, stationId = 2 }.OnDroneIconClick(0);
        // No warpers are stocked, so this click also goes to the game.
        window.OnWarperIconClick(0);

        Assert.Equal((0, 3, 0), (host.Station(1).idleDroneCount, host.Station(2).idleDroneCount, host.Station(1).warperCount));
        Assert.Equal(10, host.Backpack(Drone) + host.Delivery(Drone));
        // One true per click: the game's handler ran for all three, and the 10 drones in stock
        // stayed put.
        Assert.Equal(new[] { true, true, true }, GameHandlerSpy.Ran);
    }
}
