/*
 * Builds a dark, chamfered terminal skin for Unity IMGUI and offers drawing helpers for item
 * icons, storage icons, sprites, dividers and corner marks. Ensure must run before any public
 * style or texture is used, because they stay null until the first build. It rebuilds the styles
 * when the language flag or the screen height changes. Textures are generated once by Chamfer and
 * Solid and reused by every later style rebuild. Each rebuild creates new GUIStyle instances and
 * bumps Version, so callers that cache styles can compare Version to see that their copies are
 * stale.
 */
using UnityEngine;

namespace RemoteStorage.UI
{
    // 终端界面绘图基础。
    public static class UiKit
    {
        // 终端色板
        public static readonly Color BgTop = new Color(0.043f, 0.070f, 0.098f, 0.965f);     // #0B121A
        public static readonly Color BgBottom = new Color(0.024f, 0.043f, 0.065f, 0.965f);  // #060B10
        public static readonly Color PanelTop = new Color(0.055f, 0.094f, 0.124f, 0.930f);  // #0E1820
        public static readonly Color PanelBottom = new Color(0.039f, 0.070f, 0.094f, 0.930f);// #0A1218
        public static readonly Color Edge = new Color(0.110f, 0.235f, 0.275f, 0.95f);       // #1C3C46
        public static readonly Color EdgeSoft = new Color(0.080f, 0.155f, 0.190f, 0.90f);   // #142830
        public static readonly Color Accent = new Color(0.360f, 0.870f, 0.965f, 1f);        // #5CDEF7
        public static readonly Color AccentDim = new Color(0.140f, 0.380f, 0.440f, 1f);     // #24616F
        public static readonly Color TextColor = new Color(0.860f, 0.945f, 0.975f, 1f);
        public static readonly Color Muted = new Color(0.500f, 0.650f, 0.710f, 1f);
        public static readonly Color Dim = new Color(0.320f, 0.440f, 0.500f, 1f);
        public static readonly Color Good = new Color(0.470f, 0.950f, 0.700f, 1f);
        public static readonly Color Bad = new Color(1.000f, 0.500f, 0.480f, 1f);
        public static readonly Color Warn = new Color(1.000f, 0.800f, 0.400f, 1f);
        public static readonly Color RowSelColor = new Color(0.075f, 0.240f, 0.290f, 0.85f);
        public static readonly Color RowDropColor = new Color(0.100f, 0.320f, 0.380f, 0.88f);

        public static GUIStyle Window;
        public static GUIStyle Title;
        public static GUIStyle Subtitle;
        public static GUIStyle Section;
        public static GUIStyle Label;
        public static GUIStyle Small;
        public static GUIStyle Tiny;
        public static GUIStyle Name;
        public static GUIStyle Count;
        public static GUIStyle SlotCount;     // 控制台槽位数量
        public static GUIStyle Button;
        public static GUIStyle ButtonOn;
        public static GUIStyle Chip;
        public static GUIStyle ChipOn;
        public static GUIStyle TextField;
        public static GUIStyle Placeholder;
        public static GUIStyle Box;
        public static GUIStyle Row;
        public static GUIStyle RowSel;
        public static GUIStyle RowDrop;
        public static GUIStyle Slot;
        public static GUIStyle SlotEmpty;
        public static GUIStyle SlotHover;
        public static GUIStyle Tooltip;
        public static GUIStyle CloseButton;
        public static GUIStyle Blank;
        public static GUIStyle IconFallback;
        public static Texture2D AccentTex;
        public static Texture2D DividerTex;
        public static Texture2D WhiteTex;

        /// <summary>样式版本号：每次 Ensure 重建样式时递增。</summary>
        public static int Version;

