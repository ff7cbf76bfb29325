// Stand-in for Unity's immediate-mode GUI, Screen and Input. Nothing is drawn: each frame's OnGUI
// pass is recorded as the screen, a list of (kind, text, rect on screen) after GUI.matrix and scroll
// views. A click queued by the host makes GUI.Button return true (and GUI.Toggle flip) for the
// control under the point in that frame's pass. A mouse-wheel movement queued by the host moves the
// first scroll view whose rect holds its point. Input: keys the host presses for one frame.
// Leaves out: layout (GUILayout), text measuring, fonts, keyboard focus, drawing.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { UpperLeft, MiddleCenter }
    public enum ScaleMode { ScaleToFit }
    public enum EventType { MouseDown, Repaint, Used }
    /// <summary>
    /// Only three keys, numbered 0 to 2. Unity's KeyCode has many more keys with other numbers, so
    /// int casts don't carry over.
    /// </summary>
    public enum KeyCode { None, Tab, F }

    public sealed class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public sealed class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = Color.black;
    }

    public sealed class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyleState hover = new GUIStyleState();
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public bool richText;
        public RectOffset padding = new RectOffset();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            normal = new GUIStyleState { background = other.normal.background, textColor = other.normal.textColor };
            hover = new GUIStyleState { background = other.hover.background, textColor = other.hover.textColor };
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
        }
    }

    public sealed class GUISkin
    {
        /// <summary>
        /// Styles start blank here, with font size 0, no padding and black text. Unity's built-in
        /// skin has its own sizes and colours.
        /// </summary>
        public GUIStyle box = new GUIStyle();
        public GUIStyle label = new GUIStyle();
        public GUIStyle button = new GUIStyle();
    }

    public sealed class Event
    {
        public static Event current { get; internal set; } = new Event();
        public EventType type = EventType.Repaint;
        /// <summary>In the current GUI space: after GUI.matrix and the open scroll views.</summary>
        public Vector2 mousePosition => GUI.MouseInGui;
    }

    public static class Screen
    {
        /// <summary>
        /// Starts at 1920x1080 and changes only through Host.SetScreenSize. Unity reports the real
        /// window size.
        /// </summary>
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => Pressed.Contains(key);
        internal static void EndFrame() => Pressed.Clear();
    }

    /// <summary>One control drawn in an OnGUI pass, with its rect in screen pixels.</summary>
    public readonly struct GuiItem
    {
        public readonly string kind, text;
        public readonly Rect rect;
        public GuiItem(string kind, string text, Rect rect) { this.kind = kind; this.text = text; this.rect = rect; }
        public override string ToString() => $"{kind} '{text}' {rect}";
    }

    public static class GUI
    {
        internal static readonly List<GuiItem> Screen = new List<GuiItem>();
        internal static Vector2? PendingClick;
        internal static (Vector2 point, float pixels)? PendingScroll;

        private static Vector2 _clickScreen;
        private static (Vector2 point, float pixels)? _wheel;
        private static readonly Stack<(Vector2 offset, Rect clip)> Scrolls = new Stack<(Vector2, Rect)>();
        private static Vector2 _offset;
        private static Rect _clip;

        public static GUISkin skin { get; } = new GUISkin();
        public static Matrix4x4 matrix = Matrix4x4.identity;

        /// <summary>One OnGUI pass over the running behaviours; a queued click is its event.</summary>
        internal static void Pass(MonoBehaviour[] behaviours)
        {
            Screen.Clear();
            bool click = PendingClick.HasValue;
            // With no click the pointer sits at (-1, -1), off every control. Unity tracks the real
            // mouse.
            _clickScreen = PendingClick ?? new Vector2(-1f, -1f);
            PendingClick = null;
            _wheel = PendingScroll;
            PendingScroll = null;
            Event ev = new Event { type = click ? EventType.MouseDown : EventType.Repaint };
            foreach (MonoBehaviour mb in behaviours)
            {
                matrix = Matrix4x4.identity;
                Scrolls.Clear();
                _offset = Vector2.zero;
                _clip = new Rect(0, 0, UnityEngine.Screen.width, UnityEngine.Screen.height);
                Event.current = ev;
                Engine.Send(mb, "OnGUI");
            }
            matrix = Matrix4x4.identity;
        }

        /// <summary>
        /// Undoes only the diagonal scale and the translation of GUI.matrix, ignoring any rotation.
        /// Unity inverts the whole matrix.
        /// </summary>
        internal static Vector2 MouseInGui =>
            new Vector2((_clickScreen.x - matrix[0, 3]) / matrix[0, 0] - _offset.x, (_clickScreen.y - matrix[1, 3]) / matrix[1, 1] - _offset.y);

        private static Rect ToScreen(Rect r)
        {
            Vector3 a = matrix.MultiplyPoint3x4(new Vector3(r.x + _offset.x, r.y + _offset.y, 0f));
            Vector3 b = matrix.MultiplyPoint3x4(new Vector3(r.xMax + _offset.x, r.yMax + _offset.y, 0f));
            return new Rect(a.x, a.y, b.x - a.x, b.y - a.y);
        }

        private static bool Visible(Rect s) => s.x < _clip.xMax && s.xMax > _clip.x && s.y < _clip.yMax && s.yMax > _clip.y;

        /// <summary>Records the control; true when this pass's click falls on it (the click is then used).</summary>
        private static bool Record(string kind, string text, Rect position)
        {
            Rect s = ToScreen(position);
            if (!Visible(s)) return false;
            Screen.Add(new GuiItem(kind, text, s));
            if (kind != "Button" && kind != "Toggle") return false;
            // One queued click counts as the whole press, so a button fires on MouseDown. Unity's
            // button fires on the release that follows a press on it.
            if (Event.current.type != EventType.MouseDown || !s.Contains(_clickScreen) || !_clip.Contains(_clickScreen)) return false;
            Event.current.type = EventType.Used;
            return true;
        }

        public static void Box(Rect position, string text) => Record("Box", text, position);
        /// <summary>
        /// The style argument is ignored; Unity draws with it.
        /// </summary>
        public static void Box(Rect position, string text, GUIStyle style) => Record("Box", text, position);
        public static void Label(Rect position, string text) => Record("Label", text, position);
        public static void Label(Rect position, string text, GUIStyle style) => Record("Label", text, position);
        public static bool Button(Rect position, string text) => Record("Button", text, position);
        public static bool Button(Rect position, string text, GUIStyle style) => Record("Button", text, position);
        public static bool Toggle(Rect position, bool value, string text) => Record("Toggle", text, position) ? !value : value;
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => Record("Texture", image?.name ?? "", position);

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            Scrolls.Push((_offset, _clip));
            Rect s = ToScreen(position);
            if (_wheel.HasValue && s.Contains(_wheel.Value.point))
            {
                scrollPosition.y = Mathf.Clamp(scrollPosition.y + _wheel.Value.pixels, 0f, Mathf.Max(0f, viewRect.height - position.height));
                _wheel = null;
            }
            _clip = new Rect(Mathf.Max(s.x, _clip.x), Mathf.Max(s.y, _clip.y), 0f, 0f)
            {
                width = Mathf.Min(s.xMax, _clip.xMax) - Mathf.Max(s.x, _clip.x),
                height = Mathf.Min(s.yMax, _clip.yMax) - Mathf.Max(s.y, _clip.y)
            };
            _offset += new Vector2(position.x, position.y) - scrollPosition;
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            (_offset, _clip) = Scrolls.Pop();
        }
    }
}
