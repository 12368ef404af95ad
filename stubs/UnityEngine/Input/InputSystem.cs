// Stand-in for UnityEngine.InputSystem's Keyboard, Mouse, Key and the controls they expose
// (ButtonControl/KeyControl with isPressed, wasPressedThisFrame, wasReleasedThisFrame; Vector2Control),
// reading the same key state as the legacy Input stand-in.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None = 0, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket,
        Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock,
        NumLock, PrintScreen, ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus,
        NumpadPeriod, NumpadEquals, Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public abstract partial class InputControl
    {
        public string name { get; internal set; }
        public InputDevice device { get; internal set; }
    }
    public abstract partial class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
    }

    public partial class ButtonControl : InputControl<float>
    {
        internal KeyCode code;
        public bool isPressed => UnityEngine.Input.GetKey(code);
        public bool wasPressedThisFrame => UnityEngine.Input.GetKeyDown(code);
        public bool wasReleasedThisFrame => UnityEngine.Input.GetKeyUp(code);
        public override float ReadValue() => isPressed ? 1f : 0f;
    }
    public partial class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
    }
    public partial class Vector2Control : InputControl<Vector2>
    {
        internal Func<Vector2> read;
        public override Vector2 ReadValue() => read();
    }

    public abstract partial class InputDevice : InputControl
    {
        /// <summary>
        /// Both are fixed at true in this stub, while in the Input System they report whether the
        /// device is in the system's device list and whether it is enabled, and either can be
        /// false.
        /// </summary>
        public bool added => true;
        public bool enabled => true;
    }

    public partial class Keyboard : InputDevice
    {
        private static readonly Keyboard s_current = new Keyboard();
        public static Keyboard current => s_current;
        private readonly Dictionary<Key, KeyControl> _keys = new Dictionary<Key, KeyControl>();

        public KeyControl this[Key key]
        {
            get
            {
                if (!_keys.TryGetValue(key, out var c))
                    _keys[key] = c = new KeyControl { keyCode = key, code = ToKeyCode(key), name = key.ToString(), device = this };
                return c;
            }
        }
        /// <summary>
        /// A new control is built on each read, and only ReadValue follows Input.anyKey: its code
        /// stays KeyCode.None, so isPressed, wasPressedThisFrame and wasReleasedThisFrame test
        /// KeyCode.None rather than any key, whereas in the Input System anyKey.isPressed is true
        /// while any key is held.
        /// </summary>
        public ButtonControl anyKey => new AnyKey { device = this, name = "anyKey" };
        private sealed class AnyKey : ButtonControl { public override float ReadValue() => UnityEngine.Input.anyKey ? 1f : 0f; }

        public KeyControl enterKey => this[Key.Enter];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];

        /// <summary>The legacy KeyCode a Key reads (same physical key).</summary>
        internal static KeyCode ToKeyCode(Key k)
        {
            if (k >= Key.A && k <= Key.Z) return KeyCode.A + (k - Key.A);
            if (k >= Key.Digit1 && k <= Key.Digit9) return KeyCode.Alpha1 + (k - Key.Digit1);
            if (k >= Key.Numpad0 && k <= Key.Numpad9) return KeyCode.Keypad0 + (k - Key.Numpad0);
            if (k >= Key.F1 && k <= Key.F12) return KeyCode.F1 + (k - Key.F1);
            switch (k)
            {
                case Key.Digit0: return KeyCode.Alpha0;
                case Key.Enter: return KeyCode.Return;
                case Key.NumpadEnter: return KeyCode.KeypadEnter;
                case Key.Backquote: return KeyCode.BackQuote;
                case Key.LeftCtrl: return KeyCode.LeftControl;
                case Key.RightCtrl: return KeyCode.RightControl;
                case Key.LeftMeta: return KeyCode.LeftCommand;
                case Key.RightMeta: return KeyCode.RightCommand;
                case Key.NumLock: return KeyCode.Numlock;
                case Key.NumpadDivide: return KeyCode.KeypadDivide;
                case Key.NumpadMultiply: return KeyCode.KeypadMultiply;
                case Key.NumpadPlus: return KeyCode.KeypadPlus;
                case Key.NumpadMinus: return KeyCode.KeypadMinus;
                case Key.NumpadPeriod: return KeyCode.KeypadPeriod;
                case Key.NumpadEquals: return KeyCode.KeypadEquals;
                case Key.None: return KeyCode.None;
            }
            return Enum.TryParse(k.ToString(), out KeyCode kc) ? kc : KeyCode.None;
        }
    }

    public partial class Mouse : InputDevice
    {
        private static readonly Mouse s_current = new Mouse();
        /// <summary>Null while Engine.MouseAttached is false (a device without a mouse), as Unity's is.</summary>
        public static Mouse current => Engine.MouseAttached ? s_current : null;
        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        public Vector2Control scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
        private Mouse()
        {
            position = new Vector2Control { name = "position", device = this, read = () => UnityEngine.Input.mousePosition };
            // delta and scroll always read Vector2.zero in this stub, unlike the Input System,
            // where they report the pointer's movement and the wheel scroll of the current frame.
            delta = new Vector2Control { name = "delta", device = this, read = () => Vector2.zero };
            scroll = new Vector2Control { name = "scroll", device = this, read = () => Vector2.zero };
            leftButton = new ButtonControl { name = "leftButton", code = KeyCode.Mouse0, device = this };
            rightButton = new ButtonControl { name = "rightButton", code = KeyCode.Mouse1, device = this };
            middleButton = new ButtonControl { name = "middleButton", code = KeyCode.Mouse2, device = this };
        }
    }
}
