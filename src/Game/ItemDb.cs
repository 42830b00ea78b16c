/*
 * Resolves item ids to prototype data from the game's LDB tables and memoizes prototypes, icons,
 * category numbers and type text per id in static dictionaries. Get is the only code here that
 * touches the prototype table, and every other lookup goes through it. A lookup that fails is
 * cached by Get as null, and every caller then sees that item as missing until Clear empties all
 * four caches. Stack size, grid order and the building test are recomputed on each call, but they
 * read the cached prototype.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RemoteStorage.Game
{
    /// <summary>
    /// 物品原型查询：名称、图标、可堆叠数。全部按 id 缓存，避免每帧 LDB 查表。
    /// 游戏语言切换时需调用 Clear()（名称/类型文字会变，缓存会变 stale）。
    /// </summary>
    public static class ItemDb
    {
        /// <summary>
        /// Holds null for ids whose lookup threw or found nothing, so those ids are not queried
        /// again until Clear.
        /// </summary>
        private static readonly Dictionary<int, ItemProto> _protos = new Dictionary<int, ItemProto>();
        private static readonly Dictionary<int, Sprite> _icons = new Dictionary<int, Sprite>();
        // 分类只依赖 itemId，单独缓存避免搜索/列表每帧查表
        private static readonly Dictionary<int, int> _categories = new Dictionary<int, int>();
        private static readonly Dictionary<int, string> _typeText = new Dictionary<int, string>();

        public static void Clear()
        {
            _protos.Clear();
            _icons.Clear();
            _categories.Clear();
            _typeText.Clear();
        }

        public static ItemProto Get(int itemId)
        {
            // Zero and negative ids are rejected before the cache is checked, so they are never
            // stored.
            if (itemId <= 0)
                return null;
            ItemProto proto;
            if (_protos.TryGetValue(itemId, out proto))
                return proto;
            proto = null;
            // A throwing Select is logged and treated like a missing item. The null is still
            // cached below, so the warning appears once per id.
            try
            {
                if (LDB.items != null)
                    proto = LDB.items.Select(itemId);
            }
            catch (Exception e)
            {
                Log.Warn("读取物品原型失败 #" + itemId + ": " + e.Message);
            }
            _protos[itemId] = proto;
            return proto;
        }

        public static Sprite Icon(int itemId)
        {
            if (itemId <= 0)
                return null;
            Sprite icon;
            if (_icons.TryGetValue(itemId, out icon))
                return icon;
            icon = null;
            try
            {
                // Goes through Get's cache. An id with no prototype caches a null icon just as it
                // would a real one.
                ItemProto proto = Get(itemId);
                if (proto != null)
                    icon = proto.iconSprite;
            }
            catch (Exception e)
            {
                Log.Warn("读取物品图标失败 #" + itemId + ": " + e.Message);
            }
            _icons[itemId] = icon;
            return icon;
        }

        /// <summary>物品名。未知物品返回 "#id"，不返回 null，UI 拼接时不用判空。</summary>
        public static string Name(int itemId)
        {
            ItemProto proto = Get(itemId);
            if (proto == null)
                return "#" + itemId;
            // A prototype that exists but has an empty name falls back the same way, so id 1234
            // gives "#1234".
            if (string.IsNullOrEmpty(proto.name))
                return "#" + itemId;
            return proto.name;
        }

        /// <summary>可堆叠数。取 ItemProto.StackSize，取不到再查 StorageComponent.itemStackCount，仍没有按 1。</summary>
        public static int StackSize(int itemId)
        {
            // The result is not cached, so each call repeats these checks. Get itself is cached,
            // so this stays cheap.
            ItemProto proto = Get(itemId);
            if (proto != null && proto.StackSize > 0)
                return proto.StackSize;
            try
            {
                // The bounds check keeps out-of-range ids from indexing the static table. Any
                // exception there also falls through to 1.
                if (itemId > 0 && itemId < StorageComponent.itemStackCount.Length
                               && StorageComponent.itemStackCount[itemId] > 0)
                    return StorageComponent.itemStackCount[itemId];
            }
            catch
            {
            }
            return 1;
        }

        /// <summary>
        /// 物品分类 = ItemProto.Type；取不到原型时为 0。
        /// </summary>
        public static int Category(int itemId)
        {
            int cat;
            // Ids without a prototype, including zero and negative ones, are cached as category 0.
            if (_categories.TryGetValue(itemId, out cat))
                return cat;
            ItemProto proto = Get(itemId);
            cat = proto != null ? (int)proto.Type : 0;
            _categories[itemId] = cat;
            return cat;
        }

        /// <summary>物品类型文字。游戏没给时用 Locale.CategoryName(Category) 代替。</summary>
        public static string TypeText(int itemId)
        {
            string cached;
            if (_typeText.TryGetValue(itemId, out cached))
                return cached;
            ItemProto proto = Get(itemId);
            string s = null;
            if (proto != null)
            {
                // typeString is read inside a try so that a throwing getter falls through to the
                // category name.
                try { s = proto.typeString; } catch { s = null; }
            }
            if (string.IsNullOrEmpty(s))
                s = Locale.CategoryName(Category(itemId));
            _typeText[itemId] = s;
            return s;
        }

        /// <summary>
        /// 游戏物品栏排序键 = ItemProto.GridIndex。
        /// 没取到（id 无对应原型或 GridIndex 不大于 0）返回 int.MaxValue，排到最后。
        /// </summary>
        public static int GridOrder(int itemId)
        {
            ItemProto proto = Get(itemId);
            if (proto == null)
                return int.MaxValue;
            try
            {
                // A GridIndex of zero or less counts as unset, so such items sort after all
                // indexed ones.
                return proto.GridIndex > 0 ? proto.GridIndex : int.MaxValue;
            }
            catch
            {
                return int.MaxValue;
            }
        }

        /// <summary>
        /// 是否算建筑：GridIndex 千位为 2 时是，为 1 时不是，其余按 ItemProto.CanBuild。
        /// </summary>
        public static bool IsBuilding(int itemId)
        {
            ItemProto proto = Get(itemId);
            if (proto == null)
                return false;
            try
            {
                // Integer division takes the thousands group. GridIndex 2105 gives 2 (building)
                // and 1203 gives 1 (not a building). 0 or anything from 3000 up is decided by
                // CanBuild.
                int group = proto.GridIndex / 1000;
                if (group == 2)
                    return true;
                if (group == 1)
                    return false;
                return proto.CanBuild;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 搜索过滤。query 非空时，名称子串不区分大小写 / id 字符串 / 类型文字任一命中。
        /// category=-1 不限，其余=原版 ItemProto.Type。
        /// </summary>
        public static bool Matches(int itemId, string query, int category)
        {
            int cat = Category(itemId);
            // A negative category disables the filter. With category 0, items that have no
            // prototype also pass, because Category reports them as 0.
            if (category >= 0 && cat != category)
                return false;
            // An empty query accepts every item that passed the category check.
            if (string.IsNullOrEmpty(query))
                return true;
            string name = null;
            ItemProto proto = Get(itemId);
            if (proto != null)
                name = proto.name;
            if (!string.IsNullOrEmpty(name) && name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            // id 字符串：前缀/子串都算；"3002"搜"3"也能命中。
            if (itemId.ToString().StartsWith(query, StringComparison.Ordinal))
                return true;
            if (itemId.ToString().IndexOf(query, StringComparison.Ordinal) >= 0)
                return true;
            // Type text is checked last because TypeText may have to build and cache its fallback
            // text first.
            string type = TypeText(itemId);
            if (!string.IsNullOrEmpty(type) && type.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            return false;
        }
    }
}
