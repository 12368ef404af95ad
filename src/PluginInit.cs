using UnityEngine;
using UnityEngine.UI;
using TMPro; // Or UnityEngine.UI.Dropdown if you're using the standard one
using System.Collections.Generic;
using System.Collections.Concurrent; // For thread-safe queue
using System.Linq;

[System.Serializable]
public class JavaOutputDevice
{
    public int id;
    public string name;
    public int type;
    public string displayName;

    public override string ToString()
    {
        return displayName + " (ID: " + id + ", Type: " + type + ")";
    }
}

public class PluginInit : MonoBehaviour
{
    // --- Plugin References ---
    private AndroidJavaClass _unityClass;
    private AndroidJavaObject _unityActivity;
    private AndroidJavaObject _pluginInstance;

    // --- Plugin Constants ---
    private const string PLUGIN_NAME = "com.example.unitymicrophoneplugin.PluginInstance";
    private const string LEGACY_DEFAULT_MIC_NAME_FROM_PLUGIN = "LEGACY_DEFAULT_MICROPHONE";
    private const string PLUGIN_ERROR_PREFIX = "Error:";

    // --- Plugin State ---
    private bool _isAndroidPlatform;
    private bool _isPluginInitializedCorrectly;

    [Header("Audio Components")]
    public AudioSource audioSource; // Reference to your AudioSource component
    public TMP_Dropdown microphoneDropdown; // Assign your TMP_Dropdown UI element

    [Header("UI Display")]
    public TMP_Text statusText; // Optional: For showing general status messages
    public TMP_Text rawPluginMicListText; // Optional: For debugging the raw list from plugin

    // --- Microphone Management ---
    private List<string> _availableMicrophoneNames = new List<string>();
    private string _currentSelectedPluginDeviceName; // Name of the device selected by the Unity user
    private bool _isCurrentlyStreamingByPlugin;

    // --- Audio Streaming State ---
    [Header("Streaming Config")]
    public int streamSampleRate = 44100; // Default, can be requested from plugin via GetPreferredSampleRate
    public int streamChannels = 1;       // 1 for Mono, 2 for Stereo. Plugin should try to match.
    public int androidPluginBufferMs = 100; // Latency hint for plugin (100ms)
    public int unityAudioClipSeconds = 2; // How many seconds of audio Unity should buffer

    // --- Audio Streaming State ---
    private int _totalSamplesInClip;           // Total samples Unity's AudioClip can hold
    private AudioClip _streamingAudioClip;
    private int _audioClipWritePositionSamples = 0; // How much data has been written into the logical AudioClip
    private float[] _conversionBufferFloat;    // To convert 16-bit PCM to float for Unity
    private ConcurrentQueue<float[]> _csharpAudioFloatQueue = new ConcurrentQueue<float[]>();
    private float[] _pendingLeftoverSamples;   // The uncopied tail of the last chunk, played first next time
    private readonly object _audioProcessingLock = new object();
    private volatile bool _pluginHasNewAudioData = false; // Flag set by Android callback

    void Start()
    {
        _isAndroidPlatform = Application.platform == RuntimePlatform.Android;

        if (audioSource == null)
        {
            Debug.LogError("[PluginInit] AudioSource is not assigned!");
        }

        if (microphoneDropdown == null)
        {
            Debug.LogError("[PluginInit] Microphone Dropdown is not assigned!");
        }
        else
        {
            microphoneDropdown.onValueChanged.AddListener(OnMicrophoneSelectionChanged);
        }

        InitializePlugin();
        if (_isPluginInitializedCorrectly)
        {
            // The list is filled before device-change listening begins, so the first callback
            // always has a populated dropdown to refresh.
            RefreshMicrophoneListAndUI(); // Initial refresh and UI setup
            // Callbacks are delivered by GameObject name, so renaming this object breaks both
            // device-change and audio notifications.
            _pluginInstance.Call("SetDeviceChangeCallback", gameObject.name, "OnMicrophoneDevicesChangedCallback");
            _pluginInstance.Call("SetAudioDataCallback", gameObject.name, "OnPluginAudioDataReadyCallback");
            _pluginInstance.Call("StartDeviceChangeListening");
            Debug.Log("[PluginInit] Plugin ready. Callbacks set for device changes and audio data.");
            return;
        }

        UpdateStatusText(_isAndroidPlatform ? "Android Plugin Error. Streaming disabled." : "Not on Android. Streaming disabled.");
        ClearMicrophoneDropdown();
        if (microphoneDropdown != null) microphoneDropdown.interactable = false;
    }

