/*
 * Stand-in for the game's planet transport: the entity pool, stations and dispensers, the game's
 * own auto-replenish of drones, vessels and couriers from the main player's backpack, and the
 * station and dispenser windows and control-panel inspectors whose slot icons the player clicks.
 * The click handlers and VFAudio stay plain. The methods that the plug-in patches are kept from
 * being inlined, so that their patches run whoever calls them.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct EntityData
{
    public int stationId;
    public int dispenserId;
}

public struct DroneData { }

public struct ShipData { }

public struct CourierData { }

public class StationComponent
{
    public int id;
    public bool isStellar;
    public bool isCollector;
    public bool isVeinCollector;
    public bool droneAutoReplenish;
    public bool shipAutoReplenish;
    public int idleDroneCount;
    public int workDroneCount;
    public DroneData[] workDroneDatas;
    public int idleShipCount;
    public int workShipCount;
    public ShipData[] workShipDatas;
    public int warperCount;
    public int warperMaxCount;
}

public class DispenserComponent
{
    public int id;
    public bool courierAutoReplenish;
    public int idleCourierCount;
    public int workCourierCount;
    public CourierData[] workCourierDatas;
}

public class PlanetTransport
{
    public StationComponent[] stationPool;
    public DispenserComponent[] dispenserPool;
}

public class PlanetFactory
{
    public EntityData[] entityPool;
    public PlanetTransport transport;

    /// <summary>
    /// Runs both passes for a station entity, and fills a dispenser entity's couriers up to the
    /// room its work array leaves.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EntityAutoReplenishIfNeeded(int entityId, Vector2 pos, bool silent)
    {
        EntityData entity = entityPool[entityId];
        if (entity.stationId > 0)
        {
            StationAutoReplenishIfNeeded(entityId, pos, true, silent);
            StationAutoReplenishIfNeeded(entityId, pos, false, silent);
        }

        DispenserComponent dispenser = entity.dispenserId > 0 ? transport.dispenserPool[entity.dispenserId] : null;
        if (dispenser == null || !dispenser.courierAutoReplenish)
            return;

        StorageComponent package = GameMain.mainPlayer.package;
        int itemId = 5003;
        int room = dispenser.workCourierDatas.Length - dispenser.workCourierCount - dispenser.idleCourierCount;
        int count = Math.Min(room, package.GetItemCount(itemId));
        if (count <= 0)
            return;

        package.TakeTailItems(ref itemId, ref count, out _, false);
        dispenser.idleCourierCount += count;
    }

    /// <summary>
    /// Fills the entity's station with drones (the drone pass) or, for an interstellar station,
    /// with vessels, up to the room its work arrays leave, when its switch is on.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StationAutoReplenishIfNeeded(int entityId, Vector2 pos, bool isDrone, bool silent)
    {
        StationComponent station = transport.stationPool[entityPool[entityId].stationId];
        if (station == null || !(isDrone ? station.droneAutoReplenish : station.isStellar && station.shipAutoReplenish))
            return;

        StorageComponent package = GameMain.mainPlayer.package;
        int itemId = isDrone ? 5001 : 5002;
        int room = isDrone
            ? station.workDroneDatas.Length - station.workDroneCount - station.idleDroneCount
            : station.workShipDatas.Length - station.workShipCount - station.idleShipCount;
        int count = Math.Min(room, package.GetItemCount(itemId));
        if (count <= 0)
            return;

        package.TakeTailItems(ref itemId, ref count, out _, false);
        if (isDrone)
            station.idleDroneCount += count;
        else
            station.idleShipCount += count;
    }
}

public class UIStationWindow
{
    public Player player;
    public PlanetTransport transport;
    public PlanetFactory factory;
    public int stationId;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDroneIconClick(int obj) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnShipIconClick(int obj) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnWarperIconClick(int obj) { }
}

public class UIControlPanelStationInspector
{
    public Player player;
    public PlanetTransport transport;
    public PlanetFactory factory;
    public int stationId;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDroneIconClick(int obj) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnShipIconClick(int obj) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnWarperIconClick(int obj) { }
}

public class UIDispenserWindow
{
    public Player player;
    public PlanetTransport transport;
    public int dispenserId;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCourierIconClick(int obj) { }
}

public class UIControlPanelDispenserInspector
{
    public Player player;
    public PlanetTransport transport;
    public int dispenserId;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCourierIconClick(int obj) { }
}

public class VFAudio
{
    public static VFAudio Create(string name, object follow, Vector3 pos, bool play) => null;
}
