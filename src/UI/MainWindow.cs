/*
 * Drives a scalable, draggable, resizable IMGUI panel that lists storage boxes or ground drops in
 * a grid by category tab, and lets the user open a box remotely or take drops. Tick checks game
 * state and the hotkey, hides the panel while the game is paused or a fullscreen game UI is up,
 * tracks whether the pointer is over the panel for input blocking, and refreshes data. Draw needs
 * IMGUI's Event.current; it scales GUI.matrix by screen height, clamps size and position, then
 * draws the frame, tabs, grid and popups inside a group. Panel geometry and data live in AppState,
 * which both halves share. Drag, resize, settings-popup and close-request flags are static here
 * and carry over between events, and close requests raised while drawing take effect only after
 * the group ends.
 */
using RemoteStorage.Game;
using UnityEngine;

namespace RemoteStorage.UI
{
    public static class MainWindow
    {
        /// <summary>
        /// Layout constants are mirrored from PanelLayout so the grid math here matches
        /// PanelLayout.Measure. GripSize is the side of the square resize handle in the panel's
        /// bottom-right corner, in unscaled GUI units.
        /// </summary>
        private const int Cols = PanelLayout.Cols;
        private const float Pad = PanelLayout.Pad;
        private const float TopBar = PanelLayout.TopBar;
        private const float TabH = PanelLayout.TabH;
        private const float GripSize = 18f;

        /// <summary>
        /// These styles are derived from UiKit styles in EnsureStyles and rebuilt whenever
        /// UiKit.Version changes. They stay null until the first Draw.
        /// </summary>
        private static GUIStyle _frame, _hint, _count, _countShadow, _toast, _toastBad;
        private static GUIStyle _tab, _tabOn, _popupTitle, _optionText, _optionTextOn;
        /// <summary>
        /// Set during drawing by the close button, Esc or a successful box open. It is consumed
        /// after GUI.EndGroup, so the panel never closes in the middle of its own group.
        /// </summary>
        private static bool _closeRequested;
        private static bool _settingsOpen;
        /// <summary>
        /// Holds a realtimeSinceStartup deadline. HandleInput swallows at most one left MouseDown
        /// before it, then resets it to zero.
        /// </summary>
        private static float _swallowClicksUntil; // 关闭弹窗的那次点击不穿透到面板
        private static bool _dragging, _resizing;
        private static Vector2 _dragLast; // 屏幕坐标下上一次的鼠标位置
        /// <summary>
        /// Snapshot taken when a resize starts: the mouse position and the panel size. Each resize
        /// event computes the size from the total offset since the grab, rather than adding up
        /// per-event deltas.
        /// </summary>
        private static Vector2 _resizeStartMouse;
        private static float _resizeStartW, _resizeStartH;

        // 鼠标是否在面板矩形内
        public static bool PointerOverWindow { get; private set; }

        /// <summary>
        /// Per-frame update outside IMGUI. Each early exit drops drag, resize and popup state,
        /// clears PointerOverWindow and turns UiBlocker off, so no stale block survives a hidden or
        /// closed panel. NativeStorage.Tick runs even with no game loaded. The hotkey is read
        /// before the Open check so it can open the panel. Any exception also releases the blocker
        /// before logging.
        /// </summary>
        public static void Tick()
        {
            var st = AppState.Instance;
            try
            {
                NativeStorage.Tick();
                // Without loaded game data or a player, the panel is forced closed.
                if (GameMain.data == null || GameMain.mainPlayer == null)
                {
                    if (st.Open) st.Close();
                    ResetInputState();
                    PointerOverWindow = false;
                    UiBlocker.SetBlocking(false);
                    return;
                }

                // VFInput.inputing guards the hotkey, so typing in a text field does not toggle
                // the panel. A null Hotkey config entry disables toggling.
                if (ModConfig.Hotkey != null && !VFInput.inputing && ModConfig.Hotkey.Value.IsDown())
                    st.Toggle();

                if (!st.Open) { ResetInputState(); PointerOverWindow = false; UiBlocker.SetBlocking(false); return; }

                // 游戏界面（ESC / 科技 / 终端等）一打开就立刻隐藏，不做淡入淡出
                bool paused = false, fullscreen = false;
                // Each game flag is read in its own try, so a throwing getter counts as false
                // rather than hiding the panel.
                try { paused = GameMain.isPaused; } catch { }
                try { fullscreen = VFInput.inFullscreenGUI; } catch { }
                st.Visible = !paused && !fullscreen;
                if (!st.Visible) { ResetInputState(); PointerOverWindow = false; UiBlocker.SetBlocking(false); return; }

                // Game input is blocked only while the mouse is inside the panel rect.
                UpdatePointerOverWindow(st);
                UiBlocker.SetBlocking(PointerOverWindow);

                // TickRefresh runs only while the panel is open and visible.
                st.TickRefresh();
            }
            catch (System.Exception e)
            {
                UiBlocker.SetBlocking(false);
                Log.Error("Update 异常: " + e);
            }
        }

        public static void ResetInputState()
        {
            _dragging = _resizing = _settingsOpen = false;
        }

