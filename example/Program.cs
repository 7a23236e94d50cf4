/*
 * The host's part for the LogisticsAutoDeploy plug-in, and no more: it loads the optional
 * orbital-ring add-on when asked (--orbital-ring), creates the plug-in and sends it Awake as the
 * engine would, builds a small game state in the stand-in game, drives the game methods that the
 * plug-in patches, prints what changed, and sends OnDestroy.
 */
using System.Reflection;
using BepInEx;
using LogisticsAutoDeploy;
using ProjectOrbitalRing.Patches.Logic.CurvatureLogistics;
using UnityEngine;

const int Drone = 5001, Vessel = 5002, Bot = 5003, Warper = 1210, FuelA = 1801, FuelB = 1802;

// BepInEx loads a soft dependency before the plug-in that names it.
bool orbitalRing = args.Contains("--orbital-ring");
if (orbitalRing)
    Assembly.Load("ProjectOrbitalRing");

// This must be set before the plug-in is constructed, because the BaseUnityPlugin constructor
// builds its config path from it as "<GUID>.cfg". If that file is missing, every Bind keeps its
// default.
Paths.ConfigPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
LogisticsAutoDeployPlugin plugin = new LogisticsAutoDeployPlugin();
// Send does nothing if the plug-in declares no Awake.
Send(plugin, "Awake");

Player player = new Player { package = new StorageComponent(30), deliveryPackage = new DeliveryPackage(20) { unlocked = true } };
GameMain.mainPlayer = player;
// Put writes the raw slots, so these stacks fill slots 0 to 3 of the backpack and of the delivery
// slots, in that order.
Put(player.package, (Drone, 6), (Vessel, 2), (Warper, 8), (Bot, 4));
Put(player.deliveryPackage, (Drone, 40), (Vessel, 20), (Warper, 80), (Bot, 40));

// Index 0 of each pool stays null, because ids start at 1.
PlanetTransport transport = new PlanetTransport { stationPool = new StationComponent[8], dispenserPool = new DispenserComponent[4] };
PlanetFactory factory = new PlanetFactory { entityPool = new EntityData[16], transport = transport };
for (int id = 1; id < 8; id++)
{
    // The work arrays set the room for idle units: 10 drones and 5 vessels per station.
    transport.stationPool[id] = new StationComponent { id = id, isStellar = true, droneAutoReplenish = true, shipAutoReplenish = true, workDroneDatas = new DroneData[10], workShipDatas = new ShipData[5], warperMaxCount = 20 };
    // Entities 1 to 7 are stations 1 to 7.
    factory.entityPool[id].stationId = id;
}
for (int id = 1; id < 4; id++)
{
    transport.dispenserPool[id] = new DispenserComponent { id = id, courierAutoReplenish = true, workCourierDatas = new CourierData[10] };
    // Entities 9 to 11 are dispensers 1 to 3, so entity 9 is dispenser 1.
    factory.entityPool[8 + id].dispenserId = id;
}
StationComponent[] stations = transport.stationPool;
DispenserComponent[] dispensers = transport.dispenserPool;

Console.WriteLine("\n== Stations and dispensers (backpack first, then the delivery slots) ==");
// Without patches, the drone pass takes min(10, 6) = 6 drones and the vessel pass takes min(5, 2)
// = 2 vessels from the backpack only. Warpers stay unchanged, so any other change printed comes
// from the plug-in.
Step("The game auto-replenishes station 1", () => factory.EntityAutoReplenishIfNeeded(1, default, false),
    ("station 1 drones", Drone, () => stations[1].idleDroneCount),
    ("station 1 vessels", Vessel, () => stations[1].idleShipCount),
    ("station 1 warpers", Warper, () => stations[1].warperCount));
// Entity 9 has no station, so both station passes are skipped and the dispenser takes min(10, 4) =
// 4 bots.
Step("The game auto-replenishes dispenser 1", () => factory.EntityAutoReplenishIfNeeded(9, default, false),
    ("dispenser 1 bots", Bot, () => dispensers[1].idleCourierCount));

