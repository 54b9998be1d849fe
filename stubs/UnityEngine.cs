// Stand-in for the parts of Unity's engine API that the mod calls (objects, maths, colours, time, logging).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name = "";
        internal bool destroyed;

        public static implicit operator bool(Object o) { return !ReferenceEquals(o, null) && !o.destroyed; }

        /// <summary>Marks the object destroyed and, for a behaviour, runs its OnDestroy once.</summary>
        public static void Destroy(Object o)
        {
            // Destruction takes effect at once here, whereas Unity defers it until after the
            // current frame's update loop.
            if (ReferenceEquals(o, null) || o.destroyed) return;
            o.destroyed = true;
            var go = o as GameObject;
            if (go != null) { foreach (var c in go.components.ToArray()) Destroy(c); return; }
            var mb = o as MonoBehaviour;
            if (mb != null) mb.Call("OnDestroy");
        }

        /// <summary>
        /// A GameObject passed here is left unmarked because only a MonoBehaviour gets the flag;
        /// Unity also accepts a GameObject or any component and keeps its whole root object.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { var mb = o as MonoBehaviour; if (mb != null) mb.keepAcrossScenes = true; }
    }

    public class GameObject : Object
    {
        public readonly List<Component> components = new List<Component>();
        public GameObject() { }
        public GameObject(string name) { this.name = name; }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        /// <summary>Creates the component on this object and runs its Awake, as Unity does.</summary>
        public Component AddComponent(Type t)
        {
            // Only Awake runs here; Unity also calls OnEnable right after Awake for an enabled
            // behaviour.
            var c = (Component)Activator.CreateInstance(t, true);
            c.gameObject = this;
            components.Add(c);
            var mb = c as MonoBehaviour;
            if (mb != null) mb.Call("Awake");
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (var c in components) if (c is T) return c as T;
            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        /// <summary>
        /// Always null here, whereas in Unity every component returns its GameObject's Transform.
        /// </summary>
        public Transform transform { get { return null; } }
    }

    public class Transform : Component { }

    public class Behaviour : Component { public bool enabled = true; }

    public class MonoBehaviour : Behaviour
    {
        public bool keepAcrossScenes;
        internal bool started;

        /// <summary>Runs a Unity message (Awake, Start, Update, OnGUI, OnDestroy, ...) if the class declares it.</summary>
        public void Call(string message)
        {
            if (message == "Start") { if (started) return; started = true; }
            for (var t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(this, null); return; }
            }
        }
    }

    public class Renderer : Component
    {
        public Material material = new Material();
        public Material sharedMaterial { get { return material; } }
        public Material[] materials { get { return new[] { material }; } }
        public Bounds bounds = new Bounds(new Vector3(0, 0, 0), new Vector3(1, 1, 1));
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        public static int PropertyToID(string name)
        {
            int id;
            if (!ids.TryGetValue(name, out id)) { id = ids.Count + 1; ids[name] = id; }
            return id;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        /// <summary>
        /// Reports every property as present, whereas Unity answers according to the material's
        /// shader.
        /// </summary>
        public bool HasProperty(int id) { return true; }
        public Color GetColor(int id) { Color c; return colors.TryGetValue(id, out c) ? c : Color.black; }
        public void SetColor(int id, Color c) { colors[id] = c; }
    }

    public class Texture : Object { public int width = 1, height = 1; }

    public class Texture2D : Texture
    {
        public static readonly Texture2D whiteTexture = new Texture2D { name = "white" };
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white { get { return new Color(1, 1, 1); } }
        public static Color black { get { return new Color(0, 0, 0); } }
        public static Color gray { get { return new Color(0.5f, 0.5f, 0.5f); } }
        public static Color red { get { return new Color(1, 0, 0); } }
        public static Color green { get { return new Color(0, 1, 0); } }
        public static Color yellow { get { return new Color(1, 0.92f, 0.016f); } }
        public static Color clear { get { return new Color(0, 0, 0, 0); } }
        public static Color operator *(Color c, float f) { return new Color(c.r * f, c.g * f, c.b * f, c.a * f); }
        public static Color operator *(Color c, Color d) { return new Color(c.r * d.r, c.g * d.g, c.b * d.b, c.a * d.a); }
        public static Color operator +(Color c, Color d) { return new Color(c.r + d.r, c.g + d.g, c.b + d.b, c.a + d.a); }
        public static Color Lerp(Color x, Color y, float t) { t = Mathf.Clamp01(t); return new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t); }
        public override string ToString() { return "RGBA(" + r.ToString("0.000", CultureInfo.InvariantCulture) + ", " + g.ToString("0.000", CultureInfo.InvariantCulture) + ", " + b.ToString("0.000", CultureInfo.InvariantCulture) + ", " + a.ToString("0.000", CultureInfo.InvariantCulture) + ")"; }
    }

    public static class ColorUtility
    {
        static int Byte(float v) { return Mathf.RoundToInt(Mathf.Clamp01(v) * 255f); }
        public static string ToHtmlStringRGB(Color c) { return Byte(c.r).ToString("X2") + Byte(c.g).ToString("X2") + Byte(c.b).ToString("X2"); }

        /// <summary>
        /// Accepts only six or eight hex digits with an optional '#'; Unity also parses the three-
        /// and four-digit short forms and colour names such as red.
        /// </summary>
        public static bool TryParseHtmlString(string s, out Color c)
        {
            c = Color.white;
            if (string.IsNullOrEmpty(s)) return false;
            if (s[0] == '#') s = s.Substring(1);
            if (s.Length != 6 && s.Length != 8) return false;
            uint v;
            if (!uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v)) return false;
            if (s.Length == 6) v = (v << 8) | 0xFF;
            c = new Color(((v >> 24) & 0xFF) / 255f, ((v >> 16) & 0xFF) / 255f, ((v >> 8) & 0xFF) / 255f, (v & 0xFF) / 255f);
            return true;
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero { get { return new Vector2(0, 0); } }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 operator *(Vector3 v, float f) { return new Vector3(v.x * f, v.y * f, v.z * f); }
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin { get { return x; } }
        public float yMin { get { return y; } }
        public float xMax { get { return x + width; } }
        public float yMax { get { return y + height; } }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public static float Clamp01(float v) { return v < 0 ? 0 : (v > 1 ? 1 : v); }
        public static float Clamp(float v, float min, float max) { return v < min ? min : (v > max ? max : v); }
        public static int Clamp(int v, int min, int max) { return v < min ? min : (v > max ? max : v); }
        public static float Min(float a, float b) { return a < b ? a : b; }
        public static int Min(int a, int b) { return a < b ? a : b; }
        public static float Max(float a, float b) { return a > b ? a : b; }
        public static int Max(int a, int b) { return a > b ? a : b; }
        public static int RoundToInt(float v) { return (int)Math.Round(v, MidpointRounding.ToEven); }
        public static float Abs(float v) { return Math.Abs(v); }
        public static float Lerp(float a, float b, float t) { return a + (b - a) * Clamp01(t); }
        public static float Sin(float v) { return (float)Math.Sin(v); }
    }

    /// <summary>The host sets these as it advances its frames.</summary>
    public static class Time
    {
        public static float realtimeSinceStartup;
        public static float time;
        public static float timeSinceLevelLoad;
        public static float deltaTime = 0.02f;
        public static int frameCount;
    }

    /// <summary>Log lines go to Logged, which the host prints.</summary>
    public static class Debug
    {
        public static Action<string> Logged = s => Console.WriteLine(s);
        public static void Log(object m) { Logged("[LOG] " + m); }
        public static void LogWarning(object m) { Logged("[WRN] " + m); }
        public static void LogError(object m) { Logged("[ERR] " + m); }
        public static void LogException(Exception e) { Logged("[EXC] " + e); }
    }
}