        /// <summary>
        /// Converts Unity's bottom-left screen mouse position into the panel's top-left, unscaled
        /// GUI space, using the Scale last stored by Draw. A Scale of 0.01 or below falls back to
        /// 1. Example: with scale 2 on a 2160-pixel-high screen, a mouse at (400, 2000) maps to
        /// (200, 80).
        /// </summary>
        private static void UpdatePointerOverWindow(AppState st)
        {
            try
            {
                float scale = st.Scale > 0.01f ? st.Scale : 1f;
                var mp = Input.mousePosition;
                float gx = mp.x / scale;
                float gy = (Screen.height - mp.y) / scale;
                PointerOverWindow = new Rect(st.X, st.Y, st.W, st.H).Contains(new Vector2(gx, gy));
            }
            catch { PointerOverWindow = false; } // 拿不到 Input 的 headless 环境
        }

        /// <summary>
        /// Grid metrics depend only on the current panel width and height.
        /// </summary>
        private static PanelMetrics Metrics(AppState st)
        {
            return PanelLayout.Measure(st.W, st.H);
        }

        /// <summary>
        /// IMGUI entry point, which does nothing unless Tick left the panel both open and visible.
        /// The previous GUI.matrix is restored in finally, so a failure here cannot leave other GUI
        /// scaled.
        /// </summary>
        public static void Draw()
        {
            var st = AppState.Instance;
            if (!st.Open || !st.Visible) return;

            var oldMatrix = GUI.matrix;
            try
            {
                UiKit.Ensure();
                EnsureStyles();

                // 按屏幕高度自适应缩放（1080p 附近约 1.0）
                float scale = Mathf.Clamp(Screen.height / 1080f, 0.75f, 1.5f);
                // Stored for Tick, which maps raw mouse coordinates with it. Example: a
                // 1440-pixel-high screen gives 1440/1080 ≈ 1.33, while 720 pixels gives 0.67,
                // which clamps to 0.75.
                st.Scale = scale;
                GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1f));

                // These are the screen dimensions in GUI units after scaling. The size is clamped
                // first, so the position clamp below uses the final width and height.
                float sw = Screen.width / scale, sh = Screen.height / scale;
                PanelLayout.ClampWindowSize(ref st.W, ref st.H, sw, sh);
                // The first draw centers the panel on whole units. Later draws keep the stored
                // position but pull it back inside the screen. Max(0, …) pins the panel to the
                // top-left when it is larger than the screen.
                if (!st.PositionInitialized)
                {
                    st.X = Mathf.Max(0f, Mathf.Round((sw - st.W) * 0.5f));
                    st.Y = Mathf.Max(0f, Mathf.Round((sh - st.H) * 0.5f));
                    st.PositionInitialized = true;
                }
                st.X = Mathf.Clamp(st.X, 0f, Mathf.Max(0f, sw - st.W));
                st.Y = Mathf.Clamp(st.Y, 0f, Mathf.Max(0f, sh - st.H));

                // ESC 先关设置弹窗，再关主界面
                if (Event.current != null && Event.current.type == EventType.KeyDown
                    && Event.current.keyCode == KeyCode.Escape)
                {
                    if (_settingsOpen) _settingsOpen = false;
                    else _closeRequested = true;
                    // Consuming the key keeps Esc from reaching other GUI in the same pass.
                    Event.current.Use();
                }

                // The group makes every panel rect local to the panel's top-left. EndGroup sits in
                // finally, so an exception in DrawPanel cannot leave the group open.
                GUI.BeginGroup(new Rect(st.X, st.Y, st.W, st.H));
                try
                {
                    DrawPanel(st, scale);
                }
                finally
                {
                    GUI.EndGroup();
                }

                // A close raised during DrawPanel is applied here, once the group is closed.
                if (_closeRequested) { _closeRequested = false; _settingsOpen = false; st.Close(); }