        /// <summary>
        /// Record the language and screen height of the last build. Ensure compares them to decide
        /// whether a rebuild is needed.
        /// </summary>
        private static bool _built;
        private static bool _builtZh;
        private static float _builtHeight = -1f;
        /// <summary>
        /// Built by BuildTextures and kept for the life of the process. Style rebuilds only point
        /// new GUIStyles at these same textures.
        /// </summary>
        private static Texture2D _windowTex, _panelTex, _slotTex, _slotEmptyTex, _slotHoverTex;
        private static Texture2D _rowTex, _rowHoverTex, _rowSelTex, _rowDropTex;
        private static Texture2D _buttonTex, _buttonHoverTex, _buttonActiveTex, _buttonOnTex, _buttonOnHoverTex, _chipTex;
        private static Texture2D _fieldTex, _fieldFocusTex, _tooltipTex;
        private static Texture2D _barTex, _thumbTex, _thumbHoverTex;

        public static void Ensure()
        {
            // Fast path: same language and a height within half a pixel of the last build. The
            // skin font is still reassigned whenever it differs from Fonts.UiFont, so the shared
            // skin keeps the UI font between rebuilds.
            if (_built && _builtZh == Locale.IsZh && Mathf.Abs(_builtHeight - Screen.height) < 0.5f)
            {
                if (Fonts.UiFont != null && GUI.skin.font != Fonts.UiFont) GUI.skin.font = Fonts.UiFont;
                return;
            }
            _built = true;
            _builtZh = Locale.IsZh;
            _builtHeight = Screen.height;
            // Fonts are prepared for the current language first, because every style built below
            // copies Fonts.UiFont.
            Fonts.Ensure(Locale.IsZh);
            if (Fonts.UiFont != null) GUI.skin.font = Fonts.UiFont;
            // The order matters here. BuildStyles and ApplyScrollbarSkin read the texture fields,
            // so the textures must exist first.
            BuildTextures();
            BuildStyles();
            ApplyScrollbarSkin();
            // Incremented only after styles and scrollbar skin are in place, so a changed Version
            // always means a complete new set.
            Version++;
        }

        // ===== 贴图（倒角）=====

