/*
 * Publishes one local microphone as a LiveKit audio track in a Unity scene and keeps a TMP
 * dropdown, a mute flag and a volume level in step with it. SetupNativeMicrophone binds a Room,
 * wires the dropdown and room events, adopts a microphone publication already on the room, and
 * starts a permission check that fills the device list. Publishing, unpublishing and switching run
 * as coroutines guarded by the shared isOperating flag. Publishing builds a hidden AudioSource,
 * wraps it in a MicrophoneSource, creates and publishes a track, then starts capture. Room
 * callbacks set the published and muted state and start a watcher that falls back to another
 * device when the active one disappears; ResetMicState tears the local pieces down.
 */
using UnityEngine;
using System.Collections;
using System.Linq;
using LiveKit;
using LiveKit.Proto;
using TMPro;
using System.Collections.Generic;
using UnityEngine.Android;
using System;

/// <summary>
/// Serves one room at a time: SetupNativeMicrophone must run before publishing, because the publish
/// paths read currentRoom and its LocalParticipant, and Cleanup clears the room again.
/// </summary>
public class NativeMicrophoneModule : MonoBehaviour
{
    #region
    #region Fields and Properties
    // ===== UI COMPONENT REFERENCES =====
    private TMP_Dropdown microphoneDropdown;
    /// <summary>
    /// A fresh hidden object is made on each publish, kept across scene loads, and destroyed by
    /// ResetMicState or before the next one is made.
    /// </summary>
    private GameObject currentAudioObject;
    /// <summary>
    /// Capture plays through this source; Update reads its output for the volume level, and
    /// FinalizeAudioSetup treats its isPlaying as proof that capture started.
    /// </summary>
    private AudioSource microphoneAudioSource;

    public Room currentRoom;
    [SerializeField] private Utils.LoggerColor loggerColor = Utils.LoggerColor.Green;
    /// <summary>
    /// Maximum audio bitrate in bits per second, cast to ulong for the publish options; the default
    /// 64000 is 64 kbps.
    /// </summary>
    [SerializeField] private int microphoneBitrate = 64000;

    // ===== AUDIO INPUT DEVICE DATA =====
    private List<string> audioInputDeviceNames = new List<string>();
    /// <summary>
    /// PlayerPrefs key holding the last chosen device name; it is written on each selection and
    /// read at the start of each publish.
    /// </summary>
    const string LastUsedMicPlayerPrefsKey = "LiveKit_LastUsedNativeMic";

    // ===== LIVEKIT CORE REFERENCES =====
    private ILocalTrack currentAudioTrack;
    /// <summary>
    /// Assigned only by HandleLocalTrackPublished; the unpublish and mute room events are matched
    /// against it.
    /// </summary>
    private LocalTrackPublication currentMicPublication;
    /// <summary>
    /// Set when a track is configured, before publishing, and stopped in ResetMicState.
    /// </summary>
    private RtcAudioSource currentRtcSource;

    // ===== CURRENT STATE =====
    private bool isMicPublished = false;
    private bool isMicrophoneMuted = false;
    /// <summary>
    /// Several paths rewrite this: a refresh fallback, the preferred-device load, a switch, and
    /// UpdateMicrophoneDropdown when the stored name is not in the list.
    /// </summary>
    private string selectedMicDevice = null;
    /// <summary>
    /// Stays false from setup until the first device refresh; while false with permission granted,
    /// the dropdown shows a refreshing placeholder instead of options.
    /// </summary>
    private bool deviceFetchAttempted = false;
    /// <summary>
    /// Lock held by the publish, unpublish and switch coroutines; the public methods refuse to
    /// start while it is set, and the watcher skips its checks.
    /// </summary>
    private bool isOperating = false;
    /// <summary>
    /// True only during the final start step of publishing, so the published-track handler can tell
    /// that local components are being built.
    /// </summary>
    private bool isPublishing = false;
    /// <summary>
    /// Kept so a running watcher can be stopped before another starts and when the state is reset.
    /// </summary>
    private Coroutine deviceWatcherCoroutine;

    // ===== EVENTS =====
    public event System.Action OnMicrophonePublished;
    public event System.Action OnMicrophoneUnpublished;
    public event System.Action<bool> OnMicrophoneMutedStateChanged;
    public event System.Action OnAudioDeviceListChanged;
    /// <summary>
    /// Fires after each permission check with the same result passed to that check's callback.
    /// </summary>
    public event System.Action<bool> OnPermissionChecked;
    /// <summary>Fires after a publish attempt. True if successful.</summary>
    public event Action<bool> OnPublishAttemptComplete;

    // ===== PERMISSION =====
    private enum PermissionState { Unknown, Checking, Granted, Denied }
    /// <summary>
    /// Each check moves this Unknown, then Checking, then Granted or Denied;
    /// UpdateMicrophoneDropdown picks its placeholder text from it.
    /// </summary>
    private PermissionState micPermissionState = PermissionState.Unknown;

    /// <summary>
    /// RMS level scaled into 0..1 and recomputed each frame; it reads 0 whenever the mic is
    /// unpublished or its source is not playing.
    /// </summary>
    public float CurrentMicVolume { get; private set; } = 0f;
    private float[] _audioSamples = new float[SampleWindow];
    private const int SampleWindow = 512;
    /// <summary>
    /// Gain applied to the RMS before clamping: with 30, an RMS of 0.01 reads as 0.3, and any RMS
    /// from about 0.0333 upward reads as 1.
    /// </summary>
    private float _volumeMultiplier = 30f;
    /// <summary>
    /// Lets only the first error in a run of failed reads be logged; a successful read sets it back
    /// to true.
    /// </summary>
    private bool _logVolumeError = true;

