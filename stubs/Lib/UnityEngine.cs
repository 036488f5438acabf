// Plain stand-in for the parts of the Unity engine (UnityEngine, UnityEngine.UI, UnityEngine.EventSystems)
// that the plugin calls, for local runs and tests. The host program advances Time, presses keys through
// Input and reads what each OnGUI frame drew from GUI.Drawn.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Gives the Unity types the plugin touches as plain values and static state the host drives:
    /// Time is set directly, Input keeps keys only until EndFrame, and GUI records each drawn item
    /// as a string instead of rendering it.
    /// </summary>
    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete, Insert, Home, End, PageUp, PageDown,
        UpArrow, DownArrow, RightArrow, LeftArrow, LeftBracket, RightBracket, Minus, Equals, Comma, Period, Slash,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        Keypad0, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, Mouse0, Mouse1, Mouse2
    }

    public static class Time
    {
        public static float time { get; set; }
        public static float unscaledTime { get; set; }
    }

    /// <summary>Keys held and keys gone down this frame, set by the host with Press and cleared by EndFrame.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();

        public static bool anyKeyDown { get { return down.Count > 0; } }
        public static bool GetKey(KeyCode key) { return held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }

        public static void Press(KeyCode key, params KeyCode[] holding)
        {
            foreach (var k in holding) held.Add(k);
            held.Add(key);
            down.Add(key);
        }

        /// <summary>
        /// Held keys are cleared too, so a key held across frames must be pressed again each frame,
        /// unlike Unity, where GetKey stays true while the key is down.
        /// </summary>
        public static void EndFrame()
        {
            held.Clear();
            down.Clear();
        }
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed, writable 1920 here; Unity's Screen.width is read-only and gives the real screen
        /// width.
        /// </summary>
        public static int width = 1920;
    }

    public static class Mathf
    {
        public static float Clamp01(float v) { return v < 0f ? 0f : v > 1f ? 1f : v; }
        public static float Max(float a, float b) { return a > b ? a : b; }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static float Distance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMax { get { return x + width; } }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white { get { return new Color(1f, 1f, 1f); } }

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
    }

    public static class ColorUtility
    {
        /// <summary>Reads #RGB, #RRGGBB or #RRGGBBAA.</summary>
        public static bool TryParseHtmlString(string s, out Color color)
        {
            color = new Color(0f, 0f, 0f, 1f);
            if (string.IsNullOrEmpty(s) || s[0] != '#') return false;
            var h = s.Substring(1);
            if (h.Length == 3) h = string.Concat(h.Select(c => new string(c, 2)));
            // Unity also reads #RGBA and colour names such as red; both give false here.
            if (h.Length != 6 && h.Length != 8) return false;
            var v = new float[4] { 0f, 0f, 0f, 1f };
            for (var i = 0; i < h.Length / 2; i++)
            {
                int n;
                if (!int.TryParse(h.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out n)) return false;
                v[i] = n / 255f;
            }
            color = new Color(v[0], v[1], v[2], v[3]);
            return true;
        }

        public static string ToHtmlStringRGB(Color c)
        {
            Func<float, int> b = f => (int)Math.Round(Mathf.Clamp01(f) * 255f);
            return b(c.r).ToString("X2") + b(c.g).ToString("X2") + b(c.b).ToString("X2");
        }
    }

    public class Object
    {
        public Object() { Resources.All.Add(this); }
    }

    public struct Scene
    {
        private readonly bool loaded;
        public Scene(bool loaded) { this.loaded = loaded; }
        public bool IsValid() { return loaded; }
    }

    public class GameObject : Object
    {
        public readonly List<Component> Components = new List<Component>();
        public Scene scene = new Scene(true);
        public T GetComponent<T>() where T : class { return Components.OfType<T>().FirstOrDefault(); }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        /// <summary>
        /// Unlike Unity, where components are added to an existing GameObject with AddComponent,
        /// each component made here with new gets a fresh GameObject of its own.
        /// </summary>
        public Component()
        {
            gameObject = new GameObject();
            gameObject.Components.Add(this);
        }
    }

    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        public Vector3 position;
    }

    public static class Resources
    {
        public static readonly List<Object> All = new List<Object>();
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return All.OfType<T>().ToArray(); }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, MiddleLeft, MiddleCenter }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyle
    {
        public bool richText, wordWrap;
        public int fontSize = 12;
        public RectOffset padding = new RectOffset();
        public TextAnchor alignment;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { richText = other.richText; wordWrap = other.wordWrap; fontSize = other.fontSize; alignment = other.alignment; }

        /// <summary>Height of the text at one line per newline, with long lines wrapped at about half a font size per character.</summary>
        public float CalcHeight(GUIContent content, float width)
        {
            var perLine = Math.Max(1, (int)((width - padding.left - padding.right) / (fontSize * 0.5f)));
            var lines = (content.text ?? "").Split('\n').Sum(l => wordWrap ? 1 + l.Length / perLine : 1);
            return lines * (fontSize + 4) + padding.top + padding.bottom;
        }
    }

    public class GUISkin
    {
        public GUIStyle box = new GUIStyle();
        public GUIStyle label = new GUIStyle();
    }

    /// <summary>
    /// Immediate-mode drawing that records each box, label and button of the current frame in Drawn.
    /// Button returns true once for the button the host asked to press (by label, nth match).
    /// </summary>
    public static class GUI
    {
        public static GUISkin skin = new GUISkin();
        public static readonly List<string> Drawn = new List<string>();
        private static string pressLabel;
        private static int pressLeft;
        public static bool Pressed { get; private set; }

        public static void BeginFrame() { Drawn.Clear(); }

        public static void Press(string label, int nth)
        {
            pressLabel = label;
            pressLeft = nth;
            Pressed = false;
        }

        public static void EndFrame() { pressLabel = null; }

        public static void Box(Rect position, string text, GUIStyle style) { Drawn.Add("[box] " + text); }
        public static void Label(Rect position, string text, GUIStyle style) { Drawn.Add("[label] " + text); }

        public static bool Button(Rect position, string text)
        {
            Drawn.Add("[button] " + text);
            if (pressLabel == null || !string.Equals(pressLabel, text, StringComparison.OrdinalIgnoreCase) || --pressLeft > 0) return false;
            pressLabel = null;
            Pressed = true;
            return true;
        }

        /// <summary>
        /// Nothing is clipped or scrolled: the scroll position comes back unchanged, where Unity
        /// returns it moved by user input.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scroll, Rect view) { return scroll; }
        public static void EndScrollView() { }
    }
}

namespace UnityEngine.UI
{
    public class InputField : Component { public string text = ""; }
    public class Toggle : Component { public bool isOn; }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem
    {
        public static EventSystem current;
        public GameObject currentSelectedGameObject;
    }
}
