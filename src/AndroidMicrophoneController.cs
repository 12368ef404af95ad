/*
 * Bridges a Java microphone plugin into Unity audio playback. Start creates the plugin, registers
 * its callbacks by GameObject and method name, and loads the device list. After
 * StartSelectedMicrophone, each data notification pulls a 16-bit PCM chunk, turns it into gained,
 * RMS-gated, clamped floats, and queues it. A streamed looping AudioClip drains that queue on the
 * audio thread. Selection, streaming state and the queue are shared by UI calls, plugin callbacks,
 * pause/resume and teardown; _audioProcessingLock keeps clip rebuilds and leftover handling apart
 * from the audio-thread reads.
 */
using UnityEngine;
using UnityEngine.Android;
using TMPro;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using UnityEngine.UI;

public class AndroidMicrophoneController : MonoBehaviour
{
    /// <summary>
    /// Java-side handles that CleanUpAndroidObjects disposes; they stay null off Android or after a
    /// failed init.
    /// </summary>
    private AndroidJavaClass _unityClass;
    private AndroidJavaObject _unityActivity;
    private AndroidJavaObject _pluginInstance;

    private const string PLUGIN_NAME = "com.example.unitymicrophoneplugin.PluginInstance"; 
    /// <summary>
    /// Sentinel device names that GetFriendlyDeviceName maps to display text; StartPluginStreaming
    /// sends null to the plugin for either one.
    /// </summary>
    private const string LEGACY_DEFAULT_MIC_NAME_FROM_PLUGIN = "LEGACY_DEFAULT_MICROPHONE";
    private const string SYSTEM_DEFAULT_REQUEST_NAME = "SYSTEM_DEFAULT_MICROPHONE";
    /// <summary>
    /// A mic list holding a single entry that starts with this prefix is read as a plugin error,
    /// not as a device.
    /// </summary>
    private const string PLUGIN_ERROR_PREFIX = "Error:";

    private bool _isAndroidPlatform;
    /// <summary>
    /// Set only by InitializePlugin and cleared by CleanUpAndroidObjects; the public API and pause
    /// handling return early while it is false.
    /// </summary>
    private bool _isPluginInitializedCorrectly = false;

    [Header("Audio Processing Settings (C#)")]
    public float SoftwareGainMultiplier = 1.0f;
    /// <summary>
    /// Linear RMS level, compared after SoftwareGainMultiplier is applied, so raising the gain also
    /// lets quieter blocks through the gate.
    /// </summary>
    public float RMSGateThreshold = 0.008f;
    /// <summary>
    /// Gate block length; at 44100 Hz mono, 10 ms gives 441 samples per RMS measurement.
    /// </summary>
    public int RMSGateBlockDurationMs = 10;

    [Header("Streaming Config")]
    public int streamSampleRate = 44100;
    public int streamChannels = 1;
    public int androidPluginBufferMs = 100;
    /// <summary>
    /// Only sets the loop length of the streamed clip; the samples come from OnAudioClipRead, not
    /// from stored clip data.
    /// </summary>
    public int unityAudioClipSeconds = 2;

    #region Core Properties (Review Usage by UI/Other Scripts)
    /// <summary>
    /// Replaced in place on every refresh; the read-only views handed to listeners wrap this same
    /// list, so they change with later refreshes.
    /// </summary>
    private List<string> _availableMicrophoneNames = new List<string>();
    /// <summary>
    /// Filled by the data callback and drained by OnAudioClipRead on the audio thread, so it needs
    /// to be a concurrent queue.
    /// </summary>
    private ConcurrentQueue<float[]> _csharpAudioFloatQueue = new ConcurrentQueue<float[]>();
    private readonly object _audioProcessingLock = new object();
    /// <summary>
    /// Tail of a queued chunk that did not fit in the last audio read; it is played first on the
    /// next read and cleared on start and stop.
    /// </summary>
    private float[] _pendingLeftoverSamples;
    /// <summary>
    /// The pause branch sets it and the resume branch reads it.
    /// </summary>
    private bool _wasStreamingBeforePause;

    [field: SerializeField] public AudioSource TargetAudioSource { get; set; }
    public string CurrentSelectedDeviceName { get { return _currentSelectedPluginDeviceName; } }
    public bool IsStreaming { get { return _isCurrentlyStreamingByPlugin; } }
    public IReadOnlyList<string> CurrentAvailableMicNames { get { return _availableMicrophoneNames.AsReadOnly(); } }

    // UI Elements
    public TMP_Text SoftwareGainValueText; // 增益值显示文本(字符串类型)
    public Slider SoftwareGainSlider;

    /// <summary>
    /// Passes the current device names and the selected raw device name, or null when there is
    /// none.
    /// </summary>
    public event System.Action<IReadOnlyList<string>, string> OnMicrophoneListUpdated;
    public event System.Action<string> OnStatusMessage;
    /// <summary>
    /// Receives the raw plugin list, or a single error or exception string, for debugging.
    /// </summary>
    public event System.Action<string[]> OnRawPluginMicListDebug;
    #endregion

