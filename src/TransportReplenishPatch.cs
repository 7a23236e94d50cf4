/*
 * Keeps logistics stations and dispensers stocked from the player's own items. Harmony postfixes
 * on the game's two auto-replenish methods top up interstellar warpers. A transpiler reroutes
 * those methods' storage count and take calls to PackageHelper, so drones and vessels can also
 * come from delivery slots. Prefixes on the station and dispenser UI icon clicks fill an empty
 * courier, drone, vessel or warper slot when the player holds nothing, and skip the game's click
 * handler only when something was added. PatchOptionalMods must be called with the Harmony
 * instance to extend the transpiler and the vessel item lookup to the optional orbital-logistics
 * add-on.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace LogisticsAutoDeploy
{
    /// <summary>
    /// All members are static. The only mutable state is the cached reflection handle that
    /// PatchOptionalMods fills and TryFillStationShip reads.
    /// </summary>
    internal static class TransportReplenishPatch
    {
        private const int DroneItemId = 5001;
        private const int ShipItemId = 5002;
        private const int CourierItemId = 5003;
        private const int WarperItemId = 1210;

        /// <summary>
        /// These are the exact overloads of the game's storage calls that the transpiler looks for.
        /// Matching uses MethodInfo equality, so an overload with other parameters is left alone.
        /// </summary>
        private static readonly MethodInfo StorageGetItemCountMethod =
            AccessTools.Method(typeof(StorageComponent), "GetItemCount", new Type[] { typeof(int) });
        private static readonly MethodInfo StorageTakeTailItemsMethod =
            AccessTools.Method(typeof(StorageComponent), "TakeTailItems", new Type[] { typeof(int).MakeByRefType(), typeof(int).MakeByRefType(), typeof(int).MakeByRefType(), typeof(bool) });

        /// <summary>
        /// Each replacement static takes the StorageComponent first, followed by the original
        /// arguments. A static call therefore consumes the same stack the instance call did, with
        /// the receiver first, and no other IL has to change. If either lookup yields null, that
        /// rewrite is skipped.
        /// </summary>
        private static readonly MethodInfo HelperGetItemCountMethod =
            AccessTools.Method(typeof(PackageHelper), "GetTotalItemCountForStorage", new Type[] { typeof(StorageComponent), typeof(int) });
        private static readonly MethodInfo HelperTakeTailItemsMethod =
            AccessTools.Method(typeof(PackageHelper), "TakeTailItemsFromAll", new Type[] { typeof(StorageComponent), typeof(int).MakeByRefType(), typeof(int).MakeByRefType(), typeof(int).MakeByRefType(), typeof(bool) });

        /// <summary>
        /// This stays null unless the optional add-on is loaded. It is set once in
        /// PatchOptionalMods and only read afterwards.
        /// </summary>
        private static MethodInfo _orbitalRingChangeShipItemId;

        /// <summary>
        /// This runs in addition to the attribute patches and needs the Harmony instance. It does
        /// nothing when that instance is null or the add-on type cannot be found.
        /// </summary>
        internal static void PatchOptionalMods(Harmony harmony)
        {
            if (harmony == null)
            {
                return;
            }

            // 柔性兼容：若存在 CurvatureLogistics (ProjectOrbitalRing)，保存 ChangeShipItemId 的引用。
            Type curvType = AccessTools.TypeByName("ProjectOrbitalRing.Patches.Logic.CurvatureLogistics.CurvatureLogistics");
            if (curvType == null)
            {
                return;
            }

            // This is stored before the config check, so click filling of vessels still uses the
            // add-on's item id when automatic deployment is turned off.
            _orbitalRingChangeShipItemId = AccessTools.Method(curvType, "ChangeShipItemId");

            if (!LogisticsAutoDeployPlugin.EnableTransportAutoDeploy.Value)
            {
                return;
            }

            // The transpiler used for the game methods is also applied to the add-on's replenish
            // methods, so they too count and take items through PackageHelper.
            MethodInfo transpiler = AccessTools.Method(typeof(TransportReplenishPatch), nameof(AutoReplenish_Transpiler));
            if (transpiler == null)
            {
                return;
            }

            HarmonyMethod transpilerMethod = new HarmonyMethod(transpiler);

            MethodInfo patchEntityAutoReplenish = AccessTools.Method(curvType, "PlanetFactory_EntityAutoReplenishIfNeeded_PrePatch");
            MethodInfo patchStationAutoReplenish = AccessTools.Method(curvType, "PlanetFactory_StationAutoReplenishIfNeeded_Patch");

            // Either add-on method may be absent, so each is patched independently. The count only
            // feeds the log line.
            int patched = 0;

            if (patchEntityAutoReplenish != null)
            {
                harmony.Patch(patchEntityAutoReplenish, transpiler: transpilerMethod);
                patched++;
            }
            if (patchStationAutoReplenish != null)
            {
                harmony.Patch(patchStationAutoReplenish, transpiler: transpilerMethod);
                patched++;
            }

            if (patched > 0 && LogisticsAutoDeployPlugin.Log != null)
            {
                LogisticsAutoDeployPlugin.Log.LogInfo("Patched ProjectOrbitalRing CurvatureLogistics auto-replenish (" + patched + " methods).");
            }
        }

        /// <summary>
        /// Runs after the game's own replenish for the entity, so warpers are topped up whenever
        /// the game replenishes a station.
        /// </summary>
        [HarmonyPatch(typeof(PlanetFactory), nameof(PlanetFactory.EntityAutoReplenishIfNeeded), new Type[] { typeof(int), typeof(Vector2), typeof(bool) })]
        [HarmonyPostfix]
        private static void EntityAutoReplenish_Postfix(PlanetFactory __instance, int entityId)
        {
            TryAutoReplenishWarpers(__instance, entityId);
        }

        [HarmonyPatch(typeof(PlanetFactory), nameof(PlanetFactory.StationAutoReplenishIfNeeded), new Type[] { typeof(int), typeof(Vector2), typeof(bool), typeof(bool) })]
        [HarmonyPostfix]
        private static void StationAutoReplenish_Postfix(PlanetFactory __instance, int entityId, bool isDrone)
        {
            // The call with isDrone true is the drone pass; warpers are only topped up on the
            // other pass.
            if (!isDrone)
            {
                TryAutoReplenishWarpers(__instance, entityId);
            }
        }

        /// <summary>
        /// Tops an interstellar station's warpers up to its maximum from the main player's
        /// inventory, then from the delivery slots. Every index is bounds-checked and the pooled
        /// station must carry the same id, so a stale or empty slot exits without change.
        /// </summary>
        private static void TryAutoReplenishWarpers(PlanetFactory factory, int entityId)
        {
            if (!LogisticsAutoDeployPlugin.AutoReplenishWarpersInILS.Value) return;
            if (factory == null || factory.entityPool == null || factory.transport == null || factory.transport.stationPool == null) return;
            if (entityId <= 0 || entityId >= factory.entityPool.Length) return;

            int stationId = factory.entityPool[entityId].stationId;
            if (stationId <= 0 || stationId >= factory.transport.stationPool.Length) return;

            StationComponent station = factory.transport.stationPool[stationId];
            if (station == null || station.id != stationId) return;
            // Only stellar stations that are not collectors and have vessel auto-replenish
            // switched on qualify.
            if (!(station.isStellar && !station.isCollector && !station.isVeinCollector && station.shipAutoReplenish)) return;

            // Example: warperMaxCount 50 and warperCount 20 request 30. A full or overfull station
            // stops here.
            int needed = station.warperMaxCount - station.warperCount;
            if (needed <= 0) return;

            // The returned count is what was actually taken and may be less than requested. Only
            // that amount is added, so the station never goes past its maximum.
            int got = PackageHelper.TakeFromPackageThenDelivery(GameMain.mainPlayer, WarperItemId, needed, out _);
            if (got > 0)
            {
                station.warperCount += got;
            }
        }

        /// <summary>
        /// The prefix return value follows Harmony: true lets the game's click handler run, false
        /// skips it. High priority places this prefix ahead of normal-priority prefixes.
        /// </summary>
        [HarmonyPatch(typeof(UIDispenserWindow), nameof(UIDispenserWindow.OnCourierIconClick), new Type[] { typeof(int) })]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.High)]
        private static bool UIDispenserWindow_OnCourierIconClick_Prefix(UIDispenserWindow __instance)
        {
            // With no instance there is nothing to fill, so the game handles the click.
            if (__instance == null) return true;
            return TryFillDispenserCourier(__instance.player, __instance.transport, __instance.dispenserId);
        }

        [HarmonyPatch(typeof(UIControlPanelDispenserInspector), nameof(UIControlPanelDispenserInspector.OnCourierIconClick), new Type[] { typeof(int) })]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.High)]
        private static bool UIControlPanelDispenserInspector_OnCourierIconClick_Prefix(UIControlPanelDispenserInspector __instance)
        {
            if (__instance == null) return true;
            return TryFillDispenserCourier(__instance.player, __instance.transport, __instance.dispenserId);
        }

        [HarmonyPatch(typeof(UIStationWindow), nameof(UIStationWindow.OnDroneIconClick), new Type[] { typeof(int) })]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.High)]
        private static bool UIStationWindow_OnDroneIconClick_Prefix(UIStationWindow __instance)
        {
            if (__instance == null) return true;
            return TryFillStationDrone(__instance.player, __instance.transport, __instance.stationId);
        }

        [HarmonyPatch(typeof(UIControlPanelStationInspector), nameof(UIControlPanelStationInspector.OnDroneIconClick), new Type[] { typeof(int) })]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.High)]
        private static bool UIControlPanelStationInspector_OnDroneIconClick_Prefix(UIControlPanelStationInspector __instance)
        {
            if (__instance == null) return true;
            return TryFillStationDrone(__instance.player, __instance.transport, __instance.stationId);
        }

        [HarmonyPatch(typeof(UIStationWindow), nameof(UIStationWindow.OnShipIconClick), new Type[] { typeof(int) })]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.High)]
        private static bool UIStationWindow_OnShipIconClick_Prefix(UIStationWindow __instance)
        {
            if (__instance == null) return true;
            return TryFillStationShip(__instance.player, __instance.transport, __instance.factory, __instance.stationId);
        }

        [HarmonyPatch(typeof(UIControlPanelStationInspector), nameof(UIControlPanelStationInspector.OnShipIconClick), new Type[] { typeof(int) })]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.High)]
        private static bool UIControlPanelStationInspector_OnShipIconClick_Prefix(UIControlPanelStationInspector __instance)
        {
            if (__instance == null) return true;
            return TryFillStationShip(__instance.player, __instance.transport, __instance.factory, __instance.stationId);
        }

        [HarmonyPatch(typeof(UIStationWindow), nameof(UIStationWindow.OnWarperIconClick), new Type[] { typeof(int) })]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.High)]
        private static bool UIStationWindow_OnWarperIconClick_Prefix(UIStationWindow __instance)
        {
            if (__instance == null) return true;
            return TryFillStationWarper(__instance.player, __instance.transport, __instance.stationId);
        }

        [HarmonyPatch(typeof(UIControlPanelStationInspector), nameof(UIControlPanelStationInspector.OnWarperIconClick), new Type[] { typeof(int) })]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.High)]
        private static bool UIControlPanelStationInspector_OnWarperIconClick_Prefix(UIControlPanelStationInspector __instance)
        {
            if (__instance == null) return true;
            return TryFillStationWarper(__instance.player, __instance.transport, __instance.stationId);
        }

        /// <summary>
        /// Click filling applies only when the feature is enabled and the player's hand holds
        /// neither an item id nor a count; otherwise every fill method returns true and the game
        /// handles the click.
        /// </summary>
        private static bool CanFillEmptySlot(Player player)
        {
            if (!LogisticsAutoDeployPlugin.EnableEmptySlotClickFill.Value) return false;
            if (player == null) return false;
            return player.inhandItemId == 0 && player.inhandItemCount == 0;
        }

        /// <summary>
        /// Fills a dispenser's couriers only when none are idle.
        /// </summary>
        private static bool TryFillDispenserCourier(Player player, PlanetTransport transport, int dispenserId)
        {
            if (!CanFillEmptySlot(player)) return true;
            if (transport == null || transport.dispenserPool == null) return true;
            if (dispenserId <= 0 || dispenserId >= transport.dispenserPool.Length) return true;

            DispenserComponent dispenser = transport.dispenserPool[dispenserId];
            if (dispenser == null || dispenser.id != dispenserId) return true;

            if (dispenser.idleCourierCount != 0) return true;

            // Capacity falls back to 10 when the work array is missing. Example: capacity 10 with
            // 3 couriers working gives needed 7.
            int capacity = dispenser.workCourierDatas != null ? dispenser.workCourierDatas.Length : 10;
            int needed = capacity - dispenser.workCourierCount;
            if (needed <= 0) return true;

            // Items are taken from the inventory first, then from the delivery slots. The out
            // inc is not used here.
            int got = PackageHelper.TakeFromPackageThenDelivery(player, CourierItemId, needed, out _);
            if (got > 0)
            {
                dispenser.idleCourierCount += got;
                VFAudio.Create("transfer-item", null, Vector3.zero, true);
                // Returning false only after items were moved stops the game's own handler from
                // also acting on this click. When nothing was available, the handler runs as
                // usual.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the station only when the id is in range and the pool entry carries that same
        /// id, so an empty or reused slot is rejected. Collectors and vein collectors are excluded.
        /// </summary>
        private static StationComponent GetValidStation(PlanetTransport transport, int stationId)
        {
            if (transport == null || transport.stationPool == null) return null;
            if (stationId <= 0 || stationId >= transport.stationPool.Length) return null;

            StationComponent station = transport.stationPool[stationId];
            if (station == null || station.id != stationId) return null;
            if (station.isCollector || station.isVeinCollector) return null;
            return station;
        }

        private static bool TryFillStationDrone(Player player, PlanetTransport transport, int stationId)
        {
            if (!CanFillEmptySlot(player)) return true;

            StationComponent station = GetValidStation(transport, stationId);
            if (station == null) return true;
            // A station that still has idle drones is left to the game's handler.
            if (station.idleDroneCount != 0) return true;

            // A missing work array gives capacity 0, so needed is not positive and the click falls
            // through to the game.
            int capacity = station.workDroneDatas != null ? station.workDroneDatas.Length : 0;
            int needed = capacity - station.workDroneCount;
            if (needed <= 0) return true;

            int got = PackageHelper.TakeFromPackageThenDelivery(player, DroneItemId, needed, out _);
            if (got > 0)
            {
                station.idleDroneCount += got;
                VFAudio.Create("transfer-item", null, Vector3.zero, true);
                return false;
            }

            return true;
        }

        private static bool TryFillStationShip(Player player, PlanetTransport transport, PlanetFactory factory, int stationId)
        {
            if (!CanFillEmptySlot(player)) return true;

            StationComponent station = GetValidStation(transport, stationId);
            if (station == null) return true;
            // Only interstellar stations are filled with vessels.
            if (!station.isStellar) return true;
            if (station.idleShipCount != 0) return true;

            int capacity = station.workShipDatas != null ? station.workShipDatas.Length : 0;
            int needed = capacity - station.workShipCount;
            if (needed <= 0) return true;

            // The optional add-on may swap in a different vessel item for this station. Its method
            // is invoked by reflection with shipItemId, station and factory. The first element of
            // the argument array is then read back, which picks up any value the method wrote to a
            // by-ref parameter.
            int shipItemId = ShipItemId;
            if (_orbitalRingChangeShipItemId != null)
            {
                try
                {
                    object[] parameters = new object[] { shipItemId, station, factory };
                    _orbitalRingChangeShipItemId.Invoke(null, parameters);
                    shipItemId = (int)parameters[0];
                }
                catch (Exception ex)
                {
                    if (LogisticsAutoDeployPlugin.Log != null)
                    {
                        LogisticsAutoDeployPlugin.Log.LogWarning("Failed to invoke OrbitalRing ChangeShipItemId: " + ex.Message);
                    }
                    // Any failure restores the default vessel id, so the fill still goes ahead.
                    shipItemId = ShipItemId;
                }
            }

            int got = PackageHelper.TakeFromPackageThenDelivery(player, shipItemId, needed, out _);
            if (got > 0)
            {
                station.idleShipCount += got;
                VFAudio.Create("transfer-item", null, Vector3.zero, true);
                return false;
            }

            return true;
        }

        private static bool TryFillStationWarper(Player player, PlanetTransport transport, int stationId)
        {
            if (!CanFillEmptySlot(player)) return true;

            StationComponent station = GetValidStation(transport, stationId);
            if (station == null) return true;
            if (!station.isStellar) return true;
            // Only an empty warper slot is filled, and then up to the full maximum. For example, a
            // maximum of 50 requests 50.
            if (station.warperCount != 0) return true;

            int needed = station.warperMaxCount;
            if (needed <= 0) return true;

            int got = PackageHelper.TakeFromPackageThenDelivery(player, WarperItemId, needed, out _);
            if (got > 0)
            {
                station.warperCount += got;
                VFAudio.Create("transfer-item", null, Vector3.zero, true);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Both game replenish methods get the same rewrite. HarmonyAfter orders this transpiler
        /// after the one registered under the listed Harmony ID.
        /// </summary>
        [HarmonyPatch(typeof(PlanetFactory), nameof(PlanetFactory.EntityAutoReplenishIfNeeded), new Type[] { typeof(int), typeof(Vector2), typeof(bool) })]
        [HarmonyPatch(typeof(PlanetFactory), nameof(PlanetFactory.StationAutoReplenishIfNeeded), new Type[] { typeof(int), typeof(Vector2), typeof(bool), typeof(bool) })]
        [HarmonyTranspiler]
        [HarmonyAfter(new string[] { "starfi5h.plugin.DeliverySlotsTweaks" })]
        static IEnumerable<CodeInstruction> AutoReplenish_Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // When the setting is off, instructions pass through unchanged. The check runs at
            // patch time, so a later change to the setting has no effect on methods that are
            // already patched.
            if (!LogisticsAutoDeployPlugin.EnableTransportAutoDeploy.Value)
            {
                foreach (CodeInstruction inst in instructions) yield return inst;
                yield break;
            }

            foreach (CodeInstruction instruction in instructions)
            {
                // Both call and callvirt are matched, since the target may be emitted either way.
                // The replacement is always a static call.
                if ((instruction.opcode == OpCodes.Callvirt || instruction.opcode == OpCodes.Call) && instruction.operand is MethodInfo method)
                {
                    if (method == StorageGetItemCountMethod && HelperGetItemCountMethod != null)
                    {
                        yield return new CodeInstruction(OpCodes.Call, HelperGetItemCountMethod);
                        continue;
                    }

                    if (method == StorageTakeTailItemsMethod && HelperTakeTailItemsMethod != null)
                    {
                        yield return new CodeInstruction(OpCodes.Call, HelperTakeTailItemsMethod);
                        continue;
                    }
                }

                // Every other instruction is yielded unchanged.
                yield return instruction;
            }
        }

    }
}