    private void InitializePlugin()
    {
        if (!_isAndroidPlatform)
        {
            Debug.Log("[PluginInit] Not on Android. Plugin functionality will be disabled.");
            _isPluginInitializedCorrectly = false;
            return;
        }

        try
        {
            // Get Unity Player and Current Activity
            _unityClass = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
            if (_unityClass == null)
            {
                throw new System.Exception("Failed to get UnityPlayer class.");
            }
            _unityActivity = _unityClass.GetStatic<AndroidJavaObject>("currentActivity");
            if (_unityActivity == null)
            {
                throw new System.Exception("Failed to get currentActivity.");
            }

            // Check if plugin class exists
            using (var pluginClass = new AndroidJavaClass(PLUGIN_NAME))
            {
                if (pluginClass == null)
                {
                    throw new System.Exception($"Plugin class '{PLUGIN_NAME}' not found.");
                }
            }

            // Create instance of the plugin (public constructor)
            _pluginInstance = new AndroidJavaObject(PLUGIN_NAME);
            if (_pluginInstance == null)
            {
                throw new System.Exception($"Failed to create instance of plugin: {PLUGIN_NAME}");
            }
            
            // Call static method receiveUnityActivity on the plugin
            using (var pluginClass = new AndroidJavaClass(PLUGIN_NAME))
            {
                 // The activity is handed over through a static method on the class, not on the
                 // instance just created.
                 pluginClass.CallStatic("receiveUnityActivity", _unityActivity);
            }

            Debug.Log("[PluginInit] Plugin initialized successfully and activity passed.");
            _isPluginInitializedCorrectly = true;
        }
        catch (System.Exception e)
        {
            Debug.LogError("[PluginInit] Error initializing plugin: " + e.Message + "\n" + e.StackTrace);
            // The on-screen message is cut to at most 50 characters; the full text and stack trace
            // go only to the log.
            UpdateStatusText("Error initializing plugin: " + e.Message.Substring(0, Mathf.Min(e.Message.Length, 50)));
            _isPluginInitializedCorrectly = false;
            // Any Java objects already created are released here so a half-built setup is never
            // used later.
            CleanUpAndroidObjects(); // Clean up partially initialized objects
        }
    }

    // This method will be called from the plugin via UnitySendMessage
    public void OnMicrophoneDevicesChangedCallback(string message)
    {
        Debug.Log($"[PluginInit] Android Callback: Microphone devices changed - {message}. Refreshing list.");
        RefreshMicrophoneListAndUI();
    }
    
    // This method will be called from the plugin via UnitySendMessage when new PCM data is available
    public void OnPluginAudioDataReadyCallback(string message) {
        if (!_isCurrentlyStreamingByPlugin || _pluginInstance == null) {
            return;
        }

        // Get the chunk as byte[] directly from AndroidJavaObject return
        byte[] sc16leChunk = _pluginInstance.Call<byte[]>("GetAudioChunk");

        if (sc16leChunk != null && sc16leChunk.Length > 0) {
            // Whole frames only: with 2 bytes per sample and stereo, a 1002-byte chunk gives 250
            // frames and the last 2 bytes are dropped. A chunk smaller than one frame yields
            // nothing.
            int numSamplesPerChannel = sc16leChunk.Length / (2 * streamChannels);
            if (numSamplesPerChannel == 0) return;

            float[] floatSamples = new float[numSamplesPerChannel * streamChannels];
            int byteIndex = 0;
            for (int i = 0; i < floatSamples.Length; i++) {
                // Samples are signed 16-bit little-endian: low byte first, high byte shifted up,
                // and the cast to short restores the sign. Bytes 0x00,0x80 give -32768, which
                // divides to exactly -1.0f; the largest positive value 32767 gives just under
                // 1.0f.
                short sampleShort = (short)(sc16leChunk[byteIndex++] | (sc16leChunk[byteIndex++] << 8));
                // Dividing by 32768 rather than 32767 keeps every value inside [-1, 1).
                floatSamples[i] = sampleShort / 32768.0f;
            }
            
            // Enqueue for local playback
            _csharpAudioFloatQueue.Enqueue(floatSamples);
            Debug.Log($"Enqueued {floatSamples.Length} float samples. Queue size: {_csharpAudioFloatQueue.Count}");
        }
    }

