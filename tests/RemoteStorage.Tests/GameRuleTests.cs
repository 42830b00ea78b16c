/*
 * Checks the plug-in's game rules on worlds built from host statements. It covers how a box's
 * contents are merged, ranked and categorised, and how boxes are found, ordered and checked across
 * planets. It also covers how much room a bag has, how a transfer splits items and their inc, and
 * how item lookups fall back when prototype data is missing. The last cases cover how ground drops
 * are counted and picked up, and how opening a box past the storage cursor is refused. Grids
 * builds a StorageComponent straight from a short text spec, so capacity and transfer cases need
 * no world. Tests that change shared statics reset the stack table, the language setting or ItemDb
 * in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RemoteStorage.Game;
using Xunit;

namespace RemoteStorage.Tests
{
    public class GameRuleTests : PluginTest
    {
        /// <summary>
        /// Expected sort or grid order where there is none: an empty box, or an item with no usable
        /// grid index.
        /// </summary>
        private const int Max = int.MaxValue;

        // Each grid is "ITEM,COUNT[,FILTER,STACK]"; "0" is an empty grid.
        private static StorageComponent Grids(string spec)
        {
            string[] t = spec.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var sc = new StorageComponent(t.Length);
            for (int i = 0; i < t.Length; i++)
            {
                // Padding with ",0,0,0" fills the missing fields with zero: "1001,30" becomes
                // 1001,30,0,0,0, where the fifth value is ignored, and "0" becomes an empty grid
                // with no filter and stack 0.
                int[] v = (t[i] + ",0,0,0").Split(',').Select(int.Parse).ToArray();
                sc.grids[i] = new StorageComponent.GRID { itemId = v[0], count = v[1], filter = v[2], stackSize = v[3] };
            }
            return sc;
        }

        private static string Stacks(IEnumerable<ItemStack> s) => string.Join(" ", s.Select(x => x.ItemId + ":" + x.Count));

        /// <summary>
        /// Clears ItemDb after the world's statements have run, so item lookups in the test start
        /// from this world's prototypes.
        /// </summary>
        private void LoadWorld(string world = World)
        {
            Run(world);
            ItemDb.Clear();
        }

        /// <summary>
        /// Factory 0 is planet 101: its boxes scan as keys "101:n".
        /// </summary>
        private static FactoryStorage Earth => GameMain.data.factories[0].factoryStorage;

        [Theory]
        [InlineData("2001,120", StorageInfo.CatBuilding, 2101)]
        [InlineData("1001,400 1001,100", StorageInfo.CatMaterial, 1101)]
        [InlineData("1001,50 2001,80 1002,7", StorageInfo.CatMixed, 2101)]
        [InlineData("0 0", StorageInfo.CatEmpty, Max)]
        public void Refresh_SetsCategoryAndSortOrder(string grids, int category, int sortOrder)
        {
            LoadWorld();
            var info = new StorageInfo { Storage = Grids(grids) };
            info.Refresh();
            Assert.Equal(category, info.Category);
            Assert.Equal(sortOrder, info.SortOrder);
            // ShowCount is expected exactly when the category constant is at most CatMaterial.
            Assert.Equal(category <= StorageInfo.CatMaterial, info.ShowCount);
        }

        [Fact]
        public void Refresh_MergesGridsOfOneItemAndKeepsFourLargestDescending()
        {
            LoadWorld();
            var info = new StorageInfo { Storage = Grids("1002,9 1101,5 1001,4 2303,1 2001,7 1001,5") };
            info.Refresh();
            Assert.Equal("1001:9 1002:9 1101:5 2001:7 2303:1", Stacks(info.Items));
            Assert.Equal("1001:9 1002:9 2001:7 1101:5", Stacks(info.TopItems));
            // Six non-empty grids hold 9+5+4+1+7+5 = 31 items of five ids, and 1001's grids (4 and
            // 5) merge into 9. TopItems keeps the four largest and drops 2303:1, with the 9s tied
            // as 1001 before 1002.
            Assert.Equal((6, 31, 5), (info.UsedSlots, info.TotalCount, info.DistinctCount));

            // The same info refreshed on new grids replaces its earlier results: the empty grid is
            // skipped, 3+2 merge into 2303:5, and the category follows the new contents.
            info.Storage = Grids("2303,3 0 2303,2");
            info.Refresh();
            Assert.Equal("2303:5", Stacks(info.Items));
            Assert.Equal("2303:5", Stacks(info.TopItems));
            Assert.Equal(StorageInfo.CatBuilding, info.Category);
        }

        [Theory]
        [InlineData(0, 0, "103:3 103:2 103:1 | 102:1 | 201:1")]
        [InlineData(201, 0, "201:1 | 103:3 103:2 103:1 | 102:1")]
        [InlineData(0, 102, "102:1")]
        [InlineData(0, -1, "")]
        public void Scan_OrdersLocalFirstThenStarAndOrbit_BoxesByEntity_AndFilters(int local, int filter, string expected)
        {
            LoadWorld(@"
item 1001 Resource 1101 100 Iron ore
star 0 Sol
star 1 Vega
planet 201 1 1 Vega I
planet 102 0 2 Mars
planet 103 0 1 Earth
box 201 2101 30 1001x1
box 102 2101 30 1001x2
box 103 2101 30 1001x3
box 103 2101 30 1001x4
box 103 2101 30 1001x5");
            // The filter is a planet id: 0 keeps all planets, and -1 keeps none. Without a local
            // planet, groups go by star, then by orbit: 103 (star 0, orbit 1), then 102 (star 0,
            // orbit 2), then 201 (star 1). With local 201, that group moves to the front.
            if (local > 0) Run("local " + local);
            // factories[2] is 103's factory, from the third planet line.
            StorageComponent[] pool = GameMain.data.factories[2].factoryStorage.storagePool;
            (pool[1].entityId, pool[3].entityId) = (3, 1);
            var groups = StorageScanner.Scan(null, filter);
            Assert.Equal(expected, string.Join(" | ", groups.Select(g => string.Join(" ", g.Storages.Select(s => s.Key)))));
        }

        [Theory]
        [InlineData("component id")]
        [InlineData("entity id zero")]
        [InlineData("past entityCursor")]
        [InlineData("past entityPool")]
        [InlineData("entity id mismatch")]
        public void Scan_SkipsBrokenSlot(string broken)
        {
            LoadWorld();
            PlanetFactory f = GameMain.data.factories[0];
            StorageComponent sc = f.factoryStorage.storagePool[2];
            // Each case breaks slot 2 in one way while its other checks still pass. "past
            // entityCursor" gives entity 5 a valid-looking pool entry, so only the cursor rejects
            // it. "past entityPool" raises the cursor to 20, so only the array length rejects it.
            // "entity id mismatch" changes the id stored in slot 2's entity entry.
            switch (broken)
            {
                case "component id": sc.id = 3; break;
                case "entity id zero": sc.entityId = 0; break;
                case "past entityCursor": f.entityPool[5] = new EntityData { id = 5, protoId = 2101 }; sc.entityId = 5; break;
                case "past entityPool": f.entityCursor = 20; sc.entityId = f.entityPool.Length; break;
                case "entity id mismatch": f.entityPool[2].id = 4; break;
            }
            var earth = StorageScanner.Scan(null)[0];
            Assert.Equal("101:1 101:3 101:4", string.Join(" ", earth.Storages.Select(s => s.Key)));
        }

        [Fact]
        public void Scan_ReusesAndRefreshesPreviousInfoOfSameKey()
        {
            LoadWorld();
            var previous = StorageScanner.Scan(null).SelectMany(g => g.Storages).ToDictionary(s => s.Key);
            Earth.storagePool[1].grids[0].count = 7;
            var again = StorageScanner.Scan(previous).SelectMany(g => g.Storages).ToList();
            Assert.Equal(previous.Count, again.Count);
            // Infos are reused by key and refreshed in place: the old object for "101:1" now
            // totals 407 after its grid 0 was set to 7.
            Assert.All(again, s => Assert.Same(previous[s.Key], s));
            Assert.Equal(407, previous["101:1"].TotalCount);
        }

        [Theory]
        [InlineData("1001,30,0,100 0 0", 100, 270)]
        [InlineData("1001,30,0,100 0,0,1002,100", 100, 70)]
        [InlineData("0,0,1001,50", 100, 50)]
        [InlineData("1002,10,0,100 1001,100,0,100", 100, 0)]
        [InlineData("0", 0, 1)]
        public void PackageCapacity_CountsRoomForItem(string bag, int stackSize, int expected)
        {
            // Room is the free space in grids holding the item, plus empty grids whose filter
            // allows it. "1001,30,0,100 0 0" gives 70+100+100 = 270. A grid filtered for 1002 adds
            // nothing, so the second case gives 70. An empty grid filtered for 1001 with its own
            // stack 50 gives 50, not 100. A stack size of 0 counts as 1.
            Assert.Equal(expected, RemoteTransfer.PackageCapacity(Grids(bag), 1001, stackSize));
        }

        [Theory]
        [InlineData("1001,70,0,100", 1001, 500, 100, 30, 90, TakeStatus.Ok)]
        [InlineData("1001,100,0,100", 1001, 500, 100, 0, 120, TakeStatus.PackageFull)]
        [InlineData("0", 1002, 500, 100, 0, 120, TakeStatus.NoSuchItem)]
        [InlineData("0", 1001, 0, 100, 0, 120, TakeStatus.Invalid)]
        public void TakeInto_MovesWhatTheTargetHasRoomFor(string bag, int itemId, int want, int stackSize,
                                                                int taken, int sourceLeft, TakeStatus status)
        {
            LoadWorld();
            // The source holds 100+20 = 120 of 1001. A bag at 70/100 takes 30 and leaves 90. A
            // full bag, an item the source lacks, or want 0 moves nothing.
            StorageComponent source = Grids("1001,100,0,100 1001,20,0,100");
            StorageComponent package = Grids(bag);
            int before = package.GetItemCount(itemId);
            TakeResult r = RemoteTransfer.TakeInto(source, package, itemId, want, stackSize);
            Assert.Equal((status, taken), (r.Status, r.Taken));
            Assert.Equal(taken, package.GetItemCount(itemId) - before);
            Assert.Equal(sourceLeft, source.GetItemCount(1001));
        }

        [Fact]
        public void TakeInto_PartialStoreGoesBackToTheSourceWithItsInc()
        {
            LoadWorld();
            var source = new StorageComponent(2);
            source.AddItem(1001, 120, 240, out int inc, false);
            StorageComponent package = Grids("0");
            // Capacity counts 200 for the empty grid; it holds 100.
            TakeResult r = RemoteTransfer.TakeInto(source, package, 1001, 500, 200);
            Assert.Equal((TakeStatus.Ok, 100, 20), (r.Status, r.Taken, r.AvailableAfter));
            Assert.Equal(200, package.grids[0].inc);
            Assert.Equal(40, source.grids[0].inc + source.grids[1].inc);
        }

        [Theory]
        [InlineData(1001, "", -1, true)]
        [InlineData(1001, "", 5, false)]
        [InlineData(1001, "IRON", -1, true)]
        [InlineData(1001, "10", -1, true)]
        [InlineData(1001, "01", -1, true)]
        [InlineData(1001, "SOURCE", -1, true)]
        [InlineData(1001, "copper", -1, false)]
        public void Matches_FiltersByCategoryThenNameIdOrTypeText(int itemId, string query, int category, bool expected)
        {
            LoadWorld();
            // The English setting is forced so that names and type texts are English. "IRON"
            // matches the name regardless of case, "10" and "01" match within the id 1001,
            // "SOURCE" matches the type text "Resource", and category 5 excludes the item.
            bool zh = Locale.IsZh;
            Locale.IsZh = false;
            try { Assert.Equal(expected, ItemDb.Matches(itemId, query, category)); }
            finally { Locale.IsZh = zh; ItemDb.Clear(); }
        }

        [Theory]
        [InlineData(false, 0, true, 0, 0, false, Max, 1)]
        [InlineData(false, 0, true, 0, 40, false, Max, 40)]
        [InlineData(true, 2105, false, 0, 40, true, 2105, 40)]
        [InlineData(true, 1203, true, 20, 40, false, 1203, 20)]
        [InlineData(true, 3001, true, 0, 0, true, 3001, 1)]
        [InlineData(true, 3001, false, 20, 0, false, 3001, 20)]
        [InlineData(true, 0, true, 20, 0, true, Max, 20)]
        [InlineData(true, -5, false, 20, 0, false, Max, 20)]
        public void ItemDb_IsBuildingGridOrderAndStackSizeFallBack(bool proto, int gridIndex, bool canBuild, int protoStack,
                                                                  int tableStack, bool building, int order, int stack)
        {
            const int id = 5000;
            // IsBuilding: grid index 2105 counts as a building even with CanBuild false, and 1203
            // does not even with it true. For 3001, 0 and -5, the result follows CanBuild.
            // GridOrder is the grid index when positive, otherwise Max. StackSize takes the
            // prototype's value when positive (20 beats the table's 40), else the table's value,
            // else 1.
            if (proto) LDB.items.dataArray.Add(new ItemProto { ID = id, GridIndex = gridIndex, CanBuild = canBuild, StackSize = protoStack });
            StorageComponent.itemStackCount[id] = tableStack;
            ItemDb.Clear();
            try { Assert.Equal((building, order, stack), (ItemDb.IsBuilding(id), ItemDb.GridOrder(id), ItemDb.StackSize(id))); }
            finally { StorageComponent.itemStackCount[id] = 0; ItemDb.Clear(); }
        }

        [Theory]
        [InlineData(0, 4, "1001:350 2001:30 2303:2")]
        [InlineData(101, 2, "1001:200 2001:30")]
        public void TrashScan_EmptiesTotalsAndCountsDropsOnPlanet(int planetId, int stacks, string expected)
        {
            LoadWorld();
            // The 9999 entry must vanish, which shows that Scan empties the totals first. Planet 0
            // counts drops on every planet, and the return value is the number of drops counted.
            var totals = new Dictionary<int, long> { { 9999, 1 } };
            Assert.Equal(stacks, TrashAccess.Scan(totals, planetId));
            Assert.Equal(expected, string.Join(" ", totals.OrderBy(kv => kv.Key).Select(kv => kv.Key + ":" + kv.Value)));
        }

        [Theory]
        [InlineData(1001, 101, 2, 100, 150, 150, 150, 0)]
        [InlineData(1099, 101, 1, 500, 0, 0, 150, 500)]
        public void TrashTake_TakesPickedDropsOnceAndCountsOutcome(int itemId, int planetId, int stacks, int added,
                                                                   int dropped, int leftEarth, int leftMars, int sand)
        {
            LoadWorld(@"
item 1001 Resource 1101 100 Iron ore
item 1099 Resource 1110 1000 Soil pile
star 0 Sol
planet 101 0 1 Earth
planet 102 0 2 Mars
local 101
trash 101 1001 200
trash 102 1001 150
trash 101 1099 500
trash 101 1001 50
bag 1");
            // Taking 1001 on Earth picks both drops there: 200+50 = 250. The one-grid bag holds
            // 100, and the 150 left are dropped again on Earth, the local planet. That new drop is
            // not taken in the same call, so Earth still totals 150 and Mars keeps its 150. Soil,
            // 1099, goes wholly to the sand count.
            TakeOutcome r = TrashAccess.Take(itemId, planetId);
            Assert.Equal((stacks, added, dropped, 0), (r.Stacks, r.Added, r.Dropped, r.Skipped));
            var totals = new Dictionary<int, long>();
            TrashAccess.Scan(totals, 101);
            Assert.Equal(leftEarth, totals.GetValueOrDefault(itemId));
            // The totals dictionary is reused; since Scan empties it first, this read shows Mars
            // alone.
            TrashAccess.Scan(totals, 102);
            Assert.Equal(leftMars, totals.GetValueOrDefault(1001));
            Assert.Equal(sand, GameMain.mainPlayer.sandCount);
            Assert.Equal(itemId == 1099 ? 0 : 100, GameMain.mainPlayer.package.GetItemCount(1001));
        }

        [Fact]
        public void TryOpen_RefusesIdPastStorageCursorWithoutSession()
        {
            LoadWorld();
            StorageInfo box = StorageScanner.Scan(null)[0].Storages[1];
            // With the cursor lowered to 2, the chosen box's storage id falls past it. TryOpen
            // must fail with a reason, start no session and leave the storage window shut.
            Earth.storageCursor = 2;
            Assert.False(NativeStorage.TryOpen(box));
            Assert.NotEqual("", NativeStorage.LastFailure);
            Assert.False(NativeStorage.SessionActive);
            Assert.False(UIRoot.instance.uiGame.storageWindow.active);
        }
    }
}
