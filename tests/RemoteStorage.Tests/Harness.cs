using System;
using System.IO;
using System.Linq;
using RemoteStorage.Example;
using UnityEngine;
using Xunit;

// The plug-in's state is static, as in the game: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RemoteStorage.Tests
{
    /// <summary>
    /// Each test gets a game folder of its own, a new world through the example's host, and leaves
    /// the panel closed and the plug-in unloaded.
    /// </summary>
    public abstract class PluginTest : IDisposable
    {
        // Earth (local) and Mars around Sol, Vega I around Vega. Boxes 1..4 on Earth: Iron ore,
        // Conveyor belts, mixed, empty; box 1 on Mars: Iron ingots; box 1 on Vega I: Assembler.
        public const string World = @"
item 1001 Resource 1101 100 Iron ore
item 1002 Resource 1102 100 Copper ore
item 1099 Resource 1110 1000 Soil pile
item 1101 Material 1201 100 Iron ingot
item 2001 Logistics 2101 300 Conveyor belt
item 2101 Logistics 2105 50 Storage box
item 2303 Production 2303 50 Assembler
star 0 Sol
star 1 Vega
planet 101 0 1 Earth
planet 102 0 2 Mars
planet 201 1 1 Vega I
local 101
box 101 2101 30 1001x500
box 101 2101 30 2001x120
box 101 2101 30 1001x50 1101x80 2001x10 2303x3 1002x7
box 101 2101 30
box 102 2101 30 1101x300
box 201 2101 30 2303x5
trash 101 2001 30
trash 101 1001 200
trash 102 2303 2
trash 102 1001 150
bag 6 1002x100 1101x100";

        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "rs-test-" + Guid.NewGuid().ToString("N"));
        protected readonly StringWriter Out = new StringWriter();
        protected readonly Host Host;
        private readonly TextWriter _console = Console.Out;

        protected PluginTest()
        {
            Directory.CreateDirectory(Folder);
            Directory.SetCurrentDirectory(Folder);
            Host = new Host(Out);
        }

        public void Dispose()
        {
            if (AppState.Instance.Open) AppState.Instance.Close();
            UIRoot.instance.uiGame.ShutAllFunctionWindow();
            Host.Run("unload");
            Localization.isZHCN = false;
            // A minute passes before the next test: status messages and click guards run out.
            Time.realtimeSinceStartup += 60f;
            Console.SetOut(_console);
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(Folder, true);
        }

        /// <summary>Runs statements, one a line.</summary>
        protected void Run(string statements)
        {
            foreach (string line in statements.Split('\n')) Host.Run(line);
        }

        /// <summary>The world, the plug-in loaded, the panel open.</summary>
        protected void Open(string world = World)
        {
            Run(world + "\nload\nkey F9");
        }

        private string ConfigPath
        {
            get { return Path.Combine(Folder, "BepInEx", "config", Plugin.Guid + ".cfg"); }
        }

        protected void WriteConfig(string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, text + "\n");
        }

        protected string ConfigText
        {
            get { return File.ReadAllText(ConfigPath); }
        }

        protected string[] Texts
        {
            get { return Host.Drawn.Select(d => d.Key).ToArray(); }
        }

        /// <summary>Clicks the middle of the last drawn text that equals the given one.</summary>
        protected void Click(string text)
        {
            ClickMiddle(Host.Drawn.Last(d => d.Key == text).Value);
        }

        /// <summary>Clicks the grid cell at that index (its icon is drawn as "?").</summary>
        protected void ClickCell(int index)
        {
            ClickMiddle(Host.Drawn.Where(d => d.Key == "?").ElementAt(index).Value);
        }

        private void ClickMiddle(Rect r)
        {
            Host.Run(FormattableString.Invariant($"click {r.x + r.width / 2} {r.y + r.height / 2}"));
        }

        protected string Look()
        {
            int from = Out.GetStringBuilder().Length;
            Host.Run("look");
            return Out.ToString().Substring(from);
        }
    }
}
