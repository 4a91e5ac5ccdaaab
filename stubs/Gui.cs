// Stand-in for the engine's immediate-mode GUI (UnityEngine.GUI and its styles): a plain renderer
// that records each control with its text and screen rectangle on Repaint, clicks buttons on a
// MouseUp inside them, scrolls scroll views on ScrollWheel and moves windows on a MouseDrag.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown, MouseUp, MouseDrag, ScrollWheel, Repaint, Used }

    public class Event
    {
        public static Event current;
        public EventType type;
        /// <summary>Screen position, top-left origin.</summary>
        public Vector2 mousePosition;
        public Vector2 delta;

        public void Use() => type = EventType.Used;
    }

    public class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text; }
        public static GUIContent none { get; } = new GUIContent("");
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left; this.right = right; this.top = top; this.bottom = bottom;
        }
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
        internal GUIStyleState Copy() => (GUIStyleState)MemberwiseClone();
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), onNormal = new GUIStyleState(),
            hover = new GUIStyleState(), active = new GUIStyleState();
        public RectOffset padding = new RectOffset(), border = new RectOffset();
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            normal = other.normal.Copy();
            onNormal = other.onNormal.Copy();
            hover = other.hover.Copy();
            active = other.active.Copy();
            // Padding and border are shared with the source style here, so changing one changes
            // both; Unity's copy constructor gives the new style its own.
            padding = other.padding;
            border = other.border;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
        }

        /// <summary>Lines of text at about half the font size a character, wrapped to the width.</summary>
        public float CalcHeight(GUIContent content, float width)
        {
            // Height is estimated from the character count here, with 13 for an unset font size,
            // unlike Unity, which measures the text with the style's font.
            float size = fontSize > 0 ? fontSize : 13f;
            int perLine = Math.Max(1, (int)(width / (size * 0.55f)));
            int lines = wordWrap ? Math.Max(1, (content.text.Length + perLine - 1) / perLine) : 1;
            return lines * (size + 4f) + padding.top + padding.bottom;
        }
    }

    public class GUISkin
    {
        public GUIStyle window = new GUIStyle(), button = new GUIStyle(), label = new GUIStyle();
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        /// <summary>A control as drawn: kind (label, button, icon, scroll, window), text, screen rectangle.</summary>
        public sealed class Drawn
        {
            public string Kind, Text;
            public Rect Rect;
            public bool Enabled;
            public override string ToString() => $"{Kind} \"{Text}\" {Rect}{(Enabled ? "" : " disabled")}";
        }

        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static Color color = Color.white;
        public static int depth;
        public static bool enabled = true;
        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>Origin of the current window or scroll content and its clip, before the matrix.</summary>
        static Vector2 _origin;
        static Rect _clip;
        static readonly Stack<(Vector2, Rect)> Areas = new Stack<(Vector2, Rect)>();
        static Rect _window;
        static int _windowId, _dragging = -1;

        internal static void BeginFrame()
        {
            Areas.Clear();
            _origin = Vector2.zero;
            _clip = new Rect(-1e6f, -1e6f, 2e6f, 2e6f);
        }

        static Rect Logical(Rect r) => Intersect(new Rect(_origin.x + r.x, _origin.y + r.y, r.width, r.height), _clip);

        static Rect Intersect(Rect a, Rect b)
        {
            float x = Mathf.Max(a.x, b.x), y = Mathf.Max(a.y, b.y);
            return new Rect(x, y, Mathf.Min(a.xMax, b.xMax) - x, Mathf.Min(a.yMax, b.yMax) - y);
        }

        static Rect ToScreen(Rect r)
        {
            Rect l = Logical(r);
            // Only the matrix's x and y scale and translation are applied here, unlike Unity,
            // which transforms controls by the full GUI.matrix.
            return new Rect(l.x * matrix.m00 + matrix.m03, l.y * matrix.m11 + matrix.m13, l.width * matrix.m00, l.height * matrix.m11);
        }

        static bool MouseIn(Rect r) => ToScreen(r).Contains(Event.current.mousePosition);

        static void Record(string kind, string text, Rect r)
        {
            Rect screen = ToScreen(r);
            if (Event.current.type == EventType.Repaint && screen.width > 0f && screen.height > 0f)
                Engine.Drawn.Add(new Drawn { Kind = kind, Text = text, Rect = screen, Enabled = enabled });
        }

        public static void Label(Rect position, string text, GUIStyle style) => Record("label", text, position);

        public static bool Button(Rect position, string text, GUIStyle style) =>
            Button(position, new GUIContent(text), style);

        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            Record("button", content.text, position);
            // Any MouseUp inside the button clicks it in this stub, without the MouseDown on the
            // same control that Unity requires first.
            if (!enabled || Event.current.type != EventType.MouseUp || !MouseIn(position))
                return false;
            Event.current.Use();
            return true;
        }

        /// <summary>
        /// Draws and records nothing here, unlike Unity, which draws the texture.
        /// </summary>
        public static void DrawTexture(Rect position, Texture2D image) { }

        public static void DrawTextureWithTexCoords(Rect position, Texture2D image, Rect texCoords) =>
            Record("icon", "", position);

        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content, GUIStyle style)
        {
            Record("window", content.text, clientRect);
            _window = clientRect;
            _windowId = id;
            Areas.Push((_origin, _clip));
            _origin = new Vector2(clientRect.x, clientRect.y);
            _clip = Logical(new Rect(0f, 0f, clientRect.width, clientRect.height));
            try
            {
                // The window function runs at once inside this call here, whereas Unity runs
                // window functions after the frame's other GUI code.
                func(id);
            }
            finally
            {
                (_origin, _clip) = Areas.Pop();
            }
            return _window;
        }

        public static void DragWindow(Rect position)
        {
            Event e = Event.current;
            if (e.type == EventType.MouseDown && MouseIn(position))
            {
                _dragging = _windowId;
                e.Use();
            }
            else if (e.type == EventType.MouseDrag && _dragging == _windowId)
            {
                _window.x += e.delta.x / matrix.m00;
                _window.y += e.delta.y / matrix.m11;
                e.Use();
            }
            else if (e.type == EventType.MouseUp)
            {
                _dragging = -1;
            }
        }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            Record("scroll", "", position);
            Event e = Event.current;
            if (e.type == EventType.ScrollWheel && MouseIn(position))
            {
                scrollPosition.y = Mathf.Clamp(scrollPosition.y + e.delta.y, 0f, Mathf.Max(0f, viewRect.height - position.height));
                e.Use();
            }
            Rect view = Logical(position);
            Areas.Push((_origin, _clip));
            _origin = new Vector2(_origin.x + position.x - scrollPosition.x, _origin.y + position.y - scrollPosition.y);
            _clip = view;
            return scrollPosition;
        }

        public static void EndScrollView() => (_origin, _clip) = Areas.Pop();
    }
}
