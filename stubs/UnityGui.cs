// Stand-in for Unity's immediate-mode GUI (GUI, GUIStyle, GUISkin, GUIContent, Event): only the members the plug-in calls, enough for it to run under the host example. Not Unity.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Records the text and screen-pixel rect of each Box, Label and Button, and keeps a stack of
    /// group and scroll-view frames so that clicks, wheel scrolling and mouse positions resolve in
    /// local GUI space; unlike Unity, nothing is ever drawn.
    /// </summary>
    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");

        public string text;

        public GUIContent(string text)
        {
            this.text = text;
        }
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState();
        public GUIStyleState focused = new GUIStyleState(), onNormal = new GUIStyleState();
        public RectOffset border = new RectOffset(), padding = new RectOffset(), margin = new RectOffset();

        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public TextClipping clipping;
        public bool wordWrap;
        public bool richText;
        public float fixedWidth;

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            normal = Copy(other.normal);
            hover = Copy(other.hover);
            active = Copy(other.active);
            focused = Copy(other.focused);
            onNormal = Copy(other.onNormal);
            border = Copy(other.border);
            padding = Copy(other.padding);
            margin = Copy(other.margin);
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            clipping = other.clipping;
            wordWrap = other.wordWrap;
            richText = other.richText;
            fixedWidth = other.fixedWidth;
        }

        private static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { background = s.background, textColor = s.textColor };
        private static RectOffset Copy(RectOffset o) => new RectOffset(o.left, o.right, o.top, o.bottom);

        // No text layout: one line per '\n'-separated part, whatever the width.
        public float CalcHeight(GUIContent content, float width)
        {
            int lines = content.text.Split('\n').Length;
            float lineHeight = (fontSize > 0 ? fontSize : 12) + 4;
            return lines * lineHeight + padding.top + padding.bottom;
        }
    }

    public class GUISkin
    {
        public Font font;
        public GUIStyle window = new GUIStyle(), label = new GUIStyle(), button = new GUIStyle(), box = new GUIStyle();
        public GUIStyle textField = new GUIStyle();
        public GUIStyle verticalScrollbar = new GUIStyle(), verticalScrollbarThumb = new GUIStyle();
        public GUIStyle verticalScrollbarUpButton = new GUIStyle(), verticalScrollbarDownButton = new GUIStyle();
    }

    public class Event
    {
        private static Event _current;

        // Setting a new event also drops any groups left open by the previous one, the way each
        // Unity GUI event starts from a clean state.
        public static Event current
        {
            get => _current;
            set { _current = value; GUI.ResetStack(); }
        }

        public EventType type, rawType;
        public int button;
        public KeyCode keyCode;
        public Vector2 delta;

        // Screen pixels from the top-left, as the host set it.
        internal Vector2 screenPosition;

        // Read: the point in the current GUI space (matrix, groups, scroll views applied).
        public Vector2 mousePosition
        {
            get => GUI.ScreenToLocal(screenPosition);
            set => screenPosition = value;
        }

        public void Use()
        {
            type = EventType.Used;
        }
    }

    public static class GUI
    {
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static GUISkin skin = new GUISkin();
        public static Color color = Color.white;

        // Text and screen-pixel rect of every Box, Button and Label with text. The host clears it.
        public static readonly List<KeyValuePair<string, Rect>> Recorded = new List<KeyValuePair<string, Rect>>();

        // Origin and clip are both in GUI space, i.e. before GUI.matrix is applied.
        private struct Frame
        {
            public float ox, oy;
            public Rect clip;
        }

        private static readonly List<Frame> Stack = new List<Frame>();

        internal static void ResetStack()
        {
            Stack.Clear();
        }

        private static Frame Top()
        {
            if (Stack.Count > 0) return Stack[Stack.Count - 1];
            // Outside any group the clip is the whole screen, seen through the matrix.
            Vector2 a = ScreenToGui(new Vector2(0f, 0f));
            Vector2 b = ScreenToGui(new Vector2(Screen.width, Screen.height));
            return new Frame { clip = new Rect(a.x, a.y, b.x - a.x, b.y - a.y) };
        }

        /// <summary>
        /// Undoes only the scale (m00, m11) and translation (m03, m13) of GUI.matrix, so any
        /// rotation or skew is ignored, whereas Unity inverts the full matrix.
        /// </summary>
        private static Vector2 ScreenToGui(Vector2 p)
        {
            return new Vector2((p.x - matrix.m03) / matrix.m00, (p.y - matrix.m13) / matrix.m11);
        }

        internal static Vector2 ScreenToLocal(Vector2 p)
        {
            Vector2 g = ScreenToGui(p);
            Frame top = Top();
            return new Vector2(g.x - top.ox, g.y - top.oy);
        }

        private static Rect Intersect(Rect a, Rect b)
        {
            float x = Math.Max(a.x, b.x), y = Math.Max(a.y, b.y);
            return new Rect(x, y, Math.Max(0f, Math.Min(a.xMax, b.xMax) - x), Math.Max(0f, Math.Min(a.yMax, b.yMax) - y));
        }

        public static void BeginGroup(Rect position)
        {
            Frame top = Top();
            float ox = top.ox + position.x, oy = top.oy + position.y;
            Stack.Add(new Frame { ox = ox, oy = oy, clip = Intersect(top.clip, new Rect(ox, oy, position.width, position.height)) });
        }

        public static void EndGroup()
        {
            Pop();
        }

        /// <summary>
        /// Only the wheel's vertical delta scrolls and no scrollbars are drawn; both alwaysShow
        /// arguments are ignored, whereas in Unity they force the scrollbars to show.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect,
            bool alwaysShowHorizontal, bool alwaysShowVertical)
        {
            Frame top = Top();
            Rect clip = Intersect(top.clip, new Rect(top.ox + position.x, top.oy + position.y, position.width, position.height));
            Event ev = Event.current;
            if (ev != null && ev.type == EventType.ScrollWheel && clip.Contains(ScreenToGui(ev.screenPosition)))
            {
                float max = Math.Max(0f, viewRect.height - position.height);
                scrollPosition.y = Mathf.Clamp(scrollPosition.y + ev.delta.y, 0f, max);
                ev.Use();
            }
            Stack.Add(new Frame
            {
                ox = top.ox + position.x - scrollPosition.x,
                oy = top.oy + position.y - scrollPosition.y,
                clip = clip
            });
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            Pop();
        }

        private static void Pop()
        {
            Stack.RemoveAt(Stack.Count - 1);
        }

        public static bool Button(Rect position, string text, GUIStyle style)
        {
            return Button(position, new GUIContent(text), style);
        }

        // Clicks on the left-button press (Unity waits for the release; this is enough here).
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            Record(position, content.text);
            Event ev = Event.current;
            if (ev == null || ev.type != EventType.MouseDown || ev.button != 0) return false;
            Frame top = Top();
            Vector2 g = ScreenToGui(ev.screenPosition);
            if (!top.clip.Contains(g) || !position.Contains(new Vector2(g.x - top.ox, g.y - top.oy))) return false;
            ev.Use();
            return true;
        }

        /// <summary>
        /// Only records the text; Unity's Box also draws the style's background and the content.
        /// </summary>
        public static void Box(Rect position, GUIContent content, GUIStyle style)
        {
            Record(position, content.text);
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            Record(position, text);
        }

        /// <summary>
        /// Empty in this stub: both texture calls draw nothing, unlike Unity.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image)
        {
        }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend)
        {
        }

        private static void Record(Rect r, string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            Frame top = Top();
            Matrix4x4 m = matrix;
            var screen = new Rect((top.ox + r.x) * m.m00 + m.m03, (top.oy + r.y) * m.m11 + m.m13, r.width * m.m00, r.height * m.m11);
            Recorded.Add(new KeyValuePair<string, Rect>(text, screen));
        }
    }
}
