/*
 * Builds storage box snapshots for the UI. Refresh reads a live StorageComponent, merges its slots
 * into one ItemStack per item id and keeps the four largest as TopItems. It then derives a display
 * category and a sort key from ItemDb. StorageScanner fills in the identity fields and calls
 * Refresh on each scan, reusing instances by Key.
 */
using System;
using System.Collections.Generic;

namespace RemoteStorage.Game
{
    /// <summary>一个储物箱里的一种物品（同 ItemId 的多个格子已合并）</summary>
    public sealed class ItemStack
    {
        public int ItemId;
        public int Count;

        public ItemStack() { }
        public ItemStack(int itemId, int count)
        {
            ItemId = itemId;
            Count = count;
        }
    }

    /// <summary>
    /// 一个储物箱的快照（每次刷新重建内容）。
    /// </summary>
    public sealed class StorageInfo
    {
        public int PlanetId;
        public int StorageId;
        public int EntityId;
        public int ProtoId;
        public string Key;                 // planetId:storageId，按此做定位
        public PlanetData Planet;
        public StarData Star;
        public StorageComponent Storage;
        public string BuildingName;

        // 搜索结果
        public bool Matches;
        public int MatchTypes;
        public int MatchCount;
        public int DistinctCount;          // 该箱子里不同物品种类数
        // 单种物品箱按 IsBuilding 定建筑/材料，ShowCount=TotalCount>0；空箱 CatEmpty；多种物品为 CatMixed。
        public int Category = CatMixed;
        // 排序键 = 代表物品（单种物品或最多的那种）的 GridIndex。
        public int SortOrder = int.MaxValue;

        public int Capacity;        // size
        public int UsedSlots;       // 已占格子数
        public int TotalCount;      // 物品总个数
        public const int CatBuilding = 0;   // 建筑类
        public const int CatMaterial = 1;   // 材料类
        public const int CatMixed    = 2;   // 混合箱：多种物品
        public const int CatEmpty    = 3;   // 空箱
        public bool ShowCount;              // UI: 单种物品且非空才渲染计数

        public readonly List<ItemStack> Items = new List<ItemStack>();
        /// <summary>
        /// Holds at most four of the same ItemStack objects as Items, ordered by count from highest
        /// to lowest.
        /// </summary>
        public readonly List<ItemStack> TopItems = new List<ItemStack>();

        public string PlanetName
        {
            get
            {
                try
                {
                    if (Planet != null && !string.IsNullOrEmpty(Planet.displayName))
                        return Planet.displayName;
                }
                catch
                {
                }
                return "?";
            }
        }

        public string StarName
        {
            get
            {
                try
                {
                    if (Star != null && !string.IsNullOrEmpty(Star.displayName))
                        return Star.displayName;
                }
                catch
                {
                }
                return "";
            }
        }

        /// <summary>从 StorageComponent 取出物品快照。</summary>
        public void Refresh()
        {
            // The stats are reset before reading, so a missing storage or null grids leave an
            // empty snapshot with category CatEmpty.
            UsedSlots = 0;
            TotalCount = 0;
            Capacity = 0;
            Category = CatEmpty;
            ShowCount = false;
            SortOrder = int.MaxValue;
            StorageComponent s = Storage;
            if (s == null || s.grids == null)
            {
                if (Items.Count > 0)
                    Items.Clear();
                if (TopItems.Count > 0)
                    TopItems.Clear();
                DistinctCount = 0;
                return;
            }

            Capacity = s.size;
            // Only slots within both size and the array length are read. A slot needs a positive
            // item id and a positive count to be counted.
            int n = Math.Min(s.size, s.grids.Length);
            int groupCount = 0;
            for (int i = 0; i < n; i++)
            {
                StorageComponent.GRID g = s.grids[i];
                if (g.itemId > 0 && g.count > 0)
                {
                    UsedSlots++;
                    TotalCount += g.count;
                    ItemStack found = null;
                    // A linear search over the groups built so far in this pass, so the cost grows
                    // with distinct items times used slots.
                    for (int j = 0; j < groupCount; j++)
                    {
                        if (Items[j].ItemId == g.itemId)
                        {
                            found = Items[j];
                            break;
                        }
                    }
                    if (found != null)
                    {
                        found.Count += g.count;
                    }
                    else if (groupCount < Items.Count)
                    {
                        found = Items[groupCount];
                        found.ItemId = g.itemId;
                        found.Count = g.count;
                        groupCount++;
                    }
                    else
                    {
                        Items.Add(new ItemStack(g.itemId, g.count));
                        groupCount++;
                    }
                }
            }
            // Drops stacks left over from an earlier refresh that found more kinds of item.
            if (Items.Count > groupCount)
                Items.RemoveRange(groupCount, Items.Count - groupCount);
            Items.Sort(CompareItems);
            DistinctCount = Items.Count;
            TopItems.Clear();
            for (int i = 0; i < Items.Count; i++)
            {
                ItemStack item = Items[i];
                int insert = TopItems.Count;
                // The insertion point moves left only past strictly smaller counts, so equal
                // counts keep their Items order. Counts 5, 9, 9, 2 give 9, 9, 5, 2.
                while (insert > 0 && TopItems[insert - 1].Count < item.Count)
                    insert--;
                // An item whose position would be 4 or later is skipped. An insert that pushes the
                // list to five drops the last entry.
                if (insert < 4)
                {
                    TopItems.Insert(insert, item);
                    if (TopItems.Count > 4)
                        TopItems.RemoveAt(4);
                }
            }
            UpdateCategory();
        }

        private void UpdateCategory()
        {
            if (Items.Count == 0)
            {
                Category = CatEmpty;
                ShowCount = false;
                SortOrder = int.MaxValue;
                return;
            }
            if (Items.Count == 1)
            {
                int itemId = Items[0].ItemId;
                Category = ItemDb.IsBuilding(itemId) ? CatBuilding : CatMaterial;
                // Refresh counts only positive slots, so a single-item box reaching this line
                // always has its count shown.
                ShowCount = TotalCount > 0;
                SortOrder = ItemDb.GridOrder(itemId);
                return;
            }
            Category = CatMixed;
            ShowCount = false;
            // A mixed box sorts by its most numerous item. Ties go to the item that comes first in
            // category and id order.
            int topId = TopItems.Count > 0 ? TopItems[0].ItemId : Items[0].ItemId;
            SortOrder = ItemDb.GridOrder(topId);
        }

        private static int CompareItems(ItemStack a, ItemStack b)
        {
            // Orders items by ItemDb category, then by id. This also fixes the tie order used for
            // TopItems.
            int ca = ItemDb.Category(a.ItemId);
            int cb = ItemDb.Category(b.ItemId);
            if (ca != cb)
                return ca.CompareTo(cb);
            return a.ItemId.CompareTo(b.ItemId);
        }
    }
}
