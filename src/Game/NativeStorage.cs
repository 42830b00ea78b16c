/*
 * Opens the game's storage window on a box in any loaded factory and keeps it bound there. TryOpen
 * checks the target, closes and clears the window, then opens it while a pending target is
 * registered, so that TryConsumePendingOpen binds the remote box during the open. Afterwards it
 * verifies the binding, forces it if needed and starts a session. While a session lasts,
 * PrepareUpdate and Tick compare the window's factory, storage and storageId with the session and
 * rebind when they drift. Tick ends the session when the window closes or a rebind fails. All of
 * this state is static, so there is only one session at a time.
 */
using System;
using System.Reflection;

namespace RemoteStorage.Game
{
    /// <summary>
    /// 让原生储物箱窗口（UIStorageWindow）直接打开，
    /// 并把窗口重绑到任意星球的 storageId，实现远程存取。
    ///
    /// 为什么要 HardReset()：原生窗口会残留上一次的 storageId，
    /// 故须先关闭+把 storageId 重置为 0 再打开。
    ///
    /// 全部通过 try/catch 防崩。
    /// </summary>
    public static class NativeStorage
    {
        /// <summary>
        /// The three session properties are set together only after a successful open and are reset
        /// together by ClearSession.
        /// </summary>
        public static bool SessionActive { get; private set; }
        public static int SessionStorageId { get; private set; }
        public static PlanetFactory SessionFactory { get; private set; }
        /// <summary>
        /// True only while TryOpen runs. It also blocks TryOpen from being entered again during
        /// that time.
        /// </summary>
        public static bool Opening { get; private set; }
        /// <summary>
        /// Cached reflection handle for the window's private _storageId field. If the field is not
        /// found it stays null, and the lookup is repeated on every reset.
        /// </summary>
        private static FieldInfo _storageIdField;

        // 当前待绑定的目标，打开窗口时由 TryConsumePendingOpen 用来覆盖原版的箱子绑定。
        private static bool _pendingOpen;
        private static PlanetFactory _pendingFactory;
        private static FactoryStorage _pendingStorage;
        private static int _pendingStorageId;

        /// <summary>远程会话中或正在打开原生储物箱窗口时为 true</summary>
        public static bool SuppressInspect
        {
            get { return SessionActive || Opening; }
        }

        /// <summary>登记待绑定的目标；factory/storage 为空或 storageId 不大于 0 时不生效。</summary>
        public static void SetPendingOpen(PlanetFactory factory, FactoryStorage storage, int storageId)
        {
            // The target fields are stored even when they are invalid. Only _pendingOpen decides
            // whether TryConsumePendingOpen acts on them.
            _pendingOpen = factory != null && storage != null && storageId > 0;
            _pendingFactory = factory;
            _pendingStorage = storage;
            _pendingStorageId = storageId;
        }

        public static void ClearPendingOpen()
        {
            _pendingOpen = false;
            _pendingFactory = null;
            _pendingStorage = null;
            _pendingStorageId = 0;
        }

        /// <summary>
        /// 有待绑定目标时把窗口绑到该远程箱子并返回 true（含异常），pending 随即清空；
        /// 没有待绑定目标时返回 false。
        /// </summary>
        public static bool TryConsumePendingOpen(UIStorageWindow window)
        {
            if (!_pendingOpen || window == null)
                return false;
            // Pending state is cleared before the binding starts, so a second open or an exception
            // below cannot consume it twice.
            _pendingOpen = false;
            PlanetFactory f = _pendingFactory;
            FactoryStorage st = _pendingStorage;
            int sid = _pendingStorageId;
            _pendingFactory = null;
            _pendingStorage = null;
            _pendingStorageId = 0;
            try
            {
                window.factory = f;
                window.factoryStorage = st;
                window.player = GameMain.mainPlayer;
                window.history = GameMain.history;
                window.storageId = sid;
                // Moving the window to the end of its sibling list draws it above the others. A
                // failure here does not affect the binding.
                try { window.transform.SetAsLastSibling(); } catch { }
                return true; // 只要消费了 pending(含异常) 就跳过原箱绑定
            }
            catch (Exception e)
            {
                Log.Error("拦截 _OnOpen 绑定远程箱子异常: " + e);
                // Returns true even after an exception, so the game's own binding to whatever box
                // the player was looking at is still skipped.
                return true;
            }
        }