    /// <summary>
    /// streamSampleRate × unityAudioClipSeconds × streamChannels, recomputed on each stream start.
    /// </summary>
    private int _totalSamplesInClip = 0;
    private string _currentSelectedPluginDeviceName = null;
    private bool _isCurrentlyStreamingByPlugin = false;
    private AudioClip _streamingAudioClip;

    void Start()
    {
        // Checked once here; it gates all JNI work so the component can run in the Editor with
        // streaming disabled.
        _isAndroidPlatform = Application.platform == RuntimePlatform.Android;
        InitializePlugin();

        if (_isPluginInitializedCorrectly)
        {
            // The plugin gets the object and method names as strings, so these callbacks must stay
            // public with exactly these names. The GameObject name registered is the one it has at
            // this point.
            _pluginInstance.Call("SetDeviceChangeCallback", gameObject.name, "OnMicrophoneDevicesChangedCallback");
            _pluginInstance.Call("SetAudioDataCallback", gameObject.name, "OnPluginAudioDataReadyCallback");
            _pluginInstance.Call("StartDeviceChangeListening");

            Debug.Log("[AndroidMicrophoneController] Plugin ready. Callbacks set. Refreshing initial mic list.");
            RefreshMicrophoneListInternal();
        }
        else
        {
            // Listeners still get an empty list and a status line, so the UI can show a disabled
            // state.
            string statusMsg = _isAndroidPlatform ?
                "Android Plugin Error. Streaming disabled." : "Not on Android. Streaming disabled.";
            OnStatusMessage?.Invoke(statusMsg);
            OnMicrophoneListUpdated?.Invoke(new List<string>(), null);
        }

        //录音音量: 从SoftwareGainMultiplier的影响到RMS增益的影响到滑块和文本的影响
        // Setup listener for software gain slider
        if (SoftwareGainSlider != null)
        {
            // Setting value before adding the listener keeps SetSoftwareGain from firing during
            // setup. A multiplier outside 0.1–5 is clamped by the slider but not written back
            // until the slider changes.
            SoftwareGainSlider.minValue = 0.1f;
            SoftwareGainSlider.maxValue = 5.0f;
            SoftwareGainSlider.value = SoftwareGainMultiplier;
            SoftwareGainSlider.onValueChanged.AddListener(SetSoftwareGain);
            UpdateSoftwareGainText(SoftwareGainMultiplier);
        }
    }

    private void InitializePlugin()
    {
        // Off Android the flag stays false, so Start reports "Not on Android" and skips the plugin
        // calls.
        if (!_isAndroidPlatform)
        {
            Debug.Log("[AndroidMicrophoneController] Not on Android. Plugin disabled.");
            _isPluginInitializedCorrectly = false;
            return;
        }

        try
        {
            _unityClass = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
            _unityActivity = _unityClass.GetStatic<AndroidJavaObject>("currentActivity");

            // Loads the plugin class first; a failure here lands in the catch before any instance
            // is made.
            using (AndroidJavaClass pluginTest = new AndroidJavaClass(PLUGIN_NAME))
            {
                if (pluginTest == null)
                    throw new System.Exception("Plugin class '" + PLUGIN_NAME + "' not found.");
            }

            _pluginInstance = new AndroidJavaObject(PLUGIN_NAME);
            if (_pluginInstance == null)
                throw new System.Exception("Failed to create instance of plugin: " + PLUGIN_NAME);

            using (AndroidJavaClass staticPluginClass = new AndroidJavaClass(PLUGIN_NAME))
            {
                // Hands the current activity to a static plugin method; the resume path sends it
                // again.
                staticPluginClass.CallStatic("receiveUnityActivity", _unityActivity);
            }

            Debug.Log("[AndroidMicrophoneController] Plugin initialized successfully.");
            _isPluginInitializedCorrectly = true;
        }
        catch (System.Exception ex)
        {
            Debug.LogError($"[AndroidMicrophoneController] Error initializing plugin: {ex.Message}\n{ex.StackTrace}");
            // The status text keeps only the first 50 characters of the message; the full text and
            // stack trace go to the log.
            OnStatusMessage?.Invoke("Plugin Init Error: " + ex.Message.Substring(0, Mathf.Min(ex.Message.Length, 50)));
            _isPluginInitializedCorrectly = false;
            // Disposes whatever JNI objects were created before the failure, leaving all three
            // handles null.
            CleanUpAndroidObjects();
        }
    }

    /// <summary>
    /// Returns the live queue, not a copy; any other consumer that dequeues takes chunks away from
    /// clip playback.
    /// </summary>
    public ConcurrentQueue<float[]> GetAudioDataQueue() { return _csharpAudioFloatQueue; }