    // Called by Unity's AudioSource when it needs more data with float[] buffer
    void OnAudioClipRead(float[] data) {
        Debug.Log($"PCMReaderCallback called, Unity wants {data.Length} samples.");
        int samplesRequestedByUnity = data.Length;
        int samplesSuppliedToUnity = 0;

        while (samplesSuppliedToUnity < samplesRequestedByUnity) 
        {
            // A leftover from the previous call is used before anything new is dequeued.
            float[] audioChunkFromQueue = _pendingLeftoverSamples;
            _pendingLeftoverSamples = null;
            // This runs on Unity's audio thread while chunks are enqueued from the main thread,
            // which is why the queue is a ConcurrentQueue.
            bool dataAvailable = audioChunkFromQueue != null || _csharpAudioFloatQueue.TryDequeue(out audioChunkFromQueue);

            if (dataAvailable) 
            {
                // When a chunk holds more than Unity still wants, only the part that fits is
                // copied and the rest is kept for the next call.
                int samplesToCopy = Mathf.Min(samplesRequestedByUnity - samplesSuppliedToUnity, audioChunkFromQueue.Length);
                
                // Copy float values
                System.Array.Copy(audioChunkFromQueue, 0, data, samplesSuppliedToUnity, samplesToCopy);
                samplesSuppliedToUnity += samplesToCopy;
                if (samplesToCopy < audioChunkFromQueue.Length) _pendingLeftoverSamples = audioChunkFromQueue[samplesToCopy..];
                Debug.Log($"Dequeued {audioChunkFromQueue.Length} float samples. Copied {samplesToCopy}. Samples written this call: {samplesSuppliedToUnity}.");
            } 
            else 
            {
                // Fill remaining with silence
                for (int i = samplesSuppliedToUnity; i < samplesRequestedByUnity; i++) 
                {
                    data[i] = 0.0f; // Silence for float
                }
                return; // Exit loop on underrun
            }
        }
    }

    // Required for AudioClip.Create's setPositionCallback
    void OnAudioClipSetPosition(int newPosition) {
    }
    
