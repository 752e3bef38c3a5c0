// Stand-in for the Unity engine's immediate-mode GUI: OnGUI draws into a text screen, a line per
// label and per horizontal group, buttons shown as [label]; a button returns true on the frame
// that the host clicks its label. Not Unity: a plain replacement with the members the scripts call.
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public sealed class GUIStyle { }

    public sealed class GUISkin
    {
        public GUIStyle box { get; } = new();
    }

    public sealed class GUILayoutOption
    {
        internal GUILayoutOption() { }
    }

    public static class GUI
    {
        private static readonly StringBuilder Drawing = new();
        private static readonly List<string> Row = new();
        private static int _rowDepth;
        private static string _pendingClick, _click;

        public static GUISkin skin { get; } = new();

        /// <summary>The text that OnGUI drew in the last frame.</summary>
        public static string Screen { get; private set; } = "";

        /// <summary>Clicks the button with this label in the next frame.</summary>
        public static void Click(string label) => _pendingClick = label;

        internal static void BeginFrame()
        {
            Drawing.Clear();
            _click = _pendingClick;
            _pendingClick = null;
        }

        internal static void EndFrame()
        {
            Screen = Drawing.ToString();
            _click = null;
        }

        internal static void Draw(string text)
        {
            if (_rowDepth > 0) Row.Add(text);
            else Drawing.AppendLine(text);
        }

        internal static bool Clicked(string label) => _click == label;

        internal static void BeginRow() => _rowDepth++;

        internal static void EndRow()
        {
            if (--_rowDepth > 0) return;
            Drawing.AppendLine(string.Join("  ", Row));
            Row.Clear();
        }
    }

    public static class GUILayout
    {
        public static void BeginArea(Rect screenRect, GUIStyle style) { }
        public static void EndArea() { }
        public static void BeginHorizontal() => GUI.BeginRow();
        public static void EndHorizontal() => GUI.EndRow();
        public static void Label(string text) => GUI.Draw(text);

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            GUI.Draw("[" + text + "]");
            return GUI.Clicked(text);
        }

        public static GUILayoutOption Width(float width) => new();
    }
}
