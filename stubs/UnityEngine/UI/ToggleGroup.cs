// Stand-in for UnityEngine.UI's ToggleGroup, which the viewer's scenes put around their choice toggles
// (split type, sorting, theme): turning one toggle of the group on turns the group's other active toggles
// off, and unless allowSwitchOff is set, the toggle that is on can't be turned off by the user.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public partial class ToggleGroup : UIBehaviour
    {
        [SerializeField] private bool m_AllowSwitchOff;
        private readonly List<Toggle> m_Toggles = new List<Toggle>();

        public bool allowSwitchOff { get => m_AllowSwitchOff; set => m_AllowSwitchOff = value; }

        public void RegisterToggle(Toggle toggle)
        {
            if (!m_Toggles.Contains(toggle)) m_Toggles.Add(toggle);
        }

        public void UnregisterToggle(Toggle toggle) => m_Toggles.Remove(toggle);

        public bool AnyTogglesOn() => m_Toggles.Exists(t => t.isOn && t.IsActive());

        /// <summary>Turns every other toggle of the group off, with or without their callbacks.</summary>
        public void NotifyToggleOn(Toggle toggle, bool sendCallback = true)
        {
            foreach (var other in m_Toggles.ToArray())
            {
                if (other == toggle || !other.IsActive()) continue;
                if (sendCallback) other.isOn = false;
                else other.SetIsOnWithoutNotify(false);
            }
        }
    }
}
