/*
 * Debugging aid that, on each left mouse press, raycasts the UI at the pointer through the current
 * EventSystem and logs every element hit with its depth, sorting layer, sorting order and
 * distance, or logs a line saying none were hit.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.EventSystems;

public class UIRaycastChecker : MonoBehaviour
{
    void Update()
    {
        if (Input.GetMouseButtonDown(0))
        {
            List<RaycastResult> results = GetUIElementsAtPosition(Input.mousePosition);

            if (results.Count > 0)            
            {
                Debug.Log($"--- UI Elements at {Input.mousePosition} (Front to Back) ---");
                for (int i = 0; i < results.Count; i++)
                {
                    RaycastResult result = results[i];
                    Debug.Log($"{i + 1}. Name: {result.gameObject.name}, " +
                              $"Depth: {result.depth}, " +
                              $"Sorting Layer: {result.sortingLayer}, " +
                              $"Sorting Order: {result.sortingOrder}, " +
                              $"Distance: {result.distance}");
                }
            }
            else
            {
                Debug.Log($"No UI Elements found at {Input.mousePosition}");
            }
        }
    }

    public List<RaycastResult> GetUIElementsAtPosition(Vector2 screenPosition)
    {
        PointerEventData pointerData = new PointerEventData(EventSystem.current)
        {
            position = screenPosition
        };

        List<RaycastResult> results = new List<RaycastResult>();
        // RaycastAll fills the list sorted front to back, the order the log numbers from 1; it
        // needs EventSystem.current to exist in the scene.
        EventSystem.current.RaycastAll(pointerData, results);

        return results;
    }
}