        public static void ClearSession()
        {
            SessionActive = false;
            SessionStorageId = 0;
            SessionFactory = null;
        }

        public static bool SessionBindingValid()
        {
            // The binding is valid only when the session's storageId is below both the cursor and
            // the array length and that slot still holds a component with the same id. A removed
            // box fails this check.
            if (!SessionActive || SessionFactory == null || SessionFactory.factoryStorage == null)
                return false;
            FactoryStorage st = SessionFactory.factoryStorage;
            if (SessionStorageId <= 0 || st.storagePool == null) return false;
            if (SessionStorageId >= st.storageCursor || SessionStorageId >= st.storagePool.Length) return false;
            StorageComponent sc = st.storagePool[SessionStorageId];
            return sc != null && sc.id == SessionStorageId;
        }

        /// <summary>
        /// 每帧在原生窗口 Update 之前调用，保证窗口仍绑在本 session 的 storageId 上。
        /// 自动重绑时不 _Close/_Open。
        /// </summary>
        public static void PrepareUpdate(UIStorageWindow window)
        {
            if (!SessionActive || window == null || !window.active)
                return;
            // An invalid binding is left alone here. Tick, through the failed Rebind, is what ends
            // the session.
            if (!SessionBindingValid())
                return;
            if (window.storageId == SessionStorageId &&
                window.factory == SessionFactory &&
                window.factoryStorage == SessionFactory.factoryStorage)
                return;
            Rebind(window);
        }

        private static bool Rebind(UIStorageWindow window)
        {
            if (window == null || SessionFactory == null || SessionFactory.factoryStorage == null)
                return false;
            if (!SessionBindingValid())
                return false;

            window.factory = SessionFactory;
            window.factoryStorage = SessionFactory.factoryStorage;
            window.player = GameMain.mainPlayer;
            window.history = GameMain.history;
            // The private field is zeroed first, so the property assignment below is a change from
            // 0 rather than a same-value write.
            ResetStorageId(window);
            window.storageId = SessionStorageId;
            // Reading the value back confirms that the setter kept it. A false result makes Tick
            // end the session.
            return window.storageId == SessionStorageId;
        }

        /// <summary>监测窗口是否仍绑着 session 的 storageId，被切走则自动重绑；窗口关闭或重绑失败则结束会话</summary>
        public static void Tick()
        {
            if (!SessionActive) return;
            UIStorageWindow w = FindWindow();
            // A closed or missing window ends the session, so a new remote open has to go through
            // TryOpen again.
            if (w == null || !w.active)
            {
                ClearSession();
                return;
            }

            if (w.storageId == SessionStorageId && w.factory == SessionFactory &&
                w.factoryStorage == (SessionFactory != null ? SessionFactory.factoryStorage : null))
                return;

            if (Rebind(w))
                return;
            ClearSession();
        }

        private static UIStorageWindow FindWindow()
        {
            try
            {
                UIRoot r = UIRoot.instance;
                if (r == null || r.uiGame == null) return null;
                return r.uiGame.storageWindow;
            }
            catch { return null; }
        }

        /// <summary>
        /// 打开目标箱子的原生窗口。
        /// 包含 HardReset（关闭+清 storageId）应对原生窗口残留旧绑定的问题。
        /// </summary>
        public static bool TryOpen(StorageInfo box)
        {
            // A nested call during an open fails at once instead of resetting the window in the
            // middle of that open.
            if (Opening) return false;
            Opening = true;
            try { return TryOpenInternal(box); }
            finally { Opening = false; }
        }