                if (PointerOverWindow && Event.current != null)
                    VFInput.onGUI = true; // 阻断地图缩放等游戏交互
            }
            catch (System.Exception e)
            {
                Log.Error("面板绘制异常: " + e);
            }
            finally
            {
                GUI.matrix = oldMatrix;
            }
        }

        /// <summary>
        /// Mouse input is handled before any button is drawn. That way drag, resize and popup
        /// clicks consume their events before the buttons, tabs or grid can react to them. Widgets
        /// are drawn back to front, with the settings popup last so it sits on top.
        /// </summary>
        private static void DrawPanel(AppState st, float scale)
        {
            GUI.Box(new Rect(0f, 0f, st.W, st.H), GUIContent.none, _frame);

            // The top-bar buttons are right-aligned, with the settings button TopBar units left of
            // the close button. The drag area ends 4 units before the settings button, so neither
            // button falls inside the draggable strip.
            var closeRect = new Rect(st.W - Pad - 20f, 3f, 20f, 20f);
            var settingsRect = new Rect(closeRect.x - TopBar, 3f, 20f, 20f);
            var dragArea = new Rect(0f, 0f, Mathf.Max(0f, settingsRect.x - 4f), TopBar);
            var grip = new Rect(st.W - GripSize, st.H - GripSize, GripSize, GripSize);

            HandleInput(st, dragArea, closeRect, settingsRect, grip, scale);

            if (GUI.Button(settingsRect, GUIContent.none, UiKit.CloseButton))
                _settingsOpen = !_settingsOpen;
            DrawSettingsGlyph(settingsRect, _settingsOpen);

            if (GUI.Button(closeRect, "×", UiKit.CloseButton)) _closeRequested = true;

            var tabRect = new Rect(Pad, TopBar, st.W - Pad * 2f, TabH);
            DrawTabs(st, tabRect);
            UiKit.Divider(new Rect(Pad, TopBar + TabH - 1f, st.W - Pad * 2f, 1f));

            var metrics = Metrics(st);
            // The grid view sits directly under the tab strip, with the height PanelLayout
            // computes for the current panel size.
            var view = new Rect(Pad, TopBar + TabH, st.W - Pad * 2f, metrics.ViewHeight);
            DrawGrid(st, view);
            if (st.IsDropTab) DrawDropStatus(st);

            DrawResizeGrip(grip);
            if (_settingsOpen) DrawSettingsPopup(st);
        }

        /// <summary>
        /// Works as a state machine over IMGUI events, checked in priority order: a swallowed
        /// click, an open settings popup, an active resize, starting a resize, then starting or
        /// continuing a drag. Each branch returns, so only one mode handles an event. Drag and
        /// resize use ScreenMouse instead of ev.mousePosition, because the latter is group-local
        /// and would shift as the panel moves.
        /// </summary>
        private static void HandleInput(AppState st, Rect dragArea, Rect close, Rect settings, Rect grip, float scale)
        {
            var ev = Event.current;
            if (ev == null) return;

            // Eats the first left click within 0.25 s of the popup closing, so the click that
            // dismissed it does not also hit a tab, cell or button underneath.
            if (ev.type == EventType.MouseDown && ev.button == 0
                && Time.realtimeSinceStartup < _swallowClicksUntil)
            {
                _swallowClicksUntil = 0f;
                ev.Use();
                return;
            }

            // While the popup is open, a left click on a row applies that scope and a click
            // anywhere else closes the popup. Scrolling over the popup is consumed so the grid
            // behind it does not scroll. No drag or resize can start during this time.
            if (_settingsOpen)
            {
                if (ev.type == EventType.MouseDown && ev.button == 0)
                {
                    var popup = SettingsPopupRect(st);
                    if (SettingRow(popup, 0).Contains(ev.mousePosition))
                    {
                        ApplyScope(st, true);
                        ev.Use();
                    }
                    else if (SettingRow(popup, 1).Contains(ev.mousePosition))
                    {
                        ApplyScope(st, false);
                        ev.Use();
                    }
                    else
                    {
                        _settingsOpen = false;
                        _swallowClicksUntil = Time.realtimeSinceStartup + 0.25f;
                        ev.Use();
                    }
                    return;
                }
                if (ev.type == EventType.ScrollWheel)
                {
                    if (SettingsPopupRect(st).Contains(ev.mousePosition)) ev.Use();
                    return;
                }
                return;
            }

            if (_resizing)
            {
                if (ev.type == EventType.MouseDrag)
                {
                    var mouse = ScreenMouse(scale);
                    float sw = Screen.width / Mathf.Max(0.01f, scale);
                    float sh = Screen.height / Mathf.Max(0.01f, scale);
                    // The new size is the start size plus the total mouse offset, then clamped to
                    // the screen. Example: starting at 600x400 and dragging by (+50, -30) requests
                    // 650x370 before ClampWindowSize.
                    float w = _resizeStartW + mouse.x - _resizeStartMouse.x;
                    float h = _resizeStartH + mouse.y - _resizeStartMouse.y;
                    PanelLayout.ClampWindowSize(ref w, ref h, sw, sh);
                    st.W = w;
                    st.H = h;
                    // The position is clamped again, because a larger panel may now overhang the
                    // screen edge.
                    st.X = Mathf.Clamp(st.X, 0f, Mathf.Max(0f, sw - st.W));
                    st.Y = Mathf.Clamp(st.Y, 0f, Mathf.Max(0f, sh - st.H));
                    ev.Use();
                }
                else if (ev.type == EventType.MouseUp || ev.rawType == EventType.MouseUp)
                {
                    // rawType also catches a MouseUp whose type was changed to Used by other
                    // handling. The position and size are saved only on release.
                    _resizing = false;
                    st.SaveWindowPosition();
                }
                return;
            }

            // The grip is tested before the drag area, so a press in the corner resizes rather
            // than moves.
            if (ev.type == EventType.MouseDown && ev.button == 0 && grip.Contains(ev.mousePosition))
            {
                _resizing = true;
                _resizeStartMouse = ScreenMouse(scale);
                _resizeStartW = st.W;
                _resizeStartH = st.H;
                ev.Use();
                return;
            }

            // When no drag is active, only a left press in the top-bar drag area outside both
            // buttons starts one. All other events pass on to the widgets.
            if (!_dragging)
            {
                if (ev.type == EventType.MouseDown && ev.button == 0
                    && dragArea.Contains(ev.mousePosition)
                    && !close.Contains(ev.mousePosition)
                    && !settings.Contains(ev.mousePosition))
                {
                    _dragging = true;
                    _dragLast = ScreenMouse(scale);
                    ev.Use();
                }
                return;
            }

            if (ev.type == EventType.MouseDrag)
            {
                var m = ScreenMouse(scale);
                // Moves the panel by the per-event delta from the last screen mouse position, then
                // clamps it to the screen. Example: a last position of (100, 50) and a current one
                // of (112, 47) shift the panel by (12, -3).
                st.X += m.x - _dragLast.x;
                st.Y += m.y - _dragLast.y;
                _dragLast = m;
                float sw = Screen.width / Mathf.Max(0.01f, scale);
                float sh = Screen.height / Mathf.Max(0.01f, scale);
                st.X = Mathf.Clamp(st.X, 0f, Mathf.Max(0f, sw - st.W));
                st.Y = Mathf.Clamp(st.Y, 0f, Mathf.Max(0f, sh - st.H));
                ev.Use();
            }
            else if (ev.type == EventType.MouseUp || ev.rawType == EventType.MouseUp)
            {
                _dragging = false;
                st.SaveWindowPosition();
            }
        }

        /// <summary>
        /// Same mapping as UpdatePointerOverWindow but without the scale guard, so callers must
        /// pass a nonzero scale. Draw clamps it to at least 0.75.
        /// </summary>
        private static Vector2 ScreenMouse(float scale)
        {
            var m = Input.mousePosition;
            return new Vector2(m.x / scale, (Screen.height - m.y) / scale);
        }

        /// <summary>
        /// The popup is right-aligned under the top bar, 180 to 340 units wide depending on panel
        /// width, with a fixed 104-unit height for the title and two rows. HandleInput and
        /// DrawSettingsPopup both call this, so hit tests and drawing share one geometry.
        /// </summary>
        private static Rect SettingsPopupRect(AppState st)
        {
            float width = Mathf.Min(340f, Mathf.Max(180f, st.W - Pad * 2f));
            float height = 104f;
            return new Rect(st.W - Pad - width, TopBar + 2f, width, height);
        }

        /// <summary>
        /// Rows start 34 units below the popup top and step by 36. Row 0 spans y+34 to y+64 and row
        /// 1 spans y+70 to y+100, both inside the 104-unit popup.
        /// </summary>
        private static Rect SettingRow(Rect popup, int index)
        {
            return new Rect(popup.x + Pad, popup.y + 34f + index * 36f, popup.width - Pad * 2f, 30f);
        }

        /// <summary>
        /// Closes the popup and arms the click swallow even when the chosen scope is already
        /// active. Only a real change updates AppState and persists the choice to the config entry
        /// when it exists. It then calls OnScopeChanged, logging instead of throwing if that fails.
        /// </summary>
        private static void ApplyScope(AppState st, bool allPlanets)
        {
            _settingsOpen = false;
            _swallowClicksUntil = Time.realtimeSinceStartup + 0.25f;
            if (st.ShowAllPlanets == allPlanets) return;

            st.ShowAllPlanets = allPlanets;
            if (ModConfig.ShowAllPlanets != null) ModConfig.ShowAllPlanets.Value = allPlanets;
            try { st.OnScopeChanged(); }
            catch (System.Exception e) { Log.Error("切换显示范围失败: " + e); }
        }

        /// <summary>
        /// Row 0 is the all-planets option and row 1 the current-planet option, matching the
        /// indices HandleInput tests.
        /// </summary>
        private static void DrawSettingsPopup(AppState st)
        {
            var popup = SettingsPopupRect(st);
            GUI.Box(popup, GUIContent.none, UiKit.Box);
            GUI.Label(new Rect(popup.x + Pad + 2f, popup.y + 7f, popup.width - TopBar, 18f),
                Locale.T("显示范围", "Display scope"), _popupTitle);
            DrawSettingRow(SettingRow(popup, 0), Locale.T("显示所有星球的储物箱、凋落物", "All planets: boxes and drops"), st.ShowAllPlanets);
            DrawSettingRow(SettingRow(popup, 1), Locale.T("只显示当前星球的储物箱、凋落物", "Only the current planet"), !st.ShowAllPlanets);
        }

        /// <summary>
        /// A selected row gets the highlighted background, an accent-colored square marker and bold
        /// text. GUI.color is restored so the tint does not leak into later drawing.
        /// </summary>
        private static void DrawSettingRow(Rect r, string text, bool selected)
        {
            GUI.Box(r, GUIContent.none, selected ? UiKit.RowSel : UiKit.Chip);
            var mark = new Rect(r.x + 9f, r.y + (r.height - 10f) * 0.5f, 10f, 10f);
            var oldColor = GUI.color;
            GUI.color = selected ? UiKit.Accent : UiKit.Dim;
            GUI.DrawTexture(mark, UiKit.WhiteTex);
            GUI.color = oldColor;
            GUI.Label(new Rect(r.x + 26f, r.y, r.width - 32f, r.height), text, selected ? _optionTextOn : _optionText);
        }

        private static void DrawSettingsGlyph(Rect r, bool active)
        {
            var oldColor = GUI.color;
            GUI.color = active ? UiKit.Accent : UiKit.Muted;
            float x = r.x + 5f, w = r.width - 10f;
            for (int i = 0; i < 3; i++)
            {
                float y = r.y + 6f + i * 4f;
                GUI.DrawTexture(new Rect(x, y, w, 1.5f), UiKit.WhiteTex);
                float knob = i == 0 ? 0.25f : (i == 1 ? 0.68f : 0.44f);
                GUI.DrawTexture(new Rect(x + w * knob, y - 1.5f, 3f, 4.5f), UiKit.WhiteTex);
            }
            GUI.color = oldColor;
        }

        /// <summary>
        /// Draws pairs of horizontal and vertical strokes, 6, 10 and 14 units long, each pair
        /// stepping 4 units inward from the grip's bottom-right corner. The strokes use a
        /// semi-transparent accent color.
        /// </summary>
        private static void DrawResizeGrip(Rect grip)
        {
            var oldColor = GUI.color;
            GUI.color = new Color(UiKit.Accent.r, UiKit.Accent.g, UiKit.Accent.b, 0.55f);
            for (int i = 0; i < 3; i++)
            {
                float len = 6f + i * 4f;
                GUI.DrawTexture(new Rect(grip.xMax - 3f - len, grip.yMax - 3f - i * 4f, len, 1.5f), UiKit.WhiteTex);
                GUI.DrawTexture(new Rect(grip.xMax - 3f - i * 4f, grip.yMax - 3f - len, 1.5f, len), UiKit.WhiteTex);
            }
            GUI.color = oldColor;
        }

        /// <summary>
        /// Every tab, plus the Take all button on drop tabs, shares the row width; each width is
        /// clamped to 40–104 units, and the font shrinks with it. Example: 4 tabs plus the button
        /// in 500 units gives (500 - 24) / 5 = 95.2 and font size 11. The font size is written into
        /// the shared tab styles on every call.
        /// </summary>
        private static void DrawTabs(AppState st, Rect area)
        {
            if (st.Tabs.Count == 0) return;
            const float gap = 6f;
            int count = st.Tabs.Count + (st.IsDropTab ? 1 : 0);
            float w = Mathf.Clamp((area.width - gap * (count - 1)) / count, 40f, 104f);
            int fs = w < 66f ? 9 : (w < 86f ? 10 : 11);
            _tab.fontSize = fs;
            _tabOn.fontSize = fs;
            float x = area.x, y = area.y + 2f;
            for (int i = 0; i < st.Tabs.Count; i++)
            {
                bool on = st.TabIndex == i;
                if (GUI.Button(new Rect(x, y, w, 22f), TabLabel(st.Tabs[i]), on ? _tabOn : _tab))
                    st.SelectTab(i);
                x += w + gap;
            }
            // Take all is right-aligned in the strip rather than placed after the last tab. It
            // acts on the current drop tab and the scope planet.
            if (st.IsDropTab && GUI.Button(new Rect(area.xMax - w, y, w, 22f), Locale.T("全部拿取", "Take all"), _tabOn))
                st.Drops.TakeAll(st.IsBuildingDropTab, st.ScopePlanetId);
        }

        /// <summary>
        /// Maps a tab id, either a storage category or one of AppState's drop-tab ids, to its
        /// label. Unknown ids show "?".
        /// </summary>
        private static string TabLabel(int tab)
        {
            switch (tab)
            {
                case StorageInfo.CatBuilding: return Locale.T("建筑", "Buildings");
                case StorageInfo.CatMaterial: return Locale.T("原材料", "Materials");
                case StorageInfo.CatMixed: return Locale.T("混合", "Mixed");
                case StorageInfo.CatEmpty: return Locale.T("空箱", "Empty");
                case AppState.TabDropsBuilding: return Locale.T("建筑掉落", "Bldg drops");
                case AppState.TabDropsMaterial: return Locale.T("材料掉落", "Mat drops");
                default: return "?";
            }
        }

        /// <summary>
        /// In current-planet scope with a negative LocalPlanetId, the hint explains why nothing is
        /// listed instead of reporting an empty grid.
        /// </summary>
        private static string EmptyHint(AppState st, bool drops)
        {
            if (!st.ShowAllPlanets && st.LocalPlanetId < 0)
                return Locale.T("当前不在星球上：只显示当前星球的物品", "Not on a planet: current-planet scope");
            return drops ? Locale.T("地面上没有掉落物", "No drops on the ground") : Locale.T("没有储物箱", "No storage boxes");
        }

        /// <summary>
        /// Only rows that overlap the scroll viewport are drawn. Content height is rows times pitch
        /// minus the trailing gap, but never less than the view. The stored scroll is clamped
        /// before BeginScrollView, so a shrunk list cannot leave it past the end. Example: 25 boxes
        /// with a Cols of 8 gives (25 + 7) / 8 = 4 rows.
        /// </summary>
        private static void DrawGrid(AppState st, Rect view)
        {
            if (st.IsDropTab) { DrawDropGrid(st, view); return; }

            var boxes = st.Categories[st.Tab];

            int total = boxes.Count;
            if (total == 0)
            {
                GUI.Label(view, EmptyHint(st, false), _hint);
                return;
            }

            var layout = Metrics(st);
            float pitch = layout.Pitch;
            float cell = layout.Cell;
            int visibleRows = layout.VisibleRows;
            int rows = (total + Cols - 1) / Cols;
            float contentH = Mathf.Max(view.height, rows * pitch - PanelLayout.Gap);
            float maxScroll = Mathf.Max(0f, contentH - view.height);
            if (st.BoxScroll.y > maxScroll) st.BoxScroll.y = maxScroll;
            if (st.BoxScroll.y < 0f) st.BoxScroll.y = 0f;

            ApplyCellStyles(cell);
            _countScale = cell / 60f;

            var area = new Rect(0f, 0f, layout.ContentWidth, contentH);
            // The vertical scrollbar is forced on only when the rows exceed the visible count.
            st.BoxScroll = GUI.BeginScrollView(view, st.BoxScroll, area, false, rows > visibleRows);
            try
            {
                // firstRow is the row at the scroll offset, and lastRow adds one row for a partly
                // shown bottom row. Example: scroll 130, pitch 64 and 5 visible rows give rows 2
                // through 7, limited by the row count.
                int firstRow = Mathf.Clamp(Mathf.FloorToInt(st.BoxScroll.y / pitch), 0, rows - 1);
                int lastRow = Mathf.Min(rows, firstRow + visibleRows + 1);

                // 只画可见范围内的空槽，而不是整个内容区
                int drawEnd = Mathf.Max(lastRow, visibleRows);
                // Empty slots are drawn through at least visibleRows, so a short list still fills
                // the view with placeholders. Occupied cells are drawn over them afterwards.
                for (int r = firstRow; r < drawEnd; r++)
                    for (int c = 0; c < Cols; c++)
                        GUI.Box(new Rect(c * pitch, r * pitch, cell, cell), GUIContent.none, UiKit.SlotEmpty);

                for (int r = firstRow; r < lastRow; r++)
                {
                    for (int c = 0; c < Cols; c++)
                    {
                        int idx = r * Cols + c;
                        // The last row may be partial, so the loop breaks at the end of the list.
                        if (idx >= total) break;
                        DrawCell(st, new Rect(c * pitch, r * pitch, cell, cell), boxes[idx], cell);
                    }
                }
            }
            finally { GUI.EndScrollView(); }
        }

        /// <summary>
        /// The whole cell is a button that opens the box, with the icon, count strip and selection
        /// corners drawn over it. The count appears only when the box has ShowCount set and its
        /// AdjustedTotal is positive. Corners mark the box whose Key matches the current selection.
        /// </summary>
        private static void DrawCell(AppState st, Rect r, StorageInfo box, float cell)
        {
            if (GUI.Button(r, GUIContent.none, UiKit.Slot)) OpenBox(st, box);

            float iconPad = Mathf.Max(2f, cell * 0.0833f);
            UiKit.DrawStorageIcon(new Rect(r.x + iconPad, r.y + iconPad, r.width - iconPad * 2f, r.height - iconPad * 2f), box);
            if (box != null && box.ShowCount && st.AdjustedTotal(box) > 0)
                DrawCount(r, st.AdjustedTotal(box));
            if (box != null && st.Selected != null && st.Selected.Key == box.Key)
                UiKit.DrawCorners(r, new Color(UiKit.Accent.r, UiKit.Accent.g, UiKit.Accent.b, 0.85f),
                    Mathf.Max(5f, cell * 0.15f), Mathf.Max(1.5f, cell * 0.033f));
        }

        /// <summary>
        /// Uses the same virtualized layout as DrawGrid over the building or material drop list,
        /// with its own scroll state. Clicks and hovers are only recorded inside the scroll view
        /// and acted on after EndScrollView. This puts the tooltip in panel coordinates on top of
        /// the grid, and Take runs outside the view's clip.
        /// </summary>
        private static void DrawDropGrid(AppState st, Rect view)
        {
            var drops = st.Drops;
            var list = st.IsBuildingDropTab ? drops.Building : drops.Material;
            if (list.Count == 0)
            {
                // An empty tab says whether other drop types exist or nothing lies on the ground.
                // The hover id is cleared so no stale hover remains.
                GUI.Label(view, drops.TypeCount > 0 ? Locale.T("这个分类下没有掉落物", "No drops in this category") : EmptyHint(st, true), _hint);
                drops.HoverItemId = 0;
                return;
            }

            var layout = Metrics(st);
            float pitch = layout.Pitch;
            float cell = layout.Cell;
            int visibleRows = layout.VisibleRows;
            int rows = (list.Count + Cols - 1) / Cols;
            float contentH = Mathf.Max(view.height, rows * pitch - PanelLayout.Gap);
            float maxScroll = Mathf.Max(0f, contentH - view.height);
            if (drops.Scroll.y > maxScroll) drops.Scroll.y = maxScroll;
            if (drops.Scroll.y < 0f) drops.Scroll.y = 0f;

            ApplyCellStyles(cell);
            _countScale = cell / 60f;

            int requestItem = 0;
            int hoverItem = 0;
            long hoverCount = 0;

            var area = new Rect(0f, 0f, layout.ContentWidth, contentH);
            drops.Scroll = GUI.BeginScrollView(view, drops.Scroll, area, false, rows > visibleRows);
            try
            {
                int firstRow = Mathf.Clamp(Mathf.FloorToInt(drops.Scroll.y / pitch), 0, rows - 1);
                int lastRow = Mathf.Min(rows, firstRow + visibleRows + 1);

                int drawEnd = Mathf.Max(lastRow, visibleRows);
                for (int r = firstRow; r < drawEnd; r++)
                    for (int c = 0; c < Cols; c++)
                        GUI.Box(new Rect(c * pitch, r * pitch, cell, cell), GUIContent.none, UiKit.SlotEmpty);

                float iconPad = Mathf.Max(2f, cell * 0.0833f);

                for (int r = firstRow; r < lastRow; r++)
                {
                    for (int c = 0; c < Cols; c++)
                    {
                        int idx = r * Cols + c;
                        if (idx >= list.Count) break;

                        var d = list[idx];
                        var rect = new Rect(c * pitch, r * pitch, cell, cell);
                        if (GUI.Button(rect, GUIContent.none, UiKit.Slot)) requestItem = d.ItemId;

                        UiKit.DrawItemIcon(new Rect(rect.x + iconPad, rect.y + iconPad, rect.width - iconPad * 2f, rect.height - iconPad * 2f), d.ItemId);
                        DrawCount(rect, d.Count);

                        if (Event.current != null && rect.Contains(Event.current.mousePosition))
                        {
                            hoverItem = d.ItemId;
                            hoverCount = d.Count;
                        }
                    }
                }
            }
            finally { GUI.EndScrollView(); }

            // Hover is rewritten every pass, so it returns to zero once the mouse leaves every
            // cell.
            drops.HoverItemId = hoverItem;
            drops.HoverCount = hoverCount;

            if (hoverItem > 0) DrawDropTooltip(st, hoverItem, hoverCount);
            if (requestItem > 0) drops.Take(requestItem, st.ScopePlanetId);
        }

        /// <summary>
        /// Builds a tooltip with name, type and exact count, plus an extra note for one specific
        /// item id. It starts 16 units right of and 12 below the mouse, moves left at the right
        /// edge, flips above the mouse at the bottom edge, and stays at least 4 units from the
        /// top-left.
        /// </summary>
        private static void DrawDropTooltip(AppState st, int itemId, long count)
        {
            string name = ItemDb.Name(itemId);
            string type = ItemDb.TypeText(itemId);
            string text = name + "\n" + type + " · " + Locale.Exact(count) + Locale.T(" 个", " items");
            if (itemId == 1099) text += "\n" + Locale.T("（沙土：拿取后存入沙土池）", "(soil pile: goes to the sand pool)");
            text += "\n" + Locale.T("点击 → 全部拿取", "Click -> take all");

            var content = new GUIContent(text);
            // Width is capped by the panel, and the height is measured with the tooltip style at
            // that width.
            float maxW = Mathf.Min(300f, st.W - TopBar);
            float h = UiKit.Tooltip.CalcHeight(content, maxW);

            var mouse = Event.current.mousePosition;
            float x = mouse.x + 16f, y = mouse.y + 12f;
            if (x + maxW > st.W - 6f) x = st.W - 6f - maxW;
            if (y + h > st.H - 6f) y = mouse.y - h - 8f;
            if (x < 4f) x = 4f;
            if (y < 4f) y = 4f;

            GUI.Box(new Rect(x, y, maxW, h), content, UiKit.Tooltip);
        }

        /// <summary>
        /// Shows the drop status message, if any, as a centered toast 22 units above the panel
        /// bottom and at most 460 units wide. It uses the warning color when StatusError is set.
        /// </summary>
        private static void DrawDropStatus(AppState st)
        {
            string msg = st.Drops.CurrentStatus;
            if (string.IsNullOrEmpty(msg)) return;
            var content = new GUIContent(msg);
            float w = Mathf.Min(460f, st.W - 32f);
            float h = UiKit.Tooltip.CalcHeight(content, w);
            float x = Mathf.Round((st.W - w) * 0.5f);
            GUI.Box(new Rect(x, st.H - h - 22f, w, h), content, st.Drops.StatusError ? _toastBad : _toast);
        }

        /// <summary>
        /// Set to cell / 60 before each grid is drawn, so the count text and strip scale with the
        /// cells. Example: a 72-unit cell gives 1.2, and 11 × 1.2 rounds to font size 13.
        /// </summary>
        private static float _countScale = 1f;
        private static int _slotBorder = -1; // 便签 border 缓存，只在格子尺寸变化时重建
        /// <summary>
        /// Draws a translucent dark strip along the cell bottom with the compact count
        /// right-aligned over it. A black copy offset by at least one unit acts as a shadow. Font
        /// size is 11 times the scale, clamped to 7–24, and is written into the shared count styles
        /// on each call.
        /// </summary>
        private static void DrawCount(Rect cellRect, long count)
        {
            string text = Locale.Compact(count);
            float s = _countScale;
            int fs = Mathf.Clamp(Mathf.RoundToInt(11f * s), 7, 24);
            _count.fontSize = fs;
            _countShadow.fontSize = fs;

            float stripH = 15f * s;
            float strip = cellRect.yMax - stripH;
            // 数量底衬色条：右下角挤一排数字，没有底色就跟图标融在一起
            var oldColor = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.38f);
            GUI.DrawTexture(new Rect(cellRect.x + 3f * s, strip, cellRect.width - 6f * s, 13f * s), UiKit.WhiteTex);
            GUI.color = oldColor;

            var lblRect = new Rect(cellRect.x + 2f * s, cellRect.yMax - 17f * s, cellRect.width - 7f * s, 16f * s);
            float o = Mathf.Max(1f, s);
            GUI.Label(new Rect(lblRect.x + o, lblRect.y + o, lblRect.width, lblRect.height), text, _countShadow);
            GUI.Label(lblRect, text, _count);
        }

        /// <summary>
        /// A non-positive StorageId marks a stale entry, so Scan(true) runs instead of an open. On
        /// success the box becomes the selection and the panel closes after this pass. On failure
        /// NativeStorage.LastFailure is logged and the panel stays open.
        /// </summary>
        private static void OpenBox(AppState st, StorageInfo box)
        {
            if (box == null) return;
            if (box.StorageId <= 0) { Log.Warn("储物箱已失效，重新扫描：storageId=" + box.StorageId); st.Scan(true); return; }
            if (NativeStorage.TryOpen(box)) { st.Selected = box; _closeRequested = true; return; }

            string failure = NativeStorage.LastFailure;
            if (string.IsNullOrEmpty(failure)) failure = "unknown";
            Log.Error("远程储物箱打开失败：" + failure);
        }

        private static int _styleVersion = -1;
        /// <summary>
        /// Rebuilds every derived style only when UiKit.Version differs from the last built
        /// version. It also resets the slot-border cache so ApplyCellStyles reapplies borders to
        /// the UiKit slot styles.
        /// </summary>
        private static void EnsureStyles()
        {
            if (_styleVersion == UiKit.Version) return;
            _styleVersion = UiKit.Version;
            _slotBorder = -1;
            _frame = new GUIStyle(UiKit.Window) { padding = new RectOffset(0, 0, 0, 0) };
            _hint = new GUIStyle(UiKit.Small)
            {
                alignment = TextAnchor.MiddleCenter,
                clipping = TextClipping.Clip,
                normal = { textColor = UiKit.Dim }
            };
            _count = new GUIStyle(UiKit.Small)
            {
                fontSize = 11,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.LowerRight,
                clipping = TextClipping.Clip,
                normal = { textColor = new Color(1f, 1f, 1f, 0.96f) }
            };
            // The shadow copies the finished count style, so it must be built after _count; the
            // same holds for _toastBad and _optionTextOn.
            _countShadow = new GUIStyle(_count)
            {
                normal = { textColor = new Color(0f, 0f, 0f, 0.82f) }
            };
            _toast = new GUIStyle(UiKit.Tooltip)
            {
                fontSize = 11,
                alignment = TextAnchor.MiddleCenter
            };
            _toastBad = new GUIStyle(_toast)
            {
                normal = { textColor = UiKit.Warn }
            };
            _tab = new GUIStyle(UiKit.Button) { padding = new RectOffset(3, 3, 3, 3) };
            _tabOn = new GUIStyle(UiKit.ButtonOn) { padding = new RectOffset(3, 3, 3, 3) };
            _popupTitle = new GUIStyle(UiKit.Section)
            {
                fontStyle = FontStyle.Bold,
                normal = { textColor = UiKit.Accent },
                alignment = TextAnchor.MiddleLeft
            };
            _optionText = new GUIStyle(UiKit.Label)
            {
                fontSize = 11,
                alignment = TextAnchor.MiddleLeft,
                clipping = TextClipping.Clip
            };
            _optionTextOn = new GUIStyle(_optionText)
            {
                fontStyle = FontStyle.Bold,
                normal = { textColor = new Color(0.90f, 0.995f, 1f) }
            };
        }

        // 便签的边框宽度得跟着格子走，否则格子一放大它就不合比例
        private static void ApplyCellStyles(float cell)
        {
            // The border is 17% of the cell, clamped to 3–20; for example, a 60-unit cell gives
            // 10. This changes the shared UiKit slot styles, and the cache skips reassignment
            // while the size is unchanged.
            int border = Mathf.Clamp(Mathf.RoundToInt(cell * 0.17f), 3, 20);
            if (border == _slotBorder) return;
            _slotBorder = border;
            UiKit.Slot.border = new RectOffset(border, border, border, border);
            UiKit.SlotEmpty.border = new RectOffset(border, border, border, border);
        }
    }
}