    #region Plugin Callbacks
    public void OnMicrophoneDevicesChangedCallback(string message)
    {
        Debug.Log($"[AndroidMicrophoneController] Android Callback: Mic devices changed - '{message}'. Refreshing list.");
        // Device names arrive with ':' replaced by ';' because ':' splits the fields. Example:
        // "SwitchedToDefaultMicrophone:A;1:x:B" splits into five parts, giving new "A:1"
        // (parts[1]) and old "B" (parts[3]).
        if (message.StartsWith("SwitchedToDefaultMicrophone:"))
        {
            string[] parts = message.Split(':');
            if (parts.Length >= 4)
            {
                string newNamePluginEncoded = parts[1];
                string oldNamePluginEncoded = parts[3];
                string oldFriendlyName = GetFriendlyDeviceName(oldNamePluginEncoded.Replace(";", ":"));
                string newFriendlyName = GetFriendlyDeviceName(newNamePluginEncoded.Replace(";", ":"));
                OnStatusMessage?.Invoke($"Mic '{oldFriendlyName}' disconnected. Switched to '{newFriendlyName}'.");
                // The plugin reports it has already moved the stream to the new device, so this
                // side only takes over the flag and the decoded name; the AudioClip is left
                // running.
                _isCurrentlyStreamingByPlugin = true;
                _currentSelectedPluginDeviceName = newNamePluginEncoded.Replace(";", ":");
            }
        }
        else if (message.StartsWith("FallbackToDefaultFailed:"))
        {
            string[] parts = message.Split(':');
            if (parts.Length >= 2)
            {
                string oldNamePluginEncoded = parts[1];
                string oldFriendlyName = GetFriendlyDeviceName(oldNamePluginEncoded.Replace(";", ":"));
                OnStatusMessage?.Invoke($"Mic '{oldFriendlyName}' disconnected. Fallback failed. Streaming stopped.");
            }
            _isCurrentlyStreamingByPlugin = false;
            // Clearing the selection makes the next Start fall back to the system default.
            _currentSelectedPluginDeviceName = null;
        }
        else if (message.StartsWith("StreamingErrorStop:"))
        {
            string[] parts = message.Split(':');
            if (parts.Length >= 4)
            {
                string errorNamePlugin = parts[1];
                string errorDeviceNamePluginEncoded = parts[3];
                OnStatusMessage?.Invoke($"Streaming error ({errorNamePlugin}) on '{GetFriendlyDeviceName(errorDeviceNamePluginEncoded.Replace(";", ":"))}'. Stopped.");
            }
            // The selection is kept, so pressing Start again retries the same device.
            _isCurrentlyStreamingByPlugin = false;
        }
        // Runs after every message type, including unknown ones, so the list and status always
        // reflect the plugin after a device event.
        RefreshMicrophoneListInternal();
    }
    

    /// <summary>
    /// Slider listener; changing the value affects only chunks converted after the change.
    /// </summary>
    public void SetSoftwareGain(float value)
    {
        SoftwareGainMultiplier = value;
        UpdateSoftwareGainText(value);
    }

    private void UpdateSoftwareGainText(float value)
    {
        if (SoftwareGainValueText != null)
        {
            SoftwareGainValueText.text = $"Gain: {value:F1}x";
        }
    }

    // 获得音频数据
    public void OnPluginAudioDataReadyCallback(string message)
    {
        // Chunks signalled while not marked as streaming are left with the plugin. This includes
        // the time before StartPluginStreaming sets the flag.
        if (!_isCurrentlyStreamingByPlugin || _pluginInstance == null) return;

        byte[] audioChunk = _pluginInstance.Call<byte[]>("GetAudioChunk");
        if (audioChunk != null && audioChunk.Length > 0)
        {
            // 16位整数(2字节)转换为浮点数(-1~1)
            int sampleCountPerChannelInChunk = audioChunk.Length / 2;
            // The count is bytes / 2 using integer division, so one odd trailing byte is dropped
            // and a single-byte chunk yields nothing.
            if (sampleCountPerChannelInChunk == 0) return;

            float[] floatSamples = new float[sampleCountPerChannelInChunk];

            int byteIdx = 0; // 字节索引
            for (int i = 0; i < floatSamples.Length; i++)
            {
                // Little-endian signed 16-bit: the low byte is read first. Example: bytes 0x00,
                // 0x80 form 0x8000, which becomes -32768 and then -1.0f. Bytes 0xFF, 0x7F give
                // 32767 and about 0.99997f.
                float sample = (short)(audioChunk[byteIdx++] | (audioChunk[byteIdx++] << 8)) / 32768.0f;
                sample *= SoftwareGainMultiplier;
                floatSamples[i] = sample;
            }

            //噪声抑制
            if (RMSGateThreshold > 0.0f && RMSGateBlockDurationMs > 0 && streamSampleRate > 0)
            {
                // Block size in samples, scaled by channel count. Example: 44100 Hz × 10/1000 s ×
                // 1 channel = 441. The fallbacks cover durations that round down to zero.
                int samplesPerBlock = (int)((streamSampleRate * (RMSGateBlockDurationMs / 1000.0f)) * streamChannels);
                if (samplesPerBlock <= 0) samplesPerBlock = (int)(0.01f * streamSampleRate * streamChannels); // Min 10ms
                if (samplesPerBlock <= 0) samplesPerBlock = 160 * streamChannels; // Absolute min

                for (int blockStart = 0; blockStart < floatSamples.Length; blockStart += samplesPerBlock)
                {
                    // The last block of a chunk may be shorter; its RMS uses its own length.
                    int blockEnd = Mathf.Min(blockStart + samplesPerBlock, floatSamples.Length);
                    int currentBlockSize = blockEnd - blockStart;
                    if (currentBlockSize <= 0) break;

                    // Sums in double so that long blocks keep precision before the float square
                    // root.
                    double sumSquares = 0;
                    for (int i = blockStart; i < blockEnd; i++)
                    {
                        sumSquares += floatSamples[i] * floatSamples[i];
                    }
                    float rms = Mathf.Sqrt((float)(sumSquares / currentBlockSize));

                    // A whole block under the threshold is zeroed, not scaled, so gated speech
                    // cuts to silence in block-sized steps.
                    if (rms < RMSGateThreshold)
                    {
                        for (int i = blockStart; i < blockEnd; i++)
                        {
                            floatSamples[i] = 0.0f;
                        }
                    }
                }
            }

            //更新公共缓冲区
            for (int i = 0; i < floatSamples.Length; i++)
            {
                // Clamping comes last so gain overshoot is removed after gating. Example: 0.3 at
                // gain 5 gives 1.5, clamped to 1.0.
                floatSamples[i] = Mathf.Clamp(floatSamples[i], -1.0f, 1.0f);
            }
            _csharpAudioFloatQueue.Enqueue(floatSamples);
        }
    }

