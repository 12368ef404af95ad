// Stand-in for TextMeshPro's TMP_Dropdown: a list of options and the chosen index, shown in the caption;
// choosing another option raises onValueChanged. With a placeholder the value may be -1 (nothing chosen).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public partial class TMP_Dropdown : Selectable
    {
        [System.Serializable]
        public partial class OptionData
        {
            [SerializeField] private string m_Text;

            public string text { get => m_Text; set => m_Text = value; }

            public OptionData() { }
            public OptionData(string text) { m_Text = text; }
        }

        public partial class DropdownEvent : UnityEvent<int> { }

        [SerializeField] private TMP_Text m_CaptionText;
        [SerializeField] private Graphic m_Placeholder;
        [SerializeField] private List<OptionData> m_Options = new List<OptionData>();
        [SerializeField] private int m_Value;
        [SerializeField] private DropdownEvent m_OnValueChanged = new DropdownEvent();

        public TMP_Text captionText { get => m_CaptionText; set { m_CaptionText = value; RefreshShownValue(); } }
        public Graphic placeholder { get => m_Placeholder; set { m_Placeholder = value; RefreshShownValue(); } }
        public List<OptionData> options { get => m_Options; set { m_Options = value; RefreshShownValue(); } }
        public DropdownEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        public int value
        {
            get => m_Value;
            set => Set(value, true);
        }

        public void SetValueWithoutNotify(int input) => Set(input, false);

        private void Set(int input, bool sendCallback)
        {
            // Both early exits apply in every case in this stub, while TextMeshPro's dropdown
            // checks them only in play mode, so in edit mode a set of the same value still
            // refreshes the caption there.
            if (input == m_Value || m_Options.Count == 0) return;
            m_Value = Mathf.Clamp(input, m_Placeholder != null ? -1 : 0, m_Options.Count - 1);
            RefreshShownValue();
            if (sendCallback) m_OnValueChanged.Invoke(m_Value);
        }

        public void RefreshShownValue()
        {
            bool chosen = m_Options.Count > 0 && m_Value >= 0 && m_Value < m_Options.Count;
            if (m_CaptionText != null) m_CaptionText.text = chosen ? m_Options[m_Value].text ?? "" : "";
            if (m_Placeholder != null) m_Placeholder.enabled = !chosen;
        }

        public void AddOptions(List<OptionData> options)
        {
            m_Options.AddRange(options);
            RefreshShownValue();
        }

        public void AddOptions(List<string> options)
        {
            foreach (var option in options) m_Options.Add(new OptionData(option));
            RefreshShownValue();
        }

        public void ClearOptions()
        {
            m_Options.Clear();
            m_Value = m_Placeholder != null ? -1 : 0;
            RefreshShownValue();
        }
    }
}
