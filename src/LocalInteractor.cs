using System;
using UnityEngine;

/// <summary>
/// The local player's hand on interactables: a click on an interactable's collider (a ray from the
/// main camera through the mouse, passing through trigger areas) calls its OnClick, and the E key asks the interactables to leave
/// the current interaction.
/// </summary>
public class LocalInteractor : MonoBehaviour
{
    public static event Func<bool> OnTryToLeaveInteraction;

    [SerializeField] private float maxRayDistance = 100f;

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.E))
        {
            OnTryToLeaveInteraction?.Invoke();
        }

        if (Input.GetMouseButtonDown(0) && Camera.main != null)
        {
            Ray ray = Camera.main.ScreenPointToRay(Input.mousePosition);
            if (Physics.Raycast(ray, out RaycastHit hit, maxRayDistance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                var interactable = hit.collider.GetComponentInParent<BaseInteractable>();
                if (interactable != null)
                {
                    interactable.OnClick();
                }
            }
        }
    }
}
