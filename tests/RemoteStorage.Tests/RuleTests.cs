/*
 * Checks the plugin's number formatting, window sizing and panel measuring against fixed inputs,
 * then drives whole scenes from text worlds. The scene tests exercise the refresh timing, the
 * sorting of dropped items and refused take requests. The trash system, the main player and the
 * language flag are globals that tests change, so each instance saves them on construction and
 * puts them back on disposal.
 */
using System;
using System.IO;
using System.Linq;
using RemoteStorage.Game;
using RemoteStorage.UI;
using UnityEngine;
using Xunit;

namespace RemoteStorage.Tests
{
    public class RuleTests : PluginTest, IDisposable
    {
        /// <summary>
        /// Item 1002 is dropped twice, so the totals are 1001:5, 1002:50, 1003:50 and 1004:80,
        /// which gives a count tie between 1002 and 1003.
        /// </summary>
        private const string SortWorld = @"
item 1001 Resource 1300 100 A
item 1002 Resource 1101 100 B
item 1003 Resource 1100 100 C
item 1004 Resource 1101 100 D
star 0 Sol
planet 101 0 1 Earth
local 101
trash 101 1001 5
trash 101 1004 80
trash 101 1002 30
trash 101 1003 50
trash 101 1002 20
bag 6";

        private readonly bool _zh;
        private readonly TrashSystem _trash;
        private readonly Player _player;

        public RuleTests()
        {
            _zh = Locale.IsZh;
            _trash = GameMain.data.trashSystem;
            _player = GameMain.mainPlayer;
        }

        /// <summary>
        /// Restores the captured globals before calling the inherited Dispose, so a test that nulls
        /// the trash system or kills the player cannot leak into the next one.
        /// </summary>
        void IDisposable.Dispose()
        {
            GameMain.data.trashSystem = _trash;
            GameMain.mainPlayer = _player;
            Locale.IsZh = _zh;
            Dispose();
        }

        private static StorageComponent Box(int factory, int id)
        {
            return GameMain.data.factories[factory].factoryStorage.storagePool[id];
        }

        /// <summary>
        /// Fmt truncates rather than rounds: 15999 becomes 1.5万 and 15.9K, not 1.6 or 16.0, and
        /// negatives show as 0.
        /// </summary>
        [Theory]
        [InlineData(-5, "0", "0")]
        [InlineData(9999, "9999", "9999")]
        [InlineData(15999, "1.5万", "15.9K")]
        [InlineData(99999999, "9999.9万", "99999.9K")]
        [InlineData(123456789, "1.2亿", "123.4M")]
        public void FmtTruncatesToOneDecimalInWanYiOrKM(long v, string zh, string en)
        {
            Locale.IsZh = true;
            Assert.Equal(zh, Locale.Fmt(v));
            Locale.IsZh = false;
            Assert.Equal(en, Locale.Fmt(v));
        }

        /// <summary>
        /// Compact rounds to one decimal while the scaled value is under a hundred, so 99999 gives
        /// 10W and 100K. From a hundred up it cuts the decimals instead, so 999999 gives 999K and
        /// 1234567 gives 123W.
        /// </summary>
        [Theory]
        [InlineData(-1, "0", "0")]
        [InlineData(9999, "9999", "9999")]
        [InlineData(15000, "1.5W", "15K")]
        [InlineData(99999, "10W", "100K")]
        [InlineData(999999, "100W", "999K")]
        [InlineData(1234567, "123W", "1.2M")]
        [InlineData(100000000, "1亿", "100M")]
        public void CompactRoundsBelowHundredAndCutsFromHundred(long v, string zh, string en)
        {
            Locale.IsZh = true;
            Assert.Equal(zh, Locale.Compact(v));
            Locale.IsZh = false;
            Assert.Equal(en, Locale.Compact(v));
        }

        /// <summary>
        /// The floors are 510 by 320, but the screen wins over the height floor (250) and not over
        /// the width floor (510 on a 400-wide screen).
        /// </summary>
        [Theory]
        [InlineData(798, 580, 1920, 1080, 798, 580)]
        [InlineData(100, 100, 1920, 1080, 510, 320)]
        [InlineData(3000, 3000, 1920, 1080, 1518, 1080)]
        [InlineData(1400, 700, 1280, 720, 1280, 700)]
        [InlineData(800, 600, 400, 300, 510, 300)]
        [InlineData(100, 100, 1200, 250, 510, 250)]
        public void ClampWindowSizeKeepsFloorsAndScreen(float w, float h, float sw, float sh, float ew, float eh)
        {
            PanelLayout.ClampWindowSize(ref w, ref h, sw, sh);
            Assert.Equal(ew, w);
            Assert.Equal(eh, h);
        }

