// Stand-in for Unity's immediate-mode GUI (Event, GUI, GUIStyle and friends): only the members the
// plug-in and the host call. Mouse positions are given in the current GUI space (through the inverse
// of GUI.matrix and into scroll views); each Label of a Repaint is recorded in screen pixels.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown, MouseUp, MouseDrag, KeyDown, KeyUp, Repaint, Used }

    public class Event
    {
        private static Event current_;

        public EventType type;
        public int button;
        public KeyCode keyCode;
        public char character;
        // Where the pointer is on the screen, in pixels from the top left.
        public Vector2 screenPosition;

        // Setting a Repaint starts a new list of drawn labels.
        public static Event current
        {
            get => current_;
            set
            {
                current_ = value;
                if (value != null && value.type == EventType.Repaint) GUI.BeginRepaint();
            }
        }

        public Vector2 mousePosition => GUI.ScreenToGUI(screenPosition);

        public void Use() { type = EventType.Used; }
    }

    public static class GUI
    {
        public struct DrawnLabel
        {
            public string text;
            public Rect screenRect;
        }

        private struct Clip
        {
            public Rect view;
            public Vector2 scroll;
            public Rect screen;
        }

        private static readonly List<Clip> clips = new List<Clip>();
        private static List<DrawnLabel> drawing = new List<DrawnLabel>();
        private static string nextControlName;
        private static string focused = "";

        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static Color color = Color.white;
        public static GUISkin skin = new GUISkin();

        // The labels of the last Repaint, in the order they were drawn.
        public static List<DrawnLabel> lastRepaint = new List<DrawnLabel>();
        // The last texture drawn in this Repaint and where, in screen pixels.
        public static Texture lastTexture;
        public static Rect lastTextureRect;

        internal static void BeginRepaint()
        {
            drawing = new List<DrawnLabel>();
            lastRepaint = drawing;
            lastTexture = null;
        }

        internal static Vector2 ScreenToGUI(Vector2 screen)
        {
            var p = matrix.inverse.MultiplyPoint(new Vector3(screen.x, screen.y, 0f));
            var result = new Vector2(p.x, p.y);
            foreach (var clip in clips)
                result = new Vector2(result.x - clip.view.x + clip.scroll.x, result.y - clip.view.y + clip.scroll.y);
            return result;
        }

        private static Rect GUIToScreen(Rect r)
        {
            for (var i = clips.Count - 1; i >= 0; i--)
                r = new Rect(r.x + clips[i].view.x - clips[i].scroll.x, r.y + clips[i].view.y - clips[i].scroll.y, r.width, r.height);
            var min = matrix.MultiplyPoint(new Vector3(r.x, r.y, 0f));
            var max = matrix.MultiplyPoint(new Vector3(r.xMax, r.yMax, 0f));
            return new Rect(min.x, min.y, max.x - min.x, max.y - min.y);
        }

        private static bool Visible(Rect screen)
        {
            return clips.Count == 0 || screen.Overlaps(clips[clips.Count - 1].screen);
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            // Unity draws the text in the given style. This stub ignores the style and only
            // records the text with its screen rectangle.
            if (Event.current.type != EventType.Repaint) return;
            var screen = GUIToScreen(position);
            if (Visible(screen)) drawing.Add(new DrawnLabel { text = text, screenRect = screen });
        }

        public static void DrawTexture(Rect position, Texture image)
        {
            // Nothing is drawn here and only the latest texture is kept, while Unity draws every
            // call.
            lastTexture = image;
            lastTextureRect = GUIToScreen(position);
        }

        /// <summary>
        /// texCoords and alphaBlend are ignored, while Unity draws only the part of the texture
        /// that texCoords selects.
        /// </summary>
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend = true) => DrawTexture(position, image);

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical)
        {
            // The scroll offset stays within the content that does not fit the view.
            scrollPosition = new Vector2(
                Mathf.Clamp(scrollPosition.x, 0f, Mathf.Max(0f, viewRect.width - position.width)),
                Mathf.Clamp(scrollPosition.y, 0f, Mathf.Max(0f, viewRect.height - position.height)));
            // The two always-show flags are ignored, and no scroll bars are drawn or handled,
            // unlike Unity.
            clips.Add(new Clip { view = position, scroll = scrollPosition, screen = GUIToScreen(position) });
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            clips.RemoveAt(clips.Count - 1);
        }

        public static void SetNextControlName(string name) { nextControlName = name; }

        public static string GetNameOfFocusedControl() => focused;

        public static void FocusControl(string name) { focused = name ?? ""; }

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            var name = nextControlName ?? "";
            nextControlName = null;
            var ev = Event.current;
            // Unity focuses fields by control ID, even unnamed ones, and edits at a caret. Here
            // keys reach only a named, focused field, and text changes only at its end.
            if (ev.type == EventType.MouseDown && ev.button == 0 && position.Contains(ev.mousePosition))
            {
                focused = name;
                ev.Use();
            }
            else if (ev.type == EventType.KeyDown && focused == name && name.Length > 0)
            {
                if (ev.keyCode == KeyCode.Backspace)
                {
                    if (text.Length > 0) text = text.Substring(0, text.Length - 1);
                    ev.Use();
                }
                else if (ev.character != '\0' && !char.IsControl(ev.character))
                {
                    if (text.Length < maxLength) text += ev.character;
                    ev.Use();
                }
            }
            else if (ev.type == EventType.Repaint)
            {
                Label(position, text, style);
            }

            return text;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
        public GUIStyle textField = new GUIStyle();
    }

    public class GUIStyleState
    {
        public Color textColor;
        public Texture2D background;
    }

    public enum FontStyle { Normal, Bold, Italic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight }
    public enum TextClipping { Overflow, Clip }

    public class GUIStyle
    {
        /// <summary>
        /// Unity's default is 0, meaning the font's own size.
        /// </summary>
        public int fontSize = 14;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public bool richText;
        public TextClipping clipping;
        public Font font;
        public RectOffset padding = new RectOffset(0, 0, 0, 0);
        public RectOffset margin = new RectOffset(0, 0, 0, 0);
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyleState hover = new GUIStyleState();
        public GUIStyleState focused = new GUIStyleState();
        public GUIStyleState active = new GUIStyleState();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            // Unlike Unity, which copies the whole style, padding, margin and the four states are
            // not copied.
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            clipping = other.clipping;
            font = other.font;
        }

        // An estimate: characters half the font size wide, lines 1.2 times the font size high.
        public float CalcHeight(GUIContent content, float width)
        {
            var text = content.text ?? "";
            var lines = 0;
            var perLine = Math.Max(1, (int)((width - padding.left - padding.right) / (fontSize * 0.5f)));
            foreach (var line in text.Split('\n'))
                lines += wordWrap ? Math.Max(1, (line.Length + perLine - 1) / perLine) : 1;
            return lines * fontSize * 1.2f + padding.top + padding.bottom;
        }
    }

    public class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }
}