    /// <summary>
    /// PCM reader for the streamed clip, called on the audio thread. It holds the same lock as
    /// stream start and stop, so the leftover buffer and clip swap are never changed during a read.
    /// </summary>
    private void OnAudioClipRead(float[] data)
    {
        lock (_audioProcessingLock)
        {
            int dataWritten = 0;
            while (dataWritten < data.Length)
            {
                // Leftover samples from the previous read are used before any new chunk, which
                // keeps sample order intact.
                float[] nextBuffer = _pendingLeftoverSamples;
                _pendingLeftoverSamples = null;
                if (nextBuffer != null || _csharpAudioFloatQueue.TryDequeue(out nextBuffer))
                {
                    int samplesToCopy = Mathf.Min(data.Length - dataWritten, nextBuffer.Length);
                    System.Array.Copy(nextBuffer, 0, data, dataWritten, samplesToCopy);
                    dataWritten += samplesToCopy;

                    // Example: a 1024-sample read served from a 4410-sample chunk copies 1024 and
                    // keeps the other 3386 for the next read.
                    if (samplesToCopy < nextBuffer.Length)
                    {
                        int remainingSamples = nextBuffer.Length - samplesToCopy;
                        float[] leftover = new float[remainingSamples];
                        System.Array.Copy(nextBuffer, samplesToCopy, leftover, 0, remainingSamples);
                        _pendingLeftoverSamples = leftover;
                    }
                }
                else
                {
                    // Underrun: when the queue runs dry, the rest of the buffer is filled with
                    // silence and the loop exits until the next read.
                    for (int i = dataWritten; i < data.Length; i++) { data[i] = 0.0f; }
                    break;
                }
            }
        }
    }
    /// <summary>
    /// Registered as the clip's position callback; seeks are ignored because data always comes from
    /// the queue head.
    /// </summary>
    private void OnAudioClipSetPosition(int newPosition){}
    #endregion