    public string CurrentSelectedDeviceName => selectedMicDevice;
    public bool IsMicPublished => isMicPublished;
    public bool IsMicMuted => isMicrophoneMuted;
    public bool IsOperating => isOperating;
    /// <summary>
    /// AsReadOnly wraps the live list, so callers see later refreshes but cannot change it.
    /// </summary>
    public IReadOnlyList<string> AvailableAudioInputDeviceNames => audioInputDeviceNames.AsReadOnly();

    #endregion
    #endregion
    #region
    #region Initialization
    /// <summary>
    /// Binds the module to a room and starts the permission check; a null room is logged and leaves
    /// all current state and subscriptions untouched.
    /// </summary>
    public void SetupNativeMicrophone(Room room)
    {
        if (room == null)
        {
            Utils.CustomLogger.LogError(this, "Cannot setup: Room is null.", loggerColor);
            return;
        }
        // A previous room's handlers are detached first, so only the new room drives this module.
        UnsubscribeFromRoomEvents();
        // Must come after the unsubscribe above, since UnsubscribeFromRoomEvents detaches from
        // whatever currentRoom holds.
        this.currentRoom = room;
        this.microphoneDropdown = ScriptManager.LivekitController.microphoneDropdown;
        Utils.CustomLogger.Log(this, "NativeMicrophoneModule Initialized.", loggerColor);

        // ===== INITIALIZE STATE =====
        micPermissionState = PermissionState.Unknown;
        deviceFetchAttempted = false;
        audioInputDeviceNames.Clear();

        // ===== SETUP DROPDOWN UI =====
        if (microphoneDropdown != null)
        {
            // Removed first so a setup for a new room does not add the listener twice.
            microphoneDropdown.onValueChanged.RemoveListener(OnMicrophoneSelectionChanged);
            microphoneDropdown.onValueChanged.AddListener(OnMicrophoneSelectionChanged);
        }

        // ===== SET DEFAULT SAMPLE RATE =====
        float systemSampleRate = AudioSettings.outputSampleRate;
        // Default rates for sources created later follow Unity's output rate, so an output at
        // 48000 Hz sets both defaults to 48000.
        RtcAudioSource.DefaultSampleRate = (uint)systemSampleRate;
        RtcAudioSource.DefaultMirophoneSampleRate = (uint)systemSampleRate;
        Utils.CustomLogger.Log(this, $"Set LiveKit Default Sample Rates to: {systemSampleRate}", loggerColor);

        // ===== SUBSCRIBE TO ROOM EVENTS =====
        SubscribeToRoomEvents();

        // ===== CHECK EXISTING PUBLICATION =====
        CheckExistingMicPublication();

        // ===== REQUEST PERMISSION =====
        StartCoroutine(CheckAndRequestMicPermissionCoroutine());
    }

    private void OnDestroy()
    {
        Cleanup();
    }

    /// <summary>
    /// Coroutines are stopped first so no publish sequence or watcher keeps acting on the room
    /// being released.
    /// </summary>
    private void Cleanup()
    {
        Utils.CustomLogger.Log(this, "Cleaning up NativeMicrophoneModule...", loggerColor);
        StopAllCoroutines();

        // ===== UNSUBSCRIBE FROM ROOM EVENTS =====
        UnsubscribeFromRoomEvents();

        // ===== UNSUBSCRIBE FROM UI EVENTS =====
        if (microphoneDropdown != null)
        {
            microphoneDropdown.onValueChanged.RemoveListener(OnMicrophoneSelectionChanged);
        }

        // ===== UNPUBLISH TRACK IF ACTIVE =====
        if (isMicPublished)
        {
            try
            {
                // The unpublish request is not awaited; local state is reset right after it
                // regardless of its outcome.
                currentRoom.LocalParticipant.UnpublishTrack(currentAudioTrack, true);
            }
            catch (Exception ex)
            {
                Utils.CustomLogger.LogWarning(this, $"Ignoring error during cleanup unpublish: {ex.Message}", loggerColor);
            }
        }

        // ===== RESET STATE =====
        ResetMicState();
        // With the room cleared, a later publish fails its pre-flight check until setup runs
        // again.
        currentRoom = null;
        Utils.CustomLogger.Log(this, "NativeMicrophoneModule cleaned up.", loggerColor);
    }
    #endregion
    #endregion
    #region
    #region Update Logic
    private void Update()
    {
        // Use Source Output if published and playing, otherwise 0
        if (isMicPublished && microphoneAudioSource != null && microphoneAudioSource.isPlaying && _audioSamples != null)
        {
            try
            {
                // Fills all 512 entries with the most recent output of channel 0.
                microphoneAudioSource.GetOutputData(_audioSamples, 0);
                float sum = 0f;
                for (int k = 0; k < _audioSamples.Length; k++) { sum += _audioSamples[k] * _audioSamples[k]; }
                // Example: 512 samples of 0.02 each give a sum of 0.2048, a mean of 0.0004, an RMS
                // of 0.02, and a level of 0.6 after the gain of 30.
                float rms = Mathf.Sqrt(sum / _audioSamples.Length);
                CurrentMicVolume = Mathf.Clamp01(rms * _volumeMultiplier);
                _logVolumeError = true;
            }
            catch (Exception ex)
            {
                // Logged once per run of failures; the level drops to 0 until a read succeeds.
                if (_logVolumeError) { Utils.CustomLogger.LogError(this, $"Error getting audio data for volume: {ex.Message}", loggerColor); _logVolumeError = false; }
                CurrentMicVolume = 0f;
            }
        }
        else
        {
            CurrentMicVolume = 0f;
        }
    }
    #endregion
    #endregion
    #region Public API
    #region
    /// <summary>
    /// Initiates the process to publish the selected microphone track.
    /// </summary>
    public void PublishMicrophone()
    {
        // Each pre-flight exit below fires OnPublishAttemptComplete at once, since no coroutine
        // will fire it.
        if (currentRoom?.LocalParticipant == null)
        {
            Utils.CustomLogger.LogError(this, "Cannot publish: Room or LocalParticipant not available.", loggerColor);
            OnPublishAttemptComplete?.Invoke(false); // Fire immediately on pre-flight failure
            return;
        }
        if (isMicPublished)
        {
            Utils.CustomLogger.LogWarning(this, "Microphone already published.", loggerColor);
            // An existing publication counts as a successful attempt.
            OnPublishAttemptComplete?.Invoke(true); // It's already a success
            return;
        }
        if (isOperating)
        {
            Utils.CustomLogger.LogWarning(this, "Cannot publish: Another operation is in progress.", loggerColor);
            OnPublishAttemptComplete?.Invoke(false); // Fire on operational conflict
            return;
        }

        // From here the result event is fired by the coroutine's finally block once the sequence
        // ends.
        StartCoroutine(PublishMicrophoneCoroutine());
    }

