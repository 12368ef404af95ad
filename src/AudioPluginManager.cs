/*
 * Logs lifecycle events, device callbacks and switch requests to the Unity console and an
 * on-screen text, and makes no Android calls: each request method only reports that it was
 * skipped. The four device callbacks each log their message and call
 * RefreshAndPopulateDeviceDropdown, which turns the dropdown's parent container on and then off
 * again, so the device UI ends hidden. Awake hides and disables that container and registers a
 * selection listener that only logs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TMPro; // Required for TMP_Dropdown

// Define a class to represent the device data from Java
[System.Serializable]
public class AudioDeviceItem
{
    public int id;
    public string name;
    public int type;
}

public class AudioPluginManager : MonoBehaviour
{
    private const string PluginPackageName = "com.example.unityoutputplugin.UnityOutputPlugin";
    
    private static AndroidJavaClass pluginClass;
    private static AndroidJavaObject currentActivity;

    public TMP_Text outputText;
    [Tooltip("Dropdown to display available audio devices and allow user selection.")]
    public TMP_Dropdown availableDevicesDropdown;

    private bool isDropdownProgrammaticallyChanging = false; // Flag to prevent event loops

    void Awake()
    {
        LogToUnityConsoleAndUI("[AudioPluginManager] Awake - Initializing Android plugin.");

        LogToUnityConsoleAndUI("[AudioPluginManager] Not running on Android platform or in Editor. Plugin calls will be skipped.");

        if (availableDevicesDropdown != null)
        {
            // Hiding the parent rather than the dropdown alone takes the whole surrounding
            // container out of view.
            availableDevicesDropdown.transform.parent.gameObject.SetActive(false);
            availableDevicesDropdown.interactable = false;
        }

        if (availableDevicesDropdown != null)
        {
            availableDevicesDropdown.onValueChanged.AddListener(OnDropdownDeviceSelected);
        }
    }

    /// <summary>
    /// The device callbacks are public methods taking one string, the shape Unity's message sending
    /// from Java can call; each logs its message and refreshes.
    /// </summary>
    public void OnAudioDeviceConnected(string fullMessage)
    {
        LogToUnityConsoleAndUI("[AudioPluginManager] OnAudioDeviceConnected:\n" + fullMessage);
        RefreshAndPopulateDeviceDropdown();
    }

    public void OnAudioDeviceDisconnected(string fullMessage)
    {
        LogToUnityConsoleAndUI("[AudioPluginManager] OnAudioDeviceDisconnected:\n" + fullMessage);
        RefreshAndPopulateDeviceDropdown();
    }

    public void OnAudioRoutingChanged(string message)
    {
        LogToUnityConsoleAndUI("[AudioPluginManager] OnAudioRoutingChanged: " + message);
        RefreshAndPopulateDeviceDropdown();
    }

    public void OnAudioSwitchAttempted(string fullMessage)
    {
        LogToUnityConsoleAndUI("[AudioPluginManager] OnAudioSwitchAttempted:\n" + fullMessage);
        RefreshAndPopulateDeviceDropdown();
    }

    private List<AudioDeviceItem> currentDeviceList = new List<AudioDeviceItem>();

    public void RefreshAndPopulateDeviceDropdown()
    {
        // The parent is checked for null because a dropdown at the scene root has none.
        if (availableDevicesDropdown != null && availableDevicesDropdown.transform.parent != null && !availableDevicesDropdown.transform.parent.gameObject.activeSelf)
        {
            LogToUnityConsoleAndUI("[AudioPluginManager] Re-activating device selection UI for refresh.");
            availableDevicesDropdown.transform.parent.gameObject.SetActive(true);
        }

        // Whatever the block above did, the container is hidden again here, so every refresh ends
        // with the device UI inactive.
        LogToUnityConsoleAndUI("[AudioPluginManager] Not on Android. Hiding device selection UI.");
        if (availableDevicesDropdown != null && availableDevicesDropdown.transform.parent != null)
        {
            availableDevicesDropdown.transform.parent.gameObject.SetActive(false);
        }
    }

    private void OnDropdownDeviceSelected(int index)
    {
        // Returns early while the flag is set, so option changes made by code are not treated as
        // user picks.
        if (isDropdownProgrammaticallyChanging) return;
        LogToUnityConsoleAndUI("[AudioPluginManager] Not on Android. Device switch from dropdown skipped.");
    }

    /// <summary>
    /// Each switch request only logs that it was skipped; no routing change is made.
    /// </summary>
    public void RequestSwitchToBluetooth()
    {
        LogToUnityConsoleAndUI("[AudioPluginManager] Not on Android. SwitchToBluetooth skipped.");
    }

    public void RequestSwitchToWired() 
    {
        LogToUnityConsoleAndUI("[AudioPluginManager] Not on Android. SwitchToWired skipped.");
    }

    public void RequestSwitchToSpeaker()
    {
        LogToUnityConsoleAndUI("[AudioPluginManager] Not on Android. SwitchToSpeaker skipped.");
    }

    public void LogCurrentOutputDeviceState() {
        LogToUnityConsoleAndUI("[AudioPluginManager] LogCurrentOutputDeviceState: Not on Android or in Editor.");
    }
    
    public void LogAllInputAndOutputDevices() {
        LogToUnityConsoleAndUI("[AudioPluginManager] LogAllInputAndOutputDevices: Not on Android or in Editor.");
    }

    /// <summary>
    /// Only logs; no shutdown call or JNI release happens here.
    /// </summary>
    void OnDestroy()
    {
        LogToUnityConsoleAndUI("[AudioPluginManager] OnDestroy - Requesting plugin shutdown.");
        
        LogToUnityConsoleAndUI("[AudioPluginManager] OnDestroy - Plugin shutdown requested.");
    }

    private void CleanUpAndroidObjects()
    {
    }

    /// <summary>
    /// Writes to the Unity console, as an error when isError is true, and prepends a local-time
    /// stamped line to outputText so the newest entry is on top.
    /// </summary>
    private void LogToUnityConsoleAndUI(string message, bool isError = false)
    {
        if (isError)
            Debug.LogError(message);
        else
            Debug.Log(message);

        if (outputText != null)
        {
            string newUiText = System.DateTime.Now.ToString("HH:mm:ss") + ": " + message + "\n" + outputText.text;
            // Keeps the first 5000 characters, so the oldest lines are cut. Example: 4990 existing
            // characters plus a 30-character new line make 5020, and the last 20 are dropped.
            if (newUiText.Length > 5000)
            {
                newUiText = newUiText.Substring(0, 5000);
            }
            outputText.text = newUiText;
        }
    }
}
