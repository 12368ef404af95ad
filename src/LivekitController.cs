using System;
using System.Text;
using System.Threading.Tasks;
using Features.Authentication;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;
using Utils;

/// <summary>
/// Manages the complete LiveKit connection lifecycle, from token fetching and room connection
/// to event handling and reconnection. This script acts as the "brain" of the LiveKit integration.
/// It relies on other components in the scene to handle UI (MessageBarController),
/// data packets (LivekitTopicHandler), and agent state visualization (ConnectionStatusController).
/// </summary>
public class LivekitController : MonoBehaviour
{
    // LiveKit Connection Settings
    [SerializeField] private GameObject TokenApiUrlObject;
    [SerializeField]
    [Header("Livekit Settings")]
    private string tokenApiUrl = "https://tokens.example/api";
    [SerializeField] private int _requestTimeoutSeconds = 3;

    // --- Interruption and PlayerPrefs Settings ---
    [Header("Interruption Settings")]
    [Tooltip("If true, Mute/Unmute calls will be ignored for realtime mode.")]
    public bool CanBeInterrupt = false;
    [SerializeField]
    private Toggle canBeInterruptToggle;
    private const string Livekit_InterruptablePlayerPrefsKey = "Livekit_Interruptable";

    [Header("Microphone Auto-Publish Settings")]
    [SerializeField]
    [Tooltip("Default setting for auto-publishing microphone on agent connect. Overridden by PlayerPrefs if 'Use Player Prefs For Auto Publish Mic' is enabled. Default is false.")]
    private bool autoPublishMicOnAgentConnectDefault = false;
    private const string Livekit_AutoPublishMicOnAgentConnectPlayerPrefsKey = "Livekit_AutoPublishMicOnAgentConnect";
    private bool _internalAutoPublishMicState;

    [Tooltip("If true, the 'Auto Publish Microphone On Agent Connect' state will be loaded from and saved to PlayerPrefs. Default is true.")]
    public bool saveAutoPublishMicChangesToPlayerPrefs = true;

    public bool AutoPublishMicrophoneOnAgentConnect
    {
        get => _internalAutoPublishMicState;
        set
        {
            if (_internalAutoPublishMicState != value)
            {
                _internalAutoPublishMicState = value;
                if (saveAutoPublishMicChangesToPlayerPrefs)
                {
                    PlayerPrefs.SetInt(Livekit_AutoPublishMicOnAgentConnectPlayerPrefsKey, _internalAutoPublishMicState ? 1 : 0);
                    PlayerPrefs.Save();
                    CustomLogger.Log(this, $"AutoPublishMicrophoneOnAgentConnect setting changed to: {_internalAutoPublishMicState} and saved to PlayerPrefs.", loggerColor);
                }
                else
                {
                    CustomLogger.Log(this, $"AutoPublishMicrophoneOnAgentConnect setting changed to: {_internalAutoPublishMicState} (PlayerPrefs saving disabled for this change).", loggerColor);
                }
            }
        }
    }

    public bool IsMicrophonePublished => _nativeMicrophoneModule?.IsMicPublished ?? false;

    public bool IsMicrophoneMuted => _nativeMicrophoneModule?.IsMicMuted ?? false;

    public bool IsConnected => _liveKitPlatform?.IsConnected ?? false;

    // --- UI & State ---
    [HeaderAttribute("UI References")]
    public GameObject loadingScreen;
    public Image microphoneVolumeBar;
    public Toggle microphoneAccessToggle;
    public Button microphoneAccessButton; // The button to trigger the permission request
    public TMP_Dropdown microphoneDropdown;
    public GameObject hiddenPartOfMicrophone;

    // --- Connection State ---
    public bool isRealtimeOn { get; private set; } = true;
    private bool _stopReconnect;

    // --- Agent Reconnect Settings ---
    [SerializeField]
    [Header("Reconnect Settings")]
    private float _reconnectDelaySeconds = 1f; // The delay before retrying on failure.

    [SerializeField]
    [Header("Agent Reconnect Settings")]
    private float _agentReconnectIntervalSeconds = 10f; // How often to attempt reconnection if agent is not present
    private Coroutine _agentReconnectTimerCoroutine;
    private bool _isAgentConnected = false; // Tracks if the agent is currently connected

    // --- Dependencies (Assign in Inspector) ---
    [SerializeField]
    [Header("Dependencies")]
    private LivekitTopicHandler _topicHandler;
    [SerializeField] private ConnectionStatusController _connectionStatusController;
    [SerializeField] private MessageBarController _messageBarController;
    public TMP_InputField _tokenApiUrlInput;
    public Button _reconnectButton;

    // --- PlayerPrefs Keys ---
    private const string TokenApiUrlPlayerPrefsKey = "Livekit_TokenApiUrl";
    private const string TokenApiUrlSuffix = "/api/livekit/token";

    // --- Header Click State ---
    private int _headerClickCount = 0;
    private float _lastHeaderClickTime = 0f;
    private const float HEADER_CLICK_RESET_TIME_SECONDS = 1.0f; // Reset count if no click for 1 seconds
    private const int REQUIRED_HEADER_CLICKS = 5;

    // --- Microphone Modules ---
    private NativeMicrophoneModule _nativeMicrophoneModule;

    // --- State ---
    private ILiveKitPlatform _liveKitPlatform;
    private readonly LoggerColor loggerColor = LoggerColor.Lime;
    private string _roomName;
    private string _participantName;
    private Coroutine _connectRoutine;
    private Coroutine _monitorInitialAgentConnectionCoroutine;
    private bool _authStatusPublished = false;
    private bool _isUpdatingToggleProgrammatically = false;

    // --- UNITY LIFECYCLE METHODS ---

    private void Start()
    {
        CustomLogger.Log(this, "Starting LivekitController", loggerColor);

        InitializePlatform();
        FindMicrophoneModules();
        LoadAndApplyCanBeInterruptSetting();
        LoadAndApplyAutoPublishMicSetting();
        SubscribeToMicrophoneEvents();

        if (_topicHandler == null)
        {
            // Attempt to find it if not assigned in inspector
            _topicHandler = GetComponent<LivekitTopicHandler>();
            if (_topicHandler == null)
            {
                _topicHandler = FindAnyObjectByType<LivekitTopicHandler>();
            }
        }

        if (_topicHandler == null)
        {
            CustomLogger.LogError(this, "LivekitTopicHandler not found in the scene. Data packets will not be processed.", loggerColor);
        }

        if (_liveKitPlatform != null)
        {
            CustomLogger.Log(this, "Starting LiveKit connection process...", loggerColor);
            if (_connectRoutine != null)
            {
                StopCoroutine(_connectRoutine);
            }
            _connectRoutine = StartCoroutine(InitializeAndConnect());

            // Start monitoring the initial connection to potentially trigger agent timer
            if (_monitorInitialAgentConnectionCoroutine != null) StopCoroutine(_monitorInitialAgentConnectionCoroutine);
            _monitorInitialAgentConnectionCoroutine = StartCoroutine(MonitorInitialAgentConnection());
        }
        else
        {
            CustomLogger.LogError(this, "LiveKit platform could not be initialized. Connection aborted.", loggerColor);
        }

        // Hook up the microphone toggle UI element
        if (microphoneAccessToggle != null)
        {
            microphoneAccessToggle.onValueChanged.RemoveListener(OnMicrophoneAccessToggleChanged);
            microphoneAccessToggle.onValueChanged.AddListener(OnMicrophoneAccessToggleChanged);
        }
        else
        {
            CustomLogger.LogWarning(this, "Microphone Access Toggle is not assigned in the inspector.", loggerColor);
        }

        if (microphoneAccessButton != null)
        {
            microphoneAccessButton.onClick.AddListener(OnMicrophoneAccessButtonPressed);
        }
        else
        {
            CustomLogger.LogWarning(this, "Microphone Access Button is not assigned in the inspector.", loggerColor);
        }
    }

