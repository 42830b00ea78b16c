// The host's part, which neither the game nor the mod loader can play here: it loads a world (what
// a save holds) from text statements, makes the plug-in as the mod loader does, and runs frames as
// the game does, on typed commands. The tests drive the plug-in through it too.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace RemoteStorage.Example
{
    /// <summary>
    /// Acts as both mod loader and game for a script of statements. World statements fill the
    /// static game state, load makes the plug-in, and each command runs frames whose drawn text and
    /// window state Look prints.
    /// </summary>
    public sealed class Host
    {
        /// <summary>
        /// Each frame moves the settable clock forward by this much, so 60 frames make one second
        /// for the wait statement.
        /// </summary>
        public const float FrameTime = 1f / 60f;

        private readonly TextWriter _out;
        private readonly Dictionary<int, StarData> _stars = new Dictionary<int, StarData>();
        private readonly Dictionary<int, PlanetData> _planets = new Dictionary<int, PlanetData>();
        /// <summary>
        /// The plug-in's GameObject. It is null before load and after unload, and Frame sends
        /// Update and OnGUI only while it is set.
        /// </summary>
        private GameObject _loader;
        /// <summary>
        /// The last pointer position in top-left screen pixels. The key, wait, tick and enemy
        /// statements and every repaint reuse it.
        /// </summary>
        private Vector2 _mouse;

        /// <summary>What the last repaint drew: each text with its rect in screen pixels.</summary>
        public List<KeyValuePair<string, Rect>> Drawn = new List<KeyValuePair<string, Rect>>();

        public Host(TextWriter output)
        {
            _out = output;
            // Redirecting the console sends the plug-in's log lines, which the logger writes to
            // Console.Out, into the same output that Look writes to.
            Console.SetOut(output);
            // A new world: what a save holds is empty until statements fill it.
            GameMain.data = new GameData();
            GameMain.mainPlayer = new Player();
            GameMain.localPlanet = null;
            GameMain.history = new GameHistoryData();
            GameMain.isPaused = false;
            LDB.items = new ItemProtoSet();
            // The storage window hangs off UIGame, so Frame can update it and Look can report on
            // it.
            UIGame ui = new GameObject("UI Game").AddComponent<UIGame>();
            ui.storageWindow = new GameObject("Storage Window").AddComponent<UIStorageWindow>();
            UIRoot.instance = new UIRoot { uiGame = ui };
            VFInput.escape = VFInput.delayedEscape = VFInput.onGUI = VFInput.onGUIOperate = false;
            VFInput.inputing = VFInput.inFullscreenGUI = false;
            // The default is 1920x1080. The screen statement changes it, and Point uses the height
            // to flip y.
            Screen.width = 1920;
            Screen.height = 1080;
        }

        /// <summary>
        /// Runs every line until the reader ends. A bad statement throws, so the lines after it
        /// never run.
        /// </summary>
        public void RunAll(TextReader reader)
        {
            string line;
            while ((line = reader.ReadLine()) != null) Run(line);
        }

        /// <summary>Runs one statement: a piece of world, load, or a command followed by a frame.</summary>
        public void Run(string line)
        {
            // Everything from the first # is a comment. The remainder splits on any whitespace
            // with empty pieces dropped, so "click 10 20  # ok" gives the tokens click, 10 and 20,
            // and a blank line does nothing.
            int hash = line.IndexOf('#');
            string[] t = (hash >= 0 ? line.Substring(0, hash) : line).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (t.Length == 0) return;
            switch (t[0])
            {
                // The statements from screen to load only change state. The commands after them
                // run frames, though a wait may run none, and look only prints. A missing token
                // throws IndexOutOfRangeException and a bad number throws FormatException.
                case "screen": Screen.width = Int(t[1]); Screen.height = Int(t[2]); break;
                // The form is item ID TYPE GRID STACK NAME... where TYPE must be an EItemType
                // name. The stack size also goes into StorageComponent.itemStackCount, so storages
                // stack this item by it.
                case "item":
                    LDB.items.dataArray.Add(new ItemProto
                    {
                        ID = Int(t[1]), Type = (EItemType)Enum.Parse(typeof(EItemType), t[2]),
                        GridIndex = Int(t[3]), StackSize = Int(t[4]), name = Rest(t, 5)
                    });
                    StorageComponent.itemStackCount[Int(t[1])] = Int(t[4]);
                    break;
                case "star": _stars[Int(t[1])] = new StarData { index = Int(t[1]), displayName = Rest(t, 2) }; break;
                // The form is planet ID STAR ORBIT NAME... The star must be declared first,
                // because an unknown key makes the dictionary throw.
                case "planet": AddPlanet(Int(t[1]), _stars[Int(t[2])], Int(t[3]), Rest(t, 4)); break;
                case "local": GameMain.localPlanet = _planets[Int(t[1])]; break;
                // The form is box PLANET PROTO SIZE ITEMxCOUNT..., which makes a storage of SIZE
                // grids in that planet's factory.
                case "box": AddBox(_planets[Int(t[1])].factory, Int(t[2]), Int(t[3]), t.Skip(4)); break;
                case "trash": GameMain.data.trashSystem.AddTrash(Int(t[2]), Int(t[3]), 0, 0, Int(t[1])); break;
                // The form is bag SIZE ITEMxCOUNT..., which replaces the player's package with a
                // new, filled one.
                case "bag": GameMain.mainPlayer.package = Fill(new StorageComponent(Int(t[1])), t.Skip(2)); break;
                // Adding the plug-in component calls its Awake, as the mod loader's creation
                // would.
                case "load": _loader = new GameObject("BepInEx_Manager"); _loader.AddComponent<Plugin>(); break;
                // The form is key NAME. It presses that KeyCode for one frame, with a KeyDown
                // event at the last pointer position.
                case "key":
                    KeyCode key = (KeyCode)Enum.Parse(typeof(KeyCode), t[1]);
                    Frame(key, Ev(EventType.KeyDown, _mouse, key));
                    break;
                // The form is click X Y. It moves the pointer there and sends down and up within a
                // single frame.
                case "click": Frame(At(t, 1), Ev(EventType.MouseDown, At(t, 1)), Ev(EventType.MouseUp, At(t, 1))); break;
                // The form is drag X1 Y1 X2 Y2. It presses at the first point, then drags to and
                // releases at the second, all within one frame.
                case "drag": Frame(At(t, 1), Ev(EventType.MouseDown, At(t, 1)), Ev(EventType.MouseDrag, At(t, 3)), Ev(EventType.MouseUp, At(t, 3))); break;
                case "move": Frame(At(t, 1)); break;
                // The form is wheel X Y D, and D becomes the event's vertical delta.
                case "wheel":
                    Event wheel = Ev(EventType.ScrollWheel, At(t, 1));
                    wheel.delta = new Vector2(0f, Float(t[3]));
                    Frame(At(t, 1), wheel);
                    break;
                // The form is wait S. It runs frames until the clock passes S seconds ahead, so
                // wait 0.5 runs about 30 frames. Each of those frames repeats the last pointer
                // position.
                case "wait":
                    float until = Time.realtimeSinceStartup + Float(t[1]);
                    while (Time.realtimeSinceStartup < until) Frame(_mouse);
                    break;
                case "enemy":
                    GameMain.data.trashSystem.AddTrashFromGroundEnemy(Int(t[2]), Int(t[3]), 0, Int(t[4]), _planets[Int(t[1])].factory);
                    Frame(_mouse);
                    break;
                // The form is tick N. It runs N extra game ticks before its one frame, and that
                // frame ticks once more itself.
                case "tick":
                    for (int i = Int(t[1]); i > 0; i--) GameMain.data.trashSystem.GameTick();
                    Frame(_mouse);
                    break;
                // Destroy sends OnDestroy to the plug-in at once, and the following frame then
                // runs with no plug-in at all.
                case "unload": UnityEngine.Object.Destroy(_loader); _loader = null; Frame(_mouse); break;
                case "look": Look(); break;
                // Any other first token stops the script, with the whole line in the message.
                default: throw new FormatException("unknown statement: " + line);
            }
        }

        /// <summary>
        /// Each planet gets a factory whose index is its slot in GameData.factories, filled in the
        /// order of the planet statements. The array doubles when it is full.
        /// </summary>
        private void AddPlanet(int id, StarData star, int orbit, string name)
        {
            GameData data = GameMain.data;
            PlanetData p = new PlanetData { id = id, star = star, orbitIndex = orbit, displayName = name };
            p.factory = new PlanetFactory { index = data.factoryCount, planet = p };
            if (data.factoryCount == data.factories.Length) Array.Resize(ref data.factories, data.factoryCount * 2);
            data.factories[data.factoryCount++] = p.factory;
            _planets[id] = p;
        }

        /// <summary>
        /// Links a storage the way the game does. An entity carries the proto id, and the storage's
        /// entityId points back to that entity while its id is its own pool slot. Both pools grow
        /// by doubling.
        /// </summary>
        private static void AddBox(PlanetFactory f, int protoId, int size, IEnumerable<string> items)
        {
            FactoryStorage fs = f.factoryStorage;
            if (f.entityCursor == f.entityPool.Length) Array.Resize(ref f.entityPool, f.entityCursor * 2);
            if (fs.storageCursor == fs.storagePool.Length) Array.Resize(ref fs.storagePool, fs.storageCursor * 2);
            // The post-increment hands out the current cursor, so each box takes the next free
            // entity slot.
            int entityId = f.entityCursor++;
            f.entityPool[entityId] = new EntityData { id = entityId, protoId = protoId };
            StorageComponent sc = Fill(new StorageComponent(size), items);
            sc.id = fs.storageCursor;
            sc.entityId = entityId;
            fs.storagePool[fs.storageCursor++] = sc;
        }

        /// <summary>Puts ITEMxCOUNT stacks into a storage the way the game does.</summary>
        private static StorageComponent Fill(StorageComponent sc, IEnumerable<string> items)
        {
            foreach (string s in items)
            {
                // A token such as 1101x50 splits into item 1101 and count 50. A token without an x
                // throws.
                string[] p = s.Split('x');
                int inc;
                sc.AddItem(Int(p[0]), Int(p[1]), 0, out inc, false);
            }
            return sc;
        }

        private static Event Ev(EventType type, Vector2 at, KeyCode key = KeyCode.None)
        {
            // rawType is set as well, so code that reads either field sees the same type.
            return new Event { type = type, rawType = type, keyCode = key, mousePosition = at };
        }

        /// <summary>
        /// One frame, as the game runs it: input states, the game window, the storage window while
        /// open, the plug-in's Update, a game tick, then OnGUI for each event and a repaint.
        /// </summary>
        public void Frame(KeyCode key, params Event[] events)
        {
            // The clock moves first, so anything timed within this frame already sees the new
            // time.
            Time.realtimeSinceStartup += FrameTime;
            // The keys of the last frame were let go at its end.
            if (key != KeyCode.None)
            {
                Input.keysDown.Add(key);
                Input.keysHeld.Add(key);
            }
            // Input.mousePosition is set before the updates, so Update sees the pointer where this
            // frame's command put it.
            Point(_mouse);
            VFInput.UpdateGameStates();
            UIGame ui = UIRoot.instance.uiGame;
            ui._OnUpdate();
            if (ui.storageWindow.active) ui.storageWindow._OnUpdate();
            if (_loader != null) _loader.SendMessage("Update");
            // There is one game tick per frame, and it comes after the plug-in's Update.
            GameMain.data.trashSystem.GameTick();
            // A Repaint at the last pointer position always comes last, and the record is cleared
            // before each event. Drawn therefore keeps only what that final repaint drew.
            foreach (Event ev in events.Concat(new[] { Ev(EventType.Repaint, _mouse) }))
            {
                // Each event moves the pointer, so a drag leaves _mouse at its release point.
                Point(ev.mousePosition);
                Event.current = ev;
                GUI.Recorded.Clear();
                if (_loader != null) _loader.SendMessage("OnGUI");
            }
            // This is copied because GUI.Recorded is cleared again in the next frame.
            Drawn = new List<KeyValuePair<string, Rect>>(GUI.Recorded);
            Event.current = null;
            // A key stays held only for the one frame in which it was pressed.
            Input.keysDown.Clear();
            Input.keysHeld.Clear();
        }

        /// <summary>
        /// Sets the pointer for the frame's Update and presses no key.
        /// </summary>
        private void Frame(Vector2 mouse, params Event[] events)
        {
            _mouse = mouse;
            Frame(KeyCode.None, events);
        }

        /// <summary>Where the pointer is, in screen pixels from the top left.</summary>
        private void Point(Vector2 p)
        {
            _mouse = p;
            // Unity counts mouse y from the bottom, so at height 1080 a pointer 100 pixels from
            // the top gives 980.
            Input.mousePosition = new Vector3(p.x, Screen.height - p.y, 0f);
        }

        public void Look()
        {
            _out.WriteLine("-- look --");
            // Drawn texts print with newlines shown as | and with their rects rounded to whole
            // pixels.
            _out.WriteLine(Drawn.Count == 0 ? "panel: nothing drawn" : "panel:");
            foreach (KeyValuePair<string, Rect> d in Drawn)
                _out.WriteLine("  \"{0}\" @ {1:0},{2:0} {3:0}x{4:0}", d.Key.Replace("\n", " | "), d.Value.x, d.Value.y, d.Value.width, d.Value.height);
            UIStorageWindow w = UIRoot.instance.uiGame.storageWindow;
            // Box contents print only when the window has a factory storage and a storage id above
            // 0. Otherwise the line reports an open window with no box, or a closed one.
            if (w.active && w.factoryStorage != null && w.storageId > 0)
                _out.WriteLine("window: open, {0} box #{1}: {2}", w.factory.planet.displayName, w.storageId, Items(w.factoryStorage.storagePool[w.storageId]));
            else
                _out.WriteLine(w.active ? "window: open, no box" : "window: closed");
            _out.WriteLine("bag: {0}; sand {1}", Items(GameMain.mainPlayer.package), GameMain.mainPlayer.sandCount);
            TrashContainer c = GameMain.data.trashSystem.container;
            foreach (PlanetData p in _planets.Values)
            {
                // Only slots below the trash cursor with an item id above 0 count. Drops are
                // grouped per planet and per item, with their counts summed.
                var drops = c.trashObjPool.Take(c.trashCursor).Where(o => o.item > 0 && o.planetId == p.id)
                    .GroupBy(o => o.item).Select(g => Name(g.Key) + " x" + g.Sum(o => o.count)).ToList();
                if (drops.Count > 0) _out.WriteLine("drops on {0}: {1}", p.displayName, string.Join(", ", drops));
            }
            List<KeyValuePair<int, int>> notices = UIRoot.instance.uiGame.pickupNotices;
            _out.WriteLine("notices: " + string.Join(", ", notices.Select(n => Name(n.Key) + " x" + n.Value)));
            // The list is cleared after printing, so each look shows only the notices raised since
            // the previous one.
            notices.Clear();
        }

        private static string Items(StorageComponent sc)
        {
            // Grids holding the same item are summed, so two stacks of 50 print as one x100. A
            // storage with no items prints "empty".
            var items = sc.grids.Where(g => g.itemId > 0 && g.count > 0).GroupBy(g => g.itemId)
                .Select(g => Name(g.Key) + " x" + g.Sum(x => x.count)).ToList();
            return items.Count > 0 ? string.Join(", ", items) : "empty";
        }

        private static string Name(int itemId)
        {
            ItemProto p = LDB.items.Select(itemId);
            // Unknown ids print as # followed by the number, so look still works for items that
            // were never declared.
            return p != null ? p.name : "#" + itemId;
        }

        private static Vector2 At(string[] t, int i)
        {
            return new Vector2(Float(t[i]), Float(t[i + 1]));
        }

        /// <summary>
        /// Rejoins the trailing tokens with single spaces, so runs of spaces inside a name collapse
        /// to one.
        /// </summary>
        private static string Rest(string[] t, int from)
        {
            return string.Join(" ", t.Skip(from));
        }

        /// <summary>
        /// Uses the invariant culture, so scripts parse the same in any locale. Float likewise
        /// expects a dot as the decimal separator.
        /// </summary>
        private static int Int(string s)
        {
            return int.Parse(s, CultureInfo.InvariantCulture);
        }

        private static float Float(string s)
        {
            return float.Parse(s, CultureInfo.InvariantCulture);
        }
    }
}
