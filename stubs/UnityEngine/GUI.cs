// Stand-in for Unity's immediate-mode GUI (GUI, GUIStyle, GUIContent, GUISkin, Event, Texture2D, Font): a renderer that only records the labels drawn.
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8 }

    public enum TextAnchor { UpperLeft = 0, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum TextClipping { Overflow = 0, Clip = 1 }

    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public class Event
    {
        // Set by Engine.RunFrame for its OnGUI pass; null outside it.
        public static Event current { get; set; }

        public EventType type { get; set; }
    }

    public static class GUI
    {
        /// <summary>Text of every label drawn in this frame's OnGUI pass (stand-in only: what the host's part can print).</summary>
        public static readonly List<string> Drawn = new List<string>();

        public static GUISkin skin { get; set; } = new GUISkin();

        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static void Label(Rect position, string text) => Drawn.Add(text);

        public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add(text);

        public static void Label(Rect position, GUIContent content) => Drawn.Add(content?.text);

        public static void Label(Rect position, GUIContent content, GUIStyle style) => Drawn.Add(content?.text);

        // Nothing is drawn on screen here.
        public static void DrawTexture(Rect position, Texture image) { }
    }

    public class GUISkin
    {
        public GUIStyle label { get; set; } = new GUIStyle { fontSize = 13 };
    }

    public class GUIContent
    {
        public GUIContent() { }

        public GUIContent(string text) => this.text = text;

        public string text { get; set; } = "";
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; }

        public Texture2D background { get; set; }
    }

    public class GUIStyle
    {
        // Text is measured as if every character were CharWidth pixels wide.
        private const float CharWidth = 8f;
        private static readonly Regex RichTag = new Regex(@"</?(b|i|color|size|material|quad)(=[^>]*)?>");

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            font = other.font;
            fontSize = other.fontSize;
            richText = other.richText;
            wordWrap = other.wordWrap;
            clipping = other.clipping;
            alignment = other.alignment;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
        }

        public Font font { get; set; }

        public int fontSize { get; set; }

        public bool richText { get; set; }

        public bool wordWrap { get; set; }

        public TextClipping clipping { get; set; }

        public TextAnchor alignment { get; set; }

        public RectOffset padding { get; set; } = new RectOffset();

        public RectOffset margin { get; set; } = new RectOffset();

        public GUIStyleState normal { get; set; } = new GUIStyleState();

        // A font size of 0 means the default, 13.
        public float lineHeight => (fontSize > 0 ? fontSize : 13) + 2f;

        public Vector2 CalcSize(GUIContent content)
        {
            string text = content?.text ?? "";
            if (richText) text = RichTag.Replace(text, "");
            string[] lines = text.Split('\n');
            int longest = 0;
            foreach (string line in lines) if (line.Length > longest) longest = line.Length;
            return new Vector2(longest * CharWidth + padding.horizontal, lines.Length * lineHeight + padding.vertical);
        }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }

        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        private readonly Color[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// mipChain is ignored, so only one level of pixels is ever stored.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            pixels = new Color[width * height];
        }

        public TextureFormat format { get; }

        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;

        /// <summary>
        /// Unity clamps or repeats out-of-range coordinates by the texture's wrap mode. Here they
        /// index the flat array directly, so an x past the width reads the next row, and a point
        /// outside the array throws.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[y * width + x];

        // Nothing to upload: there is no GPU here.
        public void Apply() { }
    }

    public class Font : Object
    {
        public Font() { }

        public Font(string name) => this.name = name;

        public int fontSize { get; private set; }

        // No OS fonts are read: the font is named after the first name asked for.
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
            => new Font(fontnames != null && fontnames.Length > 0 ? fontnames[0] : "") { fontSize = size };

        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => CreateDynamicFontFromOSFont(new[] { fontname }, size);
    }
}
