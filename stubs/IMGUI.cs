// Stand-in for Unity's immediate-mode GUI: each control drawn in a frame is recorded as one text line,
// and the host's queued input (a click, typed text or a slider value aimed at a control number) reaches
// that control when it is drawn in the next frame.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUIRecorder
    {
        public static readonly List<string> Lines = new List<string>();
        public static readonly List<string> Kinds = new List<string>();
        public static readonly List<string> Texts = new List<string>();
        public static readonly List<bool> Enabled = new List<bool>();
        /// <summary>The control name set by SetNextControlName for each line, or null.</summary>
        public static readonly List<string> Names = new List<string>();

        /// <summary>The control the queued input aims at, by its key (control name, or kind and text) and
        /// which occurrence of that key in the frame; null when no input is queued. Keys keep aiming at
        /// the same control when lines above it come or go between frames.</summary>
        public static string TargetKey;
        public static int TargetOccurrence;
        static int occurrences;
        public static string TargetText;
        public static float TargetValue;
        public static string Focused = "";
        static string nextName;

        public static void BeginFrame() { occurrences = 0; Lines.Clear(); Kinds.Clear(); Texts.Clear(); Enabled.Clear(); Names.Clear(); nextName = null; }

        public static void SetNextName(string n) { nextName = n; }

        /// <summary>The key of control number n in this frame.</summary>
        public static string Key(int n) { return Names[n] ?? Kinds[n] + " " + Texts[n]; }

        /// <summary>Records a control; true when the queued input aims at it and it is enabled.</summary>
        public static bool Record(string kind, string text)
        {
            int n = Lines.Count;
            bool on = GUI.enabled;
            Lines.Add(kind + " " + text + (on ? "" : "   (disabled)"));
            Kinds.Add(kind);
            Texts.Add(text ?? "");
            Enabled.Add(on);
            Names.Add(nextName);
            nextName = null;
            if (TargetKey == null || Key(n) != TargetKey || occurrences++ != TargetOccurrence || !on) return false;
            TargetKey = null;
            Focused = kind == "[field]" ? Names[n] ?? "" : "";
            return true;
        }
    }

    public class GUIContent
    {
        public string text = "";
        public Texture image;
        public static readonly GUIContent none = new GUIContent();
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyleState { public Color textColor = Color.white; public Texture2D background; }

    public class GUIStyle
    {
        public string name = "";
        public bool wordWrap, richText, stretchWidth, stretchHeight;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public float fixedWidth, fixedHeight;
        public RectOffset padding = new RectOffset(), margin = new RectOffset(), border = new RectOffset();
        public GUIStyleState normal = new GUIStyleState(), active = new GUIStyleState(), hover = new GUIStyleState(),
            focused = new GUIStyleState(), onNormal = new GUIStyleState(), onActive = new GUIStyleState(), onHover = new GUIStyleState();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name; wordWrap = other.wordWrap; richText = other.richText; fontSize = other.fontSize;
            fontStyle = other.fontStyle; alignment = other.alignment; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
            // The RectOffsets are shared with the source style here, so changing the copy's
            // padding, margin or border changes both. Unity's copy constructor gives the new style
            // its own values.
            padding = other.padding; margin = other.margin; border = other.border;
            normal = Copy(other.normal); active = Copy(other.active); hover = Copy(other.hover); focused = Copy(other.focused);
            onNormal = Copy(other.onNormal); onActive = Copy(other.onActive); onHover = Copy(other.onHover);
        }
        static GUIStyleState Copy(GUIStyleState s) { return new GUIStyleState { textColor = s.textColor, background = s.background }; }
        public static GUIStyle none { get { return new GUIStyle(); } }
    }

    public class GUISkin : Object
    {
        public GUIStyle label = new GUIStyle(), box = new GUIStyle(), button = new GUIStyle(), textField = new GUIStyle(),
            textArea = new GUIStyle(), toggle = new GUIStyle(), window = new GUIStyle(), horizontalSlider = new GUIStyle(),
            horizontalSliderThumb = new GUIStyle(), scrollView = new GUIStyle();
    }

    public sealed class GUILayoutOption
    {
        internal readonly string kind; internal readonly float value;
        internal GUILayoutOption(string kind, float value) { this.kind = kind; this.value = value; }
    }

    public static class GUI
    {
        public static bool enabled = true;
        public static Color color = Color.white;
        public static Color contentColor = Color.white;
        public static Color backgroundColor = Color.white;
        public static GUISkin skin = new GUISkin();

        public delegate void WindowFunction(int id);

        /// <summary>
        /// The rect plays no part here. There is no mouse hit test, and a press comes only from
        /// queued input whose key matches this control.
        /// </summary>
        public static bool Button(Rect r, GUIContent c) { return GUIRecorder.Record("[button]", c != null && c.text.Length > 0 ? c.text : "(tile)"); }
        public static bool Button(Rect r, string text) { return GUIRecorder.Record("[button]", text); }
        public static bool Button(Rect r, string text, GUIStyle s) { return Button(r, text); }
        public static void Label(Rect r, string text) { GUIRecorder.Record("[label]", text); }
        public static void Label(Rect r, string text, GUIStyle s) { Label(r, text); }

        public static void DrawTexture(Rect r, Texture t) { DrawTexture(r, t, ScaleMode.StretchToFill); }
        public static void DrawTexture(Rect r, Texture t, ScaleMode mode)
        {
            GUIRecorder.Record("[image]", t == Texture2D.whiteTexture ? "colour #" + ColorUtility.ToHtmlStringRGB(color) : (t != null ? t.name : "none"));
        }

        public static void SetNextControlName(string n) { GUIRecorder.SetNextName(n); }
        public static string GetNameOfFocusedControl() { return GUIRecorder.Focused; }
        public static void FocusControl(string n) { GUIRecorder.Focused = n ?? ""; }
        /// <summary>
        /// Both overloads do nothing in this stub. In Unity they let the user drag the window.
        /// </summary>
        public static void DragWindow() { }
        public static void DragWindow(Rect r) { }

        /// <summary>
        /// The window function runs at once, in place, and the rect comes back unchanged. Unity
        /// returns the window's rect after any drag.
        /// </summary>
        public static Rect Window(int id, Rect r, WindowFunction f, string title) { GUIRecorder.Record("[window]", title); f(id); return r; }
    }

    public static class GUILayout
    {
        static string Text(GUIContent c) { return c == null ? "" : c.text; }

        public static GUILayoutOption Width(float w) { return new GUILayoutOption("w", w); }
        public static GUILayoutOption Height(float h) { return new GUILayoutOption("h", h); }
        public static GUILayoutOption MinWidth(float w) { return new GUILayoutOption("minw", w); }
        public static GUILayoutOption MaxWidth(float w) { return new GUILayoutOption("maxw", w); }
        public static GUILayoutOption ExpandWidth(bool e) { return new GUILayoutOption("ew", e ? 1 : 0); }
        public static GUILayoutOption ExpandHeight(bool e) { return new GUILayoutOption("eh", e ? 1 : 0); }

        public static void Label(string text, params GUILayoutOption[] o) { GUIRecorder.Record("[label]", text); }
        public static void Label(string text, GUIStyle s, params GUILayoutOption[] o) { GUIRecorder.Record("[label]", text); }
        public static void Label(GUIContent c, GUIStyle s, params GUILayoutOption[] o) { GUIRecorder.Record("[label]", Text(c)); }
        public static void Label(Texture t, params GUILayoutOption[] o) { GUIRecorder.Record("[image]", t != null ? t.name : "none"); }
        public static void Box(string text, params GUILayoutOption[] o) { GUIRecorder.Record("[label]", text); }
        public static void Box(string text, GUIStyle s, params GUILayoutOption[] o) { GUIRecorder.Record("[label]", text); }

        public static bool Button(string text, params GUILayoutOption[] o) { return GUIRecorder.Record("[button]", text); }
        public static bool Button(string text, GUIStyle s, params GUILayoutOption[] o) { return GUIRecorder.Record("[button]", text); }
        public static bool Button(GUIContent c, GUIStyle s, params GUILayoutOption[] o) { return GUIRecorder.Record("[button]", Text(c)); }
        public static bool Button(Texture t, GUIStyle s, params GUILayoutOption[] o) { return GUIRecorder.Record("[button]", t != null ? t.name : ""); }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] o) { return Toggle(value, text, null, o); }
        public static bool Toggle(bool value, string text, GUIStyle s, params GUILayoutOption[] o)
        {
            return GUIRecorder.Record("[toggle]", (value ? "[x]" : "[ ]") + " " + text) ? !value : value;
        }

        public static string TextField(string text, params GUILayoutOption[] o) { return TextField(text, int.MaxValue, null, o); }
        public static string TextField(string text, GUIStyle s, params GUILayoutOption[] o) { return TextField(text, int.MaxValue, s, o); }
        /// <summary>
        /// When targeted, the queued text replaces the whole field, cut to maxLength, instead of
        /// being edited keystroke by keystroke as in Unity. The style and layout options are
        /// ignored.
        /// </summary>
        public static string TextField(string text, int maxLength, GUIStyle s, params GUILayoutOption[] o)
        {
            if (!GUIRecorder.Record("[field]", "\"" + text + "\"")) return text;
            string t = GUIRecorder.TargetText ?? "";
            return t.Length > maxLength ? t.Substring(0, maxLength) : t;
        }

        public static float HorizontalSlider(float value, float min, float max, params GUILayoutOption[] o)
        {
            string shown = value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
            if (!GUIRecorder.Record("[slider]", shown + " (" + min + ".." + max + ")")) return value;
            return Mathf.Clamp(GUIRecorder.TargetValue, min, max);
        }

        /// <summary>
        /// Layout groups here only accept their arguments and arrange nothing. Options passed to
        /// any GUILayout call in this stub have no effect on the recorded lines.
        /// </summary>
        public static void BeginHorizontal(params GUILayoutOption[] o) { }
        public static void BeginHorizontal(GUIStyle s, params GUILayoutOption[] o) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] o) { }
        public static void BeginVertical(GUIStyle s, params GUILayoutOption[] o) { }
        public static void EndVertical() { }
        /// <summary>
        /// The position comes back unchanged, whereas Unity returns the scroll position after the
        /// user scrolls.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 pos, params GUILayoutOption[] o) { return pos; }
        public static Vector2 BeginScrollView(Vector2 pos, GUIStyle s, params GUILayoutOption[] o) { return pos; }
        public static void EndScrollView() { }
        public static void FlexibleSpace() { }
        public static void Space(float px) { }
    }

    public static class GUILayoutUtility
    {
        /// <summary>
        /// Unity reserves space in the current layout and returns where it landed. Here every rect
        /// sits at the origin with the requested size, and GetLastRect always gives a 1×1 rect.
        /// </summary>
        public static Rect GetRect(float w, float h, params GUILayoutOption[] o) { return new Rect(0, 0, w, h); }
        public static Rect GetRect(float w, float h, GUIStyle s, params GUILayoutOption[] o) { return new Rect(0, 0, w, h); }
        public static Rect GetLastRect() { return new Rect(0, 0, 1, 1); }
    }
}
