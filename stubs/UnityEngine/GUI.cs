// Stand-in for the Unity engine's immediate-mode GUI, plainly: every label, button, toggle, field and window
// drawn in a frame is recorded as a line of text (GUI.Drawn), and a button, toggle or text field answers what
// the host scripted for the control with that text (GUI.Click, GUI.Type). Layout sizes are rough.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current;
        /// <summary>
        /// Always false here, unlike Unity, which reports whether the pointer is over a UI object.
        /// </summary>
        public bool IsPointerOverGameObject() { return false; }
    }
}

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, KeyDown = 4, Repaint = 7, Layout = 8 }
    public enum KeyCode { None = 0, Return = 13, KeypadEnter = 271 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class Event
    {
        public static Event current = new Event();
        public EventType type = EventType.Repaint;
        public Vector2 mousePosition;
        public KeyCode keyCode;
    }

    public sealed class ExitGUIException : Exception { }

    public class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text; }
    }
    public class GUIStyleState { public Color textColor = Color.white; }
    public class RectOffset { public int left, right, top, bottom; }
    public class GUIStyle
    {
        public TextAnchor alignment;
        public FontStyle fontStyle;
        public int fontSize = 12;
        public bool wordWrap;
        public GUIStyleState normal = new GUIStyleState();
        public RectOffset padding = new RectOffset { left = 6, right = 6, top = 6, bottom = 6 };
        public GUIStyle() { }
        /// <summary>
        /// Padding is not copied here and keeps its default, unlike Unity, which copies every
        /// setting of the other style.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment; fontStyle = other.fontStyle; fontSize = other.fontSize; wordWrap = other.wordWrap;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
        // About seven pixels a character.
        public Vector2 CalcSize(GUIContent content) { return new Vector2((content.text ?? "").Length * 7f, 20f); }
    }
    public class GUISkin : Object
    {
        public GUIStyle button = new GUIStyle(), label = new GUIStyle(), toggle = new GUIStyle(), window = new GUIStyle();
    }
    public class GUILayoutOption { }

    public static class GUIUtility
    {
        /// <summary>
        /// Setting a nonzero value has no effect here, unlike Unity, where it moves keyboard focus
        /// to that control.
        /// </summary>
        public static int keyboardControl { get { return GUI.focused == "" ? 0 : 1; } set { if (value == 0) GUI.focused = ""; } }
        public static void ExitGUI() { throw new ExitGUIException(); }
    }

    public static class GUI
    {
        // The text of what was drawn in the last GUI pass, a line per row.
        public static readonly List<string> Drawn = new List<string>();
        static readonly List<string> clicks = new List<string>();
        static readonly List<KeyValuePair<string, string>> typing = new List<KeyValuePair<string, string>>();
        internal static string focused = "", nextName = "";
        static List<string> row;
        static int depth;
        internal static float y;
        public delegate void WindowFunction(int id);
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static GUISkin skin;

        // The host's script: click the control with this text; type this text into the field with this name or text.
        public static void Click(string text) { clicks.Add(text.Trim()); }
        public static void Type(string field, string text) { typing.Add(new KeyValuePair<string, string>(field, text)); }
        // Move the n-th slider drawn in a frame (counting from 0) to this value.
        public static void Slide(int n, float value) { slideIndex = n; slideValue = value; }
        static int slideIndex = -1, sliders;
        static float slideValue;

        internal static void Reset() { clicks.Clear(); typing.Clear(); focused = nextName = ""; slideIndex = -1; BeginFrame(); }
        internal static void BeginFrame() { Drawn.Clear(); row = null; depth = 0; y = 0f; sliders = 0; Event.current = new Event(); }
        internal static void Put(string text)
        {
            if (row != null) row.Add(text); else Drawn.Add(text);
            if (row == null) y += 20f;
        }
        // Nested rows print as one line.
        internal static void BeginRow() { if (depth++ == 0) row = new List<string>(); }
        internal static void EndRow()
        {
            if (depth == 0 || --depth > 0) return;
            if (row.Count > 0) Drawn.Add(string.Join("  ", row.ToArray()));
            row = null;
            y += 20f;
        }
        // A scripted click names the control's text, or its start.
        internal static bool Clicked(string text)
        {
            text = (text ?? "").Trim();
            int i = clicks.IndexOf(text);
            if (i < 0) i = clicks.FindIndex(c => text.StartsWith(c, StringComparison.Ordinal));
            if (i < 0) return false;
            clicks.RemoveAt(i);
            focused = "";
            return true;
        }
        // The value of the slider being drawn: the scripted one, within its range, when it is the one to move.
        internal static float Slid(float value, float left, float right)
        {
            if (sliders++ != slideIndex) return value;
            slideIndex = -1;
            return Mathf.Clamp(slideValue, left, right);
        }
        internal static string Typed(string text)
        {
            string name = nextName;
            nextName = "";
            int i = typing.FindIndex(t => t.Key == name && name != "" || t.Key == text);
            if (i < 0) return text;
            string typed = typing[i].Value;
            typing.RemoveAt(i);
            focused = name;
            return typed;
        }

        public static void SetNextControlName(string name) { nextName = name; }
        public static string GetNameOfFocusedControl() { return focused; }
        /// <summary>
        /// Nothing moves here, unlike Unity, where dragging lets the window be moved.
        /// </summary>
        public static void DragWindow() { }
        public static void DrawTexture(Rect position, Texture image) { }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) { return new GUILayoutOption(); }
        public static GUILayoutOption ExpandWidth(bool expand) { return new GUILayoutOption(); }
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            GUI.Put("== " + text + " ==");
            func(id);
            if (screenRect.height <= 0f) screenRect.height = GUI.y;
            return screenRect;
        }
        public static void Label(string text, params GUILayoutOption[] options) { GUI.Put(text); }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { GUI.Put(text); }
        public static bool Button(string text, params GUILayoutOption[] options) { GUI.Put("[" + text + "]"); return GUI.Clicked(text); }
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) { return Button(text, options); }
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            GUI.Put((value ? "[x]" : "[ ]") + text);
            return GUI.Clicked(text) ? !value : value;
        }
        public static string TextField(string text, params GUILayoutOption[] options)
        {
            string result = GUI.Typed(text);
            GUI.Put("<" + result + ">");
            return result;
        }
        public static float HorizontalSlider(float value, float left, float right, params GUILayoutOption[] options)
        {
            value = GUI.Slid(value, left, right);
            GUI.Put("<" + value + " of " + left + ".." + right + ">");
            return value;
        }
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { GUI.BeginRow(); }
        public static void EndHorizontal() { GUI.EndRow(); }
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) { GUI.y += height; return new Rect(0f, GUI.y - height, width, height); }
        /// <summary>
        /// A fixed 100 by 20 rect one row up here, unlike Unity, which gives the rect of the last
        /// control laid out.
        /// </summary>
        public static Rect GetLastRect() { return new Rect(0f, GUI.y - 20f, 100f, 20f); }
    }
}