    private System.Collections.IEnumerator MonitorInitialAgentConnection()
    {
        CustomLogger.Log(this, "MonitorInitialAgentConnection: Started. Waiting for initial connection routine to complete or agent to connect.", loggerColor);
        // Wait until the main InitializeAndConnect routine is done (_connectRoutine will be null if it completed or failed definitively),
        // or if the agent connects during this initial monitoring phase.
        // Also stop if _stopReconnect is true.
        yield return new WaitUntil(() => _connectRoutine == null || _isAgentConnected || _stopReconnect);

        // Additional condition: if _connectRoutine ended because of _stopReconnect, then don't start agent timer.
        if (_stopReconnect)
        {
            CustomLogger.Log(this, "MonitorInitialAgentConnection: StopReconnect is true. Exiting.", loggerColor);
        }
        else if (_isAgentConnected)
        {
            CustomLogger.Log(this, "MonitorInitialAgentConnection: Agent is already connected. No action needed.", loggerColor);
        }
        else if (_agentReconnectTimerCoroutine == null)
        {
            CustomLogger.Log(this, "MonitorInitialAgentConnection: Initial connection phase complete, but agent not connected. Starting AgentReconnectCoroutine.", loggerColor);
            // This only runs when nothing else started the agent timer, so at most one timer
            // coroutine is tracked in _agentReconnectTimerCoroutine.
            _agentReconnectTimerCoroutine = StartCoroutine(AgentReconnectCoroutine());
        }
        else
        {
            CustomLogger.Log(this, "MonitorInitialAgentConnection: Agent reconnect timer is already running. No action needed.", loggerColor);
        }
        // Clearing the handle here lets Start or OnDestroy tell that monitoring has already ended.
        _monitorInitialAgentConnectionCoroutine = null; // Done monitoring
    }


    private void Update()
    {
        // Update microphone volume bar
        if (microphoneVolumeBar != null)
        {
            float vol = 0f;
            if (_nativeMicrophoneModule != null)
            {
                vol = _nativeMicrophoneModule.CurrentMicVolume;
            }

            // Lerp with t = deltaTime * 5 smooths the bar instead of jumping. At 60 fps t is about
            // 0.083, so each frame covers roughly 8% of the gap. If a frame takes longer than
            // 0.2s, t reaches 1 or more, Lerp clamps it, and the bar snaps to the target.
            microphoneVolumeBar.fillAmount = Mathf.Lerp(microphoneVolumeBar.fillAmount, vol, Time.deltaTime * 5f);
        }
    }

    private void FindMicrophoneModules()
    {
        if (_nativeMicrophoneModule == null)
        {
            _nativeMicrophoneModule = FindAnyObjectByType<NativeMicrophoneModule>();

            if (_nativeMicrophoneModule != null)
            {
                CustomLogger.Log(this, "Automatically found NativeMicrophoneModule.", LoggerColor.Lime);
            }
            else
            {
                CustomLogger.LogWarning(this, "NativeMicrophoneModule not assigned or found in scene.", loggerColor);
            }
        }
    }

    private void InitializePlatform()
    {
        CustomLogger.Log(this, "Initializing LiveKit Platform...", LoggerColor.Lime);

        // Always use the native platform implementation
        _liveKitPlatform = new LiveKitNativePlatform();
        CustomLogger.Log(this, "Using Native Platform.", LoggerColor.Lime);

        // Subscribe to events regardless of platform type
        if (_liveKitPlatform != null)
        {
            _liveKitPlatform.ConnectionStateChanged += HandlePlatformConnectionStateChanged;
            _liveKitPlatform.AgentConnected += HandlePlatformAgentConnected;
            _liveKitPlatform.AgentDisconnected += HandlePlatformAgentDisconnected;
            _liveKitPlatform.DataReceived += HandlePlatformDataReceived;
            _liveKitPlatform.TrackSubscribed += OnPlatformTrackSubscribed;
        }
    }

    // --- CONNECTION AND TOKEN LOGIC ---

    /// <summary>
    /// Generates a random 4-digit code and appends it to a fixed prefix.
    /// </summary>
    private string GenerateRandomRoomName()
    {
        // UnityEngine.Random.Range with int arguments excludes the upper bound, so codes run from
        // 1000 to 9998. Four digits can repeat across sessions, and a name is regenerated on every
        // attempt.
        int randomCode = UnityEngine.Random.Range(1000, 9999);
        return $"room-{randomCode}";
    }

    private string GenerateRandomParticipantName()
    {
        // Same exclusive upper bound as the room code, giving participant-1000 to
        // participant-9998. The name is regenerated together with the room on each loop pass.
        int randomCode = UnityEngine.Random.Range(1000, 9999);
        return $"participant-{randomCode}";
    }

