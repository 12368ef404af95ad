// Stand-in for TextMeshPro's TMP_InputField: keeps its text and shows it (masked for passwords) in its text
// component; a change raises onValueChanged; selecting it raises onSelect and focuses it; while focused, Enter
// raises onSubmit and ends the edit (onEndEdit). TypeText is the stand-in's entry for typed keys: each character
// goes through the inputValidator and the character limit.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public partial class TMP_InputField : Selectable, ISelectHandler, IDeselectHandler
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }

        public partial class OnChangeEvent : UnityEvent<string> { }
        public partial class SubmitEvent : UnityEvent<string> { }
        public partial class SelectionEvent : UnityEvent<string> { }

        [SerializeField] private string m_Text = "";
        [SerializeField] private TMP_Text m_TextComponent;
        [SerializeField] private Graphic m_Placeholder;
        [SerializeField] private ContentType m_ContentType = ContentType.Standard;
        [SerializeField] private char m_AsteriskChar = '*';
        [SerializeField] private int m_CharacterLimit;
        [SerializeField] private TMP_InputValidator m_InputValidator;
        [SerializeField] private OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        [SerializeField] private SubmitEvent m_OnSubmit = new SubmitEvent();
        [SerializeField] private SubmitEvent m_OnEndEdit = new SubmitEvent();
        [SerializeField] private SelectionEvent m_OnSelect = new SelectionEvent();
        [SerializeField] private SelectionEvent m_OnDeselect = new SelectionEvent();
        private int m_CaretPosition;
        private bool m_Focused;

        public OnChangeEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public SubmitEvent onSubmit { get => m_OnSubmit; set => m_OnSubmit = value; }
        public SubmitEvent onEndEdit { get => m_OnEndEdit; set => m_OnEndEdit = value; }
        public SelectionEvent onSelect { get => m_OnSelect; set => m_OnSelect = value; }
        public TMP_Text textComponent { get => m_TextComponent; set { m_TextComponent = value; UpdateLabel(); } }
        public Graphic placeholder { get => m_Placeholder; set { m_Placeholder = value; UpdateLabel(); } }
        /// <summary>
        /// Only Password has an effect in this stub, masking DisplayedText; TextMeshPro's field
        /// also derives its character validation from the content type, so an IntegerNumber field
        /// there rejects letters, while TypeText here accepts them unless an inputValidator is set.
        /// </summary>
        public ContentType contentType { get => m_ContentType; set => m_ContentType = value; }
        public char asteriskChar { get => m_AsteriskChar; set { m_AsteriskChar = value; UpdateLabel(); } }
        public TMP_InputValidator inputValidator { get => m_InputValidator; set => m_InputValidator = value; }
        public bool isFocused => m_Focused;

        public string text
        {
            get => m_Text;
            set => SetText(value, true);
        }

        private void SetText(string value, bool sendCallback)
        {
            value ??= "";
            if (m_CharacterLimit > 0 && value.Length > m_CharacterLimit) value = value.Substring(0, m_CharacterLimit);
            if (value == m_Text) return;
            m_Text = value;
            m_CaretPosition = Mathf.Clamp(m_CaretPosition, 0, m_Text.Length);
            UpdateLabel();
            if (sendCallback) m_OnValueChanged.Invoke(m_Text);
        }

        /// <summary>The text as the field shows it: asterisks for a password.</summary>
        public string DisplayedText => m_ContentType == ContentType.Password ? new string(m_AsteriskChar, m_Text.Length) : m_Text;

        private void UpdateLabel()
        {
            if (m_TextComponent != null) m_TextComponent.text = DisplayedText;
            if (m_Placeholder != null) m_Placeholder.enabled = string.IsNullOrEmpty(m_Text);
        }

        public void ForceLabelUpdate() => UpdateLabel();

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
            // Focus is taken at once in this stub, so isFocused is true as soon as this returns;
            // TextMeshPro's field defers the activation to its next LateUpdate.
            m_Focused = true;
            m_CaretPosition = m_Text.Length;
        }

        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!m_Focused) return;
            m_Focused = false;
            m_OnEndEdit.Invoke(m_Text);
        }

        public virtual void OnSelect(BaseEventData eventData)
        {
            m_OnSelect.Invoke(m_Text);
            ActivateInputField();
        }

        public virtual void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            m_OnDeselect.Invoke(m_Text);
        }

        /// <summary>
        /// Keys typed by the user: activation selects all, so the first accepted character replaces the text and
        /// the rest are added, each change raising onValueChanged; an empty string deletes the selection.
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
                string current = replaceSelection ? "" : m_Text;
                int pos = replaceSelection ? 0 : m_CaretPosition;
                if (m_CharacterLimit > 0 && current.Length >= m_CharacterLimit) continue;
                if (m_InputValidator != null)
                {
                    if (m_InputValidator.Validate(ref current, ref pos, ch) == '\0') continue;
                }
                else
                {
                    current = current.Insert(pos, ch.ToString());
                    pos++;
                }
                SetText(current, true);
                m_CaretPosition = Mathf.Clamp(pos, 0, m_Text.Length);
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