    // --- Microphone List and UI Management ---
    private void RefreshMicrophoneListAndUI()
    {
        if (!_isAndroidPlatform) { ClearMicrophoneDropdown(); return; } // Ensure dropdown is cleared if not on Android

        if (!_isPluginInitializedCorrectly || _pluginInstance == null)
        {
            Debug.LogError("[PluginInit] Plugin not initialized. Cannot refresh microphone list.");
            UpdateStatusText("Error: Plugin not ready for refresh.");
            ClearMicrophoneDropdown();
            return;
        }

        Debug.Log("[PluginInit] Refreshing microphone list from Android plugin...");
        // The list is emptied first; if the plugin call fails, the result is an empty list rather
        // than a stale one.
        _availableMicrophoneNames.Clear();
        string[] deviceNamesFromPlugin = null;

        try 
        {
            // _pluginInstance is AndroidJavaObject of com.example.unitymicrophoneplugin.PluginInstance
            AndroidJavaObject deviceListResult = _pluginInstance.Call<AndroidJavaObject>("GetMicrophoneList");
            if (deviceListResult == null)
            {
                Debug.LogError("[PluginInit] GetMicrophoneList from plugin returned null JavaObject.");
                UpdateRawPluginMicListDebug(new string[] { "Error: Plugin returned null JavaObject." }); // Show error in debug UI
            }
            else
            {
                // Convert the returned AndroidJavaObject (which should be a String[])
                deviceNamesFromPlugin = AndroidJNIHelper.ConvertFromJNIArray<string[]>(deviceListResult.GetRawObject());
                deviceListResult.Dispose(); // Dispose the JavaObject for the array itself

                if (deviceNamesFromPlugin != null && deviceNamesFromPlugin.Length > 0)
                {
                    // Check if it's an error message passed as an array
                    if (deviceNamesFromPlugin.Length == 1 && deviceNamesFromPlugin[0].StartsWith(PLUGIN_ERROR_PREFIX))
                    {
                         Debug.LogError($"[PluginInit] Plugin returned an error: {deviceNamesFromPlugin[0]}");
                         UpdateRawPluginMicListDebug(new string[] { "Plugin Error: " + deviceNamesFromPlugin[0] });
                         deviceNamesFromPlugin = new string[] {}; // Treat as empty list
                    } else {
                        _availableMicrophoneNames.AddRange(deviceNamesFromPlugin);
                        Debug.Log($"[PluginInit] Plugin returned {deviceNamesFromPlugin.Length} microphone(s): {string.Join(", ", deviceNamesFromPlugin)}");
                    }
                }
                else
                {
                    Debug.Log("[PluginInit] Plugin returned no microphone devices or an empty array.");
                }
                UpdateRawPluginMicListDebug(deviceNamesFromPlugin ?? new string[] {}); // For debugging UI
            }
        }
        catch (System.Exception e)
        {
            Debug.LogError($"[PluginInit] Exception calling GetMicrophoneList or processing results: {e.Message}");
            UpdateStatusText("Exception during plugin refresh: " + e.Message.Substring(0, Mathf.Min(e.Message.Length, 40)));
            UpdateRawPluginMicListDebug(new string[] { "Exception: " + e.Message });
        }
        
        // The dropdown and the streaming check run even after an exception, so the UI reflects an
        // empty list and a running stream is stopped.
        PopulateMicrophoneDropdown();
        HandlePostRefreshStreamingState();
    }
    
    private void HandlePostRefreshStreamingState()
    {
        // If we were streaming a specific mic, check if it's still valid after refresh
        if (_isCurrentlyStreamingByPlugin)
        {
            bool deviceStillExists = !string.IsNullOrEmpty(_currentSelectedPluginDeviceName) && 
                                     _availableMicrophoneNames.Contains(_currentSelectedPluginDeviceName);
            
            // Also check for legacy default mic if applicable
            if (_currentSelectedPluginDeviceName == LEGACY_DEFAULT_MIC_NAME_FROM_PLUGIN)
            {
                deviceStillExists = _availableMicrophoneNames.Contains(LEGACY_DEFAULT_MIC_NAME_FROM_PLUGIN); 
            }

            if (!deviceStillExists)
            {
                Debug.LogWarning($"[PluginInit] Previously streaming device '{_currentSelectedPluginDeviceName}' is no longer available. Stopping stream.");
                // Stopping keeps the selected name, so the status line can still name the device
                // that went away.
                StopPluginStreaming(); // This will also update _isCurrentlyStreamingByPlugin = false
                // Stopping does not touch the dropdown; it was already rebuilt from the new list
                // before this runs.
                UpdateStatusText(_availableMicrophoneNames.Count > 0 ? "Previous mic disconnected. Select new mic." : "Previous mic disconnected. No mics available.");
            }
            else
            {
                 UpdateStatusText("Streaming: " + GetFriendlyDeviceName(_currentSelectedPluginDeviceName));
            }
        }
        else // Not streaming
        {
             if (_availableMicrophoneNames.Count > 0) {
                 UpdateStatusText("Mic list refreshed. Select a mic and press Start.");
             } else {
                 UpdateStatusText("No microphones available.");
             }
        }
    }
    
    private void ClearMicrophoneDropdown()
    {
        if (microphoneDropdown != null)
        {
            microphoneDropdown.ClearOptions();
            // Add a placeholder if no devices are found
            microphoneDropdown.options.Add(new TMP_Dropdown.OptionData("No microphones available"));
            microphoneDropdown.SetValueWithoutNotify(0); // Show placeholder
            microphoneDropdown.RefreshShownValue();
            microphoneDropdown.interactable = false; // Disable interaction
        }
    }
    