    #region Public API
    private void RefreshMicrophoneListInternal()
    {
        if (!_isAndroidPlatform || !_isPluginInitializedCorrectly || _pluginInstance == null)
        {
            Debug.LogError("[AndroidMicrophoneController] Plugin not init. Cannot refresh mic list.");
            OnStatusMessage?.Invoke("Error: Plugin not ready for refresh.");
            OnMicrophoneListUpdated?.Invoke(new List<string>(), null);
            return;
        }

        Debug.Log("[AndroidMicrophoneController] Refreshing microphone list...");
        // Cleared before the plugin call, so an error or exception leaves an empty list.
        _availableMicrophoneNames.Clear();
        string[] pluginMicNames = null;

        try
        {
            pluginMicNames = _pluginInstance.Call<string[]>("GetMicrophoneList");
            if (pluginMicNames != null && pluginMicNames.Length > 0)
            {
                if (pluginMicNames.Length == 1 && pluginMicNames[0] != null && pluginMicNames[0].StartsWith(PLUGIN_ERROR_PREFIX))
                {
                    Debug.LogError($"[AndroidMicrophoneController] Plugin error: {pluginMicNames[0]}");
                    // On this path listeners get two debug calls: first this prefixed message,
                    // then the raw array from the shared call below.
                    OnRawPluginMicListDebug?.Invoke(new string[] { "Plugin Error: " + pluginMicNames[0] });
                }
                else
                {
                    // Null and empty names are dropped; the plugin's order and any duplicates are
                    // kept.
                    _availableMicrophoneNames.AddRange(pluginMicNames.Where(name => !string.IsNullOrEmpty(name)));
                    Debug.Log($"[AndroidMicrophoneController] Plugin mics ({_availableMicrophoneNames.Count}): {string.Join(", ", _availableMicrophoneNames)}");
                }
            }
            else
            {
                Debug.Log("[AndroidMicrophoneController] Plugin returned no microphone devices.");
            }
        }
        catch (System.Exception ex)
        {
            Debug.LogError($"[AndroidMicrophoneController] Exception GetMicrophoneList: {ex.Message}");
            OnStatusMessage?.Invoke("Plugin refresh error: " + ex.Message.Substring(0, Mathf.Min(ex.Message.Length, 40)));
            // Replaces the raw array so the debug event shows the exception text.
            pluginMicNames = new string[] { "Exception: " + ex.Message };
        }
        OnRawPluginMicListDebug?.Invoke(pluginMicNames ?? new string[0]);

        // Must run after the list is rebuilt, since it checks the selection against it and may
        // clear it before the list event goes out.
        HandlePostRefreshStreamingState();
        OnMicrophoneListUpdated?.Invoke(_availableMicrophoneNames.AsReadOnly(), _currentSelectedPluginDeviceName);
    }

    private void HandlePostRefreshStreamingState()
    {
        if (_isCurrentlyStreamingByPlugin)
        {
            // While streaming, the selection is only logged, never cleared; the plugin's
            // disconnect messages decide what happens to the stream.
            if (!string.IsNullOrEmpty(_currentSelectedPluginDeviceName) && !_availableMicrophoneNames.Contains(_currentSelectedPluginDeviceName))
            {
                Debug.LogWarning($"[AndroidMicrophoneController] Streaming '{_currentSelectedPluginDeviceName}', but it's not in refreshed list. Plugin should have handled disconnect.");
            }
            OnStatusMessage?.Invoke($"Streaming: {GetFriendlyDeviceName(_currentSelectedPluginDeviceName)}");
        }
        else
        {
            if (!string.IsNullOrEmpty(_currentSelectedPluginDeviceName) && !_availableMicrophoneNames.Contains(_currentSelectedPluginDeviceName))
            {
                Debug.Log($"[AndroidMicrophoneController] Previously selected '{_currentSelectedPluginDeviceName}' no longer available. Clearing selection.");
                // Only a selection that is not streaming is cleared when its device disappears.
                // StartSelectedMicrophone then falls back to the system default.
                _currentSelectedPluginDeviceName = null;
            }
            if (string.IsNullOrEmpty(_currentSelectedPluginDeviceName) && _availableMicrophoneNames.Count > 0)
            {
                OnStatusMessage?.Invoke("Mic list refreshed. Select a mic and press Start.");
            }
            else if (!string.IsNullOrEmpty(_currentSelectedPluginDeviceName))
            {
                OnStatusMessage?.Invoke($"Selected: {GetFriendlyDeviceName(_currentSelectedPluginDeviceName)}. Press Start.");
            }
            else
            {
                OnStatusMessage?.Invoke("No microphones available.");
            }
        }
    }

    /// <summary>
    /// Maps the two sentinel names to labels and returns any other name as given; null or empty
    /// gives "None".
    /// </summary>
    public string GetFriendlyDeviceName(string pluginDeviceName)
    {
        if (string.IsNullOrEmpty(pluginDeviceName)) return "None";
        if (pluginDeviceName == LEGACY_DEFAULT_MIC_NAME_FROM_PLUGIN) return "Default Microphone (Legacy)";
        if (pluginDeviceName == SYSTEM_DEFAULT_REQUEST_NAME) return "Default System Input";
        return pluginDeviceName;
    }

    public void SelectMicrophone(string rawPluginDeviceName)
    {
        if (!_isAndroidPlatform || !_isPluginInitializedCorrectly) return;

        string newSelectionAsRequested = rawPluginDeviceName;
        // Turns the display label back into the sentinel, so a UI that lists the friendly names
        // can pass the label straight in.
        if (rawPluginDeviceName == "Default System Input")
        {
            newSelectionAsRequested = SYSTEM_DEFAULT_REQUEST_NAME;
        }

        // Choosing another device while streaming restarts the stream on it. Choosing the same
        // device changes nothing apart from the list event below.
        if (_isCurrentlyStreamingByPlugin && newSelectionAsRequested != _currentSelectedPluginDeviceName)
        {
            Debug.Log($"[AndroidMicrophoneController] Mic selection changed from '{_currentSelectedPluginDeviceName}' to '{newSelectionAsRequested}'. Stopping and restarting.");
            StopPluginStreaming();
            _currentSelectedPluginDeviceName = newSelectionAsRequested;
            StartPluginStreaming(_currentSelectedPluginDeviceName);
        }
        else if (!_isCurrentlyStreamingByPlugin)
        {
            _currentSelectedPluginDeviceName = newSelectionAsRequested;
            OnStatusMessage?.Invoke(string.IsNullOrEmpty(newSelectionAsRequested) ? "Selection cleared." : $"Selected: {GetFriendlyDeviceName(_currentSelectedPluginDeviceName)}. Press Start.");
        }
        // Fired on every call that gets past the platform check, so the UI can re-highlight the
        // selection.
        OnMicrophoneListUpdated?.Invoke(_availableMicrophoneNames.AsReadOnly(), _currentSelectedPluginDeviceName);
    }

