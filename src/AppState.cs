/*
 * Holds the single shared state of a panel that lists storage boxes grouped by planet, filters
 * them into category tabs, and lets the player pick items from a box or the inventory and put them
 * into another container. TickRefresh is the periodic driver. It throttles to the configured rate,
 * then either runs a full Scan, which replaces Groups, or a value-only RefreshValues. Both end in
 * RebuildFiltered, which in turn runs RebuildCategories and then RebuildTabs. Picking up items
 * only records reservations on source grids, and nothing moves until DropInto calls
 * RemoteTransfer.TakeInto. Until then, EffectiveGridCount, AdjustedTotal and the slot counters
 * subtract the held amounts so the panel shows what would remain.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using RemoteStorage.Game;

namespace RemoteStorage
{
    /// <summary>
    /// Used through the single Instance, which PackageFreeSlots also reads statically.
    /// </summary>
    public sealed class AppState
    {
        /// <summary>
        /// The one shared state object; the constructor runs no scans, so OpenPanel or TickRefresh
        /// must populate Groups before the lists mean anything.
        /// </summary>
        public static readonly AppState Instance = new AppState();

        /// <summary>
        /// Sentinel SourceKey for holds taken from the player's inventory; such holds have a null
        /// SourceBox, so ValidateCarry never looks this key up.
        /// </summary>
        public const string PackageKey = "__package__";

        public bool Open;
        public bool Visible;
        public bool PositionInitialized;
        /// <summary>
        /// Drop tab ids sit above the category indices, which must index the four-entry Categories
        /// array, so both kinds of id can share the Tabs list without clashing.
        /// </summary>
        public const int TabDropsBuilding = 10;
        public const int TabDropsMaterial = 11;
        /// <summary>
        /// A position in Tabs, not a tab id; read through Tab, which clamps it.
        /// </summary>
        public int TabIndex;
        public bool ShowEmpty;
        public StorageInfo Selected;
        /// <summary>
        /// realtimeSinceStartup of the throttle clock; 0 means TickRefresh has not run yet and
        /// makes the next tick accept immediately.
        /// </summary>
        public double LastScan;
        /// <summary>
        /// Time of the last full Scan, compared against StructureInterval.
        /// </summary>
        public double LastStructureScan;
        /// <summary>
        /// Between dirty flags or planet changes, a full structure scan happens at most every 0.25
        /// s; other ticks only refresh box values.
        /// </summary>
        public const float StructureInterval = 0.25f;
        public Vector2 PlanetScroll;
        public Vector2 BoxScroll;
        public Vector2 BoxItemScroll;
        public Vector2 InventoryScroll;

        /// <summary>
        /// A negative X or Y means no saved position, which leaves PositionInitialized false in
        /// LoadFromConfig.
        /// </summary>
        public float X = -1f, Y = -1f, W = ModConfig.DefaultWindowW, H = ModConfig.DefaultWindowH;
        public float Scale = 1f;

        /// <summary>
        /// Replaced wholesale by each Scan, never edited in place.
        /// </summary>
        public List<PlanetGroup> Groups = new List<PlanetGroup>();
        /// <summary>
        /// Boxes that pass the planet, empty-box and search filters, in group order; rebuilt by
        /// RebuildFiltered.
        /// </summary>
        public readonly List<StorageInfo> Filtered = new List<StorageInfo>();
        /// <summary>
        /// One list per box category, indexed by StorageInfo.Category, each filled from Filtered
        /// and sorted by CompareByItemOrder.
        /// </summary>
        public readonly List<StorageInfo>[] Categories = new[]
        {
            new List<StorageInfo>(), new List<StorageInfo>(), new List<StorageInfo>(), new List<StorageInfo>()
        };
        /// <summary>子页签顺序：可见分类 + 建筑掉落 + 材料掉落。</summary>
        public readonly List<int> Tabs = new List<int>();
        public readonly DropState Drops = new DropState();
        /// <summary>
        /// -1 shows every planet; any other value keeps only the group with that PlanetId.
        /// </summary>
        public int PlanetFilter = -1;
        /// <summary>
        /// -1 means no item-category filter; the value is passed straight to ItemDb.Matches.
        /// </summary>
        public int CategoryFilter = -1;
        public string Search = "";

        /// <summary>
        /// Maps TabIndex to a tab id, clamping out-of-range indexes: with 5 tabs, TabIndex 7 yields
        /// Tabs[4] and -2 yields Tabs[0]. It returns 0 while Tabs is empty.
        /// </summary>
        public int Tab
        {
            get
            {
                if (Tabs.Count == 0)
                {
                    return 0;
                }
                int i = TabIndex < 0 ? 0 : (TabIndex >= Tabs.Count ? Tabs.Count - 1 : TabIndex);
                return Tabs[i];
            }
        }

        public bool IsDropTab
        {
            get { int t = Tab; return t == TabDropsBuilding || t == TabDropsMaterial; }
        }

        public bool IsBuildingDropTab { get { return Tab == TabDropsBuilding; } }

        /// <summary>
        /// -1 when there is no local planet or reading it throws.
        /// </summary>
        public int LocalPlanetId
        {
            get { try { var p = GameMain.localPlanet; return p != null ? p.id : -1; } catch { return -1; } }
        }

        /// <summary>为 true 时扫描/建筑掉落覆盖所有星球（planetId=0）。</summary>
        public bool ShowAllPlanets = true;

        /// <summary>储物扫描/建筑掉落用的星球范围：全局或仅当前星球。</summary>
        public int ScopePlanetId
        {
            // 0 asks the scanners for every planet; when local-only is chosen and no planet is
            // loaded, this yields -1.
            get { return ShowAllPlanets ? 0 : LocalPlanetId; }
        }
        public readonly CarryState Carry = new CarryState();
        public bool FilterDirty = true;
        /// <summary>
        /// Forces the next tick to run a full Scan; Scan clears it.
        /// </summary>
        public bool RefreshDirty = true;
        public bool SearchFocused;
        /// <summary>
        /// MatchedTypes, MatchedCount and NonEmptyBoxes are totals written by RebuildFiltered.
        /// </summary>
        public int MatchedTypes;
        public long MatchedCount;
        public int NonEmptyBoxes;
        /// <summary>
        /// Planet id seen at the last Scan; starting at int.MinValue guarantees it differs from any
        /// real id, including -1.
        /// </summary>
        private int _lastLocalPlanetId = int.MinValue;

        /// <summary>
        /// A hold counts only while it is active and still has items; DropInto can reduce Count to
        /// zero before the hold is cleared.
        /// </summary>
        public bool IsCarrying { get { return Carry.Active && Carry.Count > 0; } }

        /// <summary>
        /// Each missing config entry falls back to a default: empty boxes hidden, all planets
        /// shown, and no saved position. A non-positive saved width or height falls back to the
        /// default size. Any exception is logged and leaves the fields set before it in place.
        /// </summary>
        public void LoadFromConfig()
        {
            try
            {
                ShowEmpty = ModConfig.ShowEmptyBoxes != null && ModConfig.ShowEmptyBoxes.Value;
                ShowAllPlanets = ModConfig.ShowAllPlanets == null || ModConfig.ShowAllPlanets.Value;
                X = ModConfig.WindowX != null ? ModConfig.WindowX.Value : -1f;
                Y = ModConfig.WindowY != null ? ModConfig.WindowY.Value : -1f;
                float w = ModConfig.WindowW != null ? ModConfig.WindowW.Value : ModConfig.DefaultWindowW;
                float h = ModConfig.WindowH != null ? ModConfig.WindowH.Value : ModConfig.DefaultWindowH;
                W = w > 0 ? w : ModConfig.DefaultWindowW;
                H = h > 0 ? h : ModConfig.DefaultWindowH;
                // The position counts as restored only when both coordinates are non-negative, so
                // a half-saved position is treated as none.
                PositionInitialized = X >= 0f && Y >= 0f;
                Drops.LoadFromConfig();
            }
            catch (Exception e)
            {
                Log.Warn("读取配置失败: " + e.Message);
            }
        }

        /// <summary>
        /// Writes the window geometry, both toggles and the drop settings back to config. Entries
        /// that are null are skipped, and exceptions are swallowed so closing the panel never
        /// fails.
        /// </summary>
        public void SaveWindowPosition()
        {
            try
            {
                if (ModConfig.WindowX != null) ModConfig.WindowX.Value = X;
                if (ModConfig.WindowY != null) ModConfig.WindowY.Value = Y;
                if (ModConfig.WindowW != null) ModConfig.WindowW.Value = W;
                if (ModConfig.WindowH != null) ModConfig.WindowH.Value = H;
                if (ModConfig.ShowEmptyBoxes != null) ModConfig.ShowEmptyBoxes.Value = ShowEmpty;
                if (ModConfig.ShowAllPlanets != null) ModConfig.ShowAllPlanets.Value = ShowAllPlanets;
                Drops.SaveConfig();
            }
            catch
            {
            }
        }

        public void Toggle()
        {
            if (Open) Close();
            else OpenPanel();
        }

        /// <summary>
        /// Open is set before the try block, so the panel still opens if scanning throws. The order
        /// matters: Scan builds Categories and Drops.Scan fills the drop lists, and PickDefaultTab
        /// reads both. IndexOfTab then turns the chosen tab id into a position, using 0 if that tab
        /// is absent.
        /// </summary>
        public void OpenPanel()
        {
            Open = true;
            try
            {
                ModConfig.RefreshLocale();
                ItemDb.Clear();
                FilterDirty = true;
                RefreshDirty = true;
                Scan(true);
                Drops.Scan(ScopePlanetId);
                TabIndex = IndexOfTab(PickDefaultTab());
            }
            catch (Exception e)
            {
                Log.Error("打开面板失败: " + e);
            }
        }

        /// <summary>
        /// The hold is dropped silently. Since PickFrom only records reservations, cancelling moves
        /// no items back.
        /// </summary>
        public void Close()
        {
            Open = false;
            SearchFocused = false;
            CancelCarry(true);
            SaveWindowPosition();
        }

        /// <summary>
        /// Status text only goes to the log: errors as warnings, everything else as info. Empty
        /// text is ignored.
        /// </summary>
        public void SetStatus(string text, bool error)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            if (error)
            {
                Log.Warn(text);
                return;
            }
            Log.Info(text);
        }

        /// <summary>
        /// Runs once per frame while the panel is refreshing, but does real work only at the
        /// configured rate.
        /// </summary>
        public void TickRefresh()
        {
            double now = Time.realtimeSinceStartup;
            int hz = 60;
            try
            {
                if (ModConfig.RefreshHz != null)
                {
                    hz = ModConfig.RefreshHz.Value;
                }
            }
            catch
            {
            }
            // The rate is clamped to 1..240 Hz, so the interval lies between about 4.2 ms and 1 s.
            if (hz < 1) hz = 1;
            if (hz > 240) hz = 240;
            double interval = 1.0 / hz;

            // At 60 Hz the interval is about 16.7 ms, so a tick is accepted once 15 ms have
            // passed, which absorbs frame jitter. LastScan then advances by one interval to keep a
            // steady cadence. If it still lags now by more than an interval, for example after a
            // 100 ms stall, it snaps to now instead of firing repeatedly to catch up.
            if (LastScan > 0)
            {
                if (now - LastScan < interval * 0.9)
                {
                    return;
                }
                LastScan = LastScan + interval;
                if (now - LastScan > interval)
                {
                    LastScan = now;
                }
            }
            else
            {
                LastScan = now;
            }

            int local = LocalPlanetId;
            // Drop tabs do not show boxes, so the storage scan is skipped there; drop data is
            // rescanned on every accepted tick either way.
            if (!IsDropTab)
            {
                // A full rescan is needed when something marked the state dirty, the structure
                // interval has elapsed, or the player moved to another planet.
                bool needStructure = RefreshDirty
                    || (now - LastStructureScan) >= StructureInterval
                    || local != _lastLocalPlanetId;
                if (needStructure)
                {
                    Scan(false);
                }
                else
                {
                    RefreshValues();
                }
            }
            Drops.Scan(ScopePlanetId);
        }

        /// <summary>
        /// Refreshes each box in place, but only while the box still wraps a component with the
        /// same storage id and entity id and with grids present. A null box, a mismatch, or a
        /// throwing Refresh means the layout changed, and a full Scan replaces the whole pass.
        /// </summary>
        private void RefreshValues()
        {
            bool invalid = false;
            for (int g = 0; g < Groups.Count; g++)
            {
                PlanetGroup group = Groups[g];
                for (int i = 0; i < group.Storages.Count; i++)
                {
                    StorageInfo box = group.Storages[i];
                    if (box == null)
                    {
                        invalid = true;
                        continue;
                    }
                    StorageComponent st = box.Storage;
                    if (st == null || st.id != box.StorageId || st.grids == null || st.entityId != box.EntityId)
                    {
                        invalid = true;
                        continue;
                    }
                    try
                    {
                        box.Refresh();
                    }
                    catch
                    {
                        invalid = true;
                    }
                }
            }
            if (invalid)
            {
                Scan(false);
                return;
            }
            // Selected is cleared only if its key vanished from Groups.
            if (Selected != null && !ContainsKey(Selected.Key))
            {
                Selected = null;
            }
            RebuildFiltered();
        }

        /// <summary>
        /// Resets the planet filter, because the previously chosen planet may lie outside the new
        /// scope. It then rescans both boxes and drops at once and restarts the throttle clock from
        /// now.
        /// </summary>
        public void OnScopeChanged()
        {
            PlanetFilter = -1;
            BoxScroll = Vector2.zero;
            Drops.Scroll = Vector2.zero;
            Selected = null;
            RefreshDirty = true;
            Scan(false);
            Drops.Scan(ScopePlanetId);
            LastScan = Time.realtimeSinceStartup;
        }

        /// <summary>
        /// Gathers the current boxes by Key and hands them to StorageScanner.Scan with the current
        /// scope. Boxes with a null key are left out, and with duplicate keys the last box wins.
        /// After swapping in the new Groups it resets the timers and dirty flag, drops a planet
        /// filter or selection that no longer exists, revalidates the hold, rebuilds the filtered
        /// lists and reselects if needed. Any exception is logged and reported.
        /// </summary>
        public void Scan(bool manual)
        {
            try
            {
                Dictionary<string, StorageInfo> old = new Dictionary<string, StorageInfo>();
                for (int g = 0; g < Groups.Count; g++)
                {
                    PlanetGroup group = Groups[g];
                    for (int i = 0; i < group.Storages.Count; i++)
                    {
                        StorageInfo box = group.Storages[i];
                        if (box.Key != null)
                        {
                            old[box.Key] = box;
                        }
                    }
                }

                List<PlanetGroup> fresh = StorageScanner.Scan(old, ScopePlanetId);
                Groups = fresh;
                LastScan = Time.realtimeSinceStartup;
                LastStructureScan = LastScan;
                _lastLocalPlanetId = LocalPlanetId;
                RefreshDirty = false;

                // Clears a planet filter whose planet is no longer among the scanned groups.
                if (PlanetFilter >= 0 && !HasPlanet(PlanetFilter))
                {
                    PlanetFilter = -1;
                }
                // A null Selected passes a null key, which ContainsKey rejects, so it simply stays
                // null.
                if (!ContainsKey(Selected != null ? Selected.Key : null))
                {
                    Selected = null;
                }
                // Must run after Groups is replaced, so that FindByKey checks the hold against the
                // new boxes.
                ValidateCarry();
                RebuildFiltered();
                if (Selected == null)
                {
                    SelectFirstFiltered();
                }

                // Only manual scans report a status, so periodic ticks do not flood the log.
                if (manual)
                {
                    if (fresh.Count == 0)
                    {
                        SetStatus(Locale.T("没有找到任何储物箱：先在地面上放几个储物箱吧。", "No storage boxes found. Place some storage boxes first."), true);
                    }
                    else
                    {
                        SetStatus(string.Format(Locale.T("已刷新：{0} 个星球，{1} 个储物箱，{2} 个有物品。", "Refreshed: {0} planets, {1} boxes, {2} non-empty."), fresh.Count, CountBoxes(), NonEmptyBoxes), false);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("扫描储物箱失败: " + e);
                SetStatus("扫描失败: " + e.Message, true);
            }
        }

        /// <summary>
        /// A hold from a listed box stays valid only if the box now found under the same key wraps
        /// the very same StorageComponent object. Otherwise the hold is cleared and an error is
        /// logged. Inventory holds have no SourceBox and are dropped only when their source is
        /// null.
        /// </summary>
        private void ValidateCarry()
        {
            if (!Carry.Active)
            {
                return;
            }
            if (Carry.SourceBox != null)
            {
                StorageInfo expected = FindByKey(Carry.SourceKey);
                if (expected == null || expected.Storage == null || !object.ReferenceEquals(expected.Storage, Carry.Source))
                {
                    Carry.Clear();
                    SetStatus(Locale.T("手持物品所在的储物箱已不存在，手持状态已取消。", "The source box is gone; held item cancelled."), true);
                }
            }
            else if (Carry.Source == null)
            {
                Carry.Clear();
            }
        }

        /// <summary>
        /// Counts every scanned box, ignoring the planet and search filters.
        /// </summary>
        public int CountBoxes()
        {
            int n = 0;
            for (int g = 0; g < Groups.Count; g++)
            {
                n += Groups[g].Storages.Count;
            }
            return n;
        }

        public bool HasPlanet(int planetId)
        {
            for (int g = 0; g < Groups.Count; g++)
            {
                if (Groups[g].PlanetId == planetId)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Linear search over all groups; empty or null keys never match.
        /// </summary>
        public bool ContainsKey(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return false;
            }
            for (int g = 0; g < Groups.Count; g++)
            {
                PlanetGroup group = Groups[g];
                for (int i = 0; i < group.Storages.Count; i++)
                {
                    if (group.Storages[i].Key == key)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public StorageInfo FindByKey(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }
            for (int g = 0; g < Groups.Count; g++)
            {
                PlanetGroup group = Groups[g];
                for (int i = 0; i < group.Storages.Count; i++)
                {
                    if (group.Storages[i].Key == key)
                    {
                        return group.Storages[i];
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Boxes on other planets are skipped before anything is counted. NonEmptyBoxes counts the
        /// remaining boxes that hold items, whether or not they match the search. Hidden empty
        /// boxes get zeroed match fields and are left out. With no query and no category filter,
        /// every remaining box matches whole.
        /// </summary>
        public void RebuildFiltered()
        {
            Filtered.Clear();
            NonEmptyBoxes = 0;
            MatchedTypes = 0;
            long cnt = 0;

            string q = (Search ?? "").Trim();
            bool filtering = q.Length > 0 || CategoryFilter >= 0;
            int cat = CategoryFilter;

            for (int g = 0; g < Groups.Count; g++)
            {
                PlanetGroup group = Groups[g];
                if (PlanetFilter >= 0 && group.PlanetId != PlanetFilter)
                {
                    continue;
                }

                for (int i = 0; i < group.Storages.Count; i++)
                {
                    StorageInfo box = group.Storages[i];

                    if (box.TotalCount > 0)
                    {
                        NonEmptyBoxes++;
                    }
                    if (!ShowEmpty && box.TotalCount <= 0)
                    {
                        box.Matches = false;
                        box.MatchTypes = 0;
                        box.MatchCount = 0;
                        continue;
                    }

                    // Name matching applies only to a text search without a category filter. A box
                    // whose building, planet or star name contains the query is included with all
                    // its items.
                    bool nameMatches = q.Length > 0 && cat < 0
                        && MatchesBoxName(box, q);
                    if (!filtering || nameMatches)
                    {
                        box.Matches = true;
                        box.MatchTypes = box.Items.Count;
                        box.MatchCount = box.TotalCount;
                        Filtered.Add(box);
                        MatchedTypes += box.MatchTypes;
                        cnt += box.TotalCount;
                        continue;
                    }

                    // Otherwise each stack is tested on its own. For example, stacks of 50 iron
                    // and 30 copper with a query that matches only iron give MatchTypes 1 and
                    // MatchCount 50.
                    int types = 0;
                    long boxCount = 0;
                    for (int k = 0; k < box.Items.Count; k++)
                    {
                        ItemStack stack = box.Items[k];
                        if (!ItemDb.Matches(stack.ItemId, q, cat))
                        {
                            continue;
                        }
                        types++;
                        boxCount += stack.Count;
                    }
                    box.Matches = types > 0;
                    box.MatchTypes = types;
                    // The per-box count is clamped to int range, while the unclamped long still
                    // goes into MatchedCount.
                    box.MatchCount = (int)Math.Min(int.MaxValue, boxCount);
                    if (box.Matches)
                    {
                        Filtered.Add(box);
                        MatchedTypes += types;
                        cnt += boxCount;
                    }
                }
            }

            MatchedCount = cnt;
            // Every filter rebuild also rebuilds the category lists and the tab list.
            RebuildCategories();
            FilterDirty = false;
        }

        /// <summary>
        /// A box with an out-of-range category is filed under the mixed category. Each list is then
        /// sorted by SortOrder, then PlanetId, then EntityId, so the order stays stable across
        /// rebuilds.
        /// </summary>
        public void RebuildCategories()
        {
            for (int c = 0; c < Categories.Length; c++)
            {
                Categories[c].Clear();
            }
            for (int i = 0; i < Filtered.Count; i++)
            {
                StorageInfo box = Filtered[i];
                int c = box.Category;
                if (c < 0 || c >= Categories.Length)
                {
                    c = StorageInfo.CatMixed;
                }
                Categories[c].Add(box);
            }
            for (int c = 0; c < Categories.Length; c++)
            {
                Categories[c].Sort(CompareByItemOrder);
            }
            RebuildTabs();
        }

        /// <summary>
        /// Keeps the current tab by id rather than by position. The building, material and mixed
        /// tabs and both drop tabs are always present, while the empty tab appears only when some
        /// empty box passed the filters. If the empty tab vanishes, a drop tab at index 4 moves to
        /// index 3. If the vanished tab was the one selected, the index falls back to 0.
        /// </summary>
        private void RebuildTabs()
        {
            // Read before Tabs.Clear, because Tab needs the old list to resolve the id.
            int keep = Tab;
            Tabs.Clear();
            Tabs.Add(StorageInfo.CatBuilding);
            Tabs.Add(StorageInfo.CatMaterial);
            Tabs.Add(StorageInfo.CatMixed);
            if (Categories[StorageInfo.CatEmpty].Count > 0)
            {
                Tabs.Add(StorageInfo.CatEmpty);
            }
            Tabs.Add(TabDropsBuilding);
            Tabs.Add(TabDropsMaterial);
            int idx = Tabs.IndexOf(keep);
            TabIndex = idx >= 0 ? idx : 0;
        }

        private static int CompareByItemOrder(StorageInfo a, StorageInfo b)
        {
            int c = a.SortOrder.CompareTo(b.SortOrder);
            if (c != 0)
            {
                return c;
            }
            c = a.PlanetId.CompareTo(b.PlanetId);
            if (c != 0)
            {
                return c;
            }
            return a.EntityId.CompareTo(b.EntityId);
        }

        public int TabCount { get { return Tabs.Count; } }

        /// <summary>
        /// Unknown tab ids map to the first position.
        /// </summary>
        public int IndexOfTab(int tab)
        {
            int i = Tabs.IndexOf(tab);
            return i < 0 ? 0 : i;
        }

        /// <summary>
        /// Ignores out-of-range indexes and reselecting the current tab. Otherwise it resets both
        /// scroll positions and forces a structure rescan on the next tick.
        /// </summary>
        public void SelectTab(int index)
        {
            if (index < 0 || index >= Tabs.Count)
            {
                return;
            }
            if (TabIndex == index)
            {
                return;
            }
            TabIndex = index;
            BoxScroll = Vector2.zero;
            Drops.Scroll = Vector2.zero;
            RefreshDirty = true;
        }

        /// <summary>默认打开有物品的分类页；储物为空则落到首个有掉落的页。</summary>
        public int PickDefaultTab()
        {
            // Picks the category from building to mixed with the most listed boxes, and the strict
            // comparison gives ties to the lower id. Failing that it falls back to the empty tab,
            // then the building drops, then the material drops, and finally id 0.
            int best = 0;
            int bestCount = 0;
            for (int c = StorageInfo.CatBuilding; c <= StorageInfo.CatMixed; c++)
            {
                int n = Categories[c].Count;
                if (n > bestCount)
                {
                    bestCount = n;
                    best = c;
                }
            }
            if (bestCount > 0)
            {
                return best;
            }
            if (Categories[StorageInfo.CatEmpty].Count > 0)
            {
                return StorageInfo.CatEmpty;
            }
            if (Drops.Building.Count > 0)
            {
                return TabDropsBuilding;
            }
            if (Drops.Material.Count > 0)
            {
                return TabDropsMaterial;
            }
            return 0;
        }

        /// <summary>
        /// Rebuilds at once instead of waiting for the next tick, so typing updates the list in the
        /// same frame.
        /// </summary>
        public void OnFilterChanged()
        {
            FilterDirty = true;
            RebuildFiltered();
        }

        /// <summary>按箱名/星球名/恒星名匹配。</summary>
        private static bool MatchesBoxName(StorageInfo box, string q)
        {
            if (box == null)
            {
                return false;
            }
            if (!string.IsNullOrEmpty(box.BuildingName) && box.BuildingName.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
            if (!string.IsNullOrEmpty(box.PlanetName) && box.PlanetName.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
            if (!string.IsNullOrEmpty(box.StarName) && box.StarName.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// A selection that was filtered out by the search but still lies on the chosen planet is
        /// kept; only a missing selection or one on another planet is replaced.
        /// </summary>
        public void OnPlanetChanged()
        {
            FilterDirty = true;
            RebuildFiltered();
            if (Selected == null || (PlanetFilter >= 0 && Selected.PlanetId != PlanetFilter))
            {
                SelectFirstFiltered();
            }
        }

        /// <summary>
        /// Selects the first filtered box, or none, and resets the item scroll for the new
        /// selection.
        /// </summary>
        public void SelectFirstFiltered()
        {
            Selected = Filtered.Count > 0 ? Filtered[0] : null;
            BoxItemScroll = Vector2.zero;
        }

        /// <summary>
        /// Compares by reference with the game's current local planet; any exception counts as not
        /// local.
        /// </summary>
        public bool IsLocalPlanet(PlanetGroup g)
        {
            try
            {
                return g != null && GameMain.localPlanet != null && object.ReferenceEquals(g.Planet, GameMain.localPlanet);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>某格扣除手持预留后的数量。</summary>
        public int EffectiveGridCount(StorageComponent storage, int gridIndex)
        {
            if (storage == null || storage.grids == null)
            {
                return 0;
            }
            if (gridIndex < 0 || gridIndex >= storage.grids.Length)
            {
                return 0;
            }
            int c = storage.grids[gridIndex].count;
            if (Carry.Active && object.ReferenceEquals(Carry.Source, storage))
            {
                c -= Carry.ReservedAt(gridIndex);
            }
            return Math.Max(0, c);
        }

        /// <summary>
        /// Returns the held count only when the hold came from this exact box object; inventory
        /// holds and holds from other boxes give 0.
        /// </summary>
        public int CarriedFrom(StorageInfo box)
        {
            if (box == null || !Carry.Active || !object.ReferenceEquals(Carry.SourceBox, box))
            {
                return 0;
            }
            return Carry.Count;
        }

        /// <summary>列表/搜索总和需扣手持：Total 与 Items 当时都算进去了。</summary>
        public int AdjustedTotal(StorageInfo box)
        {
            if (box == null)
            {
                return 0;
            }
            return Math.Max(0, box.TotalCount - CarriedFrom(box));
        }

        /// <summary>
        /// Only one hold can exist at a time. Grids past the smaller of size and grids.Length are
        /// ignored, and an empty slot cannot be picked. Nothing leaves the storage here: the hold
        /// records the item, source and per-grid reservations that DropInto later moves.
        /// </summary>
        public bool PickFrom(StorageComponent storage, string key, StorageInfo box,
            int gridIndex, bool half, bool allSame)
        {
            if (IsCarrying || storage == null || storage.grids == null)
            {
                return false;
            }
            int cap = Math.Min(storage.size, storage.grids.Length);
            if (gridIndex < 0 || gridIndex >= cap)
            {
                return false;
            }
            StorageComponent.GRID grid = storage.grids[gridIndex];
            if (grid.itemId <= 0 || grid.count <= 0)
            {
                return false;
            }

            Carry.Clear();
            Carry.Active = true;
            Carry.ItemId = grid.itemId;
            Carry.Source = storage;
            Carry.SourceKey = key;
            Carry.SourceBox = box;

            // allSame reserves every grid holding the same item in full; grids of 100, 100 and 37
            // give a hold of 237.
            if (allSame)
            {
                for (int i = 0; i < cap; i++)
                {
                    StorageComponent.GRID g = storage.grids[i];
                    if (g.itemId == grid.itemId && g.count > 0)
                    {
                        Carry.Reservations.Add(new CarryReservation { GridIndex = i, Count = g.count });
                        Carry.Count += g.count;
                    }
                }
            }
            else
            {
                // half takes the rounded-up half, at least 1: 7 gives 4 and 1 gives 1. Without
                // half the whole grid is taken.
                int n = half ? Math.Max(1, (grid.count + 1) / 2) : grid.count;
                Carry.Reservations.Add(new CarryReservation { GridIndex = gridIndex, Count = n });
                Carry.Count = n;
            }

            if (Carry.Count <= 0)
            {
                Carry.Clear();
                return false;
            }

            // The "×" count shown in the message is formatted by Locale.Exact.
            SetStatus(Locale.T("拿起了 ", "Holding ") + ItemDb.Name(Carry.ItemId) + " ×" + Locale.Exact(Carry.Count)
                + Locale.T("：点击储物箱或背包放入，右键取消", " - click a box or your inventory to put it down; RMB cancels"), false);
            return true;
        }

        /// <summary>从面板列表里某个储物箱条目拿起物品。</summary>
        public bool PickFromBox(StorageInfo box, int gridIndex, bool half, bool allSame)
        {
            if (box == null || box.Storage == null || box.Storage.id != box.StorageId)
            {
                return false;
            }
            return PickFrom(box.Storage, box.Key, box, gridIndex, half, allSame);
        }

        /// <summary>
        /// Inventory holds use PackageKey and a null box, so ValidateCarry and CarriedFrom treat
        /// them apart from box holds.
        /// </summary>
        public bool PickFromInventory(int gridIndex, bool half, bool allSame)
        {
            Player player = GameMain.mainPlayer;
            if (player == null || player.package == null)
            {
                return false;
            }
            return PickFrom(player.package, PackageKey, null, gridIndex, half, allSame);
        }

        /// <summary>
        /// Dropping back onto the source just cancels the hold, since nothing has moved yet.
        /// Otherwise RemoteTransfer.TakeInto moves up to the held count from source to target,
        /// limited by the item's stack size, and only result.Taken and result.Status are used
        /// afterwards.
        /// </summary>
        public void DropInto(StorageComponent target, StorageInfo targetBox)
        {
            if (!IsCarrying)
            {
                return;
            }
            if (target == null || Carry.Source == null)
            {
                CancelCarry(true);
                SetStatus(Locale.T("目标不存在，手持已取消。", "Target is gone; hold cancelled."), true);
                return;
            }
            if (object.ReferenceEquals(target, Carry.Source))
            {
                CancelCarry(true);
                SetStatus(Locale.T("已放回原处。", "Put back where it was."), false);
                return;
            }

            int stackSize = ItemDb.StackSize(Carry.ItemId);
            TakeResult result = RemoteTransfer.TakeInto(Carry.Source, target, Carry.ItemId, Carry.Count, stackSize);

            // The two boxes involved are refreshed at once so the list totals reflect the move
            // before the next tick.
            if (result.Taken > 0)
            {
                Carry.Count -= result.Taken;
                if (targetBox != null)
                {
                    try { targetBox.Refresh(); } catch { }
                }
                if (Carry.SourceBox != null)
                {
                    try { Carry.SourceBox.Refresh(); } catch { }
                }

                if (Carry.Count <= 0)
                {
                    // The name is read before CancelCarry clears the hold.
                    string name = ItemDb.Name(Carry.ItemId);
                    CancelCarry(true);
                    SetStatus(Locale.T("放入 ", "Stored ") + name + " ×" + Locale.Exact(result.Taken), false);
                }
                else
                {
                    // After a partial move the source grids have changed, so the reservations are
                    // recomputed from the remaining items.
                    RebuildReservations();
                    SetStatus(Locale.T("目标空间不足：已放入 ", "Target is full; stored ") + Locale.Exact(result.Taken)
                        + Locale.T("，手中还剩 ", " - still holding ") + Locale.Exact(Carry.Count), true);
                }
                return;
            }

            // When nothing was moved the hold stays active, so the player can try another target.
            if (result.Status == TakeStatus.PackageFull)
            {
                SetStatus(Locale.T("目标已满，放不进去。", "Target is full."), true);
            }
            else
            {
                SetStatus(Locale.T("放不进去。", "Cannot store here."), true);
            }
        }

        /// <summary>向面板列表里的储物箱条目放入。</summary>
        public void DropIntoBox(StorageInfo box)
        {
            if (!IsCarrying || box == null)
            {
                return;
            }
            if (box.Storage == null || box.Storage.id != box.StorageId)
            {
                Scan(true);
                SetStatus(Locale.T("这个储物箱已经不存在了，已重新扫描。", "That box no longer exists; rescanning."), true);
                return;
            }
            DropInto(box.Storage, box);
        }

        /// <summary>
        /// The inventory has no list entry, so no target box is refreshed after the move.
        /// </summary>
        public void DropIntoInventory()
        {
            if (!IsCarrying)
            {
                return;
            }
            Player player = GameMain.mainPlayer;
            if (player == null || player.package == null)
            {
                return;
            }
            DropInto(player.package, null);
        }

        /// <summary>
        /// silent suppresses the status message; clearing happens only when a hold is active.
        /// </summary>
        public void CancelCarry(bool silent)
        {
            if (!Carry.Active)
            {
                return;
            }
            Carry.Clear();
            if (!silent)
            {
                SetStatus(Locale.T("已取消手持。", "Hold cancelled."), false);
            }
        }

        /// <summary>
        /// Reserves greedily from the lowest grid index up to the held count. If the source now
        /// holds less of the item than that, for example 20 against a hold of 30, the hold shrinks
        /// to 20. If none is left, or the source is gone, the hold is cleared.
        /// </summary>
        private void RebuildReservations()
        {
            Carry.Reservations.Clear();
            if (!Carry.Active || Carry.Source == null || Carry.Source.grids == null)
            {
                Carry.Clear();
                return;
            }
            int left = Carry.Count;
            int cap = Math.Min(Carry.Source.size, Carry.Source.grids.Length);
            for (int i = 0; i < cap && left > 0; i++)
            {
                StorageComponent.GRID g = Carry.Source.grids[i];
                if (g.itemId != Carry.ItemId || g.count <= 0)
                {
                    continue;
                }
                int n = Math.Min(g.count, left);
                Carry.Reservations.Add(new CarryReservation { GridIndex = i, Count = n });
                left -= n;
            }
            if (left > 0)
            {
                Carry.Count -= left;
                if (Carry.Count <= 0)
                {
                    Carry.Clear();
                }
            }
        }

        /// <summary>
        /// A slot counts as used only if it has an item and something is left after reservations,
        /// so a fully reserved slot looks free.
        /// </summary>
        public int EffectiveUsedSlots(StorageInfo box)
        {
            if (box == null || box.Storage == null || box.Storage.grids == null)
            {
                return 0;
            }
            int cap = Math.Min(box.Storage.size, box.Storage.grids.Length);
            int n = 0;
            for (int i = 0; i < cap; i++)
            {
                if (box.Storage.grids[i].itemId <= 0)
                {
                    continue;
                }
                if (EffectiveGridCount(box.Storage, i) <= 0)
                {
                    continue;
                }
                n++;
            }
            return n;
        }

        /// <summary>
        /// Counts slots with itemId 0, plus slots an inventory hold has reserved completely, since
        /// they will empty once the hold is dropped elsewhere. Any exception gives 0.
        /// </summary>
        public static int PackageFreeSlots()
        {
            try
            {
                Player player = GameMain.mainPlayer;
                if (player == null || player.package == null || player.package.grids == null)
                {
                    return 0;
                }
                int cap = Math.Min(player.package.size, player.package.grids.Length);
                AppState app = Instance;
                int n = 0;
                for (int i = 0; i < cap; i++)
                {
                    if (player.package.grids[i].itemId == 0)
                    {
                        n++;
                        continue;
                    }
                    if (app.Carry.Active && object.ReferenceEquals(app.Carry.Source, player.package)
                        && app.EffectiveGridCount(player.package, i) <= 0)
                    {
                        n++;
                    }
                }
                return n;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Reports the package's declared size rather than grids.Length, and 0 when there is no
        /// player or package.
        /// </summary>
        public static int PackageSlotCount()
        {
            try
            {
                Player player = GameMain.mainPlayer;
                if (player == null || player.package == null)
                {
                    return 0;
                }
                return player.package.size;
            }
            catch
            {
                return 0;
            }
        }
    }
}