    private void PopulateMicrophoneDropdown()
    {
        if (microphoneDropdown == null) return;

        microphoneDropdown.ClearOptions();
        List<TMP_Dropdown.OptionData> dropdownOptions = new List<TMP_Dropdown.OptionData>();

        if (_availableMicrophoneNames.Count == 0)
        {
            dropdownOptions.Add(new TMP_Dropdown.OptionData("No microphones found"));
            microphoneDropdown.interactable = false;
        }
        else
        {
            foreach (string pluginDeviceName in _availableMicrophoneNames)
            {
                dropdownOptions.Add(new TMP_Dropdown.OptionData(GetFriendlyDeviceName(pluginDeviceName)));
            }
            microphoneDropdown.interactable = true;
        }
        
        microphoneDropdown.AddOptions(dropdownOptions);

        // Preserve selection if possible, otherwise default to first
        if (!string.IsNullOrEmpty(_currentSelectedPluginDeviceName) && _availableMicrophoneNames.Contains(_currentSelectedPluginDeviceName))
        {
            int foundIndex = _availableMicrophoneNames.IndexOf(_currentSelectedPluginDeviceName);
            if (foundIndex != -1) microphoneDropdown.SetValueWithoutNotify(foundIndex);
        }
        else if (_availableMicrophoneNames.Count > 0)
        {
            microphoneDropdown.SetValueWithoutNotify(0); // Select first available if current is invalid or none was selected
        }

        microphoneDropdown.RefreshShownValue();
    }
    
    private string GetFriendlyDeviceName(string pluginDeviceName)
    {
        // The legacy entry is shown under a friendly label; any other name is shown exactly as the
        // plugin sent it.
        if (pluginDeviceName == LEGACY_DEFAULT_MIC_NAME_FROM_PLUGIN)
        {
            return "Default Microphone (Legacy)";
        }
        return pluginDeviceName; // Default to the name provided by the plugin
    }
    
    // --- UI Event Handlers and Action Triggers ---
    private void OnMicrophoneSelectionChanged(int index)
    {
        if (!_isPluginInitializedCorrectly && !_isAndroidPlatform) {
            Debug.LogWarning("[PluginInit] Mic selection changed, but plugin not ready or not on Android.");
            return;
        }
        if (audioSource == null) {
            UpdateStatusText("Error: AudioSource not set.");
            return;
        }

        // An out-of-range index, or an empty list, stops any stream and clears the selection so
        // Start has nothing stale to resume.
        if (_availableMicrophoneNames.Count == 0 || index < 0 || index >= _availableMicrophoneNames.Count)
        {
            Debug.LogWarning($"[PluginInit] Invalid microphone selection index: {index}. Available: {_availableMicrophoneNames.Count}. Stopping stream.");
            StopPluginStreaming(); // Stop if selection is invalid
            _currentSelectedPluginDeviceName = null; // Clear current selection
            return;
        }

        string selectedPluginNameInList = _availableMicrophoneNames[index];
        
        // If we are currently streaming and a DIFFERENT device is selected, stop the current stream first.
        // The user (or a subsequent UI action) will need to press Start for the new one.
        if (_isCurrentlyStreamingByPlugin && selectedPluginNameInList != _currentSelectedPluginDeviceName)
        {
            Debug.Log($"[PluginInit] Microphone selection changed from '{_currentSelectedPluginDeviceName}' to '{selectedPluginNameInList}'. Stopping current stream.");
            StopPluginStreaming();
            _currentSelectedPluginDeviceName = selectedPluginNameInList; // Update selected device
            UpdateStatusText("Switched to: " + GetFriendlyDeviceName(_currentSelectedPluginDeviceName) + ". Press Start.");
        } else if (!_isCurrentlyStreamingByPlugin) {
            // Just update the selected device, don't start streaming automatically on selection change
             _currentSelectedPluginDeviceName = selectedPluginNameInList;
             UpdateStatusText("Selected: " + GetFriendlyDeviceName(_currentSelectedPluginDeviceName) + ". Press Start.");
        }
        // If already streaming the SAME device, do nothing here.
    }