        private static bool TryOpenInternal(StorageInfo box)
        {
            // Cleared on each attempt so the panel never shows a reason left over from an earlier
            // try.
            LastFailure = "";
            if (box == null) return Fail("box 为空");

            // 清掉残留的 escape 标志，防止刚打开的窗口被误关。
            try { VFInput.escape = false; VFInput.delayedEscape = false; } catch { }

            if (box.StorageId <= 0)
                return Fail("storageId 无效 (" + box.StorageId + ")");

            try
            {
                UIRoot root = UIRoot.instance;
                if (root == null || root.uiGame == null)
                    return Fail("UIRoot/uiGame 为空");

                UIGame uiGame = root.uiGame;
                UIStorageWindow win = uiGame.storageWindow;

                if (win == null || !win.inited)
                    return Fail("原生储物箱窗口未初始化");

                PlanetFactory factory = ResolveFactory(box);
                if (factory == null || factory.factoryStorage == null)
                    return Fail("找不到目标星球的工厂", win);

                FactoryStorage fs = factory.factoryStorage;
                if (fs.storagePool == null)
                    return Fail("目标工厂 storagePool 为空", win);
                // storageId must be below both the allocation cursor and the array length. Ids of
                // 0 or less were already rejected above.
                if (box.StorageId >= fs.storageCursor || box.StorageId >= fs.storagePool.Length)
                    return Fail("storageId 越界 (" + box.StorageId + ")", win);

                StorageComponent sc = fs.storagePool[box.StorageId];
                if (sc == null || sc.id != box.StorageId)
                    return Fail("storagePool 里没有这个箱子", win);

                // Updates the snapshot's component reference if the pool now holds a different
                // object for this id.
                if (!ReferenceEquals(sc, box.Storage))
                    box.Storage = sc;

                // Only entityCursor bounds the entity id here; the entity pool itself is not
                // checked.
                if (sc.entityId <= 0 || sc.entityId >= factory.entityCursor)
                    return Fail("箱子 entityId 无效 (" + sc.entityId + ")", win);

                // Inspection is cleared and the window reset before any opening call, so the open
                // cannot rebind the old target.
                ClearInspect(GameMain.mainPlayer);
                HardReset(win);

                // ShutAllFunctionWindow / OpenPlayerInventory 只调一次。
                try { uiGame.ShutAllFunctionWindow(); }
                catch (Exception e) { Log.Warn("ShutAllFunctionWindow 异常（继续打开）: " + e); }
                try { uiGame.OpenPlayerInventory(); }
                catch (Exception e) { Log.Warn("OpenPlayerInventory 异常（继续打开）: " + e); }

                // 登记目标后打开窗口，打开过程中由 TryConsumePendingOpen 绑定远程箱子。
                SetPendingOpen(factory, fs, box.StorageId);
                try { uiGame.OpenStorageWindow(); }
                catch (Exception e) { Log.Warn("OpenStorageWindow 异常: " + e); }
                // This clear covers the case where the open path never consumed the pending
                // target, so a later unrelated open is not redirected.
                ClearPendingOpen(); // 兜底清零

                // The second attempt calls the window's _Open directly, with the same target
                // registered again.
                if (!win.active)
                {
                    Log.Warn("OpenStorageWindow 后窗口没有激活，尝试直接 _Open()。");
                    SetPendingOpen(factory, fs, box.StorageId);
                    try { win._Open(); }
                    catch (Exception e) { Log.Warn("UIStorageWindow._Open 异常: " + e); }
                    ClearPendingOpen();
                }

                if (!win.active)
                    return Fail("原生窗口无法激活（window.active=false）", win);

                // If the pending binding did not take effect, the window is bound directly.
                // storageId is zeroed first, for the same reason as in Rebind.
                if (win.storageId != box.StorageId ||
                    !ReferenceEquals(win.factory, factory) ||
                    !ReferenceEquals(win.factoryStorage, fs))
                {
                    ResetStorageId(win);
                    win.factory = factory;
                    win.factoryStorage = fs;
                    win.player = GameMain.mainPlayer;
                    win.history = GameMain.history;
                    try { win.storageId = box.StorageId; }
                    catch (Exception e)
                    {
                        Log.Error("设置远程 storageId 异常: " + e);
                        return Fail("绑定远程箱子时异常", win);
                    }
                }

                if (!win.active)
                    return Fail("设置 storageId 后窗口被关闭", win);

                // Only an exact match between the window's storageId and the box starts the
                // session.
                if (win.storageId != box.StorageId)
                    return Fail("storageId 未生效 (" + win.storageId + "/" + box.StorageId + ")", win);

                SessionActive = true;
                SessionStorageId = box.StorageId;
                SessionFactory = factory;
                Log.Info("NativeStorage: 已打开远程储物箱 #" + box.EntityId
                         + " (storageId=" + box.StorageId + ", factoryIndex=" + factory.index + ")");
                return true;
            }
            catch (Exception e)
            {
                Log.Error("打开原生储物箱窗口失败: " + e);
                LastFailure = "异常: " + e.Message;
                return false;
            }
        }

