/*
 * Shows one tab panel out of several and styles its button as active and the rest as inactive. The
 * three arrays are parallel by index: a tab's panel, button background and button text share one
 * position. At Start, which also runs in the editor because of ExecuteAlways, the default tab is
 * applied only when all three arrays are non-empty.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Utils;

[ExecuteAlways]
public class TabsManager : MonoBehaviour
{
    #region Variables

    [SerializeField] private GameObject[] tabs;
    [SerializeField] private Image[] tabButtons;
    [SerializeField] private TextMeshProUGUI[] tabButtonTexts;

    [Header("Tab Button Text Colors (Vertex Colors)")]
    [SerializeField] private Color inactiveTabTextColor = new Color32(126, 68, 44, 255);

    [SerializeField] private Color activeTabTextColor = new Color32(255, 240, 221, 255);
    
     [Header("Tab Background Images")]
    [SerializeField] private Sprite inactiveTabBG;
    [SerializeField] private Sprite activeTabBG;

    [SerializeField] private int defaultTab;

    #endregion

    #region Built-In Methods

    private void Start()
    {
        ApplyDefaultTab();
    }

    #endregion

    #region Helper Methods

    private void ApplyDefaultTab()
    {
        if (tabs.Length == 0 || tabButtons.Length == 0 || tabButtonTexts.Length == 0)
        {
            return;
        }

        SwitchToTab(defaultTab);
    }

    public void SwitchToTab(int tabID)
    {
        CustomLogger.Log(this, new []{"Switching to tab: " + tabID});
        
        for (int i = 0; i < tabs.Length; i++)
        {
            tabs[i].SetActive(i == tabID);
        }

        // Every button is reset first, so only the chosen one ends up highlighted; the loop bounds
        // the text array by tabButtons.Length, so tabButtonTexts must be at least as long.
        for(int i = 0; i < tabButtons.Length; i++)
        {
            tabButtons[i].sprite = inactiveTabBG;
            tabButtonTexts[i].colorGradientPreset = null;
            tabButtonTexts[i].faceColor = inactiveTabTextColor;
            tabButtonTexts[i].ForceMeshUpdate();
        }
        // The panel loop accepts any tabID and hides every panel when none matches, but these
        // lines need tabID within both button arrays.
        tabButtons[tabID].sprite = activeTabBG;
        tabButtonTexts[tabID].colorGradientPreset = null;
        tabButtonTexts[tabID].color = Color.white; 
        tabButtonTexts[tabID].faceColor = activeTabTextColor;
        
        tabButtonTexts[tabID].ForceMeshUpdate();
        
        CustomLogger.Log(this, new []{"Button " + tabID + " Background Set To: " + activeTabBG.name});
        CustomLogger.Log(this, new []{"Button " + tabID + " Vertex Text Color Set To: " + activeTabTextColor});

    }

    #endregion
}