    public void TriggerStartSelectedMicrophone()
    {
        if (microphoneDropdown == null || _availableMicrophoneNames.Count == 0)
        {
            UpdateStatusText("No microphone selected or available to start.");
            return;
        }

        int currentDropdownVal = microphoneDropdown.value;
        if (currentDropdownVal < 0 || currentDropdownVal >= _availableMicrophoneNames.Count) {
            UpdateStatusText("Invalid selection in dropdown.");
            return;
        }
        string pluginDeviceNameToStart = _availableMicrophoneNames[currentDropdownVal];

        // Pressing Start on the mic already streaming is a no-op, so the stream and its queue are
        // not restarted.
        if (_isCurrentlyStreamingByPlugin && pluginDeviceNameToStart == _currentSelectedPluginDeviceName)
        {
            UpdateStatusText("Already streaming: " + GetFriendlyDeviceName(pluginDeviceNameToStart));
            return;
        }
        
        // Stop current stream if any (e.g. switching from one mic to another via Start button)
        StopPluginStreaming(); 
        
        // Start the selected one
        StartPluginStreaming(pluginDeviceNameToStart);
    }

    public void TriggerStopSelectedMicrophone()
    {
        StopPluginStreaming();
        // UpdateStatusText is handled within StopPluginStreaming
    }
    
    // --- Plugin Streaming Control ---
    private void StartPluginStreaming(string pluginDeviceNameToStream)
    {
        if (!_isPluginInitializedCorrectly || _pluginInstance == null) {
            UpdateStatusText("Plugin not ready to start streaming.");
            return;
        }
        if (audioSource == null) {
            UpdateStatusText("Error: AudioSource missing for streaming.");
            return;
        }
        if (string.IsNullOrEmpty(pluginDeviceNameToStream)) {
            UpdateStatusText("Error: Invalid device name for streaming start.");
            return;
        }

        // Request RECORD_AUDIO permission if it has not been granted yet
        if (_isAndroidPlatform && !UnityEngine.Android.Permission.HasUserAuthorizedPermission(UnityEngine.Android.Permission.Microphone)) {
             UnityEngine.Android.Permission.RequestUserPermission(UnityEngine.Android.Permission.Microphone);
             UpdateStatusText("Requesting Mic permission... Try starting again after granting.");
        }

        lock(_audioProcessingLock) {
            _currentSelectedPluginDeviceName = pluginDeviceNameToStream;
            // The legacy entry is sent to the plugin as null rather than by name.
            string nameToSendToPlugin = (pluginDeviceNameToStream == LEGACY_DEFAULT_MIC_NAME_FROM_PLUGIN) 
                                        ? null // Plugin should interpret null as default
                                        : pluginDeviceNameToStream;

            Debug.Log($"[PluginInit] Attempting to start streaming from plugin. Selected: '{pluginDeviceNameToStream}', Plugin Call Name: '{nameToSendToPlugin ?? "null (default)"}'");

            if (_streamingAudioClip != null) {
                Destroy(_streamingAudioClip);
            }
            
            // Initialize queue, AudioClip, and AudioSource buffer for float
            _csharpAudioFloatQueue = new ConcurrentQueue<float[]>();
            _pendingLeftoverSamples = null;
            // The clip size counts interleaved samples across all channels. With the defaults it
            // is 44100 * 2 * 1 = 88200 samples; stereo doubles it to 176400.
            _totalSamplesInClip = streamSampleRate * unityAudioClipSeconds * streamChannels;

            // The streaming flag set to true makes Unity pull data through OnAudioClipRead instead
            // of holding fixed sample data.
            _streamingAudioClip = AudioClip.Create("PluginMicStreamClip", _totalSamplesInClip, streamChannels, streamSampleRate, true, OnAudioClipRead, OnAudioClipSetPosition);
            
            audioSource.clip = _streamingAudioClip;
            audioSource.loop = true; // Continuous playback, good for live streams

            bool pluginStartAccepted = _pluginInstance.Call<bool>("StartStreaming", 
                                                                  nameToSendToPlugin, 
                                                                  streamSampleRate, 
                                                                  streamChannels, 
                                                                  androidPluginBufferMs);

            // On rejection the new clip is destroyed and the selection cleared, so a later refresh
            // will not treat this device as the one in use.
            if (!pluginStartAccepted) 
            {
                Debug.LogError($"[PluginInit] Plugin's StartStreaming method returned false for '{pluginDeviceNameToStream}'. Check Android Logcat for details (permissions, device issues).");
                UpdateStatusText("Error starting stream: " + GetFriendlyDeviceName(pluginDeviceNameToStream) + ". Check logs.");
                
                // Clean up Unity clip if plugin failed to start
                if (_streamingAudioClip != null) Destroy(_streamingAudioClip);
                _streamingAudioClip = null;
                audioSource.clip = null;
                _isCurrentlyStreamingByPlugin = false; // Ensure state is correct
                _currentSelectedPluginDeviceName = null; // Clear selection as it failed
                return;
            }
            
            _isCurrentlyStreamingByPlugin = true; // Mark as streaming
            // Play comes only after the plugin has accepted the start, so a rejected start never
            // leaves a clip playing silence.
            audioSource.Play(); // Begin Unity playback from the empty clip; the audio callback fills it.
            
            UpdateStatusText("Streaming: " + GetFriendlyDeviceName(pluginDeviceNameToStream));
            Debug.Log($"[PluginInit] Plugin streaming initiated for: '{pluginDeviceNameToStream}'. Waiting for audio data callback...");
        }
    }

