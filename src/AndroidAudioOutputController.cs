/*
 * Lets an Android user pick which audio output device the app prefers, through a TMP dropdown
 * backed by a Java plugin class called over JNI. Start checks the platform and API level, loads
 * the plugin through InitializePlugin, registers for device-change messages and fills the list.
 * After that, RefreshOutputDeviceList rebuilds _availableOutputDevices and PopulateDropdown
 * mirrors it into the dropdown by index. The user's choice goes to the plugin through
 * OnDropdownSelectionChanged, while plugin messages arrive in OnOutputDevicesChangedCallback.
 * _currentSelectedDeviceId is shared by all of these so a selection survives each rebuild, and id
 * 0 stands for the System Default entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TMPro;

public class AndroidAudioOutputController : MonoBehaviour
{
    private const string PLUGIN_CLASS_NAME = "com.example.audiooutputplugin.AudioOutputPluginInstance"; 

    /// <summary>
    /// JNI handles to the plugin class and the Unity activity; they are disposed in OnDestroy, and
    /// also in InitializePlugin's catch block if setup throws.
    /// </summary>
    private AndroidJavaClass _pluginClass;
    private AndroidJavaObject _unityActivity;

    [Tooltip("TMP_Dropdown to display available audio output devices.")]
    public TMP_Dropdown outputDeviceDropdown;

    /// <summary>
    /// Device entries in dropdown order: option index i shows entry i, so dropdown indexes and list
    /// positions are interchangeable; the first entry is normally the System Default placeholder
    /// with id 0.
    /// </summary>
    private List<JavaOutputDevice> _availableOutputDevices = new List<JavaOutputDevice>();
    /// <summary>
    /// Stored as an id rather than an index because a refresh can reorder or drop entries; 0 means
    /// System Default.
    /// </summary>
    private int _currentSelectedDeviceId = 0; 
    private bool _isAndroidPlatform = false; 
    /// <summary>
    /// Set true only when InitializePlugin succeeds; Start, RefreshOutputDeviceList,
    /// OnDropdownSelectionChanged and OnDestroy check it before touching the plugin.
    /// </summary>
    private bool _isPluginInitializedAndReady = false;

    void Start()
    {
        _isAndroidPlatform = Application.platform == RuntimePlatform.Android;

        // Off Android the method returns before the dropdown listener is registered, so the
        // disabled dropdown never leads to plugin calls.
        if (!_isAndroidPlatform)
        {
            LogWarning("Not on Android. Audio output control plugin disabled.");
            Utils.CustomLogger.Log(this, $"Output: System Default (Non-Android)");
            if (outputDeviceDropdown != null) outputDeviceDropdown.interactable = false;
            return;
        }

        int sdkInt = GetAndroidSDKInt();
        LogInfo("Current Android API Level (SDK_INT): " + sdkInt);

        // For a known level below 23 the dropdown is disabled, but plugin initialization still
        // runs below; the later sdkInt test then skips listening and listing for such levels.
        if (sdkInt < 23 && sdkInt != 0) // 0 means failed to get, so we can't be sure of < 23
        {
            LogWarning($"Android API {sdkInt} < 23. Advanced output control may be limited or unavailable. Using system default.");
            Utils.CustomLogger.Log(this, $"Output: System Default (API {sdkInt})");
            if (outputDeviceDropdown != null) outputDeviceDropdown.interactable = false;
            _isPluginInitializedAndReady = false;
        }

        InitializePlugin();

        if (_isPluginInitializedAndReady)
        {
            if (sdkInt == 0 || sdkInt >= 23) // Proceed if SDK check was successful and >= 23
            {
                // Hands the plugin this GameObject's name and the name of
                // OnOutputDevicesChangedCallback, which receives the string messages handled
                // further down.
                _pluginClass.CallStatic("SetDeviceChangeCallback", this.gameObject.name, "OnOutputDevicesChangedCallback"); // Reuses the same callback signature
                _pluginClass.CallStatic("StartDeviceChangeListening");
                // First load of the list; later loads are triggered by plugin messages or by
                // calling this public method again.
                RefreshOutputDeviceList(); 
            }
            else
            {
                LogWarning("Plugin initialized, but advanced output features require API 23+.");
            }
        }
        else
        {
            Utils.CustomLogger.Log(this, $"Output: Plugin Init Failed");
            if (outputDeviceDropdown != null) outputDeviceDropdown.interactable = false;
        }

        if (outputDeviceDropdown != null)
        {
            // Registered even when the dropdown is disabled; OnDropdownSelectionChanged returns
            // early itself if the plugin is not ready.
            outputDeviceDropdown.onValueChanged.AddListener(OnDropdownSelectionChanged);
        }
    }

    private void InitializePlugin()
    {
        try
        {
            // The current activity is read from UnityPlayer's static field and passed to the
            // plugin through receiveUnityActivity before Start makes any other plugin call.
            using (AndroidJavaClass unityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer"))
            {
                _unityActivity = unityPlayer.GetStatic<AndroidJavaObject>("currentActivity");
            }

            _pluginClass = new AndroidJavaClass(PLUGIN_CLASS_NAME);

            if (_pluginClass == null)
            {
                throw new Exception("Failed to load plugin class: " + PLUGIN_CLASS_NAME);
            }
            // No need to pass callback here if SetDeviceChangeCallback is called separately
            _pluginClass.CallStatic("receiveUnityActivity", _unityActivity); 
            _isPluginInitializedAndReady = true;
            LogInfo("Audio Output Plugin Initialized successfully.");
            Utils.CustomLogger.Log(this, $"Output Control: Initialized");
        }
        catch (Exception e)
        {
            LogError("Error initializing Audio Output Plugin: " + e.ToString());
            Utils.CustomLogger.Log(this, $"Output: Plugin Init Error!");
            _isPluginInitializedAndReady = false;
            // Releases whichever JNI handles were obtained before the exception.
            _pluginClass?.Dispose();
            _unityActivity?.Dispose();
        }
    }

    /// <summary>
    /// Returns Build.VERSION.SDK_INT, or 0 when not on Android or when the JNI read throws; Start
    /// treats 0 as unknown and carries on.
    /// </summary>
    private int GetAndroidSDKInt()
    {
        if (Application.platform == RuntimePlatform.Android)
        {
            try
            {
                using (AndroidJavaClass version = new AndroidJavaClass("android.os.Build$VERSION"))
                {
                    return version.GetStatic<int>("SDK_INT");
                }
            }
            catch (Exception e)
            {
                LogError("Failed to get Android SDK_INT: " + e.Message);
                return 0; // Indicate error
            }
        }
        return 0; // Not Android
    }

    /// <summary>
    /// Rebuilds _availableOutputDevices from the plugin's GetOutputDeviceList and re-selects the
    /// previously chosen id. The rebuilt list starts with a System Default entry with id 0,
    /// followed by the plugin's devices in the order returned.
    /// </summary>
    public void RefreshOutputDeviceList()
    {
        if (!_isPluginInitializedAndReady)
        {
            LogWarning("Cannot refresh output list: Plugin not ready.");
            _availableOutputDevices.Clear();
            // Without the plugin the list holds one id-0 placeholder, so PopulateDropdown still
            // finds id 0 if the stored id is missing.
            _availableOutputDevices.Add(new JavaOutputDevice { id = 0, name = "Plugin Not Ready", displayName = "Plugin Not Ready", type = 0 });
            PopulateDropdown(_currentSelectedDeviceId);
            return;
        }
        LogInfo("Refreshing output device list...");
        // Saved before Clear so the same device can be re-selected by id after the rebuild, even
        // if its position changed.
        int previouslySelectedId = _currentSelectedDeviceId;
        _availableOutputDevices.Clear();

        try
        {
            AndroidJavaObject deviceListJava = _pluginClass.CallStatic<AndroidJavaObject>("GetOutputDeviceList");

            if (deviceListJava == null)
            {
                LogError("GetOutputDeviceList from plugin returned null JavaObject.");
                _availableOutputDevices.Add(new JavaOutputDevice { id = 0, name = "Error: Null List", displayName = "Error: Null List", type = 0 });
                PopulateDropdown(previouslySelectedId);
                return;
            }

            // The Java array is converted to per-element wrappers; the array wrapper is disposed
            // at once, and each element after its fields are read.
            AndroidJavaObject[] deviceArray = AndroidJNIHelper.ConvertFromJNIArray<AndroidJavaObject[]>(deviceListJava.GetRawObject());
            deviceListJava.Dispose();

            _availableOutputDevices.Add(new JavaOutputDevice { id = 0, name = "System Default", displayName = "System Default", type = 0 });

            if (deviceArray != null && deviceArray.Length > 0)
            {
                // A lone entry whose name contains "Error:" or "Legacy API" is a status message
                // rather than a device: its text replaces the default entry's labels, nothing else
                // is listed and System Default is selected.
                if (deviceArray.Length == 1 && (deviceArray[0].Get<string>("name").Contains("Error:") || deviceArray[0].Get<string>("name").Contains("Legacy API")))
                {
                    _availableOutputDevices[0].name = deviceArray[0].Get<string>("name");
                    _availableOutputDevices[0].displayName = deviceArray[0].Get<string>("name");
                    LogWarning("Plugin reported: " + deviceArray[0].Get<string>("name"));
                    deviceArray[0].Dispose();
                    PopulateDropdown(0); // Force System Default
                    return; // Exit if plugin indicated an issue
                }

                foreach (var deviceJavaObject in deviceArray)
                {
                    if (deviceJavaObject != null)
                    {
                        JavaOutputDevice device = new JavaOutputDevice();
                        device.id = deviceJavaObject.Get<int>("id");
                        string rawName = deviceJavaObject.Get<string>("name");
                        device.name = rawName;
                        device.type = deviceJavaObject.Get<int>("type");

                        // A name already in the list under another id gets a suffix of short type
                        // and the id's last two digits. Example: "USB Audio" with id 5 and then id
                        // 105, both type 11: the first keeps "USB Audio", the second becomes "USB
                        // Audio (USB Dev #5)" since 105 % 100 = 5. The default entry counts too,
                        // so a device named "System Default" is suffixed.
                        if (_availableOutputDevices.Count(d => d.name == rawName && d.id != device.id) > 0 ||
                            _availableOutputDevices.Any(d => d.name == rawName && d.id != device.id && d.type == device.type))
                        {
                            device.displayName = $"{rawName} ({GetDeviceTypeShortString(device.type)} #{device.id % 100})";
                        }
                        else
                        {
                            device.displayName = rawName;
                        }
                        _availableOutputDevices.Add(device);
                        deviceJavaObject.Dispose();
                    }
                }
            }
        }
        catch (Exception e)
        {
            LogError("Exception getting or processing output device list: " + e.ToString());
            // If the failure came before the default entry was added, one is inserted at index 0;
            // the selection resets to 0 so a half-built list does not keep an old choice.
            if (!_availableOutputDevices.Any(d => d.id == 0)) 
            {
                _availableOutputDevices.Insert(0, new JavaOutputDevice { id = 0, name = "System Default (Error)", displayName = "System Default (Error)", type = 0 });
            }
            previouslySelectedId = 0; 
        }
        PopulateDropdown(previouslySelectedId);
        LogInfo($"Output device list refreshed. {_availableOutputDevices.Count(d => d.id != 0)} specific devices listed."); // Count non-default
    }

    /// <summary>
    /// Maps a device type code to the short label used in duplicate-name suffixes; unlisted codes
    /// give "Dev".
    /// </summary>
    private string GetDeviceTypeShortString(int type) { 
        switch (type)
        {
            case 1: return "Earpiece"; // TYPE_BUILTIN_EARPIECE
            case 2: return "Speaker"; // TYPE_BUILTIN_SPEAKER
            case 3: return "WiredHS"; // TYPE_WIRED_HEADSET
            case 4: return "Headphones"; // TYPE_WIRED_HEADPHONES
            case 7: return "BT SCO"; // TYPE_BLUETOOTH_SCO
            case 8: return "BT A2DP"; // TYPE_BLUETOOTH_A2DP
            case 11: return "USB Dev"; // TYPE_USB_DEVICE
            case 12: return "USB HS"; // TYPE_USB_HEADSET
            default: return "Dev";
        }
     }

    /// <summary>
    /// Replaces all options with displayName values in list order, then selects the entry with
    /// idToSelect, falling back to the id-0 entry and then to index 0. SetValueWithoutNotify keeps
    /// OnDropdownSelectionChanged from firing, so a refresh never triggers a plugin call. Example:
    /// with ids [0, 2, 7], idToSelect 7 selects index 2, and idToSelect 9 selects index 0.
    /// </summary>
    private void PopulateDropdown(int idToSelect)
    {
        if (outputDeviceDropdown == null)
        {
            return;
        }

        outputDeviceDropdown.ClearOptions();
        List<TMP_Dropdown.OptionData> options = _availableOutputDevices
            .Select(d => new TMP_Dropdown.OptionData(d.displayName))
            .ToList();
        outputDeviceDropdown.AddOptions(options);

        int indexToSelect = _availableOutputDevices.FindIndex(d => d.id == idToSelect);
        if (indexToSelect < 0)
        {
            LogInfo($"Device ID {idToSelect} not found in current list. Defaulting to 'System Default'.");
            indexToSelect = _availableOutputDevices.FindIndex(d => d.id == 0); // Find "System Default"
            if (indexToSelect < 0) indexToSelect = 0; // Fallback to first if even that's not there (shouldn't happen)
        }
        
        // The stored id follows what is actually shown, so a device that vanished between
        // refreshes resets the choice to System Default.
        _currentSelectedDeviceId = _availableOutputDevices[indexToSelect].id;

        if (indexToSelect >= 0 && indexToSelect < outputDeviceDropdown.options.Count)
        {
            outputDeviceDropdown.SetValueWithoutNotify(indexToSelect);
        }
        else if (outputDeviceDropdown.options.Count > 0)
        {
            outputDeviceDropdown.SetValueWithoutNotify(0); // Default to first option (System Default)
            _currentSelectedDeviceId = _availableOutputDevices.Count > 0 ? _availableOutputDevices[0].id : 0; 
        }
        LogInfo($"Dropdown populated. Current selection: '{_availableOutputDevices[outputDeviceDropdown.value].displayName}' (ID: {_currentSelectedDeviceId})");
    }

    /// <summary>
    /// The index maps straight into _availableOutputDevices because PopulateDropdown built the
    /// options from it in order. The stored id changes only when SetPreferredOutputDevice returns
    /// true; on false the dropdown is moved back, without notify, to the stored device, else System
    /// Default, else the first entry.
    /// </summary>
    private void OnDropdownSelectionChanged(int index)
    {
        if (!_isPluginInitializedAndReady || index < 0 || index >= _availableOutputDevices.Count)
        {
            return;
        }

        JavaOutputDevice selectedDevice = _availableOutputDevices[index];
        LogInfo($"User selected: {selectedDevice.displayName} (ID: {selectedDevice.id}) for output.");

        if (_pluginClass.CallStatic<bool>("SetPreferredOutputDevice", selectedDevice.id))
        {
            _currentSelectedDeviceId = selectedDevice.id; 
            LogInfo($"Plugin call to set preferred output to '{selectedDevice.displayName}' (ID: {selectedDevice.id}) succeeded.");
            Utils.CustomLogger.Log(this, $"Output: {selectedDevice.displayName}");
        }
        else
        {
            LogError($"Plugin call to set preferred output to '{selectedDevice.displayName}' (ID: {selectedDevice.id}) FAILED.");
            Utils.CustomLogger.Log(this, $"Error setting: {selectedDevice.displayName}");
            int currentIndex = _availableOutputDevices.FindIndex(d => d.id == _currentSelectedDeviceId);
            if(currentIndex < 0) currentIndex = _availableOutputDevices.FindIndex(d => d.id == 0); 
            if(currentIndex < 0) currentIndex = 0;
            if (outputDeviceDropdown.value != currentIndex) {
                 outputDeviceDropdown.SetValueWithoutNotify(currentIndex);
            }
        }
    }

    /// <summary>
    /// Messages starting with "OutputDeviceSet:" need no work; "OutputDevicePreferenceCleared"
    /// moves the selection to System Default without rebuilding; any other message,
    /// "OutputDevicesChanged:PreferredLost" included, rebuilds the whole list. After a lost device
    /// the rebuild no longer finds its id, so PopulateDropdown falls back to System Default.
    /// </summary>
    public void OnOutputDevicesChangedCallback(string message)
    {
        LogInfo("Android Callback from Plugin: Output devices changed - \"" + message + "\"");
        bool fullRefreshNeeded = true;
        if (message.StartsWith("OutputDeviceSet:"))
        {
            fullRefreshNeeded = false;
        }
        else if (message == "OutputDevicePreferenceCleared")
        {
             LogInfo("Plugin confirmed output preference cleared (now System Default).");
             _currentSelectedDeviceId = 0;
             int defaultIndex = _availableOutputDevices.FindIndex(d => d.id == 0);
             if (defaultIndex >= 0 && outputDeviceDropdown != null && outputDeviceDropdown.value != defaultIndex) {
                 outputDeviceDropdown.SetValueWithoutNotify(defaultIndex);
                 Utils.CustomLogger.Log(this, $"Output: System Default");
             }
             fullRefreshNeeded = false; 
        }

        if (fullRefreshNeeded)
        {
            LogInfo("Full device list refresh triggered by callback.");
            RefreshOutputDeviceList();
        }
        
        if (message == "OutputDevicesChanged:PreferredLost") {
            LogWarning("Preferred output device was lost. Fallback to System Default should have occurred during refresh.");
            Utils.CustomLogger.Log(this, $"Preferred output lost. Using Default.");
        } else if (fullRefreshNeeded) {
             Utils.CustomLogger.Log(this, $"Output devices updated.");
        }
    }

    /// <summary>
    /// Listening is stopped and cleanup requested only if setup succeeded, and before the handles
    /// are disposed, since those calls go through _pluginClass.
    /// </summary>
    void OnDestroy()
    {
        if (_isPluginInitializedAndReady && _pluginClass != null)
        {
            LogInfo("Stopping device change listening and calling plugin cleanup.");
            _pluginClass.CallStatic("StopDeviceChangeListening");
            _pluginClass.CallStatic("OnPluginCleanup");
        }
        _pluginClass?.Dispose();
        _unityActivity?.Dispose();
        _isPluginInitializedAndReady = false;
    }

    /// <summary>
    /// Each console line gets the same tag prefix so this controller's output can be filtered.
    /// </summary>
    private void LogInfo(string message) { Debug.Log("[AudioOutputCTRL] " + message); }
    private void LogWarning(string message) { Debug.LogWarning("[AudioOutputCTRL] " + message); }
    private void LogError(string message) { Debug.LogError("[AudioOutputCTRL] " + message); }
}
