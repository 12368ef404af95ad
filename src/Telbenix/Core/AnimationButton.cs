/*
 * Drives a button's look from Unity pointer and selection events by mapping each event to one
 * named action (NORMAL, HIGHLIGHTED, PRESSED, SELECTED, DISABLED) and passing it to the inherited
 * Play with isImmediately false. Every event handler and Start act only while the Button is
 * interactable. Update handles the other case by requesting DISABLED again on every frame the
 * button is not interactable. The action names live in serialized fields whose defaults are shown
 * here. Reset and OnValidate take the Button from this GameObject.
 */
using Sirenix.Serialization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Telbenix.Core
{
    /// <summary>
    /// RequireComponent guarantees a Button on this GameObject, which is where Reset and OnValidate
    /// look for it with GetComponent.
    /// </summary>
    [RequireComponent(typeof(Button))]
    public class AnimationButton : AnimationUI, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler, IDeselectHandler
    {
        [OdinSerialize] private readonly string _NORMAL_ACTION_NAME = "NORMAL";
        [OdinSerialize] private readonly string _HIGHLIGHTED_ACTION_NAME = "HIGHLIGHTED";
        [OdinSerialize] private readonly string _PRESSED_ACTION_NAME = "PRESSED";
        [OdinSerialize] private readonly string _DISABLED_ACTION_NAME = "DISABLED";
        [OdinSerialize] private readonly string _SELECTED_ACTION_NAME = "SELECTED";
        /// <summary>
        /// Every handler reads interactable from this reference, so it must be assigned by Reset or
        /// OnValidate before any event arrives.
        /// </summary>
        [OdinSerialize] private Button _button = null!; 
         
        // Interface Implementations
        public void OnPointerEnter(PointerEventData eventData)
        {
            if (_button.interactable)
            {
                Play(_HIGHLIGHTED_ACTION_NAME, false);
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (_button.interactable)
            {
                Play(_NORMAL_ACTION_NAME, false);
            }
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            if (_button.interactable)
            {
                Play(_PRESSED_ACTION_NAME, false);
            }
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            if (_button.interactable)
            {
                // Releasing returns to HIGHLIGHTED while the pointer is still over the button,
                // and to NORMAL after it was dragged off.
                Play(eventData.hovered.Contains(gameObject) ? _HIGHLIGHTED_ACTION_NAME : _NORMAL_ACTION_NAME, false);
            }
        }
        
        /// <summary>
        /// A click leaves the button in SELECTED until OnDeselect returns it to NORMAL when focus
        /// moves elsewhere.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (_button.interactable)
            {
                Play(_SELECTED_ACTION_NAME, false);
            }
        }
        
        public void OnDeselect(BaseEventData eventData)
        {
            if (_button.interactable)
            {
                Play(_NORMAL_ACTION_NAME, false);
            }
        }
        
        // Monobehaviours

        private void Start()
        {
            // A button that starts non-interactable gets no NORMAL here; Update plays DISABLED for
            // it instead.
            if (_button.interactable)
            {
                Play(_NORMAL_ACTION_NAME, false);
            }
        }
        
        /// <summary>
        /// When interactable turns true again, no state is played until the next pointer or
        /// selection event.
        /// </summary>
        private void Update()
        {
            if (!_button.interactable)
            {
                Play(_DISABLED_ACTION_NAME, false);
            }
        }
        
        protected override void Reset()
        {
            base.Reset();
            _button = GetComponent<Button>();
        }
        
        /// <summary>
        /// OnValidate fills _button only when it is missing, so a reference set by hand is kept.
        /// </summary>
        protected override void OnValidate()
        {
            base.OnValidate();
            if (_button == null)
            {
                _button = GetComponent<Button>();
            }
        }
    }
}