    /// <summary>
    /// Coroutine that handles the entire connection and reconnection loop.
    /// 1. Fetches a LiveKit token for a new room.
    /// 2. Connects using the platform-specific implementation.
    /// 3. If it fails, it waits for the specified delay and tries again.
    /// </summary>
    public System.Collections.IEnumerator InitializeAndConnect()
    {
        // This loop continues until _stopReconnect is true.
        while (!_stopReconnect)
        {
            if (_liveKitPlatform == null)
            {
                CustomLogger.LogError(this, "LiveKit platform not initialized. Cannot connect.", loggerColor);
                // The handle is cleared before exiting so that MonitorInitialAgentConnection and
                // the reconnect paths can see the routine is no longer running.
                _connectRoutine = null; // Cannot proceed
                yield break;
            }

            _roomName = GenerateRandomRoomName();
            _participantName = GenerateRandomParticipantName();
            CustomLogger.Log(this, $"Generated Room: {_roomName}, Participant: {_participantName}", loggerColor);
            // The agent indicator is reset on every attempt because a new room starts without the
            // agent.
            _connectionStatusController?.SetLiveKitAgentStatus(false); // Agent is not connected yet

            TokenDetails tokenDetails = null;
            bool tokenFetchFailed = false;
            Task<TokenDetails> tokenTask = null;
            string fullTokenApiUrl = tokenApiUrl + TokenApiUrlSuffix;

            CustomLogger.Log(this, $"Attempting to fetch token from: {fullTokenApiUrl}", loggerColor);

            // --- Token Fetching with Retry ---
            try
            {
                // A synchronous throw is caught here apart from a faulted task. The coroutine
                // cannot yield inside a try that has a catch, so the wait happens outside it.
                tokenTask = TokenManager.FetchTokenAsync(fullTokenApiUrl, _roomName, _participantName, _requestTimeoutSeconds);
            }
            catch (Exception ex)
            {
                CustomLogger.LogError(this, $"Failed to start token fetch task: {ex.Message}", loggerColor);
                tokenFetchFailed = true;
            }

            if (tokenTask != null)
            {
                // Polling IsCompleted each frame keeps the task's result on the main thread
                // without blocking it.
                yield return new WaitUntil(() => tokenTask.IsCompleted);
            }
            else
            {
                tokenFetchFailed = true;
            }

            if (!tokenFetchFailed)
            {
                try
                {
                    if (tokenTask.IsFaulted || tokenTask.IsCanceled)
                    {
                        // For a faulted task, Exception is an AggregateException, so the logged
                        // message is the aggregate's message and not the inner cause.
                        throw tokenTask.Exception ?? new Exception("Token fetch task was canceled or faulted.");
                    }
                    // Result is only read after IsCompleted and the fault checks, so it does not
                    // block.
                    tokenDetails = tokenTask.Result;
                    // A token is only usable when both host and token are non-empty. An empty
                    // response counts as a failure and goes through the retry path.
                    if (tokenDetails == null || string.IsNullOrEmpty(tokenDetails.host) || string.IsNullOrEmpty(tokenDetails.token))
                    {
                        CustomLogger.LogError(this, "Invalid token details received.", loggerColor);
                        tokenFetchFailed = true;
                    }
                }
                catch (Exception ex)
                {
                    CustomLogger.LogError(this, $"Token fetch failed: {ex.Message}", loggerColor);
                    tokenFetchFailed = true;
                }
            }

            // --- Handle Token Fetch Failure and Retry ---
            if (tokenFetchFailed)
            {
                CustomLogger.Log(this, $"Retrying token fetch and connection in {_reconnectDelaySeconds}s...", loggerColor);
                // Cleanup runs before waiting so the next pass starts from a fresh platform state.
                _liveKitPlatform?.Cleanup(); // Ensure platform is clean before next attempt
                // The retry delay applies to every failure with no backoff and no limit on
                // attempts. The loop only ends on success or when _stopReconnect is set.
                yield return new WaitForSeconds(_reconnectDelaySeconds);
                continue; // Go to the next iteration of the while loop
            }

            // --- Platform Connection with Retry ---
            CustomLogger.Log(this, $"Token fetched successfully. Connecting to LiveKit...", loggerColor);

            bool connectionAttemptFailed = false;
            Task<bool> connectTask = null;
            try
            {
                connectTask = _liveKitPlatform.ConnectAsync(tokenDetails.host, tokenDetails.token, this);
            }
            catch (Exception ex)
            {
                CustomLogger.LogError(this, $"Failed to start connection task: {ex.Message}", loggerColor);
                connectionAttemptFailed = true;
            }

            if (connectTask != null)
            {
                // As with the token, the wait stays outside the try block because the coroutine
                // cannot yield inside a try that has a catch.
                yield return new WaitUntil(() => connectTask.IsCompleted);
            }
            else
            {
                connectionAttemptFailed = true;
            }

            if (!connectionAttemptFailed)
            {
                try
                {
                    // Reading Result is only reached when the task is neither faulted nor
                    // canceled, because || short-circuits.
                    if (connectTask.IsFaulted || connectTask.IsCanceled || !connectTask.Result)
                    {
                        CustomLogger.LogError(this, $"LiveKit connection failed: {connectTask.Exception?.InnerException?.Message ?? "Connection returned false."}", loggerColor);
                        connectionAttemptFailed = true;
                    }
                    if (connectTask == null)
                    {
                        CustomLogger.LogError(this, "LiveKit connection task was null.", loggerColor);
                        connectionAttemptFailed = true;
                    }
                }
                catch (Exception ex)
                {
                    CustomLogger.LogError(this, $"An exception occurred checking connection result: {ex.Message}", loggerColor);
                    connectionAttemptFailed = true;
                }
            }

            // --- Handle Connection Failure and Retry ---
            if (connectionAttemptFailed)
            {
                CustomLogger.Log(this, $"Retrying connection in {_reconnectDelaySeconds}s...", loggerColor);
                // Cleanup must run before ConnectAsync is called again on the same platform.
                _liveKitPlatform?.Cleanup(); // Must call cleanup before retrying connect!
                yield return new WaitForSeconds(_reconnectDelaySeconds);
                continue; // Go to the next iteration of the while loop
            }

            // --- Connection Task Completed Successfully ---
            CustomLogger.Log(this, "LiveKit connection task completed successfully. Waiting for state confirmation...", loggerColor);
            // The loop ends when the connect task succeeds. Connected state is confirmed
            // separately by HandlePlatformConnectionStateChanged.
            break; // Exit the while loop on success
        } // End of while(!_stopReconnect) loop

        // This must be cleared before the stop check so that every watcher sees the routine has
        // ended, whether it succeeded or was stopped.
        _connectRoutine = null; // Mark as no longer running (either success or stopped)

        if (_stopReconnect)
        {
            CustomLogger.Log(this, "InitializeAndConnect coroutine stopped due to _stopReconnect flag.", loggerColor);
            yield break; // Exit the coroutine if reconnection is explicitly stopped
        }

        // A mic the user had switched on is republished into the new room, because a reconnect
        // starts a new session.
        if (microphoneAccessToggle != null && microphoneAccessToggle.isOn)
        {
            CustomLogger.Log(this, "InitializeAndConnect: Microphone toggle is ON and auto-publish on agent connect is OFF. Starting republish sequence.", loggerColor);
            StartCoroutine(RepublishMicrophoneCoroutine());
        }

        CustomLogger.Log(this, "InitializeAndConnect coroutine finished.", loggerColor);
    }

    /// <summary>
    /// Reads authentication status and publishes it to the room.
    /// </summary>
    private async Task PublishAuthenticationStatusAsync()
    {
        try
        {
            // A non-null user from ReadUserAsync counts as logged in. Any exception, including a
            // missing Instance, is caught and logged below.
            bool isLoggedIn = (await AuthenticationController.Instance.ReadUserAsync()) != null;
            // bool.ToString gives "True" or "False", so it is lowercased to form a valid JSON
            // literal.
            string authJson = "{\"isLoggedIn\": " + isLoggedIn.ToString().ToLowerInvariant() + "}";
            CustomLogger.Log(this, "Publishing authentication status: " + authJson, loggerColor);
            // The payload is wrapped by PublishDataToRoom into a message with topic
            // "authentication". Nothing is sent when the client is not connected.
            PublishDataToRoom(authJson, "authentication");
        }
        catch (Exception ex)
        {
            CustomLogger.LogError(this, $"Failed to publish authentication status: {ex.Message}", loggerColor);
        }
    }

    // --- Event Handlers for Platform ---

