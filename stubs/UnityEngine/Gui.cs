// Stands in for the engine's immediate-mode GUI and keyboard input: GUI, GUIStyle, GUIContent, RectOffset, Input, KeyCode.
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt
    }

    /// <summary>Keys come from StandInLoop.Press: down and held during the next frame.</summary>
    public static class Input
    {
        public static bool GetKeyDown(KeyCode k) => StandInLoop.down.Contains(k);
        public static bool GetKey(KeyCode k) => StandInLoop.held.Contains(k);
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public class GUIContent
    {
        public string text;
        public GUIContent(string text) => this.text = text;
    }

    public class GUIStyleState
    {
        public Color textColor;
        public Texture2D background;
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState();
        /// <summary>
        /// A new style starts at 13 here, while a new Unity GUIStyle has fontSize 0, meaning the
        /// font's default size; CalcSize below also reads 0 as 13.
        /// </summary>
        public int fontSize = 13;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool richText, wordWrap;
        public RectOffset padding = new RectOffset();
        public GUIStyle() { }
        public GUIStyle(GUIStyle o)
        {
            normal = new GUIStyleState { textColor = o.normal.textColor, background = o.normal.background };
            fontSize = o.fontSize; fontStyle = o.fontStyle; alignment = o.alignment; richText = o.richText; wordWrap = o.wordWrap;
            padding = new RectOffset(o.padding.left, o.padding.right, o.padding.top, o.padding.bottom);
        }
        /// <summary>Size of the text as a plain monospaced estimate: 0.6 em per character, 1.2 em per line, plus padding.</summary>
        public Vector2 CalcSize(GUIContent c)
        {
            // Unity measures text with the font's glyphs, whereas this only estimates it: 13-point
            // "abc" with no padding comes out 3 * 13 * 0.6 = 23.4 wide by 1 * 13 * 1.2 = 15.6
            // high.
            var t = richText ? Regex.Replace(c.text ?? "", "<[^>]+>", "") : c.text ?? "";
            var lines = t.Split('\n');
            int size = fontSize > 0 ? fontSize : 13;
            return new Vector2(lines.Max(l => l.Length) * size * .6f + padding.horizontal, lines.Length * size * 1.2f + padding.vertical);
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle(), box = new GUIStyle(), button = new GUIStyle();
    }

    /// <summary>Draws nothing; labels and boxes record their text in StandInLoop.Drawn.</summary>
    public static class GUI
    {
        public static GUISkin skin { get; set; } = new GUISkin();
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static void Label(Rect r, string text) => StandInLoop.Drawn.Add(text);
        public static void Label(Rect r, string text, GUIStyle s) => StandInLoop.Drawn.Add(text);
        public static void Box(Rect r, string text) => StandInLoop.Drawn.Add(text);
        public static void Box(Rect r, string text, GUIStyle s) => StandInLoop.Drawn.Add(text);
        public static void DrawTexture(Rect r, Texture t) { }
    }
}
