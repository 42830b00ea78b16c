/*
 * Adapts the game's trash system and the main player's package to ITrashStore. It reads trash
 * entries by pool index up to the live cursor, moves items into the player's bag, and removes
 * entries through the system.
 */
using System;

namespace RemoteStorage.Game
{
    /// <summary>
    /// <see cref="ITrashStore"/> 的实现 —— 直连 <see cref="TrashSystem"/> 与玩家背包。
    ///
    /// <see cref="AddToBag"/> 用 player.TryAddItemToPackage。
    /// </summary>
    public sealed class LiveTrashStore : ITrashStore
    {
        private readonly TrashSystem _system;

        public LiveTrashStore(TrashSystem system)
        {
            _system = system;
        }

        /// <summary>游标读实时字段。容器或对象池不存在时返回 0。</summary>
        public int Cursor
        {
            get
            {
                try
                {
                    TrashContainer tc = _system != null ? _system.container : null;
                    // A missing container or pool reports 0, so callers that loop up to Cursor
                    // read nothing.
                    return tc != null && tc.trashObjPool != null ? tc.trashCursor : 0;
                }
                catch
                {
                    return 0;
                }
            }
        }

        public TrashObject Read(int index)
        {
            TrashContainer tc = _system != null ? _system.container : null;
            if (tc == null || tc.trashObjPool == null)
                return default;
            TrashObject[] pool = tc.trashObjPool;
            // Indexes outside the array, or at or past the cursor, return a default TrashObject,
            // which callers must treat as empty.
            if (index < 0 || index >= pool.Length)
                return default;
            if (index >= tc.trashCursor)
                return default;
            return pool[index];
        }

        public int AddToBag(int itemId, int count, int inc)
        {
            Player p = GameMain.mainPlayer;
            // A missing player throws rather than returning 0, so callers can tell it apart from a
            // bag that accepted nothing.
            if (p == null)
                throw new InvalidOperationException("player 为空");
            if (itemId <= 0 || count <= 0)
                return 0;
            if (itemId == 1099)
            {
                // 该物品固定返回请求量。
                p.TryAddItemToPackage(itemId, count, inc, true, 0, false);
                return count;
            }
            // Returns the count that the game reports as actually added, which can be less than
            // the count requested.
            return p.TryAddItemToPackage(itemId, count, inc, true, 0, false);
        }

        /// <summary>删除单条垃圾。</summary>
        public void Remove(int index)
        {
            if (_system == null)
                return;
            _system.RemoveTrash(index);
        }
    }
}