    /// <summary>
    /// Does not check isMicPublished: the reset runs even when nothing is published, and still
    /// rebuilds the dropdown.
    /// </summary>
    public void UnpublishMicrophone()
    {
        if (isOperating)
        {
            Utils.CustomLogger.LogWarning(this, "Cannot unpublish: Another operation is in progress.", loggerColor);
            return;
        }
        // We still use a coroutine to ensure the sequence is respected, even if we unpublish immediately.
        StartCoroutine(UnpublishAndResetCoroutine());
    }

    /// <summary>
    /// Keeps the selection if it is still listed, otherwise falls back to the first device or null,
    /// then rebuilds the dropdown.
    /// </summary>
    public void RefreshAudioDevices()
    {
        if (isOperating)
        {
            Utils.CustomLogger.LogWarning(this, "Cannot refresh devices: An operation is already in progress.", loggerColor);
            return;
        }

        Utils.CustomLogger.Log(this, "RefreshAudioDevices called. Refreshing list while preserving selection if possible.", loggerColor);

        RefreshAudioDevicesInternal();
        UpdateMicrophoneDropdown();
    }

    /// <summary>
    /// Validates the name against the last refreshed list, then either stores it as the preference
    /// or runs a full unpublish and republish.
    /// </summary>
    public void SwitchMicrophone(string newDeviceName)
    {
        if (isOperating)
        {
            Utils.CustomLogger.LogWarning(this, "Cannot switch: Another operation is in progress.", loggerColor);
            return;
        }
        // Only names from the last refresh are accepted, so a newly attached device needs a
        // refresh first.
        if (string.IsNullOrEmpty(newDeviceName) || !audioInputDeviceNames.Contains(newDeviceName))
        {
            Utils.CustomLogger.LogError(this, $"Cannot switch: Device '{newDeviceName}' is invalid or not found.", loggerColor);
            return;
        }
        if (selectedMicDevice == newDeviceName)
        {
            Utils.CustomLogger.Log(this, "Switch ignored: already using this device.", loggerColor);
            return;
        }

        // If not published, just update the selection. This handles user choices before the initial publish.
        if (!isMicPublished)
        {
            Utils.CustomLogger.Log(this, $"Mic not published. Storing '{newDeviceName}' as preferred device.", loggerColor);
            selectedMicDevice = newDeviceName;
            PlayerPrefs.SetString(LastUsedMicPlayerPrefsKey, newDeviceName);
            PlayerPrefs.Save();
            SelectDeviceInDropdown(newDeviceName);
            return;
        }

        // If published, perform a full unpublish -> publish cycle.
        StartCoroutine(SwitchMicrophoneCoroutine(newDeviceName));
    }


    /// <summary>
    /// Mutes the currently published microphone track.
    /// </summary>
    public void MuteMicrophone()
    {
        if (!isMicPublished || currentAudioTrack == null)
        {
            Utils.CustomLogger.LogWarning(this, "Cannot mute: Mic not published.", loggerColor);
            return;
        }
        if (isMicrophoneMuted) return; // Already muted

        // Set before the SDK call so OnRoomTrackMuted, if raised, sees the flag already set and
        // does not fire the event a second time.
        isMicrophoneMuted = true; // Optimistic update
        try
        {
            currentAudioTrack.SetMute(true); // Request mute
            Utils.CustomLogger.Log(this, "Mute request sent.", loggerColor);
            // The event fires only when SetMute returned without an exception.
            OnMicrophoneMutedStateChanged?.Invoke(true);
        }
        catch (Exception ex)
        {
            Utils.CustomLogger.LogError(this, $"Error during mute: {ex.Message}", loggerColor);
            isMicrophoneMuted = false; // Revert optimistic update on error
        }
    }

    /// <summary>
    /// Unmutes the currently published microphone track.
    /// </summary>
    public void UnmuteMicrophone()
    {
        if (!isMicPublished || currentAudioTrack == null)
        {
            Utils.CustomLogger.LogWarning(this, "Cannot unmute: Mic not published.", loggerColor);
            return;
        }
        if (!isMicrophoneMuted) return; // Already unmuted

        // Set first for the same reason as in MuteMicrophone: OnRoomTrackUnmuted then does not
        // repeat the event.
        isMicrophoneMuted = false; // Optimistic update
        try
        {
            currentAudioTrack.SetMute(false); // Request unmute
            Utils.CustomLogger.Log(this, "Unmute request sent.", loggerColor);
            OnMicrophoneMutedStateChanged?.Invoke(false);
        }
        catch (Exception ex)
        {
            Utils.CustomLogger.LogError(this, $"Error during unmute: {ex.Message}", loggerColor);
            isMicrophoneMuted = true; // Revert optimistic update on error
        }
    }
    #endregion
    #endregion
    #region Coroutines

