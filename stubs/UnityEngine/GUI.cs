// Stand-in for UnityEngine (the Unity engine's scripting API), written for this project: only what the
// plug-in uses. IMGUI records what each frame draws (EngineLoop.Drawn); buttons answer queued clicks and
// text fields queued text (EngineLoop.Click / TypeText), in the frame's Repaint pass.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Ignore = 11, Used = 12 }

    public class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
        public EventType rawType { get; internal set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public void Use() => type = EventType.Used;

        internal static Event Key(KeyCode key)
        {
            char c = key >= KeyCode.A && key <= KeyCode.Z || key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9 || key == KeyCode.Space ? (char)key
                : key == KeyCode.Return || key == KeyCode.KeypadEnter ? '\n' : key == KeyCode.Escape ? (char)27 : key == KeyCode.Tab ? '\t' : '\0';
            return new Event { type = EventType.KeyDown, rawType = EventType.KeyDown, keyCode = key, character = c };
        }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
    }

    public class GUIStyle
    {
        public string name { get; set; } = "";
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool richText { get; set; }
        public bool wordWrap { get; set; }

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            richText = other.richText; wordWrap = other.wordWrap;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
        /// <summary>
        /// A name that is not in the skin gives a new default style with that name and no warning,
        /// unlike Unity, which logs a warning for an unknown style name.
        /// </summary>
        public static implicit operator GUIStyle(string str) => GUI.skin.Find(str) ?? new GUIStyle { name = str };
        public override string ToString() => name;
    }

    public class GUISkin : Object
    {
        public GUIStyle box { get; set; } = new GUIStyle { name = "box" };
        public GUIStyle label { get; set; } = new GUIStyle { name = "label", wordWrap = true };
        public GUIStyle button { get; set; } = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter };
        public GUIStyle textField { get; set; } = new GUIStyle { name = "textfield" };
        public GUIStyle window { get; set; } = new GUIStyle { name = "window", alignment = TextAnchor.UpperCenter };
        internal GUIStyle Find(string n)
        {
            foreach (var s in new[] { box, label, button, textField, window })
                if (string.Equals(s.name, n, System.StringComparison.OrdinalIgnoreCase)) return s;
            return null;
        }
    }

    public sealed class GUILayoutOption
    {
        internal readonly string kind;
        internal readonly object value;
        internal GUILayoutOption(string kind, object value) { this.kind = kind; this.value = value; }
    }

    public static class GUIUtility
    {
        /// <summary>
        /// This is a plain string that starts empty and never touches the system clipboard, unlike
        /// Unity, where it reads and writes the operating system's clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        static GUISkin skinValue = new GUISkin();
        static string nextControlName, focusedControl;
        public static GUISkin skin { get => skinValue; set => skinValue = value ?? new GUISkin(); }
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;

        public static void SetNextControlName(string name) => nextControlName = name;
        public static void FocusControl(string name) => focusedControl = name;
        public static string GetNameOfFocusedControl() => focusedControl ?? "";
        /// <summary>
        /// This does nothing here, so a window never moves, unlike Unity, where dragging the window
        /// moves it.
        /// </summary>
        public static void DragWindow() { }
        public static void DragWindow(Rect position) { }

        /// <summary>
        /// The position and style are ignored: only the text is recorded, so nothing is laid out or
        /// measured here, unlike Unity, which draws the label inside the given rectangle.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Record("label", text);

        // Called before each OnGUI call: Unity resets this per-call state too.
        internal static void BeginPass() { color = Color.white; enabled = true; nextControlName = null; }
        internal static void ResetState() { BeginPass(); focusedControl = null; skinValue = new GUISkin(); }

        internal static void Record(string kind, string text) { EngineLoop.drawing?.Add(kind + ": " + text); nextControlName = null; }
        /// <summary>
        /// A button is hit when its label text is among the queued clicks, so every enabled button
        /// with that same label reports a click in that pass, unlike Unity, which hit-tests the
        /// mouse position against each button's rectangle.
        /// </summary>
        internal static bool Clicked(string text)
        {
            bool hit = enabled && EngineLoop.drawing != null && EngineLoop.clicksNow.Contains(text);
            Record("button", text);
            return hit;
        }
        internal static string Field(string text)
        {
            // The typed text replaces the whole field value and does not edit it, and focus moves
            // only when queued text is taken, unlike Unity, which edits the value key by key and
            // moves focus when the field is clicked.
            if (EngineLoop.drawing != null && EngineLoop.textsNow.Count > 0)
            {
                text = EngineLoop.textsNow[0];
                EngineLoop.textsNow.RemoveAt(0);
                if (nextControlName != null) focusedControl = nextControlName;
            }
            Record("field", text);
            return text;
        }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption("Width", width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption("Height", height);
        public static GUILayoutOption MinWidth(float minWidth) => new GUILayoutOption("MinWidth", minWidth);
        public static GUILayoutOption MaxHeight(float maxHeight) => new GUILayoutOption("MaxHeight", maxHeight);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption("ExpandWidth", expand);

        public static void Label(string text, params GUILayoutOption[] options) => GUI.Record("label", text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Record("label", text);
        public static void Label(Texture image, params GUILayoutOption[] options) => GUI.Record("label", image?.name ?? "");
        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Clicked(text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Clicked(text);
        public static string TextField(string text, params GUILayoutOption[] options) => GUI.Field(text);
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Field(text);

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
            => Window(id, screenRect, func, text, GUI.skin.window, options);
        /// <summary>
        /// The window function runs at once and the given rectangle comes back unchanged, unlike
        /// Unity, whose layout windows are resized to fit their contents and moved by dragging.
        /// </summary>
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUI.Record("window", text);
            func?.Invoke(id);
            return screenRect;
        }

        /// <summary>
        /// These layout calls and all the GUILayoutOption arguments are ignored here, so the
        /// recorded controls carry no size or position.
        /// </summary>
        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
    }
}
