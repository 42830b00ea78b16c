// Stand-in for Unity's engine (UnityEngine, UnityEngine.UI): only the members the plug-in calls, enough for it to run under the host example. Not Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public enum HideFlags { None, HideAndDontSave }
    public enum RenderMode { ScreenSpaceOverlay }
    public enum TextureFormat { RGBA32 }
    public enum SystemLanguage { English, ChineseSimplified }
    public enum TextAnchor { MiddleLeft, MiddleCenter, MiddleRight, LowerRight }
    public enum TextClipping { Overflow, Clip }
    public enum FontStyle { Normal, Bold }
    public enum EventType { MouseDown, MouseUp, MouseDrag, KeyDown, ScrollWheel, Repaint, Used }

    public enum KeyCode
    {
        None, Escape, Return, Space, Tab, Backspace,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    // Finds and calls Unity-style message methods (Awake, OnDestroy, Update, ...) by name.
    internal static class Messages
    {
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        private static MethodInfo Find(Type type, string name)
        {
            for (; type != null; type = type.BaseType)
            {
                MethodInfo m = type.GetMethod(name, Flags, null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }

        internal static void Send(object target, string name)
        {
            MethodInfo m = Find(target.GetType(), name);
            if (m == null) return;
            try
            {
                m.Invoke(target, null);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }
    }

    public class Object
    {
        private static readonly List<Object> Live = new List<Object>();

        public string name = "";
        public HideFlags hideFlags;

        public Object()
        {
            Live.Add(this);
        }

        internal static T[] LiveOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (Object o in Live)
                if (o is T t) found.Add(t);
            return found.ToArray();
        }

        public static void DontDestroyOnLoad(Object o)
        {
            // There are no scene loads here, so every object already survives them.
        }

        // Destroys a GameObject at once: its components' OnDestroy, then its children.
        public static void Destroy(Object o)
        {
            GameObject go = o as GameObject;
            // Unity delays destruction to the end of the frame and, given a component, destroys
            // only that component. Here only a GameObject is handled, at once, and anything else
            // is ignored.
            if (go == null) return;
            foreach (Component c in go.components.ToArray()) Messages.Send(c, "OnDestroy");
            foreach (Transform child in go.transform) Destroy(child.gameObject);
            go.transform.Detach();
            foreach (Component c in go.components) Live.Remove(c);
            go.components.Clear();
            Live.Remove(go);
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Object.LiveOfType<T>();
        }

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            // Always returns null, whereas Unity returns the named built-in asset.
            return null;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            components.Add(c);
            // Only Awake runs here, whereas Unity also calls OnEnable at once and Start before the
            // next Update.
            Messages.Send(c, "Awake");
            return c;
        }

        public void SetActive(bool value)
        {
            // Only the flag changes, with no OnEnable or OnDisable call, unlike Unity.
            activeSelf = value;
        }

        public void SendMessage(string methodName)
        {
            // A method name that no component defines is skipped silently, whereas Unity's default
            // SendMessage logs an error for a missing receiver.
            foreach (Component c in components.ToArray()) Messages.Send(c, methodName);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        // Every component here is made on a GameObject (AddComponent).
        public Transform transform
        {
            get { return gameObject.transform; }
        }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
    }

    // Enumerating a Transform yields its children, as in Unity.
    public class Transform : Component, IEnumerable
    {
        private readonly List<Transform> _children = new List<Transform>();

        public Transform parent { get; private set; }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            // worldPositionStays is ignored here, whereas Unity uses it to keep the object's world
            // position.
            Detach();
            this.parent = parent;
            if (parent != null) parent._children.Add(this);
        }

        public void SetAsLastSibling()
        {
            if (parent == null) return;
            parent._children.Remove(this);
            parent._children.Add(this);
        }

        internal void Detach()
        {
            if (parent != null) parent._children.Remove(this);
            parent = null;
        }

        public IEnumerator GetEnumerator()
        {
            // A copy, so children can be reparented or destroyed while enumerating.
            return _children.ToArray().GetEnumerator();
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, offsetMin, offsetMax, pivot;
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public static Quaternion identity => new Quaternion { w = 1f };
    }

    // Only scale (m00, m11) and translation (m03, m13): enough for a 2-D GUI.
    public struct Matrix4x4
    {
        public float m00, m11, m03, m13;

        public static Matrix4x4 identity => new Matrix4x4 { m00 = 1f, m11 = 1f };

        // The rotation is ignored; the GUI only ever passes Quaternion.identity.
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            return new Matrix4x4 { m00 = s.x, m11 = s.y, m03 = pos.x, m13 = pos.y };
        }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float xMax => x + width;
        public float yMax => y + height;

        public bool Contains(Vector2 p)
        {
            return p.x >= x && p.x < xMax && p.y >= y && p.y < yMax;
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public Color(float r, float g, float b) : this(r, g, b, 1f)
        {
        }

        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;

        public RectOffset()
        {
        }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max)
        {
            return value < min ? min : (value > max ? max : value);
        }

        public static int Clamp(int value, int min, int max)
        {
            return value < min ? min : (value > max ? max : value);
        }

        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Abs(float f) => Math.Abs(f);
        // Halves round to even, as in Unity.
        public static float Round(float f) => (float)Math.Round(f, MidpointRounding.ToEven);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
    }

    public static class Time
    {
        // Set by the host: a settable clock, not the wall clock.
        public static float realtimeSinceStartup;
    }

    public static class Screen
    {
        public static int width = 1920;
        public static int height = 1080;
    }

    public static class Input
    {
        // Pixels, y counted from the bottom of the screen. The host sets these each frame.
        public static Vector3 mousePosition;
        public static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();
        public static readonly HashSet<KeyCode> keysHeld = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);
        public static bool GetKey(KeyCode key) => keysHeld.Contains(key);
    }

    public static class Application
    {
        public static SystemLanguage systemLanguage = SystemLanguage.English;
    }

    public class Texture : Object
    {
        public int width, height;
    }

    public class Texture2D : Texture
    {
        private readonly Color32[] _pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color32[width * height];
        }

        public void SetPixel(int x, int y, Color c)
        {
            _pixels[y * width + x] = new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));
        }

        public void SetPixels32(Color32[] colors)
        {
            Array.Copy(colors, _pixels, colors.Length);
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            // Nothing to upload: the pixels simply stay in _pixels.
        }

        private static byte ToByte(float f) => (byte)Mathf.RoundToInt(Mathf.Clamp01(f) * 255f);
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect textureRect;
    }

    public class Font : Object
    {
        private bool _hasEveryCharacter;

        // No real fonts here: the result is named after the first requested name and has every
        // character.
        public static Font CreateDynamicFontFromOSFont(string[] names, int size)
        {
            return new Font { name = names[0], _hasEveryCharacter = true };
        }

        public bool HasCharacter(char c) => _hasEveryCharacter;
    }
}

namespace UnityEngine.UI
{
    public class GraphicRaycaster : Behaviour
    {
    }

    public class Image : Behaviour
    {
        private RectTransform _rectTransform;

        public Color color;
        public bool raycastTarget;

        /// <summary>
        /// This is a separate RectTransform made on first use and is not among the GameObject's
        /// components or children. In Unity it is the object's own transform.
        /// </summary>
        public RectTransform rectTransform => _rectTransform ??= new RectTransform { gameObject = gameObject };
    }
}
