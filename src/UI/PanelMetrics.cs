namespace RemoteStorage.UI
{
    /// <summary>PanelLayout.Measure 求出的面板内部尺寸（面板局部坐标，未缩放）。</summary>
    public struct PanelMetrics
    {
        public float W;
        public float H;
        public float ContentWidth;   // 网格内容宽
        public float Pitch;          // 格子间距 = Cell + Gap
        public float Cell;           // 格子边长
        public float ViewHeight;     // 网格可视区高度
        public int VisibleRows;      // 可完整显示的行数
    }
}
