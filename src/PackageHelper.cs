/*
 * Counts and takes items so that the backpack is used first and the delivery slots cover any
 * shortfall. The delivery slots are used only when the storage involved is the main player's
 * backpack and the delivery package is unlocked. Any other storage goes straight to its own
 * methods. The take methods report the amount actually taken, together with inc summed over every
 * source.
 */
namespace LogisticsAutoDeploy;

internal static class PackageHelper
{
    public static int GetTotalItemCount(Player player, int itemId)
    {
        if (player == null || itemId <= 0) return 0;

        int total = 0;
        if (player.package != null)
            total += player.package.GetItemCount(itemId);

        if (player.deliveryPackage != null && player.deliveryPackage.unlocked)
            total += player.deliveryPackage.GetItemCount(itemId);

        return total;
    }

    /// <summary>
    /// Only the main player's backpack also counts delivery stock, and any other storage reports
    /// just its own count.
    /// </summary>
    public static int GetTotalItemCountForStorage(StorageComponent storage, int itemId)
    {
        if (storage == null) return 0;

        Player player = GameMain.mainPlayer;
        if (player != null && storage == player.package)
            return GetTotalItemCount(player, itemId);

        return storage.GetItemCount(itemId);
    }

    /// <summary>
    /// Returns the total taken from both sources, and sums inc from each take. It returns 0 for a
    /// null player, an id of 0 or less, or a count of 0 or less.
    /// </summary>
    public static int TakeFromPackageThenDelivery(Player player, int itemId, int wantCount, out int inc)
    {
        inc = 0;
        if (player == null || itemId <= 0 || wantCount <= 0) return 0;

        int taken = 0;

        if (player.package != null)
        {
            taken = player.package.TakeItem(itemId, wantCount, out int fromPackageInc);
            inc += fromPackageInc;
        }

        if (taken < wantCount && player.deliveryPackage != null && player.deliveryPackage.unlocked)
        {
            // Delivery is asked for the shortfall until it is met, a take yields nothing, or 20
            // rounds pass. Example: want 50, the backpack gives 30, delivery is asked for 20 and
            // gives 20, so the loop ends at 50.
            int safety = 0;
            while (taken < wantCount && safety < 20)
            {
                safety++;
                int tryId = itemId;
                int tryCount = wantCount - taken;
                player.deliveryPackage.TakeItems(ref tryId, ref tryCount, out int deliveryInc);
                if (tryCount <= 0)
                    break;

                taken += tryCount;
                inc += deliveryInc;
            }
        }

        return taken;
    }

    // StorageComponent.TakeTailItems does not drain delivery package. Use this wrapper when stock may be in delivery package.
    public static void TakeTailItemsFromAll(StorageComponent storage, ref int itemId, ref int count, out int inc, bool useBan)
    {
        if (storage == null)
        {
            itemId = 0;
            count = 0;
            inc = 0;
            return;
        }

        Player player = GameMain.mainPlayer;
        if (player == null || storage != player.package)
        {
            storage.TakeTailItems(ref itemId, ref count, out inc, useBan);
            return;
        }

        // The caller's id and count are saved first because TakeTailItems overwrites both by
        // reference, and a wildcard id of 0 skips the delivery top-up.
        int targetItemId = itemId;
        int wantCount = count;

        storage.TakeTailItems(ref itemId, ref count, out inc, useBan);
        int taken = count;
        int gotInc = inc;

        if (targetItemId > 0 && taken < wantCount && player.deliveryPackage != null && player.deliveryPackage.unlocked)
        {
            int safety = 0;
            while (taken < wantCount && safety < 20)
            {
                safety++;
                int tryId = targetItemId;
                int tryCount = wantCount - taken;
                player.deliveryPackage.TakeItems(ref tryId, ref tryCount, out int deliveryInc);
                if (tryCount <= 0)
                    break;

                taken += tryCount;
                gotInc += deliveryInc;
            }
        }

        count = taken;
        inc = gotInc;
        // On return, itemId is the target id (or, for a wildcard, the id the storage took) if
        // anything was taken and 0 otherwise, and count is the total from both sources.
        itemId = taken > 0 ? (targetItemId > 0 ? targetItemId : itemId) : 0;
    }

    public static int TakeItemFromAll(StorageComponent storage, int itemId, int count, out int inc)
    {
        if (storage == null)
        {
            inc = 0;
            return 0;
        }

        Player player = GameMain.mainPlayer;
        // The static signature mirrors the instance method TakeItem with the storage as its first
        // argument, which lets it replace that call directly in IL.
        if (player == null || storage != player.package)
            return storage.TakeItem(itemId, count, out inc);

        return TakeFromPackageThenDelivery(player, itemId, count, out inc);
    }
}
