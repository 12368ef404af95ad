/*
 * When the reconnect feature is enabled in the settings, starts
 * LivekitController.InitializeAndConnect as a coroutine on this component after requiredClicks
 * presses, each within maxTimeBetweenClicks of the previous one.
 */
using UnityEngine;

public class ReinitializeAndConnect : MonoBehaviour
{
    [Header("Click Detection Settings")]
    public int requiredClicks = 5;
    public float maxTimeBetweenClicks = 0.5f;

    private int currentClickCount = 0;
    private float lastClickTime = 0f;

    public void OnReinitializeAndConnectButtonClick()
    {
        ButtonClickCount();
    }

    private void ButtonClickCount()
    {
        // Missing settings count as disabled, and clicks are then ignored without counting.
        if (!(ScriptManager.SetupSettings?.NeedReconnectFeature ?? false))
            return;
        
        float currentTime = Time.time;

        // With the defaults of 5 clicks and 0.5 s, clicks at 0, 0.3, 0.6 and 1.3 s reset at 1.3,
        // because the gap is 0.7 s, so the count restarts at 1.
        if (currentClickCount > 0 && (currentTime - lastClickTime) > maxTimeBetweenClicks)
        {
            Debug.Log("Timer exceeded between clicks. Resetting click count.");
            currentClickCount = 0;
        }

        currentClickCount++;
        lastClickTime = currentTime;

        Debug.Log($"Button clicked. Current count: {currentClickCount}");
        if (currentClickCount >= requiredClicks)
        {
            TriggerFunction();
            currentClickCount = 0;
        }
    }

    private void TriggerFunction()
    {
        Debug.LogWarning($"SUCCESS: {requiredClicks} continuous clicks detected! Triggering function.");
        StartCoroutine(ScriptManager.LivekitController.InitializeAndConnect());
    }
}
