/*
 * Moves items from a remote storage component into the player's package. It first works out how
 * much the package can hold, so the source is drained by no more than that amount. It returns a
 * TakeResult with the counts before and after and a status for the outcome.
 */
using System;

namespace RemoteStorage.Game
{
    /// <summary>
    /// 远程存取执行器：直接走 StorageComponent 原生方法（TakeItem / AddItemStacked / AddItem）。
    /// </summary>
    public static class RemoteTransfer
    {
        /// <summary>某主角包能为 itemId 再装多少（把空位按合法堆叠折合成数量）。</summary>
        public static int PackageCapacity(StorageComponent package, int itemId, int stackSize)
        {
            if (package == null || package.grids == null || itemId <= 0)
                return 0;
            // A stackSize of zero or less is treated as 1, so empty unfiltered slots still count
            // for one item each.
            int ssize = stackSize > 0 ? stackSize : 1;
            int n = Math.Min(package.size, package.grids.Length);
            long space = 0;
            for (int s = 0; s < n; s++)
            {
                StorageComponent.GRID g = package.grids[s];
                if (g.itemId == itemId)
                {
                    // A partly filled slot of the same item adds its remaining room. With
                    // stackSize 100 and count 30, it adds 70.
                    int rem = g.stackSize - g.count;
                    if (rem > 0)
                        space += rem;
                }
                else if (g.itemId == 0)
                {
                    // An empty slot adds a full stack of the caller's size only when it has no
                    // filter. A slot filtered to this item uses its own stackSize, and a slot
                    // filtered to another item adds nothing.
                    if (g.filter == 0)
                    {
                        if (ssize > 0)
                            space += ssize;
                    }
                    else if (g.filter == itemId)
                    {
                        if (g.stackSize > 0)
                            space += g.stackSize;
                    }
                }
                // The sum is kept in a long and clamped, so a very large package returns
                // int.MaxValue instead of overflowing.
                if (space >= int.MaxValue)
                    return int.MaxValue;
            }
            return (int)space;
        }

        /// <summary>
        /// 从 source 取走最多 want 个 itemId，塞进 package（主角包）。
        /// 包里装不下的余数退回源箱。
        /// </summary>
        public static TakeResult TakeInto(StorageComponent source,
                                          StorageComponent package,
                                          int itemId, int want, int stackSize)
        {
            TakeResult r = default;
            r.Requested = want;
            r.Status = TakeStatus.Invalid;
            if (source == null || source.grids == null || package == null ||
                itemId <= 0 || want <= 0)
                return r;

            int availBefore = source.GetItemCount(itemId);
            r.AvailableBefore = availBefore;
            r.AvailableAfter = availBefore;
            if (availBefore <= 0)
            {
                r.Status = TakeStatus.NoSuchItem;
                return r;
            }

            int capBefore = PackageCapacity(package, itemId, stackSize);
            r.CapacityBefore = capBefore;
            if (capBefore <= 0)
            {
                r.Status = TakeStatus.PackageFull;
                return r;
            }
            // Takes the smallest of the request, the stock and the room. With want 500, 320 in the
            // box and room for 200, it takes 200.
            int req = Math.Min(want, Math.Min(availBefore, capBefore));
            if (req <= 0)
            {
                r.Status = TakeStatus.PackageFull;
                return r;
            }

            int takenInc;
            // The inc from TakeItem is passed to AddItemStacked, so the taken items' inc moves
            // with them.
            int took = source.TakeItem(itemId, req, out takenInc);
            // A TakeItem result of zero means the stock reported earlier could not be taken, and
            // the status reports the item as missing.
            if (took <= 0)
            {
                r.AvailableAfter = source.GetItemCount(itemId);
                r.Status = TakeStatus.NoSuchItem;
                return r;
            }

            int remainInc;
            int acc = package.AddItemStacked(itemId, took, takenInc, out remainInc);
            // AddItemStacked can accept less than the capacity estimate. The rest goes back into
            // the source rather than being dropped.
            if (acc < took)
            {
                // 装不下的余数退回源箱。
                int rem = took - acc;
                int incBack;
                // The part the package refused goes back to the source with the inc it did not take.
                source.AddItem(itemId, rem, remainInc, out incBack, false);
                took = acc;
            }

            r.Taken = took;
            r.AvailableAfter = source.GetItemCount(itemId);
            // The status is PackageFull only when nothing stayed in the package after the return.
            r.Status = took > 0 ? TakeStatus.Ok : TakeStatus.PackageFull;
            return r;
        }
    }
}