    private void StopPluginStreaming()
    {
        // The flag is captured before it is cleared, so the status message below only appears when
        // a stream was really running.
        bool wasStreaming = _isCurrentlyStreamingByPlugin;

        // Even when not streaming the AudioSource is stopped, so a clip left playing never keeps
        // pulling from an empty queue.
        if (!_isCurrentlyStreamingByPlugin) { // If already marked as not streaming
            // Still ensure AudioSource is stopped if it was playing for some reason
            if (audioSource != null && audioSource.isPlaying) {
                audioSource.Stop();
            }
            return;
        }

        Debug.Log("[PluginInit] Stopping plugin audio streaming...");

        if (_pluginInstance != null)
        {
            _pluginInstance.Call("StopStreaming"); // Plugin will stop capture and release its resources
        }
        _isCurrentlyStreamingByPlugin = false;

        if (audioSource != null && audioSource.isPlaying)
        {
            audioSource.Stop(); // Stop Unity playback
        }

        // Clear the float queue
        float[] drained;
        // The queue is drained after the plugin stop call, so chunks already pulled in just before
        // the stop do not linger into the next stream.
        while (_csharpAudioFloatQueue.TryDequeue(out drained)) { /* Drain queue */ }
        _pendingLeftoverSamples = null;

        // _currentSelectedPluginDeviceName is kept; UI handlers decide whether to clear it.

        if (wasStreaming) { // Only update status if we were actually streaming
            UpdateStatusText("Stopped: " + GetFriendlyDeviceName(_currentSelectedPluginDeviceName)); // _currentSelectedPluginDeviceName is what was streaming or last selected if start failed
            Debug.Log("[PluginInit] Plugin audio streaming and AudioSource stopped.");
        }
    }
    
    // --- Utility and Logging ---
    private void UpdateStatusText(string text)
    {
        if (statusText != null) statusText.text = "Status: " + text;
        Debug.Log("[PluginInit] Status: " + text);
    }
    
    private void UpdateRawPluginMicListDebug(string[] devices)
    {
        if (rawPluginMicListText != null)
        {
            string displayText = $"Plugin Mic List ({System.DateTime.Now:HH:mm:ss}):\n";
            if (devices != null && devices.Length > 0)
            {
                // The empty string put in front makes Join start the text with a separator, so
                // every device line begins with "- ".
                displayText += string.Join("\n- ", devices.Select(d => GetFriendlyDeviceName(d)).Prepend(""));
            }
            else
            {
                displayText += "No devices from plugin or list empty.";
            }
            // TrimStart strips only leading newlines, dashes and spaces, so the heading line and
            // the item dashes stay.
            rawPluginMicListText.text = displayText.TrimStart('\n', '-', ' ');
        }
    }