    public void StartSelectedMicrophone()
    {
        // With nothing selected, the system-default sentinel is stored as the selection and later
        // shown as "Default System Input".
        if (string.IsNullOrEmpty(_currentSelectedPluginDeviceName))
        {
            Debug.Log("[AndroidMicrophoneController] No mic selected. Attempting to start with system default.");
            _currentSelectedPluginDeviceName = SYSTEM_DEFAULT_REQUEST_NAME;
        }
        
        if (_isCurrentlyStreamingByPlugin)
        {
            OnStatusMessage?.Invoke($"Already streaming: {GetFriendlyDeviceName(_currentSelectedPluginDeviceName)}");
            return;
        }
        // Not streaming at this point, so this only does work if the AudioSource is still playing.
        // In that case it stops the source and discards the old clip and queued audio.
        StopPluginStreaming(); // Ensure clean state
        StartPluginStreaming(_currentSelectedPluginDeviceName);
    }

    public void StopMicrophone()
    {
        StopPluginStreaming();
    }
    #endregion

    #region Internal Streaming Logic
    private void StartPluginStreaming(string pluginDeviceNameToStream)
    {
        // Each check returns with a status message and leaves the streaming flag untouched.
        if (!_isPluginInitializedCorrectly || _pluginInstance == null) { OnStatusMessage?.Invoke("Plugin not ready to start streaming."); return; }
        if (TargetAudioSource == null) { OnStatusMessage?.Invoke("Error: TargetAudioSource missing."); return; }
        if (string.IsNullOrEmpty(pluginDeviceNameToStream)) { OnStatusMessage?.Invoke("Error: No device name provided for streaming start."); return; }

        if (_isAndroidPlatform && !Permission.HasUserAuthorizedPermission(Permission.Microphone))
        {
            // The permission request does not block; this start attempt ends here, and the caller
            // must start again once permission is granted.
            Permission.RequestUserPermission(Permission.Microphone);
            OnStatusMessage?.Invoke("Requesting Mic permission... Try starting again.");
            return;
        }

        // Held across the clip swap and queue drain, so OnAudioClipRead never reads from a clip or
        // leftover buffer that is being replaced.
        lock (_audioProcessingLock) // Protect shared AudioClip and Queue
        {
            string pluginParamToCall = pluginDeviceNameToStream;
            if (pluginDeviceNameToStream == SYSTEM_DEFAULT_REQUEST_NAME || pluginDeviceNameToStream == LEGACY_DEFAULT_MIC_NAME_FROM_PLUGIN)
            {
                pluginParamToCall = null; // Tell plugin to use its internal default logic
            }

            Debug.Log($"[AndroidMicrophoneController] Attempting to start streaming. Requesting: '{pluginDeviceNameToStream}', Plugin Call Arg: '{pluginParamToCall ?? "null (default)"}'");

            if (_streamingAudioClip != null) Destroy(_streamingAudioClip);
            // Drops queued chunks and leftovers from any earlier stream so they are not played on
            // the new device.
            float[] tempBuffer; while (_csharpAudioFloatQueue.TryDequeue(out tempBuffer)) { }
            _pendingLeftoverSamples = null;

            _totalSamplesInClip = streamSampleRate * unityAudioClipSeconds * streamChannels;
            // Example: 44100 Hz × 2 s × 1 channel = 88200 samples. Streaming mode makes Unity call
            // OnAudioClipRead for data, and loop keeps those calls going.
            _streamingAudioClip = AudioClip.Create("PluginMicStreamClip", _totalSamplesInClip, streamChannels,
                                                streamSampleRate, true, OnAudioClipRead, OnAudioClipSetPosition);

            TargetAudioSource.clip = _streamingAudioClip;
            TargetAudioSource.loop = true;

            bool success = _pluginInstance.Call<bool>(
                "StartStreaming",
                pluginParamToCall, // Pass null for system/legacy default
                streamSampleRate, streamChannels, androidPluginBufferMs
            );

            // On failure the new clip is destroyed and detached, so the AudioSource is left with
            // no clip.
            if (!success)
            {
                Debug.LogError($"[AndroidMicrophoneController] Plugin StartStreaming returned false for '{pluginDeviceNameToStream}'. Check Logcat.");
                OnStatusMessage?.Invoke($"Error starting stream: {GetFriendlyDeviceName(pluginDeviceNameToStream)}. Check logs.");
                if (_streamingAudioClip != null) Destroy(_streamingAudioClip);
                _streamingAudioClip = null;
                TargetAudioSource.clip = null;
                _isCurrentlyStreamingByPlugin = false;
                return;
            }

            // Retrieve what the plugin thinks is the current device for accurate UI display.
            string actualStartedDevice = _pluginInstance.Call<string>("GetCurrentStreamingDeviceName");
            // An empty name, or one starting with "Error" or containing "None", is not used; the
            // requested name, possibly a sentinel, is kept instead.
            if (string.IsNullOrEmpty(actualStartedDevice) || actualStartedDevice.StartsWith("Error") || actualStartedDevice.Contains("None"))
            {
                Debug.LogWarning($"[AndroidMicrophoneController] GetCurrentStreamingDeviceName returned '{actualStartedDevice}'. Using requested name '{pluginDeviceNameToStream}' for display.");
                _currentSelectedPluginDeviceName = pluginDeviceNameToStream; // Fallback
            }
            else
            {
                _currentSelectedPluginDeviceName = actualStartedDevice;
            }
            
            // Set before Play, so data callbacks arriving from now on are converted and queued.
            _isCurrentlyStreamingByPlugin = true;
            TargetAudioSource.Play();
            OnStatusMessage?.Invoke($"Streaming: {GetFriendlyDeviceName(_currentSelectedPluginDeviceName)}");
            Debug.Log($"[AndroidMicrophoneController] Plugin streaming initiated. Effective device: '{_currentSelectedPluginDeviceName}'.");
            OnMicrophoneListUpdated?.Invoke(_availableMicrophoneNames.AsReadOnly(), _currentSelectedPluginDeviceName);
        }
    }

