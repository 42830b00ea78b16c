/*
 * Plugin entry point: it loads config and language, registers Harmony patches, and sends Unity's
 * Update and OnGUI to MainWindow. Most patches route the game's storage window and input through
 * NativeStorage flags, so that escape is swallowed and the native window can be opened, suppressed
 * or closed while this mod is in control. One optional patch changes the life value of enemy drops
 * when KeepEnemyDrops is on. OnDestroy removes the patches and releases UiBlocker.
 */
using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using RemoteStorage.Game;
using RemoteStorage.UI;
using UnityEngine;

namespace RemoteStorage
{
    [BepInPlugin(Guid, DisplayName, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.yourname.remotestorage";
        public const string DisplayName = "Remote Storage";
        public const string Version = "1.7.0";

        private Harmony _harmony;

        private void Awake()
        {
            // Set first so that failures in the steps below reach the BepInEx log.
            Log.Source = Logger;
            try
            {
                // The order matters: config entries must exist before RefreshLocale and AppState
                // read them.
                ModConfig.Init(Config);
                ModConfig.RefreshLocale();
                AppState.Instance.LoadFromConfig();

                // Created before PatchCritical, which calls _harmony.Patch for every patch.
                _harmony = new Harmony(Guid);
                PatchCritical();

                Log.Info("RemoteStorage 已加载（" + (Locale.IsZh ? "中文" : "English") + "），热键 " + (ModConfig.Hotkey != null ? ModConfig.Hotkey.Value.ToString() : "F9") + "（储物箱 / 掉落物）");
            }
            catch (Exception e)
            {
                Log.Error("初始化失败: " + e);
            }
        }

        // ---------------------------------------------------------------------
        // 帧更新 / 绘制
        // ---------------------------------------------------------------------
        private void Update()
        {
            // Exceptions are caught and logged here, so a fault in one frame does not leave this
            // Update callback.
            try { MainWindow.Tick(); }
            catch (Exception e) { Log.Error("Update 异常: " + e); }
        }

        private void OnGUI()
        {
            try { MainWindow.Draw(); }
            catch (Exception e) { Log.Error("OnGUI 异常: " + e); }
        }

        private void OnDestroy()
        {
            // UnpatchAll(Guid) removes only patches registered under this plugin's Guid.
            try { if (_harmony != null) _harmony.UnpatchAll(Guid); } catch { }
            // Runs even if unpatching threw, because each step has its own try.
            try { UiBlocker.Dispose(); } catch { }
            Log.Info("RemoteStorage 已卸载。");
        }

        // ---------------------------------------------------------------------
        // Harmony 补丁
        // ---------------------------------------------------------------------
        private void PatchCritical()
        {
            // The required patches log an error when the target method is missing. Only the last
            // patch, with required false, logs a warning instead.
            Patch(typeof(VFInput), "UpdateGameStates", null,
                postfix: AccessTools.Method(typeof(VFInputUpdateGameStatesPatch), "Postfix"));
            Patch(typeof(UIGame), "OnPlayerInspecteeChange",
                new[] { typeof(EObjectType), typeof(int) },
                prefix: AccessTools.Method(typeof(UIGameInspecteeChangePatch), "Prefix"));
            Patch(typeof(UIStorageWindow), "_OnUpdate", null,
                prefix: AccessTools.Method(typeof(UIStorageWindowUpdatePatch), "Prefix"));
            Patch(typeof(UIStorageWindow), "_OnClose", null, null,
                postfix: AccessTools.Method(typeof(UIStorageWindowClosePatch), "Postfix"),
                finalizer: AccessTools.Method(typeof(UIStorageWindowClosePatch), "Finalizer"));
            Patch(typeof(UIStorageWindow), "_OnOpen", null,
                prefix: AccessTools.Method(typeof(UIStorageWindowOpenInterceptPatch),
                    "Prefix"),
                label: "UIStorageWindow._OnOpen(intercept)");
            Patch(typeof(UIGame), "_OnUpdate", null,
                prefix: AccessTools.Method(typeof(UIGameUpdateEscapeGuardPatch), "Prefix"),
                label: "UIGame._OnUpdate(escape guard)");
            // The argument types pick one overload; if the game has no matching method, the patch
            // is skipped with a warning.
            Patch(typeof(TrashSystem), "AddTrashFromGroundEnemy",
                new[] { typeof(int), typeof(int), typeof(int), typeof(int), typeof(PlanetFactory) },
                prefix: AccessTools.Method(typeof(TrashDropLifePatch), "Prefix"),
                required: false);
        }

        private void Patch(Type type, string name, Type[] args,
            MethodInfo prefix = null, MethodInfo postfix = null, MethodInfo finalizer = null,
            string label = null, bool required = true)
        {
            // The label only changes what is logged; the target is always found from type, name
            // and args.
            string n = label != null ? label : (type.Name + "." + name);
            try
            {
                // A null args array looks the method up by name alone.
                MethodInfo target = AccessTools.Method(type, name, args);
                if (target == null)
                {
                    if (required) Log.Error("挂钩失败，找不到方法：" + n);
                    else Log.Warn("可选补丁未挂载（找不到方法）：" + n);
                    return;
                }
                // Each patch is wrapped on its own, so one failure is logged and the remaining
                // patches are still applied.
                _harmony.Patch(target,
                    prefix != null ? new HarmonyMethod(prefix) : null,
                    postfix != null ? new HarmonyMethod(postfix) : null,
                    finalizer: finalizer != null ? new HarmonyMethod(finalizer) : null);
                Log.Info("已挂钩 " + n);
            }
            catch (Exception e) { Log.Error("挂钩失败 " + n + "：" + e); }
        }

        internal static class VFInputUpdateGameStatesPatch
        {
            private static void Postfix()
            {
                try
                {
                    // Escape is cleared while a native storage window is opening or active, even
                    // when the panel is closed.
                    if (NativeStorage.Opening || NativeStorage.SessionActive)
                    {
                        VFInput.escape = false;
                        VFInput.delayedEscape = false;
                    }
                    var s = AppState.Instance;
                    if (!s.Open || !s.Visible) return;

                    // While the panel is open and visible, escape is cleared every frame after the
                    // game has updated its input state.
                    VFInput.escape = false;
                    VFInput.delayedEscape = false;
                    // The onGUI flags are set only while the pointer is over the panel; elsewhere
                    // the game's values are left alone.
                    if (MainWindow.PointerOverWindow)
                    {
                        VFInput.onGUI = true;
                        VFInput.onGUIOperate = true;
                    }
                }
                catch
                {
                }
            }
        }

        internal static class TrashDropLifePatch
        {
            private const int MaxKeptTrash = 20000;

            private static void Prefix(TrashSystem __instance, ref int life)
            {
                try
                {
                    if (ModConfig.KeepEnemyDrops == null || !ModConfig.KeepEnemyDrops.Value) return;
                    if (__instance == null) return;
                    // Once the system holds 20000 items or more, the life passed by the caller is
                    // left unchanged.
                    if (__instance.trashCount >= MaxKeptTrash) return;
                    // Forced to 0 before the original method runs; this only happens when
                    // KeepEnemyDrops is on.
                    life = 0;
                }
                catch
                {
                }
            }
        }
    }

    internal static class UIGameInspecteeChangePatch
    {
        private static bool Prefix()
        {
            // Returning false skips the game's inspectee change while NativeStorage asks for
            // suppression.
            return !NativeStorage.SuppressInspect;
        }
    }

    internal static class UIStorageWindowUpdatePatch
    {
        private static void Prefix(UIStorageWindow __instance)
        {
            NativeStorage.PrepareUpdate(__instance);
        }
    }

    internal static class UIGameUpdateEscapeGuardPatch
    {
        private static void Prefix()
        {
            if (!NativeStorage.Opening && !NativeStorage.SessionActive) return;
            try
            {
                VFInput.escape = false;
                VFInput.delayedEscape = false;
            }
            catch
            {
            }
        }
    }

    internal static class UIStorageWindowOpenInterceptPatch
    {
        private static bool Prefix(UIStorageWindow __instance)
        {
            // When NativeStorage takes a pending open for this window, the original _OnOpen is
            // skipped.
            return !NativeStorage.TryConsumePendingOpen(__instance);
        }
    }

    internal static class UIStorageWindowClosePatch
    {
        private static void Postfix()
        {
            NativeStorage.ClearSession();
        }

        /// <summary>
        /// Clears the session even when the original _OnClose throws; returning __exception lets
        /// that exception continue unchanged.
        /// </summary>
        private static Exception Finalizer(Exception __exception)
        {
            NativeStorage.ClearSession();
            return __exception;
        }
    }
}
