using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using NetworkSync.Core;
using UnityEngine;

namespace NetworkSync.Diag
{
    /// <summary>
    /// Draws Overlay.Text in a shaded box at the top right of the screen.
    /// </summary>
    internal sealed class OverlayView : MonoBehaviour
    {
        const int FontSize = 14;
        Action draw;
        GUIStyle style;
        Texture2D bg;
        Font font;
        bool fontTried;
        Vector2 size;

        void Awake()
        {
            // Only fixed-rect GUI calls are used, so Unity's layout pass is skipped.
            useGUILayout = false;
            // The delegate is created once so each OnGUI call passes the same instance instead of
            // allocating one.
            draw = Draw;
        }

        void OnGUI()
        {
            // Drawing happens only on Repaint and only while the panel is visible; input and
            // layout events do nothing here.
            if (Event.current == null || Event.current.type != EventType.Repaint || !Overlay.Visible)
                return;
            Safe.Run("overlay.draw", draw);
        }

        void EnsureResources()
        {
            // Unity's bool test also catches a texture that has been destroyed.
            if (!bg)
            {
                bg = new Texture2D(1, 1, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
                bg.SetPixel(0, 0, new Color(0.04f, 0.05f, 0.07f, 0.82f));
                bg.Apply();
            }
            // A monospaced font loaded from the OS; the default label font if none is found.
            if (!fontTried || (font != null && !font))
            {
                // A font Unity has destroyed still has a managed reference but tests false, so it
                // is loaded again. A load that failed leaves font null and is not retried.
                fontTried = true;
                font = null;
                try
                {
                    font = Font.CreateDynamicFontFromOSFont(new[] { "Consolas", "Lucida Console", "Courier New" }, FontSize);
                    if (font) font.hideFlags = HideFlags.HideAndDontSave;
                }
                catch (Exception) { font = null; }
                // Clearing the style makes it rebuild with the font just loaded.
                style = null;
            }
            if (style == null)
            {
                style = new GUIStyle(GUI.skin.label)
                {
                    font = font ? font : null,
                    fontSize = FontSize,
                    richText = true,
                    wordWrap = false,
                    clipping = TextClipping.Overflow,
                    alignment = TextAnchor.UpperLeft,
                    padding = new RectOffset(0, 0, 0, 0),
                    margin = new RectOffset(0, 0, 0, 0)
                };
                style.normal.textColor = new Color(0.92f, 0.92f, 0.92f, 1f);
                // A new style can measure text differently, so the next Draw measures again.
                sizedVersion = -1;
                float lh = style.lineHeight;
                // Only a line height above 4 is passed on to Overlay.LineHeight; smaller values
                // are ignored.
                if (lh > 4f) Overlay.LineHeight = lh;
            }
        }

        void Draw()
        {
            EnsureResources();
            // CalcSize runs only when the text version changes, not on every repaint.
            if (sizedVersion != Overlay.TextVersion)
            {
                content.text = Overlay.Text;
                size = style.CalcSize(content);
                sizedVersion = Overlay.TextVersion;
            }
            // Scales the panel against a 1080 pixel screen height, kept between 0.8 and 2.5. A
            // 2160 pixel screen gives 2.0, and a 720 pixel one gives 0.67, which is raised to 0.8.
            float scale = Mathf.Clamp(Screen.height / 1080f, 0.8f, 2.5f);
            var oldMatrix = GUI.matrix;
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1f));
            try
            {
                // Width is in scaled units because the GUI matrix multiplies every rect by scale.
                float width = Screen.width / scale;
                // The box hugs the top right corner with 8 units of padding per side and a 10 unit
                // margin. At width 1920 with text 300 wide, x = 1920 - 300 - 26 = 1594 and the box
                // ends at 1910. Max keeps it on screen when the text is wider than the screen.
                var box = new Rect(Mathf.Max(0f, width - size.x - 16f - 10f), 10f, size.x + 16f, size.y + 16f);
                GUI.DrawTexture(box, bg);
                GUI.Label(new Rect(box.x + 8f, box.y + 8f, size.x + 4f, size.y + 4f), content, style);
            }
            finally
            {
                // The matrix is restored even when drawing throws, so GUI drawn later in the frame
                // isn't scaled.
                GUI.matrix = oldMatrix;
            }
        }

        readonly GUIContent content = new GUIContent();
        int sizedVersion = -1;
    }

    internal static class OverlayCfg
    {
        public static ConfigEntry<bool> NavigationKeys;

        public static void Bind(ConfigFile f)
        {
            // Bound in the same "4. Debug" section as the overlay key in Cfg, and on by default.
            NavigationKeys = f.Bind("4. Debug", "Overlay Navigation Keys", true,
                "While the info panel is open: Left/Right arrows switch pages (Players, Settings, Network, Coverage, Mods), "
                + "Up/Down and PageUp/PageDown scroll, Home jumps to the top, Enter opens/closes the lists on the Coverage page, "
                + "Insert re-scans the coverage and writes it to the log. Turn it off if these keys do something else for you: "
                + "Shift + the overlay key still switches pages.");
        }
    }

    // Keeps the last few warnings and errors of this mod's own log source for the info panel.
    internal sealed class RecentErrors : ILogListener, IDisposable
    {
        const int Max = 8;
        static RecentErrors instance;
        static int total;
        static readonly object Gate = new object();
        static readonly LinkedList<string> Lines = new LinkedList<string>();

        /// <summary>
        /// Registers at most one listener; later calls do nothing.
        /// </summary>
        public static void Init()
        {
            if (instance != null) return;
            instance = new RecentErrors();
            BepInEx.Logging.Logger.Listeners.Add(instance);
        }

        public void LogEvent(object sender, LogEventArgs e)
        {
            try
            {
                // Only this mod's own log source counts; other plugins' warnings never reach the
                // panel.
                if (e == null || e.Source != Plugin.Log)
                    return;
                if ((e.Level & (LogLevel.Fatal | LogLevel.Error | LogLevel.Warning)) == 0)
                    return;
                string text = e.Data?.ToString() ?? "";
                int nl = text.IndexOf('\n');
                if (nl >= 0) text = text.Substring(0, nl);
                // Keeps only the first line, cut to 140 characters: 139 of the text plus a dot.
                if (text.Length > 140) text = text.Substring(0, 139) + ".";
                string line = DateTime.Now.ToString("HH:mm:ss")
                    + ((e.Level & (LogLevel.Fatal | LogLevel.Error)) != 0 ? " ERR  " : " warn ") + text;
                lock (Gate)
                {
                    // Total counts every entry, including those later dropped from Lines, so it
                    // can exceed Max.
                    total++;
                    Lines.AddLast(line);
                    while (Lines.Count > Max) Lines.RemoveFirst();
                }
            }
            catch (Exception) { }
        }

        public static int Total
        {
            get { lock (Gate) return total; }
        }

        public static void CopyTo(List<string> into)
        {
            into.Clear();
            // The lines are copied under the lock so the caller can read them without holding it.
            // The list is cleared first.
            lock (Gate) into.AddRange(Lines);
        }

        public void Dispose() { }
    }
}