    private void StopPluginStreaming()
    {
        bool wasStreaming_logging;
        // Read before the lock so the status message after the stop can still name the device.
        string lastDevice_logging = _currentSelectedPluginDeviceName;
        lock (_audioProcessingLock)
        {
            wasStreaming_logging = _isCurrentlyStreamingByPlugin;
            // Returns early when nothing is streaming and the source is not playing. Repeated
            // stops are therefore quiet and do not call the plugin again.
            if (!_isCurrentlyStreamingByPlugin && (TargetAudioSource == null || !TargetAudioSource.isPlaying)) return;

            Debug.Log("[AndroidMicrophoneController] Stopping plugin audio streaming...");
            if (_pluginInstance != null) { _pluginInstance.Call("StopStreaming"); }
            _isCurrentlyStreamingByPlugin = false;
            // DO NOT clear _currentSelectedPluginDeviceName here. We need to remember what was active
            // to restart it if the user hits Start again without selecting a new mic.
            // final _currentSelectedPluginDeviceName is cleared only on plugin disconnect event or if list refresh removes it.
        }

        // The AudioSource, clip and queue are cleaned up outside the lock; the flag is already
        // false by then.
        if (TargetAudioSource != null)
        {
            if (TargetAudioSource.isPlaying) TargetAudioSource.Stop();
            TargetAudioSource.clip = null;
        }
        // The field is cleared before Destroy, so the clip getter never returns a clip that is
        // being destroyed.
        if (_streamingAudioClip != null) { AudioClip clipToDestroy = _streamingAudioClip; _streamingAudioClip = null; if (clipToDestroy != null) Destroy(clipToDestroy); }
        float[] tempBuffer; while (_csharpAudioFloatQueue.TryDequeue(out tempBuffer)) { }
        _pendingLeftoverSamples = null;
        // The status message is sent only when a stream was active, so cleanup stops with only a
        // playing source stay quiet.
        if (wasStreaming_logging)
        { 
            OnStatusMessage?.Invoke(string.IsNullOrEmpty(lastDevice_logging) ? "Streaming stopped." : $"Stopped: {GetFriendlyDeviceName(lastDevice_logging)}");
            Debug.Log("[AndroidMicrophoneController] Plugin audio streaming stopped.");
        }
    }
    #endregion

    /// <summary>
    /// Returns null when not streaming, since stop and failed starts clear the clip.
    /// </summary>
    public AudioClip GetStreamingAudioClip() { return _streamingAudioClip; }
    /// <summary>
    /// Returns the configured inspector values, not values reported by the plugin.
    /// </summary>
    public void GetCurrentStreamParameters(out int sampleRate, out int channels)
    {
        sampleRate = streamSampleRate;
        channels = streamChannels;
    }