    private void HandlePlatformConnectionStateChanged(object connectionStateObj)
    {
        CustomLogger.Log(this, $"Connection state changed: {connectionStateObj}", loggerColor);

        bool isConnected = false;
        bool isDisconnected = false;

        // The state arrives as object. Any value that is not a LiveKit.Proto.ConnectionState
        // leaves both flags false and falls into the no-action branch.
        if (connectionStateObj is LiveKit.Proto.ConnectionState connectionState)
        {
            isConnected = (connectionState == LiveKit.Proto.ConnectionState.ConnConnected);
            isDisconnected = (connectionState == LiveKit.Proto.ConnectionState.ConnDisconnected);
        }

        if (isConnected)
        {
            CustomLogger.Log(this, "Successfully connected to LiveKit Room.", loggerColor);
            if (_connectRoutine != null)
            {
                 CustomLogger.Log(this, "Platform connected. InitializeAndConnect coroutine will complete or was already completed.", loggerColor);
            }
        }
        else if (isDisconnected)
        {
            CustomLogger.Log(this, "Connection state is Disconnected or Failed.", loggerColor);
            // If disconnected, and agent was considered connected, mark as disconnected and potentially start agent reconnect
            if (_isAgentConnected)
            {
                CustomLogger.Log(this, "Platform disconnected. Marking agent as disconnected and triggering its disconnect logic.", loggerColor);
                // This runs before the reconnect below, so the agent UI and the agent timer are
                // updated first.
                HandlePlatformAgentDisconnected(); // This will set _isAgentConnected = false and start agent reconnect timer if needed
            }
            // Start the general reconnection loop if it's not already running and we don't want to stop
            if (!_stopReconnect && _connectRoutine == null)
            {
                CustomLogger.LogWarning(this, "Disconnected from LiveKit. Attempting general reconnection...", loggerColor);
                _connectRoutine = StartCoroutine(InitializeAndConnect());
            }
        }
        else
        {
             CustomLogger.Log(this, $"Connection state is neither Connected nor Disconnected/Failed ({connectionStateObj}). No action taken.", loggerColor);
        }
    }

    private void OnPlatformTrackSubscribed(object track, object publication, object participant)
    {
        // The status is only sent on the first subscribed track in this controller's lifetime. The
        // flag is never reset, so later reconnects do not resend it.
        if (_authStatusPublished)
        {
            return;
        }
        _authStatusPublished = true;

        CustomLogger.Log(this, "First track subscribed. Publishing authentication status...", loggerColor);
        // Fire-and-forget the async operation
         _ = PublishAuthenticationStatusAsync();
    }

    /// <summary>
    /// Public helper function to log complete packet information.
    /// </summary>
    /// <param name="topic">The topic the packet was sent on.</param>
    /// <param name="data">The byte data of the packet.</param>
    /// <param name="participantObj">The participant who sent the packet (LiveKit type).</param>
    /// <param name="kindObj">The data packet kind (Reliable/Lossy).</param>
    private void LogPacket(string topic, byte[] data, object participantObj, object kindObj)
    {
        // Convert data to UTF-8 string
        string dataString;
        try
        {
            dataString = Encoding.UTF8.GetString(data);
        }
        catch (Exception ex)
        {
             CustomLogger.LogWarning(this, $"Failed to decode data as UTF-8: {ex.Message}", loggerColor);
             // The default UTF8 decoder replaces invalid bytes and does not throw, so this
             // fallback applies to any other exception.
             dataString = $"<{data.Length} bytes, non-UTF8>"; // Log raw byte count if not UTF8
        }


        // Extract participant details
        string participantIdentity = "Unknown";
        string participantSid = "Unknown";

         if (participantObj is LiveKit.Participant participant)
         {
             participantIdentity = participant.Identity ?? "N/A";
             participantSid = participant.Sid ?? "N/A";
         }

        // Extract kind details
        string kindString = kindObj is LiveKit.Proto.DataPacketKind kind ? kind.ToString() : "null";

        CustomLogger.Log(this,
            $"DataRecv | topic='{topic ?? "<null>"}' | bytes={data.Length} | text=\"{dataString}\" | kind={kindString} | from={participantIdentity} ({participantSid})",
            loggerColor);
    }
    /// <summary>
    /// Handles incoming data packets from the platform (EXPECTED DataPacketKind as object).
    /// </summary>
    /// <param name="topic">The topic (can be null).</param>
    /// <param name="data">The byte data received.</param>
    /// <param name="participantObj">The participant who sent the data (Expected type: LiveKit.Participant?).</param>
    /// <param name="kindObj">The data packet kind (LiveKit Proto Enum).</param>
    private void HandlePlatformDataReceived(string topic, byte[] data, object participantObj, object kindObj)
    {
        // Log all packet information first
        LogPacket(topic, data, participantObj, kindObj);

        if (_topicHandler == null)
        {
             CustomLogger.LogError(this, "Topic handler is null, cannot process data packet.", loggerColor);
             return;
        }

        // Decide which handler to call from LivekitTopicHandler based on the topic string.
        // If topic is null or empty, the handler will likely try to parse the embedded topic from the payload.
        if (string.IsNullOrEmpty(topic))
        {
             CustomLogger.Log(this, "Routing data via embedded topic path (topic was null/empty).", loggerColor);
             _topicHandler?.HandleDataReceived(data, participantObj);
        }
        else
        {
             CustomLogger.Log(this, $"Routing data via explicit topic path (topic='{topic}').", loggerColor);
             _topicHandler?.HandleDataReceived(topic, data, participantObj);
        }
    }

    /// <summary>
    /// Event handler called when a remote agent connects. Starts microphone publishing.
    /// </summary>
    private void HandlePlatformAgentConnected(string agentName)
    {
        CustomLogger.Log(this, $"Agent '{agentName}' has connected to the room.", loggerColor);
        _connectionStatusController?.SetLiveKitAgentStatus(true); // Update UI: Agent connected
        // The flag is set before the timer stops, so checks that run on the same frame see the
        // agent as present.
        _isAgentConnected = true;

        // Stop the agent reconnection timer if it was running
        if (_agentReconnectTimerCoroutine != null)
        {
            CustomLogger.Log(this, "Agent connected. Stopping agent reconnection timer.", loggerColor);
            StopCoroutine(_agentReconnectTimerCoroutine);
            _agentReconnectTimerCoroutine = null;
        }

        // Conditionally start microphone publishing
        if (AutoPublishMicrophoneOnAgentConnect)
        {
            if (IsConnected)
            {
                CustomLogger.Log(this, "Auto-publishing microphone as agent has connected. Starting republish sequence.", loggerColor);
                StartCoroutine(RepublishMicrophoneCoroutine());
            }
            else
            {
                CustomLogger.LogWarning(this, "Auto-publish on agent connect is enabled, but not connected to room. Cannot publish microphone.", loggerColor);
            }
        }
    }