        private static void BuildTextures()
        {
            // Textures depend on neither font nor screen height, so later rebuilds skip straight
            // past this block.
            if (_windowTex != null) return;
            // The window uses a 96-pixel texture with a 16-pixel corner cut. Window.border of 20
            // later keeps those cut corners out of the stretched area.
            _windowTex = Chamfer(96, 16, BgTop, BgBottom, Edge, 1.0f);
            _panelTex = Chamfer(64, 10, PanelTop, PanelBottom, EdgeSoft, 1.0f);
            _slotTex = Chamfer(58, 8, new Color(0.070f, 0.128f, 0.160f, 1f), new Color(0.040f, 0.080f, 0.104f, 1f), EdgeSoft, 1.0f);
            _slotHoverTex = Chamfer(58, 8, new Color(0.110f, 0.220f, 0.260f, 1f), new Color(0.055f, 0.120f, 0.150f, 1f), Accent, 1.6f);
            _slotEmptyTex = Chamfer(58, 8, new Color(0.030f, 0.055f, 0.072f, 0.92f), new Color(0.020f, 0.040f, 0.055f, 0.92f), new Color(0.055f, 0.100f, 0.120f, 0.75f), 1.0f);
            // Fully transparent with no edge (width 0), so a row in its normal state draws
            // nothing.
            _rowTex = Chamfer(40, 6, new Color(0, 0, 0, 0), new Color(0, 0, 0, 0), Color.clear, 0f);
            _rowHoverTex = Chamfer(40, 6, new Color(0.080f, 0.200f, 0.240f, 0.35f), new Color(0.060f, 0.160f, 0.195f, 0.35f), new Color(0.120f, 0.280f, 0.320f, 0.70f), 1.0f);
            _rowSelTex = Chamfer(40, 6, RowSelColor, new Color(0.060f, 0.200f, 0.245f, 0.85f), Accent, 1.4f);
            _rowDropTex = Chamfer(40, 6, RowDropColor, new Color(0.080f, 0.260f, 0.310f, 0.88f), Accent, 1.8f);
            _buttonTex = Chamfer(48, 8, new Color(0.075f, 0.145f, 0.180f, 1f), new Color(0.050f, 0.100f, 0.125f, 1f), Edge, 1.0f);
            _buttonHoverTex = Chamfer(48, 8, new Color(0.115f, 0.240f, 0.290f, 1f), new Color(0.075f, 0.170f, 0.205f, 1f), Accent, 1.4f);
            _buttonActiveTex = Chamfer(48, 8, new Color(0.135f, 0.280f, 0.330f, 1f), new Color(0.090f, 0.200f, 0.240f, 1f), Accent, 1.4f);
            _buttonOnTex = Chamfer(48, 8, new Color(0.095f, 0.310f, 0.370f, 1f), new Color(0.070f, 0.230f, 0.280f, 1f), Accent, 1.6f);
            _buttonOnHoverTex = Chamfer(48, 8, new Color(0.120f, 0.370f, 0.430f, 1f), new Color(0.085f, 0.270f, 0.320f, 1f), Accent, 1.8f);
            _chipTex = Chamfer(32, 6, new Color(0.060f, 0.120f, 0.150f, 1f), new Color(0.042f, 0.085f, 0.108f, 1f), EdgeSoft, 1.0f);
            _fieldTex = Chamfer(48, 8, new Color(0.025f, 0.050f, 0.068f, 1f), new Color(0.020f, 0.040f, 0.055f, 1f), new Color(0.100f, 0.220f, 0.260f, 1f), 1.0f);
            _fieldFocusTex = Chamfer(48, 8, new Color(0.030f, 0.062f, 0.082f, 1f), new Color(0.022f, 0.046f, 0.062f, 1f), Accent, 1.4f);
            _tooltipTex = Chamfer(64, 8, new Color(0.045f, 0.080f, 0.100f, 0.99f), new Color(0.035f, 0.062f, 0.080f, 0.99f), new Color(0.240f, 0.500f, 0.580f, 1f), 1.0f);
            _barTex = Solid(new Color(0.030f, 0.060f, 0.080f, 0.65f));
            _thumbTex = Chamfer(16, 4, new Color(0.180f, 0.420f, 0.480f, 0.95f), new Color(0.120f, 0.300f, 0.350f, 0.95f), new Color(0.300f, 0.650f, 0.720f, 1f), 1.0f);
            _thumbHoverTex = Chamfer(16, 4, new Color(0.250f, 0.560f, 0.620f, 1f), new Color(0.170f, 0.400f, 0.450f, 1f), Accent, 1.2f);

            // These 1x1 public textures are stretched by the drawing helpers. DrawCorners tints
            // WhiteTex through GUI.color.
            AccentTex = Solid(Accent);
            DividerTex = Solid(new Color(0.110f, 0.235f, 0.275f, 0.75f));
            WhiteTex = Solid(Color.white);
        }

        /// <summary>
        /// Edits the vertical scrollbar styles of the current GUI.skin in place, so every vertical
        /// scrollbar drawn with that skin changes. Any exception is logged as a warning and the
        /// rest of Ensure continues.
        /// </summary>
        private static void ApplyScrollbarSkin()
        {
            try
            {
                GUIStyle bar = GUI.skin.verticalScrollbar;
                if (bar != null)
                {
                    bar.normal.background = _barTex;
                    bar.hover.background = _barTex;
                    bar.active.background = _barTex;
                    // Track and thumb share one fixed width of 10 so the thumb fills the track
                    // sideways.
                    bar.fixedWidth = 10f;
                    bar.border = new RectOffset(0, 0, 0, 0);
                }
                GUIStyle thumb = GUI.skin.verticalScrollbarThumb;
                if (thumb != null)
                {
                    thumb.normal.background = _thumbTex;
                    thumb.hover.background = _thumbHoverTex;
                    thumb.active.background = _thumbHoverTex;
                    thumb.fixedWidth = 10f;
                    // A 4-pixel border on a 16-pixel texture with a 4-pixel cut keeps the thumb's
                    // chamfered ends unstretched as it grows.
                    thumb.border = new RectOffset(4, 4, 4, 4);
                }
                // The arrow buttons lose their backgrounds and borders, so they draw no image.
                BlankScrollButton(GUI.skin.verticalScrollbarUpButton);
                BlankScrollButton(GUI.skin.verticalScrollbarDownButton);
            }
            catch (System.Exception ex) { Log.Warn("滚动条样式设置失败（忽略）: " + ex.Message); }
        }

