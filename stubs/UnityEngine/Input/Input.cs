// Stand-in for UnityEngine.Input (legacy input manager), Touch and TouchPhase, fed by the engine driver
// (Engine.Press / Engine.MouseClick / Engine.Tap): a key press is down on the next frame and up on the
// one after; held modifiers ("shift+tab") stay down for the pressed key's frame.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TouchPhase { Began = 0, Moved = 1, Stationary = 2, Ended = 3, Canceled = 4 }
    public enum TouchType { Direct = 0, Indirect = 1, Stylus = 2 }

    public partial struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 rawPosition { get; set; }
        public float deltaTime { get; set; }
        public int tapCount { get; set; }
        public TouchPhase phase { get; set; }
        public TouchType type { get; set; }
    }

    public static partial class Input
    {
        internal static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> s_up = new HashSet<KeyCode>();
        internal static readonly List<Touch> s_touches = new List<Touch>();
        internal static Vector3 s_mousePosition;
        internal static string s_inputString = "";

        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => s_up.Contains(key);
        public static bool GetKey(string name) => GetKey(KeyNames.Parse(name));
        public static bool GetKeyDown(string name) => GetKeyDown(KeyNames.Parse(name));
        public static bool GetKeyUp(string name) => GetKeyUp(KeyNames.Parse(name));
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool anyKey => s_held.Count > 0;
        public static Vector3 mousePosition => s_mousePosition;
        public static int touchCount => s_touches.Count;
        public static Touch[] touches => s_touches.ToArray();
        public static Touch GetTouch(int index)
        {
            if (index < 0 || index >= s_touches.Count) throw new ArgumentException("Index out of bounds.");
            return s_touches[index];
        }
        /// <summary>
        /// An axis name other than Horizontal or Vertical gives 0 in this stub, unlike Unity, which
        /// throws an ArgumentException for an axis that is not set up; the keys behind the two axes
        /// are fixed here rather than read from the Input Manager.
        /// </summary>
        public static float GetAxisRaw(string axisName) => axisName switch
        {
            "Horizontal" => (GetKey(KeyCode.RightArrow) || GetKey(KeyCode.D) ? 1f : 0f) - (GetKey(KeyCode.LeftArrow) || GetKey(KeyCode.A) ? 1f : 0f),
            "Vertical" => (GetKey(KeyCode.UpArrow) || GetKey(KeyCode.W) ? 1f : 0f) - (GetKey(KeyCode.DownArrow) || GetKey(KeyCode.S) ? 1f : 0f),
            _ => 0f,
        };
        private static bool ButtonKeys(string name, Func<KeyCode, bool> f) => name switch
        {
            "Submit" => f(KeyCode.Return) || f(KeyCode.KeypadEnter) || f(KeyCode.Space),
            "Cancel" => f(KeyCode.Escape),
            "Jump" => f(KeyCode.Space),
            "Fire1" => f(KeyCode.Mouse0) || f(KeyCode.LeftControl),
            _ => false,
        };
    }

    /// <summary>Key names as the legacy Input manager and the host's "key" command write them.</summary>
    internal static class KeyNames
    {
        /// <summary>
        /// Names such as "esc", "ctrl", "shift" and "cmd" resolve to keys here, while Unity's
        /// GetKey(string) knows only its own names (for example "escape", "left ctrl", "left
        /// shift", "left cmd") and throws an ArgumentException for these short forms.
        /// </summary>
        private static readonly Dictionary<string, KeyCode> s_aliases = new Dictionary<string, KeyCode>(StringComparer.OrdinalIgnoreCase)
        {
            ["enter"] = KeyCode.Return, ["return"] = KeyCode.Return, ["esc"] = KeyCode.Escape, ["escape"] = KeyCode.Escape,
            ["space"] = KeyCode.Space, ["tab"] = KeyCode.Tab, ["backspace"] = KeyCode.Backspace, ["delete"] = KeyCode.Delete,
            ["up"] = KeyCode.UpArrow, ["down"] = KeyCode.DownArrow, ["left"] = KeyCode.LeftArrow, ["right"] = KeyCode.RightArrow,
            ["shift"] = KeyCode.LeftShift, ["left shift"] = KeyCode.LeftShift, ["right shift"] = KeyCode.RightShift,
            ["ctrl"] = KeyCode.LeftControl, ["control"] = KeyCode.LeftControl, ["left ctrl"] = KeyCode.LeftControl, ["right ctrl"] = KeyCode.RightControl,
            ["alt"] = KeyCode.LeftAlt, ["left alt"] = KeyCode.LeftAlt, ["right alt"] = KeyCode.RightAlt,
            ["cmd"] = KeyCode.LeftCommand, ["numpadenter"] = KeyCode.KeypadEnter, ["[enter]"] = KeyCode.KeypadEnter,
            ["page up"] = KeyCode.PageUp, ["page down"] = KeyCode.PageDown,
        };

        internal static KeyCode Parse(string name)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Input Key named: is unknown");
            name = name.Trim();
            if (s_aliases.TryGetValue(name, out var k)) return k;
            if (name.Length == 1)
            {
                char c = char.ToLowerInvariant(name[0]);
                if (c >= 'a' && c <= 'z') return KeyCode.A + (c - 'a');
                if (c >= '0' && c <= '9') return KeyCode.Alpha0 + (c - '0');
                foreach (KeyCode kc in Enum.GetValues(typeof(KeyCode))) if ((int)kc == c) return kc;
            }
            if (name.StartsWith("[") && name.EndsWith("]") && name.Length == 3 && char.IsDigit(name[1])) return KeyCode.Keypad0 + (name[1] - '0');
            if (Enum.TryParse(name.Replace(" ", ""), true, out KeyCode parsed)) return parsed;
            throw new ArgumentException($"Input Key named: {name} is unknown");
        }

        internal static char Character(KeyCode k, bool shift)
        {
            if (k >= KeyCode.A && k <= KeyCode.Z) return (char)((shift ? 'A' : 'a') + (k - KeyCode.A));
            if (k >= KeyCode.Alpha0 && k <= KeyCode.Alpha9) return (char)('0' + (k - KeyCode.Alpha0));
            if (k == KeyCode.Space) return ' ';
            if (k == KeyCode.Return || k == KeyCode.KeypadEnter) return '\n';
            if (k == KeyCode.Tab) return '\t';
            if (k == KeyCode.Backspace) return '\b';
            return (int)k > 32 && (int)k < 127 ? (char)(int)k : '\0';
        }
    }
}
