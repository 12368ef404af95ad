// Stand-in for UnityEngine.UI's ScrollRect: keeps its content and scroll position (0..1 per axis, 1 = top) and
// raises onValueChanged when the position changes.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public partial class ScrollRect : UIBehaviour
    {
        public partial class ScrollRectEvent : UnityEvent<Vector2> { }

        [SerializeField] private RectTransform m_Content;
        [SerializeField] private Vector2 m_NormalizedPosition = new Vector2(0f, 1f);
        [SerializeField] private ScrollRectEvent m_OnValueChanged = new ScrollRectEvent();

        public RectTransform content { get => m_Content; set => m_Content = value; }
        public ScrollRectEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        public Vector2 normalizedPosition
        {
            get => m_NormalizedPosition;
            set
            {
                var clamped = new Vector2(Mathf.Clamp01(value.x), Mathf.Clamp01(value.y));
                if (clamped.x == m_NormalizedPosition.x && clamped.y == m_NormalizedPosition.y) return;
                m_NormalizedPosition = clamped;
                m_OnValueChanged.Invoke(m_NormalizedPosition);
            }
        }
    }
}