    /// <summary>
    /// Event handler called when a remote agent disconnects.
    /// </summary>
    private void HandlePlatformAgentDisconnected()
    {
        CustomLogger.Log(this, "The agent has disconnected from the room.", loggerColor);
        _connectionStatusController?.SetLiveKitAgentStatus(false); // Update UI: Agent disconnected
        // The microphone publish state is not changed here.
        _isAgentConnected = false;
        // Microphone remains as is, but agent-specific actions might need to pause.

        // Start agent reconnection timer if not already running and reconnection is allowed
        if (!_stopReconnect && _agentReconnectTimerCoroutine == null)
        {
            CustomLogger.Log(this, "Agent is disconnected and no reconnect timer running. Starting agent reconnection coroutine.", loggerColor);
            _agentReconnectTimerCoroutine = StartCoroutine(AgentReconnectCoroutine());
        }
        else if (_agentReconnectTimerCoroutine != null)
        {
            CustomLogger.Log(this, "Agent disconnected, but reconnection coroutine is already running.", loggerColor);
        }
        else if (_stopReconnect)
        {
            CustomLogger.Log(this, "Agent disconnected, but _stopReconnect is true. Not starting agent reconnection coroutine.", loggerColor);
        }
    }

    private System.Collections.IEnumerator AgentReconnectCoroutine()
    {
        CustomLogger.Log(this, "AgentReconnectCoroutine started.", loggerColor);

        // Initial check or immediate trigger if agent disconnected right after content connection
        if (!_isAgentConnected && !_stopReconnect && _connectRoutine == null)
        {
            CustomLogger.Log(this, "AgentReconnectCoroutine: Triggering InitializeAndConnect immediately as agent is disconnected, reconnect allowed, and no connect routine is active.", loggerColor);
            _connectRoutine = StartCoroutine(InitializeAndConnect()); // This will start and take over connection attempts.
        }
        else if (_isAgentConnected)
        {
            CustomLogger.Log(this, "Agent already connected when AgentReconnectCoroutine started. Exiting.", loggerColor);
            _agentReconnectTimerCoroutine = null;
            yield break;
        }
        else if (_stopReconnect)
        {
            CustomLogger.Log(this, "AgentReconnectCoroutine: _stopReconnect is true. Exiting.", loggerColor);
            _agentReconnectTimerCoroutine = null;
            yield break;
        }
        else if (_connectRoutine != null)
        {
             CustomLogger.Log(this, "AgentReconnectCoroutine: InitializeAndConnect already running. Will wait for the first interval.", loggerColor);
        }

        // Wait for the defined interval before attempting the agent reconnect phase
        while (!_isAgentConnected && !_stopReconnect)
        {
            CustomLogger.Log(this, $"AgentReconnectCoroutine: Waiting for {_agentReconnectIntervalSeconds} seconds or agent connection.", loggerColor);
            float timer = 0f;
            // The timer counts scaled Time.deltaTime, so pausing with timeScale 0 stops it. With
            // the default of 10s, a reconnect is attempted about every 10s while the agent is
            // absent.
            while (timer < _agentReconnectIntervalSeconds)
            {
                if (_isAgentConnected || _stopReconnect)
                {
                    CustomLogger.Log(this, $"AgentReconnectCoroutine: Agent connected ({_isAgentConnected}) or reconnect stopped ({_stopReconnect}) during wait. Exiting.", loggerColor);
                    // Every exit path clears the handle so a later disconnect can start a new
                    // timer.
                    _agentReconnectTimerCoroutine = null;
                    yield break;
                }
                timer += Time.deltaTime;
                yield return null;
            }

            if (!_isAgentConnected && !_stopReconnect)
            {
                if (_connectRoutine == null)
                {
                    CustomLogger.Log(this, "AgentReconnectCoroutine: Interval ended, agent still disconnected. Triggering InitializeAndConnect.", loggerColor);
                    _connectRoutine = StartCoroutine(InitializeAndConnect());
                    // InitializeAndConnect will now attempt a full reconnect.
                }
                else
                {
                     // An active connect loop is never restarted. This pass only waits for the
                     // next interval.
                     CustomLogger.Log(this, "AgentReconnectCoroutine: Interval ended, InitializeAndConnect is still running. Will check again after next interval.", loggerColor);
                     // Continue loop to wait for another interval, expecting InitializeAndConnect might succeed or this is a longer term issue.
                }
            }
            else
            {
                 CustomLogger.Log(this, $"AgentReconnectCoroutine: Exiting loop. Agent connected ({_isAgentConnected}) or reconnect stopped ({_stopReconnect}).", loggerColor);
                 break; // Exit while loop if agent connected or stop flag is set
            }
        }

        CustomLogger.Log(this, "AgentReconnectCoroutine finished.", loggerColor);
        _agentReconnectTimerCoroutine = null;
    }

    /// <summary>
    /// Publishes a generic object by serializing it with Unity's JsonUtility.
    /// Use this overload for objects that can be directly serialized by JsonUtility.
    /// Note: JsonUtility has limitations with complex types (dictionaries, certain interfaces, non-serializable members) and property names (uses fields).
    /// For full control or complex serialization, serialize to a string first and use PublishJson(string).
    /// </summary>
    /// <param name="obj">The serializable object to publish.</param>
    public void PublishJson(object obj)
    {
        if (_liveKitPlatform == null)
        {
             CustomLogger.LogError(this, "Cannot publish object, LiveKit platform is not initialized.", loggerColor);
             return;
        }
        // Data is only sent while connected. Calls made while disconnected are dropped and not
        // queued.
        if (!IsConnected)
        {
            CustomLogger.LogWarning(this, "Cannot publish object, not connected.", loggerColor);
            return;
        }

        string json;
        try
        {
            // --- Use Unity's JsonUtility ---
            json = JsonUtility.ToJson(obj);

            if (string.IsNullOrEmpty(json) || json == "{}")
            {
                 CustomLogger.LogWarning(this, $"JsonUtility serialization resulted in empty or default JSON for object type {obj.GetType().Name}. Consider using PublishJson(string json) or a different serializer.", loggerColor);
            }
        }
        catch (Exception ex)
        {
            CustomLogger.LogError(this, $"Failed to serialize object to JSON using JsonUtility: {ex.Message}", loggerColor);
            return;
        }

        CustomLogger.Log(this, "Publishing JSON (from object): " + json, loggerColor);

        byte[] bytes = Encoding.UTF8.GetBytes(json);
        // The second argument true requests reliable delivery.
        _liveKitPlatform.PublishData(bytes, true);

        CustomLogger.Log(this, $"Published object payload (serialized via JsonUtility). Size: {bytes.Length} bytes.", loggerColor);
    }

