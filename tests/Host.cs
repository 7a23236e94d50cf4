/*
 * Test helper: loads the plug-in as the host does, with a config file of the test's own, gives the
 * main player a backpack and unlocked delivery slots, and builds a planet with two interstellar
 * stations and two dispensers. Dispose sends OnDestroy and removes the config file. Harmony
 * patches are process-wide, so the tests run one at a time.
 */
using System.Reflection;
using BepInEx;
using LogisticsAutoDeploy;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal sealed class Host : IDisposable
{
    public const int Drone = 5001, Vessel = 5002, Bot = 5003, Warper = 1210, FuelA = 1801, FuelB = 1802, FuelC = 1803;

    public readonly Player Player = new Player { package = new StorageComponent(20), deliveryPackage = new DeliveryPackage(20) { unlocked = true } };
    public readonly PlanetTransport Transport = new PlanetTransport { stationPool = new StationComponent[3], dispenserPool = new DispenserComponent[3] };
    public readonly PlanetFactory Factory;
    private readonly LogisticsAutoDeployPlugin _plugin;
    private readonly string _configFolder = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// Entities 1 and 2 are stations 1 and 2, entities 3 and 4 dispensers 1 and 2.
    /// </summary>
    public Host(params string[] configLines)
    {
        File.WriteAllLines(Path.Combine(_configFolder, LogisticsAutoDeployPlugin.PluginGuid + ".cfg"), configLines);
        Paths.ConfigPath = _configFolder;
        _plugin = new LogisticsAutoDeployPlugin();
        Send("Awake");

        GameMain.mainPlayer = Player;
        Factory = new PlanetFactory { entityPool = new EntityData[5], transport = Transport };
        for (int id = 1; id <= 2; id++)
        {
            Transport.stationPool[id] = new StationComponent { id = id, isStellar = true, droneAutoReplenish = true, shipAutoReplenish = true, workDroneDatas = new DroneData[10], workShipDatas = new ShipData[5], warperMaxCount = 20 };
            Transport.dispenserPool[id] = new DispenserComponent { id = id, courierAutoReplenish = true, workCourierDatas = new CourierData[10] };
            Factory.entityPool[id].stationId = id;
            Factory.entityPool[id + 2].dispenserId = id;
        }
    }

    public StationComponent Station(int id) => Transport.stationPool[id];
    public DispenserComponent Dispenser(int id) => Transport.dispenserPool[id];
    public int Backpack(int itemId) => Player.package.GetItemCount(itemId);
    public int Delivery(int itemId) => Player.deliveryPackage.GetItemCount(itemId);

    /// <summary>
    /// Puts each (item, count) pair into the next empty slot of the storage.
    /// </summary>
    public static void Put(StorageComponent storage, params int[] pairs)
    {
        for (int i = 0; i < pairs.Length; i += 2)
            storage.grids[Array.FindIndex(storage.grids, g => g.count == 0)] = new StorageComponent.GRID { itemId = pairs[i], count = pairs[i + 1], stackSize = pairs[i + 1] };
    }

    public void Dispose()
    {
        Send("OnDestroy");
        Directory.Delete(_configFolder, true);
    }

    private void Send(string message) =>
        typeof(LogisticsAutoDeployPlugin).GetMethod(message, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(_plugin, null);
}
