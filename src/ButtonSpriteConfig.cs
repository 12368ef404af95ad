using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One button of the UpperButtonsController: the button, its sprite per state, and its current
/// hover/selection state.
/// </summary>
[System.Serializable]
public class ButtonSpriteConfig
{
    public Button button;
    public Sprite normalSprite;
    public Sprite hoveredSprite;
    public Sprite selectedSprite;
    public bool isSelected;
    public bool isHovered;
}