        private static void BlankScrollButton(GUIStyle style)
        {
            if (style == null) return;
            style.normal.background = null;
            style.hover.background = null;
            style.active.background = null;
            style.border = new RectOffset(0, 0, 0, 0);
        }

        // ===== 样式 =====

        private static void BuildStyles()
        {
            // Every style is a fresh copy of a skin style or of another style built here. Copies
            // such as RowSel therefore inherit everything set on their source before the copy was
            // made.
            Window = new GUIStyle(GUI.skin.window);
            Window.normal.background = _windowTex;
            Window.hover.background = _windowTex;
            Window.active.background = _windowTex;
            Window.onNormal.background = _windowTex;
            Window.border = new RectOffset(20, 20, 20, 20);
            Window.padding = new RectOffset(16, 16, 14, 14);
            Window.font = Fonts.UiFont;

            Title = LabelStyle(18, FontStyle.Bold, new Color(0.900f, 0.985f, 1f, 1f));
            Subtitle = LabelStyle(11, FontStyle.Normal, Muted);
            Section = LabelStyle(12, FontStyle.Bold, TextColor);
            Label = LabelStyle(12, FontStyle.Normal, TextColor);
            Small = LabelStyle(11, FontStyle.Normal, Muted);
            Tiny = LabelStyle(10, FontStyle.Normal, Dim);
            Name = LabelStyle(12, FontStyle.Bold, TextColor);
            Count = LabelStyle(11, FontStyle.Bold, new Color(0.800f, 0.960f, 1f, 1f));
            // Counts are right-aligned so numbers line up at the row's right edge.
            Count.alignment = TextAnchor.MiddleRight;
            SlotCount = LabelStyle(11, FontStyle.Bold, new Color(0.820f, 0.960f, 1f, 1f));
            // Anchored to the lower right, with 4 pixels of right padding and 2 of bottom padding,
            // to sit in a slot's corner.
            SlotCount.alignment = TextAnchor.LowerRight;
            SlotCount.padding = new RectOffset(0, 4, 0, 2);

            Button = ButtonStyle(_buttonTex, _buttonHoverTex, _buttonActiveTex, TextColor, 11);
            // The "on" variant reuses its hover texture for the pressed state, so pressing a lit
            // button shows no further change.
            ButtonOn = ButtonStyle(_buttonOnTex, _buttonOnHoverTex, _buttonOnHoverTex, new Color(0.900f, 0.995f, 1f, 1f), 11);
            ButtonOn.fontStyle = FontStyle.Bold;

            Chip = ButtonStyle(_chipTex, _buttonHoverTex, _buttonActiveTex, Muted, 10);
            Chip.padding = new RectOffset(5, 5, 1, 1);
            // Chips use a 32-pixel texture with a 6-pixel cut. A border of 7 covers the cut with
            // one pixel of edge to spare.
            Chip.border = new RectOffset(7, 7, 7, 7);
            ChipOn = ButtonStyle(_buttonOnTex, _buttonOnHoverTex, _buttonOnHoverTex, Color.white, 10);
            ChipOn.fontStyle = FontStyle.Bold;
            ChipOn.padding = new RectOffset(5, 5, 1, 1);
            ChipOn.border = new RectOffset(7, 7, 7, 7);

            TextField = new GUIStyle(GUI.skin.textField);
            TextField.font = Fonts.UiFont;
            TextField.fontSize = 12;
            TextField.normal.background = _fieldTex;
            TextField.focused.background = _fieldFocusTex;
            // Hovering shows the focused texture, so hover and focus look the same.
            TextField.hover.background = _fieldFocusTex;
            TextField.normal.textColor = TextColor;
            TextField.focused.textColor = Color.white;
            TextField.padding = new RectOffset(9, 9, 4, 4);
            TextField.border = new RectOffset(10, 10, 10, 10);
            TextField.alignment = TextAnchor.MiddleLeft;
            TextField.clipping = TextClipping.Clip;

            // A dim label with the same left alignment and clipping as TextField.
            Placeholder = LabelStyle(11, FontStyle.Normal, Dim);
            Placeholder.alignment = TextAnchor.MiddleLeft;
            Placeholder.clipping = TextClipping.Clip;

            Box = new GUIStyle(GUI.skin.box);
            Box.font = Fonts.UiFont;
            Box.normal.background = _panelTex;
            Box.padding = new RectOffset(8, 8, 8, 8);
            Box.border = new RectOffset(14, 14, 14, 14);
            Box.margin = new RectOffset(0, 0, 0, 0);

            // Based on the button style, so rows react to hover and clicks while showing nothing
            // in their normal state.
            Row = new GUIStyle(GUI.skin.button);
            Row.font = Fonts.UiFont;
            Row.normal.background = _rowTex;
            Row.hover.background = _rowHoverTex;
            Row.active.background = _rowHoverTex;
            Row.border = new RectOffset(8, 8, 8, 8);
            Row.padding = new RectOffset(0, 0, 0, 0);
            Row.margin = new RectOffset(0, 0, 0, 0);

            // All three states share one texture, so a selected row does not change when hovered
            // or pressed.
            RowSel = new GUIStyle(Row);
            RowSel.normal.background = _rowSelTex;
            RowSel.hover.background = _rowSelTex;
            RowSel.active.background = _rowSelTex;

            RowDrop = new GUIStyle(Row);
            RowDrop.normal.background = _rowDropTex;
            RowDrop.hover.background = _rowDropTex;
            RowDrop.active.background = _rowDropTex;

            Slot = new GUIStyle(GUI.skin.button);
            Slot.font = Fonts.UiFont;
            Slot.normal.background = _slotTex;
            Slot.hover.background = _slotHoverTex;
            Slot.active.background = _slotHoverTex;
            Slot.border = new RectOffset(10, 10, 10, 10);
            Slot.padding = new RectOffset(0, 0, 0, 0);
            Slot.margin = new RectOffset(0, 0, 0, 0);

            // Only the normal background differs from Slot. Hovering an empty slot looks the same
            // as hovering a filled one.
            SlotEmpty = new GUIStyle(Slot);
            SlotEmpty.normal.background = _slotEmptyTex;
            SlotEmpty.hover.background = _slotHoverTex;

            // A plain copy of Slot with no changes.
            SlotHover = new GUIStyle(Slot);

            Tooltip = new GUIStyle(GUI.skin.box);
            Tooltip.font = Fonts.UiFont;
            Tooltip.fontSize = 10;
            Tooltip.normal.background = _tooltipTex;
            Tooltip.normal.textColor = TextColor;
            Tooltip.padding = new RectOffset(9, 9, 7, 7);
            Tooltip.border = new RectOffset(10, 10, 10, 10);
            Tooltip.wordWrap = true;
            // With rich text off, tags in tooltip text are shown literally instead of being
            // parsed.
            Tooltip.richText = false;

            CloseButton = ButtonStyle(_chipTex, _buttonHoverTex, _buttonActiveTex, Muted, 14);
            CloseButton.padding = new RectOffset(0, 2, 0, 2);
            CloseButton.alignment = TextAnchor.MiddleCenter;

            // Built from scratch rather than copied from the skin. It has no background in any
            // listed state and zero border, margin and padding, so it adds no visuals or spacing.
            Blank = new GUIStyle();
            Blank.normal.background = null;
            Blank.hover.background = null;
            Blank.active.background = null;
            Blank.focused.background = null;
            Blank.border = new RectOffset(0, 0, 0, 0);
            Blank.margin = new RectOffset(0, 0, 0, 0);
            Blank.padding = new RectOffset(0, 0, 0, 0);

            IconFallback = LabelStyle(11, FontStyle.Bold, Dim);
            IconFallback.alignment = TextAnchor.MiddleCenter;
        }