    // --- Simplified Test Methods ---
    public void AddTest()
    {
        if (!_isPluginInitializedCorrectly || _pluginInstance == null) {
            Debug.LogWarning("[PluginInit] Plugin not initialized. Cannot call Add.");
            return;
        }
        int result = _pluginInstance.Call<int>("Add", 5, 6);
        Debug.Log("[PluginInit] Add Result: " + result);
        UpdateStatusText("Add result: " + result);
    }

    public void ToastTest()
    {
         if (!_isPluginInitializedCorrectly || _pluginInstance == null) {
            Debug.LogWarning("[PluginInit] Plugin not initialized. Cannot call Toast.");
            return;
        }
        _pluginInstance.Call("Toast", "Hello from Unity via PluginInit!");
        UpdateStatusText("Toast called via plugin.");
    }

    private void OnDestroy()
    {
        Debug.Log("[PluginInit] OnDestroy called.");
        // Streaming is stopped while the plugin instance still exists, since StopPluginStreaming
        // calls into it.
        StopPluginStreaming();

        if (_streamingAudioClip != null)
        {
            Destroy(_streamingAudioClip);
            _streamingAudioClip = null;
        }

        if (_isAndroidPlatform && _isPluginInitializedCorrectly && _pluginInstance != null)
        {
            Debug.Log("[PluginInit] OnDestroy: Stopping device change listening via plugin.");
            _pluginInstance.Call("StopDeviceChangeListening");
        }

        // Java objects are disposed last, after every call that still needs the plugin.
        CleanUpAndroidObjects();
        Debug.Log("[PluginInit] OnDestroy finished.");
    }

    private void CleanUpAndroidObjects()
    {
        _pluginInstance?.Dispose();
        _pluginInstance = null;
        _unityActivity?.Dispose();
        _unityActivity = null;
        _unityClass?.Dispose();
        _unityClass = null;
        // Clearing this flag makes every later plugin call on this component return early.
        _isPluginInitializedCorrectly = false; // Mark as uninitialized
    }

    private void OnApplicationPause(bool pauseStatus)
    {
        // When init failed, pause and resume do nothing, so no calls reach a disposed plugin.
        if (!_isPluginInitializedCorrectly || !_isAndroidPlatform) return;

        if (pauseStatus)
        {
            Debug.Log("[PluginInit] Application paused.");
            if (_isCurrentlyStreamingByPlugin)
            {
                // Streaming is always stopped on pause and is never resumed automatically; the
                // user must press Start again.
                StopPluginStreaming(); // This will handle _isCurrentlyStreamingByPlugin flag and AudioSource/Plugin calls
                Debug.Log("[PluginInit] Streaming stopped due to application pause.");
            }
            // Stop listening for device changes to conserve resources
            if (_pluginInstance != null)
            {
                 Debug.Log("[PluginInit] Stopping device change listening due to pause.");
                _pluginInstance.Call("StopDeviceChangeListening");
            }
        }
        else
        {
            Debug.Log("[PluginInit] Application resumed.");
            if (_pluginInstance != null)
            {
                Debug.Log("[PluginInit] Restarting device change listening and refreshing mic list.");
                _pluginInstance.Call("StartDeviceChangeListening");
                // Listening restarts before the refresh, so a device change during the refresh is
                // still reported.
                RefreshMicrophoneListAndUI(); // Refresh in case things changed while paused
            }

            // If a mic was selected but not streaming, just update status. No auto-resume.
            if (!string.IsNullOrEmpty(_currentSelectedPluginDeviceName) && !_isCurrentlyStreamingByPlugin) {
                UpdateStatusText("App resumed. Mic '" + GetFriendlyDeviceName(_currentSelectedPluginDeviceName) + "' was active. Press Start to resume.");
            } else if (!_isCurrentlyStreamingByPlugin) {
                UpdateStatusText("App resumed. Select mic if needed.");
            }
        }
    }

}
