// Stand-in for UnityEngine.EventSystems' EventSystem, BaseInputModule, StandaloneInputModule,
// BaseRaycaster and ExecuteEvents: the selected object (Select/Deselect sent to its handlers), raycasts
// through the active raycasters, and the input module that sends UpdateSelected every frame and
// Submit/Cancel/Move to the selected object when Enter/Escape/arrows are pressed.
using System;
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public partial class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> s_systems = new List<EventSystem>();
        [SerializeField] private GameObject m_FirstSelected;
        [SerializeField] private bool m_sendNavigationEvents = true;
        [SerializeField] private int m_DragThreshold = 10;
        private GameObject _selected;
        private bool _selecting;

        public static EventSystem current
        {
            get => s_systems.Count > 0 ? s_systems[0] : null;
            set { s_systems.Remove(value); if (value != null) s_systems.Insert(0, value); }
        }
        public bool sendNavigationEvents { get => m_sendNavigationEvents; set => m_sendNavigationEvents = value; }
        public GameObject currentSelectedGameObject => _selected;
        public bool alreadySelecting => _selecting;
        /// <summary>
        /// Fixed at true in this stub, while Unity reports whether the application has focus.
        /// </summary>
        public bool isFocused => true;
        /// <summary>
        /// Looked up on this object at each call, while Unity returns the module it picked and
        /// activated during its Update.
        /// </summary>
        public BaseInputModule currentInputModule => GetComponent<BaseInputModule>() is BaseInputModule m && m.isActiveAndEnabled ? m : null;

        protected override void OnEnable() { s_systems.Add(this); }
        protected override void OnDisable() { s_systems.Remove(this); }
        protected override void Start()
        {
            if (m_FirstSelected != null && _selected == null) SetSelectedGameObject(m_FirstSelected);
        }

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (_selecting) { Debug.LogError("Attempting to select " + selected + "while already selecting an object."); return; }
            _selecting = true;
            try
            {
                if (selected == _selected) return;
                var old = _selected;
                if (old != null) ExecuteEvents.Execute(old, pointer, ExecuteEvents.deselectHandler);
                _selected = selected;
                if (selected != null) ExecuteEvents.Execute(selected, pointer, ExecuteEvents.selectHandler);
            }
            finally { _selecting = false; }
        }

        /// <summary>Results from every active raycaster, nearest (highest sorting) first.</summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            foreach (var r in BaseRaycaster.s_raycasters.ToArray())
                if (r != null && r.IsActive()) r.Raycast(eventData, raycastResults);
            // Sorts only by depth, highest first, then by the smaller distance. Unity's comparer
            // also weighs camera depth, sort priorities, sorting layer and sorting order before
            // these. With the default raycast, a parent visited first (depth 1) sorts after its
            // child (depth 2).
            raycastResults.Sort((a, b) => b.depth != a.depth ? b.depth.CompareTo(a.depth) : a.distance.CompareTo(b.distance));
        }

        /// <summary>Whether the pointer's last position is over an object some raycaster reports.</summary>
        public bool IsPointerOverGameObject() => IsPointerOverGameObject(-1);
        /// <summary>
        /// Raycasts again at the current mouse position, whatever pointerId is given. Unity instead
        /// asks the current input module, which checks the pointer data it last processed.
        /// </summary>
        public bool IsPointerOverGameObject(int pointerId)
        {
            var results = new List<RaycastResult>();
            RaycastAll(new PointerEventData(this) { position = Input.mousePosition, pointerId = pointerId }, results);
            return results.Count > 0;
        }

        protected virtual void Update()
        {
            if (current != this) return;
            currentInputModule?.Process();
        }

        public override string ToString() => "Selected: " + _selected;
    }

    public abstract partial class BaseInputModule : UIBehaviour
    {
        protected EventSystem eventSystem => GetComponent<EventSystem>();
        public abstract void Process();
        public virtual bool IsPointerOverGameObject(int pointerId) => eventSystem != null && eventSystem.IsPointerOverGameObject(pointerId);
    }

    public partial class StandaloneInputModule : BaseInputModule
    {
        /// <summary>
        /// Process never reads this and tests the Escape key directly, while Unity reads the named
        /// input button.
        /// </summary>
        public string cancelButton { get; set; } = "Cancel";

        /// <summary>
        /// Keyboard only: no mouse or touch events are sent. Enter, Escape and the arrow keys are
        /// read directly with no repeat, where Unity reads the submit, cancel and axis buttons and
        /// repeats moves while they are held.
        /// </summary>
        public override void Process()
        {
            var es = eventSystem;
            var selected = es != null ? es.currentSelectedGameObject : null;
            if (selected == null) return;
            var data = new BaseEventData(es);
            ExecuteEvents.Execute(selected, data, ExecuteEvents.updateSelectedHandler);
            if (data.used || !es.sendNavigationEvents) return;
            selected = es.currentSelectedGameObject;
            if (selected == null) return;
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
                ExecuteEvents.Execute(selected, new BaseEventData(es), ExecuteEvents.submitHandler);
            if (Input.GetKeyDown(KeyCode.Escape))
                ExecuteEvents.Execute(selected, new BaseEventData(es), ExecuteEvents.cancelHandler);
            var dir = Input.GetKeyDown(KeyCode.LeftArrow) ? MoveDirection.Left : Input.GetKeyDown(KeyCode.RightArrow) ? MoveDirection.Right
                : Input.GetKeyDown(KeyCode.UpArrow) ? MoveDirection.Up : Input.GetKeyDown(KeyCode.DownArrow) ? MoveDirection.Down : MoveDirection.None;
            if (dir != MoveDirection.None)
                ExecuteEvents.Execute(selected, new AxisEventData(es) { moveDir = dir }, ExecuteEvents.moveHandler);
        }
    }

    /// <summary>
    /// Base of the raycasters. The default raycast reports the active objects under this one whose
    /// RectTransform holds the pointer and that carry a visible UI graphic (a component deriving from a
    /// type named "Graphic" with raycastTarget on, when it has that flag); the UI stand-in may override it.
    /// </summary>
    public abstract partial class BaseRaycaster : UIBehaviour
    {
        internal static readonly List<BaseRaycaster> s_raycasters = new List<BaseRaycaster>();
        protected override void OnEnable() { s_raycasters.Add(this); }
        protected override void OnDisable() { s_raycasters.Remove(this); }

        /// <summary>
        /// Abstract in Unity. This default compares the pointer position directly with world-space
        /// corners and leaves distance at 0.
        /// </summary>
        public virtual void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            int order = 0;
            Walk(transform, eventData.position, resultAppendList, ref order);
        }

        private void Walk(Transform t, Vector2 point, List<RaycastResult> results, ref int order)
        {
            var go = t.gameObject;
            if (!go.activeInHierarchy) return;
            order++;
            if (t is RectTransform rt && IsGraphic(go))
            {
                var corners = new Vector3[4];
                rt.GetWorldCorners(corners);
                if (point.x >= corners[0].x && point.x <= corners[2].x && point.y >= corners[0].y && point.y <= corners[2].y)
                    results.Add(new RaycastResult { gameObject = go, module = this, depth = order, screenPosition = point, index = results.Count });
            }
            foreach (Transform child in t) Walk(child, point, results, ref order);
        }

        private static bool IsGraphic(GameObject go)
        {
            foreach (var c in go.GetComponents<Behaviour>())
            {
                if (!c.enabled) continue;
                for (var ty = c.GetType(); ty != null; ty = ty.BaseType)
                    if (ty.Name == "Graphic")
                    {
                        var flag = ty.GetProperty("raycastTarget");
                        return flag == null || (bool)flag.GetValue(c);
                    }
            }
            return false;
        }
    }

    public static partial class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        public static T ValidateEventData<T>(BaseEventData data) where T : class
        {
            if (data is T t) return t;
            throw new ArgumentException($"Invalid type: {data?.GetType()} passed to event expecting {typeof(T)}");
        }

        public static EventFunction<IPointerEnterHandler> pointerEnterHandler { get; } = (h, d) => h.OnPointerEnter(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IPointerExitHandler> pointerExitHandler { get; } = (h, d) => h.OnPointerExit(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IPointerDownHandler> pointerDownHandler { get; } = (h, d) => h.OnPointerDown(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IPointerUpHandler> pointerUpHandler { get; } = (h, d) => h.OnPointerUp(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IPointerClickHandler> pointerClickHandler { get; } = (h, d) => h.OnPointerClick(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IBeginDragHandler> beginDragHandler { get; } = (h, d) => h.OnBeginDrag(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IDragHandler> dragHandler { get; } = (h, d) => h.OnDrag(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IEndDragHandler> endDragHandler { get; } = (h, d) => h.OnEndDrag(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IUpdateSelectedHandler> updateSelectedHandler { get; } = (h, d) => h.OnUpdateSelected(d);
        public static EventFunction<ISelectHandler> selectHandler { get; } = (h, d) => h.OnSelect(d);
        public static EventFunction<IDeselectHandler> deselectHandler { get; } = (h, d) => h.OnDeselect(d);
        public static EventFunction<IMoveHandler> moveHandler { get; } = (h, d) => h.OnMove(ValidateEventData<AxisEventData>(d));
        public static EventFunction<ISubmitHandler> submitHandler { get; } = (h, d) => h.OnSubmit(d);
        public static EventFunction<ICancelHandler> cancelHandler { get; } = (h, d) => h.OnCancel(d);

        /// <summary>Components of target implementing T that may receive events (enabled and active).</summary>
        private static List<T> Handlers<T>(GameObject target) where T : IEventSystemHandler
        {
            var l = new List<T>();
            if (target == null || !target.activeInHierarchy) return l;
            foreach (var c in target.GetComponents<Component>())
                if (c is T h && (c is not Behaviour b || b.isActiveAndEnabled)) l.Add(h);
            return l;
        }

        /// <summary>Sends the event to every handler on target; exceptions are logged. True if any handled it.</summary>
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            var handlers = Handlers<T>(target);
            foreach (var h in handlers)
            {
                try { functor(h, eventData); }
                catch (Exception e) { Debug.LogException(e); }
            }
            return handlers.Count > 0;
        }

        /// <summary>Sends the event to the first object up the hierarchy that handles it; returns that object.</summary>
        public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> callbackFunction) where T : IEventSystemHandler
        {
            for (var t = root != null ? root.transform : null; t != null; t = t.parent)
                if (Execute(t.gameObject, eventData, callbackFunction)) return t.gameObject;
            return null;
        }

        public static bool CanHandleEvent<T>(GameObject go) where T : IEventSystemHandler => Handlers<T>(go).Count > 0;

        public static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
        {
            for (var t = root != null ? root.transform : null; t != null; t = t.parent)
                if (CanHandleEvent<T>(t.gameObject)) return t.gameObject;
            return null;
        }
    }
}
