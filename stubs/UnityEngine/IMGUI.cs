// Stand-in for the engine's immediate-mode GUI (UnityEngine: GUI, GUILayout, GUIStyle, GUIContent, GUISkin, GUIUtility, Event): controls answer events, nothing is drawn. Only what the plug-in uses.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseDrag = 3,
        KeyDown = 4,
        ScrollWheel = 6,
        Repaint = 7,
        Layout = 8,
        Used = 12
    }

    public enum FocusType
    {
        Keyboard = 1,
        Passive = 2
    }

    public enum ScaleMode
    {
        ScaleToFit = 2
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        MiddleCenter = 4,
        MiddleRight = 5
    }

    public enum TextClipping
    {
        Clip = 1
    }

    public enum FontStyle
    {
        Normal = 0,
        Bold = 1
    }

    public enum HorizontalWrapMode
    {
        Wrap = 0,
        Overflow = 1
    }

    public enum VerticalWrapMode
    {
        Truncate = 0,
        Overflow = 1
    }

    // One GUI event. The start makes these (type, mousePosition in GUI pixels with the origin top-left, button, delta, keyCode, character)
    // and hands them to EngineLoop.QueueGuiEvent.
    public sealed class Event
    {
        public static Event current { get; set; }

        public EventType type { get; set; }
        public Vector2 mousePosition { get; set; }
        public int button { get; set; }
        public Vector2 delta { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }

        /// <summary>
        /// Use on a Repaint or Layout event returns silently and leaves the type unchanged; Unity
        /// also leaves such events unused but issues a warning.
        /// </summary>
        public void Use()
        {
            if (type == EventType.Repaint || type == EventType.Layout) return;
            type = EventType.Used;
        }
    }

    public class GUIContent
    {
        public static GUIContent none = new GUIContent();

        /// <summary>
        /// The text is an internal field, and no constructor takes it; Unity's GUIContent has a
        /// public text property and constructors that set it.
        /// </summary>
        internal string text = "";
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.white;
    }

    public class GUIStyle
    {
        /// <summary>
        /// The parameterless constructor is internal, so plug-in code cannot write new GUIStyle()
        /// here; in Unity it is public.
        /// </summary>
        internal GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            alignment = other.alignment;
            border = other.border;
            clipping = other.clipping;
            fixedWidth = other.fixedWidth;
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            wordWrap = other.wordWrap;
            normal = new GUIStyleState { background = other.normal.background, textColor = other.normal.textColor };
            hover = new GUIStyleState { background = other.hover.background, textColor = other.hover.textColor };
        }

        public TextAnchor alignment { get; set; }
        public RectOffset border { get; set; } = new RectOffset(0, 0, 0, 0);
        public TextClipping clipping { get; set; }
        public float fixedWidth { get; set; }
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public bool wordWrap { get; set; }
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle box { get; } = new GUIStyle { alignment = TextAnchor.UpperLeft, wordWrap = true };
        public GUIStyle button { get; } = new GUIStyle { alignment = TextAnchor.MiddleCenter };
        public GUIStyle horizontalScrollbar { get; } = new GUIStyle();
        public GUIStyle label { get; } = new GUIStyle { alignment = TextAnchor.UpperLeft, wordWrap = true };
        public GUIStyle verticalScrollbar { get; } = new GUIStyle();
        public GUIStyle verticalScrollbarThumb { get; } = new GUIStyle();
    }

    public class GUIUtility
    {
        internal static int s_nextControlId;
        internal static int s_controlIdBase;
        internal static int s_keyboardControl;

        public static int hotControl { get; set; }

        /// <summary>
        /// The focus argument is ignored; Unity uses it to decide whether the control can take
        /// keyboard focus.
        /// </summary>
        public static int GetControlID(FocusType focus)
        {
            int id = s_controlIdBase + (++s_nextControlId);
            GUI.NameControl(id);
            return id;
        }
    }

    public class GUI
    {
        static GUISkin s_skin;
        static MonoBehaviour s_script;
        static string s_nextControlName;
        static readonly Dictionary<int, string> s_controlNames = new Dictionary<int, string>();
        static readonly Stack<Vector2> s_scrollOffsets = new Stack<Vector2>();
        static readonly Dictionary<MonoBehaviour, int> s_scriptIndex = new Dictionary<MonoBehaviour, int>(ReferenceEqualityComparer.Instance);

        // What the last repaint drew, for the start to point at: each label's text and each texture's name, with its
        // rectangle on the screen (GUI pixels, origin top-left).
        public static readonly List<KeyValuePair<string, Rect>> drawn = new List<KeyValuePair<string, Rect>>();

        public static Color color { get; set; } = Color.white;

        public static int depth
        {
            get { return s_script != null ? s_script.m_guiDepth : 0; }
            set
            {
                if (s_script != null) s_script.m_guiDepth = value;
            }
        }

        public static GUISkin skin
        {
            get
            {
                // The skin is a fresh GUISkin whose styles set only a few alignments and wrap
                // flags; Unity's default skin is the built-in one, with its backgrounds and fonts.
                if (!s_skin) s_skin = new GUISkin();
                return s_skin;
            }
        }

        // ---- per OnGUI call (EngineLoop) ----

        internal static void BeginScript(MonoBehaviour script, int order)
        {
            s_script = script;
            int index;
            if (!s_scriptIndex.TryGetValue(script, out index))
            {
                index = s_scriptIndex.Count + 1;
                s_scriptIndex[script] = index;
            }
            GUIUtility.s_controlIdBase = index * 100000;
            GUIUtility.s_nextControlId = 0;
            s_nextControlName = null;
            color = Color.white;
            s_scrollOffsets.Clear();
            GUILayout.ResetState();
        }

        internal static void EndScript()
        {
            Event e = Event.current;
            while (s_scrollOffsets.Count > 0)
            {
                Vector2 offset = s_scrollOffsets.Pop();
                if (e != null) e.mousePosition = e.mousePosition + offset;
            }
            s_script = null;
        }

        internal static void ResetState()
        {
            s_script = null;
            s_nextControlName = null;
            s_controlNames.Clear();
            s_scrollOffsets.Clear();
            s_scriptIndex.Clear();
            GUIUtility.hotControl = 0;
            GUIUtility.s_keyboardControl = 0;
            color = Color.white;
        }

        static void Drew(string name, Rect position)
        {
            Event e = Event.current;
            if (e == null || e.type != EventType.Repaint || string.IsNullOrEmpty(name)) return;
            foreach (Vector2 offset in s_scrollOffsets) position.position = position.position + offset;
            drawn.Add(new KeyValuePair<string, Rect>(name, position));
        }

        internal static void NameControl(int id)
        {
            if (s_nextControlName == null) return;
            s_controlNames[id] = s_nextControlName;
            s_nextControlName = null;
        }

        // ---- controls ----

        public static void SetNextControlName(string name)
        {
            s_nextControlName = name;
        }

        public static string GetNameOfFocusedControl()
        {
            string name;
            return s_controlNames.TryGetValue(GUIUtility.s_keyboardControl, out name) ? name : "";
        }

        public static void Label(Rect position, string text)
        {
            Drew(text, position);
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            Drew(text, position);
        }

        public static void Box(Rect position, string text)
        {
            Drew(text, position);
        }

        /// <summary>
        /// This overload and the next have empty bodies, so nothing goes into drawn; Unity's
        /// GUI.Box draws the content.
        /// </summary>
        public static void Box(Rect position, GUIContent content)
        {
        }

        public static void Box(Rect position, GUIContent content, GUIStyle style)
        {
        }

        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            // The content and style are ignored, and nothing is recorded in drawn; Unity draws the
            // button with them.
            return DoButton(position, GUIUtility.GetControlID(FocusType.Passive));
        }

        // Pressed inside, released inside: true on the release.
        internal static bool DoButton(Rect position, int id)
        {
            Event e = Event.current;
            if (e == null) return false;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (position.Contains(e.mousePosition))
                    {
                        GUIUtility.hotControl = id;
                        e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) e.Use();
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        e.Use();
                        return position.Contains(e.mousePosition);
                    }
                    break;
            }
            return false;
        }

        // What the last repaint drew with textures, in GUI coordinates (top-left origin): the start reads it as the screen.
        public static readonly List<Rect> drawnTextures = new List<Rect>();

        public static void DrawTexture(Rect position, Texture image)
        {
            Drew(image != null ? image.name : null, position);
            if (Event.current != null && Event.current.type == EventType.Repaint && image != null) drawnTextures.Add(position);
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
            DrawTexture(position, image);
        }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend)
        {
            Drew(image != null ? image.name : null, position);
        }

        // Controls between Begin and End are placed in viewRect's space, moved by the scroll position.
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar)
        {
            Event e = Event.current;
            float maxX = Mathf.Max(0f, viewRect.width - position.width);
            float maxY = Mathf.Max(0f, viewRect.height - position.height);
            // Only the scroll wheel moves the view, by 20 pixels per unit of delta. No scrollbars
            // exist, so the always-show flags and scrollbar styles are ignored; Unity draws
            // scrollbars that can be dragged.
            if (e != null && e.type == EventType.ScrollWheel && position.Contains(e.mousePosition))
            {
                scrollPosition = new Vector2(scrollPosition.x + e.delta.x * 20f, scrollPosition.y + e.delta.y * 20f);
                e.Use();
            }
            scrollPosition = new Vector2(Mathf.Clamp(scrollPosition.x, 0f, maxX), Mathf.Clamp(scrollPosition.y, 0f, maxY));
            Vector2 offset = new Vector2(position.x - scrollPosition.x - viewRect.x, position.y - scrollPosition.y - viewRect.y);
            s_scrollOffsets.Push(offset);
            if (e != null) e.mousePosition = e.mousePosition - offset;
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            if (s_scrollOffsets.Count == 0) return;
            Vector2 offset = s_scrollOffsets.Pop();
            Event e = Event.current;
            if (e != null) e.mousePosition = e.mousePosition + offset;
        }

        // Keyboard text entry for a focused field.
        internal static string DoTextField(Rect position, int id, string text)
        {
            Event e = Event.current;
            if (text == null) text = "";
            if (e == null) return text;
            if (e.type == EventType.MouseDown)
            {
                if (position.Contains(e.mousePosition))
                {
                    GUIUtility.s_keyboardControl = id;
                    e.Use();
                }
                else if (GUIUtility.s_keyboardControl == id)
                {
                    GUIUtility.s_keyboardControl = 0;
                }
            }
            else if (e.type == EventType.KeyDown && GUIUtility.s_keyboardControl == id)
            {
                // Only two edits exist: Backspace removes the last character, and a typed
                // character is appended at the end. There is no caret, selection, arrow-key
                // movement or Delete, unlike Unity's text field.
                if (e.keyCode == KeyCode.Backspace)
                {
                    if (text.Length > 0) text = text.Substring(0, text.Length - 1);
                    e.Use();
                }
                else if (e.character != '\0' && !char.IsControl(e.character))
                {
                    text += e.character;
                    e.Use();
                }
            }
            return text;
        }

        internal static float DoHorizontalSlider(Rect position, int id, float value, float left, float right)
        {
            Event e = Event.current;
            if (e == null) return value;
            bool set = false;
            if (e.type == EventType.MouseDown && position.Contains(e.mousePosition))
            {
                GUIUtility.hotControl = id;
                set = true;
            }
            else if (e.type == EventType.MouseDrag && GUIUtility.hotControl == id)
            {
                set = true;
            }
            else if (e.type == EventType.MouseUp && GUIUtility.hotControl == id)
            {
                GUIUtility.hotControl = 0;
                e.Use();
            }
            if (set)
            {
                float t = position.width > 0f ? Mathf.Clamp01((e.mousePosition.x - position.x) / position.width) : 0f;
                value = left + (right - left) * t;
                e.Use();
            }
            return value;
        }
    }

    public sealed class GUILayoutOption
    {
        internal readonly float width;

        internal GUILayoutOption(float width)
        {
            this.width = width;
        }
    }

    // Automatic layout in one pass: controls are stacked from the top-left of the screen.
    public class GUILayout
    {
        /// <summary>
        /// Every control is one 20-pixel line high, whatever its text or font size; Unity measures
        /// each control with its style.
        /// </summary>
        const float LineHeight = 20f;
        const float Spacing = 4f;
        const float CharWidth = 8f;

        sealed class Group
        {
            public bool horizontal;
            public float x;
            public float y;
            public float width;
            public float usedWidth;
            public float usedHeight;
        }

        static readonly Stack<Group> s_groups = new Stack<Group>();

        // For the start's printout: the labels and buttons drawn in the last Repaint pass, with their rectangles.
        public static readonly List<KeyValuePair<string, Rect>> LaidOut = new List<KeyValuePair<string, Rect>>();

        static Rect Record(string text, Rect r)
        {
            if (Event.current != null && Event.current.type == EventType.Repaint) LaidOut.Add(new KeyValuePair<string, Rect>(text, r));
            return r;
        }

        internal static void ResetState()
        {
            s_groups.Clear();
        }

        static Group Current
        {
            get
            {
                if (s_groups.Count == 0) s_groups.Push(new Group { horizontal = false, width = Screen.width });
                return s_groups.Peek();
            }
        }

        static float WidthOf(GUILayoutOption[] options, float fallback)
        {
            if (options != null)
            {
                foreach (GUILayoutOption o in options)
                {
                    if (o != null) return o.width;
                }
            }
            return fallback;
        }

        static Rect Next(float width, float height)
        {
            Group g = Current;
            Rect r;
            if (g.horizontal)
            {
                float gap = g.usedWidth > 0f ? Spacing : 0f;
                r = new Rect(g.x + g.usedWidth + gap, g.y, width, height);
                g.usedWidth += gap + width;
                g.usedHeight = Mathf.Max(g.usedHeight, height);
            }
            else
            {
                float gap = g.usedHeight > 0f ? Spacing : 0f;
                r = new Rect(g.x, g.y + g.usedHeight + gap, width, height);
                g.usedHeight += gap + height;
                g.usedWidth = Mathf.Max(g.usedWidth, width);
            }
            return r;
        }

        static float TextWidth(string text)
        {
            // Width is a fixed 8 pixels per character plus 8, not measured with a font as in
            // Unity; for example, "Start" gives 5 × 8 + 8 = 48.
            return (text ?? "").Length * CharWidth + 8f;
        }

        public static GUILayoutOption Width(float width)
        {
            return new GUILayoutOption(width);
        }

        public static void BeginHorizontal()
        {
            BeginGroup(true, null);
        }

        public static void EndHorizontal()
        {
            EndGroup();
        }

        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options)
        {
            BeginGroup(false, options);
        }

        public static void EndVertical()
        {
            EndGroup();
        }

        static void BeginGroup(bool horizontal, GUILayoutOption[] options)
        {
            Group parent = Current;
            float width = WidthOf(options, parent.horizontal ? 0f : parent.width);
            Rect start = parent.horizontal
                ? new Rect(parent.x + parent.usedWidth + (parent.usedWidth > 0f ? Spacing : 0f), parent.y, width, 0f)
                : new Rect(parent.x, parent.y + parent.usedHeight + (parent.usedHeight > 0f ? Spacing : 0f), width, 0f);
            s_groups.Push(new Group { horizontal = horizontal, x = start.x, y = start.y, width = width });
        }

        static void EndGroup()
        {
            if (s_groups.Count <= 1) return;
            Group g = s_groups.Pop();
            Next(Mathf.Max(g.width, g.usedWidth), g.usedHeight);
        }

        public static void Space(float pixels)
        {
            Group g = Current;
            if (g.horizontal) g.usedWidth += pixels;
            else g.usedHeight += pixels;
        }

        public static void Label(string text)
        {
            Label(text, null);
        }

        public static void Label(string text, params GUILayoutOption[] options)
        {
            Rect r = Record(text, Next(WidthOf(options, TextWidth(text)), LineHeight));
            GUI.Label(r, text);
        }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            Rect r = Record("[" + text + "]", Next(WidthOf(options, TextWidth(text)), LineHeight));
            return GUI.DoButton(r, GUIUtility.GetControlID(FocusType.Passive));
        }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            Rect r = Next(WidthOf(options, 100f), LineHeight);
            return GUI.DoHorizontalSlider(r, GUIUtility.GetControlID(FocusType.Passive), value, leftValue, rightValue);
        }

        public static string TextField(string text, params GUILayoutOption[] options)
        {
            Rect r = Next(WidthOf(options, TextWidth(text)), LineHeight);
            return GUI.DoTextField(r, GUIUtility.GetControlID(FocusType.Keyboard), text);
        }
    }
}
