/*
 * Keeps a status panel of paired indicator objects in step with microphone mute state, network
 * reachability and agent connection, showing one object of each pair and hiding the other. Start
 * first rebinds the six indicator fields by child path under the canvas named "Canvas (Status)",
 * replacing any Inspector values, and then switches on the native clothing object. Update polls
 * reachability on a timer, while the microphone and agent indicators change only when other code
 * calls their public setters. A child path that is not found leaves its field null.
 */
using UnityEngine;
using UnityEngine.UI;
using Utils;

public class ConnectionStatusController : MonoBehaviour
{
    public GameObject microphoneUnmuted;
    public GameObject microphoneMuted;
    public GameObject networkConnected;
    public GameObject networkDisconnected;
    public GameObject livekitAgentConnected;
    public GameObject livekitAgentDisconnected;
    LoggerColor loggerColor = LoggerColor.Green;
    public GameObject NativePlatformRuntimeClothing;
    public GameObject WebGLPlatformRuntimeClothing;
    /// <summary>
    /// With a 60 fps frame time, timer reaches 3 after about 180 frames; it is then reset to zero
    /// rather than reduced by 3, so that frame's overshoot is dropped.
    /// </summary>
    private float checkInterval = 3f; // Check every 3 seconds
    private float timer = 0f;

    void Start()
    {
        SetupStatusUI();
        SetupRuntimeClothing(true);
    }

    private void SetupRuntimeClothing(bool isNative)
    {
        // Both objects are switched off before one is switched on, so exactly one of the pair
        // stays active whatever the earlier state.
        NativePlatformRuntimeClothing.SetActive(false);
        WebGLPlatformRuntimeClothing.SetActive(false);
        
        if (isNative)
        {
            NativePlatformRuntimeClothing.SetActive(true);
        }
        else
        {
            WebGLPlatformRuntimeClothing.SetActive(true);
        }
    }
    
    private void SetupStatusUI()
    {
        CustomLogger.Log(this, "Setup Status UI");

        GameObject statusCanvasObj = GameObject.Find("Canvas (Status)");
        if (statusCanvasObj == null)
        {
            CustomLogger.LogError(this, "[ConnectionStatusController] ‘Canvas (Status)’ not found in scene.");
            // Without the canvas the method returns early, so the Inspector-assigned references
            // are kept unchanged.
            return;
        }

        Transform root = statusCanvasObj.transform;

        microphoneUnmuted = root.Find("StatusDisplay/MicConnection/Mic(Connected)")?.gameObject;
        microphoneMuted = root.Find("StatusDisplay/MicConnection/Mic(Disconnected)")?.gameObject;

        networkConnected = root.Find("StatusDisplay/WifiConnection/Connected")?.gameObject;
        networkDisconnected = root.Find("StatusDisplay/WifiConnection/Disconnected")?.gameObject;

        livekitAgentConnected = root.Find("StatusDisplay/NetworkStatus/Maximum")?.gameObject;
        livekitAgentDisconnected = root.Find("StatusDisplay/NetworkStatus/NoSignal")?.gameObject;
    }

    private void Update()
    {
        timer += Time.deltaTime;

        if (timer >= checkInterval)
        {
            timer = 0f;
            CheckNetwork();
        }
    }

    private void CheckNetwork()
    {
        if (Application.internetReachability == NetworkReachability.NotReachable)
        {
            SetNetworkStatus("disconnected");
        }
        else
        {
            SetNetworkStatus("connected");
        }
    }
    
    public void SetNetworkStatus(string status)
    {
        networkConnected.SetActive(false); 
        networkDisconnected.SetActive(false);

        // A status other than the two exact lowercase strings leaves both network indicators
        // hidden.
        switch (status)
        {
            case "connected":
                networkConnected.SetActive(true);
                break;
            case "disconnected":
                networkDisconnected.SetActive(true);
                break;
        }
    }
    
    public void SetLiveKitAgentStatus(bool isAgentConnected)
    {
        livekitAgentConnected.SetActive(false);
        livekitAgentDisconnected.SetActive(false);

        if (isAgentConnected)
        {
            livekitAgentConnected.SetActive(true);
        }
        else
        {
            livekitAgentDisconnected.SetActive(true);
        }
    }

    public void SetMicrophoneStatus(bool isMuted)
    {
        CustomLogger.Log(this, $"Updating mic state: Muted = {isMuted}", loggerColor);
        microphoneUnmuted.SetActive(!isMuted);
        microphoneMuted.SetActive(isMuted);
    }

    void OnDestroy()
    {
    }
}