    #region
    /// <summary>
    /// Runs six steps in order: wait for connection, confirm permission, pick a device, build the
    /// source and track, publish, then start capture. Any failure after the track is built resets
    /// local state, and a failure after publishing also unpublishes.
    /// </summary>
    private IEnumerator PublishMicrophoneCoroutine()
    {
        isOperating = true;
        bool overallSuccess = false; // Track overall success for the event

        // A yield break inside the try still runs the finally block, so each early exit releases
        // the lock and reports false.
        try // Wrap everything in try/finally to ensure isOperating is reset
        {
            Utils.CustomLogger.Log(this, "[1/6] Waiting for a stable room connection...", loggerColor);
            float waitStartTime = Time.time;
            // Polls once per frame; more than 10 seconds of Time.time without a connected state
            // aborts the publish.
            while (currentRoom.ConnectionState != ConnectionState.ConnConnected)
            {
                if (Time.time - waitStartTime > 10f)
                {
                    Utils.CustomLogger.LogError(this, "Timed out waiting for room to connect. Aborting publish.", loggerColor);
                    yield break;
                }
                yield return null;
            }
            Utils.CustomLogger.Log(this, "Room is connected.", loggerColor);

            Utils.CustomLogger.Log(this, "[2/6] Checking microphone permission...", loggerColor);
            if (micPermissionState != PermissionState.Granted)
            {
                bool permissionGrantedResult = false;
                // Permission is checked again only when not already granted; the lambda captures
                // the result the check reports.
                yield return StartCoroutine(CheckAndRequestMicPermissionCoroutine(granted => permissionGrantedResult = granted));
                if (!permissionGrantedResult)
                {
                    Utils.CustomLogger.LogError(this, "Permission denied. Aborting publish.", loggerColor);
                    yield break; // Exit coroutine
                }
            }

            Utils.CustomLogger.Log(this, "[3/6] Loading preferred device...", loggerColor);
            // Refreshes devices and applies the saved preference; the dropdown is rebuilt so it
            // shows the chosen device.
            LoadAndSelectPreferredDevice();
            UpdateMicrophoneDropdown();

            if (string.IsNullOrEmpty(selectedMicDevice))
            {
                Utils.CustomLogger.LogError(this, "No audio input devices found. Aborting publish.", loggerColor);
                yield break; // Exit coroutine
            }
            Utils.CustomLogger.Log(this, $"Attempting to publish with device: {selectedMicDevice}", loggerColor);

            Utils.CustomLogger.Log(this, "[4/6] Initializing audio components and track...", loggerColor);
            // Replaces any previous audio object, so the source built next always wraps a fresh
            // AudioSource.
            InitializeAudioComponents();

            if (!ConfigureRtcAudioSource(out RtcAudioSource configuredRtcSource))
            {
                Utils.CustomLogger.LogError(this, "Failed to configure microphone source or create track.", loggerColor);
                ResetMicState();
                yield break;
            }

            Utils.CustomLogger.Log(this, "[5/6] Publishing track to the room...", loggerColor);
            // Marks the track as the microphone source, which HandleLocalTrackPublished requires
            // before it adopts the publication.
            var trackOptions = new TrackPublishOptions { AudioEncoding = new AudioEncoding { MaxBitrate = (ulong)this.microphoneBitrate }, Source = TrackSource.SourceMicrophone };
            var publishInstruction = currentRoom.LocalParticipant.PublishTrack(currentAudioTrack, trackOptions);
            // Yielding the instruction suspends the coroutine until the SDK reports the publish
            // result.
            yield return publishInstruction;

            if (publishInstruction.IsError)
            {
                Utils.CustomLogger.LogError(this, "Failed to publish track (LiveKit SDK returned an error).", loggerColor);
                ResetMicState();
                yield break;
            }

            Utils.CustomLogger.Log(this, "[6/6] Finalizing audio setup and starting microphone...", loggerColor);
            // Set around the start step so HandleLocalTrackPublished does not treat a publication
            // arriving now as a reconnect.
            isPublishing = true;
            bool finalizeSuccess = false;
            yield return StartCoroutine(FinalizeAudioSetup(configuredRtcSource, (success) => finalizeSuccess = success));
            isPublishing = false;

            if (!finalizeSuccess)
            {
                Utils.CustomLogger.LogError(this, "Failed to start the microphone source. Unpublishing...", loggerColor);
                // Errors from this unpublish are discarded so the state reset below always runs.
                try { currentRoom.LocalParticipant.UnpublishTrack(currentAudioTrack, true); } catch { } // Best effort unpublish
                ResetMicState();
            }
            else
            {
                Utils.CustomLogger.Log(this, "Microphone published and started successfully!", loggerColor);
                overallSuccess = true; // <<< Mark success
            }
        }
        finally
        {
            isOperating = false;
            OnPublishAttemptComplete?.Invoke(overallSuccess); // <<< Invoke event on success or failure
            Utils.CustomLogger.Log(this, $"Publish sequence finished. Success: {overallSuccess}", loggerColor);
        }
    }

