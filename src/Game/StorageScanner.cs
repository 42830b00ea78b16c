/*
 * Walks the factories of every loaded planet, checks each storage slot against its entity, and
 * builds per-planet groups of StorageInfo snapshots for the UI. Snapshots from the previous scan
 * are looked up by their "planetId:storageId" key and updated in place, so callers keep the same
 * objects across scans. Boxes that fail the checks, or whose Refresh throws, are left out. Groups
 * list the local planet first, then the rest by star index and orbit, and boxes within a group are
 * in entity id order.
 */
using System;
using System.Collections.Generic;

namespace RemoteStorage.Game
{
    /// <summary>一个星球下的所有储物箱</summary>
    public sealed class PlanetGroup
    {
        public PlanetData Planet;
        public StarData Star;
        public int TotalItems;
        public readonly List<StorageInfo> Storages = new List<StorageInfo>();

        public int PlanetId
        {
            // Returns -1 when no planet is set. It is also the last tiebreak in CompareGroups.
            get { return Planet != null ? Planet.id : -1; }
        }

        public string Name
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
    }

    /// <summary>
    /// 扫描所有已加载星球的 FactoryStorage。
    ///
    /// 直接遍历 FactoryStorage.storagePool（StorageComponent[]），并校验 id / entityId 有效。
    /// </summary>
    public static class StorageScanner
    {
        public static List<PlanetGroup> Scan(Dictionary<string, StorageInfo> previous)
        {
            // A filter of 0 means every planet.
            return Scan(previous, 0);
        }

        /// <summary>扫描所有已加载星球的储物箱。<paramref name="planetFilter"/> 大于 0 时只遍历该星球，小于 0 时不扫描。</summary>
        public static List<PlanetGroup> Scan(Dictionary<string, StorageInfo> previous, int planetFilter)
        {
            List<PlanetGroup> result = new List<PlanetGroup>();
            Dictionary<int, PlanetGroup> byPlanet = new Dictionary<int, PlanetGroup>();

            GameData data = GameMain.data;
            if (data == null || data.factories == null)
                return result;
            // A negative filter returns an empty list without reading any factory.
            if (planetFilter < 0)
                return result;

            // Bounded by both the reported factory count and the real array length.
            int n = Math.Min(data.factoryCount, data.factories.Length);
            for (int fi = 0; fi < n; fi++)
            {
                PlanetFactory factory = null;
                try
                {
                    // Each read of game data is wrapped, so one broken factory or slot is skipped
                    // instead of ending the whole scan.
                    factory = data.factories[fi];
                }
                catch
                {
                    continue;
                }
                if (factory == null)
                    continue;

                PlanetData planet = null;
                try
                {
                    planet = factory.planet;
                }
                catch
                {
                }
                if (planet == null)
                    continue;
                if (planetFilter > 0 && planet.id != planetFilter)
                    continue;

                FactoryStorage fs = null;
                try
                {
                    fs = factory.factoryStorage;
                }
                catch
                {
                }
                if (fs == null || fs.storagePool == null)
                    continue;

                // storageCursor 是已分配的游标；从 1 开始，跳过 0 号空位。
                int cursor = Math.Min(fs.storageCursor, fs.storagePool.Length);
                for (int si = 1; si < cursor; si++)
                {
                    StorageComponent sc = null;
                    try
                    {
                        sc = fs.storagePool[si];
                    }
                    catch
                    {
                        continue;
                    }
                    if (sc == null)
                        continue;
                    // A slot whose component id differs from its index is treated as not holding a
                    // live box and is skipped.
                    if (sc.id != si)
                        continue;

                    int entityId = sc.entityId;
                    if (entityId <= 0 || factory.entityPool == null)
                        continue;
                    // The box's entity must lie below both the entity cursor and the array length,
                    // and that pool entry must carry the same id.
                    if (entityId >= factory.entityCursor || entityId >= factory.entityPool.Length)
                        continue;

                    EntityData ed = factory.entityPool[entityId];
                    if (ed.id != entityId)
                        continue;

                    // Storage 5 on planet 103 gives the key "103:5", the same key callers pass
                    // back in previous on the next scan.
                    string key = planet.id + ":" + si;
                    StorageInfo info;
                    // A null entry in previous is replaced with a new snapshot.
                    if (previous == null || !previous.TryGetValue(key, out info) || info == null)
                    {
                        info = new StorageInfo();
                        info.Key = key;
                    }
                    info.Key = key;

                    info.PlanetId = planet.id;
                    info.StorageId = si;
                    info.EntityId = entityId;
                    info.ProtoId = ed.protoId;
                    info.Planet = planet;
                    info.Star = planet.star;
                    info.Storage = sc;
                    // The building name comes from the entity's prototype id looked up as an item.
                    // A protoId of 0 falls back to a localized word.
                    info.BuildingName = ed.protoId > 0 ? ItemDb.Name(ed.protoId) : Locale.T("储物箱", "Storage");

                    try
                    {
                        info.Refresh();
                    }
                    catch (Exception e)
                    {
                        Log.Warn("读取储物箱 #" + si + " 失败: " + e.Message);
                        // A box whose Refresh throws is skipped and added to no group.
                        continue;
                    }

                    PlanetGroup group;
                    // A group is created on the first valid box, so planets without boxes produce
                    // no group. Until sorted, result keeps the order in which groups were created.
                    if (!byPlanet.TryGetValue(planet.id, out group))
                    {
                        group = new PlanetGroup();
                        group.Planet = planet;
                        group.Star = planet.star;
                        byPlanet[planet.id] = group;
                        result.Add(group);
                    }
                    group.Storages.Add(info);
                    // TotalItems sums item counts across the planet's boxes, not the number of
                    // boxes.
                    group.TotalItems += info.TotalCount;
                }
            }

            // Groups are sorted first, then the boxes inside each group.
            result.Sort(CompareGroups);
            for (int i = 0; i < result.Count; i++)
                result[i].Storages.Sort(CompareStorages);
            return result;
        }

        private static int CompareGroups(PlanetGroup a, PlanetGroup b)
        {
            PlanetData localPlanet = null;
            try
            {
                // localPlanet is read again for each comparison. If it is null or throws, no group
                // is treated as local.
                localPlanet = GameMain.localPlanet;
            }
            catch
            {
            }

            bool aLocal = localPlanet != null && ReferenceEquals(a.Planet, localPlanet);
            bool bLocal = localPlanet != null && ReferenceEquals(b.Planet, localPlanet);
            if (aLocal != bLocal)
                return aLocal ? -1 : 1;
            // A missing star or planet compares as index 0.
            int ai = a.Star != null ? a.Star.index : 0;
            int bi = b.Star != null ? b.Star.index : 0;
            if (ai != bi)
                return ai.CompareTo(bi);
            int ao = a.Planet != null ? a.Planet.orbitIndex : 0;
            int bo = b.Planet != null ? b.Planet.orbitIndex : 0;
            if (ao != bo)
                return ao.CompareTo(bo);
            return a.PlanetId.CompareTo(b.PlanetId);
        }

        private static int CompareStorages(StorageInfo a, StorageInfo b)
        {
            // Entity id is the only key, so box order does not depend on contents or category.
            return a.EntityId.CompareTo(b.EntityId);
        }
    }
}