    /// <summary>
    /// Publishes a pre-formatted JSON string to the LiveKit room.
    /// This overload directly sends the provided string without further serialization.
    /// Use this when you have already serialized your data into a JSON string using a serializer of your choice (e.g., System.Text.Json, Newtonsoft.Json, or JsonUtility).
    /// </summary>
    /// <param name="json">The pre-serialized JSON string to publish.</param>
    public void PublishJson(string json)
    {
        if (_liveKitPlatform == null)
        {
            CustomLogger.LogError(this, "Cannot publish JSON string, LiveKit platform is not initialized.", loggerColor);
            return;
        }
        if (!IsConnected)
        {
            CustomLogger.LogWarning(this, "Cannot publish JSON string, not connected.", loggerColor);
            return;
        }

        // An empty string is only warned about and is still sent. A null json would throw in
        // GetBytes.
        if (string.IsNullOrEmpty(json))
        {
             CustomLogger.LogWarning(this, "Attempting to publish an empty or null JSON string.", loggerColor);
        }

        CustomLogger.Log(this, "Publishing JSON (from string): " + json, loggerColor);

        byte[] bytes = Encoding.UTF8.GetBytes(json);
        _liveKitPlatform.PublishData(bytes, true);

        CustomLogger.Log(this, $"Published pre-formatted JSON payload. Size: {bytes.Length} bytes.", loggerColor);
    }
    /// <summary>
    /// The payload is placed as a string under "text", with "topic" next to it. The reliable
    /// parameter is not passed on, since PublishJson always sends reliably.
    /// </summary>
    public void PublishDataToRoom(string payload, string topic, bool reliable = true)
    {
        if (!IsConnected)
        {
            CustomLogger.LogWarning(this, "Cannot publish data to room, not connected.", loggerColor);
            return;
        }

        // The payload itself should be a string, potentially JSON, but we send it as an escaped string.
        // JsonConvert.ToString escapes quotes, backslashes and control characters and adds the quotes.
        string escapedPayload = Newtonsoft.Json.JsonConvert.ToString(payload);
        // The topic is inserted without escaping, so it must not contain quotes or backslashes.
        string structuredJson = $"{{\"topic\":\"{topic}\",\"text\":{escapedPayload}}}";

        // Publish the structured JSON string
        PublishJson(structuredJson);
    }

    private void LoadAndApplyCanBeInterruptSetting()
    {
        // Default value from inspector is used if nothing is in PlayerPrefs
        bool defaultValue = CanBeInterrupt;
        // The Inspector value is only the fallback; a saved preference overrides it. Any stored
        // value other than 1 reads as false.
        int savedInt = PlayerPrefs.GetInt(Livekit_InterruptablePlayerPrefsKey, defaultValue ? 1 : 0); // 1 for true, 0 for false
        CanBeInterrupt = (savedInt == 1);
        CustomLogger.Log(this, $"Loaded CanBeInterrupt setting: {CanBeInterrupt} (Default was: {defaultValue})", loggerColor);

        // Apply to UI Toggle if assigned
        if (canBeInterruptToggle != null)
        {
            // The listener is removed before isOn is set so that the load does not trigger a save,
            // then added back to catch user changes.
            canBeInterruptToggle.onValueChanged.RemoveListener(OnCanBeInterruptToggleChanged); // Remove first to prevent multiple adds
            canBeInterruptToggle.isOn = CanBeInterrupt;
            canBeInterruptToggle.onValueChanged.AddListener(OnCanBeInterruptToggleChanged);
            CustomLogger.Log(this, $"CanBeInterruptToggle UI updated to: {CanBeInterrupt}", loggerColor);
        }
        else
        {
            CustomLogger.LogWarning(this, "CanBeInterruptToggle is not assigned in the inspector. Interruption preference will not be user-configurable via UI and will rely on PlayerPrefs or default.", loggerColor);
        }
    }

    private void LoadAndApplyAutoPublishMicSetting()
    {
        if (PlayerPrefs.HasKey(Livekit_AutoPublishMicOnAgentConnectPlayerPrefsKey))
        {
            _internalAutoPublishMicState = PlayerPrefs.GetInt(Livekit_AutoPublishMicOnAgentConnectPlayerPrefsKey) == 1;
            CustomLogger.Log(this, $"Loaded AutoPublishMicrophoneOnAgentConnect from PlayerPrefs: {_internalAutoPublishMicState}. (Inspector default was: {autoPublishMicOnAgentConnectDefault})", loggerColor);
        }
        else
        {
            _internalAutoPublishMicState = autoPublishMicOnAgentConnectDefault;
            CustomLogger.Log(this, $"AutoPublishMicrophoneOnAgentConnect initialized to Inspector default: {_internalAutoPublishMicState} (PlayerPrefs key not found).", loggerColor);
            // The default is saved the first time, so later launches take it from PlayerPrefs even
            // if the Inspector default changes.
            if (saveAutoPublishMicChangesToPlayerPrefs) // Only save default if toggling PlayerPrefs is enabled
            {
                PlayerPrefs.SetInt(Livekit_AutoPublishMicOnAgentConnectPlayerPrefsKey, _internalAutoPublishMicState ? 1 : 0);
                PlayerPrefs.Save();
                CustomLogger.Log(this, $"Saved initial default AutoPublishMicrophoneOnAgentConnect ({_internalAutoPublishMicState}) to PlayerPrefs.", loggerColor);
            }
        }
    }

    private void OnCanBeInterruptToggleChanged(bool isOn)
    {
        CanBeInterrupt = isOn;
        PlayerPrefs.SetInt(Livekit_InterruptablePlayerPrefsKey, isOn ? 1 : 0);
        PlayerPrefs.Save();
        CustomLogger.Log(this, $"CanBeInterrupt setting changed to: {CanBeInterrupt} and saved to PlayerPrefs.", loggerColor);
    }

    // --- MICROPHONE MANAGEMENT METHODS ---
    /// <summary>
    /// A coroutine that unpublishes and then republishes the microphone.
    /// This is useful for resetting the microphone state.
    /// </summary>
    private System.Collections.IEnumerator RepublishMicrophoneCoroutine()
    {
        CustomLogger.Log(this, "Starting microphone republish sequence...", loggerColor);

        // Step 1: Check if mic is published and unpublish if so.
        if (IsMicrophonePublished)
        {
            CustomLogger.Log(this, "Republish Step 1/3: Mic is currently published. Requesting unpublish.", loggerColor);
            UnpublishMicrophone();

            // Wait until the unpublish operation completes (or a timeout occurs).
            float waitStartTime = Time.time;
            // The wait gives up after 5 seconds of scaled time. The mic is only published again
            // after the unpublish is confirmed and the module's unpublish sequence has ended, as
            // the room's unpublished event can arrive while that sequence still runs.
            yield return new WaitUntil(() => (!IsMicrophonePublished && !_nativeMicrophoneModule.IsOperating) || Time.time - waitStartTime > 5.0f);

            if (IsMicrophonePublished)
            {
                CustomLogger.LogError(this, "Republish failed: Timed out waiting for microphone to unpublish.", loggerColor);
                yield break; // Exit coroutine on failure.
            }
            CustomLogger.Log(this, "Republish Step 2/3: Unpublish confirmed.", loggerColor);
        }
        else
        {
            CustomLogger.Log(this, "Republish Step 1&2/3: Mic is not currently published. Skipping unpublish.", loggerColor);
        }

        // Step 3: Publish the microphone (start from a clean state).
        CustomLogger.Log(this, "Republish Step 3/3: Requesting publish.", loggerColor);
        // PublishMicrophone does nothing if the room connection has dropped while this coroutine
        // was waiting.
        PublishMicrophone();
        // The existing PublishMicrophone method already handles the logic for updating the UI
        // if the publish call fails, so we don't need to add verification logic here.
    }