    /// <summary>
    /// A coroutine that handles the forceful unpublishing and state reset for the microphone.
    /// </summary>
    private IEnumerator UnpublishAndResetCoroutine()
    {
        // Unpublishes if a track is published, waits for the SDK, then resets all local state
        // whatever the outcome.
        isOperating = true;
        Utils.CustomLogger.Log(this, "Starting forceful unpublish and reset sequence...", loggerColor);

        UnpublishTrackInstruction unpublishInstruction = null;

        try
        {
            // Step 1: Attempt to unpublish from LiveKit. This is wrapped in a try/catch
            // so that any SDK error doesn't stop our critical state cleanup from running.
            if (isMicPublished && currentAudioTrack != null)
            {
                if (currentRoom?.LocalParticipant != null)
                {
                    Utils.CustomLogger.Log(this, $"Attempting to unpublish track {currentAudioTrack.Sid} from SDK.", loggerColor);
                    // Only a live publication with a track and a participant produces an
                    // instruction; otherwise the wait below is skipped.
                    unpublishInstruction = currentRoom.LocalParticipant.UnpublishTrack(currentAudioTrack, true);
                }
            }
        }
        catch (Exception ex)
        {
            Utils.CustomLogger.LogError(this, $"Error during SDK unpublish call: {ex.Message}. Continuing to reset state.", loggerColor);
        }

        // Step 2: Wait for the SDK to report back (it might already be done or fail).
        if (unpublishInstruction != null)
        {
            // The result of the unpublish is not inspected; the reset below follows either way.
            yield return unpublishInstruction;
        }

        // Step 3: Unconditionally reset the local state. This is the most important step.
        Utils.CustomLogger.Log(this, "Resetting all local microphone state.", loggerColor);
        // Runs even when the SDK call threw, so the module never keeps a half-published state.
        ResetMicState();
        UpdateMicrophoneDropdown(); // Update UI to reflect default (no mic) state

        isOperating = false;
        Utils.CustomLogger.Log(this, "Forceful unpublish and reset sequence finished.", loggerColor);
    }

    /// <summary>
    /// A coroutine that handles the clean switch from one microphone to another.
    /// </summary>
    private IEnumerator SwitchMicrophoneCoroutine(string newDeviceName)
    {
        // Holds the lock across both halves; the inner coroutines also set and clear it
        // themselves.
        isOperating = true; // Lock to prevent other actions

        try
        {
            // Step 1: UNPUBLISH
            Utils.CustomLogger.Log(this, $"[SWITCH 1/2] Unpublishing current microphone to switch to '{newDeviceName}'...", loggerColor);
            // The unpublish completes before the new device is chosen, so the old track is gone
            // first.
            yield return StartCoroutine(UnpublishAndResetCoroutine());

            // Step 2: PUBLISH with the new device
            Utils.CustomLogger.Log(this, $"[SWITCH 2/2] Publishing with new device...", loggerColor);

            // Set the new device as the preferred one
            selectedMicDevice = newDeviceName;
            PlayerPrefs.SetString(LastUsedMicPlayerPrefsKey, newDeviceName);
            PlayerPrefs.Save();
            SelectDeviceInDropdown(newDeviceName);

            // Now, start the publish sequence.
            yield return StartCoroutine(PublishMicrophoneCoroutine());

        }
        finally
        {
            // The individual coroutines handle their own isOperating flags,
            // but this ensures it's always false if something goes wrong.
            isOperating = false;
            Utils.CustomLogger.Log(this, "Switch sequence finished.", loggerColor);
        }
    }

    /// <summary>
    /// Sets the permission state and device list; the optional callback and OnPermissionChecked
    /// both receive the same result.
    /// </summary>
    private IEnumerator CheckAndRequestMicPermissionCoroutine(Action<bool> onPermissionResult = null)
    {
        Utils.CustomLogger.Log(this, "Checking/Requesting microphone permission...", loggerColor);
        micPermissionState = PermissionState.Checking;
        // Shows the checking placeholder while the request is outstanding.
        UpdateMicrophoneDropdown();

        bool finalPermissionGranted = false;
        // On Android the user is asked for microphone access first; the answer is read after the
        // frame below.
        bool isAndroid = Application.platform == RuntimePlatform.Android;
        if (isAndroid && !Permission.HasUserAuthorizedPermission(Permission.Microphone))
            Permission.RequestUserPermission(Permission.Microphone);
        // One frame passes before the outcome is read below.
        yield return null; // Allow UI to update

        // Access needs the Android permission where it applies and a device in the list. No
        // devices is treated as Denied, whether the cause is refused access or no microphone.
        finalPermissionGranted = (!isAndroid || Permission.HasUserAuthorizedPermission(Permission.Microphone))
            && Microphone.devices != null && Microphone.devices.Length > 0;
        if (!finalPermissionGranted)
        {
            Utils.CustomLogger.LogWarning(this, "No microphone devices found. This implies permission is denied or no mic is connected.", loggerColor);
        }

        // Denied covers both refused access and no microphone attached; the dropdown shows the
        // same placeholder for each.
        micPermissionState = finalPermissionGranted ? PermissionState.Granted : PermissionState.Denied;
        Utils.CustomLogger.Log(this, $"Permission check complete. State: {micPermissionState}", loggerColor);

        // Only a grant refreshes the list; a denial leaves the list as it was.
        if (finalPermissionGranted) RefreshAudioDevicesInternal();

        UpdateMicrophoneDropdown();
        onPermissionResult?.Invoke(finalPermissionGranted);
        OnPermissionChecked?.Invoke(finalPermissionGranted);
    }

