using UnityEngine;

namespace RemoteStorage.UI
{
    /// <summary>
    /// 窗口布局常量 + 尺寸纯计算。单方向自由尺寸与 GUI.Window 均无关，
    /// 统一在此处求解，面板与渲染共用同一份数值，保证不会“算在窗口外”。
    /// </summary>
    public static class PanelLayout
    {
        /// <summary>网格列数（盒子横两行时的每行宽度）。</summary>
        public const int Cols = 12;

        /// <summary>网格行间距：每个盒子的“网格高度”= 列宽 + 4px，上下相邻盒子也隔 4px。</summary>
        public const float Gap = 4f;

        /// <summary>容器内边距（左右、内部 ScrollView 距顶/底）。</summary>
        public const float Pad = 10f;

        /// <summary>分类标题栏高。</summary>
        public const float TopBar = 24f;

        /// <summary>分组按钮行高。</summary>
        public const float TabH = 28f;

        /// <summary>预览/滚动条最小槽宽：盒子绘制宽度至少等于 12 列总宽，</summary>
        /// <summary>窗口更宽时用满多余水平空间；内部滚动条永远不与预览区重叠。</summary>
        public const float Gutter = 14f;

        /// <summary>底部所需预留（无第二区时，网格吃掉剩余空间直达窗口底部）。</summary>
        public const float BottomReserve = 18f;

        /// <summary>UI 单元格最小边长（保证至少等于背包格子，窗口再小也可点按）。</summary>
        public const float MinCell = 36f;

        /// <summary>UI 单元格最大边长（防止超大分辨率下按钮夸张）。</summary>
        public const float MaxCell = 120f;

        /// <summary>窗口高度硬下限 = 标题(52) + 底部预留(18) + 至少 2 个 36+4 行(84) + 额外留白。</summary>
        public const float MinWinH = 320f;

        /// <summary>窗口最小宽度（内部 12 列总宽 476 + 内边距 10 + 少量余量）。</summary>
        public const float MinWinW = 510f;

        /// <summary>窗口宽度硬上限（网格 12 列不足时仅留侧边空白，避免盒子被拉长）。</summary>
        public const float MaxWinW = 1518f;

        /// <summary>把窗口尺寸钳制到屏幕可用范围内（含硬下限）。</summary>
        public static void ClampWindowSize(ref float w, ref float h, float screenW, float screenH)
        {
            // The width floor stays 510 even on a narrower screen, so the window can overhang it;
            // the height floor instead shrinks to the screen height.
            float minW = MinWinW;
            float maxW = Mathf.Min(MaxWinW, screenW);
            // Keeps Clamp's range ordered when the screen is narrower than MinWinW.
            if (maxW < minW) maxW = minW;
            float minH = Mathf.Min(MinWinH, screenH);
            float maxH = Mathf.Max(minH, screenH);
            w = Mathf.Clamp(w, minW, maxW);
            h = Mathf.Clamp(h, minH, maxH);
        }

        /// <summary>由窗口尺寸求出子 GUI 内部布局（零偏移、命中面板左下角）。</summary>
        public static PanelMetrics Measure(float w, float h)
        {
            var m = new PanelMetrics { W = w, H = h };
            // 盒子绘制宽度 = max(12 列内容宽, 窗口宽 - 2*Pad - 滚动条槽)。两者之差由调用方均分为左右缩进；
            // 小窗高度下缩进为 0（宽度不够时仅横向滚动条），窗口更宽时缩进 = spare/2 保证左右对称。
            float minContentW = Cols * (MinCell + Gap) - Gap; // 按最小单元格求 12 列内容宽（476）
            // At the 510 minimum width, 510 - 2*10 - 14 = 476, exactly the 12-column minimum; e.g.
            // w = 1000 gives 966.
            m.ContentWidth = Mathf.Max(minContentW, w - 2f * Pad - Gutter);
            // 列宽 = (内容宽 + Gap) / 12（等效 (内容 - 11*Gap)/12，对整数舍入后不漂移）；
            // 网格高度 = 列宽 + Gap：每个盒子的背景高 = Pitch，
            // 上下相邻盒子相贴、不滚动时差值恒为 4px（与左右间距一致）。
            m.Pitch = (m.ContentWidth + Gap) / Cols;
            m.Cell = Mathf.Max(8f, m.Pitch - Gap);
            // 网格区高度 = H - TopBar(24) - TabH(28) - BottomReserve，
            // 不再为第二区切出任何空间；网格直接吃满剩余高度直到窗口底部。
            m.ViewHeight = Mathf.Max(40f, h - (TopBar + TabH) - BottomReserve);
            // 网格高 = VisibleRows * Pitch - Gap <= ViewHeight  ⇒  VisibleRows = floor((ViewHeight + Gap) / Pitch)，
            // 保证可见盒子里不含半截行（至少 1，防极小窗口除零）。
            m.VisibleRows = m.Pitch < 1f ? 1 : Mathf.Max(1, Mathf.FloorToInt((m.ViewHeight + Gap) / m.Pitch));
            return m;
        }
    }
}
