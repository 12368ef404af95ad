// Stand-in only: the engine driver's input (see Engine.cs for the whole driver API).
//
//   Engine.Press(string keys)            "tab", "enter", "shift+tab", "a" ...: the key is down on the next
//                                        frame (GetKeyDown, Keyboard wasPressedThisFrame, an IMGUI KeyDown
//                                        for OnGUI, Event.PopEvent) and up on the one after.
//   Engine.Click(GameObject) -> bool     a left click as Unity's EventSystem delivers it: pointer enter,
//                                        down (bubbling up to the first IPointerDownHandler), selection
//                                        cleared when the pressed object is not the selected one (controls
//                                        select themselves on pointer down), up, then click on the object
//                                        that handles clicks if it is the one pressed. False (nothing sent)
//                                        when there is no active EventSystem, the object is inactive or
//                                        Engine.PointerFilter refuses it. A world object with a collider
//                                        is clicked with the mouse where the main camera sees it (Physics).
//   Engine.PointerFilter                 Func<GameObject,bool> the UI stand-in may set (CanvasGroup rules).
//   Engine.MouseClick(Vector2 screen, int button = 0)
//                                        Input.mousePosition moves there; the mouse button is down next frame.
//   Engine.Tap(Vector2 screen)           one touch: Began next frame, Ended the frame after.
//   Engine.MouseAttached                 false: no mouse device (InputSystem's Mouse.current is null); true again at Reset.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public static partial class Engine
    {
        private static readonly List<(KeyCode key, KeyCode[] mods)> s_pendingKeys = new List<(KeyCode, KeyCode[])>();
        private static readonly List<KeyCode> s_releaseNext = new List<KeyCode>();
        private static readonly List<Vector2> s_pendingTaps = new List<Vector2>();
        private static readonly List<Touch> s_endTouches = new List<Touch>();

        public static Func<GameObject, bool> PointerFilter { get; set; }
        public static bool MouseAttached { get; set; } = true;

        public static void Press(string keys)
        {
            var parts = keys.Split('+');
            var mods = new KeyCode[parts.Length - 1];
            for (int i = 0; i < mods.Length; i++) mods[i] = KeyNames.Parse(parts[i]);
            s_pendingKeys.Add((KeyNames.Parse(parts[^1]), mods));
        }

        public static void MouseClick(Vector2 screenPosition, int button = 0)
        {
            Input.s_mousePosition = screenPosition;
            s_pendingKeys.Add((KeyCode.Mouse0 + button, Array.Empty<KeyCode>()));
        }

        public static void Tap(Vector2 screenPosition) => s_pendingTaps.Add(screenPosition);

        public static bool Click(GameObject target)
        {
            if (Object.IsAlive(target) && ClickWorld(target)) return true;
            var es = EventSystem.current;
            if (es == null) { Debug.LogWarning("click: no active EventSystem, so no pointer events reach the scene"); return false; }
            if (!Object.IsAlive(target) || !target.activeInHierarchy) return false;
            if (PointerFilter != null && !PointerFilter(target)) return false;

            var pos = ScreenCenter(target);
            Input.s_mousePosition = pos;
            var data = new PointerEventData(es)
            {
                position = pos, pressPosition = pos, button = PointerEventData.InputButton.Left, pointerId = -1,
                clickCount = 1, clickTime = Time.unscaledTime, eligibleForClick = true,
            };
            var hit = new RaycastResult { gameObject = target, screenPosition = pos };
            data.pointerCurrentRaycast = hit;
            data.pointerPressRaycast = hit;

            data.pointerEnter = ExecuteEvents.ExecuteHierarchy(target, data, ExecuteEvents.pointerEnterHandler) ?? target;

            var selectHandler = ExecuteEvents.GetEventHandler<ISelectHandler>(target);
            if (selectHandler != es.currentSelectedGameObject) es.SetSelectedGameObject(null, data);

            var pressed = ExecuteEvents.ExecuteHierarchy(target, data, ExecuteEvents.pointerDownHandler);
            var clickHandler = ExecuteEvents.GetEventHandler<IPointerClickHandler>(target);
            if (pressed == null) pressed = clickHandler;
            data.pointerPress = pressed;
            data.rawPointerPress = target;

            if (pressed != null) ExecuteEvents.Execute(pressed, data, ExecuteEvents.pointerUpHandler);
            if (pressed != null && pressed == clickHandler && data.eligibleForClick)
            {
                data.pointerClick = clickHandler;
                ExecuteEvents.Execute(pressed, data, ExecuteEvents.pointerClickHandler);
            }
            data.eligibleForClick = false;
            data.pointerPress = null;
            data.rawPointerPress = null;
            return pressed != null;
        }

        private static Vector2 ScreenCenter(GameObject go)
        {
            if (go.transform is RectTransform rt)
            {
                var c = new Vector3[4];
                rt.GetWorldCorners(c);
                return (c[0] + c[2]) * 0.5f;
            }
            return go.transform.position;
        }

        private static void ResetInput()
        {
            s_pendingKeys.Clear(); s_releaseNext.Clear(); s_pendingTaps.Clear(); s_endTouches.Clear();
            Input.s_held.Clear(); Input.s_down.Clear(); Input.s_up.Clear(); Input.s_touches.Clear();
            Input.s_mousePosition = Vector3.zero; Input.s_inputString = "";
            Event.BeginFrame(new List<Event>());
            Event.current = null;
            PointerFilter = null;
            MouseAttached = true;
        }

        /// <summary>Moves pressed keys and taps into this frame's input state.</summary>
        static partial void BeginFramePartial()
        {
            Input.s_down.Clear(); Input.s_up.Clear(); Input.s_touches.Clear();
            foreach (var k in s_releaseNext) { Input.s_held.Remove(k); Input.s_up.Add(k); }
            s_releaseNext.Clear();
            foreach (var t in s_endTouches) { var e = t; e.phase = TouchPhase.Ended; Input.s_touches.Add(e); }
            s_endTouches.Clear();

            var events = new List<Event>();
            var text = new System.Text.StringBuilder();
            // one key a frame, so repeated presses of the same key are each seen as a press
            if (s_pendingKeys.Count > 0)
            {
                var (key, mods) = s_pendingKeys[0];
                s_pendingKeys.RemoveAt(0);
                var modifiers = EventModifiers.None;
                foreach (var m in mods)
                {
                    Input.s_held.Add(m); Input.s_down.Add(m); s_releaseNext.Add(m);
                    if (m == KeyCode.LeftShift || m == KeyCode.RightShift) modifiers |= EventModifiers.Shift;
                    if (m == KeyCode.LeftControl || m == KeyCode.RightControl) modifiers |= EventModifiers.Control;
                    if (m == KeyCode.LeftAlt || m == KeyCode.RightAlt) modifiers |= EventModifiers.Alt;
                }
                Input.s_held.Add(key); Input.s_down.Add(key); s_releaseNext.Add(key);
                bool shift = (modifiers & EventModifiers.Shift) != 0;
                if (key < KeyCode.Mouse0)
                {
                    char ch = KeyNames.Character(key, shift);
                    if (ch != '\0') text.Append(ch);
                    events.Add(new Event { type = EventType.KeyDown, keyCode = key, character = ch, modifiers = modifiers });
                }
                else events.Add(new Event { type = EventType.MouseDown, button = key - KeyCode.Mouse0, mousePosition = Input.s_mousePosition, modifiers = modifiers, clickCount = 1 });
            }
            foreach (var p in s_pendingTaps)
            {
                var t = new Touch { fingerId = Input.s_touches.Count, position = p, rawPosition = p, tapCount = 1, phase = TouchPhase.Began };
                Input.s_touches.Add(t); s_endTouches.Add(t);
            }
            s_pendingTaps.Clear();
            Input.s_inputString = text.ToString();
            Event.BeginFrame(events);
        }

        /// <summary>OnGUI: once per key event of the frame, then once for Repaint.</summary>
        static partial void EndFramePartial()
        {
            if (!Lifecycle.AnyDeclares("OnGUI")) return;
            foreach (var e in Event.s_frameEvents.ToArray())
            {
                Event.current = new Event(e);
                Lifecycle.RunMessage("OnGUI");
            }
            Event.current = new Event { type = EventType.Repaint, mousePosition = Input.s_mousePosition };
            Lifecycle.RunMessage("OnGUI");
            Event.current = null;
        }
    }
}