        /// <summary>
        /// The expected values fit content = width − 34, pitch = (content + 4) / 12, cell = pitch −
        /// 4 and view = height − 70, floored at 40. Rows is view / pitch rounded down, with at
        /// least one; for example, 510/40 gives 6. A width of 300 measures as 510.
        /// </summary>
        [Theory]
        [InlineData(510, 320, 476, 40, 36, 250, 6)]
        [InlineData(300, 50, 476, 40, 36, 40, 1)]
        [InlineData(1000, 580, 966, 80.8333, 76.8333, 510, 6)]
        public void MeasureFitsWholeRows(float w, float h, double content, double pitch, double cell, double view, int rows)
        {
            PanelMetrics m = PanelLayout.Measure(w, h);
            Assert.Equal(content, m.ContentWidth, 3);
            Assert.Equal(pitch, m.Pitch, 3);
            Assert.Equal(cell, m.Cell, 3);
            Assert.Equal(view, m.ViewHeight, 3);
            Assert.Equal(rows, m.VisibleRows);
        }

        /// <summary>
        /// At 1 Hz the old count of 120 still shows 0.8 s after the change, and 777 appears only
        /// once 1.05 s have passed.
        /// </summary>
        [Fact]
        public void BoxCountChangeShowsOnlyAfterTheRefreshInterval()
        {
            WriteConfig("[General]\nRefreshHz = 1");
            Open();
            Box(0, 2).grids[0].count = 777;
            Run("wait 0.8");
            Assert.Contains("120", Texts);
            Assert.DoesNotContain("777", Texts);
            Run("wait 0.25");
            Assert.Contains("777", Texts);
        }

        /// <summary>
        /// By item order, the number after Resource sorts ascending, and equal numbers sort by id.
        /// By count, the tie between 1003 and 1002 keeps that same item order.
        /// </summary>
        [Theory]
        [InlineData(false, new[] { 1003, 1002, 1004, 1001 })]
        [InlineData(true, new[] { 1004, 1003, 1002, 1001 })]
        public void DropsSortByItemOrderOrByCount(bool byCount, int[] order)
        {
            WriteConfig("[Drops]\nSortByCount = " + (byCount ? "true" : "false"));
            Open(SortWorld);
            Assert.Equal(order, AppState.Instance.Drops.Material.Select(e => e.ItemId));
        }

        [Theory]
        [InlineData("space", false, -1, "Not on a planet; nothing can be taken.", 3)]
        [InlineData("space", true, -1, "Not on a planet; nothing can be taken.", 3)]
        [InlineData("no trash system", false, 101, "No save is loaded.", 4)]
        [InlineData("no trash system", true, 101, "No save is loaded.", 4)]
        [InlineData("dead", false, 101, "You cannot take items right now.", 4)]
        [InlineData("dead", true, 101, "You cannot take items right now.", 4)]
        [InlineData("stale", false, 101, "Nothing to take.", 2)]
        [InlineData("stale", true, 101, "Nothing to take.", 2)]
        [InlineData("empty", true, 201, "Nothing to take.", 2)]
        public void RefusedTakeSetsAnErrorStatusThatExpires(string setup, bool all, int planet, string message, double seconds)
        {
            Run(World);
            ItemDb.Clear();
            Locale.IsZh = false;
            var d = new DropState();
            d.Scan(planet);
            if (setup == "no trash system") GameMain.data.trashSystem = null;
            if (setup == "dead") GameMain.mainPlayer.dead = true;
            // Removing every trash entry after Scan leaves the scanned list stale. The refused
            // take must then clear Material.
            if (setup == "stale")
                for (int i = 0; i < _trash.container.trashCursor; i++) _trash.RemoveTrash(i);
            int left = _trash.trashCount;

            if (all) d.TakeAll(false, planet);
            else d.Take(1001, planet);

            Assert.Equal(left, _trash.trashCount);
            Assert.Equal(message, d.Status);
            Assert.True(d.StatusError);
            if (setup == "stale") Assert.Empty(d.Material);
            // The clock is moved to just inside and then just past the expiry, so both edges of
            // the error's lifetime are checked.
            Time.realtimeSinceStartup += (float)seconds - 0.05f;
            Assert.Equal(message, d.CurrentStatus);
            Time.realtimeSinceStartup += 0.1f;
            Assert.Equal("", d.CurrentStatus);
        }

        /// <summary>
        /// Dropping the local line leaves the player in space, and all four trash entries must
        /// remain.
        /// </summary>
        [Fact]
        public void TakeAllInCurrentPlanetScopeInSpaceSaysNotOnAPlanet()
        {
            WriteConfig("[General]\nShowAllPlanets = false");
            Open(World.Replace("\nlocal 101", ""));
            Click("Mat drops");
            Click("Take all");
            Assert.Contains("Not on a planet; nothing can be taken.", Texts);
            Assert.Equal(4, _trash.trashCount);
        }
    }
}
