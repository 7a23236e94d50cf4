/*
 * Stand-in for the optional orbital-ring add-on's curvature logistics: the stations of a planet
 * with an orbital ring use the add-on's own vessel item, and its two replenish methods, which the
 * add-on runs where the game replenishes a station, fill a station's vessels from the main
 * player's backpack. Each of the two counts and takes with the storage calls itself, since the
 * plug-in's transpiler rewrites each of them on its own.
 */
using System;
using System.Collections.Generic;

namespace ProjectOrbitalRing.Patches.Logic.CurvatureLogistics
{
    public static class CurvatureLogistics
    {
        public const int OrbitalVesselItemId = 6501;

        /// <summary>
        /// The planets that have an orbital ring.
        /// </summary>
        public static readonly HashSet<PlanetFactory> RingPlanets = new HashSet<PlanetFactory>();

        public static void ChangeShipItemId(ref int shipItemId, StationComponent station, PlanetFactory factory)
        {
            if (RingPlanets.Contains(factory))
                shipItemId = OrbitalVesselItemId;
        }

        public static void PlanetFactory_EntityAutoReplenishIfNeeded_PrePatch(PlanetFactory factory, int entityId)
        {
            StationComponent station = factory.transport.stationPool[factory.entityPool[entityId].stationId];
            if (station == null || !station.isStellar || !station.shipAutoReplenish)
                return;

            int itemId = 5002;
            ChangeShipItemId(ref itemId, station, factory);
            StorageComponent package = GameMain.mainPlayer.package;
            int count = Math.Min(station.workShipDatas.Length - station.workShipCount - station.idleShipCount, package.GetItemCount(itemId));
            if (count <= 0)
                return;

            package.TakeTailItems(ref itemId, ref count, out _, false);
            station.idleShipCount += count;
        }

        public static void PlanetFactory_StationAutoReplenishIfNeeded_Patch(PlanetFactory factory, int entityId, bool isDrone)
        {
            StationComponent station = factory.transport.stationPool[factory.entityPool[entityId].stationId];
            if (isDrone || station == null || !station.isStellar || !station.shipAutoReplenish)
                return;

            int itemId = 5002;
            ChangeShipItemId(ref itemId, station, factory);
            StorageComponent package = GameMain.mainPlayer.package;
            int count = Math.Min(station.workShipDatas.Length - station.workShipCount - station.idleShipCount, package.GetItemCount(itemId));
            if (count <= 0)
                return;

            package.TakeTailItems(ref itemId, ref count, out _, false);
            station.idleShipCount += count;
        }
    }
}
