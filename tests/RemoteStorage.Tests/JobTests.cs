using System.IO;
using HarmonyLib;
using RemoteStorage.UI;
using UnityEngine;
using Xunit;

namespace RemoteStorage.Tests
{
    /// <summary>One test for each job in shared/JOBS.md, run as the host runs the plug-in.</summary>
    public class JobTests : PluginTest
    {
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
            Patches p = Harmony.GetPatchInfo(m);
            return p != null && p.Owners.Contains(Plugin.Guid);
        }

        [Fact]
        public void Job1_LoadWritesConfigAppliesEveryPatchAndUnloadRemovesThem()
        {
            Run(World + "\nload");
            Assert.Contains("Hotkey = F9", ConfigText);
            Assert.Contains("热键 F9", Out.ToString());
            Assert.All(Patched, m => Assert.True(PatchedByPlugin(m), m.Name));
            Run("key F9\nmove 10 10");
            Assert.Single(Resources.FindObjectsOfTypeAll<GameObject>(), g => g.name == "RemoteStorage.InputBlocker");

            Run("key F9\nunload");
            Assert.All(Patched, m => Assert.False(PatchedByPlugin(m), m.Name));
            Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<GameObject>(), g => g.name == "RemoteStorage.InputBlocker");

            // Edited values are read at the next start.
            File.WriteAllText(Path.Combine(Folder, "BepInEx", "config", Plugin.Guid + ".cfg"), ConfigText.Replace("Hotkey = F9", "Hotkey = F8"));
            Run("load\nkey F8");
            Assert.Contains("热键 F8", Out.ToString());
            Assert.True(AppState.Instance.Open);
        }
    }
}