    public void RefreshAudioDevices()
    {
        if (!IsConnected)
        {
            CustomLogger.LogWarning(this, "Cannot RefreshAudioDevices: Not connected.", loggerColor);
            return;
        }
        
        if (_nativeMicrophoneModule != null)
        {
            _nativeMicrophoneModule.RefreshAudioDevices();
            return;
        }
    }

    /// <summary>
    /// Subscribes to microphone events from the platform-specific modules.
    /// </summary>
    private void SubscribeToMicrophoneEvents()
    {
        CustomLogger.Log(this, "Subscribing to microphone module events...", loggerColor);

        if (_nativeMicrophoneModule != null)
        {

            _nativeMicrophoneModule.OnMicrophonePublished += OnMicrophonePublished_EventHandler;
            _nativeMicrophoneModule.OnMicrophoneUnpublished += OnMicrophoneUnpublished_EventHandler;
            _nativeMicrophoneModule.OnPublishAttemptComplete += OnPublishAttemptComplete_EventHandler;
            _nativeMicrophoneModule.OnMicrophoneMutedStateChanged += OnMicrophoneMutedStateChanged_EventHandler;
        }
    }

    /// <summary>
    /// Event handler for when the microphone has been successfully published.
    /// </summary>
    private void OnMicrophonePublished_EventHandler()
    {
        CustomLogger.Log(this, "Event received: Microphone has been PUBLISHED. Updating UI.", loggerColor);
        UpdateMicrophoneUIs(true);
    }

    /// <summary>
    /// Event handler for when the microphone has been unpublished.
    /// </summary>
    private void OnMicrophoneUnpublished_EventHandler()
    {
        CustomLogger.Log(this, "Event received: Microphone has been UNPUBLISHED. Updating UI.", loggerColor);
        UpdateMicrophoneUIs(false);
    }

    /// <summary>
    /// Event handler for the result of a publish attempt (which includes permission checks).
    /// </summary>
    private void OnPublishAttemptComplete_EventHandler(bool success)
    {
        CustomLogger.Log(this, $"Event received: Microphone publish attempt completed. Success: {success}", loggerColor);
        // If the attempt failed (e.g., permission denied), ensure all UIs are set to the OFF state.
        if (!success)
        {
            CustomLogger.Log(this, "Publish failed. Reverting all microphone UIs to OFF state.", loggerColor);
            UpdateMicrophoneUIs(false);
        }
    }
    /// <summary>
    /// Called when the native microphone module notifies that the mute state has changed.
    /// </summary>
    private void OnMicrophoneMutedStateChanged_EventHandler(bool isMuted)
    {
        CustomLogger.Log(this, $"Event received: Microphone mute state changed. IsMuted: {isMuted}", loggerColor);
        
        if (_connectionStatusController != null)
        {
            _connectionStatusController.SetMicrophoneStatus(isMuted);
        }
        else
        {
            CustomLogger.LogWarning(this, "ConnectionStatusController not found, cannot update mute status UI.", loggerColor);
        }
    }
    
    /// <summary>
    /// Called when the microphone access toggle's value changes, typically due to user interaction.
    /// It then initiates the publish or unpublish of the microphone.
    /// </summary>
    /// <param name="isOn">The new state of the toggle.</param>
    private void OnMicrophoneAccessToggleChanged(bool isOn)
    {
        // This prevents the toggle from triggering its own event when we change it programmatically.
        // This stops the infinite loop.
        if (_isUpdatingToggleProgrammatically)
        {
            return;
        }

        CustomLogger.Log(this, $"Microphone Access Toggle changed by user: {isOn}", loggerColor);
         // A user toggle also sets the auto-publish preference, so the choice carries over to the
         // next agent connection.
         AutoPublishMicrophoneOnAgentConnect = isOn;

        if (isOn)
        {
            // Start publishing the microphone
            PublishMicrophone();
        }
        else
        {
            // Stop publishing the microphone
            UnpublishMicrophone();
        }
    }

    /// <summary>
    /// Called when the onClick event is received from the microphone access button.
    /// This serves as a direct action to toggle the microphone's state.
    /// </summary>
    public void OnMicrophoneAccessButtonPressed()
    {
        CustomLogger.Log(this, "Microphone Access Button pressed.", loggerColor);
        // Check the current state and perform the opposite action.
        if (IsMicrophonePublished)
        {
            UnpublishMicrophone();
             AutoPublishMicrophoneOnAgentConnect = false;
        }
        else
        {
            PublishMicrophone();
             AutoPublishMicrophoneOnAgentConnect = true;
        }
    }
    /// <summary>
    /// Central method to update all microphone-related UI elements based on the current publish state.
    /// This is the single source of truth for the UI display.
    /// </summary>
    /// <param name="isPublished">True if the microphone is currently published, false otherwise.</param>
    private void UpdateMicrophoneUIs(bool isPublished)
    {
        CustomLogger.Log(this, $"Updating synchronized microphone UIs. IsPublished: {isPublished}", loggerColor);

        // Update the master toggle UI without triggering its callback.
        if (microphoneAccessToggle != null)
        {
            // The flag wraps the isOn assignment because Toggle.isOn raises onValueChanged
            // synchronously. Without it, updating the UI would publish or unpublish again.
            _isUpdatingToggleProgrammatically = true;
            microphoneAccessToggle.isOn = isPublished;
            _isUpdatingToggleProgrammatically = false;
        }

        // Update the NPC button visual and the local microphone status text.
        if (_messageBarController != null)
        {
            // This method updates only the button's color/sprite and does not change UI visibility.
            _messageBarController.UpdateRealtimeButtonVisuals(isPublished);

            // Also update the local microphone connection status UI if it exists.
             _messageBarController.UpdateMicrophoneStatusUI(isPublished);
        }
    }
    /// <summary>
    /// Performs a comprehensive check and publishes the microphone if all conditions are met.
    /// This is the main function to call to enable local audio streaming.
    /// </summary>
    public void PublishMicrophone()
    {
        CustomLogger.Log(this, "PublishMicrophone requested.", loggerColor);

        // Pre-condition checks
        if (!IsConnected)
        {
            CustomLogger.LogWarning(this, "Cannot publish microphone: Not connected to the room.", loggerColor);

            return;
        }

        // Publishing is requested only once. The UI follows the module's events, not this call.
        if (IsMicrophonePublished)
        {
            CustomLogger.Log(this, "Publish request ignored: Microphone is already published.", loggerColor);
            // Ensure UIs are in sync even if a redundant call is made.
            UpdateMicrophoneUIs(true);
            return;
        }

        // Delegate publishing to the native module
        if (_nativeMicrophoneModule != null)
        {
            CustomLogger.Log(this, "Delegating microphone publish request to NativeMicrophoneModule...", loggerColor);
            _nativeMicrophoneModule.PublishMicrophone();
        }
        else
        {
            CustomLogger.LogError(this, "Cannot publish microphone: NativeMicrophoneModule is not assigned or found.", loggerColor);
        }
    }
    /// <summary>
    /// Unpublishes the local microphone, stopping the audio stream.
    /// </summary>
    public void UnpublishMicrophone()
    {
        CustomLogger.Log(this, "UnpublishMicrophone requested.", loggerColor);

        // Pre-condition checks
        if (!IsConnected)
        {
            CustomLogger.LogWarning(this, "Cannot unpublish microphone: Not connected to the room.", loggerColor);

            return;
        }

        if (!IsMicrophonePublished)
        {
            CustomLogger.Log(this, "Unpublish request ignored: Microphone is not published.", loggerColor);
            // Ensure UIs are in sync
            UpdateMicrophoneUIs(false);
            return;
        }

        // Delegate unpublishing to the native module
        if (_nativeMicrophoneModule != null)
        {
            CustomLogger.Log(this, "Delegating microphone unpublish request to NativeMicrophoneModule...", loggerColor);
            _nativeMicrophoneModule.UnpublishMicrophone();        
        }
    }