    /// <summary>
    /// Every 2 seconds checks that the active device is still attached, and on loss either switches
    /// to the first remaining device or unpublishes, then stops.
    /// </summary>
    private IEnumerator DeviceWatcherCoroutine()
    {
        Utils.CustomLogger.Log(this, "Starting device watcher for microphone disconnects.", loggerColor);
        // Ends when the mic is no longer published at the loop check; ResetMicState also stops it
        // directly.
        while (isMicPublished)
        {
            yield return new WaitForSeconds(2.0f);

            // Skipped during an operation so the check never interferes with a running publish,
            // unpublish or switch.
            if (isOperating || !isMicPublished) continue;

            string[] currentDevices = Microphone.devices;
            // A null device list counts as the device being gone.
            bool isCurrentDeviceGone = currentDevices == null || !currentDevices.Contains(selectedMicDevice);

            if (isCurrentDeviceGone)
            {
                Utils.CustomLogger.LogWarning(this, $"[WATCHER] Active microphone '{selectedMicDevice}' was disconnected!", loggerColor);
                // Example: with devices A and B remaining after C vanished, the fallback is A.
                string newDefaultDevice = (currentDevices != null && currentDevices.Length > 0) ? currentDevices[0] : null;

                if (newDefaultDevice != null)
                {
                    Utils.CustomLogger.Log(this, $"[WATCHER] Attempting to fall back to new default device: '{newDefaultDevice}'", loggerColor);
                    // The list SwitchMicrophone checks is refreshed first, so a device attached
                    // since the last refresh is accepted; the refresh's own fallback selection is
                    // undone so the switch still sees the vanished device as the active one.
                    string vanishedDevice = selectedMicDevice;
                    RefreshAudioDevicesInternal();
                    selectedMicDevice = vanishedDevice;
                    // We reuse our robust SwitchMicrophone logic
                    SwitchMicrophone(newDefaultDevice);
                }
                else
                {
                    Utils.CustomLogger.LogError(this, "[WATCHER] Device disconnected and no other microphones are available. Unpublishing.", loggerColor);
                    UnpublishMicrophone(); // This will reset the state completely.
                }
                // One action per watcher; a successful republish starts a new watcher from the
                // published-track handler.
                yield break; // Stop watching once we've taken action.
            }
        }
        Utils.CustomLogger.Log(this, "Device watcher stopped.", loggerColor);
    }
    #endregion

    #region Device Management Helper Methods

