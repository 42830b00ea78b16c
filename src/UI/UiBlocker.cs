using System;
using UnityEngine;
using UnityEngine.UI;

namespace RemoteStorage.UI
{
    /// <summary>
    /// 在游戏 WindowManager 的 Canvas 之上放一个全屏透明 Image 用 raycast 遮罩，
    /// 阻止下层游戏 UI 拿到鼠标点击。
    ///
    /// ── 原理 ──
    /// 鼠标事件通过 GraphicRaycaster 分发，候选结果按
    /// SortingLayer → SortingOrder(Canvas.sortingOrder, 与嵌套层级无关) 排序，
    /// 取第一个命中且确实接收事件的图形。
    /// 因此本遮罩只要把自己 sortingOrder 设得比任何已有 Canvas 都高（默认 32000，
    /// 远高于常见 UI 的 0~5000）并保持 raycast，遮罩就在命中测试中排在最前。
    ///
    /// 只用 Unity 常规 API：Canvas + GraphicRaycaster + Image。
    /// GameObject 设置 DontDestroyOnLoad + hideFlags 防止被游戏清理器误杀。
    /// </summary>
    public static class UiBlocker
    {
        private static GameObject _root;
        private static Image _image;
        private static bool _failed;

        // 当前阻塞开关状态。open 时 SetBlocking(true)，每帧保持 open 两边（让每个 StorageWindow
        // 实例在 OnLateUpdate 调用时能幂等地设置同一份状态，避免依赖"最后调用者胜"的隐含契约）。
        private static bool _active;

        public static void Ensure()
        {
            // A failed build is never retried, and Dispose does not clear _failed, so blocking
            // stays off for the rest of the session.
            if (_root != null || _failed) return;

            try
            {
                _root = new GameObject("RemoteStorage.InputBlocker");
                // _root has no parent here, which DontDestroyOnLoad requires; it then survives
                // scene loads.
                UnityEngine.Object.DontDestroyOnLoad(_root);
                _root.hideFlags = HideFlags.HideAndDontSave;

                var canvas = _root.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // 比游戏的 WindowManager / DialogManager / TipManager 都高，确保遮罩能吃到所有鼠标事件。
                canvas.sortingOrder = 32000;
                // Without a raycaster on this canvas the EventSystem never hits the mask, so
                // nothing would be blocked.
                _root.AddComponent<GraphicRaycaster>();

                var maskGo = new GameObject("Mask");
                maskGo.hideFlags = HideFlags.HideAndDontSave;
                maskGo.transform.SetParent(_root.transform, false);
                _image = maskGo.AddComponent<Image>();
                // 完全透明 + raycastTarget：只接收事件、不画任何东西；
                // 下方即使有透明区域也会被这一层吃掉（避免"点存储窗口外的空白处透到游戏"）。
                _image.color = new Color(0f, 0f, 0f, 0f);
                _image.raycastTarget = true;
                var rt = _image.rectTransform;
                // Zero-to-one anchors with zero offsets stretch the mask over the whole overlay
                // canvas, that is, the full screen.
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = Vector2.zero;
                rt.offsetMax = Vector2.zero;
                rt.pivot = new Vector2(0.5f, 0.5f);

                // 初始隐藏：只有存储窗口 OnGUI 期间才需要阻塞
                _root.SetActive(false);
            }
            catch (Exception e)
            {
                _failed = true;
                Log.Warn("创建输入遮罩失败（不影响取物，仅可能点到下层 UI）: " + e.Message);
                // Removes a half-built object; _failed keeps Ensure from rebuilding it.
                if (_root != null) { UnityEngine.Object.Destroy(_root); _root = null; }
            }
        }

        public static void SetBlocking(bool on)
        {
            Ensure();
            // Creation failed, so blocking is silently a no-op.
            if (_root == null) return;

            // 幂等：置位相同值时直接返回，避免每帧无意义的状态翻转。
            if (_active == on) return;
            _active = on;
            _root.SetActive(on);
        }

        public static void Dispose()
        {
            if (_root != null) { UnityEngine.Object.Destroy(_root); _root = null; }
            _image = null;
            // Must reset, or after Ensure rebuilds an inactive root the equality check would skip
            // SetBlocking(true).
            _active = false;
        }
    }
}