        /// <summary>
        /// Records the reason for the panel and returns false, so callers can return the call
        /// directly.
        /// </summary>
        private static bool Fail(string reason, UIStorageWindow window = null)
        {
            LastFailure = reason;
            Log.Warn("NativeStorage: 打开失败 - " + reason);
            return false;
        }

        /// <summary>
        /// 重开前先关掉窗口并把 storageId 清零，避免残留的旧绑定。
        /// </summary>
        private static void HardReset(UIStorageWindow window)
        {
            try
            {
                // _Close is only called on an active window. Exceptions are logged and the reset
                // carries on.
                if (window.active)
                    window._Close();
            }
            catch (Exception e)
            {
                Log.Warn("关闭旧储物箱窗口异常（继续）: " + e);
            }

            try
            {
                // The setter write is tried first. ResetStorageId below then writes the private
                // field directly as a second step.
                if (window.storageId != 0)
                    window.storageId = 0;
            }
            catch (Exception e)
            {
                Log.Warn("清零旧 storageId 异常（继续）: " + e);
            }

            ResetStorageId(window);
        }

        /// <summary>反射把原生窗口的 _storageId 置 0，绕过 setter；反射失败时窗口未激活才走 setter 清零。</summary>
        private static void ResetStorageId(UIStorageWindow window)
        {
            try
            {
                if (_storageIdField == null)
                    _storageIdField = typeof(UIStorageWindow).GetField(
                        "_storageId", BindingFlags.Instance | BindingFlags.NonPublic);
                // Writing the field directly skips whatever the storageId setter does.
                if (_storageIdField != null)
                {
                    _storageIdField.SetValue(window, 0);
                    return;
                }
            }
            catch (Exception e)
            {
                Log.Warn("反射重置 storageId 失败: " + e.Message);
            }

            try
            {
                // The fallback only touches an inactive window, so an open window is never cleared
                // through its setter here.
                if (!window.active && window.storageId != 0)
                    window.storageId = 0;
            }
            catch (Exception e)
            {
                Log.Warn("兜底清零 storageId 失败: " + e.Message);
            }
        }

        private static void ClearInspect(Player player)
        {
            try
            {
                if (player != null && player.controller != null && player.controller.actionInspect != null)
                    player.controller.actionInspect.InspectNothing();
            }
            catch
            {
            }
        }

        /// <summary>
        /// 解析目标星球的 factory。优先用 box.Planet.factory，否则按 PlanetId 在 GameData.factories 里找。
        /// </summary>
        private static PlanetFactory ResolveFactory(StorageInfo box)
        {
            try
            {
                // The planet reference held by the snapshot is tried first. The factory array is
                // scanned only when that yields nothing or throws.
                if (box.Planet != null && box.Planet.factory != null)
                    return box.Planet.factory;
            }
            catch
            {
            }

            try
            {
                GameData data = GameMain.data;
                if (data == null || data.factories == null)
                    return null;
                // factoryCount limits the loop to used slots, and the array length guards against
                // a count larger than the array.
                int n = Math.Min(data.factoryCount, data.factories.Length);
                for (int i = 0; i < n; i++)
                {
                    PlanetFactory f = data.factories[i];
                    if (f != null && f.planet != null && f.planet.id == box.PlanetId)
                        return f;
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>最近一次打开失败的原因（面板展示给用户）</summary>
        public static string LastFailure { get; private set; } = "";
    }
}
