/*
 * Holds the drop tab's data and its take actions. Scan refills _totals through TrashAccess.Scan,
 * and Rebuild then splits the totals into the Building and Material lists, sorted by grid order or
 * by count. Take and TakeAll run the same three guards, call TrashAccess.Take, set a timed status
 * message, and always rescan the same planet so the lists show what is left. The status text is
 * stored with an expiry time, and CurrentStatus hides it once that time has passed.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using RemoteStorage.Game;
using UnityEngine;

namespace RemoteStorage
{
    /// <summary>
    /// 「掉落物」标签页的状态 + 拿取逻辑。
    /// 扫描和拿取都支持按当前星球过滤，跟面板的范围设置一致。
    /// </summary>
    public sealed class DropState
    {
        /// <summary>
        /// Holds the return value of TrashAccess.Scan, or 0 when a negative planet id skips the
        /// scan.
        /// </summary>
        public int LiveStacks;                                              // 扫到的地面掉落物堆数
        /// <summary>
        /// Counts only entries with a positive total, across both lists.
        /// </summary>
        public int TypeCount;                                                // 合并后的种类数
        public long TotalCount;                                              // 物品个数合计
        public Vector2 Scroll;
        /// <summary>
        /// Set at the start of every Scan, so it moves forward even when the scan then throws.
        /// </summary>
        public double LastScan;
        /// <summary>
        /// Affects the lists only on the next Rebuild, which runs only inside Scan.
        /// </summary>
        public bool SortByCount;                                              // 排序方式：false = 物品顺序（图鉴索引），true = 数量降序

        public int HoverItemId;
        public long HoverCount;
        public bool StatusError;
        /// <summary>
        /// A realtimeSinceStartup timestamp; CurrentStatus compares it with the current time.
        /// </summary>
        private double _statusUntil;

        /// <summary>
        /// Keyed by item id; TrashAccess.Scan fills it for the given planet, and Scan clears it for
        /// a negative planet id.
        /// </summary>
        private readonly Dictionary<int, long> _totals = new Dictionary<int, long>();
        public readonly List<DropEntry> Building = new List<DropEntry>();
        public readonly List<DropEntry> Material = new List<DropEntry>();
        public string Status = "";

        /// <summary>从配置恢复排序方式（重载/首次打开时调一次）。</summary>
        public void LoadFromConfig()
        {
            // If ModConfig.Init has not run yet, the entry is null and SortByCount is reset to
            // false.
            try { SortByCount = ModConfig.DropsSortByCount != null && ModConfig.DropsSortByCount.Value; }
            catch (System.Exception e) { Log.Warn("读取掉落物配置失败: " + e.Message); }
        }

        /// <summary>把当前排序方式写回配置。</summary>
        public void SaveConfig()
        {
            // Write failures are ignored, so the in-memory setting stays in effect for this
            // session.
            try { if (ModConfig.DropsSortByCount != null) ModConfig.DropsSortByCount.Value = SortByCount; }
            catch { }
        }

        /// <summary>扫描所有星球的掉落物（兼容旧签名）。</summary>
        public void Scan() { Scan(0); }

        /// <summary>只统计指定星球的掉落物（-1 = 当前不在任何星球上 → 清空）。</summary>
        public void Scan(int planetId)
        {
            try
            {
                LastScan = Time.realtimeSinceStartup;
                // A negative id means the player is not on a planet, so the totals are emptied
                // instead of scanned.
                if (planetId < 0)
                {
                    _totals.Clear();
                    LiveStacks = 0;
                }
                else
                {
                    LiveStacks = TrashAccess.Scan(_totals, planetId);
                }
                // Runs in both branches, so the lists and counters always match _totals after a
                // successful scan.
                Rebuild();
            }
            catch (System.Exception e) { Log.Error("统计掉落物失败: " + e); }
        }

        /// <summary>
        /// Rebuilds both lists from _totals on every call; they are never updated in place.
        /// </summary>
        private void Rebuild()
        {
            Building.Clear();
            Material.Clear();
            TypeCount = 0;
            TotalCount = 0;
            foreach (var kv in _totals)
            {
                // Skips zero or negative totals, so those items appear in neither list and in no
                // counter.
                if (kv.Value <= 0) continue;
                var e = new DropEntry
                {
                    ItemId = kv.Key,
                    Count = kv.Value,
                    Order = ItemDb.GridOrder(kv.Key)
                };
                // ItemDb.IsBuilding alone decides the list; every other item goes to Material.
                if (ItemDb.IsBuilding(kv.Key)) Building.Add(e);
                else Material.Add(e);
                TypeCount++;
                TotalCount += kv.Value;
            }
            // The cast lets the conditional pick between two method groups; both lists use the
            // same comparer.
            Building.Sort(SortByCount ? (System.Comparison<DropEntry>)CompareByCount : CompareByType);
            Material.Sort(SortByCount ? (System.Comparison<DropEntry>)CompareByCount : CompareByType);
            // Cleared because the hovered item may no longer be in either list after a rebuild.
            HoverItemId = 0;
        }

        /// <summary>按图鉴格位排序（主键）→ itemId 兜底。</summary>
        private static int CompareByType(DropEntry a, DropEntry b)
        {
            int c = a.Order.CompareTo(b.Order);
            return c != 0 ? c : a.ItemId.CompareTo(b.ItemId);
        }

        /// <summary>
        /// Sorts by count, highest first; equal counts fall back to grid order, then item id.
        /// Example: counts 9, 5, 5 give 9 first, and the two 5s are ordered by Order.
        /// </summary>
        private static int CompareByCount(DropEntry a, DropEntry b)
        {
            if (a.Count != b.Count) return b.Count.CompareTo(a.Count);
            return CompareByType(a, b);
        }

        /// <summary>方格里点左键：拿一堆到玩家包里（装不下就掉到脚下）。</summary>
        public void Take(int itemId) { Take(itemId, 0); }

        /// <summary>
        /// 方格里点左键。planetId &lt; 0 = 不在星球上（提示只显示当前星球时无法拿取）
        /// ；否则把本星球上这一种掉落物一次性拿完，装不下的掉到脚下，有了反馈。
        /// </summary>
        public void Take(int itemId, int planetId)
        {
            try
            {
                // The guards run in this order: not on a planet (3 s message), no save loaded,
                // then cannot take. Each sets an error status and returns before any item is
                // touched.
                if (planetId < 0) { SetStatus(Locale.T("当前不在星球上：只显示当前星球时无法拿取。", "Not on a planet; nothing can be taken."), true, 3.0); return; }
                if (!TrashAccess.Ready) { SetStatus(Locale.T("还没有载入存档，拿不了。", "No save is loaded."), true); return; }
                if (!TrashAccess.CanTake) { SetStatus(Locale.T("角色已死亡，暂时不能拿取。", "You cannot take items right now."), true); return; }

                var r = TrashAccess.Take(itemId, planetId);

                // Notifies only when at least one stack was cleared, and always passes true;
                // TakeAll passes true only for small batches.
                if (r.Stacks > 0) TrashAccess.NotifyPickup(itemId, r.Added, true);

                if (r.Stacks == 0)
                {
                    SetStatus(Locale.T("没有可拿取的掉落物。", "Nothing to take."), true, 2.0);
                    // Rescans even when nothing was taken, so an entry that is already gone drops
                    // out of the list.
                    Scan(planetId);
                    return;
                }
                string name = ItemDb.Name(itemId);
                // Shown as an error when nothing went into the bag, meaning every item was dropped
                // at the player's feet.
                SetStatus(BuildTakeMessage(name, r), r.Added == 0, 4.0);
                Log.Info("拿取掉落物 " + name + "：入包 " + r.Added + "，掉脚下 " + r.Dropped + "，清理 " + r.Stacks + " 件，跳过 " + r.Skipped);
                Scan(planetId);
            }
            catch (System.Exception e)
            {
                Log.Error("拿取掉落物失败: " + e);
                SetStatus(Locale.T("拿取失败，详见 BepInEx 日志。", "Take failed; see the log."), true);
            }
        }

        /// <summary>「一键拿取」：把当前分类（建筑 / 材料）里本星球所有种类一次性拿完（兼容旧签名）。</summary>
        public void TakeAll(bool building) { TakeAll(building, 0); }

        /// <summary>
        /// 把指定分类（建筑 = true / 材料 = false）里本星球的掉落物全部拿到玩家包里，
        /// 装不下的掉到脚下，最后给个汇总反馈。范围跟随面板设置（planetId &lt; 0 = 不在星球上）。
        /// </summary>
        public void TakeAll(bool building, int planetId)
        {
            try
            {
                if (planetId < 0) { SetStatus(Locale.T("当前不在星球上：只显示当前星球时无法拿取。", "Not on a planet; nothing can be taken."), true, 3.0); return; }
                if (!TrashAccess.Ready) { SetStatus(Locale.T("还没有载入存档，拿不了。", "No save is loaded."), true); return; }
                if (!TrashAccess.CanTake) { SetStatus(Locale.T("角色已死亡，暂时不能拿取。", "You cannot take items right now."), true); return; }

                // Reads the lists as they stood after the last Scan; items that appeared since
                // then are not taken.
                var list = building ? Building : Material;

                // 先把 itemId 拷出来再逐个处理：拿走一种后会重新扫描，若一边遍历一边拿会导致漏拿 / 重拿。
                var ids = new List<int>(list.Count);
                for (int i = 0; i < list.Count; i++) ids.Add(list[i].ItemId);
                if (ids.Count == 0)
                {
                    SetStatus(Locale.T("没有可拿取的掉落物。", "Nothing to take."), true, 2.0);
                    return;
                }

                long added = 0, dropped = 0;
                int kinds = 0, totalStacks = 0;
                // For 8 kinds or fewer, each pickup notice passes true; larger batches pass false.
                bool quietPickup = ids.Count <= 8;
                for (int i = 0; i < ids.Count; i++)
                {
                    var r = TrashAccess.Take(ids[i], planetId);
                    // Kinds with no cleared stacks are left out of the kind count and the totals.
                    if (r.Stacks <= 0) continue;
                    kinds++;
                    added += r.Added;
                    dropped += r.Dropped;
                    totalStacks += r.Stacks;
                    TrashAccess.NotifyPickup(ids[i], r.Added, quietPickup);
                }
                // Every kind came back empty, which can happen when the drops were gone before
                // this call.
                if (kinds == 0)
                {
                    SetStatus(Locale.T("没有可拿取的掉落物。", "Nothing to take."), true, 2.0);
                    Scan(planetId);
                    return;
                }

                string msg = Locale.T("全部拿取：", "Took all: ") + Locale.Exact(kinds) + Locale.T(" 类 · ", " kinds · ") + Locale.Exact(added) + Locale.T(" 个", " items");
                if (dropped > 0) msg += Locale.T("；背包已满，另有 ", "; bag full, ") + Locale.Exact(dropped) + Locale.T(" 个掉在脚下", " dropped at your feet");
                // The summary is flagged as an error only when some items did not fit in the bag,
                // and it stays for 6 s.
                SetStatus(msg, dropped > 0, 6.0);
                Log.Info("全部拿取（" + (building ? "建筑掉落" : "材料掉落") + "）：" + kinds + " 类 / " + totalStacks + " 件地面掉落 / 入包 " + added + " / 掉脚下 " + dropped);
                Scan(planetId);
            }
            catch (System.Exception e)
            {
                Log.Error("全部拿取失败: " + e);
                SetStatus(Locale.T("拿取失败，详见 BepInEx 日志。", "Take failed; see the log."), true);
            }
        }

        /// <summary>拿取反馈文案：入包的数量写在最前；背包装不下的部分单独说明去向。</summary>
        private static string BuildTakeMessage(string name, TakeOutcome r)
        {
            // Example: Added 30, Dropped 12 gives "Took name ×30; bag full, 12 dropped at your
            // feet" in English. Added 0 uses the bag-full text, whatever Dropped is.
            string gotPart = name + " ×" + Locale.Exact(r.Added);
            if (r.Added == 0)
                return Locale.T("背包已满：" + gotPart + " 没装进背包，已全部掉在脚下", "Bag full: " + gotPart + " did not fit and was dropped at your feet");
            if (r.Dropped > 0)
                return Locale.T("已拿取 " + gotPart + "；背包已满，另有 ", "Took " + gotPart + "; bag full, ") + Locale.Exact(r.Dropped) + Locale.T(" 个掉在脚下", " dropped at your feet");
            return Locale.T("已拿取 " + gotPart, "Took " + gotPart);
        }

        /// <summary>
        /// Calling this again overwrites the previous message and restarts its timer.
        /// </summary>
        public void SetStatus(string text, bool error, double seconds = 4.0)
        {
            Status = text ?? "";
            StatusError = error;
            _statusUntil = Time.realtimeSinceStartup + seconds;
        }

        public string CurrentStatus
        {
            get
            {
                if (string.IsNullOrEmpty(Status)) return "";
                // realtimeSinceStartup ignores Time.timeScale, so messages still expire while the
                // game is paused. Status itself is kept; only the returned text becomes empty.
                return Time.realtimeSinceStartup > _statusUntil ? "" : Status;
            }
        }
    }
}