        private static GUIStyle LabelStyle(int size, FontStyle fontStyle, Color color)
        {
            // Every label style from this helper is left-middle aligned, clipped, unwrapped and
            // has no padding or margin. Callers override alignment where needed, as with Count and
            // SlotCount.
            return new GUIStyle(GUI.skin.label)
            {
                font = Fonts.UiFont,
                fontSize = size,
                fontStyle = fontStyle,
                normal = { textColor = color },
                alignment = TextAnchor.MiddleLeft,
                clipping = TextClipping.Clip,
                wordWrap = false,
                padding = new RectOffset(0, 0, 0, 0),
                margin = new RectOffset(0, 0, 0, 0)
            };
        }

        private static GUIStyle ButtonStyle(Texture2D normal, Texture2D hover, Texture2D active, Color text, int size)
        {
            // The focused state reuses the normal texture. Text turns white on hover and press no
            // matter which base colour is passed in.
            GUIStyle s = new GUIStyle(GUI.skin.button);
            s.font = Fonts.UiFont;
            s.fontSize = size;
            s.normal.background = normal;
            s.hover.background = hover;
            s.active.background = active;
            s.focused.background = normal;
            s.normal.textColor = text;
            s.hover.textColor = Color.white;
            s.active.textColor = Color.white;
            s.border = new RectOffset(10, 10, 10, 10);
            s.padding = new RectOffset(8, 8, 3, 3);
            s.alignment = TextAnchor.MiddleCenter;
            return s;
        }

