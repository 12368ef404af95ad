// Stand-in for UnityEngine.UI's legacy InputField: keeps its text, raises onValueChanged on a change; while
// focused, Enter raises onSubmit and ends the edit (onEndEdit). TypeText is the stand-in's entry for typed keys.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public partial class InputField : Selectable, ISelectHandler, IDeselectHandler
    {
        public partial class OnChangeEvent : UnityEvent<string> { }
        public partial class SubmitEvent : UnityEvent<string> { }
        public partial class EndEditEvent : UnityEvent<string> { }

        [SerializeField] private string m_Text = "";
        [SerializeField] private Text m_TextComponent;
        [SerializeField] private Graphic m_Placeholder;
        [SerializeField] private OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        [SerializeField] private SubmitEvent m_OnSubmit = new SubmitEvent();
        [SerializeField] private EndEditEvent m_OnEndEdit = new EndEditEvent();
        private bool m_Focused;

        public OnChangeEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public SubmitEvent onSubmit { get => m_OnSubmit; set => m_OnSubmit = value; }
        public EndEditEvent onEndEdit { get => m_OnEndEdit; set => m_OnEndEdit = value; }
        public Text textComponent { get => m_TextComponent; set { m_TextComponent = value; UpdateLabel(); } }
        public Graphic placeholder { get => m_Placeholder; set { m_Placeholder = value; UpdateLabel(); } }
        public bool isFocused => m_Focused;

        public string text
        {
            get => m_Text;
            set => SetText(value, true);
        }

        private void SetText(string value, bool sendCallback)
        {
            value ??= "";
            if (value == m_Text) return;
            m_Text = value;
            UpdateLabel();
            if (sendCallback) m_OnValueChanged.Invoke(m_Text);
        }

        private void UpdateLabel()
        {
            if (m_TextComponent != null) m_TextComponent.text = m_Text;
            if (m_Placeholder != null) m_Placeholder.enabled = string.IsNullOrEmpty(m_Text);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            UpdateLabel();
        }

        protected override void OnDisable()
        {
            DeactivateInputField();
            base.OnDisable();
        }

        public void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable()) return;
            var eventSystem = EventSystem.current;
            if (eventSystem != null && eventSystem.currentSelectedGameObject != gameObject && !eventSystem.alreadySelecting)
                eventSystem.SetSelectedGameObject(gameObject);
            // Focus is set at once here, while Unity's ActivateInputField focuses on the next
            // update.
            m_Focused = true;
        }

        public void DeactivateInputField()
        {
            if (!m_Focused) return;
            m_Focused = false;
            m_OnEndEdit.Invoke(m_Text);
        }

        public virtual void OnSelect(BaseEventData eventData) => ActivateInputField();

        public virtual void OnDeselect(BaseEventData eventData) => DeactivateInputField();

        /// <summary>
        /// Keys typed by the user: activation selects all, so the first typed character replaces the text and
        /// the rest append, each change raising onValueChanged; an empty string deletes the selection.
        /// </summary>
        public void TypeText(string typed)
        {
            ActivateInputField();
            if (!m_Focused) return;
            if (string.IsNullOrEmpty(typed)) { SetText("", true); return; }
            bool replaceSelection = true;
            foreach (char ch in typed)
            {
                if (ch == '\n' || ch == '\r') continue;
                SetText((replaceSelection ? "" : m_Text) + ch, true);
                replaceSelection = false;
            }
        }

        private void LateUpdate()
        {
            if (!m_Focused) return;
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                m_OnSubmit.Invoke(m_Text);
                DeactivateInputField();
            }
        }
    }
}
