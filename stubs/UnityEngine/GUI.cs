// Stand-in for the Unity engine's immediate-mode GUI (GUI, GUILayout, styles, Event). Nothing is
// drawn; the controls return what the input device clicks, slides or types (FrameLoop), and none
// fires while GUI.enabled is false.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum EventType { MouseDown = 0, MouseUp = 1, Repaint = 7, Layout = 8 }

    public sealed class Event
    {
        static Event s_Current = new Event();

        public static Event current { get { return s_Current; } }
        public EventType type { get; internal set; }
        /// <summary>Pointer position in GUI coordinates (origin top-left).</summary>
        public Vector2 mousePosition { get; internal set; }
        public bool isMouse { get { return type == EventType.MouseDown || type == EventType.MouseUp; } }

        internal static void BeginFrame()
        {
            Event e = new Event();
            // Each frame yields one event here: MouseDown or MouseUp when any of the three buttons
            // changed, else Repaint. Unity also calls OnGUI for Layout, so type is never Layout in
            // this stub.
            if (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2)) e.type = EventType.MouseDown;
            else if (Input.GetMouseButtonUp(0) || Input.GetMouseButtonUp(1) || Input.GetMouseButtonUp(2)) e.type = EventType.MouseUp;
            else e.type = EventType.Repaint;
            e.mousePosition = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            s_Current = e;
        }
    }

    public sealed class GUIStyleState
    {
        public Color textColor = Color.black;
    }

    public class RectOffset
    {
        public int left;
        public int right;
    }

    public class Font : Object { }

    public sealed class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            normal.textColor = other.normal.textColor;
            onNormal.textColor = other.onNormal.textColor;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            font = other.font;
            fixedWidth = other.fixedWidth;
            stretchWidth = other.stretchWidth;
            padding.left = other.padding.left;
            padding.right = other.padding.right;
            border.left = other.border.left;
            border.right = other.border.right;
        }

        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public Font font { get; set; }
        public float fixedWidth { get; set; }
        public bool stretchWidth { get; set; }
    }

    public sealed class GUISkin : Object
    {
        readonly Dictionary<string, GUIStyle> styles = new Dictionary<string, GUIStyle>();

        public GUIStyle GetStyle(string styleName)
        {
            GUIStyle style;
            // An unknown name gets a blank style, stored so that later calls return the same one;
            // Unity instead logs a warning and returns GUIStyle.none.
            if (!styles.TryGetValue(styleName, out style))
            {
                style = new GUIStyle();
                styles[styleName] = style;
            }
            return style;
        }
    }

    public sealed class GUILayoutOption { }

    public class GUI
    {
        internal static readonly List<string> pendingClicks = new List<string>();
        internal static readonly Dictionary<int, float> pendingSliders = new Dictionary<int, float>();
        internal static readonly Dictionary<int, string> pendingTexts = new Dictionary<int, string>();
        static int slidersDrawn;
        static int textFieldsDrawn;
        static GUISkin s_Skin = new GUISkin();

        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get { return s_Skin; } set { s_Skin = value ?? new GUISkin(); } }

        internal static void BeginFrame()
        {
            slidersDrawn = 0;
            textFieldsDrawn = 0;
            enabled = true;
            Event.BeginFrame();
        }

        internal static void ResetDevice()
        {
            pendingClicks.Clear();
            pendingSliders.Clear();
            pendingTexts.Clear();
            enabled = true;
        }

        /// <summary>True once for a control drawn with the text of a pending click.</summary>
        internal static bool Clicked(string text)
        {
            if (!enabled || text == null) return false;
            int i = pendingClicks.IndexOf(text);
            if (i < 0) return false;
            pendingClicks.RemoveAt(i);
            return true;
        }

        internal static float Slider(float value, float leftValue, float rightValue)
        {
            int n = slidersDrawn++;
            float v;
            if (!enabled || !pendingSliders.TryGetValue(n, out v)) return value;
            pendingSliders.Remove(n);
            return Mathf.Clamp(v, Mathf.Min(leftValue, rightValue), Mathf.Max(leftValue, rightValue));
        }

        internal static string Text(string text)
        {
            int n = textFieldsDrawn++;
            string v;
            if (!enabled || !pendingTexts.TryGetValue(n, out v)) return text;
            pendingTexts.Remove(n);
            return v;
        }

        /// <summary>
        /// The rect is ignored and the pointer is never tested, unlike Unity; only a pending click
        /// naming this text fires the button.
        /// </summary>
        public static bool Button(Rect position, string text) { return Clicked(text); }
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) { return Slider(value, leftValue, rightValue); }
        public static void Label(Rect position, string text) { }
        public static void Label(Rect position, string text, GUIStyle style) { }
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) { }
    }

    public class GUILayout
    {
        public static bool Button(string text, params GUILayoutOption[] options) { return GUI.Clicked(text); }
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) { return GUI.Clicked(text) ? !value : value; }
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) { return Toggle(value, text, options); }

        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options)
        {
            for (int i = 0; i < texts.Length; i++)
                if (GUI.Clicked(texts[i])) return i;
            return selected;
        }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) { return GUI.Slider(value, leftValue, rightValue); }
        public static string TextField(string text, params GUILayoutOption[] options) { return GUI.Text(text); }
        /// <summary>
        /// Typed input never reaches a TextArea here: it returns text as given, unlike TextField in
        /// this stub and unlike Unity's TextArea, which returns the edited text.
        /// </summary>
        public static string TextArea(string text, params GUILayoutOption[] options) { return text; }

        public static void Label(string text, params GUILayoutOption[] options) { }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { }
        public static void Box(string text, params GUILayoutOption[] options) { }
        public static void Space(float pixels) { }
        public static GUILayoutOption Width(float width) { return new GUILayoutOption(); }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption(); }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
    }

    public class GUILayoutUtility
    {
        /// <summary>
        /// Always a 1×1 rect at the origin, which Unity returns only during the Layout event; in
        /// other events Unity gives the last control's rect.
        /// </summary>
        public static Rect GetLastRect() { return new Rect(0, 0, 1, 1); }
    }
}