        // ===== 组合绘图 =====

        public static void DrawItemIcon(Rect rect, int itemId)
        {
            // If the sprite is missing, or DrawSprite refuses it (for example because the rect is
            // under half a pixel), a faint 5% white square with "?" is drawn instead.
            Sprite s = Game.ItemDb.Icon(itemId);
            if (s != null && DrawSprite(rect, s)) return;
            GUI.color = new Color(1f, 1f, 1f, 0.05f);
            GUI.DrawTexture(rect, WhiteTex);
            // Resets GUI.color to white, not to the colour it had before the call.
            GUI.color = Color.white;
            GUI.Label(rect, "?", IconFallback);
        }

        public static void DrawStorageIcon(Rect rect, Game.StorageInfo box)
        {
            if (box == null) return;
            // Picks a layout from TopItems. One item fills the rect. Two sit side by side. Three
            // or four form a 2x2 grid. None falls back to the icon of ProtoId.
            if (box.TopItems.Count == 1)
            {
                DrawItemIcon(rect, box.TopItems[0].ItemId);
                return;
            }
            if (box.TopItems.Count >= 2)
            {
                int n = Mathf.Min(4, box.TopItems.Count);
                if (n == 2)
                {
                    // Example: in a 40x40 rect each half is 20 wide. Each icon is 19 wide and 33.6
                    // high at y + 3.2, and the second starts at x + 21, leaving a 2-pixel gap.
                    float w = rect.width * 0.5f;
                    DrawItemIcon(new Rect(rect.x, rect.y + rect.height * 0.08f, w - 1f, rect.height * 0.84f), box.TopItems[0].ItemId);
                    DrawItemIcon(new Rect(rect.x + w + 1f, rect.y + rect.height * 0.08f, w - 1f, rect.height * 0.84f), box.TopItems[1].ItemId);
                    return;
                }
                // Quarter cells with 1-pixel gaps. With exactly three items the bottom-right cell
                // stays empty, and any items past the fourth are not drawn.
                float half = rect.width * 0.5f, rowH = rect.height * 0.5f;
                DrawItemIcon(new Rect(rect.x, rect.y, half - 1f, rowH - 1f), box.TopItems[0].ItemId);
                DrawItemIcon(new Rect(rect.x + half + 1f, rect.y, half - 1f, rowH - 1f), box.TopItems[1].ItemId);
                DrawItemIcon(new Rect(rect.x, rect.y + rowH + 1f, half - 1f, rowH - 1f), box.TopItems[2].ItemId);
                if (n >= 4) DrawItemIcon(new Rect(rect.x + half + 1f, rect.y + rowH + 1f, half - 1f, rowH - 1f), box.TopItems[3].ItemId);
                return;
            }
            DrawItemIcon(rect, box.ProtoId);
        }

