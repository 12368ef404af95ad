using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Added to each button by UpperButtonsController: forwards pointer enter/exit to the controller
/// with the button's index.
/// </summary>
public class ButtonHoverHandler : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public UpperButtonsController controller;
    public int buttonIndex;

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (controller != null) controller.OnButtonHover(buttonIndex, true);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (controller != null) controller.OnButtonHover(buttonIndex, false);
    }
}
