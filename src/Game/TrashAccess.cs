/*
 * Counts and collects ground drops through an ITrashStore made fresh on each call over the game's
 * trash system. Scan sums counts per item for one planet, or for all planets when planetId is 0.
 * Take moves every matching drop into the player's bag and reports how much went in and how much
 * the game dropped back out. Ready and CanTake are checks callers can make first, and NotifyPickup
 * shows the game's pickup notice after a take.
 */
using System.Collections.Generic;

namespace RemoteStorage.Game
{
    /// <summary>一次拿取的结果。</summary>
    public struct TakeOutcome
    {
        public int Stacks;           // 清理掉的地面掉落物件数
        public int Added;            // 进了背包的个数
        public int Dropped;          // 背包装不下、掉在脚下的个数
        public int Skipped;          // 没拿的同种掉落物件数
    }

    /// <summary>
    /// 地面掉落物：统计与拿取。planetId = 0 表示所有星球，否则只看该星球。
    /// 所有读取、入包、删除都经由 <see cref="ITrashStore"/>（<see cref="LiveTrashStore"/>）。
    /// </summary>
    public static class TrashAccess
    {
        /// <summary>存档已载入：有游戏数据、掉落物系统和玩家。</summary>
        public static bool Ready
        {
            get { return GameMain.data != null && GameMain.data.trashSystem != null && GameMain.mainPlayer != null; }
        }

        /// <summary>角色活着才能拿。</summary>
        public static bool CanTake
        {
            get { return GameMain.mainPlayer != null && !GameMain.mainPlayer.dead; }
        }

        private static ITrashStore Store()
        {
            // With no game data loaded, the store is given null for the trash system.
            return new LiveTrashStore(GameMain.data != null ? GameMain.data.trashSystem : null);
        }

        private static bool OnPlanet(TrashObject o, int planetId)
        {
            // Empty slots, with an item id or a count of 0 or less, never match, and a planetId of
            // 0 accepts any planet.
            return o.item > 0 && o.count > 0 && (planetId == 0 || o.planetId == planetId);
        }

        /// <summary>清空 totals 后按物品累计地面掉落物数量，返回统计到的件数。</summary>
        public static int Scan(Dictionary<int, long> totals, int planetId)
        {
            // For example, two drops of item 5 on the planet with counts 3 and 4 give totals[5] =
            // 7 and a return value of 2.
            totals.Clear();
            ITrashStore store = Store();
            int stacks = 0;
            int cursor = store.Cursor;
            for (int i = 0; i < cursor; i++)
            {
                TrashObject o = store.Read(i);
                if (!OnPlanet(o, planetId)) continue;
                long n;
                totals.TryGetValue(o.item, out n);
                totals[o.item] = n + o.count;
                stacks++;
            }
            return stacks;
        }

        /// <summary>
        /// 把该星球上这种物品的掉落物全部拿进背包（装不下的由游戏掉到脚下）。
        /// 先选好要拿的掉落物再拿，拿取时掉到脚下的不会被再次拿起。
        /// </summary>
        public static TakeOutcome Take(int itemId, int planetId)
        {
            TakeOutcome r = default(TakeOutcome);
            ITrashStore store = Store();
            List<int> picked = new List<int>();
            int cursor = store.Cursor;
            for (int i = 0; i < cursor; i++)
            {
                TrashObject o = store.Read(i);
                if (o.item == itemId && OnPlanet(o, planetId)) picked.Add(i);
            }
            for (int k = 0; k < picked.Count; k++)
            {
                TrashObject o = store.Read(picked[k]);
                // A drop that changed since it was picked is left where it is.
                if (o.item != itemId || !OnPlanet(o, planetId))
                {
                    r.Skipped++;
                    continue;
                }
                // The drop is removed even when the bag takes only part of it. A stack of 50 with
                // 30 added counts as Added 30 and Dropped 20.
                int added = store.AddToBag(o.item, o.count, o.inc);
                store.Remove(picked[k]);
                r.Stacks++;
                r.Added += added;
                r.Dropped += o.count - added;
            }
            return r;
        }

        /// <summary>游戏的拾取提示；show 为 false 时不提示（一次拿很多种时）。</summary>
        public static void NotifyPickup(int itemId, int count, bool show)
        {
            // Does nothing for a zero count or when there is no game UI, so a take that added
            // nothing shows no notice.
            if (!show || count <= 0 || UIRoot.instance == null || UIRoot.instance.uiGame == null) return;
            UIRoot.instance.uiGame.ShowPickupNotice(itemId, count);
        }
    }
}