        public static bool DrawSprite(Rect rect, Sprite sprite)
        {
            // Returning false lets DrawItemIcon draw its fallback.
            if (sprite == null || rect.width <= 0.5f || rect.height <= 0.5f) return false;
            Texture2D tex = null;
            Rect tr;
            // Reading the sprite's texture data is wrapped so any exception becomes a false return
            // instead of breaking the GUI pass.
            try { tex = sprite.texture; tr = sprite.textureRect; }
            catch { return false; }
            if (tex == null || tex.width <= 0 || tex.height <= 0) return false;
            // A near-empty texture region is replaced by the whole texture.
            if (tr.width <= 0.5f || tr.height <= 0.5f) tr = new Rect(0, 0, tex.width, tex.height);
            // The image is letterboxed to keep its aspect ratio. Ratios within 2% of the rect's own
            // fill the rect. For example, a 128x64 region in a 40x40 rect gives aspect 2, a height
            // of 20 and a 10-pixel top offset.
            float aspect = tr.width / tr.height;
            float rectAspect = rect.width / rect.height;
            Rect dst = rect;
            if (aspect > rectAspect * 1.02f) { dst.height = rect.width / aspect; dst.y = rect.y + (rect.height - dst.height) * 0.5f; }
            else if (aspect < rectAspect * 0.98f) { dst.width = rect.height * aspect; dst.x = rect.x + (rect.width - dst.width) * 0.5f; }
            // Converts the pixel region to 0..1 texture coordinates. For example, a 128x64 region
            // at (64, 0) in a 256x256 texture gives (0.25, 0, 0.5, 0.25).
            Rect uv = new Rect(tr.x / tex.width, tr.y / tex.height, tr.width / tex.width, tr.height / tex.height);
            // Draws untinted with alpha blending, then restores the caller's tint.
            Color old = GUI.color;
            GUI.color = Color.white;
            GUI.DrawTextureWithTexCoords(dst, tex, uv, true);
            GUI.color = old;
            return true;
        }