    /// <summary>
    /// Rebuilds the list from Microphone.devices, keeps the selection if still present, otherwise
    /// selects the first device or null, and fires the list-changed event only on a real change.
    /// </summary>
    public void RefreshAudioDevicesInternal()
    {
        Utils.CustomLogger.Log(this, "Refreshing audio devices list...", loggerColor);
        // Snapshot taken before clearing so the new list can be compared with it below.
        List<string> oldDeviceList = new List<string>(audioInputDeviceNames);
        audioInputDeviceNames.Clear();

        string[] devicesFromUnity = Microphone.devices;
        if (devicesFromUnity != null)
        {
            audioInputDeviceNames.AddRange(devicesFromUnity);
        }

        Utils.CustomLogger.Log(this, $"Windows/Editor: Found {audioInputDeviceNames.Count} devices.", loggerColor);

        deviceFetchAttempted = true;

        // Example: selection B with devices A, B keeps B; selection C with devices A, B becomes A;
        // no devices makes it null.
        if (!string.IsNullOrEmpty(selectedMicDevice) && audioInputDeviceNames.Contains(selectedMicDevice))
        {
            Utils.CustomLogger.Log(this, $"Refresh confirmed that selected device '{selectedMicDevice}' is still available.");
        }
        else if (audioInputDeviceNames.Count > 0)
        {
            Utils.CustomLogger.LogWarning(this, $"Previously selected device '{selectedMicDevice}' is no longer available. Falling back to '{audioInputDeviceNames[0]}'.");
            selectedMicDevice = audioInputDeviceNames[0];
        }
        else
        {
            Utils.CustomLogger.LogWarning(this, $"No audio input devices found after refresh.");
            selectedMicDevice = null;
        }

        // The comparison is order-sensitive, so a list going from A, B to B, A also counts as a
        // change.
        if (!oldDeviceList.SequenceEqual(audioInputDeviceNames))
        {
            OnAudioDeviceListChanged?.Invoke();
        }
    }
    /// <summary>
    /// Prefers the saved device if it is attached, otherwise the first one, and saves the result.
    /// </summary>
    private void LoadAndSelectPreferredDevice()
    {
        // Read before the refresh, whose fallback may replace the selection with the first device.
        string savedDeviceName = PlayerPrefs.GetString(LastUsedMicPlayerPrefsKey, "");
        RefreshAudioDevicesInternal();

        if (audioInputDeviceNames.Count == 0)
        {
            selectedMicDevice = null;
            return;
        }

        if (!string.IsNullOrEmpty(savedDeviceName) && audioInputDeviceNames.Contains(savedDeviceName))
        {
            selectedMicDevice = savedDeviceName;
        }
        else
        {
            selectedMicDevice = audioInputDeviceNames[0];
        }
        // The fallback is saved too, so the first device becomes the remembered preference.
        PlayerPrefs.SetString(LastUsedMicPlayerPrefsKey, selectedMicDevice);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Creates the object and AudioSource that the microphone source drives; the sample buffer is
    /// reallocated at the window size.
    /// </summary>
    private void InitializeAudioComponents()
    {
        if (currentAudioObject != null) Destroy(currentAudioObject);
        currentAudioObject = new GameObject("LiveKit-NativeAudioSource");
        DontDestroyOnLoad(currentAudioObject);
        microphoneAudioSource = currentAudioObject.AddComponent<AudioSource>();
        // A spatialBlend of 0 makes the source fully 2D, so its output is not attenuated by
        // distance.
        microphoneAudioSource.spatialBlend = 0f;
        microphoneAudioSource.loop = true;
        _audioSamples = new float[SampleWindow]; // Initialize here
    }

    /// <summary>
    /// Wraps the AudioSource in a MicrophoneSource for the selected device, creates the track, and
    /// reports whether a track exists; any exception yields false.
    /// </summary>
    private bool ConfigureRtcAudioSource(out RtcAudioSource rtcSource)
    {
        rtcSource = null;
        if (microphoneAudioSource == null)
        {
            return false;
        }
        

        try
        {
            MicrophoneSource micSource = new MicrophoneSource(microphoneAudioSource);
            int minFreq, maxFreq;
            // Unity reports zero for both caps when a device accepts any rate, which falls back to
            // 48000 here; caps of 16000 to 44100 choose 44100.
            Microphone.GetDeviceCaps(selectedMicDevice, out minFreq, out maxFreq);
            int sampleRate = (maxFreq > 0) ? maxFreq : 48000;
            micSource.Configure(selectedMicDevice, true, 1, sampleRate);

            rtcSource = micSource;
            // Stored so ResetMicState can stop this source later.
            currentRtcSource = rtcSource;

            // The returned track is what PublishTrack receives in the publish sequence.
            currentAudioTrack = LocalAudioTrack.CreateAudioTrack("microphone", rtcSource, currentRoom);
            return currentAudioTrack != null;
        }
        catch (Exception e)
        {
            Utils.CustomLogger.LogError(this, $"Error configuring RTC audio source: {e.Message}", loggerColor);
            return false;
        }
    }

    /// <summary>
    /// Prepares the RtcAudioSource by setting it up and waiting for it to be ready before starting.
    /// </summary>
    private IEnumerator FinalizeAudioSetup(RtcAudioSource rtcSourceToFinalize, System.Action<bool> onComplete)
    {
        if (rtcSourceToFinalize == null)
        {
            onComplete?.Invoke(false);
            yield break;
        }

        bool success = false;

        // Yielding the result of PrepareAndStart suspends until it completes.
        yield return rtcSourceToFinalize.PrepareAndStart();

        // Now, check the final result after awaiting
        success = microphoneAudioSource != null && microphoneAudioSource.isPlaying;

        onComplete?.Invoke(success);
    }


    /// <summary>
    /// Resets the microphone-related state variables to their initial values after unpublishing.
    /// </summary>
    private void ResetMicState()
    {
        // The watcher stops first so it cannot act on state being torn down.
        if (deviceWatcherCoroutine != null)
        {
            StopCoroutine(deviceWatcherCoroutine);
            deviceWatcherCoroutine = null;
        }

        // Capture is stopped before its AudioSource object is destroyed.
        if (currentRtcSource != null) { currentRtcSource.Stop(); currentRtcSource = null; }
        if (currentAudioObject != null) { Destroy(currentAudioObject); currentAudioObject = null; }

        microphoneAudioSource = null;
        currentAudioTrack = null;
        currentMicPublication = null;

        // Captured before clearing so the unpublished and muted events fire only when a
        // publication actually ended; a reset of an idle module is silent.
        bool wasPublished = isMicPublished;
        isMicPublished = false;
        isMicrophoneMuted = false;
        isPublishing = false;

        if (wasPublished)
        {
            OnMicrophoneUnpublished?.Invoke();
            OnMicrophoneMutedStateChanged?.Invoke(false);
        }
    }
    #endregion
    #region
    /// <summary>
    /// Maps a dropdown index to a device name and hands it to SwitchMicrophone, which applies its
    /// own lock and validation.
    /// </summary>
    private void OnMicrophoneSelectionChanged(int index)
    {
        // A non-interactable dropdown is showing a placeholder, so its index has no device behind
        // it.
        if (!microphoneDropdown.interactable || index < 0 || index >= audioInputDeviceNames.Count)
            return;

        string newDeviceName = audioInputDeviceNames[index];
        if (selectedMicDevice == newDeviceName)
            return;

        SwitchMicrophone(newDeviceName);
    }

    /// <summary>
    /// Rebuilds the dropdown from the permission state: options and a selection when granted with
    /// devices, otherwise a placeholder text and no options.
    /// </summary>
    private void UpdateMicrophoneDropdown()
    {
        if (microphoneDropdown == null) return;
        microphoneDropdown.ClearOptions();
        List<string> optionsToShow = new List<string>();
        int selectedValue = -1;
        bool interactable = false;
        string placeholderText = "";

        switch (micPermissionState)
        {
            case PermissionState.Unknown: placeholderText = "Grant Permission..."; break;
            case PermissionState.Checking: placeholderText = "Checking Permission..."; break;
            case PermissionState.Denied: placeholderText = "Permission Denied"; break;
            case PermissionState.Granted:
                if (!deviceFetchAttempted) placeholderText = "Refreshing Devices...";
                else if (audioInputDeviceNames.Count > 0)
                {
                    optionsToShow.AddRange(audioInputDeviceNames);
                    // Example: devices A, B with B selected give index 1; a selection C not in the
                    // list gives -1, which becomes 0 below.
                    selectedValue = string.IsNullOrEmpty(selectedMicDevice) ? 0 : audioInputDeviceNames.IndexOf(selectedMicDevice);
                    if (selectedValue == -1) selectedValue = 0;
                    // Writes back the shown device, so a missing or empty selection becomes the
                    // device at the chosen index.
                    selectedMicDevice = audioInputDeviceNames[selectedValue];
                    interactable = true;
                }
                else placeholderText = "No Microphones Found";
                break;
        }

        if (optionsToShow.Count > 0)
        {
            microphoneDropdown.AddOptions(optionsToShow);
            // Sets the index without notifying, so rebuilding never triggers
            // OnMicrophoneSelectionChanged.
            microphoneDropdown.SetValueWithoutNotify(selectedValue);
            var placeholder = microphoneDropdown.placeholder as TMP_Text;
            // A single space hides the placeholder text while options are shown.
            if (placeholder != null) placeholder.text = " ";
        }
        else
        {
            var placeholder = microphoneDropdown.placeholder as TMP_Text;
            if (placeholder != null)
            {
                placeholder.text = placeholderText;
                // OnMicrophoneSelectionChanged ignores any index below zero.
                microphoneDropdown.value = -1;
                microphoneDropdown.RefreshShownValue();
            }
        }
        microphoneDropdown.interactable = interactable;
    }
    /// <summary>
    /// Moves the shown selection without notifying; a name not in the list leaves the dropdown
    /// unchanged.
    /// </summary>
    private void SelectDeviceInDropdown(string deviceName)
    {
        if (microphoneDropdown == null || string.IsNullOrEmpty(deviceName)) return;
        int index = audioInputDeviceNames.IndexOf(deviceName);
        if (index >= 0) { microphoneDropdown.SetValueWithoutNotify(index); }
    }

    /// <summary>
    /// Attaches the four handlers to currentRoom; UnsubscribeFromRoomEvents detaches the same four.
    /// </summary>
    private void SubscribeToRoomEvents()
    {
        if (currentRoom == null) return;
        currentRoom.LocalTrackPublished += HandleLocalTrackPublished;
        currentRoom.LocalTrackUnpublished += HandleLocalTrackUnpublished;
        currentRoom.TrackMuted += OnRoomTrackMuted;
        currentRoom.TrackUnmuted += OnRoomTrackUnmuted;
    }

    private void UnsubscribeFromRoomEvents()
    {
        if (currentRoom == null) return;
        currentRoom.LocalTrackPublished -= HandleLocalTrackPublished;
        currentRoom.LocalTrackUnpublished -= HandleLocalTrackUnpublished;
        currentRoom.TrackMuted -= OnRoomTrackMuted;
        currentRoom.TrackUnmuted -= OnRoomTrackUnmuted;
    }

    /// <summary>
    /// Adopts a local microphone publication: stores it and its track, copies the track's mute
    /// state, rebuilds the UI, fires events, and starts a fresh watcher.
    /// </summary>
    private void HandleLocalTrackPublished(TrackPublication publication, Participant participant)
    {
        if (participant == currentRoom?.LocalParticipant && publication.Source == TrackSource.SourceMicrophone)
        {
            if (publication.Track is ILocalTrack localTrack)
            {
                Utils.CustomLogger.Log(this, $"Event Handled: Local Mic Track Published (SID: {publication.Sid})", loggerColor);
                // The cast yields null for a publication that is not a LocalTrackPublication.
                this.currentMicPublication = publication as LocalTrackPublication;
                this.currentAudioTrack = localTrack;
                this.isMicPublished = true;
                this.isMicrophoneMuted = localTrack.Muted;

                // A publication with no source built and no publish running did not come from this
                // module's publish sequence.
                if (!isPublishing && currentRtcSource == null)
                {
                    Utils.CustomLogger.LogWarning(this, "Mic published without local components (likely reconnect). State might be inconsistent.", loggerColor);
                }

                UpdateMicrophoneDropdown();
                OnMicrophonePublished?.Invoke();
                OnMicrophoneMutedStateChanged?.Invoke(isMicrophoneMuted);
                // Any running watcher is stopped first so only one watches the device.
                if (deviceWatcherCoroutine != null) StopCoroutine(deviceWatcherCoroutine);
                deviceWatcherCoroutine = StartCoroutine(DeviceWatcherCoroutine());
            }
        }
    }

    /// <summary>
    /// Only the stored microphone publication, matched by Sid, resets local state.
    /// </summary>
    private void HandleLocalTrackUnpublished(TrackPublication publication, Participant participant)
    {
        if (participant == currentRoom?.LocalParticipant)
        {
            if (publication.Sid == currentMicPublication?.Sid)
            {
                Utils.CustomLogger.Log(this, $"Event Handled: Local Mic Track Unpublished (SID: {publication.Sid}). Resetting state.", loggerColor);
                ResetMicState();
                UpdateMicrophoneDropdown();
            }
        }
    }

    /// <summary>
    /// Compares references, so only the publication stored by the published-track handler counts;
    /// the flag check avoids repeating the event.
    /// </summary>
    private void OnRoomTrackMuted(TrackPublication publication, Participant participant)
    {
        if (publication == currentMicPublication && !isMicrophoneMuted)
        {
            isMicrophoneMuted = true;
            OnMicrophoneMutedStateChanged?.Invoke(true);
        }
    }

    private void OnRoomTrackUnmuted(TrackPublication publication, Participant participant)
    {
        if (publication == currentMicPublication && isMicrophoneMuted)
        {
            isMicrophoneMuted = false;
            OnMicrophoneMutedStateChanged?.Invoke(false);
        }
    }

    /// <summary>
    /// Routes the first local microphone publication that has a track through the published
    /// handler, so a setup after publishing adopts it.
    /// </summary>
    private void CheckExistingMicPublication()
    {
        if (currentRoom?.LocalParticipant == null) return;
        foreach (var pub in currentRoom.LocalParticipant.Tracks.Values)
        {
            if (pub.Source == TrackSource.SourceMicrophone && pub.Track != null)
            {
                Utils.CustomLogger.Log(this, $"Found existing mic publication on init. SID: {pub.Sid}", loggerColor);
                HandleLocalTrackPublished(pub, currentRoom.LocalParticipant);
                return;
            }
        }
    }
    #endregion
    #endregion
}
