// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUIStyle), written for this project.
// Nothing is rendered: each draw call of a frame's OnGUI is recorded, and the host prints that record as the screen.
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    /// One recorded draw call.
    public sealed class GuiElement
    {
        public string Kind;
        public string Text;
        public Rect Rect;
        public bool Enabled;
        public Color Color;
        public string Texture;

        public override string ToString()
        {
            string rect = Rect.width > 0f || Rect.height > 0f
                ? string.Format(CultureInfo.InvariantCulture, " @({0:0},{1:0} {2:0}x{3:0})", Rect.x, Rect.y, Rect.width, Rect.height) : "";
            switch (Kind)
            {
                case "button": return "[button" + (Enabled ? "" : " disabled") + "] " + Text + rect;
                case "texture": return "[texture " + Texture + "]" + rect + " color " + Color;
                default: return "[" + Kind + "] " + Text + rect;
            }
        }
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
        public Texture2D background { get; set; }
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }
        /// <summary>
        /// Copies only alignment, font size, font style, word wrap, rich text and the normal text
        /// colour, unlike Unity's copy constructor, which copies the whole style, background
        /// textures included.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            alignment = other.alignment; fontSize = other.fontSize; fontStyle = other.fontStyle;
            wordWrap = other.wordWrap; richText = other.richText; normal.textColor = other.normal.textColor;
        }
        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
        public GUIStyle button { get; } = new GUIStyle();
        public GUIStyle box { get; } = new GUIStyle();
    }

    public sealed class GUIContent
    {
        public static GUIContent none => new GUIContent();
        public string text { get; set; } = "";
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
    }

    public sealed class GUILayoutOption
    {
        internal GUILayoutOption() { }
    }

    public static class GUI
    {
        private static readonly List<GuiElement> s_current = new List<GuiElement>();
        private static List<GuiElement> s_last = new List<GuiElement>();
        private static string s_pendingClick;

        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; } = new GUISkin();

        /// What OnGUI drew on the last complete frame.
        public static IReadOnlyList<GuiElement> LastFrame => s_last;

        /// The host clicks the button whose text contains <paramref name="text"/> on the next OnGUI.
        public static void Click(string text) => s_pendingClick = text;

        internal static void BeginFrame()
        {
            s_current.Clear();
            enabled = true;
            color = Color.white;
        }

        internal static void EndFrame()
        {
            s_last = new List<GuiElement>(s_current);
            s_pendingClick = null;
        }


        internal static void Record(string kind, string text, Rect rect, Texture texture = null)
            => s_current.Add(new GuiElement { Kind = kind, Text = text, Rect = rect, Enabled = enabled, Color = color, Texture = texture != null ? texture.name : null });

        internal static bool Pressed(string text)
        {
            if (s_pendingClick == null || text == null || !enabled || !text.Contains(s_pendingClick)) return false;
            s_pendingClick = null;
            return true;
        }

        public static void Box(Rect position, GUIContent content) => Record("box", content?.text ?? "", position);
        public static void Box(Rect position, string text) => Record("box", text, position);
        public static void Label(Rect position, string text) => Record("label", text, position);
        /// <summary>
        /// The style argument is ignored, unlike Unity, which draws the label with it.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Record("label", text, position);
        public static bool Button(Rect position, string text) { Record("button", text, position); return Pressed(text); }
        public static void DrawTexture(Rect position, Texture image) => Record("texture", "", position, image);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => Record("texture", "", position, image);
    }

    public static class GUIUtility
    {
        /// <summary>
        /// Does nothing in this stub, unlike Unity, which rotates the GUI matrix, so recorded rects
        /// stay unrotated.
        /// </summary>
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint) { }
    }

    public static class GUILayout
    {
        private static readonly Stack<Rect> s_areas = new Stack<Rect>();

        public static void BeginArea(Rect screenRect) { s_areas.Push(screenRect); GUI.Record("area", "", screenRect); }
        public static void EndArea() { if (s_areas.Count > 0) s_areas.Pop(); }
        /// <summary>
        /// Unlike Unity, no layout happens here: options and spacing are ignored and each element
        /// is recorded with an empty rect, so its printed line shows no position.
        /// </summary>
        public static void Label(string text, params GUILayoutOption[] options) => GUI.Record("label", text, default);
        public static bool Button(string text, params GUILayoutOption[] options) { GUI.Record("button", text, default); return GUI.Pressed(text); }
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
    }
}