Console.WriteLine("The player picks up a few more drones, vessels, warpers and bots.");
// Put looks only for a count of 0, so it reuses slots that earlier takes emptied.
Put(player.package, (Drone, 4), (Vessel, 2), (Warper, 10), (Bot, 3));
UIStationWindow stationWindow = new UIStationWindow { player = player, transport = transport, factory = factory, stationId = 2 };
UIControlPanelStationInspector stationInspector = new UIControlPanelStationInspector { player = player, transport = transport, factory = factory, stationId = 3 };
Step("Station window: click the empty drone slot", () => stationWindow.OnDroneIconClick(0), ("station 2 drones", Drone, () => stations[2].idleDroneCount));
Step("Station window: click the empty vessel slot", () => stationWindow.OnShipIconClick(0), ("station 2 vessels", Vessel, () => stations[2].idleShipCount));
Step("Station window: click the empty warper slot", () => stationWindow.OnWarperIconClick(0), ("station 2 warpers", Warper, () => stations[2].warperCount));
Step("Dispenser window: click the empty bot slot", () => new UIDispenserWindow { player = player, transport = transport, dispenserId = 2 }.OnCourierIconClick(0),
    ("dispenser 2 bots", Bot, () => dispensers[2].idleCourierCount));
Step("Control panel station inspector: click the empty drone slot", () => stationInspector.OnDroneIconClick(0), ("station 3 drones", Drone, () => stations[3].idleDroneCount));
Step("Control panel station inspector: click the empty vessel slot", () => stationInspector.OnShipIconClick(0), ("station 3 vessels", Vessel, () => stations[3].idleShipCount));
Step("Control panel station inspector: click the empty warper slot", () => stationInspector.OnWarperIconClick(0), ("station 3 warpers", Warper, () => stations[3].warperCount));
Step("Control panel dispenser inspector: click the empty bot slot", () => new UIControlPanelDispenserInspector { player = player, transport = transport, dispenserId = 3 }.OnCourierIconClick(0),
    ("dispenser 3 bots", Bot, () => dispensers[3].idleCourierCount));

if (orbitalRing)
    RunOrbitalRing();

Console.WriteLine("\n== Mecha (backpack first, then the delivery slots) ==");
// The fuel chamber has 3 slots and the warp storage has 1.
Mecha mecha = new Mecha { player = player, reactorStorage = new StorageComponent(3), warpStorage = new StorageComponent(1) };
mecha.reactorStorage.grids[0] = new StorageComponent.GRID { itemId = FuelA, count = 10, stackSize = 50 };
// AddItem skips a slot whose filter names another item, so slot 2 can only take item 1802.
mecha.reactorStorage.grids[2].filter = FuelB;
mecha.warpStorage.grids[0] = new StorageComponent.GRID { itemId = Warper, count = 3, stackSize = 20 };
Put(player.package, (FuelA, 30), (FuelB, 10), (Warper, 5));
Put(player.deliveryPackage, (FuelA, 100), (FuelB, 40));
UIMechaWindow mechaWindow = new UIMechaWindow { mecha = mecha };
(string, int, Func<int>)[] fuelSlots =
{
    ("fuel chamber slot 0 (partly filled)", FuelA, () => mecha.reactorStorage.grids[0].count),
    ("fuel chamber slot 1 (empty)", FuelA, () => mecha.reactorStorage.grids[1].count),
    ("fuel chamber slot 2 (empty, filter 1802)", FuelB, () => mecha.reactorStorage.grids[2].count),
};
(string, int, Func<int>) warpSlot = ("warp storage slot 0", Warper, () => mecha.warpStorage.grids[0].count);
// The first press switches fuel replenish on and runs it. Without patches, only slot 0 holds fuel:
// it asks for 50 - 10 = 40, gets the 30 in the backpack and goes from 10 to 40. Slots 1 and 2 stay
// empty.
Step("Mecha window: press the fuel replenish button (0)", () => mechaWindow.OnAutoReplenishButtonClick(0), fuelSlots);
// The warper top-up asks for 20 - 3 = 17 warpers from the backpack. A second press of either
// button would switch it off instead.
Step("Mecha window: press the warper replenish button (4)", () => mechaWindow.OnAutoReplenishButtonClick(4), warpSlot);
Console.WriteLine("The mecha burns half the fuel of slot 0 and uses half its warpers.");
// Integer halving; the slot's inc is left as it was.
mecha.reactorStorage.grids[0].count /= 2;
mecha.warpStorage.grids[0].count /= 2;
// GameTick has an empty body, so any refill shown here comes from a patch.
Step("The game ticks (tick 600, a 60th)", () => mecha.GameTick(600, 1f / 60), fuelSlots[0], warpSlot);

