/*
 * Makes the mecha's fuel chamber and warp storage refill from the backpack first and the delivery
 * slots second. The game's own auto-replenish methods are rewritten so that their
 * StorageComponent.TakeItem calls go through PackageHelper.TakeItemFromAll. A click on the
 * replenish button, and a once-per-60-ticks check on the main player's mecha, also run this
 * class's own refill passes. Those passes take stock through PackageHelper, add it to the target
 * slot and return anything that did not fit to the backpack.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace LogisticsAutoDeploy;

internal static class MechaFuelPatch
{
    private const int WarperItemId = 1210;

    /// <summary>
    /// Both MethodInfos are resolved once, and if the helper lookup fails the transpiler leaves
    /// every instruction unchanged.
    /// </summary>
    private static readonly MethodInfo StorageTakeItemMethod =
        AccessTools.Method(typeof(StorageComponent), nameof(StorageComponent.TakeItem), new[] { typeof(int), typeof(int), typeof(int).MakeByRefType() });

    private static readonly MethodInfo HelperTakeItemMethod =
        AccessTools.Method(typeof(PackageHelper), nameof(PackageHelper.TakeItemFromAll), new[]
        {
            typeof(StorageComponent), typeof(int), typeof(int), typeof(int).MakeByRefType()
        });

    /// <summary>
    /// Ordered after the other delivery-slot plugin's patches. Each call or callvirt to
    /// TakeItem(int,int,out int) becomes a static call to the helper. The argument stack already
    /// matches because the storage instance becomes the helper's first parameter. The swap happens
    /// regardless of the fuel or warper settings.
    /// </summary>
    [HarmonyAfter("starfi5h.plugin.DeliverySlotsTweaks")]
    [HarmonyPatch(typeof(Mecha), "AutoReplenishFuelAll", new Type[] { })]
    [HarmonyPatch(typeof(Mecha), "AutoReplenishFuel", new[] { typeof(int), typeof(int) })]
    [HarmonyPatch(typeof(Mecha), "AutoReplenishWarper", new Type[] { })]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> AutoReplenishFuel_Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        foreach (CodeInstruction code in instructions)
        {
            if (code.opcode == OpCodes.Callvirt || code.opcode == OpCodes.Call)
            {
                if (code.operand is MethodInfo method &&
                    method == StorageTakeItemMethod &&
                    HelperTakeItemMethod != null)
                {
                    yield return new CodeInstruction(OpCodes.Call, HelperTakeItemMethod);
                    continue;
                }
            }

            yield return code;
        }
    }

    [HarmonyPatch(typeof(UIMechaWindow), "OnAutoReplenishButtonClick", new[] { typeof(int) })]
    [HarmonyPostfix]
    private static void OnAutoReplenishButtonClick_Postfix(UIMechaWindow __instance, int obj)
    {
        if (__instance == null || __instance.mecha == null) return;

        // Button index 0 runs the fuel pass and index 4 runs the warper pass, each only when both
        // its setting and the mecha's own replenish toggle are on.
        if (obj == 0 && LogisticsAutoDeployPlugin.EnableMechaFuelAutoRefill.Value && __instance.mecha.autoReplenishFuel)
            RefillMechaFuelChamber(__instance.mecha);
        else if (obj == 4 && LogisticsAutoDeployPlugin.EnableMechaWarperAutoRefill.Value && __instance.mecha.autoReplenishWarper)
            RefillMechaWarpStorage(__instance.mecha);
    }

    [HarmonyPatch(typeof(Mecha), "GameTick", new[] { typeof(long), typeof(float) })]
    [HarmonyPostfix]
    private static void Mecha_GameTick_Postfix(Mecha __instance, long time)
    {
        if (__instance == null || __instance.player == null) return;
        if (__instance.player != GameMain.mainPlayer) return;
        // Runs only on ticks divisible by 60, and skips any such tick while the player holds an
        // item in hand.
        if ((time % 60L) != 0L) return;
        if (__instance.player.inhandItemId != 0 || __instance.player.inhandItemCount != 0) return;

        if (LogisticsAutoDeployPlugin.EnableMechaFuelAutoRefill.Value && __instance.autoReplenishFuel)
            RefillMechaFuelChamber(__instance);

        if (LogisticsAutoDeployPlugin.EnableMechaWarperAutoRefill.Value && __instance.autoReplenishWarper)
            RefillMechaWarpStorage(__instance);
    }

    private static void RefillMechaFuelChamber(Mecha mecha)
    {
        if (mecha == null || mecha.player == null || mecha.reactorStorage == null || mecha.reactorStorage.grids == null)
            return;

        StorageComponent reactor = mecha.reactorStorage;
        int size = reactor.size;
        // A size outside 1..grids.Length falls back to the array length so that neither loop
        // indexes past the grids.
        if (size <= 0 || size > reactor.grids.Length)
            size = reactor.grids.Length;

        bool changed = false;

        // The first pass tops up slots that already hold fuel. Example: stackSize 20 and count 14
        // give want 6, and whatever AddItem does not place goes back to the backpack with incUsed.
        for (int i = 0; i < size; i++)
        {
            StorageComponent.GRID grid = reactor.grids[i];
            if (grid.itemId <= 0 || grid.count <= 0 || grid.count >= grid.stackSize)
                continue;

            int want = grid.stackSize - grid.count;
            int got = PackageHelper.TakeFromPackageThenDelivery(mecha.player, grid.itemId, want, out int inc);
            if (got <= 0)
                continue;

            int added = reactor.AddItem(grid.itemId, got, i, 1, inc, out int incUsed);
            if (added > 0)
                changed = true;

            int leftover = got - added;
            if (leftover > 0)
                mecha.player.TryAddItemToPackage(grid.itemId, leftover, incUsed, true);
        }

        // The second pass fills slots with count 0. A filtered slot takes only its filter item and
        // stays empty if none is in stock. An unfiltered slot takes the preferred fuel, which is
        // picked again from the auto-replenish list once it runs out.
        if (LogisticsAutoDeployPlugin.FillEmptyFuelChamberSlots.Value)
        {
            int preferred = PickPreferredFuelId(mecha, reactor, size);
            for (int i = 0; i < size; i++)
            {
                StorageComponent.GRID grid = reactor.grids[i];
                if (grid.count != 0)
                    continue;

                int wantFuelId = 0;

                if (grid.filter > 0)
                {
                    if (PackageHelper.GetTotalItemCount(mecha.player, grid.filter) > 0)
                        wantFuelId = grid.filter;
                }
                else
                {
                    if (preferred <= 0 || PackageHelper.GetTotalItemCount(mecha.player, preferred) <= 0)
                        preferred = PickAutoReplenishFuelId(mecha.player);

                    wantFuelId = preferred;
                }

                if (wantFuelId <= 0) continue;

                int stackSize = GetItemStackSize(wantFuelId);
                if (stackSize <= 0) continue;

                int got = PackageHelper.TakeFromPackageThenDelivery(mecha.player, wantFuelId, stackSize, out int inc);
                if (got <= 0)
                    continue;

                int added = reactor.AddItem(wantFuelId, got, i, 1, inc, out int incUsed);
                if (added > 0)
                    changed = true;

                int leftover = got - added;
                if (leftover > 0)
                    mecha.player.TryAddItemToPackage(wantFuelId, leftover, incUsed, true);
            }
        }

        // NotifyStorageChange is called once at the end, and only if some slot gained items.
        if (changed)
            reactor.NotifyStorageChange();
    }

    private static void RefillMechaWarpStorage(Mecha mecha)
    {
        if (mecha == null || mecha.player == null || mecha.warpStorage == null || mecha.warpStorage.grids == null || mecha.warpStorage.grids.Length == 0)
            return;

        StorageComponent storage = mecha.warpStorage;
        StorageComponent.GRID grid = storage.grids[0];
        // Only slot 0 is used, and a slot holding anything other than warpers is left alone.
        if (grid.itemId != 0 && grid.itemId != WarperItemId)
            return;

        // The stack size comes from the grid, then from the item tables, then falls back to 20.
        // Example: stack 20 holding 7 warpers gives want 13, and an empty slot wants the full 20.
        int stackSize = grid.stackSize > 0 ? grid.stackSize : GetItemStackSize(WarperItemId);
        if (stackSize <= 0) stackSize = 20;

        int have = grid.itemId == WarperItemId ? grid.count : 0;
        int want = stackSize - have;
        if (want <= 0)
            return;

        int got = PackageHelper.TakeFromPackageThenDelivery(mecha.player, WarperItemId, want, out int inc);
        if (got <= 0)
            return;

        int added = storage.AddItem(WarperItemId, got, 0, 1, inc, out int incUsed);
        int leftover = got - added;
        if (leftover > 0)
            mecha.player.TryAddItemToPackage(WarperItemId, leftover, incUsed, true);

        if (added > 0)
            storage.NotifyStorageChange();
    }

    /// <summary>
    /// Preference order is the first chamber slot whose fuel is still in stock, then the mecha's
    /// reactorItemId, then the first stocked id in the auto-replenish list, and 0 if none is found.
    /// </summary>
    private static int PickPreferredFuelId(Mecha mecha, StorageComponent reactor, int size)
    {
        for (int i = 0; i < size; i++)
        {
            int id = reactor.grids[i].itemId;
            if (id > 0 && reactor.grids[i].count > 0 && PackageHelper.GetTotalItemCount(mecha.player, id) > 0)
                return id;
        }

        if (mecha.reactorItemId > 0 && PackageHelper.GetTotalItemCount(mecha.player, mecha.reactorItemId) > 0)
            return mecha.reactorItemId;

        return PickAutoReplenishFuelId(mecha.player);
    }

    private static int PickAutoReplenishFuelId(Player player)
    {
        // Walks kFuelAutoReplenishIds in order, so an earlier id wins when several are in stock.
        int[] fuelIds = ItemProto.kFuelAutoReplenishIds;
        if (fuelIds == null) return 0;

        for (int i = 0; i < fuelIds.Length; i++)
        {
            int id = fuelIds[i];
            if (id > 0 && PackageHelper.GetTotalItemCount(player, id) > 0)
                return id;
        }

        return 0;
    }

    private static int GetItemStackSize(int itemId)
    {
        // Uses the itemStackCount table when the id is in range and the entry is positive, and
        // otherwise the item's StackSize. It returns 0 for an unknown item, which callers treat as
        // a reason to skip.
        if (StorageComponent.itemStackCount != null && itemId > 0 && itemId < StorageComponent.itemStackCount.Length)
        {
            int fromArray = StorageComponent.itemStackCount[itemId];
            if (fromArray > 0) return fromArray;
        }

        ItemProto item = LDB.items.Select(itemId);
        return item != null ? item.StackSize : 0;
    }
}