        public static void Divider(Rect rect)
        {
            // Draws a 1-pixel line at the rect's top. The rect's height is ignored.
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, 1f), DividerTex);
        }

        /// <summary>在矩形四角画短直角标记。</summary>
        public static void DrawCorners(Rect r, Color color, float len, float thick)
        {
            // Each corner gets two bars, one horizontal and one vertical, each len long and thick
            // wide, all inside the rect. The caller's GUI.color is restored afterwards.
            Color prev = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(new Rect(r.x, r.y, len, thick), WhiteTex);
            GUI.DrawTexture(new Rect(r.x, r.y, thick, len), WhiteTex);
            GUI.DrawTexture(new Rect(r.xMax - len, r.y, len, thick), WhiteTex);
            GUI.DrawTexture(new Rect(r.xMax - thick, r.y, thick, len), WhiteTex);
            GUI.DrawTexture(new Rect(r.x, r.yMax - thick, len, thick), WhiteTex);
            GUI.DrawTexture(new Rect(r.x, r.yMax - len, thick, len), WhiteTex);
            GUI.DrawTexture(new Rect(r.xMax - len, r.yMax - thick, len, thick), WhiteTex);
            GUI.DrawTexture(new Rect(r.xMax - thick, r.yMax - len, thick, len), WhiteTex);
            GUI.color = prev;
        }

        // ===== 贴图生成 =====

        public static Texture2D Solid(Color c)
        {
            // Apply with makeNoLongerReadable set uploads the pixel and drops the CPU-side copy,
            // so the texture cannot be read or edited afterwards. HideAndDontSave keeps it out of
            // the hierarchy and scene saves and prevents it from being unloaded as unused.
            Texture2D t = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            t.SetPixel(0, 0, c);
            t.Apply(false, true);
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        /// <summary>
        /// Draws a square with its corners cut off and a vertical gradient. Each pixel gets a
        /// signed distance to the shape's outline. Pixels within edgeWidth inside the outline take
        /// the edge colour. Alpha fades across about one pixel for smoothing. Example: for size 48
        /// and cut 8, the centre pixel gives a distance of -22.5 and is filled, while pixel (0,0)
        /// gives 4.95 and is transparent.
        /// </summary>
        public static Texture2D Chamfer(int size, int cut, Color top, Color bottom, Color edge, float edgeWidth)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.hideFlags = HideFlags.HideAndDontSave;
            Color32[] pixels = new Color32[size * size];
            float center = size * 0.5f;
            // The cut is capped at center - 1 so the diagonals cannot pass the square's centre on
            // small textures.
            float cutD = Mathf.Min(cut, center - 1f);
            // Points with dx + dy equal to cutSum lie on a corner diagonal. For size 48 and cut 8
            // that is 40, so each diagonal meets a side 8 pixels from the corner.
            float cutSum = 2f * center - cutD;
            for (int y = 0; y < size; y++)
            {
                // Row 0 is the bottom row of a Unity texture, so bottom is used at y = 0 and top
                // at the top row.
                float t = y / (size - 1f);
                Color fill = Color.Lerp(bottom, top, t);
                for (int x = 0; x < size; x++)
                {
                    float px = x + 0.5f, py = y + 0.5f;
                    float dx = Mathf.Abs(px - center), dy = Mathf.Abs(py - center);
                    // Distance outside a square inset by one pixel from the texture border.
                    float dsquare = Mathf.Max(dx, dy) - (center - 1f);
                    // Distance past the diagonal cut line, scaled by 1/sqrt(2) to give true
                    // perpendicular distance.
                    float ddiag = (dx + dy - cutSum) * 0.70710678f;
                    float dist = Mathf.Max(dsquare, ddiag);
                    // A pixel centre on the outline gets half coverage. Centres half a pixel or
                    // more inside are opaque, and centres half a pixel or more outside are
                    // transparent.
                    float cov = Mathf.Clamp01(0.5f - dist);
                    // With edgeWidth 0 no edge is drawn and only the gradient fill shows.
                    Color c = (edgeWidth > 0f && dist > -edgeWidth) ? edge : fill;
                    // Colour channels are clamped before conversion. Only alpha is scaled by
                    // coverage, so the smoothed rim keeps its colour.
                    pixels[y * size + x] = new Color32(
                        (byte)Mathf.RoundToInt(Mathf.Clamp01(c.r) * 255f),
                        (byte)Mathf.RoundToInt(Mathf.Clamp01(c.g) * 255f),
                        (byte)Mathf.RoundToInt(Mathf.Clamp01(c.b) * 255f),
                        (byte)Mathf.RoundToInt(Mathf.Clamp01(c.a * cov) * 255f));
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply(false, true);
            return tex;
        }
    }
}