// This must run last, after every step that relies on the patches.
Send(plugin, "OnDestroy");
Console.WriteLine("Plug-in unloaded.");

// The add-on's types stay in this method, so that it is loaded only when asked for.
void RunOrbitalRing()
{
    Console.WriteLine("\n== Orbital-ring add-on (this planet has a ring) ==");
    // After this, ChangeShipItemId swaps the vessel id for 6501 on every station of this factory.
    CurvatureLogistics.RingPlanets.Add(factory);
    const int RingVessel = CurvatureLogistics.OrbitalVesselItemId;
    Put(player.package, (RingVessel, 2));
    Put(player.deliveryPackage, (RingVessel, 20));
    // Stations 4 to 6 are untouched by earlier steps, so each one starts with no vessels.
    Step("Station window: click the empty vessel slot of station 4", () => new UIStationWindow { player = player, transport = transport, factory = factory, stationId = 4 }.OnShipIconClick(0),
        ("station 4 vessels", RingVessel, () => stations[4].idleShipCount));
    // Entity 5 is station 5, which is interstellar with vessel replenish on, so this method fills
    // it up to the 5 slots of its work array.
    Step("The add-on replenishes station 5 (entity patch)", () => CurvatureLogistics.PlanetFactory_EntityAutoReplenishIfNeeded_PrePatch(factory, 5),
        ("station 5 vessels", RingVessel, () => stations[5].idleShipCount));
    // Passing false picks the vessel pass; with true this method returns at once.
    Step("The add-on replenishes station 6 (station patch)", () => CurvatureLogistics.PlanetFactory_StationAutoReplenishIfNeeded_Patch(factory, 6, false),
        ("station 6 vessels", RingVessel, () => stations[6].idleShipCount));
}

// Runs one step and prints, for each watched slot, its count and the item's count in the
// backpack and in the delivery slots, before and after.
void Step(string title, Action act, params (string Name, int ItemId, Func<int> Slot)[] watched)
{
    // Each row is captured before act runs and holds the slot count, the backpack count and the
    // delivery-slot count, in that order.
    int[][] before = watched.Select(w => new[] { w.Slot(), player.package.GetItemCount(w.ItemId), player.deliveryPackage.GetItemCount(w.ItemId) }).ToArray();
    act();
    Console.WriteLine(title + ":");
    for (int i = 0; i < watched.Length; i++)
    {
        (string name, int itemId, Func<int> slot) = watched[i];
        Console.WriteLine($"  {name}: {before[i][0]} -> {slot()}   (item {itemId}: backpack {before[i][1]} -> {player.package.GetItemCount(itemId)}, delivery slots {before[i][2]} -> {player.deliveryPackage.GetItemCount(itemId)})");
    }
}

// Puts each stack into the next empty slot of the storage.
static void Put(StorageComponent storage, params (int ItemId, int Count)[] stacks)
{
    foreach ((int itemId, int count) in stacks)
        storage.grids[Array.FindIndex(storage.grids, g => g.count == 0)] = new StorageComponent.GRID { itemId = itemId, count = count, stackSize = count };
}

// Unity calls a MonoBehaviour's Awake and OnDestroy by name, private or not.
static void Send(object behaviour, string message)
{
    // The lookup includes non-public instance methods, as Unity's messages do; a missing method is
    // skipped through the null check.
    behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(behaviour, null);
}
