// Stand-in for UnityEngine's IMGUI Event and EventType: during OnGUI, Event.current is the event being
// handled (one KeyDown per key pressed this frame, then a Repaint); Event.PopEvent hands out this frame's
// key events to controls that poll them.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6,
        Repaint = 7, Layout = 8, DragUpdated = 9, DragPerform = 10, DragExited = 15, Ignore = 11, Used = 12,
        ValidateCommand = 13, ExecuteCommand = 14, ContextClick = 16, MouseEnterWindow = 20, MouseLeaveWindow = 21
    }
    public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8, Numeric = 16, CapsLock = 32, FunctionKey = 64 }

    public sealed partial class Event
    {
        internal static readonly List<Event> s_frameEvents = new List<Event>();
        private static int s_popIndex;

        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public EventModifiers modifiers { get; set; }
        public Vector2 mousePosition { get; set; }
        public int button { get; set; }
        public int clickCount { get; set; }
        public bool shift => (modifiers & EventModifiers.Shift) != 0;
        public bool control => (modifiers & EventModifiers.Control) != 0;
        public bool alt => (modifiers & EventModifiers.Alt) != 0;
        public bool command => (modifiers & EventModifiers.Command) != 0;

        public Event() { }
        public Event(Event other)
        {
            type = other.type; keyCode = other.keyCode; character = other.character; modifiers = other.modifiers;
            mousePosition = other.mousePosition; button = other.button; clickCount = other.clickCount;
        }

        public static Event current { get; set; }
        public void Use() => type = EventType.Used;

        /// <summary>Copies the next of this frame's key events into outEvent; false when none are left.</summary>
        public static bool PopEvent(Event outEvent)
        {
            if (s_popIndex >= s_frameEvents.Count) return false;
            var e = s_frameEvents[s_popIndex++];
            outEvent.type = e.type; outEvent.keyCode = e.keyCode; outEvent.character = e.character; outEvent.modifiers = e.modifiers;
            outEvent.mousePosition = e.mousePosition; outEvent.button = e.button; outEvent.clickCount = e.clickCount;
            return true;
        }

        internal static void BeginFrame(List<Event> events)
        {
            s_frameEvents.Clear(); s_frameEvents.AddRange(events); s_popIndex = 0;
        }
    }
}
