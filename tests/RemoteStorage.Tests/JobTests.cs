/*
 * Drives the plug-in through the example host with text statements such as load, key, click, move,
 * drag, wait and tick, then checks what the panel drew, the config file, Harmony patch owners, the
 * game's storage window and the host's look report. A few tests also call AppState directly or set
 * game flags by hand between statements. Each test starts with the panel closed and the plug-in
 * unloaded, so each loads the world itself.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using RemoteStorage.UI;
using UnityEngine;
using Xunit;

namespace RemoteStorage.Tests
{
    /// <summary>One test for each job in shared/JOBS.md, run as the host runs the plug-in.</summary>
    public class JobTests : PluginTest
    {
        /// <summary>
        /// Game methods that must carry a plug-in patch after load and none after unload.
        /// </summary>
        private static readonly System.Reflection.MethodInfo[] Patched =
        {
            AccessTools.Method(typeof(VFInput), "UpdateGameStates"),
            AccessTools.Method(typeof(UIGame), "OnPlayerInspecteeChange"),
            AccessTools.Method(typeof(UIStorageWindow), "_OnUpdate"),
            AccessTools.Method(typeof(UIStorageWindow), "_OnClose"),
            AccessTools.Method(typeof(UIStorageWindow), "_OnOpen"),
            AccessTools.Method(typeof(UIGame), "_OnUpdate"),
            AccessTools.Method(typeof(TrashSystem), "AddTrashFromGroundEnemy"),
        };

        private static bool PatchedByPlugin(System.Reflection.MethodBase m)
        {
            // GetPatchInfo gives null for a method that was never patched; patches from other
            // owners do not count.
            Patches p = Harmony.GetPatchInfo(m);
            return p != null && p.Owners.Contains(Plugin.Guid);
        }

        [Fact]
        public void Job1_LoadWritesConfigAppliesEveryPatchAndUnloadRemovesThem()
        {
            // Loaded without a key press, so the panel stays closed while config and patches are
            // checked.
            Run(World + "\nload");
            Assert.Contains("Hotkey = F9", ConfigText);
            Assert.Contains("热键 F9", Out.ToString());
            Assert.All(Patched, m => Assert.True(PatchedByPlugin(m), m.Name));
            // Opening the panel and moving the mouse must create exactly one blocker object.
            Run("key F9\nmove 10 10");
            Assert.Single(Resources.FindObjectsOfTypeAll<GameObject>(), g => g.name == "RemoteStorage.InputBlocker");

            // After unload, no listed method keeps the plug-in's patch and the blocker is gone.
            Run("key F9\nunload");
            Assert.All(Patched, m => Assert.False(PatchedByPlugin(m), m.Name));
            Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<GameObject>(), g => g.name == "RemoteStorage.InputBlocker");

            // Edited values are read at the next start.
            WriteConfig(ConfigText.Replace("Hotkey = F9", "Hotkey = F8"));
            // F8 opening the panel proves the edited hotkey was read at load.
            Run("load\nkey F8");
            Assert.Contains("热键 F8", Out.ToString());
            Assert.True(AppState.Instance.Open);
        }

        private static UIStorageWindow Window { get { return UIRoot.instance.uiGame.storageWindow; } }

        private static GameObject Blocker
        {
            // FindObjectsOfTypeAll also returns inactive objects, so Blocker is found even when
            // switched off, and Job10 checks activeSelf.
            get { return System.Array.Find(Resources.FindObjectsOfTypeAll<GameObject>(), g => g.name == "RemoteStorage.InputBlocker"); }
        }

        /// <summary>Clicks the settings button, which sits left of the close button and has no text.</summary>
        private void ClickSettings()
        {
            // The settings button has no text, so it is located from the close button's rect: 14
            // to its left, 10 below its top.
            Rect close = Host.Drawn.Find(d => d.Key == "×").Value;
            Host.Run(FormattableString.Invariant($"click {close.x - 14} {close.y + 10}"));
        }

        [Fact]
        public void Job2_HotkeyShowsAndHidesThePanel()
        {
            Run(World + "\nload");
            // While the game is taking text input, the hotkey does nothing.
            VFInput.inputing = true;
            Run("key F9");
            Assert.Empty(Texts);
            VFInput.inputing = false;
            Run("key F9");
            Assert.Contains("Buildings", Texts);
            // Pausing or a fullscreen game screen hides the drawing, and the panel shows again
            // once the flag clears, without another key press.
            GameMain.isPaused = true;
            Run("move 10 10");
            Assert.Empty(Texts);
            GameMain.isPaused = false;
            VFInput.inFullscreenGUI = true;
            Run("move 10 10");
            Assert.Empty(Texts);
            VFInput.inFullscreenGUI = false;
            Run("move 10 10");
            Assert.Contains("Buildings", Texts);
            Run("key F9");
            Assert.Empty(Texts);

            Run("key F9");
            // With no main player for one frame, the panel closes itself; the player is put back
            // before the assert.
            Player player = GameMain.mainPlayer;
            GameMain.mainPlayer = null;
            Run("move 10 10");
            GameMain.mainPlayer = player;
            Assert.False(AppState.Instance.Open);
        }

        [Fact]
        public void Job3_BoxesByCategoryFollowTheGame()
        {
            Open();
            // The first drawn text comes before the six tabs, which appear in this order.
            Assert.Equal(new[] { "Buildings", "Materials", "Mixed", "Empty", "Bldg drops", "Mat drops" }, Texts.Skip(1).Take(6));
            // Buildings (2 boxes, tied with Materials) is the default: Earth's belts, then Vega I's assemblers.
            Assert.Equal(new[] { "?", "120", "120", "?", "5", "5" }, Texts.Skip(7));
            // Earth's belt box drops from 120 to 100 and shows at once, but the new Vega box with
            // 7 belts appears only after 0.25 s.
            GameMain.localPlanet.factory.factoryStorage.storagePool[2].TakeItem(2001, 20, out int inc);
            Run("box 201 2101 30 2001x7\nmove 10 10");
            Assert.Contains("100", Texts);
            Assert.DoesNotContain("7", Texts);
            Run("wait 0.25");
            Assert.Contains("7", Texts);
            Click("Mixed");
            Assert.Equal(4, Texts.Count(t => t == "?"));

            Run("key F9\nunload");
            // With ShowEmptyBoxes off, the Empty tab is gone after the plug-in is reloaded.
            WriteConfig(ConfigText.Replace("ShowEmptyBoxes = true", "ShowEmptyBoxes = false"));
            Run("load\nkey F9");
            Assert.DoesNotContain("Empty", Texts);
        }

        [Fact]
        public void Job4_ClickOpensTheBoxOfAnotherPlanetInTheGameWindow()
        {
            Open();
            ClickCell(1);
            // Cell 1 in the Buildings tab is Vega I's box, and Vega I's factory is the third in
            // the game's list.
            PlanetFactory vega = GameMain.data.factories[2];
            Assert.True(Window.active);
            Assert.Same(vega, Window.factory);
            Assert.Equal(1, Window.storageId);
            Assert.False(AppState.Instance.Open);
            Assert.Contains("window: open, Vega I box #1: Assembler x5", Look());

            // While the remote box is open, a changed storageId is set back to 1, Escape leaves
            // the window open and clears the game's escape flag, and inspecting an entity is
            // ignored.
            Window.storageId = 3;
            Run("key Escape");
            Assert.True(Window.active);
            Assert.Equal(1, Window.storageId);
            Assert.False(VFInput.escape);
            UIRoot.instance.uiGame.OnPlayerInspecteeChange(EObjectType.Entity, 9);
            Assert.Equal(0, UIRoot.instance.uiGame.inspectId);

            // Once the game shuts the window, the next frame ends the session and inspecting works
            // again.
            UIRoot.instance.uiGame.ShutAllFunctionWindow();
            Run("move 10 10");
            Assert.False(RemoteStorage.Game.NativeStorage.SessionActive);
            UIRoot.instance.uiGame.OnPlayerInspecteeChange(EObjectType.Entity, 9);
            Assert.Equal(9, UIRoot.instance.uiGame.inspectId);

            Run("key F9");
            // With the box gone from the pool, the click fails with a message and the window stays
            // shut.
            vega.factoryStorage.storagePool[1] = null;
            ClickCell(1);
            Assert.False(Window.active);
            Assert.Contains("远程储物箱打开失败：storagePool 里没有这个箱子", Out.ToString());
        }

        [Fact]
        public void Job5_DropsAreMergedByItemWithCountsAndHover()
        {
            Open();
            Click("Bldg drops");
            // Drops from Earth and Mars merge by item: 30 belts and 2 assemblers.
            Assert.Equal(new[] { "?", "30", "30", "?", "2", "2" }, Texts.Skip(8));
            Click("Mat drops");
            Run("wait 0.1");
            // Iron ore drops of 200 on Earth and 150 on Mars merge into one cell of 350.
            Assert.Equal(new[] { "?", "350", "350" }, Texts.Skip(8));
            Rect cell = Host.Drawn.Find(d => d.Key == "?").Value;
            Run(FormattableString.Invariant($"move {cell.x + 5} {cell.y + 5}"));
            Assert.Contains("Iron ore\nResource · 350 items\nClick -> take all", Texts);
        }

        [Fact]
        public void Job6_TakeMovesDropsIntoTheBagAndTheRestToTheFeet()
        {
            // A five-slot bag: copper ore and iron ingots fill two slots, and taking Bldg drops
            // fills two more.
            Open(World + "\nbag 5 1002x100 1101x100");
            Click("Bldg drops");
            Click("Take all");
            Assert.Contains("Took all: 2 kinds · 32 items", Texts);
            Click("Mat drops");
            ClickCell(0);
            // One slot is left for iron ore, whose stack is 100, so 100 of 350 go in and 250 fall
            // at the player's feet.
            Assert.Contains("Took Iron ore ×100; bag full, 250 dropped at your feet", Texts);
            string look = Look();
            Assert.Contains("bag: Copper ore x100, Iron ingot x100, Conveyor belt x30, Assembler x2, Iron ore x100; sand 0", look);
            Assert.Contains("drops on Earth: Iron ore x250", look);
            // Both kinds of drop on Mars were taken, so Mars has none left.
            Assert.DoesNotContain("drops on Mars", look);
            Assert.Contains("notices: Conveyor belt x30, Assembler x2, Iron ore x100", look);

            // A dead player may not take items.
            GameMain.mainPlayer.dead = true;
            ClickCell(0);
            Assert.Contains("You cannot take items right now.", Texts);
        }

        [Fact]
        public void Job7_ScopeCurrentPlanetIsSavedAndRescans()
        {
            Open();
            ClickSettings();
            Click("Only the current planet");
            Assert.Contains("ShowAllPlanets = false", ConfigText);
            // With only the current planet shown, Buildings holds just Earth's 120 belts and Mat
            // drops just Earth's 200 ore.
            Assert.Equal(new[] { "?", "120", "120" }, Texts.Skip(7));
            // The click that picked the scope swallows the next one for 0.25 s.
            Run("wait 0.25");
            Click("Mat drops");
            Assert.Equal(new[] { "?", "200", "200" }, Texts.Skip(8));
            ClickSettings();
            Click("All planets: boxes and drops");
            Assert.Contains("ShowAllPlanets = true", ConfigText);
        }

        [Fact]
        public void Job8_MoveAndResizeStayOnScreenAndAreRestored()
        {
            Open();
            AppState s = AppState.Instance;
            // The panel opens at 561,250; dragging from 700,260 to 600,200 moves it by -100,-60 to
            // 461,190.
            Assert.Equal(new[] { 561f, 250f }, new[] { s.X, s.Y });
            Run("drag 700 260 600 200");
            Assert.Equal(new[] { 461f, 190f }, new[] { s.X, s.Y });
            // Dragging the bottom-right corner by +100,+100 grows it from 798 by 580 to 898 by
            // 680, and the size is saved at once.
            Run("drag 1250 761 1350 861");
            Assert.Equal(new[] { 898f, 680f }, new[] { s.W, s.H });
            Assert.Contains("W = 898", ConfigText);
            // The move to -900 is held at 0,0, so the corner now sits near 898,680 and the grab at
            // 889,671 is 9 inside it; the huge resize is held at 1518 by 1080.
            Run("drag 600 200 -900 -900\ndrag 889 671 3000 3000");
            Assert.Equal(new[] { 0f, 0f, 1518f, 1080f }, new[] { s.X, s.Y, s.W, s.H });
            // Position and size come back after unload and load.
            Run("key F9\nunload\nload\nkey F9");
            Assert.Equal(new[] { 0f, 0f, 1518f, 1080f }, new[] { s.X, s.Y, s.W, s.H });
        }

        [Fact]
        public void Job9_CloseButtonAndEscapeCloseThePanel()
        {
            Open();
            // A drag of -100 leaves X at 461, which is saved when the close button is clicked.
            Run("drag 700 260 600 260");
            Click("×");
            Assert.False(AppState.Instance.Open);
            Assert.Contains("X = 461", ConfigText);
            Run("key F9");
            ClickSettings();
            Assert.Contains("Display scope", Texts);
            // The first Escape closes only the settings view; the second closes the panel.
            Run("key Escape");
            Assert.True(AppState.Instance.Open);
            Assert.DoesNotContain("Display scope", Texts);
            Run("key Escape");
            Assert.False(AppState.Instance.Open);
        }

        [Fact]
        public void Job10_GameInputIsHeldOffUnderThePanel()
        {
            Open();
            // Each point is visited twice before the check: over the panel game input is flagged
            // as GUI and the blocker is active, away from it both are off.
            Run("move 700 400\nmove 700 400");
            Assert.True(VFInput.onGUI && VFInput.onGUIOperate);
            Assert.True(Blocker.activeSelf);
            Run("move 10 10\nmove 10 10");
            Assert.False(VFInput.onGUI);
            Assert.False(Blocker.activeSelf);
            Run("key Escape");
            // Escape that closes the panel is also cleared from game input.
            Assert.False(VFInput.escape);
            Assert.False(AppState.Instance.Open);
        }

        [Fact]
        public void Job11_EnemyDropsAreKeptUntil20000Drops()
        {
            WriteConfig("[Drops]\nKeepEnemyDrops = true");
            // With KeepEnemyDrops on, Earth's enemy drop of 5 copper ore is kept after the
            // existing drops.
            Run(World + "\nload\nenemy 101 1002 5 10\ntick 20");
            Assert.Contains("drops on Earth: Conveyor belt x30, Iron ore x200, Copper ore x5", Look());
            // At 20000 drops, Mars gets no copper ore, which the newline right after its list
            // shows.
            GameMain.data.trashSystem.container.trashCount = 20000;
            Run("enemy 102 1002 5 10\ntick 20");
            Assert.Contains("drops on Mars: Assembler x2, Iron ore x150\n", Look());
        }

        [Fact]
        public void Job12_LanguageFollowsTheGameOrTheConfig()
        {
            Localization.isZHCN = true;
            Open();
            Assert.Contains("建筑", Texts);
            // A config language of "en" beats the Chinese game language once the panel is
            // reopened, and "zh" beats an English game.
            RemoteStorage.ModConfig.Language.Value = "en";
            Run("key F9\nkey F9");
            Assert.Contains("Buildings", Texts);
            Localization.isZHCN = false;
            RemoteStorage.ModConfig.Language.Value = "zh";
            Run("key F9\nkey F9");
            Assert.Contains("材料掉落", Texts);
        }

        [Fact]
        public void Job13_CarryMovesItemsBetweenBoxesAndTheBag()
        {
            Open(World + "\nbox 101 2101 1 1002x50");
            AppState s = AppState.Instance;
            // Picking from Earth's belt box takes 60 of its 120, leaving 60 shown; dropping them
            // into the bag adds 60 belts.
            Assert.True(s.PickFromBox(s.FindByKey("101:2"), 0, true, false));
            Click("Buildings");
            Assert.Equal(new[] { "?", "60", "60" }, Texts.Skip(7).Take(3));
            s.DropIntoInventory();
            Assert.False(s.IsCarrying);
            Assert.Contains("bag: Copper ore x100, Iron ingot x100, Conveyor belt x60", Look());

            // Copper ore is picked from the bag; the one-slot box already holds 50 copper ore and
            // takes only 50 more to reach 100, so 50 stay carried.
            Assert.True(s.PickFromInventory(0, false, true));
            s.DropIntoBox(s.FindByKey("101:5"));
            Assert.True(s.IsCarrying);
            Assert.Equal(50, s.Carry.Count);
            Assert.Equal(100, GameMain.localPlanet.factory.factoryStorage.storagePool[5].GetItemCount(1002));
            // Cancelling returns the 50 still carried, so the bag ends with 50 copper ore.
            s.CancelCarry(false);
            Assert.False(s.IsCarrying);
            Assert.Contains("bag: Copper ore x50, Iron ingot x100, Conveyor belt x60", Look());
        }

        [Fact]
        public void Job14_SearchCategoryAndPlanetFiltersNarrowTheBoxes()
        {
            Open();
            AppState s = AppState.Instance;
            try
            {
                // "copper" matches only Earth's mixed box, one item kind of 7 items, and "vega"
                // matches by planet name.
                s.Search = "copper";
                s.OnFilterChanged();
                Assert.Equal(new[] { "101:3" }, s.Filtered.Select(b => b.Key));
                Assert.Equal(new[] { 1L, 7L }, new[] { s.MatchedTypes, s.MatchedCount });
                s.Search = "vega";
                s.OnFilterChanged();
                Assert.Equal(new[] { "201:1" }, s.Filtered.Select(b => b.Key));
                s.Search = "";
                s.CategoryFilter = (int)EItemType.Production;
                s.OnFilterChanged();
                Assert.Equal(8L, s.MatchedCount);
                s.PlanetFilter = 201;
                s.OnPlanetChanged();
                Assert.Equal(new[] { "201:1" }, s.Filtered.Select(b => b.Key));
                Assert.Equal(5L, s.MatchedCount);
            }
            finally
            {
                // AppState is shared across tests, so the filters are reset even when an assert
                // fails.
                s.Search = "";
                s.CategoryFilter = -1;
                s.PlanetFilter = -1;
            }
        }
    }
}