    /// <summary>
    /// Mutes the local microphone track, preventing audio from being sent.
    /// The track must be published first.
    /// </summary>
    public void MuteMicrophone(bool force = false)
    {
        CustomLogger.Log(this, "MuteMicrophone called.", loggerColor);
        // When CanBeInterrupt is true, mute and unmute only take effect with force set to true.
        if (CanBeInterrupt && force == false)
        {
            CustomLogger.LogWarning(this, "Interruption is enabled and force=false so cannot MuteMicrophone", loggerColor);
            return;
        }
        if (!IsConnected || !IsMicrophonePublished)
        {
            CustomLogger.LogWarning(this, $"Cannot MuteMicrophone: Not connected or microphone not published (Connected: {IsConnected}, Published: {IsMicrophonePublished}).", loggerColor);
            return;
        }

        // Delegate to the native module.
        if (_nativeMicrophoneModule != null)
        {
            _nativeMicrophoneModule.MuteMicrophone();
        }
        else
        {
            CustomLogger.LogError(this, "Cannot MuteMicrophone: NativeMicrophoneModule is null.", loggerColor);
        }
    }

    /// <summary>
    /// Unmutes the local microphone track, allowing audio to be sent.
    /// The track must be published first.
    /// </summary>
    public void UnmuteMicrophone(bool force = false)
    {
        CustomLogger.Log(this, "UnmuteMicrophone called.", loggerColor);

        if (CanBeInterrupt && force == false)
        {
            CustomLogger.LogWarning(this, "Interruption is enabled and force=false so cannot UnmuteMicrophone", loggerColor);
            return;
        }
        if (!IsConnected || !IsMicrophonePublished)
        {
            CustomLogger.LogWarning(this, $"Cannot UnmuteMicrophone: Not connected or microphone not published (Connected: {IsConnected}, Published: {IsMicrophonePublished}).", loggerColor);
            return;
        }

        // Delegate to the native module.
        if (_nativeMicrophoneModule != null)
        {
            _nativeMicrophoneModule.UnmuteMicrophone();
            return;
        }
        else
        {
            CustomLogger.LogError(this, "Cannot UnmuteMicrophone: NativeMicrophoneModule is null.", loggerColor);
        }
    }

    /// <summary>
    /// Switches the microphone used for publishing.
    /// </summary>
    /// <param name="deviceIdentifier">The name of the microphone device.</param>
    public void SwitchMicrophone(string deviceIdentifier)
    {
        // The identifier is passed on unchecked, and unlike publish, switching does not require a
        // connection.
        CustomLogger.Log(this, $"SwitchMicrophone called with identifier: '{deviceIdentifier}'", loggerColor);
 
        // Delegate to the native module, using the identifier as the device name.
        if (_nativeMicrophoneModule != null)
        {
            CustomLogger.Log(this, "Calling Native SwitchMicrophone (using identifier as device name).", loggerColor);
            _nativeMicrophoneModule.SwitchMicrophone(deviceIdentifier);
        }
        else
        {
            CustomLogger.LogError(this, "Cannot SwitchMicrophone: NativeMicrophoneModule is null.", loggerColor);
        }
    }

    /// <summary>
    /// Handles cleanup when the object is destroyed or application quits.
    /// </summary>
    private void OnDestroy()
    {
        CustomLogger.Log(this, "Cleaning up LivekitController...", loggerColor);
        // The flag is set before coroutines are stopped, so any loop or handler still running sees
        // the stop and does not start a new connect.
        _stopReconnect = true;

        // Stop ALL coroutines that could be holding a reference or trying to act on a destroyed object.
        if (_connectRoutine != null)
        {
            CustomLogger.Log(this, "Stopping active connection coroutine.", loggerColor);
            StopCoroutine(_connectRoutine);
            _connectRoutine = null;
        }
        if (_monitorInitialAgentConnectionCoroutine != null)
        {
            CustomLogger.Log(this, "Stopping monitor initial agent connection coroutine.", loggerColor);
            StopCoroutine(_monitorInitialAgentConnectionCoroutine);
            _monitorInitialAgentConnectionCoroutine = null;
        }
        if (_agentReconnectTimerCoroutine != null)
        {
            CustomLogger.Log(this, "Stopping agent reconnection timer coroutine.", loggerColor);
            StopCoroutine(_agentReconnectTimerCoroutine);
            _agentReconnectTimerCoroutine = null;
        }

        // Unsubscribe from all events
        if (_nativeMicrophoneModule != null)
        {
            _nativeMicrophoneModule.OnMicrophonePublished -= OnMicrophonePublished_EventHandler;
            _nativeMicrophoneModule.OnMicrophoneUnpublished -= OnMicrophoneUnpublished_EventHandler;
            _nativeMicrophoneModule.OnPublishAttemptComplete -= OnPublishAttemptComplete_EventHandler;
            _nativeMicrophoneModule.OnMicrophoneMutedStateChanged -= OnMicrophoneMutedStateChanged_EventHandler;
        }

        if (microphoneAccessToggle != null)
        {
            microphoneAccessToggle.onValueChanged.RemoveListener(OnMicrophoneAccessToggleChanged);
        }

        if (_liveKitPlatform != null)
        {
            _liveKitPlatform.ConnectionStateChanged -= HandlePlatformConnectionStateChanged;
            _liveKitPlatform.DataReceived -= HandlePlatformDataReceived;
            _liveKitPlatform.TrackSubscribed -= OnPlatformTrackSubscribed;
            _liveKitPlatform.AgentConnected -= HandlePlatformAgentConnected;
            _liveKitPlatform.AgentDisconnected -= HandlePlatformAgentDisconnected;

            // Trigger the platform's internal cleanup (which should disconnect from the actual SDK)
            _liveKitPlatform.Cleanup();
            _liveKitPlatform = null; // Help garbage collector by releasing reference
        }

        // Clear references to platform-specific modules
        
        _nativeMicrophoneModule = null;

        CustomLogger.Log(this, "LivekitController cleanup complete.", loggerColor);
    }
}