    #region Lifecycle
    void OnDestroy()
    {
        Debug.Log("[AndroidMicrophoneController] OnDestroy called.");
        // The stream is stopped first, then device listening, and only then are the JNI objects
        // disposed, so no plugin call runs on a disposed handle.
        StopPluginStreaming();

        if (_isAndroidPlatform && _isPluginInitializedCorrectly && _pluginInstance != null)
        {
            Debug.Log("[AndroidMicrophoneController] OnDestroy: Stopping device change listening.");
            try { _pluginInstance.Call("StopDeviceChangeListening"); } catch (System.Exception e) { Debug.LogError($"Error in StopDeviceChangeListening: {e.Message}"); }
        }
        CleanUpAndroidObjects();
        Debug.Log("[AndroidMicrophoneController] OnDestroy finished.");
    }

    /// <summary>
    /// Disposing releases the Java references, and clearing the flag makes later public calls
    /// return early.
    /// </summary>
    private void CleanUpAndroidObjects()
    {
        if (_pluginInstance != null) { _pluginInstance.Dispose(); _pluginInstance = null; }
        if (_unityActivity != null) { _unityActivity.Dispose(); _unityActivity = null; }
        if (_unityClass != null) { _unityClass.Dispose(); _unityClass = null; }
        _isPluginInitializedCorrectly = false;
        Debug.Log("[AndroidMicrophoneController] Android objects cleaned up.");
    }

    void OnApplicationPause(bool pauseStatus)
    {
        if (!_isAndroidPlatform || !_isPluginInitializedCorrectly) return;

        // Captured before any stop, because StopPluginStreaming clears the streaming flag. On
        // resume, the captured name is the selection as it stood before the list refresh.
        string lastSelectedDeviceBeforePause = _currentSelectedPluginDeviceName;
        bool wasActuallyStreaming = _isCurrentlyStreamingByPlugin;

        if (pauseStatus == true) // Paused
        {
            Debug.Log("[AndroidMicrophoneController] Application paused.");
            // Kept for the resume, by which time the stop below has cleared the streaming flag.
            _wasStreamingBeforePause = wasActuallyStreaming;
            if (_isCurrentlyStreamingByPlugin)
            {
                StopPluginStreaming();
                Debug.Log("[AndroidMicrophoneController] Streaming stopped due to app pause.");
            }
            if (_pluginInstance != null)
            {
                Debug.Log("[AndroidMicrophoneController] Stopping device change listening (pause).");
                // Each plugin call is wrapped in its own try, so one failure is logged without
                // stopping the other pause steps.
                try { _pluginInstance.Call("StopDeviceChangeListening"); } catch (System.Exception e) { Debug.LogError($"Error in StopDeviceChangeListening (pause): {e.Message}"); }
            }
            if (wasActuallyStreaming)
                OnStatusMessage?.Invoke($"Paused. Stream from '{GetFriendlyDeviceName(lastSelectedDeviceBeforePause)}' stopped.");
            else if (!string.IsNullOrEmpty(lastSelectedDeviceBeforePause))
                OnStatusMessage?.Invoke($"Paused. '{GetFriendlyDeviceName(lastSelectedDeviceBeforePause)}' was selected.");
            else
                OnStatusMessage?.Invoke("Application paused.");
        }
        else // Resumed
        {
            Debug.Log("[AndroidMicrophoneController] Application resumed.");
            // Recreates the plugin only when the handle is null, for example after a failed init
            // or cleanup. Callbacks are not registered again on this path.
            if (_pluginInstance == null) { Debug.LogWarning("[AndroidMicrophoneController] Plugin instance was null on resume. Re-initializing."); InitializePlugin(); }
            
            if (_isPluginInitializedCorrectly && _pluginInstance != null)
            {
                // Re-set activity context for the plugin after resume, if needed by plugin logic.
                // The InitializePlugin itself now calls receiveUnityActivity.
                // However, for existing instances on resume, it might be good to re-register for safety.
                using (AndroidJavaClass staticPluginClass = new AndroidJavaClass(PLUGIN_NAME))
                {
                    // Sends the activity again to an instance that already exists, as
                    // InitializePlugin does for a new one.
                    staticPluginClass.CallStatic("receiveUnityActivity", _unityActivity);
                }

                Debug.Log("[AndroidMicrophoneController] Restarting device change listening (resume).");
                try { _pluginInstance.Call("StartDeviceChangeListening"); } catch (System.Exception e) { Debug.LogError($"Error in StartDeviceChangeListening (resume): {e.Message}"); }
                // The refresh sets its own status message; a message sent after it replaces that
                // one.
                RefreshMicrophoneListInternal(); // This will also set status message
            }
            else { OnStatusMessage?.Invoke("Resumed, but plugin failed to (re)initialize."); }

            // If it was streaming before pause, its state is now stopped. User needs to re-press Start.
            // We keep _currentSelectedDeviceName as the device they want to start.
            if (_wasStreamingBeforePause)
            {
                // Streaming is not restarted on resume; the selection is kept so a single Start
                // resumes the same device.
                OnStatusMessage?.Invoke($"App resumed. Mic '{GetFriendlyDeviceName(lastSelectedDeviceBeforePause)}' was streaming. Please press Start to resume.");
            }
        }
    }
    #endregion
}
