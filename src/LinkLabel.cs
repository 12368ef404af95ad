/*
 * Opens a fixed URL when the label is clicked. It tints the TextMeshPro text while the pointer is
 * over it and restores the color captured at Awake when the pointer leaves.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

public class LinkLabel : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
{
    public TextMeshProUGUI tmpText;        // Reference to the TextMeshPro Text component
    public string url = "https://example.com"; // URL to open
    public Color hoverColor = Color.blue;  // Color when hovering
    private Color originalColor;

    void Awake()
    {
        if (tmpText == null)
            tmpText = GetComponent<TextMeshProUGUI>();

        // The color is saved once here, so any color set later by other code is replaced by this
        // one on pointer exit.
        if (tmpText != null)
            originalColor = tmpText.color;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (tmpText != null)
            tmpText.color = hoverColor;
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (tmpText != null)
            tmpText.color = originalColor;
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (!string.IsNullOrEmpty(url))
            Application.OpenURL(url);
    }
}
